/*
 * Tracks one outstanding SMPP request under the IAsyncResult pattern until a response or failure
 * arrives. Completion goes through CompleteSynchronously, which records the response, marks the
 * result complete and releases any waiter. It then runs the Completed hook once and invokes the
 * user callback at most once. End blocks on the lazily created wait handle until then, rethrows
 * any stored Exception and otherwise returns the response.
 */
using System;
using System.Threading;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class SmppAsyncResult : IAsyncResult
  {
    private AsyncCallback _asyncCallbackQueried;
    private PduItem _requestCommand;
    private object _userAsyncState;
    private int _isCompletedDemand;
    private bool _completedSynchronously;
    private bool _isBackToBackCompletion;
    private Exception _exception;
    private object _waitHandle;
    private int _isCompleted;
    private DateTime _creationTime = DateTime.MinValue;
    private int _isCallbackQueried;
    private PduItem _responseCommand;
    internal SmppAsyncResult(PduItem request, AsyncCallback asyncCallback, object state)
    {
      _requestCommand = request;
      _userAsyncState = state;
      _asyncCallbackQueried = asyncCallback;
      // With no callback the counter starts at 1, so the increment in CallbackQueried never
      // reaches 1 and a null delegate is never called.
      _isCallbackQueried = ((asyncCallback != null) ? 0 : 1);
    }
    private void CommonComplete(bool complete)
    {
      _completedSynchronously = complete;
      Interlocked.Increment(ref _isCompleted);
      if (_waitHandle != null)
      {
        ((ManualResetEvent)_waitHandle).Set();
      }
      Demand();
    }
    private void CommonComplete(bool complete, PduItem response)
    {
      _responseCommand = response;
      this.CommonComplete(complete);
    }
    /// <summary>
    /// Exception must be assigned before completion for End to rethrow it instead of returning the
    /// response.
    /// </summary>
    internal object End()
    {
      if (_isCompleted == 0)
      {
        ((ManualResetEvent)AsyncWaitHandle).WaitOne();
      }
      if (_exception != null)
      {
        throw _exception;
      }
      return _responseCommand;
    }
    private void CallbackQueried()
    {
      if (Interlocked.Increment(ref _isCallbackQueried) == 1)
      {
        _asyncCallbackQueried(this);
      }
    }
    internal void CompleteSynchronously(bool complete)
    {
      this.CommonComplete(complete);
      CallbackQueried();
    }
    internal void CompleteSynchronously(bool complete, PduItem response)
    {
      this.CommonComplete(complete, response);
      CallbackQueried();
    }
    private void Demand()
    {
      if (Interlocked.Increment(ref _isCompletedDemand) == 1)
      {
        this.Completed();
      }
    }
    internal virtual void Completed()
    {
    }
    public PduItem SmppRequestCommand
    {
      get { return _requestCommand; }
    }
    internal bool IsBackToBackCompletion
    {
      get { return _isBackToBackCompletion; }
      set { _isBackToBackCompletion = value; }
    }
    internal DateTime CreationTime
    {
      get { return _creationTime; }
      set { _creationTime = value; }
    }
    internal Exception Exception
    {
      get { return _exception; }
      set { _exception = value; }
    }
    public PduItem SmppResponseCommand
    {
      get { return _responseCommand; }
      set { _responseCommand = value; }
    }
    public object AsyncState
    {
      get { return _userAsyncState; }
    }
    public bool CompletedSynchronously
    {
      get { return _completedSynchronously; }
    }
    public WaitHandle AsyncWaitHandle
    {
      get
      {
        // The completion flag is read before the handle is created; if completion happens in
        // between, the handle is set afterwards so no waiter blocks forever. CompareExchange keeps
        // only the first handle when two threads race.
        int isCompleted = _isCompleted;
        if (_waitHandle == null)
        {
          Interlocked.CompareExchange(ref _waitHandle, new ManualResetEvent(isCompleted != 0), null);
        }
        ManualResetEvent manualResetEvent = (ManualResetEvent)_waitHandle;
        if (isCompleted == 0 && _isCompleted != 0)
        {
          manualResetEvent.Set();
        }
        return manualResetEvent;
      }
    }
    public bool IsCompleted
    {
      get { return _isCompleted != 0; }
    }
  }
}
