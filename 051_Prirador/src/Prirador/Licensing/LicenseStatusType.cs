namespace Prirador.Licensing
{
    /// <summary>
    /// Available variants of licence status for given SharePoint product.
    /// </summary>
    public enum LicenseStatusType
    {
        /// <summary>
        /// Error is 0, so a LicenseStatusType that was never assigned reads as Error rather than as
        /// a valid state.
        /// </summary>
        Error,
        Trial,
        Locked,
        Unlocked,
        Activated

    }
}
