using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Who supports the licensed product: shown in errors and used for failure reports. No copy
    /// holds it; written from its callers (request info, context, NoLicenseException, limits).
    /// </summary>
    public sealed class SupportInfo
    {
        public string Product;
        public string Company;
        public string Email;
        public string Phone;
        public string Website;
        public string FailureReportUrl;
        public bool ShowFinalErrorReport;
            public bool UseFormEffects;
        public bool IncludeAssemblies;
        public bool IncludeDetails;
        public bool IncludeSystemInfo;
}
}
