using System.Windows;

namespace CalneRen.Views.Pages
{
	/// <summary>
	/// Interaction logic for AccessCodePage.xaml
	/// </summary>
	public partial class AccessCodePage : Window
	{
		/// <summary>
		/// No code-behind logic; behaviour lives in AccessCodePageVM.
		/// </summary>
		public AccessCodePage()
		{
			InitializeComponent();
		}
	}
}
