/*
 * Serves a browser-side alert web part through script-callable JSON methods. The methods list,
 * read, save, delete and enable alert definitions, which are stored as items of a configuration
 * list in the site collection's root web. They also fill the part's pickers for webs, lists,
 * views, fields, recipients, communication providers and phone fields. The constructor first sets
 * the thread UI culture. Most methods capture SiteUrl and the caller from SPContext, then open a
 * new SPSite by URL inside RunWithElevatedPrivileges, so list reads and writes run elevated while
 * access checks compare each item's Author with the captured caller. Failures are mostly returned
 * inside the result objects as messages and stack traces rather than thrown, so the client always
 * receives a well-formed reply.
 */
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Xml;
using Prirador.SharePoint;
using Prirador.SharePoint.Alert;
using Prirador.SharePoint.AlertsReceivers;
using System.Security.Principal;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;

using Prirador.SharePoint.AlertSendJob;
using Prirador.SharePoint.AlertWebPart;
using static Prirador.SharePoint.AlertWebPart.Helpers;
using static Prirador.SharePoint.AlertsReceivers.ConfigListHelper;
using static Prirador.SharePoint.AlertsReceivers.ConfigList;
using static Prirador.SharePoint.AlertsReceivers.RecHelper;

using AEJ = Prirador.SharePoint.AlertSendJob;
using System.Text.RegularExpressions;

namespace Prirador.SharePoint.AlertWebPart.Services
{
    /// <summary>
    /// Service for microsoft ajax
    /// </summary>
    [ScriptService]
    public class AlertWebPartDataService : WebService
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public AlertWebPartDataService()
        {
            // The UI culture comes from an explicit cultureId query value, else from the current
            // web. For example, ?cultureId=1033 sets en-US, while ?cultureId=abc fails TryParse
            // and falls back to SPContext.Current.Web.UICulture. When there is no query value and
            // no SPContext, the thread culture is left unchanged.
            int cultureId;
            if (!string.IsNullOrWhiteSpace(qsGetValue("cultureId")) && Int32.TryParse(qsGetValue("cultureId"), out cultureId))
            {
                // GetCultureInfo raises CultureNotFoundException for an id it does not know, such
                // as 99999. That exception escapes the constructor, so the request fails before
                // any web method runs.
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(cultureId);
            }
            else if (SPContext.Current != null)
            {
                // SPContext.Current is null outside a SharePoint request, which is why this branch
                // is guarded.
                System.Threading.Thread.CurrentThread.CurrentUICulture = SPContext.Current.Web.UICulture;
            }
        }

        /// <summary>
        /// QueryString
        /// </summary>
        public NameValueCollection QueryString
        {
            // Exposes the live request query string; qsGetValue searches its keys rather than
            // indexing it directly.
            get
            {
                return this.Context.Request.QueryString;
            }
        }

        /// <summary>
        /// Finds a key by trimmed, lower-cased comparison, so "CultureID " matches "cultureid", and
        /// returns the value of the first matching key. An absent key yields string.Empty, which
        /// the constructor treats as not supplied.
        /// </summary>
        internal string qsGetValue(string key)
        {
            var qsKey = QueryString.Keys.Cast<string>().FirstOrDefault(a => a.Trim().ToLower() == key.Trim().ToLower());
            return qsKey != null ? QueryString[qsKey] : string.Empty;
        }

        /// <summary>
        /// Checks that the service responds
        /// </summary>
        /// <returns>status text</returns>
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public string Testing()
        {
            // Allows HTTP GET, so the endpoint can be probed from a browser without posting JSON.
            return "Service is working";
        }

        #region Private static methods

        /// <summary>
        /// Normalises a list field value to text, so that an empty SharePoint field becomes ""
        /// rather than null in the contracts sent to the client.
        /// </summary>
        private static string CheckToStringNull(object o)
        {
            if (o == null)
            {
                return string.Empty;
            }
            return o.ToString();
        }

        /// <summary>
        /// Parses the value's text form as an Int32. For example, "12" gives 12, while "12.5",
        /// "abc" or null give defaultValue. GetAlert relies on this to turn an empty Communication
        /// Id into 0.
        /// </summary>
        private static int CheckToIntNull(object item, int defaultValue)
        {
            if (item == null)
            {
                return defaultValue;
            }
            int result;
            if (Int32.TryParse(item.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Uses bool.TryParse, which accepts only "True" or "False" in any letter case. Null, "1"
        /// and "yes" therefore all yield false.
        /// </summary>
        private static bool CheckToBoolNull(object item)
        {
            if (item == null)
            {
                return false;
            }
            bool result;
            if (bool.TryParse(item.ToString(), out result))
            {
                return result;
            }
            return false;
        }

        /// <summary>
        /// DateTime.MinValue is the sentinel for an empty or unparsable date. GetAlert passes it
        /// through to the client for SendTime and the sending window.
        /// </summary>
        private static DateTime CheckToDateTimeNull(object item)
        {
            if (item == null)
            {
                return DateTime.MinValue;
            }
            DateTime result;
            if (DateTime.TryParse(item.ToString(), out result))
            {
                return result;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads the user-field text in the "ID;#Name" form, resolves it to an SPUser, and wraps
        /// the name in a link to userdisp.aspx. For a root web, ServerRelativeUrl "/" trims to "",
        /// so the href becomes "/_layouts/15/userdisp.aspx?ID=5" for user 5.
        /// </summary>
        private static string BuildUserLink(SPWeb web, SPListItem item, string fieldName)
        {
            SPUser user = new SPFieldUserValue(web, item[fieldName].ToString()).User;
            return string.Format(@"<span class='ms-noWrap ms-imnSpan'>
                                        <a target='_blank' href='{0}/_layouts/15/userdisp.aspx?ID={1}'>{2}</a>
                                    </span>", web.ServerRelativeUrl.TrimEnd('/'), user.ID, user.Name, user.Email);
        }

        /// <summary>
        /// Decides whether the caller may edit or delete an item. Site collection admins always
        /// may. Anyone else must match the author in the item's field both by numeric user ID and
        /// by LoginName.
        /// </summary>
        private static bool IsHasControlItemPermissions(SPWeb web, SPListItem item, string fieldName, SPUser currentUser)
        {
            if (currentUser.IsSiteAdmin)
            {
                return true;
            }
            // The field text is parsed against the given web, so the author's ID is resolved in
            // that web's user list before it is compared.
            SPFieldUserValue user = new SPFieldUserValue(web, item[fieldName].ToString());
            return currentUser.ID == user.User.ID && currentUser.LoginName == user.User.LoginName;
        }

        #endregion


        /// <summary>
        /// Reads a flag from the root web's property bag under elevation and converts it with
        /// Convert.ToBoolean. When the flag is true, non-admins see every alert in GetAlertListData
        /// and may open any alert in GetAlert, but SaveAlert, DeleteAlert and SetAlertStatus still
        /// require author or admin. Each read reopens the site, and nothing is cached.
        /// </summary>
        bool AlertsPermission
        {
            get
            {
                var showAllAlerts = false;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(SiteUrl))
                    {
                        using (var web = site.RootWeb)
                        {
                            if (web.AllProperties.ContainsKey(PriradorAlert.showAllAlertsPropName))
                            {
                                // The stored value must convert to a boolean. "True" gives true,
                                // while a non-boolean string makes Convert.ToBoolean throw, which
                                // the calling method's catch reports.
                                showAllAlerts = Convert.ToBoolean(web.AllProperties[PriradorAlert.showAllAlertsPropName]);
                            }
                        }
                    }
                });
                return showAllAlerts;
            }
        }

        /// <summary>
        /// Returns the external host path stored in the root web's property bag. When the entry is
        /// missing or blank, it returns the literal text "Not set in settings", which reaches the
        /// client as an ordinary value.
        /// </summary>
        string ExternalHostPath
        {
            get
            {
                var externalHostPath = string.Empty;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(SiteUrl))
                    {
                        using (var web = site.RootWeb)
                        {
                            if (web.AllProperties.ContainsKey(PriradorAlert.externalHostPathPropName))
                            {
                                externalHostPath = web.AllProperties[PriradorAlert.externalHostPathPropName].ToString();
                            }
                        }
                    }
                });
                if (!string.IsNullOrWhiteSpace(externalHostPath)) return externalHostPath;
                return "Not set in settings";
            }
        }

