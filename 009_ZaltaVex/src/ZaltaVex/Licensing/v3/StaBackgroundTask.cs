using System;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
	#region Controller Framework

	/// <summary>
	/// Used to run a piece of work on a background STA thread.
	/// </summary>
	/// <remarks>If the work throws an exception, it is either rethrown (when RethrowOnFailure is set) or retried once after one second;
	/// an exception from the retry is ignored.</remarks>
	internal abstract class StaBackgroundTask
	{
		/// <summary>
		/// Starts the work on a background STA thread and returns immediately.
		/// </summary>
		public void StartInBackground()
		{
			Thread thread = new Thread(ThreadProc);
			// STA is set before Start because the apartment state cannot be changed once the
			// thread runs.
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Name = this.ToString();
			thread.Start();
		}
		/// <summary>
		/// Starts the work on a background STA thread and doesn't return
		/// until the work has finished.
		/// </summary>
		public void RunAndWait()
		{
			StartInBackground();
			m_Event.WaitOne();
		}

		private void ThreadProc()
		{
			try
			{
				Execute();
			}
			catch (Exception)
			{
				// With RethrowOnFailure set, no retry happens and the exception leaves this
				// background thread.
				if (RethrowOnFailure)
					throw;

				try
				{
					// One second pause before the single retry; an exception from the retry is
					// swallowed, so at most two attempts are made.
					Thread.Sleep(1000);
					Execute();
				}
				catch {}
			}
			finally
			{
				// Runs even when the failure is rethrown or the retry fails, so RunAndWait always
				// returns once the work has ended.
				m_Event.Set();
			}
		}
		ManualResetEvent m_Event = new ManualResetEvent(false);

		protected abstract void Execute();

		/// <summary>
		/// Indicates whether exceptions are thrown back to the caller
		/// </summary>
		public bool RethrowOnFailure {get {return m_RethrowOnFailure;} set {m_RethrowOnFailure = value;}}
		bool m_RethrowOnFailure = false;
	}
	#endregion
}
