/*
 * Callback signature delivering a LicenseNotification along with the object that raised it.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void ResultHandler(object sender, LicenseNotification e);
}
