/*
 * Holds an optional Windows impersonation context and reverts it when disposed, so a using block
 * ends impersonation on exit.
 */
using System;
using System.IO.IsolatedStorage;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Security.Permissions;
using System.Runtime.Remoting;

namespace ZaltaVex.Licensing.v3
{
    public sealed class ImpersonationGuard : IDisposable
    {
        public System.Security.Principal.WindowsImpersonationContext ImpersonationContext;

        public void Dispose()
        {
            // A null context means no impersonation began, so there is nothing to undo.
            if (ImpersonationContext != null)
                ImpersonationContext.Undo();
            GC.SuppressFinalize(this);
        }

        public bool IsImpersonating { get {return ImpersonationContext != null;}}
    }
}
