using System;
using System.Threading;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Tracks one request until its response arrives. Completion, the callback and cleanup each run
	/// only once, guarded by Interlocked counters.
	/// </summary>
	public class SmppAsyncResult : IAsyncResult
	{
		private AsyncCallback _callback;
		private PduItem _SmppRequestCommand;
		private object _state;
		private int _cleanupOpCount;
		private bool _completedSynchronously;
		private bool _synchronousCall;
		private Exception _Exception;
		private object _handle;
		private int _completedCnt;
		private int _callbackCnt;
		private PduItem _SmppResponseCommand;
		internal bool hasCompletedEnd;
		private DateTime _StartedAsyncTime = DateTime.MinValue;

		/// <summary>
		/// Holds the request, the caller's state and the callback.
		/// </summary>
		internal SmppAsyncResult(PduItem header, AsyncCallback callback, object state)
		{
			this._SmppRequestCommand = header;
			this._state		= state;
			this._callback  = callback;

			// Without a callback the counter starts at 1, so InvokeCallback sees 2 and never calls
			// a null delegate.
			this._callbackCnt		= callback != null ? 0 : 1;
		}

		/// <summary>
		/// This method marks the asynchronous operation as completed.
		/// </summary>
		/// <param name="completedSynchronously">true, when asynchronous operation finish it's execution synchroniously.</param>
		private void MarkAsCompleted(bool completedSynchronously)
		{
			this._completedSynchronously = completedSynchronously;

			// Counted rather than a flag; any non-zero value means completed.
			Interlocked.Increment(ref _completedCnt);

			// if we have a wait handle, we need to signal it
			if(_handle != null)
				((ManualResetEvent)this._handle).Set();

			// Runs Cleanup once, however many times completion is marked.
			RaiseCleanupOperation();
		}
		private void MarkAsCompleted(bool completedSyncronously, PduItem response)
		{
			// The response is stored before the completed count is raised, so waiters released by
			// completion can read it.
			this._SmppResponseCommand = response;
			this.MarkAsCompleted(completedSyncronously);
		}

		internal object End()
		{
			// Waits only if not yet completed; AsyncWaitHandle covers the race where completion
			// lands between this check and the wait.
			if(_completedCnt == 0)
			{
				ManualResetEvent asyncWaitHandle = (ManualResetEvent)this.AsyncWaitHandle;
				asyncWaitHandle.WaitOne();
			}
			// An error recorded for the request is rethrown to the caller instead of returning a
			// response.
			if(this.AsyncException != null)
				throw this.AsyncException;
			
			return _SmppResponseCommand;
		}
		

		// Call the end user's callback method
		private void InvokeCallback()
		{
			// Only the first call reaches the callback; later completions are ignored.
			if(Interlocked.Increment(ref _callbackCnt)	 == 1)
				_callback.Invoke(this);
		}
		internal void MarkAsCompletedWithCallback(bool completedSynchronously)
		{
			this.MarkAsCompleted(completedSynchronously);
			this.InvokeCallback();
		}
		/// <summary>
		/// Despite the name, this takes the response PDU and marks completion like a success; any
		/// error must be set in AsyncException first.
		/// </summary>
		internal void MarkAsFaultedWithCallback(bool completedSyncronously, PduItem response)
		{
			MarkAsCompleted(completedSyncronously, response);
			this.InvokeCallback();
		}

		public PduItem SmppRequestCommand
		{
			get{return _SmppRequestCommand;}
		}

		internal bool SynchronousCall
		{
			set{this._synchronousCall = value;}
			get{return this._synchronousCall;}
		}
		internal DateTime StartedAsyncTime
		{
			set{this._StartedAsyncTime = value;}
			get{return this._StartedAsyncTime;}
		}
		internal Exception AsyncException
		{
			set{this._Exception = value;}
			get{return this._Exception;}
		}

		public PduItem SmppResponseCommand
		{
			get{return this._SmppResponseCommand;}
			set{this._SmppResponseCommand = value;}
		}

		void RaiseCleanupOperation()
		{
			// The first caller runs Cleanup; later calls do nothing.
			if(Interlocked.Increment(ref this._cleanupOpCount) == 1)
				this.Cleanup();
		}

		/// <summary>
		/// Hook for subclasses; the base version does nothing.
		/// </summary>
		internal virtual void Cleanup(){}

		#region IAsyncResult Members
		/// <summary>
		/// Returns user defined object passed in <b>state</b> parameter.
		/// </summary>
		public object AsyncState
		{
			get{return this._state;}
		}
		public bool CompletedSynchronously
		{
			get{return _completedSynchronously;}
		}
		public WaitHandle AsyncWaitHandle
		{
			get
			{
				// NOTE: this method is expensive, since a ManualResetEvent is expensive, so we only instantiate
				// it if somebody asks for it.
				int localCount = this._completedCnt;

				// set up the manual reset event in a thread safe manner (since it might not get used)
				if (this._handle == null)
					Interlocked.CompareExchange(ref this._handle, new ManualResetEvent( !(localCount == 0) ), null);

				ManualResetEvent set = (ManualResetEvent)this._handle;
				// Covers completion that finished after the count was read but before the event
				// existed, which would otherwise leave waiters blocked.
				if (localCount == 0 && (this._completedCnt != 0))
					set.Set();

				return set;
			}
		}
		public bool IsCompleted
		{
			get{return !(this._completedCnt == 0);}
		}
		#endregion
	} // SmppAsyncResult
}
