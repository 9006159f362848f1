/*
 * Reads and writes items of SharePoint lists that feed a calendar, taking the site collection,
 * web, list and the names of the title, start and end fields from a DataSourceSetting's parameter
 * dictionary. Every entry point opens its web the same way: through SPSiteCollectionId when it is
 * set, otherwise under the current context's site. GetCalendarEventsForList opens the list for
 * GetCalendarEvents, which joins date-overlapping items with expanded recurrences, filters them by
 * person column and audience, and turns each into a CalendarEvent through GetEvent. GetItemTooltip
 * finds one item and returns its tooltip as JSON, while the audience checks cache their answers in
 * DataMemoryCache.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Holds no instance state: every member is static. The only values kept between calls live in
    /// DataMemoryCache, namely the reflected Office Server assembly and the per-list and
    /// per-root-web audience-targeting flags.
    /// </summary>
    public class ListDataSourceHelper
    {
        /// <summary>
        /// Deletes the item named by uid from the list given by SPWebId and SPListId. uid is first
        /// tried as a numeric list item ID and, if it does not parse as an int, matched against the
        /// BdcIdentity field, taking the first hit. When no item is found the call does nothing.
        /// The three branches run the same lookup and delete and differ only in how the web is
        /// opened.
        /// </summary>
        public static void DeleteListItem(DataSourceSetting setting, string uid)
        {
            // A present, non-empty SPSiteCollectionId means the list lives in the site collection
            // opened from that value; otherwise the site of the current request is used.
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !string.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                var siteCollectionId = Guid.Empty;

                // This first SPSite is opened only to read the collection's ID and is disposed
                // straight away. The second open below uses that ID with the current site's zone,
                // so URLs resolve in the zone of the incoming request.
                using (var siteCollection = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    siteCollectionId = siteCollection.ID;
                }

                // If the lookup yields an empty ID, the else branch further down reopens the
                // collection from the configured value without naming a zone.
                if (siteCollectionId != Guid.Empty)
                {
                    using (var siteCollection = new SPSite(siteCollectionId, SPContext.Current.Site.Zone))
                    {
                        // SPWebId and SPListId must hold GUID strings; new Guid throws
                        // FormatException for anything else and the exception leaves the method.
                        using (var web = siteCollection.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                        {
                            // AllowUnsafeUpdates lets the write go through without the security
                            // validation SharePoint otherwise applies to updates made during a
                            // request. It is set back to false once the delete is done.
                            web.AllowUnsafeUpdates = true;
                            var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                            SPListItem item = null;
                            var itemUid = -1;
                            // Example: uid "15" fetches item 15 directly through GetItemById,
                            // while a uid such as "ext-7" does not parse and falls through to the
                            // BdcIdentity search.
                            if (int.TryParse(uid, out itemUid))
                            {
                                item = list.GetItemById(itemUid);
                            }
                            else
                            {
                                // search by BdcIdentity
                                var query = new SPQuery();
                                // SecurityElement.Escape turns XML special characters in uid into
                                // entities so the value stays inside the CAML Value element; the
                                // match is an exact text equality.
                                query.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(uid) + "</Value></Eq></Where>";
                                SPListItemCollection items = list.GetItems(query);
                                // When several items share the identity only the first returned is
                                // deleted; when none match, item stays null and nothing is
                                // deleted.
                                if (items != null && items.Count > 0)
                                {
                                    item = items[0];
                                }
                            }
                            if (item != null)
                            {
                                item.Delete();
                            }
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
                else
                {
                    // Fallback for an empty collection ID: the collection is opened from the
                    // configured value alone, in the default zone, and the same ID-or-BdcIdentity
                    // delete runs.
                    using (var siteCollection = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                    {
                        using (var web = siteCollection.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                        {
                            web.AllowUnsafeUpdates = true;
                            var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                            SPListItem item = null;
                            var itemUid = -1;
                            if (int.TryParse(uid, out itemUid))
                            {
                                item = list.GetItemById(itemUid);
                            }
                            else
                            {
                                // search by BdcIdentity
                                var query = new SPQuery();
                                query.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(uid) + "</Value></Eq></Where>";
                                SPListItemCollection items = list.GetItems(query);
                                if (items != null && items.Count > 0)
                                {
                                    item = items[0];
                                }
                            }
                            if (item != null)
                            {
                                item.Delete();
                            }
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
            else
            {
                // With no site collection configured the web is opened from the current context's
                // site, so SPWebId must name a web inside the site collection of the current
                // request.
                using (var web = SPContext.Current.Site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                {
                    web.AllowUnsafeUpdates = true;
                    var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                    SPListItem item = null;
                    var itemUid = -1;
                    if (int.TryParse(uid, out itemUid))
                    {
                        item = list.GetItemById(itemUid);
                    }
                    else
                    {
                        // search by BdcIdentity
                        var query = new SPQuery();
                        query.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(uid) + "</Value></Eq></Where>";
                        SPListItemCollection items = list.GetItems(query);
                        if (items != null && items.Count > 0)
                        {
                            item = items[0];
                        }
                    }
                    if (item != null)
                    {
                        item.Delete();
                    }
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Moves or renames an existing item. It finds the item by numeric ID or BdcIdentity as
        /// DeleteListItem does, writes title into the display field only when that field is a
        /// writable text or note field, and writes startDate and endDate into the configured date
        /// fields. If no item matches, nothing is written and no error is raised.
        /// </summary>
        internal static void UpdateListItem(DataSourceSetting setting, string uid, string title, DateTime startDate, DateTime endDate, string responseFormat, bool forceZero)
        {
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !string.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                var siteCollectionId = Guid.Empty;
                using (var siteCollection = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    siteCollectionId = siteCollection.ID;
                }

                if (siteCollectionId != Guid.Empty)
                {
                    using (var siteCollection = new SPSite(siteCollectionId, SPContext.Current.Site.Zone))
                    {
                        // In this branch unsafe updates are enabled on the site collection as well
                        // as on the web; the branch for the current site only enables them on the
                        // web.
                        siteCollection.AllowUnsafeUpdates = true;
                        using (var web = siteCollection.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                        {
                            web.AllowUnsafeUpdates = true;
                            var itemUid = -1;
                            var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                            SPListItem item = null;
                            if (int.TryParse(uid, out itemUid))
                            {
                                item = list.GetItemById(itemUid);
                            }
                            else
                            {
                                // search by BdcIdentity
                                var query = new SPQuery();
                                query.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(uid) + "</Value></Eq></Where>";
                                SPListItemCollection items = list.GetItems(query);
                                if (items != null && items.Count > 0)
                                {
                                    item = items[0];
                                }
                            }
                            if (item != null)
                            {
                                // The title is only written to single-line or multi-line text
                                // fields that are not read-only; for a display field of any other
                                // type the title argument is left out and only the dates change.
                                var displayField = item.Fields.GetFieldByInternalName(setting.DataSourceParams["ListDisplayField"]);
                                if (displayField != null && !displayField.ReadOnlyField)
                                {
                                    if (displayField.Type == SPFieldType.Text || displayField.Type == SPFieldType.Note)
                                    {
                                        item[setting.DataSourceParams["ListDisplayField"]] = title;
                                    }
                                }
                                // For items whose fAllDayEvent is true the incoming dates go
                                // through ToLocalTime, which uses the server's time zone, treats a
                                // DateTime of Kind Unspecified as UTC and leaves a Local one
                                // unchanged. Example: midnight UTC on a server at UTC+2 is stored
                                // as 02:00. Items without that field, or with it unset, keep the
                                // dates as passed.
                                if (item.Fields.ContainsField("fAllDayEvent") && item["fAllDayEvent"] != null && (bool)item["fAllDayEvent"] == true)
                                {
                                    startDate = startDate.ToLocalTime();
                                    endDate = endDate.ToLocalTime();
                                }
                                // The start field is written unconditionally, so
                                // ListStartDateField must name a field of the list; the end field
                                // is written only when ListEndDateField is configured and
                                // non-empty, which lets single-date lists use just one field.
                                item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                                if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
                                {
                                    item[setting.DataSourceParams["ListEndDateField"]] = endDate;
                                }
                                // A failing Update is logged with its inner exception and not
                                // rethrown, so the caller returns normally whether or not the
                                // change was saved.
                                try
                                {
                                    item.Update();
                                }
                                catch (Exception ex)
                                {
                                    // The flags are reset here and again after the block; setting
                                    // them to false twice has no further effect.
                                    web.AllowUnsafeUpdates = false;
                                    siteCollection.AllowUnsafeUpdates = false;
                                    Logger.LogError(ex.ToString() + (ex.InnerException != null ? " Inner Ex:" + ex.InnerException.ToString() : ""));
                                }
                            }
                            web.AllowUnsafeUpdates = false;
                        }
                        siteCollection.AllowUnsafeUpdates = false;
                    }
                }
            }
            else
            {
                // Same lookup and field updates as above, for a list under the current request's
                // site.
                using (var web = SPContext.Current.Site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                {
                    web.AllowUnsafeUpdates = true;
                    var itemUid = -1;
                    var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                    SPListItem item = null;
                    if (int.TryParse(uid, out itemUid))
                    {
                        item = list.GetItemById(itemUid);
                    }
                    else
                    {
                        // search by BdcIdentity
                        var query = new SPQuery();
                        query.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(uid) + "</Value></Eq></Where>";
                        SPListItemCollection items = list.GetItems(query);
                        if (items != null && items.Count > 0)
                        {
                            item = items[0];
                        }
                    }
                    if (item != null)
                    {
                        var displayField = item.Fields.GetFieldByInternalName(setting.DataSourceParams["ListDisplayField"]);
                        if (displayField != null && !displayField.ReadOnlyField)
                        {
                            if (displayField.Type == SPFieldType.Text || displayField.Type == SPFieldType.Note)
                            {
                                item[setting.DataSourceParams["ListDisplayField"]] = title;
                            }
                        }
                        if (item.Fields.ContainsField("fAllDayEvent") && item["fAllDayEvent"] != null && (bool)item["fAllDayEvent"] == true)
                        {
                            startDate = startDate.ToLocalTime();
                            endDate = endDate.ToLocalTime();
                        }
                        item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                        if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
                        {
                            item[setting.DataSourceParams["ListEndDateField"]] = endDate;
                        }
                        // In this branch a failing Update is neither logged nor rethrown; only the
                        // web flag is reset before the method returns.
                        try
                        {
                            item.Update();
                        }
                        catch
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Adds a new item with title, start and optional end, then applies default values from
        /// clientConfig's NewFormFields for the data source whose ID equals setting.ID, and saves
        /// once at the end. Each default is converted by its numeric FieldType, and a default that
        /// fails to convert is logged and skipped, so one bad value does not stop the item from
        /// being created.
        /// </summary>
        internal static void CreateListItem(DataSourceSetting setting, string title, DateTime startDate, DateTime endDate, string responseFormat, bool forceZero, ClientDataSourceConfig clientConfig)
        {
            // One serializer serves the whole call; it is used only to read the JSON array
            // defaults of FieldType 11.
            var serializer = new JavaScriptSerializer();
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !string.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                var siteCollectionId = Guid.Empty;
                using (var siteCollection = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    siteCollectionId = siteCollection.ID;
                }

                if (siteCollectionId != Guid.Empty)
                {
                    using (var siteCollection = new SPSite(siteCollectionId, SPContext.Current.Site.Zone))
                    {
                        using (var web = siteCollection.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                        {
                            web.AllowUnsafeUpdates = true;
                            var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                            // Items.Add returns an unsaved item; nothing reaches the list until
                            // Update further down. Unlike UpdateListItem, the title is written
                            // without checking the display field's type and the dates are stored
                            // as passed, without the all-day ToLocalTime step.
                            SPListItem item = list.Items.Add();
                            item[setting.DataSourceParams["ListDisplayField"]] = title;
                            item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                            if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
                            {
                                item[setting.DataSourceParams["ListEndDateField"]] = endDate;
                            }

                            // Defaults are applied only when the client config carries a data
                            // source with the same ID; without one the item is saved with title
                            // and dates only.
                            if (clientConfig != null && clientConfig.DataSources != null)
                            {
                                var dataSource = clientConfig.DataSources.Where(x => x.ID == setting.ID).FirstOrDefault();
                                if (dataSource != null && dataSource.NewFormFields != null && dataSource.NewFormFields != null)
                                {
                                    foreach (NewFormFieldSettings c in dataSource.NewFormFields)
                                    {
                                        // The try is per field: a parse or assignment error in one
                                        // default is logged with the field's internal name and
                                        // type, and the loop moves on to the next field.
                                        try
                                        {
                                            // Fields whose DefaultValue is null or empty are not
                                            // touched at all.
                                            if (!String.IsNullOrEmpty(c.DefaultValue))
                                            {
                                                // The switch keys on the numeric FieldType. The
                                                // types grouped in the first case are passed over,
                                                // and any number not listed also falls through
                                                // without writing. Unlike the branch for the current
                                                // site, this one also converts type 29 as a Boolean.
                                                switch (c.FieldType)
                                                {
                                                    case 5:
                                                    case 10:
                                                    case 12:
                                                    case 13:
                                                    case 14:
                                                    case 16:
                                                    case 17:
                                                    case 18:
                                                    case 19: break;
                                                    // Types 2 and 3 store the default string exactly as
                                                    // given.
                                                    case 2:
                                                    case 3:
                                                        item[c.FieldTitle] = c.DefaultValue;
                                                        break;
                                                    // Type 4 defaults must match "yyyy.MM.dd.HH.mm.ss"
                                                    // under the invariant culture, that is year, month,
                                                    // day, hour, minute and second separated by dots;
                                                    // ParseExact throws FormatException for any other
                                                    // shape and the per-field catch logs it. With
                                                    // DisplayOnly set, only the date part is stored and
                                                    // the time becomes midnight.
                                                    case 4:
                                                        if (!c.DisplayOnly)
                                                        {
                                                            item[c.FieldTitle] = DateTime.ParseExact(c.DefaultValue, "yyyy.MM.dd.HH.mm.ss", CultureInfo.InvariantCulture);
                                                        }
                                                        else
                                                        {
                                                            item[c.FieldTitle] = DateTime.ParseExact(c.DefaultValue, "yyyy.MM.dd.HH.mm.ss", CultureInfo.InvariantCulture).Date;
                                                        }
                                                        break;
                                                    // bool.Parse accepts "true" or "false" in any letter
                                                    // case, with surrounding white space; any other text
                                                    // such as "1" or "yes" throws and the field is
                                                    // skipped.
                                                    case 8:
                                                        item[c.FieldTitle] = bool.Parse(c.DefaultValue);
                                                        break;
                                                    case 29:
                                                        item[c.FieldTitle] = bool.Parse(c.DefaultValue);
                                                        break;
                                                    // With ShowAsPercentage the default is taken as a
                                                    // percent and divided by 100, so "25" is stored as
                                                    // 0.25; without it the parsed number is stored as
                                                    // is. double.Parse follows the current culture, so
                                                    // the decimal separator expected is the server
                                                    // thread's.
                                                    case 9:
                                                        if (!c.ShowAsPercentage)
                                                        {
                                                            item[c.FieldTitle] = double.Parse(c.DefaultValue);
                                                        }
                                                        else
                                                        {
                                                            item[c.FieldTitle] = double.Parse(c.DefaultValue) / 100;
                                                        }
                                                        break;
                                                    case 11:
                                                        // Type 11 defaults are a JSON array of strings:
                                                        // element 0 becomes the URL and element 1 its
                                                        // description. An array with fewer than two elements
                                                        // leaves the field unset.
                                                        string[] val = serializer.Deserialize<string[]>(c.DefaultValue);

                                                        var link = new SPFieldUrlValue();
                                                        if (val != null && val.Length > 1)
                                                        {
                                                            link.Url = val[0];
                                                            link.Description = val[1];
                                                            item[c.FieldTitle] = link;
                                                        }
                                                        break;
                                                    case 6:
                                                    case 15:
                                                        // Types 6 and 15 hold choices separated by "^~^",
                                                        // with empty entries dropped. Example: "A^~^B"
                                                        // becomes a multi-choice value holding A and B,
                                                        // while "A" alone is stored as a plain string. A
                                                        // default made only of separators yields no entries
                                                        // and an empty multi-choice value is written.
                                                        var values = c.DefaultValue.Split(new string[] { "^~^" }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (values.Length == 1)
                                                        {
                                                            item[c.FieldTitle] = values[0];
                                                        }
                                                        else
                                                        {
                                                            SPFieldMultiChoiceValue multiValue = new SPFieldMultiChoiceValue();
                                                            for (int i = 0; i < values.Length; i++)
                                                            {
                                                                multiValue.Add(values[i]);
                                                            }
                                                            item[c.FieldTitle] = multiValue;
                                                        }
                                                        break;
                                                    case 7:
                                                        // Type 7 holds lookup item IDs separated by ';'. One
                                                        // ID becomes a single SPFieldLookupValue and several
                                                        // become a collection, so "3;7" stores lookups to
                                                        // items 3 and 7. Only LookupId is set, and a
                                                        // non-integer entry makes Int32.Parse throw, which
                                                        // skips the whole field.
                                                        var currentVals = c.DefaultValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (currentVals.Length == 1)
                                                        {
                                                            SPFieldLookupValue currentValue = new SPFieldLookupValue();
                                                            currentValue.LookupId = Int32.Parse(currentVals[0]);
                                                            item[c.FieldTitle] = currentValue;
                                                        }
                                                        else
                                                        {
                                                            var lvalues = new SPFieldLookupValueCollection();
                                                            for (int i = 0; i < currentVals.Length; i++)
                                                            {
                                                                lvalues.Add(new SPFieldLookupValue()
                                                                {
                                                                    LookupId = Int32.Parse(currentVals[i])
                                                                });
                                                            }
                                                            item[c.FieldTitle] = lvalues;
                                                        }
                                                        break;
                                                    case 20:// user
                                                        // User defaults use the same ';'-separated ID form,
                                                        // read as user lookup IDs: "12" gives one
                                                        // SPFieldUserValue, "12;15" a collection of two.
                                                        var uvals = c.DefaultValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (uvals.Length == 1)
                                                        {
                                                            SPFieldUserValue userValue = new SPFieldUserValue();
                                                            userValue.LookupId = Int32.Parse(uvals[0]);
                                                            item[c.FieldTitle] = userValue;
                                                        }
                                                        else
                                                        {
                                                            var lvalues = new SPFieldUserValueCollection();
                                                            for (int i = 0; i < uvals.Length; i++)
                                                            {
                                                                lvalues.Add(new SPFieldUserValue()
                                                                {
                                                                    LookupId = Int32.Parse(uvals[i])
                                                                });
                                                            }
                                                            item[c.FieldTitle] = lvalues;
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.LogError(String.Format("VACC saving new item form, fin: '{0}', tp: '{1}', ex: '{2}'.", c.FieldInternalName, c.FieldType, ex.ToString()));
                                        }
                                    }
                                }
                            }

                            try
                            {
                                // Update commits the new item together with every default that
                                // converted; a failure is logged with its inner exception and not
                                // rethrown, so the caller is not told the item was not created.
                                item.Update();
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError("VACC create new item splist: " + ex.ToString() + (ex.InnerException != null ? "; InnerEx: " + ex.InnerException.ToString() : ""));
                                web.AllowUnsafeUpdates = false;
                            }
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
            else
            {
                // Same creation and defaults for a list under the current request's site.
                using (var web = SPContext.Current.Site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                {
                    web.AllowUnsafeUpdates = true;
                    var list = web.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                    SPListItem item = list.Items.Add();
                    item[setting.DataSourceParams["ListDisplayField"]] = title;
                    item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                    if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
                    {
                        item[setting.DataSourceParams["ListEndDateField"]] = endDate;
                    }

                    if (clientConfig != null && clientConfig.DataSources != null)
                    {
                        var dataSource = clientConfig.DataSources.Where(x => x.ID == setting.ID).FirstOrDefault();
                        if (dataSource != null && dataSource.NewFormFields != null && dataSource.NewFormFields != null)
                        {
                            foreach (NewFormFieldSettings c in dataSource.NewFormFields)
                            {
                                try
                                {
                                    if (!String.IsNullOrEmpty(c.DefaultValue))
                                    {
                                        // Same conversions as the other branch, with the cases in
                                        // a different order. Types 10, 12 to 14 and 16 to 19 use
                                        // continue, which moves straight to the next NewFormFields
                                        // entry; types 5 and 29 match no case here and are skipped
                                        // as well.
                                        switch (c.FieldType)
                                        {
                                            case 2:
                                            case 3:
                                                item[c.FieldTitle] = c.DefaultValue;
                                                break;
                                            case 4:
                                                if (!c.DisplayOnly)
                                                {
                                                    item[c.FieldTitle] = DateTime.ParseExact(c.DefaultValue, "yyyy.MM.dd.HH.mm.ss", CultureInfo.InvariantCulture);
                                                }
                                                else
                                                {
                                                    item[c.FieldTitle] = DateTime.ParseExact(c.DefaultValue, "yyyy.MM.dd.HH.mm.ss", CultureInfo.InvariantCulture).Date;
                                                }
                                                break;
                                            case 8:
                                                item[c.FieldTitle] = bool.Parse(c.DefaultValue);
                                                break;
                                            case 9:
                                                if (!c.ShowAsPercentage)
                                                {
                                                    item[c.FieldTitle] = double.Parse(c.DefaultValue);
                                                }
                                                else
                                                {
                                                    item[c.FieldTitle] = double.Parse(c.DefaultValue) / 100;
                                                }
                                                break;
                                            case 11:
                                                string[] val = serializer.Deserialize<string[]>(c.DefaultValue);

                                                var link = new SPFieldUrlValue();
                                                if (val != null && val.Length > 1)
                                                {
                                                    link.Url = val[0];
                                                    link.Description = val[1];
                                                    item[c.FieldTitle] = link;
                                                }
                                                break;
                                            case 6:
                                            case 15:
                                                var values = c.DefaultValue.Split(new string[] { "^~^" }, StringSplitOptions.RemoveEmptyEntries);
                                                if (values.Length == 1)
                                                {
                                                    item[c.FieldTitle] = values[0];
                                                }
                                                else
                                                {
                                                    SPFieldMultiChoiceValue multiValue = new SPFieldMultiChoiceValue();
                                                    for (int i = 0; i < values.Length; i++)
                                                    {
                                                        multiValue.Add(values[i]);
                                                    }
                                                    item[c.FieldTitle] = multiValue;
                                                }
                                                break;
                                            case 7:
                                                var currentVals = c.DefaultValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentVals.Length == 1)
                                                {
                                                    SPFieldLookupValue currentValue = new SPFieldLookupValue();
                                                    currentValue.LookupId = Int32.Parse(currentVals[0]);
                                                    item[c.FieldTitle] = currentValue;
                                                }
                                                else
                                                {
                                                    var lvalues = new SPFieldLookupValueCollection();
                                                    for (int i = 0; i < currentVals.Length; i++)
                                                    {
                                                        lvalues.Add(new SPFieldLookupValue()
                                                        {
                                                            LookupId = Int32.Parse(currentVals[i])
                                                        });
                                                    }
                                                    item[c.FieldTitle] = lvalues;
                                                }
                                                break;
                                            case 20:// user

                                                var uvals = c.DefaultValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                                if (uvals.Length == 1)
                                                {
                                                    SPFieldUserValue userValue = new SPFieldUserValue();
                                                    userValue.LookupId = Int32.Parse(uvals[0]);
                                                    item[c.FieldTitle] = userValue;
                                                }
                                                else
                                                {
                                                    var lvalues = new SPFieldUserValueCollection();
                                                    for (int i = 0; i < uvals.Length; i++)
                                                    {
                                                        lvalues.Add(new SPFieldUserValue()
                                                        {
                                                            LookupId = Int32.Parse(uvals[i])
                                                        });
                                                    }
                                                    item[c.FieldTitle] = lvalues;
                                                }
                                                break;
                                            case 10:
                                            case 12:
                                            case 13:
                                            case 14:
                                            case 16:
                                            case 17:
                                            case 18:
                                            // Inside the foreach, continue leaves the switch and
                                            // starts the next field; as nothing follows the switch
                                            // in the loop body, the effect is the same as break.
                                            case 19: continue;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError(string.Format("VACC saving new item form, fin: '{0}', tp: '{1}', ex: '{2}'.", c.FieldInternalName, c.FieldType, ex.ToString()));
                                }
                            }
                        }
                    }

                    try
                    {
                        // As in the other branch, a failed save is logged and swallowed.
                        item.Update();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("VACC create new item splist: " + ex.ToString() + (ex.InnerException != null ? "; InnerEx: " + ex.InnerException.ToString() : ""));
                        web.AllowUnsafeUpdates = false;
                    }
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Builds the events shown between start and end from list. Non-recurring items come from
        /// one date-overlap query, optionally ordered and narrowed by a saved view or stored CAML;
        /// recurring occurrences come from expanded-recurrence queries repeated across the range in
        /// week or month windows. Each candidate then passes the person-column and audience filters
        /// before GetEvent converts it, with conversion errors logged per item. The result is
        /// sorted by title unless the filter supplied an OrderBy.
        /// </summary>
        internal static CalendarEvent[] GetCalendarEvents(
            DataSourceSetting setting,
            SPList list,
            DateTime start,
            DateTime end,
            bool readOnly,
            HttpServerUtility server,
            string fieldToSort)
        {
            List<CalendarEvent> events = new List<CalendarEvent>();
            // A null list is rejected up front with a NullReferenceException that carries a short
            // label.
            if (list == null)
            {
                throw new NullReferenceException("SPListEx_datasource.List;");
            }

            // k2Enabled is true only for a non-trial standard license; it turns audience targeting
            // off below and is passed on to GetEvent.
            bool k2Enabled = !LicensingHelper.IsTrialLicense() && LicensingHelper.IsStandardLicense();
            // currentUser is null for an anonymous request; the person-column filter treats that
            // case separately.
            var currentUser = SPContext.Current.Web.CurrentUser;

            // Audience filtering needs k2Enabled to be false, the AudienceTargeting parameter to
            // parse as true and the list to pass IsAudienceTargetingEnabled. The &&
            // short-circuits, so with k2Enabled true the parameter is not read; otherwise
            // bool.Parse throws on a value that is not a Boolean string.
            bool withAudienceTargeting = !k2Enabled && bool.Parse(setting.DataSourceParams["AudienceTargeting"]) && IsAudienceTargetingEnabled(list);

            Assembly assemblyOfficeServer = null;
            object audienceLoader = null;
            MethodInfo aItemMethodInfo = null;
            // The Office Server audience types are reached through reflection, so this code
            // compiles without referencing that assembly. Any failure in this block is swallowed
            // and leaves audienceLoader or aItemMethodInfo null, and the per-item check further
            // down then lets every item through.
            if (withAudienceTargeting)
            {
                try
                {
                    var keyAssembly = "ServerAssembly";

                    // The loaded assembly is kept in DataMemoryCache under "ServerAssembly", so
                    // LoadFile runs only when the cache holds no entry.
                    var objAssembly = DataMemoryCache.Current.Get(keyAssembly);
                    if (objAssembly != null)
                    {
                        assemblyOfficeServer = (Assembly)objAssembly;
                    }
                    else
                    {
                        // The assembly is loaded from the _vti_bin folder of the current
                        // application, resolved through server.MapPath.
                        assemblyOfficeServer = Assembly.LoadFile(server.MapPath("~/_vti_bin/Microsoft.Office.Server.dll"));
                        DataMemoryCache.Current.Set(keyAssembly, assemblyOfficeServer);
                    }

                    Type tAudienceManager = assemblyOfficeServer.GetType("Microsoft.Office.Server.Audience.AudienceManager");
                    Type tAudienceLoader = assemblyOfficeServer.GetType("Microsoft.Office.Server.WebControls.AudienceLoader");
                    // GetAudienceLoader is a static parameterless method, so it is invoked with a
                    // null target and no arguments.
                    audienceLoader = tAudienceLoader.GetMethod("GetAudienceLoader", new Type[] { }).Invoke(null, new object[] { });
                    // The exact overload taking an AudienceLoader, a string and a bool is looked
                    // up; the resulting MethodInfo is invoked once per item in the filtering loop.
                    aItemMethodInfo = tAudienceManager.GetMethod("IsCurrentUserInAudienceOf", new Type[] { tAudienceLoader, typeof(string), typeof(bool) });
                }
                catch (Exception)
                {
                }
            }

            // whereQuery will hold the inner CAML of a filter's Where clause without the Where
            // tags, orderByQuery a whole OrderBy element, and recordsQuery the complete filter
            // query used to prefetch matching items.
            var whereQuery = string.Empty;
            var orderByQuery = string.Empty;
            var recordsQuery = string.Empty;

            // FilterType "1" takes the filter from a saved list view and "2" from stored CAML; a
            // missing key or any other value means no filter.
            var showMode = setting.DataSourceParams.ContainsKey("FilterType") ? setting.DataSourceParams["FilterType"] : "0";
            // Set when the filter's Where content begins with an And element; it selects the
            // nested-And layout of the recurrence queries later on.
            bool nonDateFieldsAddtionCAML = false;
            if (showMode == "1")
            {
                // A missing, empty or "0" SPListViewId means no view is applied even though
                // FilterType is "1".
                var viewId = setting.DataSourceParams.ContainsKey("SPListViewId") ? setting.DataSourceParams["SPListViewId"] : "0";
                if (!string.IsNullOrEmpty(viewId) && viewId != "0")
                {
                    // Any error while reading the view, for instance an ID that is not a GUID, is
                    // swallowed, and the events are fetched with whatever filter parts were set
                    // before the failure, or with none.
                    try
                    {
                        SPView selectedView = list.Views[new Guid(viewId)];
                        if (selectedView != null && !string.IsNullOrEmpty(selectedView.Query))
                        {
                            // The view's full query becomes recordsQuery, so the prefetch below
                            // uses the view's own conditions and order.
                            recordsQuery = selectedView.Query;

                            //get the ORDER BY clause
                            if (selectedView.Query.ToLower().Contains("<orderby>") && selectedView.Query.ToLower().Contains("</orderby>"))
                            {
                                // Tags are found in a lowercased copy while the text is cut from
                                // the original. Example: a query ending in "<OrderBy><FieldRef
                                // Name='A'/></OrderBy>" yields exactly that element, which is
                                // later placed in front of the date-range Where.
                                orderByQuery = selectedView.Query.Substring(selectedView.Query.ToLower().IndexOf("<orderby>"));
                                orderByQuery = orderByQuery.Substring(0, orderByQuery.ToLower().IndexOf("</orderby>") + "</orderby>".Length);
                            }

                            //get the WHERE clause
                            if (selectedView.Query.ToLower().Contains("<where>") && selectedView.Query.ToLower().Contains("</where>"))
                            {
                                // whereQuery keeps only what lies between the first <Where> and
                                // the next </Where>; for example "<Where><Eq>…</Eq></Where>" gives
                                // "<Eq>…</Eq>".
                                whereQuery = selectedView.Query.Substring(selectedView.Query.ToLower().IndexOf("<where>") + "<where>".Length);
                                whereQuery = whereQuery.Substring(0, whereQuery.ToLower().IndexOf("</where>"));
                            }

                            // Here the And test is case-sensitive and the text is not trimmed,
                            // unlike the FilterType "2" path below.
                            if (whereQuery.StartsWith("<And>"))
                            {
                                nonDateFieldsAddtionCAML = true;
                            }

                            // A Where that starts with DateRangesOverlap has that element removed,
                            // from its first opening tag through its last closing tag, because the
                            // date windows are supplied by the queries below. A Where made only of
                            // that element ends up empty, and anything after it is kept as the
                            // extra condition.
                            if (whereQuery.StartsWith("<DateRangesOverlap>"))
                            {
                                whereQuery = whereQuery.Remove(whereQuery.ToLower().IndexOf("<daterangesoverlap>"), whereQuery.ToLower().LastIndexOf("</daterangesoverlap>") + "</daterangesoverlap>".Length - whereQuery.ToLower().IndexOf("<daterangesoverlap>"));
                            }
                        }
                    }
                    catch
                    {
                    }

                }
            }
            else if (showMode == "2")
            {
                // FilterCAML may be a bare condition or a full query. A condition without a Where
                // tag is wrapped, so "<Eq>…</Eq>" becomes "<Where><Eq>…</Eq></Where>" for
                // recordsQuery.
                var camlQuery = setting.DataSourceParams.ContainsKey("FilterCAML") ? setting.DataSourceParams["FilterCAML"] : string.Empty;
                if (!string.IsNullOrEmpty(camlQuery))
                {
                    if (!camlQuery.ToLower().Contains("<where>"))
                    {
                        recordsQuery = "<Where>" + camlQuery + "</Where>";
                    }
                    else
                    {
                        recordsQuery = camlQuery;
                    }

                    // whereQuery is only extracted when the stored CAML carried its own Where
                    // tags; a bare condition therefore sets recordsQuery but leaves whereQuery
                    // empty, and the recurrence queries are then not narrowed by it.
                    if (camlQuery.ToLower().Contains("<where>") && camlQuery.ToLower().Contains("</where>"))
                    {
                        whereQuery = camlQuery.Substring(camlQuery.ToLower().IndexOf("<where>") + "<where>".Length);
                        whereQuery = whereQuery.Substring(0, whereQuery.ToLower().IndexOf("</where>"));
                        // On this path the extracted text is trimmed and the And test ignores
                        // letter case.
                        whereQuery = whereQuery.Trim();

                        if (whereQuery.ToLower().StartsWith("<and>"))
                        {
                            nonDateFieldsAddtionCAML = true;
                        }
                    }
                }
            }

            // When a filter exists its full query runs once to collect the matching items; the
            // date-range results below are then kept only if they also appear in this set.
            SPListItemCollection conditionalMultidays = null;
            if (!string.IsNullOrEmpty(recordsQuery))
            {
                SPQuery nonDatesQuery = new SPQuery();
                nonDatesQuery.Query = recordsQuery;
                // Recursive scope makes the query include items stored in folders of the list.
                nonDatesQuery.ViewAttributes = "Scope=\"Recursive\"";
                if (list.BaseTemplate == SPListTemplateType.Events)
                {
                    // For event lists the recurrences of this prefetch are expanded around the
                    // middle of the range, using whole days with integer division: a 31-day range
                    // sets CalendarDate to start plus 15 days.
                    nonDatesQuery.CalendarDate = start.AddDays((end - start).Days / 2);
                    nonDatesQuery.ExpandRecurrence = true;
                }
                // Only ID, the two date fields and, for event lists, the recurrence fields are
                // requested, since the set is used just for ID matching and the date test in the
                // main loop.
                nonDatesQuery.ViewFields = string.Format("<FieldRef Name='ID' /><FieldRef Name=\"{0}\" /><FieldRef Name=\"{1}\" />", setting.DataSourceParams["ListStartDateField"], setting.DataSourceParams["ListEndDateField"]);
                if (list.BaseTemplate == SPListTemplateType.Events)
                {
                    nonDatesQuery.ViewFields += "<FieldRef Name='fRecurrence' /><FieldRef Name='RecurrenceID' />";
                }
                nonDatesQuery.RowLimit = 0;
                nonDatesQuery.ViewFieldsOnly = true;
                conditionalMultidays = list.GetItems(nonDatesQuery);
            }

            SPQuery query = new SPQuery();
            // Placeholders: {0} and {1} are the range bounds, {2} the start field, {3} the end
            // field and {4} an optional OrderBy placed before Where. An item matches if it starts
            // before the range and ends at or after its start, lies wholly inside it, or starts by
            // the range end and ends after it. With a 10:00 to 12:00 range, 09:00–10:30,
            // 10:30–11:00 and 11:30–13:00 each match one branch, while 13:00–14:00 matches none.
            string queryTemplate = @"{4}<Where>
					<Or>
						<Or>
							<And>
								<Lt>
									<FieldRef Name='{2}' />
									<Value Type='DateTime'>{0}</Value>
								</Lt>
								<Geq>
									<FieldRef Name='{3}' />
									<Value Type='DateTime'>{0}</Value>
								</Geq>
							</And>
								<And>
									<Leq>
										<FieldRef Name='{3}' />
										<Value Type='DateTime'>{1}</Value>
									</Leq>
									<Geq>
										<FieldRef Name='{2}' />
										<Value Type='DateTime'>{0}</Value>
									</Geq>
								</And>
						</Or>
						<And>
							<Leq>
								<FieldRef Name='{2}' />
								<Value Type='DateTime'>{1}</Value>
							</Leq>
							<Gt>
								<FieldRef Name='{3}' />
								<Value Type='DateTime'>{1}</Value>
							</Gt>
						</And>
					</Or>
					</Where>";

            // Bounds are sent as UTC in the sortable "s" format, for example
            // "yyyy-MM-ddTHH:mm:ss". With no end field the start field stands in for it, as the
            // event's end equals its start then, so an item is found when it starts in the range.
            string queryStr = string.Format(queryTemplate,
            (start.ToUniversalTime()).ToString("s"),
            (end.ToUniversalTime()).ToString("s"),
            setting.DataSourceParams["ListStartDateField"],
            setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]) ? setting.DataSourceParams["ListEndDateField"] : setting.DataSourceParams["ListStartDateField"],
            orderByQuery);

            query.Query = queryStr;

            // Recursive scope again includes items held in folders.
            query.ViewAttributes = "Scope=\"Recursive\"";
            // With ExpandRecurrence off, recurring series come back as master items; the loop
            // below drops them and their occurrences are gathered by the recurrence windows
            // instead.
            query.ExpandRecurrence = false;
            // uint.MaxValue as RowLimit asks for every matching row in one call.
            query.RowLimit = uint.MaxValue;
            List<SPListItem> sps = new List<SPListItem>();
            // Keys are the RecurrenceID of each occurrence already added, so an occurrence
            // returned by more than one week or month window is only added once.
            Hashtable addedMultidayRecurrenceIds = new Hashtable();

            bool isMonthCountMoreThanADay = false;

            List<SPListItem> conditionalMultidaysList = null;
            if (conditionalMultidays != null)
            {
                try
                {
                    // Materialising the collection once allows matching by ID. If this fails the
                    // error is logged and the list stays null, and then every date-range item is
                    // kept as though no filter had been set.
                    conditionalMultidaysList = conditionalMultidays.Cast<SPListItem>().ToList();
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar conditional items exception: " + ex.ToString());
                }
            }

            // The main date-overlap query; each item returned is classified in the loop below and
            // either added to sps or dropped.
            var itemQuery = list.GetItems(query);
            foreach (SPListItem item in itemQuery)
            {
                try
                {
                    // Recurring masters are skipped here; their occurrences are added by the
                    // recurrence loop further down.
                    if (item.Fields.ContainsField("fRecurrence") && item["fRecurrence"] != null && (bool)item["fRecurrence"])
                    {
                        continue;
                    }
                    else
                    {
                        if (conditionalMultidaysList != null)
                        {
                            // With a filter, an item survives only when the filter's result set
                            // holds an item with the same ID; an item missing from it is dropped
                            // without a log entry.
                            var condItem = conditionalMultidaysList.Where(x => x.ID == item.ID).FirstOrDefault();
                            if (condItem != null)
                            {
                                try
                                {
                                    // The filter's copy is checked for recurrence as well; an
                                    // error in that check is logged and the item goes on to the
                                    // date test.
                                    if (condItem.Fields.ContainsField("fRecurrence") && item["fRecurrence"] != null && (bool)condItem["fRecurrence"])
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError(string.Format("SPListEx: fRecurrence field exception. itemTitle='{0}'; itemId={1}; {2}",
                                            string.IsNullOrEmpty(item.Title) ? "null" : item.Title,
                                            item.ID.ToString(), ex.ToString()));
                                }
                                //show event if it is started at previous month and ended at that month
                                DateTime sd = DateTime.MinValue;
                                DateTime ed = DateTime.MinValue;
                                // When both date fields exist on the filtered copy, its dates are
                                // tested against the range once more, using the values that the
                                // filter query returned.
                                if (condItem.Fields.ContainsField(setting.DataSourceParams["ListStartDateField"]) && condItem.Fields.ContainsField(setting.DataSourceParams["ListEndDateField"]))
                                {
                                    if (condItem[setting.DataSourceParams["ListStartDateField"]].GetType() == typeof(string))
                                        //if it's a string, we have to parse it as such to prevent arithmetic overflow issues.
                                        sd = DateTime.Parse(condItem[setting.DataSourceParams["ListStartDateField"]].ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                                    else
                                        sd = (DateTime)condItem[setting.DataSourceParams["ListStartDateField"]];
                                    if (condItem[setting.DataSourceParams["ListEndDateField"]].GetType() == typeof(string))
                                        //if it's a string, we have to parse it as such to prevent arithmetic overflow issues.
                                        ed = DateTime.Parse(condItem[setting.DataSourceParams["ListEndDateField"]].ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                                    else
                                        ed = (DateTime)condItem[setting.DataSourceParams["ListEndDateField"]];
                                    // An item is dropped only if it neither lies within the range,
                                    // nor starts before it and ends on or after start, nor ends
                                    // after end while starting by end. With a 10:00 to 12:00
                                    // range, 09:00–10:30 passes the second test, while 13:00–14:00
                                    // fails all three and is dropped.
                                    if (!(sd >= start && ed <= end) && !(sd < start && ed >= start) && !(ed > end && sd <= end))
                                    {
                                        continue;
                                    }
                                }

                                sps.Add(item);
                            }
                        }
                        else
                        {
                            // Without a filter set, every non-recurring item from the date query
                            // is kept.
                            sps.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one item is logged with its title and ID and the loop goes on
                    // with the next item.
                    Logger.LogError(string.Format("SPListEx:itemTitle='{0}'; itemId={1}; {2}",
                        string.IsNullOrEmpty(item.Title) ? "null" : item.Title,
                        item.ID.ToString(), ex.ToString()));
                }
            }

            // Ranges longer than 90 days make the recurrence windows a month wide with <Month/>,
            // shorter ones a week wide with <Week/>; a 42-day range steps weekly, a 120-day range
            // monthly.
            TimeSpan interval = end - start;
            isMonthCountMoreThanADay = interval.TotalDays > 90;

            DateTime startTime = start;

            // For a range spanning more than one calendar day a Sunday start is moved to the
            // following Monday before the windows begin; a single-day range keeps its start as
            // given.
            if (start.Date < end.Date)
            {
                while (startTime.DayOfWeek == DayOfWeek.Sunday)
                {
                    startTime = startTime.AddDays(1);
                }
            }


            //recurring events:
            if (list.BaseTemplate == SPListTemplateType.Events)
            {
                // Any failure stops the recurrence scan for the remaining windows; the error is
                // logged and the items already gathered are still returned.
                try
                {
                    // Each pass queries one window anchored at startTime with ExpandRecurrence, so
                    // SharePoint returns the occurrences overlapping the week or month that
                    // contains CalendarDate. The date and recurrence field names come from the
                    // built-in field IDs, so they do not depend on display names.
                    while (startTime <= end)
                    {
                        query = new SPQuery();
                        query.CalendarDate = startTime;
                        query.ExpandRecurrence = true;
                        if (nonDateFieldsAddtionCAML)
                        {
                            // When the filter's Where starts with And, the filter goes first:
                            // And(filter, And(DateRangesOverlap, fRecurrence = 1)). The filter is
                            // inserted as it stands, so it has to be a single complete CAML
                            // element.
                            query.Query = string.Format("<Where><And>{1}<And><DateRangesOverlap><FieldRef Name='" + list.Fields[SPBuiltInFieldId.StartDate].InternalName + "' /><FieldRef Name='" + list.Fields[SPBuiltInFieldId.EndDate].InternalName + "' /><FieldRef Name='" + list.Fields[SPBuiltInFieldId.RecurrenceID].InternalName + "' /><Value Type='DateTime'>{0}</Value></DateRangesOverlap><Eq><FieldRef Name='fRecurrence' /><Value Type='Recurrence'>1</Value></Eq></And></And></Where>", isMonthCountMoreThanADay ? "<Month/>" : "<Week/>", whereQuery);
                        }
                        else
                        {
                            // Otherwise the date and recurrence conditions come first and a
                            // non-empty filter is joined by a wrapping And; with no filter the
                            // query is just And(DateRangesOverlap, fRecurrence = 1).
                            query.Query = string.Format("<Where>{2}<And><DateRangesOverlap><FieldRef Name='" + list.Fields[SPBuiltInFieldId.StartDate].InternalName + "' /><FieldRef Name='" + list.Fields[SPBuiltInFieldId.EndDate].InternalName + "' /><FieldRef Name='" + list.Fields[SPBuiltInFieldId.RecurrenceID].InternalName + "' /><Value Type='DateTime'>{0}</Value></DateRangesOverlap><Eq><FieldRef Name='fRecurrence' /><Value Type='Recurrence'>1</Value></Eq></And>{1}{3}</Where>",
                                isMonthCountMoreThanADay ? "<Month/>" : "<Week/>",
                                whereQuery,
                                string.IsNullOrEmpty(whereQuery) ? "" : "<And>",
                                string.IsNullOrEmpty(whereQuery) ? "" : "</And>"
                                );
                        }

                        foreach (SPListItem spi in list.GetItems(query))
                        {
                            // Only occurrences whose RecurrenceID has not been seen in an earlier
                            // window are added.
                            if (!addedMultidayRecurrenceIds.ContainsKey(spi.RecurrenceID))
                            {
                                sps.Add(spi);
                                addedMultidayRecurrenceIds.Add(spi.RecurrenceID, null);
                            }
                        }

                        // Weekly stepping: with fewer than seven whole days left, startTime jumps
                        // to end, so exactly one more window runs there; otherwise it advances
                        // seven days. Example: a range of ten days gives windows at day 0, day 7
                        // and day 10, after which startTime passes end and the loop stops.
                        if (!isMonthCountMoreThanADay)
                        {
                            if ((end.Date - startTime.Date).TotalDays > 0)
                            {
                                if ((end.Date - startTime.Date).TotalDays < 7)
                                {
                                    startTime = end;
                                    continue;
                                }
                            }
                            startTime = startTime.AddDays(7);
                        }
                        else
                        {
                            // Monthly stepping adds calendar months until startTime passes end.
                            startTime = startTime.AddMonths(1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar error in processing recurring events: " + ex.ToString());
                }
            }

            // The attachment flags default to false when their key is missing; TryParse also
            // leaves them false for a value that is not a Boolean string.
            string showAttachmentsVal = setting.DataSourceParams.ContainsKey("ShowAttachments") ? setting.DataSourceParams["ShowAttachments"] : "false";
            string showAttachmentsPicturesVal = setting.DataSourceParams.ContainsKey("ShowAttachmentsOnlyPictures") ? setting.DataSourceParams["ShowAttachmentsOnlyPictures"] : "false";
            string showAttachmentsPreviewVal = setting.DataSourceParams.ContainsKey("ShowAttachmentsAllowPreview") ? setting.DataSourceParams["ShowAttachmentsAllowPreview"] : "false";

            bool showAttachments = false;
            bool.TryParse(showAttachmentsVal, out showAttachments);
            bool showAttachmentsOnlyPictures = false;
            bool.TryParse(showAttachmentsPicturesVal, out showAttachmentsOnlyPictures);
            bool showAttachmentsAllowPreview = false;
            bool.TryParse(showAttachmentsPreviewVal, out showAttachmentsAllowPreview);

            bool spReadOnly = false;

            // Without write access to the list every non-recurring event is built read-only;
            // recurring occurrences are read-only in any case.
            if (!Utilities.HasListWriteAccessByUrl(list.ParentWeb.Site.Url, list.ParentWeb.ID, list.ID))
            {
                spReadOnly = true;
            }


            foreach (SPListItem item in sps)
            {
                // SPListColumnUserFilter holds the GUID of a person column. When it is set and not
                // "0", an item is shown only if that column names the current user or, for
                // person-and-group columns, a group the user belongs to. Items whose column is
                // empty are kept, and a column that is not a person field filters nothing.
                if (setting.DataSourceParams.ContainsKey("SPListColumnUserFilter") && setting.DataSourceParams["SPListColumnUserFilter"] != "0" && setting.DataSourceParams["SPListColumnUserFilter"] != null)
                {
                    SPFieldUser pf = item.Fields[new Guid(setting.DataSourceParams["SPListColumnUserFilter"])] as SPFieldUser;
                    if (pf != null)
                    {
                        var val = string.Empty;
                        if (item[new Guid(setting.DataSourceParams["SPListColumnUserFilter"])] != null)
                        {
                            val = item[new Guid(setting.DataSourceParams["SPListColumnUserFilter"])].ToString();
                        }

                        // An anonymous viewer sees no item whose person column is filled.
                        if (!string.IsNullOrEmpty(val) && currentUser == null)
                        {
                            continue;
                        }
                        else if (!string.IsNullOrEmpty(val))
                        {
                            switch (pf.SelectionMode)
                            {
                                case SPFieldUserSelectionMode.PeopleOnly:
                                    if (pf.AllowMultipleValues)
                                    {
                                        // Multi-value person column: the item stays if any listed
                                        // user's login name equals the viewer's.
                                        var users = new SPFieldUserValueCollection(item.Web, val);
                                        if (currentUser != null)
                                        {
                                            var found = false;
                                            foreach (SPFieldUserValue uval in users)
                                            {
                                                if (uval != null && uval.User.LoginName == currentUser.LoginName)
                                                {
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (!found)
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Single-value person column: the item is dropped when the
                                        // stored user's login differs from the viewer's.
                                        var user = new SPFieldUserValue(item.Web, val);
                                        if (user != null && currentUser != null && user.User.LoginName != currentUser.LoginName)
                                        {
                                            continue;
                                        }
                                    }
                                    break;
                                case SPFieldUserSelectionMode.PeopleAndGroups:
                                    // Person-and-group columns also accept entries that resolve to
                                    // no user; those are treated as groups.
                                    if (pf.AllowMultipleValues)
                                    {
                                        var users = new SPFieldUserValueCollection(item.Web, val);
                                        if (currentUser != null)
                                        {
                                            var found = false;
                                            foreach (SPFieldUserValue uval in users)
                                            {
                                                // An entry without a User is looked up in SiteGroups
                                                // by its display text (LookupValue), and the
                                                // viewer's membership in that group keeps the item.
                                                if (uval != null && uval.User != null && uval.User.LoginName == currentUser.LoginName)
                                                {
                                                    found = true;
                                                    break;
                                                }
                                                else if (uval != null && uval.User == null && item.Web.IsCurrentUserMemberOfGroup(item.Web.SiteGroups[uval.LookupValue].ID))
                                                {
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (!found)
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        var user = new SPFieldUserValue(item.Web, val);
                                        // Single value: the item is dropped when it names another
                                        // user, or a group that the viewer does not belong to.
                                        if (user != null && currentUser != null && ((user.User != null && user.User.LoginName != currentUser.LoginName) || (user != null && user.User == null && !item.Web.IsCurrentUserMemberOfGroup(item.Web.SiteGroups[user.LookupValue].ID))))
                                        {
                                            continue;
                                        }
                                    }
                                    break;

                            }
                        }
                    }
                }

                //we need additional verification to exclude non matching items
                if (withAudienceTargeting)
                {
                    try
                    {
                        // An item with an empty Target Audiences value is shown to everyone;
                        // otherwise IsCurrentUserInAudienceOf decides. An error in the call is
                        // swallowed, so the item is kept.
                        string target = (string)item["Target Audiences"];
                        if (!string.IsNullOrEmpty(target) && aItemMethodInfo != null && audienceLoader != null)
                        {
                            if (!((bool)aItemMethodInfo.Invoke(null, new object[] { audienceLoader, target, false })))
                            {
                                continue;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    // Recurring occurrences are always built read-only and flagged as recurring;
                    // other items follow spReadOnly.
                    if (item.Fields.ContainsField("fRecurrence") && item["fRecurrence"] != null && (bool)item["fRecurrence"])
                    {
                        CalendarEvent ev = GetEvent(setting, item, true, showAttachments, showAttachmentsOnlyPictures, showAttachmentsAllowPreview, true, k2Enabled, fieldToSort);
                        events.Add(ev);
                    }
                    else
                    {
                        CalendarEvent ev = GetEvent(setting, item, spReadOnly, showAttachments, showAttachmentsOnlyPictures, showAttachmentsAllowPreview, false, k2Enabled, fieldToSort);
                        events.Add(ev);
                    }
                }
                catch (Exception ex)
                {
                    // A conversion failure is logged with list ID, item ID and title, and that
                    // event is left out of the result.
                    Logger.LogError(string.Format("SPListEx: list.Uid={0}; item.ID={1}; item.Title={2}; {3}",
                        list.ID.ToString(), item.ID.ToString(), string.IsNullOrEmpty(item.Title) ? "null" : item.Title, ex.ToString()));
                }
            }

            // When the filter provided an OrderBy the order of the non-recurring query is kept,
            // with recurring occurrences following in the order found. Otherwise all events are
            // sorted by CompareTitle; List.Sort is not stable, so events with equal titles may
            // come in any order.
            if (string.IsNullOrEmpty(orderByQuery))
            {
                events.Sort(CompareTitle);
            }

            return events.ToArray();
        }

        /// <summary>
        /// Opens the web and list like the other entry points and returns GetCalendarEvents for
        /// them. The readOnly argument is replaced by true on entry, so spReadOnly is always true
        /// on return.
        /// </summary>
        internal static CalendarEvent[] GetCalendarEventsForList(
			DataSourceSetting setting,
			Guid webId,
			Guid listId,
			DateTime start,
			DateTime end,
			bool readOnly,
			out bool spReadOnly,
			HttpServerUtility server,
			string fieldToSort)
        {
            readOnly = true;
            spReadOnly = readOnly;

            SPList list = null;
            // A missing setting or parameter dictionary is reported as NullReferenceException with
            // a label naming the absent part.
            if (setting == null)
            {
                throw new NullReferenceException("SPListEx_datasource");
            }
            if (setting.DataSourceParams == null)
            {
                throw new NullReferenceException("SPListEx_datasource.DataSourceParams");
            }

            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !string.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                var siteCollectionId = Guid.Empty;

                using (var siteCollection = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    siteCollectionId = siteCollection.ID;
                }

                if (siteCollectionId != Guid.Empty)
                {
                    using (var siteCollection = new SPSite(siteCollectionId, SPContext.Current.Site.Zone))
                    {
                        using (var web = siteCollection.OpenWeb(webId))
                        {
                            list = web.Lists[listId];
                            // Returning from inside the using blocks keeps the web open until
                            // GetCalendarEvents has read everything it needs from the list and its
                            // items.
                            return GetCalendarEvents(setting, list, start, end, readOnly, server, fieldToSort);
                        }
                    }
                }
                else
                {
                    using (var siteCollection = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                    {
                        using (var web = siteCollection.OpenWeb(webId))
                        {
                            list = web.Lists[listId];
                            return GetCalendarEvents(setting, list, start, end, readOnly, server, fieldToSort);
                        }
                    }
                }
            }
            else
            {
                // With no site collection configured, webId must name a web inside the current
                // request's site collection.
                using (var web = SPContext.Current.Site.OpenWeb(webId))
                {
                    list = web.Lists[listId];
                    return GetCalendarEvents(setting, list, start, end, readOnly, server, fieldToSort);
                }
            }
        }

        /// <summary>
        /// Orders a null event before any non-null one, so (null, e) gives -1 and (e, null) gives
        /// 1; two nulls are equal.
        /// </summary>
        private static int CompareTitle(CalendarEvent x, CalendarEvent y)
        {
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (y == null)
                {
                    return 1;
                }
                else
                {
                    // string.CompareTo compares titles with the current culture's rules.
                    return x.Title.CompareTo(y.Title);
                }
            }
        }
        /// <summary>
        /// Turns one list item into a CalendarEvent. It reads start, end, all-day flag, display
        /// title and ID, then fills a separate extension setting with the time label, move lock,
        /// percent label, colour, short-item flag and recurrence flag.
        /// </summary>
        private static CalendarEvent GetEvent(DataSourceSetting setting, SPListItem spi, bool readOnly, bool showAttachments, bool showAttachmentsOnlyPictures, bool showAttachmentsAllowPreview, bool recurringEvent, bool k2Enabled, string fieldToSort)
        {
            DateTime tempStart = DateTime.Now;
            //GET START DATE
            if (spi[setting.DataSourceParams["ListStartDateField"]].GetType() == typeof(string))
                //if it's a string, we have to parse it as such to prevent arithmetic overflow issues.
                tempStart = DateTime.Parse(spi[setting.DataSourceParams["ListStartDateField"]].ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[1]);
            else
                tempStart = (DateTime)spi[setting.DataSourceParams["ListStartDateField"]];
            // Start and end values are taken as read from the item; no time-zone conversion is
            // applied in this method.
            DateTime startTime = tempStart;

            //GET END DATE
            DateTime endTime = startTime;
            // Without a configured or filled end field the event ends at its start and has zero
            // length.
            bool allDayEvent = false;
            if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]) && spi[setting.DataSourceParams["ListEndDateField"]] != null)
            {
                if (spi[setting.DataSourceParams["ListEndDateField"]].GetType() == typeof(string))
                    //if it's a string, we have to parse it as such to prevent arithmetic overflow issues.
                    endTime = DateTime.Parse(spi[setting.DataSourceParams["ListEndDateField"]].ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                else
                    endTime = (DateTime)spi[setting.DataSourceParams["ListEndDateField"]];
            }
            // The all-day flag is read through the built-in field ID; any error reading it leaves
            // allDayEvent false and the event timed.
            try
            {
                if (spi[SPBuiltInFieldId.fAllDayEvent] != null)
                    allDayEvent = (bool)spi[SPBuiltInFieldId.fAllDayEvent];
            }
            catch { }

            //Getting title
            string tempTitle = string.Empty;
            // The title comes from ListDisplayField, or Title when that parameter is empty,
            // rendered with the field's own text formatting; an empty result falls back to the
            // item's DisplayName.
            string displayField = "Title";
            if (!string.IsNullOrEmpty(setting.DataSourceParams["ListDisplayField"]))
            {
                displayField = setting.DataSourceParams["ListDisplayField"];
            }
            if (spi[displayField] != null)
            {
                tempTitle = spi.Fields.GetFieldByInternalName(displayField).GetFieldValueAsText(spi[displayField]);
            }
            if (string.IsNullOrEmpty(tempTitle))
            {
                tempTitle = spi.DisplayName;
            }

            //ID
            string spid = spi.ID.ToString();
            // The event ID is normally the item ID, while occurrences use their RecurrenceID so
            // each instance is distinct; a BdcIdentity value, where the item has one, wins over
            // both. GetItemTooltip resolves all three forms, while the delete and update methods
            // handle numeric IDs and BdcIdentity.
            if (recurringEvent)
                spid = spi.RecurrenceID;
            try
            {
                if (spi["BdcIdentity"] != null)
                    spid = spi["BdcIdentity"].ToString();
            }
            catch { }
            // Dates are written as "yyyy.M.d.H.m.s" without leading zeros, so 09:05:00 on the
            // third of July ends in ".7.3.9.5.0".
            CalendarEvent ce = new CalendarEvent(spid, tempTitle, startTime.ToString("yyyy.M.d.H.m.s"), endTime.ToString("yyyy.M.d.H.m.s"), string.Empty, allDayEvent, true);

            //Show Time String:
            string timeString = string.Empty;
            bool test = false;
            // ShowTimeString turns the time label on; bool.Parse throws on a value that is not a
            // Boolean string, and GetCalendarEvents then logs the error and leaves the event out.
            if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
            {
                test = bool.Parse(setting.DataSourceParams["ShowTimeString"]);
            }
            if (test)
            {
                bool showZeroesForMultiday = false;
                if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                {
                    showZeroesForMultiday = bool.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
                }
                // Same-day timed events get a range from Utilities.FormatTimeRange, multi-day
                // timed events only their start time, and all-day events no label.
                if (!allDayEvent && startTime.Date == endTime.Date)
                {
                    timeString = Utilities.FormatTimeRange(startTime, endTime, showZeroesForMultiday, fieldToSort);
                }
                else if (!allDayEvent)
                {
                    // Cultures whose name contains "en" use "h:mm t": a morning 9:05 gives "9:05
                    // A", loses the space and then the "A", ending as "9:05", while an afternoon
                    // "3:30 P" ends as "3:30p". Other cultures use the short time pattern, and any
                    // space or capital A in it is also removed.
                    timeString += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? startTime.ToString("h:mm t", CultureInfo.CurrentCulture) : startTime.ToString("t", CultureInfo.CurrentCulture);
                    timeString = timeString.Replace(" ", "");
                    timeString = timeString.Replace("A", "");
                    timeString = timeString.ToLower();
                }
            }

            // The extension is a separate setting derived from the data source by
            // CreateCalendarItemExtension; the entries below go into its parameters, not into
            // setting.
            DataSourceSetting ceSetting = DataSourceHelper.CreateCalendarItemExtension(setting);
            ceSetting.DataSourceParams.Add("TimeString", timeString);

            // Notmove "1" marks the event as fixed when the caller asked for read-only, the data
            // source is read-only, or the viewer is in its UsersGroupsReadOnly set.
            if (readOnly || setting.IsReadOnly || IsReadOnlyForCurrentUser(setting))
            {
                ceSetting.DataSourceParams.Add("Notmove", "1");
            }

            //Percent
            string tempPercentField = string.Empty;
            if (!string.IsNullOrEmpty(setting.DataSourceParams["PercentField"]))
            {
                tempPercentField = setting.DataSourceParams["PercentField"];
            }
            // A percent value becomes a label only when it parses as float and its field is an
            // SPFieldNumber. Percentage-display fields store fractions and are scaled, so 0.25
            // becomes "25%"; others are used as stored, so 40 becomes "40%".
            if (!string.IsNullOrEmpty(tempPercentField) && spi[tempPercentField] != null)
            {
                string val = spi[tempPercentField].ToString();
                float p = 0;
                if (float.TryParse(val, out p))
                {
                    var field = spi.Fields.GetField(tempPercentField);
                    if (field != null)
                    {
                        if (field is SPFieldNumber)
                        {
                            if ((field as SPFieldNumber).ShowAsPercentage)
                            {
                                ceSetting.DataSourceParams.Add("Percent", (p * 100f).ToString() + "%");
                            }
                            else
                            {
                                ceSetting.DataSourceParams.Add("Percent", (p).ToString() + "%");
                            }
                        }
                    }
                }
            }

            //Coloring
            string foundRow = string.Empty;
            string tempColorField = string.Empty;
            if (!string.IsNullOrEmpty(setting.DataSourceParams["EventColoringField"]))
            {
                tempColorField = setting.DataSourceParams["EventColoringField"];
            }
            // Colouring runs only when EventColoringField is configured and the item has a value
            // in it; ChoiceColor holds the serialized map from values or login names to colours.
            if (!string.IsNullOrEmpty(tempColorField) && spi[tempColorField] != null)
            {
                foundRow = spi[tempColorField].ToString();
                EventColoringSetting settings = EventColoringSetting.Deserialize(setting.DataSourceParams["ChoiceColor"]);

                // Any error in this block leaves the event without a CalendarColor rather than
                // dropping it.
                try
                {
                    var field = spi.Fields.GetField(tempColorField);
                    if (field != null)
                    {
                        // For person columns the colour key is the login name of the first user in
                        // a multi-value column, or of the single user.
                        var userfieldVal = field as SPFieldUser;
                        if (userfieldVal != null)
                        {
                            var val = userfieldVal.GetFieldValue(foundRow);

                            if (val is SPFieldUserValueCollection)
                            {
                                var usList = val as SPFieldUserValueCollection;
                                if (usList.Count > 0 && settings.EventColoringParams.ContainsKey(usList[0].User.LoginName))
                                {
                                    string setcolor = settings.EventColoringParams[usList[0].User.LoginName];
                                    if (!string.IsNullOrEmpty(setcolor) && setcolor.StartsWith("#"))
                                    {
                                        // Only map entries that start with '#' are applied, so
                                        // other colour texts leave CalendarColor as the extension
                                        // already had it.
                                        ceSetting.DataSourceParams["CalendarColor"] = setcolor;
                                    }
                                }
                            }
                            else if (val is SPFieldUserValue)
                            {
                                if (settings.EventColoringParams.ContainsKey((val as SPFieldUserValue).User.LoginName))
                                {
                                    string setcolor = settings.EventColoringParams[(val as SPFieldUserValue).User.LoginName];
                                    if (!string.IsNullOrEmpty(setcolor) && setcolor.StartsWith("#"))
                                    {
                                        ceSetting.DataSourceParams["CalendarColor"] = setcolor;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other columns look up the stored text exactly as returned by
                            // ToString.
                            if (settings.EventColoringParams.ContainsKey(foundRow))
                            {
                                try
                                {
                                    string setcolor = settings.EventColoringParams[foundRow];
                                    if (!string.IsNullOrEmpty(setcolor) && setcolor.StartsWith("#"))
                                    {
                                        ceSetting.DataSourceParams["CalendarColor"] = setcolor;
                                    }
                                }
                                catch
                                {
                                    // If reading the entry throws, the map is searched for the
                                    // first key that starts with the value followed by ";#"; an
                                    // error there is swallowed as well.
                                    try
                                    {
                                        var key = settings.EventColoringParams.FirstOrDefault(x => x.Key.StartsWith(foundRow + ";#")).Value;
                                        if (!string.IsNullOrEmpty(key) && key.StartsWith("#"))
                                        {
                                            ceSetting.DataSourceParams["CalendarColor"] = key;
                                        }
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Duration in whole minutes, ignoring seconds: 09:00 to 10:45 on the next day gives
            // 1×1440 + 1×60 + 45 = 1545.
            int minutes = ((endTime - startTime).Days * 24 * 60) + ((endTime - startTime).Hours * 60) + ((endTime - startTime).Minutes);

            // The short-item threshold is 30 minutes by default, or 60 divided by MultiDayInterval
            // from the extension, so an interval of 4 gives 15; int.Parse and the division throw
            // on a non-number or zero.
            int onehourduration = 30;
            if (ceSetting.DataSourceParams.ContainsKey("MultiDayInterval"))
            {
                int timeInterval = int.Parse(ceSetting.DataSourceParams["MultiDayInterval"]);
                onehourduration = 60 / timeInterval;
            }

            // Events no longer than the threshold get ItemLengthIsMin "1". When their label
            // contains " - ", only its start is kept and the title appended, so "9:00 - 9:30" with
            // title Standup becomes "9:00 - Standup".
            if (minutes <= onehourduration)
            {
                ceSetting.DataSourceParams.Add("ItemLengthIsMin", "1");
                //Half hour events do not display their time. Let's make that text more strictly.
                if (timeString.IndexOf(" - ") >= 0)
                {
                    timeString = timeString.Substring(0, timeString.IndexOf(" - "));
                    timeString = timeString + " - " + tempTitle;
                    ceSetting.DataSourceParams["TimeString"] = timeString;
                }
            }
            else
            {
                ceSetting.DataSourceParams.Add("ItemLengthIsMin", "0");
            }

            // IsRec "1" is added only for occurrences built from the recurrence windows.
            if (recurringEvent)
            {
                ceSetting.DataSourceParams.Add("IsRec", "1");
            }

            ce.Extensions = ceSetting;

            return ce;
        }

        /// <summary>
        /// Returns true when UsersGroupsReadOnly, a comma-separated list of logins or group names,
        /// resolves through a PeopleEditor to the current user or to a SharePoint group containing
        /// the current user. It returns false with no current user, without that key, or when
        /// nothing matches.
        /// </summary>
        internal static bool IsReadOnlyForCurrentUser(DataSourceSetting setting)
        {
            bool result = false;

            SPUser currentUser = null;

            if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.CurrentUser != null)
            {
                currentUser = SPContext.Current.Web.CurrentUser;
            }

            if (currentUser != null && setting.DataSourceParams.ContainsKey("UsersGroupsReadOnly"))
            {
                var initialEntities = new ArrayList();
                // The PeopleEditor serves only as a resolver here: each entry is validated into a
                // PickerEntity and the resolved set is then inspected.
                var pe = new PeopleEditor();

                pe.AllowEmpty = true;
                pe.MultiSelect = true;
                pe.SelectionSet = "User,SPGroup";

                // Split keeps empty entries and spaces, so "a, b" yields "a" and " b" for
                // validation.
                string[] addstr = setting.DataSourceParams["UsersGroupsReadOnly"].Split(new char[] { ',' });
                foreach (string s in addstr)
                {
                    PickerEntity ent = new PickerEntity();
                    ent.Key = s;

                    ent = pe.ValidateEntity(ent);
                    initialEntities.Add(ent);
                }

                pe.UpdateEntities(initialEntities);

                // The first matching entity returns true at once; the rest are not examined.
                foreach (PickerEntity entity in pe.ResolvedEntities)
                {
                    // Entities with a PrincipalType are matched by that type: a group when the
                    // viewer belongs to it, a user when its key equals the login name exactly,
                    // compared case-sensitively.
                    if (entity.EntityData[PeopleEditor.EntityDataKeys.PrincipalType] != null)
                    {
                        var type = (string)entity.EntityData[PeopleEditor.EntityDataKeys.PrincipalType];
                        switch (type)
                        {
                            case "SharePointGroup":
                                // The picker resolves the site collection's groups, so the group is
                                // looked up there, with or without a role on the current web.
                                if (SPContext.Current.Web.SiteGroups.GetByName(entity.Key).ContainsCurrentUser)
                                {
                                    return true;
                                }
                                break;
                            case "User":
                            case "SharePointUser":
                                if (entity.Key == currentUser.LoginName)
                                {
                                    return true;
                                }
                                break;
                        }
                    }
                    else
                    {
                        // Without a PrincipalType only user entity types are compared, so a group
                        // can never match on this path.
                        var type = entity.EntityType;
                        switch (type)
                        {
                            case "User":
                            case "SharePointUser":
                                if (entity.Key == currentUser.LoginName)
                                {
                                    return true;
                                }
                                break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the JSON array of TooltipItemClass objects: one entry per configured tooltip
        /// field with its display name and formatted value, then one per attachment when
        /// attachments are shown.
        /// </summary>
        private static string GetTooltip(bool showAttachments, bool showAttachmentsOnlyPictures, bool showAttachmentsAllowPreview, SPListItem item, DataSourceSetting s, bool k2Enabled)
        {
            List<string> tooltipsFieldsInternal = new List<string>();
            List<string> tooltipsFields = new List<string>();

            // ListToolTipField lists static field names separated by ';'; with k2Enabled only the
            // first is used, so "Title;Location" gives just Title.
            if (s.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(s.DataSourceParams["ListToolTipField"]))
            {
                var keys = s.DataSourceParams["ListToolTipField"].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                if (k2Enabled)
                {
                    if (keys.Length > 0)
                    {
                        tooltipsFieldsInternal.Add(keys[0]);
                    }
                }
                else
                {
                    tooltipsFieldsInternal.AddRange(keys);
                }
            }

            foreach (string f in tooltipsFieldsInternal)
            {
                string fn = f;

                var fields = item.Fields;
                // Each static name is replaced by the display title of the field with that
                // StaticName. The scan does not stop at a match, so the last matching field's
                // title wins, and a name with no match is kept unchanged.
                for (int z = 0; z < fields.Count; z++)
                {
                    try
                    {
                        object o = fields[z];
                        if (o is SPField)
                        {
                            SPField ffield = o as SPField;
                            if (ffield.StaticName == f)
                            {
                                fn = ffield.Title;
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                tooltipsFields.Add(fn);
            }

            var list = item.ParentList;

            List<TooltipItemClass> retVal = new List<TooltipItemClass>();

            if (tooltipsFields.Count > 0)
            {
                foreach (string f in tooltipsFields)
                {
                    TooltipItemClass cl = new TooltipItemClass();
                    cl.IsAttachment = false;
                    cl.IsPicture = false;
                    cl.Name = f;

                    string fValue = string.Empty;

                    // Values are read by that display title; an empty value gives an entry with an
                    // empty string.
                    if (item[f] != null)
                    {
                        try
                        {
                            var fd = item.Fields.GetField(f);

                            fValue = fd.GetFieldValueAsText(item[f]);
                            // Multi-line text and URL fields use their HTML rendering, other
                            // fields their plain text.
                            if (fd is SPFieldMultiLineText || fd is SPFieldUrl)
                            {
                                fValue = fd.GetFieldValueAsHtml(item[f]);
                            }
                            // Date values pass through LocalTimeToUTC with the web's time zone, or
                            // with the current user's zone when the user has regional settings,
                            // before being formatted as text.
                            if (fd is SPFieldDateTime)
                            {
                                var fdatetime = fd as SPFieldDateTime;

                                fValue = fdatetime.GetFieldValueAsText(item.ParentList.ParentWeb.RegionalSettings.TimeZone.LocalTimeToUTC((DateTime)item[f]));

                                if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null)
                                {
                                    fValue = fdatetime.GetFieldValueAsText(SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone.LocalTimeToUTC((DateTime)item[f]));
                                }
                            }
                            if (fd is SPFieldFile)
                            {
                                var fdatafile = fd as SPFieldFile;
                                // In document libraries only the file-name field becomes a link to
                                // the file, built from the web URL and the file URL and
                                // attribute-encoded; in other lists file fields use their HTML
                                // rendering.
                                if (list.BaseType == SPBaseType.DocumentLibrary)
                                {
                                    if (item.File != null && fd.InternalName == item.Fields[SPBuiltInFieldId.FileLeafRef].InternalName)
                                    {
                                        fValue = string.Format("<a href='{1}'>{0}</a>", fdatafile.GetFieldValueAsHtml(item[f]), HttpUtility.HtmlAttributeEncode(list.ParentWeb.Url + "/" + item.File.Url));
                                    }
                                }
                                else
                                {
                                    fValue = fdatafile.GetFieldValueAsHtml(item[f]);
                                }
                            }
                        }
                        catch
                        {
                            // Any formatting failure falls back to the raw value's ToString.
                            fValue = item[f].ToString();
                        }
                    }

                    cl.Value = fValue;

                    retVal.Add(cl);
                }
            }
            // Attachments are added only when enabled and the item's Attachments flag is true.
            // With OnlyPictures only image files are listed, and images are marked IsPicture only
            // when previews are allowed. Each value is the attachment URL prefix followed by the
            // file name.
            if (showAttachments && (item["Attachments"] != null) && ((bool)item["Attachments"]))
            {
                foreach (string str in item.Attachments)
                {
                    if (Utilities.IsImageFile(str) || !showAttachmentsOnlyPictures)
                    {
                        if (Utilities.IsImageFile(str) && showAttachmentsAllowPreview)
                        {
                            TooltipItemClass cl = new TooltipItemClass();
                            cl.IsAttachment = true;
                            cl.IsPicture = true;
                            cl.Name = str;
                            cl.Value = item.Attachments.UrlPrefix + str;
                            retVal.Add(cl);
                        }
                        else
                        {
                            TooltipItemClass cl = new TooltipItemClass();
                            cl.IsAttachment = true;
                            cl.IsPicture = false;
                            cl.Name = str;
                            cl.Value = item.Attachments.UrlPrefix + str;
                            retVal.Add(cl);
                        }
                    }
                }
            }

            // The array is serialized with JavaScriptSerializer, so the caller receives a JSON
            // array string.
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(retVal.ToArray());
        }

        /// <summary>
        /// Resolves the item named by uid in the configured list and returns GetTooltip's JSON for
        /// it, reading the attachment flags and k2Enabled the same way GetCalendarEvents does.
        /// </summary>
        internal static string GetItemTooltip(DataSourceSetting dataSource, string uid)
        {
            Guid sWebId = new Guid(dataSource.DataSourceParams["SPWebId"]);
            Guid sListId = new Guid(dataSource.DataSourceParams["SPListId"]);
            SPList spList = null;
            if (dataSource.DataSourceParams.ContainsKey("SPSiteCollectionId") && !string.IsNullOrEmpty(dataSource.DataSourceParams["SPSiteCollectionId"]))
            {
                var siteCollectionId = Guid.Empty;
                using (var siteCollection = new SPSite(dataSource.DataSourceParams["SPSiteCollectionId"]))
                {
                    siteCollectionId = siteCollection.ID;
                }
                if (siteCollectionId != Guid.Empty)
                {
                    using (var siteCollection = new SPSite(siteCollectionId, SPContext.Current.Site.Zone))
                    {
                        using (var web = siteCollection.OpenWeb(sWebId))
                        {
                            spList = web.Lists[sListId];
                        }
                    }
                }
                else
                {
                    using (var siteCollection = new SPSite(dataSource.DataSourceParams["SPSiteCollectionId"]))
                    {
                        using (var web = siteCollection.OpenWeb(sWebId))
                        {
                            spList = web.Lists[sListId];
                        }
                    }
                }
            }
            else
            {
                using (var web = SPContext.Current.Site.OpenWeb(sWebId))
                {
                    spList = web.Lists[sListId];
                }
            }

            SPListItem item = null;
            // A uid that starts with "_" is looked up by BdcIdentity; any other uid is tried as a
            // numeric ID, and if that fails it is parsed as a recurrence ID.
            if (uid.StartsWith("_"))
            {
                // search by BdcIdentity
                var query = new SPQuery();
                query.Query = "<Where><Eq><FieldRef Name='BdcIdentity' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(uid) + "</Value></Eq></Where>";
                SPListItemCollection items = spList.GetItems(query);
                if (items != null && items.Count > 0)
                {
                    item = items[0];
                }
            }
            else
            {
                try
                {
                    int itemId = int.Parse(uid);
                    item = spList.GetItemById(itemId);
                }
                catch
                {
                    // Reached when int.Parse or GetItemById throws, for instance for an occurrence
                    // ID built from the series ID and a date.
                    item = ParseTaggedItemUID(spList, uid);
                }
            }

            bool k2Enabled = !LicensingHelper.IsTrialLicense() && LicensingHelper.IsStandardLicense();
            string showAttachmentsVal = dataSource.DataSourceParams.ContainsKey("ShowAttachments") ? dataSource.DataSourceParams["ShowAttachments"] : "false";
            string showAttachmentsPicturesVal = dataSource.DataSourceParams.ContainsKey("ShowAttachmentsOnlyPictures") ? dataSource.DataSourceParams["ShowAttachmentsOnlyPictures"] : "false";
            string showAttachmentsPreviewVal = dataSource.DataSourceParams.ContainsKey("ShowAttachmentsAllowPreview") ? dataSource.DataSourceParams["ShowAttachmentsAllowPreview"] : "false";

            bool showAttachments = false;
            bool.TryParse(showAttachmentsVal, out showAttachments);
            bool showAttachmentsOnlyPictures = false;
            bool.TryParse(showAttachmentsPicturesVal, out showAttachmentsOnlyPictures);
            bool showAttachmentsAllowPreview = false;
            bool.TryParse(showAttachmentsPreviewVal, out showAttachmentsAllowPreview);

            return GetTooltip(showAttachments, showAttachmentsOnlyPictures, showAttachmentsAllowPreview, item, dataSource, k2Enabled);
        }

        /// <summary>
        /// The uid holds the master item ID before its first '.'; with no '.' the whole uid is the
        /// ID, so "12" returns item 12.
        /// </summary>
        private static SPListItem ParseTaggedItemUID(SPList spList, string uid)
        {
            int length = uid.IndexOf(".");
            int id = int.Parse(uid.Substring(0, length == -1 ? uid.Length : length));

            SPListItem item = spList.Items.GetItemById(id);
            // The master is returned as is when the uid has no '.' or the master's EventType is
            // not 1.
            if (length == -1 || (int)item[SPBuiltInFieldId.EventType] != 1)
            {
                return item;
            }

            // Queries the expanded occurrences of this series in the week around the given date:
            // ID matched as a Counter and fRecurrence equal to 1.
            const string QueryFMT = @"<Where><And><And><DateRangesOverlap><FieldRef Name=""{0}"" /><FieldRef Name=""{1}"" /><FieldRef Name=""{2}"" /><Value Type=""DateTime""><Week /></Value></DateRangesOverlap><Eq><FieldRef Name=""{3}"" /><Value Type=""Counter"">{4}</Value></Eq></And><Eq><FieldRef Name='fRecurrence' /><Value Type='Recurrence'>1</Value></Eq></And></Where>";

            SPQuery query = new SPQuery();
            SPFieldCollection fields = spList.Fields;
            query.Query = string.Format(QueryFMT, fields[SPBuiltInFieldId.StartDate].InternalName, fields[SPBuiltInFieldId.EndDate].InternalName, fields[SPBuiltInFieldId.RecurrenceID].InternalName, fields[SPBuiltInFieldId.ID].InternalName, id);
            query.ExpandRecurrence = true;
            // The text after the last '.' has to contain a 'T'; the part before it is parsed as
            // the date that anchors the week.
            string startString = uid.Substring(uid.LastIndexOf(".") + 1);
            startString = startString.Substring(0, startString.IndexOf("T"));
            query.CalendarDate = DateTime.Parse(startString);
            // The occurrence whose RecurrenceID equals the full uid is returned; when none does,
            // the result is null.
            foreach (SPListItem item2 in spList.GetItems(query))
            {
                if (item2.RecurrenceID == uid)
                {
                    return item2;
                }
            }

            return null;
        }


        #region AUDIENCE TARGETING FUNCTIONS
        /// <summary>
        /// The answer is cached per list ID under "IsTargetingFlag_" plus the ID; a false answer is
        /// cached as well, so it is recomputed only when the cache no longer holds the entry.
        /// </summary>
        public static bool IsAudienceTargetingEnabled(SPList list)
        {
            string cacheKey = "IsTargetingFlag_" + list.ID.ToString();
            object cached = DataMemoryCache.Current.Get(cacheKey);
            if (cached != null)
            {
                return (bool)cached;
            }

            // Outside IsMOSS the answer is false and is cached without checking any fields.
            if (!LicensingHelper.IsMOSS())
            {
                DataMemoryCache.Current.Set(cacheKey, false);
                return false;
            }

            var isTargetingEnabled = false;

            // Does feature exist on site level
            bool isFeatureExistOnSite = false;
            // The root web check is cached per root web ID, so lists under one site collection
            // share it.
            var targetingSiteCacheKey = "IsTargetingSite_" + list.ParentWeb.Site.RootWeb.ID.ToString();
            object cachedSiteVal = DataMemoryCache.Current.Get(targetingSiteCacheKey);
            if (cachedSiteVal != null)
            {
                isFeatureExistOnSite = (bool)cachedSiteVal;
            }
            else
            {
                // An exception while reading the field is swallowed without caching, so the check
                // runs again next time and this call treats the field as absent.
                try
                {
                    isFeatureExistOnSite = list.ParentWeb.Site.RootWeb.Fields["Target Audiences"] != null;
                    DataMemoryCache.Current.Set(targetingSiteCacheKey, isFeatureExistOnSite);
                }
                catch { }
            }

            // Targeting counts as enabled only when the root web defines Target Audiences and the
            // list contains that field.
            if (isFeatureExistOnSite && list.Fields.ContainsField("Target Audiences"))
            {
                isTargetingEnabled = true;
            }

            DataMemoryCache.Current.Set(cacheKey, isTargetingEnabled);

            return isTargetingEnabled;
        }

        /// <summary>
        /// Uses the same cache key as the SPList overload, so a cached flag is returned without
        /// opening anything; otherwise the web is opened in the current site collection with
        /// elevated privileges and the check is delegated.
        /// </summary>
        public static bool IsAudienceTargetingEnabled(string webId, string listId)
        {
            var targetingListCacheKey = "IsTargetingFlag_" + new Guid(listId).ToString();
            object cachedListVal = DataMemoryCache.Current.Get(targetingListCacheKey);
            if (cachedListVal != null)
            {
                return (bool)cachedListVal;
            }

            bool result = false;

            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (var site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (var web = site.OpenWeb(new Guid(webId)))
                        {
                            var list = web.Lists[new Guid(listId)];
                            result = IsAudienceTargetingEnabled(list);
                        }
                    }
                });
            }
            catch (Exception ec)
            {
                // Errors are logged and the method returns false; that false is not cached here.
                Logger.LogError("VAC IsAudienceTargetingEnabled: " + ec.ToString());
            }

            return result;
        }

        /// <summary>
        /// A null or empty URL, or one equal to the current site's primary URI ignoring case, goes
        /// to the two-argument overload; otherwise the given collection is opened with elevated
        /// privileges.
        /// </summary>
        public static bool IsAudienceTargetingEnabled(string siteCollectionUrl, string webId, string listId)
        {
            if (string.IsNullOrEmpty(siteCollectionUrl) || String.Equals(siteCollectionUrl, SPContext.Current.Site.PrimaryUri.AbsoluteUri, StringComparison.InvariantCultureIgnoreCase))
                return IsAudienceTargetingEnabled(webId, listId);

            bool result = false;

            // An empty listId returns false without any lookup; the cache key uses the list ID
            // alone, as in the other overloads.
            if (!string.IsNullOrEmpty(listId))
            {
                var targetingListCacheKey = "IsTargetingFlag_" + new Guid(listId).ToString();
                object cachedListVal = DataMemoryCache.Current.Get(targetingListCacheKey);
                if (cachedListVal != null)
                {
                    return (bool)cachedListVal;
                }

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (var site = new SPSite(siteCollectionUrl))
                        {
                            using (var web = site.OpenWeb(new Guid(webId)))
                            {
                                var list = web.Lists[new Guid(listId)];
                                result = IsAudienceTargetingEnabled(list);
                            }
                        }
                    });
                }
                catch (Exception ec)
                {
                    Logger.LogError("VAC IsAudienceTargetingEnabled: " + ec.ToString());
                }
            }

            return result;
        }
        #endregion
    }
}
