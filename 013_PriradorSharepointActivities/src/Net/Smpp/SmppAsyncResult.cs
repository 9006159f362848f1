/*
 * Tracks one outstanding SMPP request as an IAsyncResult. It holds the request PDU, the caller's
 * callback and state, and later the response or an Error. CompleteWithResponse and
 * CompleteSynchronously each mark the request done, signal any wait handle, run Cleanup once, and
 * then invoke the callback at most once. GetResult blocks until completion and then returns the
 * response or rethrows the stored exception. Counters changed with Interlocked keep each of these
 * steps single-shot when threads race.
 */
using System;
using System.Threading;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class SmppAsyncResult : IAsyncResult
	{
        #region Fields

        private AsyncCallback _asynchronousCallback;
        private PduItem _smppRequestCommand;
		private object _state;
		private int _cleanupCalled;
		private int _completeCalled;
		private int _callbackInvoked;
		private object _asyncWaitHandle;
        private PduItem _smppResponse;

		private DateTime _timeStamp = DateTime.MinValue;
		private bool _syschronesed;
		private bool _isCancelled;
        private Exception _exception;

		#endregion

		internal SmppAsyncResult(PduItem command, AsyncCallback asynchronousCallback, object state)
        {
			_smppRequestCommand = command;
            _state = state;
			_asynchronousCallback = asynchronousCallback;
			// Starting the counter at 1 when there is no callback means the increment in CallUser
			// never reaches 1, so a null callback is never invoked.
			_callbackInvoked = _asynchronousCallback != null ? 0 : 1;

        }

		private void CleanupOnce()
		{
            if (Interlocked.Increment(ref _cleanupCalled) == 1)
			{
				Cleanup();
			}
		}

		internal virtual void Cleanup()
		{
		}

		internal object GetResult()
		{
            // The wait handle is created only when the operation is still running, so a finished
            // operation returns without allocating one.
            if (_completeCalled == 0)
			{
				ManualResetEvent waitHandle = (ManualResetEvent) this.AsyncWaitHandle;
				waitHandle.WaitOne();
			}

            if (_exception != null)
				throw _exception;

            return _smppResponse;
		}
        private void SetCompleted(bool syschronesed)
		{
            _syschronesed = syschronesed;

			// mark we are done for sync calls
            Interlocked.Increment(ref _completeCalled);
            if (_asyncWaitHandle != null)
				((ManualResetEvent)_asyncWaitHandle).Set();

			CleanupOnce();
		}
        private void Complete(bool syschronesed, PduItem response)
		{
            // The response is stored before the completed flag is raised, so a waiter released by
            // the event can see it.
            _smppResponse = response;
            SetCompleted(syschronesed);
		}

		private void CallUser()
		{
            if (Interlocked.Increment(ref _callbackInvoked) == 1)
                _asynchronousCallback.Invoke(this);
		}

        internal void CompleteSynchronously(bool syschronesed)
        {
			SetCompleted(syschronesed);
			CallUser();

		}
		internal void CompleteWithResponse(bool syschronesed, PduItem response)
        {
			Complete(syschronesed, response);
            CallUser();
        }

		internal bool IsCancelled
		{
			get { return _isCancelled; }
			set { _isCancelled = value; }
		}

		internal DateTime Timestamp
		{
			get { return _timeStamp; }
			set { _timeStamp = value; }
		}

        internal Exception Error
        {
            get { return _exception; }
            set { _exception = value; }
        }

        public PduItem SmppResponseCommand
        {
            get { return _smppResponse; }
            set { _smppResponse = value; }
        }

        public PduItem SmppRequestCommand
        {
            get { return _smppRequestCommand; }
        }

        #region IAsyncResult Members

		public object AsyncState
		{
			get { return _state; }
		}
		
		public bool CompletedSynchronously
		{
            get { return _syschronesed; }
		}

		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get
			{
                int complete = _completeCalled;
                if (_asyncWaitHandle == null)
                    Interlocked.CompareExchange(ref _asyncWaitHandle, new ManualResetEvent(complete != 0), null);

                ManualResetEvent done = (ManualResetEvent)_asyncWaitHandle;

				// Covers a completion that happened after _completeCalled was read but before the
				// event existed, when SetCompleted found no handle to set.
				if (complete == 0 && _completeCalled != 0)
                    done.Set();

				return done;
			}
		}

		public bool IsCompleted
		{
			// If _completeCalled is not 0 than we are done, return true.
            get
            {
                return _completeCalled != 0;
            }
		}

		#endregion
	}
}
