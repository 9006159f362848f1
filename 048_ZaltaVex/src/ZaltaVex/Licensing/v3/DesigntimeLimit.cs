using System;
using ZaltaVex.Licensing.v3;


namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Allowed only inside a design-time host; anywhere else it fails and Peek reports Invalid.
	/// </summary>
	[Serializable]
	internal class DesigntimeLimit : DesigntimeOrRuntimeLimit
	{
		#region Constructors
		
		public DesigntimeLimit()
		{
		}
		
		#endregion

		#region Methods
		
		public override string Description
		{
			get { return ResourceStrings.GetString("M_DesigntimeLimitDescription"); }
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
			if (!IsRunningInHost(context))
				return UpdateLevel.Invalid;
			return base.Peek (context);
		}
		
		#endregion
	}
}
