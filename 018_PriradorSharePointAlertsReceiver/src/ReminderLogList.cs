/*
 * Maintains a generic list, found by a fixed title, that records each reminder sent for a given
 * config alert ID, site path, list name and item ID. GetList returns the list and creates it, with
 * five fields and a view, when the lookup fails, so callers never have to create it first.
 * AddLogRecord writes one row and GetLastTimeRecord reads the newest AlertDateTime for the same
 * four keys. DeleteLogRecords removes every row for a config ID. Methods taking a URL open and
 * dispose their own site and web, while those taking an SPWeb leave disposal to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class ReminderLogList
    {
        #region public members
        public const string ReminderLogListName = "Prirador Alert Reminder Log List";
        public const string ReminderLogListViewName = "Prirador Alert Reminder Log ListView";
        /// <summary>
        /// These names must match the Name attributes in the field XML written by
        /// CreateReminderLogList, because items and queries address the columns through them.
        /// </summary>
        public const string ConfigAlertIdColumn="ConfigAlertID";
        public const string AlertListSitePathColumn = "AlertListSitePath";
        public const string AlertListNameColumn = "AlertListName";
        public const string AlertListItemIdColumn = "AlertListItemID";
        public const string AlertDateTimeColumn = "AlertDateTime";
        #endregion

        #region public methods

        public ReminderLogList()
        { }
        #region Create/ remove list
        /// <summary>
        /// Create ReminderLog list and add field to it
        /// </summary>
        public static void CreateReminderLogList(SPWeb web)
        {
            // Each field is added with a fixed ID and ColName, and AllowUnsafeUpdates is turned
            // off again once the list and view are in place.
            web.AllowUnsafeUpdates = true;
            Guid listId = web.Lists.Add(ReminderLogList.ReminderLogListName, string.Empty, SPListTemplateType.GenericList);
            SPList newList = web.Lists[listId];
            newList.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"ConfigAlertID\" DisplayName=\"ConfigAlertID\" Required=\"TRUE\" Description=\"\" ID=\"{905CF104-8DEF-4527-ACFD-AFD8064BFA30}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"ConfigAlertID\" ColName=\"float1\" RowOrdinal=\"0\" />");
            newList.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"AlertListSitePath\" DisplayName=\"AlertListSitePath\" Required=\"TRUE\" ID=\"{AA353F95-EE48-4c19-AB7B-744ECBD721FA}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"AlertListSitePath\" ColName=\"nvarchar1\" RowOrdinal=\"0\" Version=\"1\" />");
            newList.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"AlertListName\" DisplayName=\"AlertListName\" ID=\"{EB6C6109-AECF-463d-8206-116D56FE2EBC}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"AlertListName\" ColName=\"nvarchar2\" RowOrdinal=\"0\" Version=\"1\" />");
            newList.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"AlertListItemID\" DisplayName=\"AlertListItemID\" Required=\"TRUE\" Description=\"\" ID=\"{50241058-57DA-4847-891C-349737D1DB24}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"AlertListItemID\" ColName=\"float2\" RowOrdinal=\"0\" />");
            newList.Fields.AddFieldAsXml("<Field Type=\"DateTime\" Name=\"AlertDateTime\" DisplayName=\"AlertDateTime\" ID=\"{272D1C35-D253-4b5d-A58F-D0A32953C3D0}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"AlertDateTime\" ColName=\"datetime1\" RowOrdinal=\"0\" Version=\"1\" />");

            System.Collections.Specialized.StringCollection viewFields = new System.Collections.Specialized.StringCollection();
            viewFields.Add(ConfigAlertIdColumn);
            viewFields.Add(AlertListSitePathColumn);
            viewFields.Add(AlertListNameColumn);
            viewFields.Add(AlertListItemIdColumn);
            viewFields.Add(AlertDateTimeColumn);
            // The view has an empty query, shows 100 rows per page with paging, is made the
            // default view and is public rather than personal.
            newList.Views.Add(ReminderLogListViewName, viewFields, string.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);
            newList.Update();
            
            web.AllowUnsafeUpdates = false;
            web.Update();
        }
        #endregion
        #region Add log record
        /// <summary>
        /// Add log record to ReminderLogList
        /// </summary>
        /// <param name="configalertId">ConfigAlert ID</param>
        /// <param name="alertSitePath">Alert's list web site path</param>
        /// <param name="alertListName">AlertList Name</param>
        /// <param name="alertListItemId">AlertList ItemID</param>
        public static int AddLogRecord(string webUrl, int configalertId, string alertSitePath, string alertListName, int alertListItemId, DateTime alertSent)
        {
            int itemId = 0;
            using (SPSite spsite = new SPSite(webUrl))
            {
                using (SPWeb spweb = spsite.OpenWeb())
                {
                    spweb.AllowUnsafeUpdates = true;
                    SPList listReminderLog = ReminderLogList.GetList(spweb);
                    SPListItem editItem = listReminderLog.Items.Add();
                    // Title gets the send time formatted by the current culture, while the
                    // DateTime column keeps the typed value.
                    editItem["Title"] = alertSent.ToString();
                    editItem[ReminderLogList.ConfigAlertIdColumn] = configalertId;
                    editItem[ReminderLogList.AlertListSitePathColumn] = alertSitePath;
                    editItem[ReminderLogList.AlertListNameColumn] = alertListName;
                    editItem[ReminderLogList.AlertListItemIdColumn] = alertListItemId;
                    editItem[ReminderLogList.AlertDateTimeColumn] = alertSent;
                    editItem.Update();
                    spweb.AllowUnsafeUpdates = false;
                    // Returns the new item's ID, which is known only after Update has saved it.
                    itemId = editItem.ID;
                }
            }
            return itemId;
        }
        #endregion
        #region Get last reminders time
        public static DateTime GetLastTimeRecord(SPWeb web, int configAlertId, string alertSitePath, string alertListName, int alertListItemId)
        {
            // Returned unchanged when no row matches, so callers can treat DateTime.MinValue as
            // "never sent".
            DateTime recordTime = DateTime.MinValue;
            SPList logList = ReminderLogList.GetList(web);
            SPQuery query = new SPQuery();
            // The four equality tests are ANDed in nested pairs. With the descending AlertDateTime
            // order and RowLimit 1, the single row returned is the latest one. The text values are
            // escaped, so a path such as "a&b" goes into the CAML as "a&amp;b" without breaking
            // the XML.
            query.Query = String.Format(@"
					<Where>
						<And>
							<And>
								<And>
									<Eq>
										<FieldRef Name='{0}' />
										<Value Type='Number'>{1}</Value>
									</Eq>
									<Eq>
										<FieldRef Name='{2}' />
										<Value Type='Text'>{3}</Value>
									</Eq>
								</And>
								<Eq>
									<FieldRef Name='{4}' />
									<Value Type='Text'>{5}</Value>
								</Eq>
							</And>
							<Eq>
								<FieldRef Name='{6}' />
								<Value Type='Counter'>{7}</Value>
							</Eq>
						</And>
					</Where>
					<OrderBy><FieldRef Name='{8}' Ascending='FALSE'/></OrderBy>
					", ReminderLogList.ConfigAlertIdColumn, configAlertId,
            ReminderLogList.AlertListSitePathColumn, System.Security.SecurityElement.Escape(alertSitePath),
            ReminderLogList.AlertListNameColumn, System.Security.SecurityElement.Escape(alertListName),
            ReminderLogList.AlertListItemIdColumn, alertListItemId,
            ReminderLogList.AlertDateTimeColumn
            );

            query.RowLimit = 1;
            // Only AlertDateTime is requested, since that is the only column read from the result.
            query.ViewFields = BuildViewFieldsXml(ReminderLogList.AlertDateTimeColumn);
            SPListItemCollection queryRes = logList.GetItems(query);
            if (queryRes.Count > 0)
            {
                // The cast requires the newest matching row to have AlertDateTime set.
                recordTime = (DateTime)queryRes[0][ReminderLogList.AlertDateTimeColumn];
            }
            return recordTime;
        }
        /// <summary>
        /// ("A", "B") yields "&lt;FieldRef Name='A'/&gt;&lt;FieldRef Name='B'/&gt;", and no names
        /// yield an empty string. The names are inserted as given.
        /// </summary>
        public static string BuildViewFieldsXml(params string[] fieldNames)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string i in fieldNames)
            { sb.AppendFormat("<FieldRef Name='{0:S}'/>", i); }
            return sb.ToString();
        }
        #endregion
        #region Remove alert log record
        /// <summary>
        /// IDs are collected first and deleted in a second loop, so the collection being enumerated
        /// is not changed while the foreach runs. With no matching rows, nothing is deleted.
        /// </summary>
        internal static void DeleteLogRecords(string webUrl, int configId)
        {
            using (SPSite spsite = new SPSite(webUrl))
            {
                using (SPWeb spweb = spsite.OpenWeb())
                {
                    spweb.AllowUnsafeUpdates = true;
                    SPList remindLog = GetList(spweb);
                    SPQuery query = new SPQuery();
                    query.Query = String.Format(
                        @"<Where>
                            <Eq>
                                <FieldRef Name='{0}' />
                                <Value Type='Number'>{1}</Value>
                            </Eq>
                         </Where>",ConfigAlertIdColumn,configId);

                    SPListItemCollection listItems = remindLog.GetItems(query);
                    List<int> itemsToDelete = new List<int>();

                    foreach (SPListItem listItem in listItems)
                    {
                        itemsToDelete.Add(listItem.ID);
                    }

                    foreach (int item in itemsToDelete)
                    {
                        SPListItem currentListItem = listItems.GetItemById(item);
                        currentListItem.Delete();
                    }
                    spweb.AllowUnsafeUpdates = false;
                }
            }
        }
        #endregion
        #region Get reminder log list
        /// <summary>
        /// Get ReminderLog list from current web
        /// </summary>
        public static SPList GetList()
        {
            // Uses the root web of the current request's site, which the context owns and keeps
            // open, so this overload needs an SPContext.
            SPWeb rootWeb = SPContext.Current.Site.RootWeb;
            // The catch is bare, so any failure of the lookup, not only a missing list, leads to
            // an attempt to create the list on the root web.
            try
            {
                return rootWeb.Lists[ReminderLogList.ReminderLogListName];
            }
            catch
            {
                ReminderLogList.CreateReminderLogList(rootWeb);
                return rootWeb.Lists[ReminderLogList.ReminderLogListName];
            }
        }
        /// <summary>
        /// Get ReminderLog list from web
        /// </summary>
        public static SPList GetList(SPWeb web)
        {
            // As in the overload above, any exception from the lookup triggers creation on the
            // given web, which then must allow the updates CreateReminderLogList makes.
            try
            {
                return web.Lists[ReminderLogList.ReminderLogListName];
            }
            catch
            {
                ReminderLogList.CreateReminderLogList(web);
                return web.Lists[ReminderLogList.ReminderLogListName];
            }
        }
        #endregion
        #region Delete reminder log list
        /// <summary>
        /// Delete the list from web
        /// </summary>
        public static void DeleteReminderList(SPWeb web)
        {
            // If RecHelper reports that no such list exists, nothing happens and the web is not
            // updated.
            if (RecHelper.IsReminderLogListExists(web))
            {
                web.AllowUnsafeUpdates = true;
                SPList deletedList = web.Lists[ReminderLogList.ReminderLogListName];
                deletedList.Delete();
                web.AllowUnsafeUpdates = false;
                web.Update();
            }
        }
        #endregion

        #endregion
    }
}
