/*
 * HTTP verbs, the operations a resource API can perform, and a minimal connection contract for
 * that API.
 */
using Prirador.Licensing;

namespace Prirador.ResourceManager.Api
{
    public enum HttpMethod
    {
        Get = 0,
        Post = 1,
        /// <summary>
        /// Unsupported takes the next value, 2.
        /// </summary>
        Unsupported
    }

    internal enum ApiOperation
    {
        /// <summary>
        /// None gets 0 implicitly, and ResourceText and RegionalSetting follow Release as 4 and 5.
        /// </summary>
        None,
        CheckLicense = 1,
        ActivateLicense = 2,
        ReleaseLicense = 3,
        ResourceText,
        RegionalSetting
    }

    internal interface IResourceApi
    {
        void Connect();
    }
}
