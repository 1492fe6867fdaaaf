/*
 * Offers every HardwareID value as a selectable board. When OK is pressed it validates the choice
 * and signals the dialog to close only if a real board was chosen; the caller then reads the
 * result through GetValue. Each BoardSubVM wraps one hardware id and shows its description as its
 * name.
 */
using ExtensionsLibrary;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using ProtocolsLibrary.MIDALOR;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;


namespace CalneRen.ViewModels
{
	public class BoardSelectionFormVM : BaseVM
	{
		BoardSubVM _selectedBoardVM;

		public RelayCommand OKCommand { get; }
		public BoardSubVM SelectedBoardVM
		{
			get => _selectedBoardVM;
			set
			{
				// Reference comparison, so selecting the same item again raises no change
				// notification.
				if (_selectedBoardVM != value)
				{
					_selectedBoardVM = value;
					OnPropertyChanged(nameof(SelectedBoardVM));
				}
			}
		}
		public ObservableCollection<BoardSubVM> BoardVMs { get; set; }

		public BoardSelectionFormVM()
		{
			this.OKCommand = new RelayCommand(
				_ => ExecuteOk());

			// Enum.GetValues includes HardwareID.UNKNOWN, so that placeholder also appears in
			// the list and is rejected by validation.
			this.BoardVMs = new ObservableCollection<BoardSubVM>(
				Enum.GetValues<HardwareID>().Select(hardwareID => new BoardSubVM(hardwareID))
			);
		}

		private void ExecuteOk()
		{
			// Validation runs only when OK is pressed, so errors appear after the first attempt
			// and stay until the next attempt clears them.
			if (ValidateAll())
				this.SignalClose = true;
		}

		private void ValidateSelectedBoard()
		{
			// Clearing first stops errors from piling up across repeated OK presses, since each
			// run adds at most one error.
			this.ClearErrors(nameof(this.SelectedBoardVM));

			if (SelectedBoardVM == null)
			{
				this.AddError(nameof(this.SelectedBoardVM), "Must select a board");
				return;
			}

			// HardwareID.UNKNOWN is a placeholder and not a valid choice.
			if (SelectedBoardVM.GetModel() == HardwareID.UNKNOWN)
			{
				this.AddError(nameof(this.SelectedBoardVM), "Cannot choose selected board");
				return;
			}
		}

		private bool ValidateAll()
		{
			this.ValidateSelectedBoard();
			return !HasErrors;
		}

		public HardwareID GetValue()
		{
			// With nothing selected, returns HardwareID.UNKNOWN so callers can detect that no
			// board was chosen.
			return this.SelectedBoardVM?.GetModel() ?? HardwareID.UNKNOWN;
		}
	}

	public class BoardSubVM : BaseVM
	{
		private readonly HardwareID _model;

		/// <summary>
		/// Display text comes from the enum value's description through GetDescription, not from
		/// the member name.
		/// </summary>
		public string Name => _model.GetDescription();

		public BoardSubVM(HardwareID hardwareID)
		{
			_model = hardwareID;
		}

		public HardwareID GetModel()
		{
			return _model;
		}
	}
}
