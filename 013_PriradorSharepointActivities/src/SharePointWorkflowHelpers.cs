/*
 * Shared helpers for SharePoint workflow activities: finding list items and files from URLs,
 * turning CAML text into an SPQuery, writing workflow history comments, and testing server paths
 * and web addresses. The list-item lookups first pass the URL through NormalizeListItemUrl. They
 * then open an SPSite and SPWeb for it, find the item and call a caller-supplied ListItemHandler
 * while both are still open. IsWebUrl, IsFarmUrl and IsInFilesFolder are independent checks, the
 * last one reading its folder from the local farm's properties.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Security;
    using System.Security.Cryptography;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Runtime.InteropServices;
    using System.DirectoryServices;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Workflow;
    using System.Workflow.ComponentModel;
    using System.Workflow.Activities;
    using System.Diagnostics;
    using System.Linq;

    internal static class SharePointWorkflowHelpers
    {
        /// <summary>
        /// Null and empty input both come back as String.Empty, so callers can concatenate or
        /// compare the result without a null check.
        /// </summary>
        internal static string EmptyIfNull(ActivityExecutionContext activity, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value;
        }
        internal static void LogToHistoryList(ActivityExecutionContext context, Guid workflowId, string workflowHistoryDescription)
        {
            var service = (ISharePointService)context.GetService(typeof(ISharePointService));
            // With no ISharePointService available, nothing is logged and no error is raised.
            if (service == null)
            {
                return;
            }

            const SPWorkflowHistoryEventType eventId = SPWorkflowHistoryEventType.WorkflowComment;
            // Logs as a WorkflowComment with user id 0, TimeSpan.MinValue as duration, "Info" as
            // outcome and an empty otherData string; only the description varies between calls.
            service.LogToHistoryList(workflowId, eventId, 0, TimeSpan.MinValue, "Info", workflowHistoryDescription, string.Empty);
        }

        internal static SPListItemCollection GetItemsOrFolders(SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // Discussion board threads are held as folders, so for that template the folder
            // collection is returned instead of the plain items.
            return list.BaseTemplate == SPListTemplateType.DiscussionBoard ? list.Folders : list.Items;
        }

        internal static string ConvertToPlainText(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            IntPtr ptr = IntPtr.Zero;
            try
            {
                // The password is copied into unmanaged memory only long enough to build the
                // managed string.
                ptr = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Runs even when conversion throws, zeroing the unmanaged copy before freeing it.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// checks if the farm of the web application has the OSS navigation and publishing feature definitions
        /// </summary>
        /// <param name="webApp"></param>
        /// <returns></returns>
        internal static bool HasPublishingFeatures(SPWebApplication webApp)
        {
            if (webApp == null)
            {
                throw new ArgumentNullException("webApp");
            }

            SPFeatureDefinitionCollection featurecollection = webApp.Farm.FeatureDefinitions;
            // Both feature definitions must exist; having only one of them still yields false.
            if (featurecollection["OssNavigation"] != null && featurecollection["Publishing"] != null)
            {
                return true;
            }

            return false;
        }

        internal static bool TryBuildQuery(string q, out SPQuery query)
        {
            query = null;
            // False with query left null means the text was empty or holds no closing tag, so it
            // is not treated as CAML.
            if (string.IsNullOrEmpty(q))
            {
                return false;
            }

            if (!q.Contains("</"))
            {
                return false;
            }

            query = new SPQuery();
            try
            {
                XmlDocument doc = new XmlDocument();
                // The Root wrapper lets several top-level elements, such as OrderBy followed by
                // Where, parse as one XML document.
                doc.LoadXml("<Root>" + q + "</Root>");
                var orderBy = doc.SelectSingleNode("//OrderBy");
                if (orderBy != null)
                {
                    // OrderBy is appended before Where whatever their order in the input, and if
                    // neither element is present Query stays unset.
                    query.Query += orderBy.OuterXml;
                }

                var where = doc.SelectSingleNode("//Where");
                if (where != null)
                {
                    query.Query += where.OuterXml;
                }

                var options = doc.SelectSingleNode("//QueryOptions");
                if (options != null)
                {
                    foreach (XmlNode node in options.ChildNodes)
                    {
                        // Only the child names listed below are read; any other QueryOptions child
                        // is ignored without error.
                        switch (node.Name)
                        {
                            case "DateInUtc":
                                query.DatesInUtc = string.Equals(node.InnerText, "TRUE", StringComparison.InvariantCultureIgnoreCase);
                                break;
                            case "Paging":
                                if (node.Attributes["ListItemCollectionPosition"] != null)
                                {
                                    query.ListItemCollectionPosition = new SPListItemCollectionPosition(node.Attributes["ListItemCollectionPosition"].Value);
                                }

                                break;
                            case "IncludeMandatoryColumns":
                                query.IncludeMandatoryColumns = string.Equals(node.InnerText, "TRUE", StringComparison.InvariantCultureIgnoreCase);
                                break;
                            case "MeetingInstanceID":
                                int id;
                                // A MeetingInstanceID that is not an integer leaves
                                // MeetingInstanceId unchanged.
                                if (int.TryParse(node.InnerText, out id))
                                {
                                    query.MeetingInstanceId = id;
                                }

                                break;
                            case "ViewAttributes":
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (!string.IsNullOrEmpty(query.ViewAttributes))
                                    {
                                        query.ViewAttributes += " ";
                                    }

                                    // Each attribute is written as name="value" with single spaces
                                    // between; for example <ViewAttributes Scope="Recursive"/>
                                    // gives Scope="Recursive".
                                    query.ViewAttributes += string.Format("{0}=\"{1}\"", attr.Name, attr.Value);
                                }

                                break;
                        }
                    }
                }
            }
            catch
            {
                // Seems just raw CAML query wasn't recognized(throw/trashed) as XML
                query.Query = q;
            }

            return true;
        }

        public static string NormalizeListItemUrl(string itemUrl)
        {
            if (String.IsNullOrEmpty(itemUrl)) return itemUrl;
            try
            {
                // Turns a display or edit form URL into the item path form; for example
                // Lists/Tasks/DispForm.aspx?Source=x&ID=5&y=1 becomes Lists/Tasks/5_.000, where
                // the text after the form name is replaced by the ID and "_.000".
                itemUrl = Regex.Replace(itemUrl, @"(Forms/DispForm.aspx|DispForm.aspx|Forms/EditForm.aspx|EditForm.aspx)\?(?:.*?&)?ID=(\d+)(?:&.*)?", "$2_.000", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            }
            catch (Exception)
            {
            }
            // If the regex throws, the URL is returned unchanged.
            return itemUrl;
        }

        internal static SPFile GetFileAsUser(SPWeb web, Activity currentActivity, string listItemUrl)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (currentActivity == null)
            {
                throw new ArgumentNullException("currentActivity");
            }

            if (listItemUrl == null)
            {
                throw new ArgumentNullException("listItemUrl");
            }

            try
            {
                // The site is opened through SetUserToken.OpenSiteAsUser for the running activity,
                // unlike GetFileByUrl, which builds an SPSite straight from the URL.
                using (var site = SetUserToken.OpenSiteAsUser(web, currentActivity, listItemUrl))
                {
                    using (var web2 = site.OpenWeb())
                    {
                        return web2.GetFile(listItemUrl);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including opening the site, gives null rather than an exception;
                // only the argument checks above throw.
                return null;
            }
        }

        internal static SPFile GetFileByUrl(String fileItemUrl)
        {
            if (fileItemUrl == null)
            {
                throw new ArgumentNullException("listItemUrl");
            }

            try
            {
                using (var site = new SPSite(fileItemUrl))
                {
                    using (var web = site.OpenWeb())
                    {
                        return web.GetFile(fileItemUrl);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a server path named by workflow data lies inside the folder that the farm's
        /// administrator names in the farm property "PriradorActivities.FilesFolder". With no folder
        /// named, no server path is read.
        /// </summary>
        internal static bool IsInFilesFolder(string path)
        {
            var folder = SPFarm.Local.Properties["PriradorActivities.FilesFolder"] as string;
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator added above stops a sibling such as C:\FilesOld from matching
            // folder C:\Files, and GetFullPath resolves ".." first, so C:\Files\..\Windows\x
            // becomes C:\Windows\x and is rejected.
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether an address is an http or https one; a file: address would read the server's disk.
        /// </summary>
        internal static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Whether an address is a web address of this farm, the only hosts that the server's own
        /// network credentials are sent to.
        /// </summary>
        internal static bool IsFarmUrl(string url)
        {
            // IsWebUrl is checked first, so new Uri is only reached for a valid absolute http or
            // https address; Lookup gives null when the URL is not one of the farm's alternate
            // access URLs.
            return IsWebUrl(url) && SPAlternateUrl.Lookup(new Uri(url)) != null;
        }

        public static byte[] ReadStreamToBytes(Stream i)
        {
            // Reads in 16 KB chunks until Read returns 0; the input stream is neither rewound nor
            // disposed.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = i.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Callback that receives the resolved item while its SPSite and SPWeb are still open.
        /// </summary>
        internal delegate void ListItemHandler(SPListItem listItem);
        internal static void InvokeWithListItemByUrl(String listItemUrl, ListItemHandler handler)
        {
            if (listItemUrl == null)
            {
                throw new ArgumentNullException("listItemUrl");
            }

            listItemUrl = NormalizeListItemUrl(listItemUrl);
            // The site is built directly from the normalized URL, with no SetUserToken call as in
            // InvokeWithResolvedListItem.
            using (var site = new SPSite(listItemUrl))
            {
                using (var web2 = site.OpenWeb())
                {
                    SPListItem item = null;
                    try
                    {
                        item = web2.GetListItem(listItemUrl);
                    }
                    catch (Exception)
                    {
                        // Lookup exceptions and a null result both surface as the same
                        // ArgumentException naming the URL.
                        throw new ArgumentException("Couldn't find list item by url '" + listItemUrl + "'", "ListItemUrl");
                    }

                    if (item == null)
                    {
                        throw new ArgumentException("Couldn't find list item by url '" + listItemUrl + "'", "ListItemUrl");
                    }

                    handler(item);
                }
            }
        }

        internal static void InvokeWithResolvedListItem(SPWeb web, Activity currentActivity, String listItemUrl, ListItemHandler handler)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (currentActivity == null)
            {
                throw new ArgumentNullException("currentActivity");
            }

            if (listItemUrl == null)
            {
                throw new ArgumentNullException("listItemUrl");
            }

            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            listItemUrl = NormalizeListItemUrl(listItemUrl);
            // Normalization runs before the site is opened, so a DispForm or EditForm URL reaches
            // GetListItem in its ID_.000 form.
            using (var site = SetUserToken.OpenSiteAsUser(web, currentActivity, listItemUrl))
            {
                using (var web2 = site.OpenWeb())
                {
                    SPListItem item = null;
                    try
                    {
                        item = web2.GetListItem(listItemUrl);
                    }
                    catch (Exception)
                    {
                        //Maybe the current url is folder
                        try
                        {
                            // Fallback for folder URLs: the folder's parent list is found, and the
                            // item id is taken from the URL text by GetItemId.
                            var dir = web2.GetFolder(listItemUrl);
                            var list = web2.Lists[dir.ParentListId];
                            // Needs a URL such as .../Lists/Tasks/5_.000; anything GetItemId
                            // cannot parse throws and becomes the ArgumentException below.
                            item = list.GetItemById(GetItemId(listItemUrl));
                        }
                        catch (Exception)
                        {
                            throw new ArgumentException("Couldn't find list item by url '" + listItemUrl + "'", "ListItemUrl");
                        }
                    }
                    if (item == null)
                    {
                        throw new ArgumentException("Couldn't find list item by url '" + listItemUrl + "'", "ListItemUrl");
                    }

                    // The handler runs inside both using blocks, so the item's web is still open
                    // during the call.
                    handler(item);
                }
            }
        }
        private static int GetItemId(string url)
        {
            var slashPos = url.LastIndexOf('/');
            var barPos = url.LastIndexOf('_');
            // Takes the text between the last '/' and the last '_'; for .../Tasks/5_.000 slashPos
            // points at the '/' before 5, and "5" parses to 5.
            var s = url.Substring(slashPos + 1, barPos - slashPos - 1);
            return Int32.Parse(s);
        }
        internal static System.Globalization.CultureInfo GetWebCulture(SPWeb web)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (web.RegionalSettings != null)
            {
                // LocaleId is used as a Windows locale identifier to build the web's own culture.
                return new System.Globalization.CultureInfo((int)web.RegionalSettings.LocaleId);
            }

            // Without regional settings the current thread's UI culture is used instead.
            return System.Threading.Thread.CurrentThread.CurrentUICulture;
        }    
    }    
}
