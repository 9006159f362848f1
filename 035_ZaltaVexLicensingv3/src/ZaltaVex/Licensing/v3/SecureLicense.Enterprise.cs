namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Products ask a licence whether it is the enterprise licence (IsEnterpriseLicense); no
    /// copy of SecureLicense holds the member. Written from those callers: the runtime's own
    /// enterprise rule (LicenseHelper.IsEnterprise) for the product being validated.
    /// </summary>
    public sealed partial class SecureLicense
    {
        public bool IsEnterpriseLicense
        {
            get { return LicenseHelper.IsEnterprise(); }
        }
    }
}
