using System;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Base of the helpers that run a validation or deactivation on an STA thread. No copy holds
    /// it; written from its subclasses in SecureLicenseManager: Work runs on a new STA thread and
    /// GoAndWait blocks until it ends.
    /// </summary>
    public abstract class StaHelper
    {
        public bool DontRetryWorkOnFailed;

        protected abstract void Work();

        public void GoAndWait()
        {
            Thread thread = new Thread(new ThreadStart(Work));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();
        }
    }
}
