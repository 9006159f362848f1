namespace Rhino.Licensing
{
    /// <summary>
    /// What caused the license to fail to validate
    /// </summary>
    public enum InvalidationType
    {
        /// <summary>
        /// Used when the license could not be renewed, as distinct from expiry.
        /// </summary>
        CannotGetNewLicense,
        TimeExpired
    }
}
