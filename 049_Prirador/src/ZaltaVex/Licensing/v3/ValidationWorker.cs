/*
 * Runs a validation delegate on its own thread and registers itself with the context as a pending
 * request for the thread's lifetime. The worker thread stores either the result or the exception,
 * and reports failures to the context when asked to. It then fires the done callback and
 * deregisters. Cancel aborts the thread and may fire the callback first, but the callback fires at
 * most once. WaitForResult blocks until the thread ends and returns Canceled for any cancel or
 * failure.
 */
using System;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Runs a validation operation on a separate thread that can be canceled.
	/// </summary>
	internal sealed class ValidationWorker
	{
		private bool _aborted;
		private readonly EventHandler _done;
		private readonly System.Threading.Thread _thread;
		private readonly SecureLicenseContext _helper;
		private readonly bool _helperExceptions;
		private readonly OperationDelegate _function;
		private ValidationResult _logic;
		private bool _finished;
		private Exception _exception;
		private object[] _args;
		private int _doneSignaled;

		private void SignalDone ()
		{
			// The exchange lets only the first caller, either the worker thread or Cancel, run the
			// callback.
			if ( _done != null && System.Threading.Interlocked.Exchange ( ref _doneSignaled , 1 ) == 0 )
				_done ( this , EventArgs.Empty );
		}

		public ValidationWorker ( OperationDelegate cb , SecureLicenseContext helper ,
			bool helperExceptions , object[] args , EventHandler done )
		{
			helper.AddPendingRequest ( this );
			_done = done;
			_helper = helper;
			_helperExceptions = helperExceptions;
			this._function = cb;
			this._args = args;

			_thread = new System.Threading.Thread ( new System.Threading.ThreadStart ( RunFunction ) );
			_thread.Start ();
		}

		public bool IsFinished
		{
			get
			{
				return _finished;
			}
		}

		public Exception Error
		{
			get
			{
				return _exception;
			}
		}

		private void RunFunction ()
		{
			try
			{
				_logic = _function ( _helper , _helperExceptions , _args );
				_finished = true;
			}
			catch ( Exception ex )
			{
				if ( _helperExceptions )
				{
					if ( ex is System.Threading.ThreadAbortException )
					{
						// Cancel sets _aborted before aborting, so its own abort is not reported;
						// any other abort is reported at low severity.
						if ( !_aborted )
							_helper.ReportError ( "E_AbortedByUser" , null , ex , ErrorSeverity.Low );
					}
					else
						_helper.ReportError ( "E_UnexpectedValidate" , null , ex , ErrorSeverity.High );
				}
				_exception = ex;
				// A failure also counts as aborted, so WaitForResult returns Canceled and the
				// exception stays in Error.
				_aborted = true;
				_finished = true;
			}
			finally
			{
				// The done callback runs before the request leaves the context's pending list, on
				// the worker thread unless Cancel has already signaled it.
				SignalDone ();
				_helper.RemovePendingRequest ( this );
			}
		}
				
		public void Cancel ()
		{
			_aborted = true;
			_thread.Abort ();
			try
			{
				_finished = true;
				SignalDone ();
			}
			catch ( Exception e )
			{
				if ( _helperExceptions )
					_helper.ReportError ( "E_UnexpectedValidate" , null , e , ErrorSeverity.High );
			}
		}

		public ValidationResult WaitForResult ()
		{
			if ( _aborted )
				return ValidationResult.Canceled;
			if ( !_finished )
				_thread.Join ();
			// Checked again after Join because the run may have failed or been canceled while
			// waiting.
			if ( _aborted )
				return ValidationResult.Canceled;
			return _logic;
		}
	}
}
