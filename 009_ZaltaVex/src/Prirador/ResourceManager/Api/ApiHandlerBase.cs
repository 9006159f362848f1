/*
 * Holds the shared request state and plumbing for resource API handlers. The constructor captures
 * the HTTP context and the SharePoint site, web and user, and sets the thread's UI culture.
 * Connect is the single entry point: it creates fresh trace and command logs, runs the derived
 * ExecuteAction, and on any exception writes a serialized Fault with status 500. Helper members
 * parse the query string into typed values. WriteResponse writes both normal results and faults as
 * JSON.
 */
using Microsoft.SharePoint;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Prirador.ResourceManager.Helpers;
using Prirador.ResourceManager.Model;

namespace Prirador.ResourceManager.Api
{
    internal abstract class ApiHandlerBase : IResourceApi
    {
        /// <summary>
        /// Replaced with a new, empty builder on every Connect call, so its content only covers the
        /// current action.
        /// </summary>
        private System.Text.StringBuilder traceLog;

        /// <summary>
        /// Also reset on each Connect. If the action fails, the Fault keeps only the last 1000
        /// characters of it.
        /// </summary>
        private System.Text.StringBuilder commandLog;

        private string fileVersion;

        private System.Web.HttpContext context;

        private string serverRelativeUrl;

        private string siteUrl;

        private Microsoft.SharePoint.SPSite site;

        private Microsoft.SharePoint.SPWeb web;

        private Microsoft.SharePoint.SPUser currentUser;

        protected abstract void ExecuteAction();

        public System.Text.StringBuilder TraceLog
        {
            get
            {
                return this.traceLog;
            }
            private set
            {
                this.traceLog = value;
            }
        }

        public System.Text.StringBuilder CommandLog
        {
            get
            {
                return this.commandLog;
            }
            private set
            {
                this.commandLog = value;
            }
        }

        public string FileVersion
        {
            get
            {
                return this.fileVersion;
            }
            private set
            {
                this.fileVersion = value;
            }
        }

        public System.Web.HttpContext Context
        {
            get
            {
                return this.context;
            }
            private set
            {
                this.context = value;
            }
        }

        /// <summary>
        /// SPWeb.ServerRelativeUrl
        /// </summary>
        public string ServerRelativeUrl
        {
            get
            {
                return this.serverRelativeUrl;
            }
            private set
            {
                this.serverRelativeUrl = value;
            }
        }

        /// <summary>
        /// SPSite.Url
        /// </summary>
        public string SiteUrl
        {
            get
            {
                return this.siteUrl;
            }
            private set
            {
                this.siteUrl = value;
            }
        }

        /// <summary>
        /// Site
        /// </summary>
        public Microsoft.SharePoint.SPSite Site
        {
            get
            {
                return this.site;
            }
            private set
            {
                this.site = value;
            }
        }

        /// <summary>
        /// Web
        /// </summary>
        public Microsoft.SharePoint.SPWeb Web
        {
            get
            {
                return this.web;
            }
            private set
            {
                this.web = value;
            }
        }

        /// <summary>
        /// Current user
        /// </summary>
        public Microsoft.SharePoint.SPUser CurrentUser
        {
            get
            {
                return this.currentUser;
            }
            // Unlike the other properties, this setter is public, so code outside the class can
            // replace the user taken from the web.
            set
            {
                this.currentUser = value;
            }
        }

