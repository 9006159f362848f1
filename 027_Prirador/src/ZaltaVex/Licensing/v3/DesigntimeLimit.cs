/*
 * Limit that passes only inside a host process as judged by IsHostProcess; Peek returns Deny
 * elsewhere, so callers see it as closed before Validate runs.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class DesigntimeLimit : DesigntimeOrRuntimeLimit
	{


		public DesigntimeLimit()
		{
		}
		public override string Description
		{
			get { return Resources.GetMessage("M_DesigntimeLimitDescription"); }
		}
		public override string Name
		{
			get { return "Designtime"; }
		}
		public override ValidationResult Validate(ValidationContext context)
		{
			if (IsHostProcess(context))
				return base.Validate(context);
			return context.AddErrorFormat("E_DesigntimeOnly", this, null, ErrorSeverity.Low);
		}
		public override PeekState Peek(ValidationContext context)
		{
			if (!IsHostProcess(context))
				return PeekState.Deny;
			return base.Peek(context);
		}
	}
}
