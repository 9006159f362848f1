/*
 * Tracks an impersonation or elevation attempt; disposing it reverts any stored impersonation
 * context.
 */
#pragma warning disable 1591
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
    internal sealed class ImpHandle : IDisposable
    {
        public WindowsImpersonationContext Imp;
        public bool CalledElevation;

        public void Dispose()
        {
            if (Imp != null) Imp.Undo();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// True when a context was stored or elevation was flagged, so elevation alone counts as
        /// valid even while Imp is null.
        /// </summary>
        public bool IsValid { get { return Imp != null || this.CalledElevation; } }
    }
}
