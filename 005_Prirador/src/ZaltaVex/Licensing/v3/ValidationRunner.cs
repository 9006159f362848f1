/*
 * Runs a validation handler on its own thread and lets callers wait for, cancel or inspect the
 * outcome. The constructor registers the runner with the validator and starts the thread at once.
 * Run stores either the handler's result or its exception, then fires the finished callback and
 * unregisters whether or not the handler threw. Finish uses an interlocked flag, so Run and Cancel
 * together invoke the callback at most once.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Threading;
	internal sealed class ValidationRunner
	{
		/// <summary>
		/// Set by Cancel before aborting and by Run on any exception; GetResult reports Canceled
		/// whenever it is set.
		/// </summary>
		private bool _canceled;
		private readonly EventHandler _finishedCallback;
		private readonly Thread _thread;
		private readonly LicenseValidator _validator;
		private readonly bool _reportErrors;
		private readonly ValidationHandler _handler;
		private readonly object[] _args;
		private ValidationResult _result;
		private bool _finished;
		private Exception _exception;
		/// <summary>
		/// 0 until the finished callback runs; Finish swaps it to 1 atomically.
		/// </summary>
		private int _callbackDone;

		private void Finish()
		{
			if (this._finishedCallback != null && Interlocked.Exchange(ref this._callbackDone, 1) == 0)
			{
				this._finishedCallback((object)this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The validator learns of the runner before the thread starts, so Run's
		/// RemoveParallelThread always follows the registration.
		/// </summary>
		public ValidationRunner(ValidationHandler handler, LicenseValidator validator, bool reportErrors, object[] args, EventHandler finishedCallback)
		{
			validator.AddParallelThread(this);
			this._finishedCallback = finishedCallback;
			this._validator = validator;
			this._reportErrors = reportErrors;
			this._handler = handler;
			this._args = args;
			this._thread = new Thread(new ThreadStart(this.Run));
			this._thread.Start();
		}

		public bool Finished
		{
			get
			{
				return this._finished;
			}
		}

		public Exception Exception
		{
			get
			{
				return this._exception;
			}
		}

		private void Run()
		{
			try
			{
				this._result = this._handler(this._validator, this._reportErrors, this._args);
				this._finished = true;
			}
			catch (Exception exception)
			{
				// Without reportErrors, exceptions are still stored but not reported. An abort
				// caused by Cancel is not reported because Cancel sets the flag first.
				if (this._reportErrors)
				{
					if (exception is ThreadAbortException)
					{
						if (!this._canceled)
						{
							this._validator.ReportError("E_AbortedByUser", null, exception, ErrorSeverity.Low, new object[0]);
						}
					}
					else
					{
						this._validator.ReportError("E_UnexpectedValidate", null, exception, ErrorSeverity.High, new object[0]);
					}
				}
				this._exception = exception;
				// Any exception marks the run canceled, so GetResult returns Canceled instead of a
				// partial result.
				this._canceled = true;
				this._finished = true;
			}
			finally
			{
				this.Finish();
				this._validator.RemoveParallelThread(this);
			}
		}

		public void Cancel()
		{
			this._canceled = true;
			// Finish is called below as well as in Run's finally; the interlocked flag keeps the
			// callback to a single call.
			this._thread.Abort();
			try
			{
				this._finished = true;
				this.Finish();
			}
			catch (Exception exception)
			{
				if (this._reportErrors)
				{
					this._validator.ReportError("E_UnexpectedValidate", null, exception, ErrorSeverity.High, new object[0]);
				}
			}
		}

		public ValidationResult GetResult()
		{
			if (this._canceled)
			{
				return ValidationResult.Canceled;
			}
			if (!this._finished)
			{
				this._thread.Join();
			}
			// Checked again after Join because Run may have set the flag on an exception while the
			// caller waited.
			if (this._canceled)
			{
				return ValidationResult.Canceled;
			}
			return this._result;
		}
	}
}
