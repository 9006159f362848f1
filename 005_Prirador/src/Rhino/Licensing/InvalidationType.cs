/*
 * Two reasons a license can become invalid: no new license can be obtained, or its time has
 * expired.
 */
namespace Rhino.Licensing
{
    public enum InvalidationType
    {
        CannotGetNewLicense,
        TimeExpired
    }
}
