// Stand-in for SharePoint's utilities, request context, security and logging. Not SharePoint.
using System;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, RelativeToLocalizedLayoutsPage = 16, DoNotEndResponse = 32, Static = 64, DoNotEncodeUrl = 128 }

    public static partial class SPUtility
    {
        /// <summary>The folder that stands for SharePoint's setup folder (the "14 hive"); the host sets it.</summary>
        public static string SetupRoot { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "14");

        public static string GetGenericSetupPath(string subDirectory)
        {
            return Path.Combine(SetupRoot, (subDirectory ?? "").Replace('\\', Path.DirectorySeparatorChar));
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0)
                url = (SPContext.Current == null ? "" : SPContext.Current.Web.ServerRelativeUrl.TrimEnd('/')) + "/_layouts/15/" + url;
            context.Response.Redirect(url, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        public static void TransferToErrorPage(string message)
        {
            // Throws SPException with the message, where SharePoint sends the request on to its
            // error page instead.
            throw new SPException(message);
        }

        public static string GetServerRelativeUrlFromPrefixedUrl(string url)
        {
            return url.Replace("~sitecollection", SPContext.Current == null ? "" : SPContext.Current.Site.ServerRelativeUrl.TrimEnd('/'))
                      .Replace("~site", SPContext.Current == null ? "" : SPContext.Current.Web.ServerRelativeUrl.TrimEnd('/'));
        }

        public static string ConcatUrls(string first, string second) { return first.TrimEnd('/') + "/" + second.TrimStart('/'); }

        /// <summary>
        /// Throws UnauthorizedAccessException carrying the exception's message, where SharePoint
        /// redirects to its access-denied page.
        /// </summary>
        public static void HandleAccessDenied(Exception ex) { throw new UnauthorizedAccessException(ex == null ? "Access denied." : ex.Message, ex); }

        public static void EnsureSiteAdminAccess(SPWeb web)
        {
            // A user who is not a site admin gets UnauthorizedAccessException here, where
            // SharePoint answers with its access-denied page.
            if (!web.CurrentUser.IsSiteAdmin) throw new UnauthorizedAccessException("Access denied.");
        }

        /// <summary>"$Resources:File,Key" (or "$Resources:Key" in the default file) is the value of Key in the setup folder's Resources\File.resx; other text stays.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (source == null || !source.StartsWith("$Resources:")) return source;
            var parts = source.Substring("$Resources:".Length).Split(new[] { ',' }, 2);
            var file = Path.Combine(GetGenericSetupPath("Resources"), (parts.Length == 2 ? parts[0] : defaultResourceFile) + ".resx");
            if (!File.Exists(file)) return source;
            var value = System.Xml.Linq.XElement.Load(file).Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == parts[parts.Length - 1].Trim());
            return value == null ? source : (string)value.Element("value");
        }
    }

    public static partial class SPHttpUtility
    {
        public static string HtmlEncode(string value) { return HttpUtility.HtmlEncode(value); }
        public static string HtmlDecode(string value) { return HttpUtility.HtmlDecode(value); }
        public static string UrlKeyValueEncode(string value) { return HttpUtility.UrlEncode(value); }
        public static string UrlKeyValueDecode(string value) { return HttpUtility.UrlDecode(value); }
        public static string UrlPathEncode(string value, bool allowHashParameter) { return HttpUtility.UrlPathEncode(value); }
        public static string EcmaScriptStringLiteralEncode(string value) { return HttpUtility.JavaScriptStringEncode(value); }
        public static string HtmlUrlAttributeEncode(string value) { return HttpUtility.HtmlAttributeEncode(value); }
    }

    public static partial class SPEncode
    {
        public static string HtmlEncode(string value) { return HttpUtility.HtmlEncode(value); }
        public static string UrlEncode(string value) { return HttpUtility.UrlEncode(value); }
        public static string ScriptEncode(string value) { return HttpUtility.JavaScriptStringEncode(value); }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The request's site and web; the host sets them for each request.</summary>
    public partial class SPContext
    {
        private const string Key = "Microsoft.SharePoint.SPContext";
        [ThreadStatic] private static SPContext threadContext;

        public SPContext(SPSite site, SPWeb web) { Site = site; Web = web; }

        public static SPContext Current
        {
            // Without HttpContext.Current, or when its Items hold no context, this falls back to a
            // value kept per thread; SharePoint gives null outside a request.
            get { return HttpContext.Current != null ? HttpContext.Current.Items[Key] as SPContext ?? threadContext : threadContext; }
            set
            {
                if (HttpContext.Current != null) HttpContext.Current.Items[Key] = value;
                threadContext = value;
            }
        }

        public SPSite Site { get; }
        public SPWeb Web { get; }
        public SPList List { get; set; }
        public SPListItem ListItem { get; set; }
        public int ItemId { get { return ListItem == null ? 0 : ListItem.ID; } }
        public Guid ListId { get { return List == null ? Guid.Empty : List.ID; } }
        public WebControls.SPFormContext FormContext { get; } = new WebControls.SPFormContext();
        public bool IsDesignTime { get { return false; } }
        public bool IsPopUI { get { return HttpContext.Current != null && HttpContext.Current.Request.QueryString["IsDlg"] == "1"; } }
        public static SPContext GetContext(HttpContext context) { return context.Items[Key] as SPContext; }
        public static SPContext GetContext(SPWeb web) { return new SPContext(web.Site, web); }
    }

    public static partial class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>The host runs as one account, so the delegate runs as it is.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }

        public static bool CatchAccessDeniedException { get; set; } = true;
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid = 0, Display = 1, Edit = 2, New = 3 }
}

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity : byte { None = 0, Unexpected = 10, Monitorable = 15, High = 20, Medium = 50, Verbose = 100, VerboseEx = 200 }
    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 2, Warning = 3, Information = 4, Verbose = 5 }

    public partial class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault) { Name = name; TraceSeverity = traceDefault; EventSeverity = eventDefault; }
        public string Name { get; }
        public TraceSeverity TraceSeverity { get; set; }
        public EventSeverity EventSeverity { get; set; }
    }

    /// <summary>ULS logging: each line goes to the host's log (standard error).</summary>
    public partial class SPDiagnosticsService
    {
        private static readonly SPDiagnosticsService local = new SPDiagnosticsService();
        public static SPDiagnosticsService Local { get { return local; } }

        public static TextWriter Log { get; set; } = Console.Error;

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            Log.WriteLine("{0:u} {1} {2} {3}", DateTime.Now, category == null ? "" : category.Name, severity, data == null || data.Length == 0 ? output : string.Format(output, data));
        }

        public void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            Log.WriteLine("{0:u} {1} {2} {3}", DateTime.Now, category == null ? "" : category.Name, severity, data == null || data.Length == 0 ? output : string.Format(output, data));
        }
    }
}
