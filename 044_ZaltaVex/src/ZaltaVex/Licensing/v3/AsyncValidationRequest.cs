/*
 * Runs a validation delegate on a thread of its own, and registers itself with the context before
 * that thread starts. When the thread ends it calls CompleteAsyncRequest. The result, the
 * completion flag and any exception are stored in fields, which IsComplete, Exception and
 * GetResult read. GetResult joins the thread if the work has not finished yet. Cancel sets the
 * canceled flag, aborts the thread and raises the completed handler itself.
 */
using System;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{	
	public sealed class AsyncValidationRequest
	{
		private bool _canceled;
		private readonly EventHandler _completedHandler;
		private readonly Thread _asyncThread;
		private readonly SecureLicenseContext _context;
		private readonly bool _reportError;
		private readonly AsyncValidationMethod _validationMethod;
		private readonly object[] _args;

		private ValidationResult _result;
		private bool _isComplete;
		private Exception _exception;

		public AsyncValidationRequest(AsyncValidationMethod validationMethod, SecureLicenseContext context, bool reportError, object[] args, EventHandler completedHandler )
		{
			// Registration happens before the thread starts, so the context already knows the
			// request by the time Go calls CompleteAsyncRequest.
			context.RegisterAsyncRequest (this);
			_completedHandler = completedHandler;
			_context = context;
			_reportError = reportError;
			_validationMethod = validationMethod;
			_args = args;
			_asyncThread = new Thread (new ThreadStart (Go));
			_asyncThread.Start();
		}

		public bool IsComplete
		{
			get
			{
				return _isComplete;
			}
		}

		public Exception Exception
		{
			get
			{
				return _exception;
			}
		}

		private void Go()
		{
			try
			{
				try
				{
					_result = _validationMethod (_context, _reportError, _args);
					_isComplete = true;
				}
				catch (Exception ex)
				{
					if (_reportError)
					{
						// An abort is reported as a user abort only when Cancel has not already
						// set _canceled.
						if (ex is ThreadAbortException)
						{
							if (!_canceled)
								_context.ReportError("E_AbortedByUser", null, ex, ErrorSeverity.Low);
						}
						else
							_context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
					}
					// Exception is recorded, so we can mark this as canceled
					_exception = ex;
					// Setting _canceled here makes GetResult return Canceled after any failure,
					// not only after Cancel.
					_canceled = true;
					_isComplete = true;
				}
			}
			finally
			{
				// This finally block raises the handler and releases the request from the context,
				// both on success and on failure.
				if (_completedHandler != null)
					_completedHandler (this, EventArgs.Empty);
				_context.CompleteAsyncRequest (this);
			}
		}

		public void Cancel()
		{
			_canceled = true;
			_asyncThread.Abort();
			
			// Now signal that this is complete
			// But it may already be complete (i.e. if the user
			// called it on the thread that would call the
			// _completedHandler)
			try
			{
				_isComplete = true;
				if (_completedHandler != null)
					_completedHandler(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				if (_reportError)
					_context.ReportError ("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
			}
		}

		public ValidationResult GetResult()
		{
			// A canceled request returns at once without waiting for the thread.
			if (_canceled)
				return ValidationResult.Canceled;

			// Join blocks until Go has stored _result.
			if (!_isComplete)
				_asyncThread.Join();

			return _result;
		}
	}
}
