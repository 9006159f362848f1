/*
 * Two limits that let a license pass in only one kind of environment. DesigntimeLimit passes
 * validation on to the base checks only when IsDesigntime reports design time, and RuntimeLimit
 * does so only when it does not. In the other case, Validate records a low-severity error and Peek
 * returns Confirmation.Invalid without recording anything.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Web;
	using System.Security.Cryptography;
	using System.Security.Permissions;
	using System.Windows.Forms;
	using System.Drawing.Design;
	using System.Xml.Serialization;
  using System.ComponentModel;

#region DesigntimeLimit

	[Serializable()]
	internal class DesigntimeLimit : DesigntimeOrRuntimeLimit
	{
		override public string Description
		{
			get 
			{
				return Strings.L("M_DesigntimeLimitDescription");
			}
		}
		override public string Name
		{
			get
			{
				return "Designtime";
			}
		}
		public override ValidationResult Validate(ValidationContext context)
		{
			if (IsDesigntime(context))
				return base.Validate(context);
			// The error is recorded on the context and its result is returned directly, so the
			// base checks never run outside design time.
			return context.AddError("E_DesigntimeOnly", this, null, ErrorSeverity.Low);
		}
		public override Confirmation Peek(ValidationContext context)
		{
			if (!IsDesigntime(context))
				return Confirmation.Invalid;
			return base.Peek (context);
		}
	}

#endregion

#region RuntimeLimit

	[Serializable()]
	internal class RuntimeLimit : DesigntimeOrRuntimeLimit
	{
		override public string Description
		{
			get 
			{
				return Strings.L("M_RuntimeLimitDescription");
			}
		}
		override public string Name
		{
			get
			{
				return "Runtime";
			}
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			if (!IsDesigntime(context))
				return base.Validate(context);
			// This mirrors DesigntimeLimit: at design time the base checks are skipped and only
			// the E_RuntimeOnly record is produced.
			return context.AddError("E_RuntimeOnly", this, null, ErrorSeverity.Low);
		}
		public override Confirmation Peek(ValidationContext context)
		{
			if (IsDesigntime(context))
				return Confirmation.Invalid;
			return base.Peek (context);
		}
	}

#endregion
}
