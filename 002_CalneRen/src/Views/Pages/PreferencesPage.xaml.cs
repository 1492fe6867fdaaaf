using CalneRen.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CalneRen.Views.Pages
{
	/// <summary>
	/// Interaction logic for PreferencesPage.xaml
	/// </summary>
	public partial class PreferencesPage : Window
	{
		/// <summary>
		/// No code-behind logic; behaviour lives in the bound view model.
		/// </summary>
		public PreferencesPage()
		{
			InitializeComponent();
		}
	}
}
