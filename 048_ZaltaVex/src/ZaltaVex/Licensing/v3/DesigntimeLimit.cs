/*
 * Passes validation and Peek on to the shared base only when IsRunningInHost reports a design-time
 * host, the counterpart of RuntimeLimit; otherwise Validate reports a low-severity
 * design-time-only error and Peek returns Invalid.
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
	public class DesigntimeLimit : DesigntimeOrRuntimeLimit
	{
		#region Constructors
		
		public DesigntimeLimit()
		{
		}
		
		#endregion

		#region Methods
		
		public override string Description
		{
			get { return SR.GetString("M_DesigntimeLimitDescription"); }
		}
		
		public override string Name
		{
			get { return "Designtime"; }
		}
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (IsRunningInHost(context))
				return base.Validate(context);
			return context.ReportError("E_DesigntimeOnly", this, null, ErrorSeverity.Low);
		}
		
		public override UpdateLevel Peek(SecureLicenseContext context)
		{
			// Returning Invalid here gives, outside a host, the same failure that Validate would,
			// without recording an error.
			if (!IsRunningInHost(context))
				return PeekResult.Invalid;
			return base.Peek (context);
		}
		
		#endregion
	}
}
