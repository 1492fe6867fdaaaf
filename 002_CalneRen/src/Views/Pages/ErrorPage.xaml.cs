using System.Windows;

namespace CalneRen.Views.Pages
{
	/// <summary>
	/// Interaction logic for ErrorPage.xaml
	/// </summary>
	public partial class ErrorPage : Window
	{
		/// <summary>
		/// No code-behind logic; content comes from ErrorPageVM.
		/// </summary>
		public ErrorPage()
		{
			InitializeComponent();
		}
	}
}
