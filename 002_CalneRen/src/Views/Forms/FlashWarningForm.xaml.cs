using CalneRen.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CalneRen.Views.Forms
{
	/// <summary>
	/// Interaction logic for FlashWarningForm.xaml
	/// </summary>
	public partial class FlashWarningForm : Window
	{
		/// <summary>
		/// No code-behind logic; the continue action lives in FlashWarningFormVM.
		/// </summary>
		public FlashWarningForm()
		{
			InitializeComponent();
		}
	}
}
