/*
 * Helpers for an SPWeb: joining a site URL with a relative path, running a delegate with
 * AllowUnsafeUpdates switched on and then restored, and reading or writing keys in the
 * AllProperties bag.
 */
using Microsoft.SharePoint;

/// <summary>
/// Contains extension methods for SPWeb class.
/// </summary>
internal static class SPWebExtensions
{
    internal static string GetAbsoluteUrl(this SPWeb web, string relativeUrl)
    {
        Guard.ThrowIfNullOrEmpty(relativeUrl, "relativeUrl");
        relativeUrl = relativeUrl.TrimStart(new[] { '/' });
        return (web.Url.EndsWith("/") ? web.Url : web.Url + "/") + relativeUrl;
    }

    internal static void RunWithUnsafeUpdates(this SPWeb web, BoardExtensions.RefreshHandler code)
    {
        Guard.ThrowIfNull(web, "web");
        Guard.ThrowIfNull(code, "code");
        // Saves the flag so the finally block restores it even if the delegate throws.
        var rp = web.AllowUnsafeUpdates;
        web.AllowUnsafeUpdates = true;
        try
        {
            code();
        }
        finally { web.AllowUnsafeUpdates = rp; }
    }

    public static void SetProperty(this SPWeb web, string propertyName, object propertyValue)
    {
        if (web.AllProperties.ContainsKey(propertyName))
            web.AllProperties[propertyName] = propertyValue;
        else web.AllProperties.Add(propertyName, propertyValue);

    }

    public static object GetProperty(this SPWeb web, string propertyName)
    {
        if (web.AllProperties.ContainsKey(propertyName))
            return web.AllProperties[propertyName];
        // A missing key returns null, which looks the same as a stored null value.
        return null;
    }
}