        /// <summary>
        /// Delegates to SecurityHelper.HasExtendPermission. SaveAlert reads it once per recipient
        /// or sender column, so the check is evaluated repeatedly during one save.
        /// </summary>
        bool SendMeelLogsPermission
        {
            get
            {
                return SecurityHelper.HasExtendPermission();
            }
        }

        /// <summary>
        /// Callers copy this into a local before elevating. The elevated block then builds its own
        /// SPSite from the URL instead of reusing the context's objects.
        /// </summary>
        string SiteUrl
        {
            get
            {
                return SPContext.Current.Site.Url;
            }
        }

        string WebUrl
        {
            get
            {
                return SPContext.Current.Web.Url;
            }
        }

        /// <summary>
        /// Captured before elevation and used for every author comparison and for the Author and
        /// Editor values written by SaveAlert.
        /// </summary>
        SPUser CurrentUser
        {
            get
            {
                return SPContext.Current.Web.CurrentUser;
            }
        }

        #region Create ConfigList

        /// <summary>
        /// Create Main List
        /// </summary>
        /// <returns>string with error of blank string</returns>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string CreateConfigList()
        {
            // Unlike the other methods, this one is not elevated. It opens the site by ID with the
            // caller's own rights and returns whatever text ConfigList.CreateConfigList produces.
            // An exception appends its message and stack trace to that text.
            var result = string.Empty;
            try
            {
                // Opening the site by ID gives a separate SPSite whose root web can be disposed
                // here without touching the context's objects.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb rootWeb = site.RootWeb)
                    {
                        result = Prirador.SharePoint.AlertsReceivers.ConfigList.CreateConfigList(rootWeb);
                    }
                }
            }
            catch (Exception ex)
            {
                result += "ServiceCreateConfigList: " + ex.Message + "\r\n" + ex.StackTrace;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Pages through alert definitions by item ID. It asks for pageSize + 1 items with ID &gt;=
        /// nextPageItemId, shows the first pageSize of them, and uses the extra item's ID as the
        /// next start. For example, with pageSize 10 and start 0, IDs 1 to 11 come back, rows 1 to
        /// 10 are returned, and each row carries NextPageItemId 11. With only 7 items, every row
        /// carries 0.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<AlertListDataContract> GetAlertListData(string searchStr, uint nextPageItemId, ushort pageSize)
        {
            var result = new List<AlertListDataContract>();
            // Grows as a trail of reached steps and row IDs. Error rows return it, so a failure
            // shows how far processing got.
            var status = "GetAlertListData start;";
            try
            {
                var siteUrl = SiteUrl;
                // Admin status and the caller are read here, before elevation. Inside the elevated
                // block they would no longer describe the requesting user.
                var isSiteAdmin = SPContext.Current.Web.CurrentUser.IsSiteAdmin;
                var currenUser = CurrentUser;
                status += "RunWithElevatedPrivileges; ";
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    status += "get site; ";
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        status += "get web; ";
                        using (SPWeb web = site.RootWeb)
                        {
                            try
                            {
                                status += "IsConfigListExists; ";
                                Guid alertListGuid;
                                // When the configuration list is missing, the reply is a single
                                // row with Guid.Empty and Title "NeedCreateConfigList" instead of
                                // data. That marks the state for the caller to act on through
                                // CreateConfigList.
                                if (RecHelper.IsConfigListExists(web, out alertListGuid))
                                {
                                    status += "IsConfigListExists; ";
                                    SPList alertList = web.Lists.GetList(alertListGuid, false);
                                    SPQuery query = new SPQuery();
                                    // The one extra row is the lookahead that tells whether
                                    // another page exists. pageSize is a ushort, so adding 1
                                    // cannot overflow the uint.
                                    query.RowLimit = (uint)pageSize + 1;
                                    // Picks one of four CAML filters: with or without a search
                                    // string, crossed with restricted or unrestricted. A caller is
                                    // restricted when they are neither a site admin nor covered by
                                    // AlertsPermission, and then only items whose Author lookup ID
                                    // equals their own user ID are returned.
                                    if (string.IsNullOrEmpty(searchStr))
                                    {
                                        if (!isSiteAdmin && !AlertsPermission)
                                        {
                                            // LookupId='True' compares the Author field's numeric
                                            // user ID rather than its display name, so an Author
                                            // with the same name as the caller does not match.
                                            query.Query = string.Format(@"
                                                <Where>
                                                    <And>
                                                        <Eq>
                                                            <FieldRef Name='Author' LookupId='True' /><Value Type='User'>{0}</Value>
                                                        </Eq>
                                                        <Geq>
                                                            <FieldRef Name='ID'/><Value Type='Number'>{1}</Value>
                                                        </Geq>
                                                    </And>
                                                </Where>", currenUser.ID, nextPageItemId);
                                        }
                                        else
                                        {
                                            query.Query = string.Format(@"
                                                <Where>
                                                    <Geq>
                                                        <FieldRef Name='ID'/><Value Type='Number'>{0}</Value>
                                                    </Geq>
                                                </Where>", nextPageItemId);
                                        }
                                    }
                                    else
                                    {
                                        if (!isSiteAdmin && !AlertsPermission)
                                        {
                                            // The search term is matched with Contains against the
                                            // Title, referenced by built-in field ID, or against
                                            // the alert list title column, referenced by the name
                                            // that ReplaceSpaces produces. SecurityElement.Escape
                                            // keeps the term valid inside the CAML XML; for
                                            // example, "R&D" becomes "R&amp;D".
                                            query.Query = string.Format(@"
                                                <Where>
                                                    <And>
                                                        <And>
                                                            <Or>
                                                                <Contains>
                                                                    <FieldRef ID='{2}' /><Value Type='Text'>{1}</Value>
                                                                </Contains>
                                                                <Contains>
                                                                    <FieldRef Name='{4}' /><Value Type='Text'>{1}</Value>
                                                                </Contains>
                                                            </Or>
                                                            <Eq>
                                                                <FieldRef Name='Author' LookupId='True' /><Value Type='User'>{0}</Value>
                                                            </Eq>
                                                        </And>
                                                        <Geq>
                                                            <FieldRef Name='ID'/><Value Type='Number'>{3}</Value>
                                                        </Geq>
                                                    </And>
                                                </Where>", currenUser.ID, System.Security.SecurityElement.Escape(searchStr), SPBuiltInFieldId.Title, nextPageItemId, ConfigListHelper.ReplaceSpaces("Alert List Title"));
                                        }
                                        else
                                        {
                                            // Same search as the restricted branch, but without
                                            // the Author condition. The format placeholders are
                                            // numbered differently here, so the argument order
                                            // must match this template.
                                            query.Query = string.Format(@"
                                                <Where>
                                                    <And>
                                                        <Or>
                                                            <Contains>
                                                                <FieldRef Name='{3}' /><Value Type='Text'>{0}</Value>
                                                            </Contains>
                                                            <Contains>
                                                                <FieldRef ID='{1}' /><Value Type='Text'>{0}</Value>
                                                            </Contains>
                                                        </Or>
                                                        <Geq>
                                                            <FieldRef Name='ID'/><Value Type='Number'>{2}</Value>
                                                        </Geq>
                                                    </And>
                                                </Where>", System.Security.SecurityElement.Escape(searchStr), SPBuiltInFieldId.Title, nextPageItemId, ConfigListHelper.ReplaceSpaces("Alert List Title"));
                                        }
                                    }
                                    // The full CAML text is added to the trail so that a failing
                                    // query can be read back from an error row.
                                    status += "Query =" + query.Query + "; ";
                                    // Materialised into a list once, so that Take, Count and the
                                    // lookahead below all work on the same rows without querying
                                    // the list again.
                                    var items = alertList.GetItems(query).Cast<SPListItem>().ToList();
                                    // Take(pageSize) drops the lookahead row, so it is returned
                                    // only through NextPageItemId and never shown twice.
                                    result = items.Take((int)pageSize).Select(a =>
                                    {
                                        try
                                        {
                                            // Each row is built inside its own try. A failing row
                                            // becomes an error row, and the rest of the page is
                                            // still returned.
                                            status += "id =" + a.ID.ToString() + "; ";
                                            // AlertListName joins the stored web URL, with any
                                            // trailing slash trimmed, and the list root folder
                                            // into a link. For example, "/sites/a/" and
                                            // "Lists/Tasks" give "/sites/a/Lists/Tasks".
                                            // Recipients drops blank entries and turns spaces in
                                            // names into hyphens, so "Site Owners" becomes
                                            // "Site-Owners". NextPageItemId is the same on every
                                            // row: the ID of item pageSize + 1, or 0 when there is
                                            // none. CanEdit uses the author-or-admin rule.
                                            var curDic = new AlertListDataContract
                                            {
                                                Id = a.ID,
                                                UniqId = a.UniqueId,
                                                Title = (string)a[SPBuiltInFieldId.Title],
                                                AlertListName = string.Format("<a href='{1}/{2}' target='_blank'>{0}</a>",
                                                    a[Prirador.SharePoint.AlertsReceivers.ConfigList.AlertListTitleColumnId],
                                                    a[Prirador.SharePoint.AlertsReceivers.ConfigList.AlertListWebURLColumnId].ToString().TrimEnd('/'),
                                                    a[Prirador.SharePoint.AlertsReceivers.ConfigList.AlertListUrlColumnId]
                                                ),
                                                AlertEvent = (a[ConfigListHelper.DeleteSpaces("Alert Event")] ?? "0").ToString(),
                                                QueryType = (a[ConfigListHelper.DeleteSpaces("Query Type")] ?? "0").ToString(),
                                                Schedule = (a[ConfigListHelper.DeleteSpaces("Sent Message Frequency")] ?? "0").ToString(),
                                                Recipients = string.Join("; ", GetRecipients(web, a).Where(r => !string.IsNullOrWhiteSpace(r.Value)).Select(r => r.Text.Replace(" ", "-")).ToArray()),
                                                CreatedBy = BuildUserLink(web, a, "Author"),
                                                AlertStatus = (string)a[AlertStatusColumnId],
                                                LastRunStatus = (string)a[LastRunStatusColumnId],
                                                LastRunDate = (DateTime)(a[LastRunDateColumnId] ?? DateTime.MinValue),
                                                NextPageItemId = items.Count() > pageSize ? (items.Take(pageSize + 1).LastOrDefault()).ID : 0,
                                                CanEdit = IsHasControlItemPermissions(web, a, "Author", currenUser),
                                                ExternalHostPath = this.ExternalHostPath
                                            };
                                            return curDic;
                                        }
                                        catch (Exception ex)
                                        {
                                            // This error row gets a fresh Guid, so the client can
                                            // still tell it apart from other rows. The trail and
                                            // stack trace are HTML-encoded because they are placed
                                            // inside a title attribute.
                                            return new AlertListDataContract
                                            {
                                                Title = ex.Message,
                                                LastRunStatus = " <span title='" + WebUtility.HtmlEncode(status) + "; " + WebUtility.HtmlEncode(ex.StackTrace) + "'>  Hover over me</span>",
                                                UniqId = Guid.NewGuid()
                                            };
                                        }
                                    }).ToList();
                                    // An empty page still returns one Guid.Empty row that carries
                                    // ExternalHostPath, so the client always receives the setting
                                    // value.
                                    if (result.Count == 0)
                                    {
                                        result.Add(new AlertListDataContract
                                        {
                                            UniqId = Guid.Empty,
                                            ExternalHostPath = this.ExternalHostPath
                                        });
                                    }
                                }
                                else
                                {
                                    // The marker for a missing configuration list.
                                    result.Add(new AlertListDataContract
                                    {
                                        UniqId = Guid.Empty,
                                        ExternalHostPath = ExternalHostPath,
                                        Title = "NeedCreateConfigList"
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors raised inside the elevated block, such as a failing
                                // query, become a row with the message and the step trail. They
                                // are not thrown.
                                result.Add(new AlertListDataContract
                                {
                                    Title = ex.Message,
                                    LastRunStatus = status + ": " + ex.StackTrace
                                });
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures outside the elevated block, such as a missing SPContext, and
                // reports them the same way.
                result.Add(new AlertListDataContract
                {
                    Title = ex.Message,
                    LastRunStatus = status + ": " + ex.StackTrace
                });
            }
            return result;
        }

        /// <summary>
        /// Lists every web in the site collection, with the URL as text and the web ID as value,
        /// sorted by URL. GetWebLists, GetContactLists and others take that ID back as webId.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<DropDownItem> GetSiteWebs()
        {
            var result = new List<DropDownItem>();
            var siteUrl = SiteUrl;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    result = site.AllWebs.Cast<SPWeb>().Select(a => new DropDownItem
                    {
                        Text = a.Url,
                        Value = a.ID.ToString()
                    }).OrderBy(a => a.Text).ToList();
                }
            });
            return result;
        }

        /// <summary>
        /// A Guid.Empty webId returns an empty list without opening anything. Hidden lists are left
        /// out. A failure becomes a single row whose text is the exception message and whose value
        /// is Guid.Empty.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<DropDownItem> GetWebLists(Guid webId)
        {
            var result = new List<DropDownItem>();
            if (webId != Guid.Empty)
            {
                try
                {
                    var siteUrl = SiteUrl;
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        using (SPSite site = new SPSite(siteUrl))
                        {
                            using (SPWeb web = site.OpenWeb(webId))
                            {
                                result = web.Lists.Cast<SPList>().Where(a => !a.Hidden).Select(b => new DropDownItem
                                {
                                    Text = b.Title,
                                    Value = b.ID.ToString()
                                }).OrderBy(a => a.Text).ToList();
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new DropDownItem { Text = ex.Message, Value = Guid.Empty.ToString() });
                }
            }
            return result;
        }

        /// <summary>
        /// Offers only lists built on the Contacts template. There is no catch here, so a failure
        /// such as an unknown webId reaches the client as a service error.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<DropDownItem> GetContactLists(Guid webId)
        {
            var result = new List<DropDownItem>();
            if (webId != Guid.Empty)
            {
                var siteUrl = SiteUrl;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            result = web.Lists.Cast<SPList>().Where(a => (a.BaseTemplate == SPListTemplateType.Contacts)).Select(a => new DropDownItem
                            {
                                Value = a.ID.ToString(),
                                Text = a.Title
                            }).OrderBy(a => a.Text).ToList();
                        }
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// A view without a title is shown by its ID, so every entry still has visible text. Both
        /// IDs must be non-empty, otherwise an empty list is returned.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<DropDownItem> GetListViews(Guid webId, Guid listId)
        {
            var result = new List<DropDownItem>();
            if (webId != Guid.Empty && listId != Guid.Empty)
            {
                var siteUrl = SiteUrl;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            result = web.Lists[listId].Views.Cast<SPView>().Select(a => new DropDownItem
                            {
                                Text = string.IsNullOrWhiteSpace(a.Title) ? a.ID.ToString() : a.Title,
                                Value = a.ID.ToString()
                            }).OrderBy(a => a.Text).ToList();
                        }
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Builds the recipient picker data. It starts with a "Me" entry, adds every root-web user
        /// with the login name as value, sorted by name, then every site group with the numeric
        /// group ID as value. A limit of 0 returns everything; otherwise page 1 with limit 20
        /// returns entries 20 to 39. Only page 0 contains "Me".
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<Select2Item> GetRecipients(string searchStr, int limit, int page)
        {
            var result = new List<Select2Item>
            {
                new Select2Item{Text = "Me", Value = "Me", ItemType = "SPUser"}
            };
            // Records the current step so that the exception row can name where the failure
            // happened.
            var status = string.Empty;
            try
            {
                status = "Get SiteUrl";
                var siteUrl = SiteUrl;
                status = "RunWithElevatedPrivileges";
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    status = "Open SPSite";
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        status = "Get AllUsers";
                        if (site.RootWeb.AllUsers != null && site.RootWeb.AllUsers.Count > 0)
                        {
                            // Users carry LoginName and groups carry their numeric ID as Value.
                            // SaveAlert stores these values, and the private GetRecipients
                            // resolves them back to names with EnsureUser and a group-ID lookup.
                            result.AddRange(site.RootWeb.AllUsers.Cast<SPUser>().Select(u => new Select2Item
                            {
                                Text = u.Name,
                                Value = u.LoginName,
                                ItemType = "SPUser"
                            }).OrderBy(a => a.Text).Distinct().ToList());
                        }
                        status = "Get SiteGroups";
                        if (site.RootWeb.SiteGroups != null && site.RootWeb.SiteGroups.Count > 0)
                        {
                            result.AddRange(site.RootWeb.SiteGroups.Cast<SPGroup>().Select(u => new Select2Item
                            {
                                Text = u.Name,
                                Value = u.ID.ToString(),
                                ItemType = "SPGroup"
                            }).OrderBy(a => a.Text).Distinct().ToList());
                        }
                    }
                });
                status = "return";
                // Paging applies only on success. When an exception occurs, the catch below
                // returns the whole unpaged list with the error row appended.
                return limit == 0 ? result : result.Skip(page * limit).Take(limit).ToList();
            }
            catch (Exception ex)
            {
                // The error is shaped as an SPUser item so that the picker can still display it as
                // an ordinary option.
                result.Add(new Select2Item
                {
                    Text = "Exception (" + status + "): " + ex.Message,
                    Value = "this is error",
                    ItemType = "SPUser"
                });
            }
            return result;
        }

        /// <summary>
        /// Offers the fields of a list for building custom query conditions. Value is the field's
        /// ID as a Guid string, and ItemType carries TypeAsString, so the client knows each field's
        /// data type.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<Select2Item> GetListFields(Guid webId, Guid listId)
        {
            var result = new List<Select2Item>();
            if (webId != Guid.Empty && listId != Guid.Empty)
            {
                var siteUrl = SiteUrl;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            // Visible fields outside the _Hidden group are kept. File type, folder
                            // path and content type ID are also kept even when hidden, so queries
                            // can filter on them.
                            var fields = web.Lists[listId].Fields.Cast<SPField>().Where(field =>
                                (!field.Hidden && field.Group != "_Hidden")
                                || field.StaticName == "File_x0020_Type"
                                || field.StaticName == "FileDirRef"
                                || field.StaticName == "ContentTypeId");
                            // These internal names are dropped even when visible, so they never
                            // appear among the query fields.
                            var excludedFields = new string[]{
                                "LinkTitle"
                                , "LinkTitleNoMenu"
                                , "Edit"
                                , "Attachments"
                                , "AppAuthor"
                                , "AppEditor"
                                , "DocIcon"
                                , "LinkFilenameNoMenu"
                                , "LinkFilename"
                            };
                            result = fields.Where(field => !excludedFields.Contains(field.InternalName)).Select(u => new Select2Item
                            {
                                Text = u.Title,
                                Value = u.Id.ToString(),
                                ItemType = u.TypeAsString
                            }).OrderBy(a => a.Text).ToList();
                        }
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Groups the entries of the communication list by ProviderType into a Hashtable keyed by
        /// type. Each type gets a count and its entries with ID, unique ID, title and default flag.
        /// When the communication list does not exist, an empty Hashtable is returned.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public Hashtable GetCommTypes()
        {
            var result = new Hashtable();
            var siteUrl = SiteUrl;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb rootWeb = site.RootWeb)
                    {
                        Guid commListId;
                        if (RecHelper.IsCommListExists(rootWeb, out commListId))
                        {
                            SPList commList = rootWeb.Lists.GetList(commListId, false);
                            // An SPQuery with no CAML applies no filter, so every provider entry
                            // is read.
                            SPQuery q = new SPQuery();
                            // An empty IsDefault counts as false, and an empty ProviderType counts
                            // as SMTP, so every entry lands under some type.
                            var commItems = commList.GetItems(q).Cast<SPListItem>().Select(a => new
                            {
                                Id = a.ID,
                                UniqId = a.UniqueId,
                                Title = (string)a[SPBuiltInFieldId.Title],
                                IsDefault = a["IsDefault"] != null && (bool)a["IsDefault"],
                                Type = (string)a["ProviderType"] ?? CommunicationType.SMTP.ToString(),
                            }).ToList();
                            // Distinct leaves one key per provider type, so each type is written
                            // to the Hashtable exactly once.
                            var typeArr = commItems.OrderBy(a => a.IsDefault).Select(a => a.Type).Distinct().ToList();
                            typeArr.ForEach(a =>
                            {
                                // Count and Comm are filtered by the same type, so Cnt always
                                // equals Comm.Count.
                                result[a] = new CommTypeDataContract()
                                {
                                    Type = a,
                                    Cnt = (ushort)commItems.Count(sp => sp.Type == a),
                                    Comm = commItems.Where(sp => sp.Type == a).Select(sp => new CommType
                                    {
                                        Id = sp.Id,
                                        UniqId = sp.UniqId,
                                        Title = sp.Title,
                                        IsDefault = sp.IsDefault
                                    }).ToList()
                                };
                            });
                        }
                    }
                }
            }
            );
            return result;
        }

        /// <summary>
        /// Supplies candidate phone fields from one of three sources. With both IDs set, it uses
        /// the fields of that list. Otherwise, when RecHelper.IsMOSS reports true, it uses the user
        /// profile properties. Otherwise it uses the site user information list. List fields are
        /// filtered by PriradorHelper.ShowField and return their InternalName as value.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public List<DropDownItem> SmsPhoneField(Guid webId, Guid listId)
        {
            var result = new List<DropDownItem>();
            var siteUrl = SiteUrl;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    if (webId != Guid.Empty && listId != Guid.Empty)
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            foreach (SPField field in web.Lists[listId].Fields)
                            {
                                if (PriradorHelper.ShowField(field))
                                {
                                    result.Add(new DropDownItem { Text = field.Title, Value = field.InternalName });
                                }
                            }
                        }
                    }
                    else if (Prirador.SharePoint.AlertsReceivers.RecHelper.IsMOSS(site))
                    {
                        // The assembly path is resolved from the web application's _vti_bin folder
                        // with Server.MapPath. Each profile property key becomes a value, and its
                        // mapped text is shown.
                        var profileProps = Prirador.SharePoint.AlertsReceivers.RecHelper.GetUserProfileProperties(System.Web.HttpContext.Current.Server.MapPath("~/_vti_bin/Microsoft.Office.Server.dll"), SPContext.Current.Site.Url);
                        foreach (string k in profileProps.Keys)
                        {
                            result.Add(new DropDownItem { Text = profileProps[k], Value = k });
                        }
                    }
                    else
                    {
                        foreach (SPField field in site.RootWeb.SiteUserInfoList.Fields)
                        {
                            if (PriradorHelper.ShowField(field))
                            {
                                result.Add(new DropDownItem { Text = field.Title, Value = field.InternalName });
                            }
                        }
                    }
                }
            });
            return result;
        }

        #region Save, Get, Delete, Set status

        /// <summary>
        /// Saves alert
        /// </summary>
        /// <param name="alertItem">AlertItemDataContract</param>
        /// <returns>ActionResult</returns>
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = false)]
        [WebMethod]
        public ActionResult SaveAlert(AlertItemDataContract alertItem)
        {
            // Creates a new definition when UniqId is Guid.Empty; otherwise it updates the item
            // with that unique ID. All columns are assigned and committed by one Update at the
            // end. Successful is true only when Message stays empty, and an empty Message also
            // means the configuration list was missing and nothing was saved.
            var result = new ActionResult();
            try
            {
                var curUser = CurrentUser;
                var siteUrl = SiteUrl;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.RootWeb)
                        {
                            Guid alertListGuid;
                            if (Prirador.SharePoint.AlertsReceivers.RecHelper.IsConfigListExists(web, out alertListGuid))
                            {
                                // Lets the elevated item update go through in this web-service
                                // request.
                                web.AllowUnsafeUpdates = true;
                                var alertList = web.Lists.GetList(alertListGuid, false);
                                var isNew = alertItem.UniqId == Guid.Empty;
                                // For an unknown UniqId, GetItemByUniqueId throws. The outer catch
                                // turns that into the returned message.
                                var item = isNew ? alertList.AddItem() : alertList.GetItemByUniqueId(alertItem.UniqId);
                                // A new item has no author yet, so author stays null. The
                                // Guid.Empty test below is evaluated first and keeps author from
                                // being dereferenced for new items.
                                var authorFld = alertItem.UniqId == Guid.Empty ? null : item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
                                var author = authorFld == null ? null : authorFld.GetFieldValue(CheckToStringNull(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
                                // Saving is allowed for site admins, for new items, or for the
                                // item's author matched by ID and login. AlertsPermission does not
                                // grant editing.
                                if (curUser.IsSiteAdmin ||
                                     alertItem.UniqId == Guid.Empty ||
                                     (
                                        author.User.ID == curUser.ID
                                        && author.User.LoginName == curUser.LoginName
                                     )
                                )
                                {
                                    item[WebPartAddedColumnId] = true;
                                    // Author and Editor are set explicitly to the captured caller.
                                    // Otherwise an update made under elevation would be recorded
                                    // against the elevated account.
                                    item[SPBuiltInFieldId.Editor] = curUser;
                                    if (alertItem.UniqId == Guid.Empty)
                                        item[SPBuiltInFieldId.Author] = curUser;

                                    // Saving resets the run history. The last run date is cleared,
                                    // and the status becomes HTML markup reading New or Saved,
                                    // which the list page shows as is.
                                    item[LastRunDateColumnId] = null;
                                    if (isNew)
                                    {
                                        item[LastRunStatusColumnId] = "<span style='color:gray;' title='No actions'>New</span>";
                                    }
                                    else
                                    {
                                        item[LastRunStatusColumnId] = "<span style='color:gray;' title='No actions'>Saved</span>";
                                    }

                                    item[SPBuiltInFieldId.Title] = alertItem.Common.AlertTitle;
                                    item[CommunicationTypeColumnId] = alertItem.Common.CommunicationType;
                                    item[CommunicationIdColumnId] = alertItem.Common.CommunicationId;
                                    item[AlertStatusColumnId] = alertItem.Common.AlertStatus;

                                    // The target web and list are opened to store the web's
                                    // server-relative URL and the list's root folder URL.
                                    // GetAlertListData joins these into the list link. A malformed
                                    // GUID string throws FormatException and is reported through
                                    // the outer catch.
                                    var tmpWeb = site.OpenWeb(new Guid(alertItem.General.AlertListWebId));
                                    var tmpList = tmpWeb.Lists[new Guid(alertItem.General.AlertListId)];

                                    item[AlertListWebIDColumnId] = alertItem.General.AlertListWebId;
                                    item[AlertListWebURLColumnId] = tmpWeb.ServerRelativeUrl;
                                    item[AlertListTitleColumnId] = tmpList.Title;
                                    item[AlertListIdColumnId] = alertItem.General.AlertListId;
                                    item[AlertListUrlColumnId] = tmpList.RootFolder.Url;
                                    item[AlertEventColumnId] = alertItem.General.AlertEvent;

                                    // Without SendMeelLogsPermission, the alert is forced to "Me"
                                    // alone, and every other recipient, contact and sender column
                                    // is cleared to null. With it, each To, CC and BCC column
                                    // stores the values of one ItemType joined by ';' with
                                    // duplicates removed. For example, users "u1", "u1", "u2"
                                    // become "u1;u2".
                                    item[RecipientsUsersColumnId] = !SendMeelLogsPermission ? "Me" : string.Join(";", alertItem.Recipients.Recipients.Where(a => a.ItemType == "SPUser").Select(a => a.Value).Distinct());
                                    item[RecipientsGroupsColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.Recipients.Where(a => a.ItemType == "SPGroup").Select(a => a.Value).Distinct());
                                    item[RecipientsFieldColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.Recipients.Where(a => a.ItemType == "SPField").Select(a => a.Value).Distinct());
                                    item[RecipientsEMailsColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.Recipients.Where(a => a.ItemType == "EMail").Select(a => a.Value).Distinct());
                                    item[RecipientsCCUsersColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.CCRecipients.Where(a => a.ItemType == "SPUser").Select(a => a.Value).Distinct());
                                    item[RecipientsCCGroupsColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.CCRecipients.Where(a => a.ItemType == "SPGroup").Select(a => a.Value).Distinct());
                                    item[RecipientsCCFieldColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.CCRecipients.Where(a => a.ItemType == "SPField").Select(a => a.Value).Distinct());
                                    item[RecipientsCCEMailsColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.CCRecipients.Where(a => a.ItemType == "EMail").Select(a => a.Value).Distinct());
                                    item[RecipientsBCCUsersColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.BCCRecipients.Where(a => a.ItemType == "SPUser").Select(a => a.Value).Distinct());
                                    item[RecipientsBCCGroupsColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.BCCRecipients.Where(a => a.ItemType == "SPGroup").Select(a => a.Value).Distinct());
                                    item[RecipientsBCCFieldColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.BCCRecipients.Where(a => a.ItemType == "SPField").Select(a => a.Value).Distinct());
                                    item[RecipientsBCCEMailsColumnId] = !SendMeelLogsPermission ? null : string.Join(";", alertItem.Recipients.BCCRecipients.Where(a => a.ItemType == "EMail").Select(a => a.Value).Distinct());

                                    // These values identify a contact list source by web, list,
                                    // view and field. They are stored only under the same
                                    // permission as the recipients.
                                    item[ContactListWebIdColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.WebContactId;
                                    item[ContactListIdColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.ListContactId;
                                    item[ContactListViewIdColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.ViewContactId;
                                    item[ContactListFieldIdColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.FieldContactId;

                                    item[SenderFromEMailColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.SenderFromEMail;
                                    item[SenderFromTitleColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.SenderFromTitle;
                                    item[ReplyToEMailColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.ReplyToEMail;
                                    item[ReplyToTitleColumnId] = !SendMeelLogsPermission ? null : alertItem.Recipients.ReplyToTitle;


                                    // The subject, body, header and footer are stored as received,
                                    // with no conversion.
                                    item[MessageAlertSubjectColumnId] = alertItem.MessageView.MessageSubject;
                                    item[MessageAlertBodyColumnId] = alertItem.MessageView.MsgBody;
                                    item[MessageAlertHeaderColumnId] = alertItem.MessageView.MsgHeader;
                                    item[MessageAlertFooterColumnId] = alertItem.MessageView.MsgFooter;
                                    // The attachments flag is saved through Helpers.SetItemProp
                                    // under its own key. GetAlert reads it back with
                                    // GetItemProp<bool> under that same key.
                                    Helpers.SetItemProp(item, "IncludeAttachmentsToEmail", alertItem.MessageView.IncludeAttachmentsInEmail, false);

                                    item[QueryTypeColumnId] = alertItem.Options.QueryType;
                                    item[AlertListViewColumnId] = alertItem.Options.AlertListViewId;
                                    item[FrequencySentMessageColumnId] = alertItem.Options.FrequencySentMessage;
                                    item[SendDateFieldColumnId] = alertItem.Options.SendDateFieldId;
                                    item[TypeDayOffsetColumnId] = alertItem.Options.TypeDayOffset;
                                    item[ValueDayOffsetColumnId] = alertItem.Options.ValueDayOffset;
                                    item[SetTimeDayOffsetColumnId] = alertItem.Options.SetTimeDayOffset;
                                    item[AlertListIntFieldColumnId] = alertItem.Options.AlertListIntFieldId;
                                    // SendTime is stored as UTC and converted back with
                                    // ToLocalTime in GetAlert. A value of Kind Unspecified is
                                    // treated as server-local time, so 09:00 on a UTC+2 server is
                                    // stored as 07:00 UTC.
                                    item[SendTimeColumnId] = alertItem.Options.SendTime.ToUniversalTime();
                                    item[UseExternalHostPathColumnId] = alertItem.Options.UseExternalHostPath;
                                    item[ExternalHostPathColumnId] = alertItem.Options.ExternalHostPath;
                                    // Custom query lines are encoded as one string. Lines are
                                    // separated by "!~", and the fields of a line by "~>" in the
                                    // order Conjunction, Operation, FieldId, FieldType, Value. For
                                    // example, two lines become
                                    // "And~>Eq~>f1~>Text~>x!~Or~>Neq~>f2~>Number~>5". GetAlert
                                    // splits the string back in that same order.
                                    item[CustomQueryColumnId] = string.Join("!~",
                                        alertItem.Options.CustomQueryLines.Select(a => a.Conjunction + "~>" + a.Operation + "~>" + a.FieldId + "~>" + a.FieldType + "~>" + a.Value.ToString())
                                    );
                                    item[WeekdayColumnId] = alertItem.Options.Weekday;
                                    // Weekdays are joined with "_", so ["1","3"] becomes "1_3". An
                                    // empty selection is stored as "_", which GetAlert splits with
                                    // RemoveEmptyEntries back into an empty array.
                                    var jtwdl = string.Join("_", alertItem.Options.Weekdays);
                                    if (string.IsNullOrEmpty(jtwdl)) { jtwdl = "_"; }
                                    item[WeekdaysColumnId] = jtwdl;
                                    // The time zone is stored by DisplayName, and GetAlert maps
                                    // that display name back to an ID. An unknown ID makes
                                    // FindSystemTimeZoneById throw TimeZoneNotFoundException, and
                                    // the outer catch reports it with nothing saved.
                                    TimeZoneInfo tmpsIstinzo = TimeZoneInfo.FindSystemTimeZoneById(alertItem.Options.SendingAlertItemsTimeZoneId);
                                    if (tmpsIstinzo != null)
                                    {
                                        item[AlertStartLimitDateTimeZoneColumnId] = tmpsIstinzo.DisplayName;
                                    }

                                    // If reading the start of the sending window throws, the
                                    // column is cleared to null instead of failing the whole save.
                                    // The end date below is handled the same way.
                                    DateTime sendStartDateTime;
                                    bool sendStartDateConvErr = false;
                                    try { sendStartDateTime = alertItem.Options.SendingAlertItemsStart; } catch (Exception) { sendStartDateTime = DateTime.MinValue; sendStartDateConvErr = true; }
                                    item[AlertStartLimitDateColumnId] = sendStartDateConvErr ? null : (DateTime?)sendStartDateTime;

                                    DateTime sendEndDateTime;
                                    bool sendEndDateConvErr = false;
                                    try { sendEndDateTime = alertItem.Options.SendingAlertItemsEnd; } catch (Exception) { sendEndDateTime = DateTime.MinValue; sendEndDateConvErr = true; }
                                    item[AlertEndLimitDateColumnId] = sendEndDateConvErr ? null : (DateTime?)sendEndDateTime;

                                    // The separate-emails flag and the last-save marker are
                                    // written through the helpers before Update, so they are
                                    // committed together with the columns above.
                                    Helpers.SetItemProp(item, "UseSeparateEmailsPropName", alertItem.Options.UseSeparateEmails, false);
                                    Helpers.SetLastSave(item, false);
                                    item.Update();
                                }
                                else
                                {
                                    // A denied save returns this message, so Successful becomes
                                    // false and the item stays unchanged.
                                    result.Message = "Access denied";
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The message carries a <br/> and the stack trace, because the client shows it as
                // HTML.
                result.Message = ex.Message + "<br/>" + ex.StackTrace;
            }
            // Every attempt is logged, whether it succeeded or failed. A successful save logs
            // empty parentheses.
            Prirador.SharePoint.AlertSendJob.Logger.WriteLog("Alert or Reminder saved (" + result.Message + ")", false, true);
            result.Successful = string.IsNullOrEmpty(result.Message);
            return result;
        }

        /// <summary>
        /// Gets alert item
        /// </summary>
        /// <param name="alertId">Guid alert item ID</param>
        /// <returns>AlertItemDataContract</returns>
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = false)]
        [WebMethod]
        public AlertItemDataContract GetAlert(Guid alertId)
        {
            // Loads one definition into the nested contract the editor uses. Reading is allowed
            // for site admins, for callers covered by AlertsPermission, or for the author. CanEdit
            // is computed separately with the author-or-admin rule, so AlertsPermission readers
            // get the alert with CanEdit false. When the configuration list is missing, an empty
            // contract with no ErrMsg is returned.
            var result = new AlertItemDataContract();
            try
            {
                var siteUrl = SiteUrl;
                var curUser = CurrentUser;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.RootWeb)
                        {
                            Guid alertListGuid;
                            if (Prirador.SharePoint.AlertsReceivers.RecHelper.IsConfigListExists(web, out alertListGuid))
                            {
                                // An unknown alertId throws here, and the outer catch reports it
                                // in ErrMsg.
                                var item = web.Lists.GetList(alertListGuid, false).GetItemByUniqueId(alertId);
                                var authorFld = item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
                                var author = authorFld.GetFieldValue(CheckToStringNull(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
                                if (curUser.IsSiteAdmin ||
                                        AlertsPermission ||
                                        (
                                            author.User.ID == curUser.ID
                                            && author.User.LoginName == curUser.LoginName
                                        )
                                    )
                                {
                                    result.Id = item.ID;
                                    result.UniqId = item.UniqueId;
                                    result.CanEdit = IsHasControlItemPermissions(web, item, "Author", curUser);
                                    result.Common = new ItemDataCommon
                                    {
                                        AlertTitle = CheckToStringNull(item[SPBuiltInFieldId.Title]),
                                        CommunicationType = CheckToStringNull(item[CommunicationTypeColumnId]),
                                        CommunicationId = (uint)CheckToIntNull(item["Communication Id"], 0),
                                        AlertStatus = CheckToStringNull(item[AlertStatusColumnId])
                                    };

                                    result.General = new ItemDataGeneral
                                    {
                                        AlertListWebId = CheckToStringNull(item[AlertListWebIDColumnId]),
                                        AlertListId = CheckToStringNull(item[AlertListIdColumnId]),
                                        AlertEvent = CheckToStringNull(item[AlertEventColumnId])
                                    };

                                    // Each To, CC and BCC set is read with the private
                                    // GetRecipients. Entries with a blank value, which come from
                                    // splitting empty columns, are removed.
                                    result.Recipients = new ItemDataRecipients
                                    {
                                        Recipients = GetRecipients(web, item).Where(a => !string.IsNullOrWhiteSpace(a.Value)).ToArray(),
                                        CCRecipients = GetRecipients(web, item, "CC").Where(a => !string.IsNullOrWhiteSpace(a.Value)).ToArray(),
                                        BCCRecipients = GetRecipients(web, item, "BCC").Where(a => !string.IsNullOrWhiteSpace(a.Value)).ToArray(),
                                        WebContactId = CheckToStringNull(item[ContactListWebIdColumnId]),
                                        ListContactId = CheckToStringNull(item[ContactListIdColumnId]),
                                        ViewContactId = CheckToStringNull(item[ContactListViewIdColumnId]),
                                        FieldContactId = CheckToStringNull(item[ContactListFieldIdColumnId]),
                                        SenderFromEMail = CheckToStringNull(item[SenderFromEMailColumnId]),
                                        SenderFromTitle = CheckToStringNull(item[SenderFromTitleColumnId]),
                                        ReplyToEMail = CheckToStringNull(item[ReplyToEMailColumnId]),
                                        ReplyToTitle = CheckToStringNull(item[ReplyToTitleColumnId])
                                    };

                                    result.MessageView = new ItemDataMessageView
                                    {
                                        MessageSubject = CheckToStringNull(item[MessageAlertSubjectColumnId]),
                                        MsgBody = CheckToStringNull(item[MessageAlertBodyColumnId]),
                                        MsgHeader = CheckToStringNull(item[MessageAlertHeaderColumnId]),
                                        MsgFooter = CheckToStringNull(item[MessageAlertFooterColumnId]),
                                        IncludeAttachmentsInEmail = Helpers.GetItemProp<bool>(item, "IncludeAttachmentsToEmail")
                                    };

                                    result.Options = new ItemDataOptions
                                    {
                                        QueryType = CheckToStringNull(item[QueryTypeColumnId]),
                                        AlertListViewId = CheckToStringNull(item[AlertListViewColumnId]),
                                        FrequencySentMessage = CheckToStringNull(item[FrequencySentMessageColumnId]),
                                        SendDateFieldId = CheckToStringNull(item[SendDateFieldColumnId]),
                                        TypeDayOffset = CheckToStringNull(item[TypeDayOffsetColumnId]),
                                        ValueDayOffset = CheckToStringNull(item[ValueDayOffsetColumnId]),
                                        SetTimeDayOffset = CheckToBoolNull(item[SetTimeDayOffsetColumnId]),
                                        AlertListIntFieldId = CheckToStringNull(item[AlertListIntFieldColumnId]),
                                        SendTime = CheckToDateTimeNull(item[SendTimeColumnId]).ToLocalTime(),
                                        Weekdays = CheckToStringNull(item[WeekdaysColumnId]).Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries),
                                        Weekday = CheckToStringNull(item[WeekdayColumnId]),
                                        UseSeparateEmails = Helpers.GetItemProp<bool>(item, "UseSeparateEmailsPropName"),
                                        UseExternalHostPath = CheckToBoolNull(item[UseExternalHostPathColumnId]),
                                        ExternalHostPath = ExternalHostPath,
                                        CustomQueryLines = CheckToStringNull(item[CustomQueryColumnId]).Split(new string[] { "!~" }, StringSplitOptions.RemoveEmptyEntries).Select(
                                            a => new CustomQueryLine()
                                            {
                                                Conjunction = a.Split(new string[] { "~>" }, StringSplitOptions.None)[0],
                                                Operation = a.Split(new string[] { "~>" }, StringSplitOptions.None)[1],
                                                FieldId = a.Split(new string[] { "~>" }, StringSplitOptions.None)[2],
                                                FieldType = a.Split(new string[] { "~>" }, StringSplitOptions.None)[3],
                                                Value = a.Split(new string[] { "~>" }, StringSplitOptions.None)[4]
                                            }
                                        ).ToArray()
                                    };
                                    // The zone column holds a display name. When the column is
                                    // empty, ToString on null throws, and the outer catch reports
                                    // it.
                                    var sendingAlertItemsTimeZone = item[AlertStartLimitDateTimeZoneColumnId].ToString();
                                    // Maps the stored display name back to a system time zone ID.
                                    // When no installed zone has that display name, the server's
                                    // local zone ID is used.
                                    result.Options.SendingAlertItemsTimeZoneId =
                                        TimeZoneInfo.GetSystemTimeZones().Any(a => a.DisplayName == sendingAlertItemsTimeZone) ?
                                        TimeZoneInfo.GetSystemTimeZones().First(a => a.DisplayName == sendingAlertItemsTimeZone).Id :
                                        System.TimeZoneInfo.Local.Id;
                                    // Empty or unparsable dates come back as DateTime.MinValue,
                                    // which is the contract's way of saying unset.
                                    result.Options.SendingAlertItemsStart = CheckToDateTimeNull(item[AlertStartLimitDateColumnId]);
                                    result.Options.SendingAlertItemsEnd = CheckToDateTimeNull(item[AlertEndLimitDateColumnId]);
                                }
                                else
                                {
                                    // A denied read returns a contract whose only meaningful field
                                    // is ErrMsg.
                                    result.ErrMsg = "Access denied";
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The message carries a <br/> and the stack trace, because the client shows it as
                // HTML.
                result.ErrMsg = ex.Message + "<br/>" + ex.StackTrace;
            }
            return result;
        }

        /// <summary>
        /// Delete alert item
        /// </summary>
        /// <param name="alertIds">Guid[] alert item ID</param>
        /// <returns>ActionResult</returns>
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = false)]
        [WebMethod]
        public ActionResult DeleteAlert(Guid[] alertIds)
        {
            // Checks each ID separately. Items the caller authored, or any item for a site admin,
            // are deleted. Every denied ID appends "Access denied(<id>); ", so three IDs with the
            // second not owned delete the first and third and return one denial. An exception
            // midway keeps earlier deletions and replaces Message.
            var result = new ActionResult();
            try
            {
                var siteUrl = SiteUrl;
                var curUser = CurrentUser;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.RootWeb)
                        {
                            Guid alertListGuid;
                            if (Prirador.SharePoint.AlertsReceivers.RecHelper.IsConfigListExists(web, out alertListGuid))
                            {
                                // Lets the elevated deletions go through in this web-service
                                // request.
                                web.AllowUnsafeUpdates = true;
                                var alertList = web.Lists.GetList(alertListGuid, false);
                                foreach (Guid alertId in alertIds)
                                {
                                    var item = alertList.GetItemByUniqueId(alertId);
                                    var authorFld = item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
                                    var author = authorFld.GetFieldValue(CheckToStringNull(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
                                    if (curUser.IsSiteAdmin ||
                                        (
                                            author.User.ID == curUser.ID
                                            && author.User.LoginName == curUser.LoginName
                                        )
                                    )
                                    {
                                        item.Delete();
                                    }
                                    else
                                    {
                                        result.Message += string.Format("Access denied({0}); ", alertId);
                                    }
                                }
                            }
                        }
                    }
                });
            }

            catch (Exception ex)
            {
                result.Message = ex.Message + "<br/>" + ex.StackTrace;
            }
            result.Successful = string.IsNullOrEmpty(result.Message);
            return result;
        }

        /// <summary>
        /// Сhange alert item Status
        /// </summary>
        /// <param name="alertIds">Guid[] alert item ID</param>
        /// <param name="enable">Is enable status</param>
        /// <returns>ActionResult</returns>
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = false)]
        [WebMethod]
        public ActionResult SetAlertStatus(Guid[] alertIds, bool enable)
        {
            // Uses the same per-ID rule as DeleteAlert, storing "1" for enabled and "0" for
            // disabled in the status column. Each allowed item is updated on its own, so items
            // changed before a failure stay changed.
            var result = new ActionResult();
            try
            {
                var siteUrl = SiteUrl;
                var curUser = CurrentUser;
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.RootWeb)
                        {
                            Guid alertListGuid;
                            if (Prirador.SharePoint.AlertsReceivers.RecHelper.IsConfigListExists(web, out alertListGuid))
                            {
                                // Lets the elevated status updates go through in this web-service
                                // request.
                                web.AllowUnsafeUpdates = true;
                                var alertList = web.Lists.GetList(alertListGuid, false);
                                foreach (Guid alertId in alertIds)
                                {

                                    var item = alertList.GetItemByUniqueId(alertId);
                                    var authorFld = item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
                                    var author = authorFld.GetFieldValue(CheckToStringNull(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
                                    if (curUser.IsSiteAdmin ||
                                        (
                                            author.User.ID == curUser.ID
                                            && author.User.LoginName == curUser.LoginName
                                        )
                                    )
                                    {
                                        item[AlertStatusColumnId] = enable ? "1" : "0";
                                        item.Update();
                                    }
                                    else
                                    {
                                        result.Message += string.Format("Access denied({0}); ", alertId);
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                result.Message = ex.Message + "<br/>" + ex.StackTrace;
            }
            result.Successful = string.IsNullOrEmpty(result.Message);
            return result;
        }

        #endregion

        #region helpers

        /// <summary>
        /// Rebuilds the recipient entries from four ';'-separated columns: users, groups, fields
        /// and e-mails. itemPrefix "CC" or "BCC" selects those column sets, and any other value
        /// selects the plain To columns. An empty column still yields one blank entry from Split,
        /// and callers filter blank values out afterwards.
        /// </summary>
        private List<Select2Item> GetRecipients(SPWeb web, SPListItem item, string itemPrefix = "")
        {
            var recipients = CheckToStringNull(item[(itemPrefix == "CC" ? RecipientsCCUsersColumnId : itemPrefix == "BCC" ? RecipientsBCCUsersColumnId : RecipientsUsersColumnId)]).Split(';').Select(a => new Select2Item
            {
                Text = a,
                Value = a,
                ItemType = "SPUser"
            }).ToList();
            recipients.AddRange(CheckToStringNull(item[(itemPrefix == "CC" ? RecipientsCCGroupsColumnId : itemPrefix == "BCC" ? RecipientsBCCGroupsColumnId : RecipientsGroupsColumnId)]).Split(';').Select(a => new Select2Item
            {
                Text = a,
                Value = a,
                ItemType = "SPGroup"
            }));
            recipients.AddRange(CheckToStringNull(item[(itemPrefix == "CC" ? RecipientsCCFieldColumnId : itemPrefix == "BCC" ? RecipientsBCCFieldColumnId : RecipientsFieldColumnId)]).Split(';').Select(a => new Select2Item
            {
                Text = a,
                Value = a,
                ItemType = "SPField"
            }));
            recipients.AddRange(CheckToStringNull(item[(itemPrefix == "CC" ? RecipientsCCEMailsColumnId : itemPrefix == "BCC" ? RecipientsBCCEMailsColumnId : RecipientsEMailsColumnId)]).Split(';').Select(a => new Select2Item
            {
                Text = a,
                Value = a,
                ItemType = "EMail"
            }));
            // Only the display text is replaced, while Value keeps the stored value. EMail entries
            // stay as stored, and every failed lookup shows "Not found(value)".
            recipients.ForEach(a =>
            {
                if (a.ItemType == "EMail")
                    return;
                if (a.ItemType == "SPUser")
                {
                    // "Me" is a placeholder, not a login, so it is never resolved. Other users are
                    // resolved with EnsureUser, which also adds a missing user to the web. A blank
                    // entry fails here and shows "Not found()", but callers drop it because its
                    // value is blank.
                    if (a.Text != "Me")
                    {
                        try
                        {
                            a.Text = web.EnsureUser(a.Value).Name;
                        }
                        catch (Exception)
                        {
                            a.Text = "Not found(" + a.Value + ")";
                        }
                    }
                    return;
                }
                if (a.ItemType == "SPGroup")
                {
                    try
                    {
                        // Groups are matched by numeric ID. A missing group makes FirstOrDefault
                        // return null, and a non-numeric value makes Convert throw. Both end in
                        // the catch.
                        a.Text = web.SiteGroups.Cast<SPGroup>().FirstOrDefault(u => u.ID == Convert.ToInt32(a.Value)).Name;
                    }
                    catch (Exception)
                    {
                        a.Text = "Not found(" + a.Value + ")";
                    }
                    return;
                }
                if (a.ItemType == "SPField")
                {
                    try
                    {
                        // Field-based recipients have no name to look up, so they all show the
                        // same fixed label.
                        a.Text = "User From Field";
                    }
                    catch (Exception)
                    {
                        a.Text = "Not found(" + a.Value + ")";
                    }
                    return;
                }
                a.Text = "Unsupported type";
            });
            return recipients;
        }
        #endregion

        /// <summary>
        /// Holds the event receiver name, a five-field cron expression that runs every five
        /// minutes, and SharePoint field internal names.
        /// </summary>
        public static class Constants
        {
            public const string ALERTS_EVENT_RECEIVERS_NAME = "PriradorAlertsER";
            public const string CRON_EVERY_5_MIN = "*/5 * * * *";

            /// <summary>
            /// These are internal field names, not display titles. For example, FileType uses the
            /// encoded form "File_x0020_Type", where _x0020_ stands for a space.
            /// </summary>
            public static class Fields
            {
                public const string EndDate = "EndDate";
                public const string EventDate = "EventDate";
                public const string ID = "ID";
                public const string Modified = "Modified";
                public const string Editor = "Editor";
                public const string Author = "Author";
                public const string RecurrenceID = "RecurrenceID";
                public const string RecurrenceData = "RecurrenceData";
                public const string fAllDayEvent = "fAllDayEvent";
                public const string MasterSeriesItemID = "MasterSeriesItemID";
                public const string EventType = "EventType";
                public const string Title = "Title";
                public const string LinkTitle = "LinkTitle";
                public const string FileLeafRef = "FileLeafRef";
                public const string FileDirRef = "FileDirRef";
                public const string LinkTitleNoMenu = "LinkTitleNoMenu";
                public const string Edit = "Edit";
                public const string Attachments = "Attachments";
                public const string AppAuthor = "AppAuthor";
                public const string AppEditor = "AppEditor";
                public const string DocIcon = "DocIcon";
                public const string LinkFilenameNoMenu = "LinkFilenameNoMenu";
                public const string LinkFilename = "LinkFilename";
                public const string FileType = "File_x0020_Type";
                public const string ContentTypeId = "ContentTypeId";
                public const string EMail = "EMail";
                public const string Name = "Name";
                public const string IsSiteAdmin = "IsSiteAdmin";
                public const string UserInfoHidden = "UserInfoHidden";
                public const string SipAddress = "SipAddress";
            }
        }
    }
}
