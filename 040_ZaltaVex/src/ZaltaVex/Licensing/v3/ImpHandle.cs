/*
 * Wraps a Windows impersonation context so that disposing the handle undoes the impersonation, if
 * one is held.
 */
using System;
using System.Security.Principal;

namespace ZaltaVex.Licensing.v3
{
	public sealed class ImpHandle : IDisposable
	{
		public WindowsImpersonationContext Imp;
		public void Dispose()
		{
			if (Imp != null) Imp.Undo();
			GC.SuppressFinalize(this);
		}
		public bool IsValid { get { return Imp != null; } }
	}
}
