using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// A limit that fails at design time or when running inside one of the configured host processes.
    /// </summary>
    [Serializable]
    internal class RuntimeLimit : DesigntimeOrRuntimeLimit
    {
        public override string Description
        {
            get { return LicenseMessages.Get("M_RuntimeLimitDescription"); }
        }

        public override string Name
        {
            get { return "Runtime"; }
        }

        /// <summary>
        /// The exact reverse of DesigntimeLimit: it passes only when IsDesigntime is false, and is
        /// hidden at design time.
        /// </summary>
        public override ValidationResult Validate(LicenseValidationContext context)
        {
            if (!IsDesigntime(context))
                return base.Validate(context);
            return context.AddError("E_RuntimeOnly", this, null, ErrorSeverity.Low);
        }

        public override ExtensionState GetLicenseState(LicenseValidationContext context)
        {
            if (IsDesigntime(context))
                return ExtensionState.Hidden;
            return base.GetLicenseState(context);
        }
    }
}
