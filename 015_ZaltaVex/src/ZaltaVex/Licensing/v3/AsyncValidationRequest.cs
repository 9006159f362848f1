/*
 * Runs a validation delegate on a thread of its own and lets callers poll for, wait on or cancel
 * its result. The constructor registers the request with the context and then starts the thread.
 * Go stores the result, or the exception, fires the completion handler and then tells the context
 * the request is finished. GetResult returns Canceled after a cancel or a failure; otherwise it
 * blocks on the thread until the result is set.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class AsyncValidationRequest
	{
		private bool _canceled;
		private readonly System.Threading.Thread _asyncThread;
		private readonly EventHandler _completedHandler;
		private readonly SecureLicenseContext _context;
		private readonly bool _reportError;
		private readonly AsyncValidationMethod _validationMethod;
		private readonly object[] _args;
		private ValidationResult _result;
		private bool _isComplete;
		private Exception _exception;
		
		public AsyncValidationRequest(AsyncValidationMethod validationMethod, SecureLicenseContext context, bool reportError, object[] args, EventHandler completedHandler)
		{
			// The request is registered before the thread starts, so the context already knows it
			// even if Go finishes at once and calls CompleteAsyncRequest.
			context.RegisterAsyncRequest(this);
			this._completedHandler = completedHandler;
			this._context = context;
			this._reportError = reportError;
			this._validationMethod = validationMethod;
			this._args = args;
			this._asyncThread = new System.Threading.Thread(Go);
			this._asyncThread.Start();
		}
		
		public bool IsComplete
		{
			get { return _isComplete; }
		}
		
		public Exception Exception
		{
			get { return _exception; }
		}

		private void Go()
		{
			try
			{
				try
				{
					_result = _validationMethod(_context, _reportError, _args);
					_isComplete = true;
				}
				catch (Exception ex)
				{
					if (_reportError)
					{
						if (ex is System.Threading.ThreadAbortException)
						{
							// Cancel sets _canceled before it aborts the thread, so only aborts
							// that come from elsewhere are reported.
							if (!_canceled) _context.ReportError("E_AbortedByUser", null, ex, ErrorSeverity.Low);
						}
						else _context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
					}
					
					_exception = ex;
					// A failure is also marked as canceled, so GetResult returns
					// ValidationResult.Canceled instead of an unset result.
					_canceled = true;
					_isComplete = true;
				}
			}
			finally
			{
				if (_completedHandler != null) _completedHandler(this, EventArgs.Empty);
				_context.CompleteAsyncRequest(this);
			}
		}
		
		public void Cancel()
		{
			_canceled = true;
			_asyncThread.Abort();
			
			try
			{
				_isComplete = true;
				if (_completedHandler != null) _completedHandler(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				if (_reportError) _context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
			}
		}
		
		public ValidationResult GetResult()
		{
			if (_canceled) return ValidationResult.Canceled;
			if (!_isComplete) _asyncThread.Join();
			return _result;
		}
	}
}
