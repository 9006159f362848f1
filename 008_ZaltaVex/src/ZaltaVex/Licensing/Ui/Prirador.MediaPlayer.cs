/*
 * Runs work on a background single-threaded-apartment thread with one delayed retry, and defines
 * event-argument types that carry activation context for validation and limit events. A subclass
 * supplies Execute. Start launches it without blocking, while StartAndWait blocks on a
 * manual-reset event that the worker sets once it finishes, whether it succeeded, retried or
 * failed. The event-argument classes only hold values passed in or set later.
 */
#pragma warning disable 1591

namespace ZaltaVex.Licensing.Ui
{
	#region Base Interfaces

	internal abstract class ThreadedTask
    {
        bool rethrowOnFailure=false;
        protected abstract void Execute();
        /// <summary>
        /// Created unsignalled and never reset here, so once it is set, any later wait on it
        /// returns at once.
        /// </summary>
        System.Threading.ManualResetEvent completed=new System.Threading.ManualResetEvent(false);

		public void Start()
        {
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            // Apartment state has to be set before thread.Start, because setting it on a started
            // thread throws.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground=true;
            thread.Name=this.ToString();
            thread.Start();            
		}

        public void StartAndWait()
        {
            Start();
            completed.WaitOne();
        }

        void Run()
        {
            try
            {
                Execute();
            }
            catch (System.Exception ex)
            {
                // When set, the exception leaves Run on the worker thread with no retry, though
                // the finally block still signals completion.
                if (rethrowOnFailure)
                    throw;
                
                // Otherwise it retries once after a one-second pause. If that also throws, the
                // first exception is reported, not the one from the retry.
                try
                {
                    System.Threading.Thread.Sleep(1000);
                    Execute();
                }
                catch
                {
                    ExceptionReporter.Report(ex);
                }
            }
            finally
            {
                completed.Set();
            }
        }

        public bool RethrowOnFailure { get { return rethrowOnFailure; } set { rethrowOnFailure = value; } }
    }

	#endregion
	
	#region Event Args

	internal class ValidationEventArgs : System.EventArgs
	{
        SecureLicense license;
        ActivationState context;
        ValidationRecord record;
        bool handled;

        public ValidationEventArgs(SecureLicense license, ActivationState context, ValidationRecord record)
        {
            this.context = context;
            this.license = license;
            this.record = record;
        }

        /// <summary>
        /// License and Record stay null with this constructor.
        /// </summary>
        public ValidationEventArgs(ActivationState context)
        {
            this.context = context;
        }

        public SecureLicense License { get { return license; } }
        public ActivationState Context { get { return context; } }
        public ValidationRecord Record { get { return record; } }
        public bool Handled { get { return handled; } set { handled = value; } }
    }

    internal class LimitEventArgs : System.EventArgs
    {
        ActivationState context;
        Limit limit;
        SuperFormPanel check;

        public LimitEventArgs(SuperFormPanel panel)
        {
            this.check = panel;
            // A null panel leaves Context and Limit null until they are set through the
            // properties.
            if (panel != null)
            {
                context = panel.Host.Context;
                this.limit = panel.Limit;
            }
        }

        public LimitEventArgs() { }

        public ActivationState Context { get { return context; } set { context = value; } }
        public Limit Limit { get { return this.limit; } set { this.limit = value; } }
        public SuperFormPanel Check { get { return this.check; } set { this.check = value; } }
    }

    #endregion
}

#pragma warning restore 1591
