using System.Windows;

namespace CalneRen.Views.Pages
{
	/// <summary>
	/// Interaction logic for AboutPage.xaml
	/// </summary>
	public partial class AboutPage : Window
	{
		/// <summary>
		/// No code-behind logic; behaviour lives in the bound view model.
		/// </summary>
		public AboutPage()
		{
			InitializeComponent();
		}
	}
}
