/*
 * Hosts the main window, which closes itself when the standard Close command runs. Also holds a
 * binding converter that shows an element only when the bound configuration appears in a list
 * passed as the converter parameter.
 */
using CalneRen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CalneRen
{
	/// <summary>
	/// Interaction logic for CalneRenPage.xaml
	/// </summary>
	public partial class CalneRenPage : Window
	{
		public CalneRenPage()
		{
			InitializeComponent();

			// Any control in this window that raises ApplicationCommands.Close, such as a menu
			// item or button, ends up in CloseCommand.
			this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CloseCommand));
		}

		public void CloseCommand(object sender, ExecutedRoutedEventArgs e)
		{
			this.Close();
		}
	}

	public class ConfigurationConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// When the value or the parameter has the wrong type, the boolean false is returned
			// rather than a Visibility value.
			if (value is not Configuration configuration)
				return false;

			if (parameter is not IEnumerable<Configuration> configurations)
				return false;

			return configurations.Contains(configuration) ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// The binding is one-way, so changes on the target side are never written back to the
		/// source.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
