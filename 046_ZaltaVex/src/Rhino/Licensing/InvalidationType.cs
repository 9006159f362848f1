/*
 * Invalidation reasons; CannotGetNewLicense is zero and the default.
 */
namespace Rhino.Licensing
{
    public enum InvalidationType
    {
        CannotGetNewLicense,
        TimeExpired,
    }
}
