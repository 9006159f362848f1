/*
 * Mirror of DesigntimeLimit: it passes only outside a host process, and Peek returns Deny inside
 * one so the limit reads as closed there.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class RuntimeLimit : DesigntimeOrRuntimeLimit
	{
		public override string Description
		{
			get { return Resources.GetMessage("M_RuntimeLimitDescription"); }
		}
		public override string Name
		{
			get { return "Runtime"; }
		}
		public override ValidationResult Validate(ValidationContext context)
		{
			if (!IsHostProcess(context))
				return base.Validate(context);
			return context.AddErrorFormat("E_RuntimeOnly", this, null, ErrorSeverity.Low);
		}
		public override PeekState Peek(ValidationContext context)
		{
			if (IsHostProcess(context))
				return PeekState.Deny;
			return base.Peek(context);
		}

	}
}
