// Stand-in for SharePoint's request pipeline: starts the farm, loads the HTTP modules and handlers the features
// registered, sets SPContext for each request and maps /_layouts/images onto the setup folder (14\). Not SharePoint.
using System;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;

namespace SharePointHost
{
    public class HostModule : IHttpModule
    {
        public static string Url { get { return ConfigurationManager.AppSettings["Host.Url"] ?? "http://127.0.0.1:8080"; } }
        /// <summary>Central Administration's address.</summary>
        public static string AdminUrl { get { return ConfigurationManager.AppSettings["Host.AdminUrl"] ?? "http://127.0.0.1:8081"; } }

        public void Init(HttpApplication application)
        {
            HostRuntime.EnsureStarted(HttpRuntime.AppDomainAppPath, Url, AdminUrl);
            // The HTTP modules that the features registered in web.config, as IIS would load them.
            foreach (XmlAttribute type in HostRuntime.Site.WebApplication.WebConfig.SelectNodes("configuration/system.web/httpModules/add/@type"))
                ((IHttpModule)Activator.CreateInstance(Type.GetType(type.Value, true))).Init(application);
            application.BeginRequest += (sender, e) =>
            {
                // A module that ended the response (Response.End) within its own catch: .NET raises the abort again at the catch's
                // end, Mono not always, and its pipeline would go on past the module. The pending abort ends the request here.
                if ((System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
                {
                    System.Threading.Thread.ResetAbort();
                    ((HttpApplication)sender).CompleteRequest();
                    return;
                }
                var context = ((HttpApplication)sender).Context;
                var site = context.Request.Url.Port == new Uri(AdminUrl).Port ? HostRuntime.AdminSite : HostRuntime.Site;
                SPContext.Current = new SPContext(site, site.RootWeb);
                Guid listId;
                if (Guid.TryParse(context.Request.QueryString["List"], out listId))
                    SPContext.Current.List = site.RootWeb.Lists.FirstOrDefault(l => l.ID == listId);
                int itemId;
                if (SPContext.Current.List != null && int.TryParse(context.Request.QueryString["ID"], out itemId))
                    SPContext.Current.ListItem = SPContext.Current.List.Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == itemId);
                var path = context.Request.AppRelativeCurrentExecutionFilePath;
                if (path == "~/") context.RewritePath("~/Default.aspx");
                // /_layouts, /_controltemplates, /_vti_bin and /_admin are links into 14\ (made by the build); images lie apart.
                if (path.StartsWith("~/_layouts/images/", StringComparison.OrdinalIgnoreCase))
                    context.RewritePath("~/14/TEMPLATE/IMAGES/" + path.Substring(18), context.Request.PathInfo, context.Request.QueryString.ToString());
                // SharePoint serves its hive's LAYOUTS at /_layouts/15/ too: a file of LAYOUTS that LAYOUTS\15 does not hold.
                if (path.StartsWith("~/_layouts/15/", StringComparison.OrdinalIgnoreCase) && !System.IO.File.Exists(context.Server.MapPath(path))
                    && System.IO.File.Exists(context.Server.MapPath("~/_layouts/" + path.Substring(14))))
                    context.RewritePath("~/_layouts/" + path.Substring(14), context.Request.PathInfo, context.Request.QueryString.ToString());
                // A library's document or an item's attachment (no file of the host's): its bytes at its URL, as SharePoint serves them.
                var file = System.IO.File.Exists(context.Request.PhysicalPath) ? null : site.RootWeb.GetFile(context.Request.Path);
                if (file != null && file.Exists)
                {
                    context.Response.ContentType = MimeMapping.GetMimeMapping(file.Name);
                    context.Response.BinaryWrite(file.OpenBinary());
                    ((HttpApplication)sender).CompleteRequest();
                    return;
                }
                // SharePoint's own list settings and site settings pages (where the parts' settings pages return): plain pages of the host's.
                if (Regex.IsMatch(path, @"^~/_layouts/(15/)?(listedit|settings)\.aspx$", RegexOptions.IgnoreCase)) context.RemapHandler(new SettingsPage());
                // The HTTP handlers that the features registered in web.config (path wildcards such as *.cxml), as IIS would map them.
                foreach (XmlElement handler in HostRuntime.Site.WebApplication.WebConfig.SelectNodes("configuration/system.web/httpHandlers/add"))
                {
                    var type = Type.GetType(handler.GetAttribute("type"), false);
                    if (type == null || !Regex.IsMatch(path.Substring(2), "^" + Regex.Escape(handler.GetAttribute("path")).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)) continue;
                    context.RemapHandler((IHttpHandler)Activator.CreateInstance(type));
                    break;
                }
            };
            // SharePoint's pages all carry the postback script (__doPostBack and its two fields: the master page's controls
            // register it), which the parts' own links call; the host's plain pages carry it too.
            application.PreRequestHandlerExecute += (sender, e) =>
            {
                var page = ((HttpApplication)sender).Context.CurrentHandler as System.Web.UI.Page;
                if (page != null) page.PreRender += (s, a) => page.ClientScript.GetPostBackEventReference(page, string.Empty);
            };
            // A redirect to an application-relative URL (~/...) reaches the browser resolved, as ASP.NET resolves it (Mono's
            // Response.Redirect leaves it as it is when its query holds a colon).
            application.EndRequest += (sender, e) =>
            {
                var response = ((HttpApplication)sender).Context.Response;
                if (response.RedirectLocation != null && response.RedirectLocation.StartsWith("~/"))
                    response.RedirectLocation = VirtualPathUtility.ToAbsolute("~/") + response.RedirectLocation.Substring(2);
            };
        }

        public void Dispose() { }
    }
}
