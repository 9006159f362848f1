/*
 * Lists the five states a license status can take.
 */
namespace Prirador.Licensing
{
    public enum LicenseStatusType
    {
        /// <summary>
        /// Error is the zero value, so an unset status reads as Error.
        /// </summary>
        Error,
        Trial,
        Locked,
        Unlocked,
        Activated,
    }
}
