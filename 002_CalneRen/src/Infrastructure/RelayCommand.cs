/*
 * Wraps an action and an optional predicate as an ICommand. CanExecute only changes what bound
 * controls show after the owner calls RaiseCanExecuteChanged, because nothing else here raises the
 * event.
 */
using System;
using System.Windows.Input;

namespace CalneRen.Infrastructure
{
	/// <summary>
	/// An ICommand over delegates; without a can-execute function it can always execute.
	/// </summary>
	public class RelayCommand : ICommand
	{
		private readonly Action<object?> _execute;
		private readonly Func<object?, bool>? _canExecute;

		/// <summary>
		/// Controls bound to the command subscribe here and ask CanExecute again each time it
		/// fires.
		/// </summary>
		public event EventHandler? CanExecuteChanged;

		public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

		public void Execute(object? parameter) => _execute(parameter);

		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
}
