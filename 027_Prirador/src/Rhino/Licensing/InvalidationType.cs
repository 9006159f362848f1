/*
 * Two reasons a license becomes invalid: no new license could be obtained, or time expired.
 */
namespace Rhino.Licensing {
    public enum InvalidationType {
        CannotGetNewLicense = 0,
        TimeExpired = 1,
    }
}
