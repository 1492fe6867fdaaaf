using CalneRen.Infrastructure.BaseVMs;
using CalneRen.ViewModels;
using CalneRen.Views.Forms;
using ProtocolsLibrary.MIDALOR;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace CalneRen.Infrastructure.Services.VMLayer
{
	/// <summary>
	/// Opens windows for view models, so the view models hold no window references.
	/// </summary>
	public class ViewService
	{
		/// <summary>
		/// Shows the window with the view model as its DataContext and closes it when the view model
		/// signals.
		/// </summary>
		public void ShowView<TWindow>(BaseVM viewModel, bool isModal) where TWindow : Window, new()
		{
			TWindow window = new() { DataContext = viewModel };
			viewModel.PropertyChanged += (object? sender, PropertyChangedEventArgs e) =>
			{
				if (e.PropertyName == nameof(BaseVM.SignalClose) && viewModel.SignalClose)
				{
					window.Close();
				}
			};

			if (isModal)
			{
				window.ShowDialog();
			}
			else
			{
				window.Show();
			}
		}

		/// <summary>
		/// The chosen board, or HardwareID.UNKNOWN when the window is closed without OK.
		/// </summary>
		public HardwareID ShowView(BoardSelectionFormVM viewModel, bool isModal)
		{
			ShowView<BoardSelectionForm>(viewModel, isModal);
			return viewModel.SignalClose ? viewModel.GetValue() : HardwareID.UNKNOWN;
		}

		/// <summary>
		/// True only when Continue was pressed.
		/// </summary>
		public bool ShowView(FlashWarningFormVM viewModel, bool isModal)
		{
			ShowView<FlashWarningForm>(viewModel, isModal);
			return viewModel.SignalClose;
		}

		public void ShowMessage(string message)
		{
			MessageBox.Show(message);
		}

		/// <summary>
		/// Opens a file or address with the program the shell associates with it.
		/// </summary>
		public void LaunchExternalLink(string path)
		{
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
		}
	}
}