        internal ApiHandlerBase(System.Web.HttpContext context)
        {
            Context = context;
            if (HttpContext.Current == null)
            {
                // Setting the context here lets code that reads HttpContext.Current, such as
                // SPContext.Current, see this request when the handler runs off the request
                // thread.
                HttpContext.Current = context;
            }
            Console.WriteLine(SPContext.Current);
            // Site and Web come from SPContext.Current and belong to the request, so Connect's
            // finally block leaves them open.
            Site = SPContext.Current.Site;
            SiteUrl = Site.Url;
            Web = SPContext.Current.Web;
            ServerRelativeUrl = Web.ServerRelativeUrl;
            CurrentUser = Web.CurrentUser;

            int num;
            // A cultureId such as 1033 sets the UI culture to the culture with that LCID. An
            // integer that is not a known LCID makes GetCultureInfo throw, and because this runs
            // in the constructor, Connect's catch does not turn that into a Fault.
            if (!string.IsNullOrWhiteSpace(QueryString["cultureId"]) &&
                int.TryParse(QueryString["cultureId"], out num))
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    System.Globalization.CultureInfo.GetCultureInfo(num);
            }
            else if (SPContext.Current != null)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    SPContext.Current.Web.UICulture;
            }
            try
            {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // An assembly without a file version resource yields an empty string. Any failure
                // while reading it yields "error" instead.
                FileVersion = version.FileVersion ?? "";
            }
            catch
            {
                FileVersion = "error";
            }
        }

        internal HttpMethod Verb
        {
            get
            {
                // The comparison is exact and case-sensitive, so only the strings "GET" and "POST"
                // map to a supported verb.
                return (Context.Request.HttpMethod == "GET") ? HttpMethod.Get :
                    (Context.Request.HttpMethod == "POST") ? HttpMethod.Post : HttpMethod.Unsupported;
            }
        }

        internal ApiOperation Operation
        {
            get
            {
                string operation = QueryString["c"];
                // The name is lower-cased before matching, so c=GetResourceText and
                // c=getresourcetext both map to ResourceText. A missing parameter maps to None.
                switch (string.IsNullOrEmpty(operation) ? string.Empty : operation.ToLower())
                {
                    case "getresourcetext":
                        return ApiOperation.ResourceText;
                    case "checklicense":
                        return ApiOperation.CheckLicense;
                    case "getregionalsettings":
                        return ApiOperation.RegionalSetting;
                    default:
                        return ApiOperation.None;
                }
            }
        }

        public string RequestBody
        {
            get
            {
                string result;
                // Disposing the reader closes the input stream, so a second read of this property
                // in the same request will not return the body again.
                using (StreamReader streamReader = new StreamReader(Context.Request.InputStream, Context.Request.ContentEncoding))
                {
                    result = streamReader.ReadToEnd();
                }
                return result;
            }
        }

        public Guid ListId
        {
            get
            {
                // A missing or malformed listID makes the Guid constructor throw. Inside
                // ExecuteAction, Connect reports that as a Fault.
                return new Guid(QueryString["listID"]);
            }
        }

        public int ItemId
        {
            get
            {
                // Convert.ToInt32 returns 0 when itemID is absent and throws when it is not
                // numeric. UserId behaves the same way.
                return Convert.ToInt32(QueryString["itemID"]);
            }
        }

        public int UserId
        {
            get
            {
                return Convert.ToInt32(QueryString["userID"]);
            }
        }

        public System.Collections.Generic.List<Tuple<string, Guid>> ParseLists()
        {
            System.Collections.Generic.List<Tuple<string, Guid>> list =
                new System.Collections.Generic.List<Tuple<string, Guid>>();
            if (!string.IsNullOrEmpty(QueryString["lists"]))
            {
                // Example: lists=Tasks;G1|Docs;G2| gives two entries, because the trailing empty
                // segment is removed by the split.
                string[] array = QueryString["lists"].Split(new char[]
                {
                    '|'
                }, StringSplitOptions.RemoveEmptyEntries);
                string[] array2 = array;
                int i = 0;
                while (i < array2.Length)
                {
                    string text = array2[i];
                    // Segments without a semicolon are skipped. Only the first two parts of a
                    // segment are used: the name and a Guid, which must parse or the call throws.
                    if (text.Contains(";"))
                    {
                        string[] array3 = text.Split(new char[] { ';' });
                        list.Add(new Tuple<string, Guid>(array3[0], new Guid(array3[1])));
                    }
                    i++;
                }
            }
            return list;
        }

        public System.Collections.Specialized.NameValueCollection QueryString
        {
            get
            {
                return this.Context.Request.QueryString;
            }
        }

        public void Connect()
        {
            TraceLog = new System.Text.StringBuilder();
            CommandLog = new System.Text.StringBuilder();
            try
            {
                // Whatever ExecuteAction writes through WriteResponse goes to the response. On an
                // exception, the fault text is written after any output already produced.
                ExecuteAction();
            }
            catch (System.Exception ex)
            {
                // The exception is traced first. The logs gathered so far are then packed into the
                // Fault, so the client sees how far the action got.
                TraceProvider.WriteTrace(ex);
                string text = SerializeHelper.Serialize<Fault>(new Fault(ex, TraceLog.ToString(), CommandLog.ToString()));
                Context.Response.StatusCode = 500;
                WriteResponse(text);
            }
            finally
            {
                // Disposal runs on success and on failure alike, but only for a Site or Web that is
                // not the one held by SPContext.Current, which belongs to the request.
                if (this.Web != null && (SPContext.Current == null || !object.ReferenceEquals(this.Web, SPContext.Current.Web)))
                {
                    this.Web.Dispose();
                }
                if (this.Site != null && (SPContext.Current == null || !object.ReferenceEquals(this.Site, SPContext.Current.Site)))
                {
                    this.Site.Dispose();
                }
            }
        }

        public void WriteResponse(string content)
        {
            // The JSON content type is set on every write, including for faults and empty results.
            this.Context.Response.ContentType = "application/json";
            this.Context.Response.Write(content);
        }
    }
}
