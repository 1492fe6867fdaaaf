/*
 * Copies a title, a message, and an exception's message, source and stack trace into read-only
 * strings for the error window.
 */
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using System;

namespace CalneRen.ViewModels
{
	public class ErrorPageVM : BaseVM
	{
		public string Title { get; }
		public string Message { get; }
		public string ExceptionMessage { get; }
		public string ExceptionSource { get; }
		public string ExceptionStackTrace { get; }


		public ErrorPageVM(string title, string message, Exception exception)
		{
			Title = title;
			Message = message;
			ExceptionMessage = exception.Message;
			// Source and StackTrace can be null, for instance on an exception that was never
			// thrown, so they fall back to empty text; a null exception would already throw on the
			// line above.
			ExceptionSource = exception.Source ?? string.Empty;
			ExceptionStackTrace = exception.StackTrace ?? string.Empty;
		}
	}
}
