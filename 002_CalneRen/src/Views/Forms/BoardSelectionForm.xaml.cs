using CalneRen.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CalneRen.Views.Forms
{
	/// <summary>
	/// Interaction logic for BoardSelectionForm.xaml
	/// </summary>
	public partial class BoardSelectionForm : Window
	{
		/// <summary>
		/// No code-behind logic; selection and validation live in BoardSelectionFormVM.
		/// </summary>
		public BoardSelectionForm()
		{
			InitializeComponent();
		}
	}
}
