/*
 * Inverts the design-time check: Validate and Peek defer to the base only when IsRunningInHost
 * reports no host. A licensed use in a designer or configured host process therefore fails with a
 * low-severity runtime-only error, and Peek returns Invalid there.
 */
using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
using System;
using ZaltaVex.Licensing.v3;


namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class RuntimeLimit : DesigntimeOrRuntimeLimit
	{
		#region Methods
		
		public override string Description
		{
			get { return SR.GetString("M_RuntimeLimitDescription"); }
		}
		
		public override string Name
		{
			get { return "Runtime"; }
		}
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!IsRunningInHost(context))
				return base.Validate(context);
			return context.ReportError("E_RuntimeOnly", this, null, ErrorSeverity.Low);
		}
		
		public override UpdateLevel Peek(SecureLicenseContext context)
		{
			if (IsRunningInHost(context))
				return PeekResult.Invalid;
			return base.Peek (context);
		}

		#endregion
	}
}
