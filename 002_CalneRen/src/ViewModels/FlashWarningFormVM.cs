/*
 * Backs a confirmation dialog whose Continue command requests closing through SignalClose when the
 * view model has no recorded errors.
 */
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;

namespace CalneRen.ViewModels
{
    public class FlashWarningFormVM : BaseVM
	{
		public RelayCommand ContinueCommand { get; }

        public FlashWarningFormVM()
        {
			this.ContinueCommand = new RelayCommand(
				_ => ExecuteContinue()
			);
        }

		private void ExecuteContinue()
		{
			if (ValidateAll())
				this.SignalClose = true;
		}


		private bool ValidateAll()
		{
			// Nothing in this class adds errors, so the result depends only on errors recorded
			// through BaseVM elsewhere.
			return !HasErrors;
		}
    }
}
