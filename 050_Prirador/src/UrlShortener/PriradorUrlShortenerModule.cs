/*
 * HTTP module that turns requests for short URLs into redirects. On each BeginRequest it checks
 * whether the request path looks like a short name. If so, it reads the stored target with
 * elevated privileges and rebuilds the full URL on the target web application. It then ends the
 * response with a script redirect. Requests whose path is not a valid short name, or whose name is
 * not stored, continue normally, and any exception is only written to the trace.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Web;
using Prirador.UrlShortener.DataStore;
using Prirador.UrlShortener.Helpers;

namespace Prirador.UrlShortener
{
    class PriradorUrlShortenerModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.BeginRequest += new EventHandler(context_BeginRequest);
        }

        private void context_BeginRequest(object sender, EventArgs e)
        {
            try
            {
                SPSecurity.CodeToRunElevated elevatedCode = null;
                {
                    var context = HttpContext.Current;
                    var fullUrl = context.Request.Url.ToString();                    
                    if (IsValidUrl(fullUrl))
                    {
                        PriradorTraceProvider.WriteTrace("It is valid url");
                        if (elevatedCode == null)
                        {
                            elevatedCode = new SPSecurity.CodeToRunElevated(delegate()
                            {
                                var store = new UrlStore(string.Empty);
                                // Validation saw the lowercased path, but the store lookup uses
                                // the path as requested with outer slashes removed, e.g. "/AbC/"
                                // becomes "AbC".
                                var shortName = context.Request.Url.LocalPath.Trim('/');
                                var longUrlString = store[shortName];
                                store.Dispose();
                                if (!string.IsNullOrEmpty(longUrlString))
                                {
                                    var longUrl = LongUrl.ToObject(longUrlString);
                                    var longWebApp = SPWebApplication.Lookup(new Uri(longUrl.WebApplicationUrl));
                                    // The Default zone is used unless the requesting URL belongs
                                    // to a farm web application. In that case its site
                                    // collection's zone is used, so the redirect stays in the
                                    // caller's zone.
                                    var zone = SPUrlZone.Default;
                                    var currentWebApp = SPWebApplication.Lookup(new Uri(fullUrl));
                                    if (currentWebApp != null)
                                    {
                                        var currentSpSite = new SPSite(fullUrl);
                                        try
                                        {
                                            zone = currentSpSite.Zone;
                                        }
                                        finally
                                        {
                                            if (currentSpSite != null)
                                                currentSpSite.Dispose();
                                        }
                                    }
                                    var longFullUrl = longWebApp.GetResponseUri(zone).AbsoluteUri
                                        + longUrl.RelativeUrl.Trim('/'); 
                                    Redirect(longFullUrl, context.Response);
                                }
                            });
                        }
                        SPSecurity.RunWithElevatedPrivileges(elevatedCode);
                    }
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTrace(ex.ToString());    
            }
        }
        
        private bool IsValidUrl(string path)
        {
            var result = false;
            path = path.ToLower();
            var absoluteUri = new Uri(path);
            if (absoluteUri != null)
            {
                if (!string.IsNullOrEmpty(absoluteUri.AbsoluteUri))
                {
                    result = Validation.IsValidShortName(absoluteUri.AbsolutePath.Trim('/'));
                }
            }
            return result;
        }

        public static void Redirect(string url, HttpResponse response)
        {
            PriradorTraceProvider.WriteTrace("Start redirecting");
            response.Clear();
            response.Headers.Add("Content-Type", "text/html; charset=utf-8");
            response.Write("<html><head><title>Redirecting</title></head><body>");
            // JavaScriptStringEncode keeps quotes or backslashes in the URL inside the script
            // string. The browser navigates by script, not by an HTTP redirect status.
            response.Write(string.Format("<script> window.location.href = '{0}'; </script>", HttpUtility.JavaScriptStringEncode(url)));
            response.Write("</body></html>");
            // Ends the request once the redirect page is written, so nothing else is added to the
            // response.
            response.End();
        }
    }
}
