using System.Windows;

namespace CalneRen.Views.Pages
{
	/// <summary>
	/// Interaction logic for PermissionsPage.xaml
	/// </summary>
	public partial class PermissionsPage : Window
	{
		/// <summary>
		/// No code-behind logic; behaviour lives in the bound view model.
		/// </summary>
		public PermissionsPage()
		{
			InitializeComponent();
		}
	}
}
