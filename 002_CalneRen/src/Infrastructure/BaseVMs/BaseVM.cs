/*
 * Derived view models raise PropertyChanged from their setters, and during validation they call
 * ClearErrors and then AddError for a property. Each call that changes the stored errors raises
 * ErrorsChanged, and the binding then reads GetErrors and HasErrors again. The code that shows the
 * window learns of a close request only by listening to PropertyChanged for SignalClose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CalneRen.Infrastructure.BaseVMs
{
	/// <summary>
	/// Change notification and validation errors for every view model. Setting SignalClose to true
	/// asks the window showing the view model to close.
	/// </summary>
	public abstract class BaseVM : INotifyPropertyChanged, INotifyDataErrorInfo
	{
		/// <summary>
		/// Maps a property name to its messages. A name is stored only while it has at least one
		/// message, so HasErrors can simply count the keys.
		/// </summary>
		private readonly Dictionary<string, List<string>> _errors = new();
		private bool _signalClose;

		public event PropertyChangedEventHandler? PropertyChanged;
		public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

		public bool SignalClose
		{
			get => _signalClose;
			set
			{
				_signalClose = value;
				// Raised on every set, even when the value has not changed, so setting true a
				// second time notifies the listeners again.
				OnPropertyChanged(nameof(SignalClose));
			}
		}

		public bool HasErrors => _errors.Count > 0;

		/// <summary>
		/// A null name is looked up under the empty-string key. A name with no errors gives an
		/// empty sequence, never null.
		/// </summary>
		public IEnumerable GetErrors(string? propertyName) =>
			_errors.TryGetValue(propertyName ?? string.Empty, out var errors) ? errors : Enumerable.Empty<string>();

		protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		protected void AddError(string propertyName, string error)
		{
			if (!_errors.TryGetValue(propertyName, out var errors))
			{
				errors = new List<string>();
				_errors[propertyName] = errors;
			}
			errors.Add(error);
			// Raised once for each added message, so adding two errors to one property raises the
			// event twice.
			ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
		}

		protected void ClearErrors(string propertyName)
		{
			// When the property had no errors, nothing is removed and no event is raised.
			if (_errors.Remove(propertyName))
			{
				ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
			}
		}
	}
}
