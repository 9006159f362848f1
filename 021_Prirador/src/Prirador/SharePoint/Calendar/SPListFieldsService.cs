/*
 * Serves JSON to a calendar's client script so it can build editors for SharePoint list fields:
 * choice options, lookup options, matching people and groups, and the web's visible groups and
 * users. The three field methods share one path: they deserialize the client's calendar settings,
 * find the calendar web part on the page by its storage id (user-personalized scope first, then
 * shared), pick the data source whose ID matches, open the site, web and list named in its
 * parameters, and read the requested field by internal name. Each returns null when a step finds
 * nothing or the field is of another type, and logs exceptions raised once a data source is
 * chosen. Web part managers opened along the way are released through DisposeManager, and small
 * option classes shape the serialized results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.UI.WebControls.WebParts;
using Google.Apis.Calendar.v3;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Calendar.Spfx;

namespace Prirador.SharePoint.Calendar
{
    #region choice lookups

    /// <summary>
    /// Script-callable web service: ScriptService together with ScriptMethod(ResponseFormat.Json)
    /// lets client script call these methods and receive JSON.
    /// </summary>
    [WebService(Namespace = "http://schemas.torberel.com/calendar/2009")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SPListFieldsService : WebService
    {
        /// <summary>
        /// Returns serialized ChoiceFieldOptions for a choice field, or null when the web part,
        /// data source or choice field is not found or an error was logged. The whole lookup runs
        /// inside RunWithElevatedPrivileges, so SharePoint objects opened in the delegate use the
        /// system account's rights rather than the caller's.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string GetChoiceValues(string calendarExtension, string dataSourceId, string fieldInternalName)
        {
            string result = null;
            // The context is captured outside the delegate, and its Web is the one the delegate
            // uses to reach the page.
            SPContext context = SPContext.Current;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                // calendarExtension is JSON carrying PageUrl and StorageId; a null argument throws
                // here, before any try block, so this method does not log that failure.
                ClientDataSourceConfig calendarConfig = js.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
                string webPartPageUrl = calendarConfig.PageUrl;
                CalendarWebPart webpart = null;
                // The user-scoped manager is tried first so a personalized copy of the web part
                // takes precedence over the shared one.
                SPLimitedWebPartManager limitedWebpart = context.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.User);
                if (limitedWebpart != null)
                    webpart = limitedWebpart.WebParts[calendarConfig.StorageId] as CalendarWebPart;
                if (limitedWebpart == null || webpart == null)
                {
                    // The first manager is released before the variable is overwritten; otherwise
                    // it would never be disposed.
                    DisposeManager(limitedWebpart);
                    limitedWebpart = context.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.Shared);
                    // If the cast fails in shared scope too, webpart stays null and the method
                    // returns null.
                    webpart = limitedWebpart.WebParts[calendarConfig.StorageId] as CalendarWebPart;
                }

                if (webpart != null && webpart.DataSourceConfig != null && webpart.DataSourceConfig.DataSources != null)
                {
                    DataSourceSetting setting = null;
                    foreach (var dataSource in webpart.DataSourceConfig.DataSources)
                    {
                        // dataSourceId must parse as a GUID; a malformed value throws
                        // FormatException outside the try block. The id is parsed again on each
                        // iteration, and the first matching data source wins.
                        if (dataSource.ID == new Guid(dataSourceId))
                        {
                            setting = dataSource;
                            break;
                        }
                    }

                    if (setting != null)
                    {
                        try
                        {
                            // All three ids must be present in DataSourceParams; otherwise nothing
                            // is opened and the result stays null.
                            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId")
                                && setting.DataSourceParams.ContainsKey("SPWebId")
                                && setting.DataSourceParams.ContainsKey("SPListId"))
                            {
                                // The site and web opened from the stored ids are disposed by
                                // these using blocks, separately from the context web.
                                using (SPSite site = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                                {
                                    using (SPWeb web = site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                                    {
                                        // Indexing Lists by an unknown GUID or asking for an
                                        // unknown internal name throws, which the catch below
                                        // logs, leaving the result null.
                                        SPField field = web.Lists[new Guid(setting.DataSourceParams["SPListId"])].Fields.GetFieldByInternalName(fieldInternalName);
                                        if (field is SPFieldChoice)
                                        {
                                            SPFieldChoice cfield = field as SPFieldChoice;
                                            bool allowFillIn = cfield.FillInChoice;
                                            bool allowMultiple = cfield.AllowMultipleValues;
                                            // The choices are copied into a new StringCollection
                                            // so an entry can be inserted without touching the
                                            // field's own collection.
                                            StringCollection values = new StringCollection(); values.AddRange(cfield.Choices.ToArray());
                                            // An optional single-value field gets a leading empty
                                            // choice; required or multi-value fields do not. For
                                            // example, choices [Red, Blue] on an optional
                                            // single-select field become ["", Red, Blue].
                                            if (!cfield.Required && !allowMultiple)
                                                values.Insert(0, "");
                                            ChoiceFieldOptions cfvs = new ChoiceFieldOptions(allowFillIn, allowMultiple, values);
                                            // Serialized through the public properties as an
                                            // object with AllowFillIn, AllowMultiple and
                                            // ChoiceValues.
                                            result = js.Serialize(cfvs);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are only logged; the caller receives null.
                            Logger.LogError("VACC GetChoiceValues: " + ex.ToString());
                        }
                    }
                }
                // Releases whichever manager is current, user or shared scope; reached on every
                // path that does not throw.
                DisposeManager(limitedWebpart);
            }
            );
            // result was set inside the delegate, which RunWithElevatedPrivileges runs
            // synchronously before it returns.
            return result;
        }


        /// <summary>
        /// Returns serialized LookupFieldOptions holding [id, text] pairs from the lookup's target
        /// list, or null on any miss. Unlike the other field methods this one is not wrapped in
        /// RunWithElevatedPrivileges, so the page, web part and lists are read with the caller's
        /// own permissions.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string GetLookupValues(string calendarExtension, string dataSourceId, string fieldInternalName)
        {
            string result = null;

            JavaScriptSerializer js = new JavaScriptSerializer();
            // Same page and web part resolution as GetChoiceValues, but going through
            // SPContext.Current directly.
            ClientDataSourceConfig calendarConfig = js.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
            string webPartPageUrl = calendarConfig.PageUrl;
            CalendarWebPart webpart = null;
            SPLimitedWebPartManager limitedWebpart = SPContext.Current.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.User);
            if (limitedWebpart != null)
                webpart = limitedWebpart.WebParts[calendarConfig.StorageId] as CalendarWebPart;
            if (limitedWebpart == null || webpart == null)
            {
                // The user-scope manager is released before the shared-scope one replaces it.
                DisposeManager(limitedWebpart);
                limitedWebpart = SPContext.Current.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.Shared);
                webpart = limitedWebpart.WebParts[calendarConfig.StorageId] as CalendarWebPart;
            }

            if (webpart != null && webpart.DataSourceConfig != null && webpart.DataSourceConfig.DataSources != null)
            {
                DataSourceSetting setting = null;
                foreach (var dataSource in webpart.DataSourceConfig.DataSources)
                {
                    // The first data source whose ID equals the parsed dataSourceId is used; a
                    // malformed id throws FormatException here, outside the try block.
                    if (dataSource.ID == new Guid(dataSourceId))
                    {
                        setting = dataSource;
                        break;
                    }
                }

                if (setting != null)
                {
                    try
                    {
                        // Without all three ids in DataSourceParams nothing is opened and null is
                        // returned.
                        if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId")
                            && setting.DataSourceParams.ContainsKey("SPWebId")
                            && setting.DataSourceParams.ContainsKey("SPListId"))
                        {
                            using (SPSite site = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                            {
                                using (SPWeb web = site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                                {
                                    // An unknown list id or field name throws and is logged by the
                                    // catch below.
                                    SPField field = web.Lists[new Guid(setting.DataSourceParams["SPListId"])].Fields.GetFieldByInternalName(fieldInternalName);
                                    if (field is SPFieldLookup)
                                    {
                                        SPFieldLookup lookupField = field as SPFieldLookup;
                                        // LookupList holds the target list id as a string; it is
                                        // parsed into a GUID and the list is looked up in the same
                                        // web as the source list.
                                        SPList lookupList = web.Lists.GetList(new Guid(lookupField.LookupList), false);
                                        if (lookupList != null)
                                        {
                                            // LookupField names the column the lookup shows;
                                            // lookupKeyField supplies its internal name for
                                            // ViewFields and its title for reading item values.
                                            SPField lookupKeyField = lookupList.Fields.GetField(lookupField.LookupField);
                                            if (lookupKeyField != null)
                                            {
                                                SPQuery query = new SPQuery();
                                                // Orders by item ID descending and caps the query at
                                                // 500 rows, so a list with more items yields only
                                                // the 500 with the highest IDs.
                                                query.Query = "<OrderBy><FieldRef ID=\"" + SPBuiltInFieldId.ID.ToString() + "\" Ascending=\"FALSE\" /></OrderBy>";
                                                query.RowLimit = 500;
                                                // Only the ID and shown columns are fetched.
                                                query.ViewFields = string.Format("<FieldRef ID=\"{0}\" /><FieldRef Name=\"{1}\" />", SPBuiltInFieldId.ID.ToString(), lookupKeyField.InternalName);
                                                var items = lookupList.GetItems(query);

                                                // A target list with no items returns null, not an
                                                // empty option set.
                                                if (items != null && items.Count > 0)
                                                {
                                                    List<string[]> lvs = new List<string[]>();
                                                    foreach (SPListItem item in items)
                                                    {
                                                        // Each pair is [ID, value]; the value is read by
                                                        // field title, and Convert.ToString turns a null
                                                        // value into an empty string.
                                                        lvs.Add(new string[] { item[SPBuiltInFieldId.ID].ToString(), Convert.ToString(item[lookupKeyField.Title]) });
                                                    }

                                                    // Re-sorted by display text after the query with the
                                                    // default string comparer; for example rows (7,
                                                    // "Beta") and (3, "Alpha") come out as Alpha then
                                                    // Beta.
                                                    lvs = lvs.OrderBy(v => v[1]).ToList();
                                                    // Same leading-blank rule as choice fields, here as
                                                    // an ["", ""] pair placed before the sorted values.
                                                    if (!lookupField.Required && !lookupField.AllowMultipleValues) lvs.Insert(0, new string[] { "", "" });

                                                    LookupFieldOptions lovs = new LookupFieldOptions(lookupField.AllowMultipleValues, lvs);
                                                    result = js.Serialize(lovs);
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("VACC GetLookupValues: " + ex.ToString());
                    }
                }
            }
            // Releases the current manager on every path that does not throw.
            DisposeManager(limitedWebpart);

            return result;
        }

        /// <summary>
        /// Returns serialized UserFieldOptions listing site users and, when the field allows them,
        /// groups whose text contains searchString ignoring case. Runs elevated like
        /// GetChoiceValues; a null or empty search string yields null rather than every user.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string FindUsers(string calendarExtension, string dataSourceId, string fieldInternalName, string searchString)
        {
            string result = null;
            SPContext context = SPContext.Current;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                ClientDataSourceConfig calendarConfig = js.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
                string webPartPageUrl = calendarConfig.PageUrl;
                CalendarWebPart webpart = null;
                // Same user-then-shared scope resolution of the calendar web part as the other
                // field methods.
                SPLimitedWebPartManager limitedWebpart = context.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.User);
                if (limitedWebpart != null)
                    webpart = limitedWebpart.WebParts[calendarConfig.StorageId] as CalendarWebPart;
                if (limitedWebpart == null || webpart == null)
                {
                    DisposeManager(limitedWebpart);
                    limitedWebpart = context.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.Shared);
                    webpart = limitedWebpart.WebParts[calendarConfig.StorageId] as CalendarWebPart;
                }

                if (webpart != null && webpart.DataSourceConfig != null && webpart.DataSourceConfig.DataSources != null)
                {
                    DataSourceSetting setting = null;
                    foreach (var dataSource in webpart.DataSourceConfig.DataSources)
                    {
                        // A malformed dataSourceId throws here, outside the try block.
                        if (dataSource.ID == new Guid(dataSourceId))
                        {
                            setting = dataSource;
                            break;
                        }
                    }

                    if (setting != null)
                    {
                        try
                        {
                            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId")
                                && setting.DataSourceParams.ContainsKey("SPWebId")
                                && setting.DataSourceParams.ContainsKey("SPListId"))
                            {
                                using (SPSite site = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                                {
                                    using (SPWeb web = site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                                    {
                                        SPField field = web.Lists[new Guid(setting.DataSourceParams["SPListId"])].Fields.GetFieldByInternalName(fieldInternalName);
                                        if (field is SPFieldUser)
                                        {
                                            SPFieldUser ufield = field as SPFieldUser;

                                            // Without a search string the result stays null.
                                            if (!string.IsNullOrEmpty(searchString))
                                            {
                                                List<FoundUser> resultUsers = new List<FoundUser>();

                                                //seach in users
                                                foreach (SPUser user in web.SiteUsers)
                                                {
                                                    // Hidden users are skipped; a user matches on login
                                                    // name, email or display name. For example,
                                                    // searching "ann" matches a user named Joanna.
                                                    if (!user.IsHiddenInUI && (user.LoginName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0 || user.Email.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0 || user.Name.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0))
                                                    {
                                                        // Matches are added in SiteUsers order; no sorting
                                                        // is applied.
                                                        resultUsers.Add(new FoundUser(user.ID, user.Name, user.Email));
                                                    }
                                                }

                                                //search in groups
                                                if (ufield.SelectionMode == SPFieldUserSelectionMode.PeopleAndGroups)
                                                {
                                                    // Groups are considered only when the field's
                                                    // selection mode is PeopleAndGroups, and are matched
                                                    // on name alone.
                                                    foreach (SPGroup user in web.Groups)
                                                    {
                                                        if (!user.IsHiddenInUI && user.Name.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                                                        {
                                                            // Groups are added with a null Email.
                                                            resultUsers.Add(new FoundUser(user.ID, user.Name, null));
                                                        }
                                                    }
                                                }

                                                // Users and groups end up in one list, users first,
                                                // together with whether the field accepts multiple
                                                // values.
                                                UserFieldOptions ufvs = new UserFieldOptions(ufield.AllowMultipleValues, resultUsers);
                                                result = js.Serialize(ufvs);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("VACC FindUsers: " + ex.ToString());
                        }
                    }
                }
                DisposeManager(limitedWebpart);
            }
            );
            return result;
        }


        /// <summary>
        /// Returns the current web's visible groups as key/text pairs, with no filtering beyond
        /// IsHiddenInUI. Reading happens inside RunWithElevatedPrivileges, so the system account's
        /// rights apply.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public Spfx.ListItem[] GetSiteGroups()
        {
            CalendarHelpers.SetDefaultLocale();
            var result = new List<Spfx.ListItem>();
            var context = SPContext.Current;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                foreach (SPGroup g in context.Web.Groups)
                {
                    if (!g.IsHiddenInUI)
                    {
                        // The key is the numeric group ID as a string, for example 5 becomes "5".
                        result.Add(new Spfx.ListItem { key = g.ID.ToString(), text = g.Name });
                    }
                }
            });
            return result.ToArray();
        }

        /// <summary>
        /// Same as GetSiteGroups but over SiteUsers, which holds the users of the whole site
        /// collection, skipping those hidden in the UI.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public Spfx.ListItem[] GetSiteUsers()
        {
            CalendarHelpers.SetDefaultLocale();
            var result = new List<Spfx.ListItem>();
            var context = SPContext.Current;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                foreach (SPUser u in context.Web.SiteUsers)
                {
                    if (!u.IsHiddenInUI)
                    {
                        result.Add(new Spfx.ListItem { key = u.ID.ToString(), text = u.Name });
                    }
                }
            });
            return result.ToArray();
        }

        /// <summary>
        /// Disposes the manager's Web together with the manager, since GetLimitedWebPartManager
        /// opens its own SPWeb that has to be disposed separately. Does nothing for null.
        /// </summary>
        private static void DisposeManager(SPLimitedWebPartManager manager)
        {
            if (manager != null)
            {
                manager.Web.Dispose();
                manager.Dispose();
            }
        }
    }

    #endregion

    /// <summary>
    /// JSON shape returned by FindUsers: whether the field takes several principals, and the users
    /// and groups found.
    /// </summary>
    public class UserFieldOptions
    {
        private bool am;
        public bool AllowMultiple
        {
            get { return am; }
            set { am = value; }
        }

        private List<FoundUser> uss;
        public List<FoundUser> Users
        {
            get { return uss; }
            set { uss = value; }
        }

        public UserFieldOptions(bool am, List<FoundUser> uss)
        {
            this.AllowMultiple = am;
            this.Users = uss;
        }
    }

    /// <summary>
    /// One search hit for FindUsers, carrying the principal ID, name and email; Email is null for
    /// groups.
    /// </summary>
    public class FoundUser
    {
        private int id;
        private string name;
        private string email;

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public FoundUser(int id, string name, string mail)
        {
            ID = id;
            Name = name;
            Email = mail;
        }
    }

    /// <summary>
    /// JSON shape returned by GetLookupValues; each LookupValues entry is a two-element [id, text]
    /// array and is serialized as a nested JSON array.
    /// </summary>
    public class LookupFieldOptions
    {
        private bool am;
        public bool AllowMultiple
        {
            get { return am; }
            set { am = value; }
        }

        private List<string[]> lvs;
        public List<string[]> LookupValues
        {
            get { return lvs; }
            set { lvs = value; }
        }

        public LookupFieldOptions(bool am, List<string[]> lv)
        {
            this.AllowMultiple = am;
            this.LookupValues = lv;
        }
    }

    /// <summary>
    /// JSON shape returned by GetChoiceValues; AllowFillIn mirrors the field's FillInChoice
    /// setting, which permits values beyond ChoiceValues.
    /// </summary>
    public class ChoiceFieldOptions
    {
        private bool afi;
        public bool AllowFillIn
        {
            get { return afi; }
            set { afi = value; }
        }

        private bool am;
        public bool AllowMultiple
        {
            get { return am; }
            set { am = value; }
        }

        private StringCollection cvs;
        public StringCollection ChoiceValues
        {
            get { return cvs; }
            set { cvs = value; }
        }

        public ChoiceFieldOptions(bool afi, bool am, StringCollection cvs)
        {
            this.AllowFillIn = afi;
            this.AllowMultiple = am;
            this.ChoiceValues = cvs;
        }
    }
}
