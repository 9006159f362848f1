/*
 * Holds a Windows impersonation context so that disposing the scope undoes that impersonation.
 */
using System;
using System.Security.Principal;

namespace ZaltaVex.Licensing.v3
{
    internal sealed class ImpersonationScope : System.IDisposable
    {
        public WindowsImpersonationContext ImpersonationContext;

        public void Dispose()
        {
            WindowsImpersonationContext context = ImpersonationContext;
            // A scope whose context was never assigned disposes without doing anything.
            if (context != null)
            {
                ImpersonationContext.Undo();
            }
            System.GC.SuppressFinalize(this);
        }

        public bool IsImpersonating
        {
            get
            {
                // True once a context is assigned; Dispose leaves the field set, so this still
                // reads true after Undo.
                return ImpersonationContext != null;
            }
        }
    }
}
