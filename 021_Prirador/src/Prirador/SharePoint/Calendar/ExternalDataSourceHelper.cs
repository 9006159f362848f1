/*
 * Reads, creates, updates and deletes items of a Business Data Connectivity external content type,
 * and turns the items it reads into calendar events. Each method takes the entity name, namespace
 * and field-name mappings from the data source's parameter dictionary. It then opens a service
 * context for the current site, looks the entity up in the BDC metadata catalog and works against
 * the entity's first LOB system instance. Reads convert stored times to local time and writes
 * convert them to UTC, so one field mapping serves both directions. Every method catches all
 * exceptions and sends them to the logger, so callers never see an error; a failed read returns
 * only the events built before the failure.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Holds no state: every call rebuilds its catalog lookup from the given settings and the
    /// current request's SPContext.
    /// </summary>
    public class ExternalDataSourceHelper
    {
        /// <summary>
        /// Returns the events whose span touches the window from start to end, in the order the
        /// finder yields them. Returns an empty array when the name or namespace is not configured.
        /// openEditFormAction is only passed on to Utilities.FormatTimeRange.
        /// </summary>
        internal static CalendarEvent[] GetExternalEvents(DataSourceSetting curDataSource, DateTime start, DateTime end, string openEditFormAction)
        {
            List<CalendarEvent> retValue = new List<CalendarEvent>();

            try
            {
                // A missing key leaves the value empty, and the check below then skips the whole
                // query.
                string externalEntityName = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalName"))
                    externalEntityName = curDataSource.DataSourceParams["ExternalName"];

                string externalEntityNamespace = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalNamespace"))
                    externalEntityNamespace = curDataSource.DataSourceParams["ExternalNamespace"];

                // The URL comes from the current request's context, so this method can only run
                // inside a SharePoint request. The SPSite opened from it below is disposed by its
                // using block.
                string siteUrl = SPContext.Current.Site.PrimaryUri.AbsoluteUri;

                // Name and namespace are both needed for the catalog lookup. Without either, the
                // method returns an empty array.
                if (!string.IsNullOrEmpty(externalEntityName) && !string.IsNullOrEmpty(externalEntityNamespace))
                {
                    // Missing field mappings stay empty strings and are then used as field names
                    // when items are indexed below.
                    string primaryKey = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ExternalPrimaryKey"))
                        primaryKey = curDataSource.DataSourceParams["ExternalPrimaryKey"];

                    string listStartField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListStartDateField"))
                        listStartField = curDataSource.DataSourceParams["ListStartDateField"];

                    string listEndDateField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListEndDateField"))
                        listEndDateField = curDataSource.DataSourceParams["ListEndDateField"];

                    string listDisplayField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListDisplayField"))
                        listDisplayField = curDataSource.DataSourceParams["ListDisplayField"];

                    // Tooltip field names are separated by ';' and empty entries are dropped, so
                    // "Owner;;Room;" yields Owner and Room in that order.
                    string[] tooltipFields = null;
                    if (curDataSource.DataSourceParams.ContainsKey("ListToolTipField"))
                        tooltipFields = curDataSource.DataSourceParams["ListToolTipField"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    using (SPSite site = new SPSite(siteUrl))
                    {
                        // The scope makes SPServiceContext.Current refer to this site's service
                        // context until the block ends, which the catalog call on the next line
                        // relies on.
                        using (new SPServiceContextScope(SPServiceContext.GetContext(site)))
                        {
                            IMetadataCatalog serviceCatalog = SPFarm.Local.Services.GetValue<BdcService>(string.Empty).GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
                            IEntity eqpEntity = serviceCatalog.GetEntity(externalEntityNamespace, externalEntityName);
                            // Only the first instance of the entity's LOB system is used. An
                            // entity whose system has no instances throws here, and the catch
                            // returns an empty array.
                            ILobSystemInstance lsi = eqpEntity.GetLobSystem().GetLobSystemInstances()[0].Value;
                            IMethodInstance mi = eqpEntity.GetMethodInstance("Read List", Microsoft.BusinessData.MetadataModel.MethodInstanceType.Finder);
                            // Runs the "Read List" finder with its default filters. Every returned
                            // item is looked at, and the date window is applied in memory below.
                            using (IEntityInstanceEnumerator items = eqpEntity.FindFiltered(mi.GetFilters(), lsi))
                            while (items.MoveNext())
                            {
                                DateTime dtFrom = DateTime.MinValue, dtTo = DateTime.MinValue;
                                // An item with a null start keeps MinValue and is dropped a few
                                // lines down. ToLocalTime treats a Utc or Unspecified value as
                                // UTC.
                                if (items.Current[listStartField] != null)
                                {
                                    dtFrom = (DateTime)items.Current[listStartField];
                                    dtFrom = dtFrom.ToLocalTime();
                                }
                                // With no end mapping, or a null end value, the event becomes
                                // zero-length at its start time.
                                if (!string.IsNullOrEmpty(listEndDateField))
                                {
                                    if (items.Current[listEndDateField] != null)
                                    {
                                        dtTo = (DateTime)items.Current[listEndDateField];
                                        dtTo = dtTo.ToLocalTime();
                                    }
                                    else
                                        dtTo = dtFrom;
                                }
                                else
                                    dtTo = dtFrom;

                                // MinValue marks a missing start.
                                if (dtFrom == DateTime.MinValue)
                                    continue;

                                // An item is dropped only when both ends fall on the same side of
                                // the window. With a window from the 1st to the 7th, an event from
                                // the 30th of the previous month to the 2nd is kept. An event from
                                // the 8th to the 9th is dropped.
                                if ((dtFrom < start && dtTo < start) || (dtFrom > end && dtTo > end))
                                    continue;

                                CalendarEvent cEvent = new CalendarEvent();

                                // Uid stays unset when the key value is null. The key is later
                                // passed back to the update and delete methods as itemKey.
                                if (items.Current[primaryKey] != null)
                                    cEvent.Uid = items.Current[primaryKey].ToString();

                                // The format has no zero padding, so a start time of 9:05:00 ends
                                // in ".9.5.0".
                                cEvent.StartDate = dtFrom.ToString("yyyy.M.d.H.m.s");
                                cEvent.EndDate = dtTo.ToString("yyyy.M.d.H.m.s");

                                // TimeString, ItemLengthIsMin and TooltipField are added below
                                // with Add, which throws on an existing key. The settings returned
                                // here must not already hold them.
                                DataSourceSetting localSetting = DataSourceHelper.CreateCalendarItemExtension(curDataSource);
                                // Every event of a read-only source gets Notmove set to "1",
                                // unless the returned settings already carry that key.
                                if (curDataSource.IsReadOnly && !localSetting.DataSourceParams.ContainsKey("Notmove"))
                                    localSetting.DataSourceParams.Add("Notmove", "1");


                                string strTime = string.Empty;

                                // bool.Parse accepts "True" or "false" in any case. Any other text
                                // throws, and the read stops with the events gathered so far.
                                bool ShowZeroesOnMultiday = false;
                                if (curDataSource.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                                    ShowZeroesOnMultiday = bool.Parse(curDataSource.DataSourceParams["ShowZeroesOnMultiday"]);

                                bool ShowTimeString = false;
                                if (curDataSource.DataSourceParams.ContainsKey("ShowTimeString"))
                                    ShowTimeString = bool.Parse(curDataSource.DataSourceParams["ShowTimeString"]);

                                if (ShowTimeString)
                                {
                                    // A same-day event gets a formatted start-to-end range.
                                    if (!cEvent.IsAllDay && dtFrom.Date == dtTo.Date)
                                    {
                                        strTime = Utilities.FormatTimeRange(dtFrom, dtTo, ShowZeroesOnMultiday, openEditFormAction);
                                    }
                                    else if (!cEvent.IsAllDay)
                                    {
                                        // An event spanning several days shows only its start
                                        // time. Any culture whose name contains "en" gets the
                                        // "h:mm t" pattern, where t is the first letter of the
                                        // AM/PM designator. Other cultures use the short time
                                        // pattern.
                                        if (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0)
                                            strTime += (dtFrom).ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture);
                                        else
                                            strTime += (dtFrom).ToString("t", System.Globalization.CultureInfo.CurrentCulture);

                                        // For example, "9:30 A" becomes "9:30A", then "9:30", and
                                        // stays "9:30". "9:30 P" becomes "9:30p".
                                        strTime = strTime.Replace(" ", "");
                                        strTime = strTime.Replace("A", "");
                                        strTime = strTime.ToLower();
                                    }
                                }
                                // TimeString is always added, and it stays empty when
                                // ShowTimeString is off or the event is all-day.
                                localSetting.DataSourceParams.Add("TimeString", strTime);

                                if (items.Current[listDisplayField] != null)
                                    cEvent.Title = items.Current[listDisplayField].ToString();

                                // Seconds are ignored. A span of 1 day, 2 hours and 5 minutes
                                // gives 1440 + 120 + 5 = 1565.
                                int minutesInterval = (dtTo - dtFrom).Days * 24 * 60 + (dtTo - dtFrom).Hours * 60 + (dtTo - dtFrom).Minutes;
                                int minInterval = 30;

                                // MultiDayInterval is read from the per-event settings, not from
                                // curDataSource. Its value divides 60: "4" gives a 15-minute
                                // threshold. A value of "0" throws and ends the read.
                                if (localSetting.DataSourceParams.ContainsKey("MultiDayInterval"))
                                {
                                    int CurMinT = int.Parse(localSetting.DataSourceParams["MultiDayInterval"]);
                                    minInterval = 60 / CurMinT;
                                }
                                // An event no longer than the threshold (30 minutes by default) is
                                // flagged as minimal. If its time string contains " - ", the part
                                // after the start is replaced by the title, so "9:00 - 9:20"
                                // becomes "9:00 - Title".
                                if (minutesInterval <= minInterval)
                                {
                                    localSetting.DataSourceParams.Add("ItemLengthIsMin", "1");
                                    if (strTime.IndexOf(" - ") >= 0)
                                    {
                                        strTime = strTime.Substring(0, strTime.IndexOf(" - "));
                                        strTime = strTime + " - " + cEvent.Title;
                                        localSetting.DataSourceParams["TimeString"] = strTime;
                                    }
                                }
                                else
                                {
                                    localSetting.DataSourceParams.Add("ItemLengthIsMin", "0");
                                }

                                // One tooltip entry is made per configured field, in the
                                // configured order. A null value becomes an empty string.
                                List<TooltipItemClass> tooltipItems = new List<TooltipItemClass>();

                                if (tooltipFields != null && tooltipFields.Length > 0)
                                {
                                    foreach (string str in tooltipFields)
                                    {
                                        TooltipItemClass curItem = new TooltipItemClass();

                                        curItem.IsAttachment = false;
                                        curItem.IsPicture = false;
                                        curItem.Name = str;

                                        if (items.Current[str] != null)
                                        {
                                            curItem.Value = items.Current[str].ToString();
                                            // A DateTime value is converted to local time and
                                            // formatted with the current culture's default
                                            // pattern, replacing the raw ToString set just above.
                                            if (items.Current[str] is DateTime)
                                            {
                                                DateTime tmpDT = (DateTime)items.Current[str];
                                                tmpDT = tmpDT.ToLocalTime();
                                                curItem.Value = tmpDT.ToString();
                                            }
                                        }
                                        else
                                        {
                                            curItem.Value = string.Empty;
                                        }

                                        tooltipItems.Add(curItem);
                                    }
                                }
                                // The tooltip entries are stored as a JSON array string. With no
                                // tooltip fields configured, the array is empty.
                                JavaScriptSerializer serializer = new JavaScriptSerializer();
                                string strTooltipItems = serializer.Serialize(tooltipItems.ToArray());
                                localSetting.DataSourceParams.Add("TooltipField", strTooltipItems);

                                cEvent.Extensions = localSetting;

                                retValue.Add(cEvent);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Only the exception text is logged. The array below still holds every event
                // completed before the failure.
                Logger.LogError(exc.ToString());
            }

            return retValue.ToArray();
        }

        /// <summary>
        /// Adds one item to the external entity, using the defaults of its "Create" creator view.
        /// It sets the title, the start in UTC and, if mapped, the end in UTC. Nothing is returned,
        /// and failures are only logged.
        /// </summary>
        internal static void CreateExternalItem(DataSourceSetting curDataSource, string title, DateTime start, DateTime end, string openEditFormAction, bool toLocal)
        {
            try
            {
                string externalEntityName = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalName"))
                    externalEntityName = curDataSource.DataSourceParams["ExternalName"];

                string externalEntityNamespace = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalNamespace"))
                    externalEntityNamespace = curDataSource.DataSourceParams["ExternalNamespace"];

                string siteUrl = SPContext.Current.Site.PrimaryUri.AbsoluteUri;

                if (!string.IsNullOrEmpty(externalEntityName) && !string.IsNullOrEmpty(externalEntityNamespace))
                {
                    string primaryKey = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ExternalPrimaryKey"))
                        primaryKey = curDataSource.DataSourceParams["ExternalPrimaryKey"];

                    string listStartField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListStartDateField"))
                        listStartField = curDataSource.DataSourceParams["ListStartDateField"];

                    string listEndDateField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListEndDateField"))
                        listEndDateField = curDataSource.DataSourceParams["ListEndDateField"];

                    string listDisplayField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListDisplayField"))
                        listDisplayField = curDataSource.DataSourceParams["ListDisplayField"];


                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (new SPServiceContextScope(SPServiceContext.GetContext(site)))
                        {
                            IMetadataCatalog serviceCatalog = SPFarm.Local.Services.GetValue<BdcService>(string.Empty).GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
                            IEntity eqpEntity = serviceCatalog.GetEntity(externalEntityNamespace, externalEntityName);
                            ILobSystemInstance lsi = eqpEntity.GetLobSystem().GetLobSystemInstances()[0].Value;
                            IMethodInstance mi = eqpEntity.GetMethodInstance("Read List", Microsoft.BusinessData.MetadataModel.MethodInstanceType.Finder);
                            // Starting from the creator view's defaults means any field not mapped
                            // here keeps the default value that the view supplies.
                            IFieldValueDictionary initialValues = eqpEntity.GetCreatorView("Create").GetDefaultValues();
                            initialValues[listDisplayField] = title;
                            // ToUniversalTime treats a Local or Unspecified value as local time,
                            // which mirrors the ToLocalTime conversion done when reading.
                            initialValues[listStartField] = start.ToUniversalTime();

                            if (!string.IsNullOrEmpty(listEndDateField))
                            {
                                initialValues[listEndDateField] = end.ToUniversalTime();
                            }

                            // When the key field's default is a Guid, it is replaced with a fresh
                            // one so each created item gets its own key. Any exception here, for
                            // example from an unmapped or absent key field, is ignored and
                            // creation goes on.
                            try
                            {
                                if (initialValues[primaryKey] is Guid)
                                    initialValues[primaryKey] = System.Guid.NewGuid();
                            }
                            catch { }
                            // Create sends the values through the given LOB system instance.
                            IEntityInstance createdItem = eqpEntity.Create(initialValues, lsi);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The caller gets no signal of failure; only the log records it.
                Logger.LogError(exc.ToString());
            }
        }

        /// <summary>
        /// Finds one item by its key, overwrites its title, start and end (end only when mapped),
        /// and writes the changes back. If no item is found, nothing happens.
        /// </summary>
        internal static void UpdateExternalItem(DataSourceSetting curDataSource, string itemKey, string title, DateTime start, DateTime end, string openEditFormAction, bool toLocal)
        {
            try
            {
                string externalEntityName = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalName"))
                    externalEntityName = curDataSource.DataSourceParams["ExternalName"];

                string externalEntityNamespace = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalNamespace"))
                    externalEntityNamespace = curDataSource.DataSourceParams["ExternalNamespace"];

                string siteUrl = SPContext.Current.Site.PrimaryUri.AbsoluteUri;

                if (!string.IsNullOrEmpty(externalEntityName) && !string.IsNullOrEmpty(externalEntityNamespace))
                {
                    string primaryKey = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ExternalPrimaryKey"))
                        primaryKey = curDataSource.DataSourceParams["ExternalPrimaryKey"];

                    string listStartField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListStartDateField"))
                        listStartField = curDataSource.DataSourceParams["ListStartDateField"];

                    string listEndDateField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListEndDateField"))
                        listEndDateField = curDataSource.DataSourceParams["ListEndDateField"];

                    string listDisplayField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListDisplayField"))
                        listDisplayField = curDataSource.DataSourceParams["ListDisplayField"];

                    string[] tooltipFields = null;
                    if (curDataSource.DataSourceParams.ContainsKey("ListToolTipField"))
                        tooltipFields = curDataSource.DataSourceParams["ListToolTipField"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (new SPServiceContextScope(SPServiceContext.GetContext(site)))
                        {
                            IMetadataCatalog serviceCatalog = SPFarm.Local.Services.GetValue<BdcService>(string.Empty).GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
                            IEntity eqpEntity = serviceCatalog.GetEntity(externalEntityNamespace, externalEntityName);
                            ILobSystemInstance lsi = eqpEntity.GetLobSystem().GetLobSystemInstances()[0].Value;
                            IMethodInstance mi = eqpEntity.GetMethodInstance("Read List", Microsoft.BusinessData.MetadataModel.MethodInstanceType.Finder);

                            // The key is read as a Guid when it parses as one; otherwise it is
                            // read as an integer. "42" fails the Guid parse and becomes
                            // Identity(42). A key that is neither a Guid nor an integer makes
                            // int.Parse throw, and the update is only logged.
                            Guid runtimeGuid = Guid.Empty;
                            try
                            {
                                runtimeGuid = new Guid(itemKey);
                            }
                            catch { }

                            IEntityInstance createdItem;
                            if (runtimeGuid != Guid.Empty)
                            {
                                Identity id = new Identity(runtimeGuid);
                                // "Read Item" is the entity's specific finder and returns the
                                // single matching instance.
                                createdItem = eqpEntity.FindSpecific(id, "Read Item", lsi);
                            }
                            else
                            {
                                Identity id = new Identity(int.Parse(itemKey));
                                createdItem = eqpEntity.FindSpecific(id, "Read Item", lsi);
                            }

                            if (createdItem != null)
                            {
                                createdItem[listDisplayField] = title;
                                // Times are stored in UTC, matching the conversion used by the
                                // create method.
                                createdItem[listStartField] = start.ToUniversalTime();

                                if (!string.IsNullOrEmpty(listEndDateField))
                                {
                                    createdItem[listEndDateField] = end.ToUniversalTime();
                                }

                                // Update pushes the changed fields back to the external system.
                                // Nothing is saved without this call.
                                createdItem.Update();
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogError(exc.ToString());
            }
        }

        /// <summary>
        /// Deletes the item with the given key, resolving the key in the same Guid-then-integer
        /// order as the update method. Errors, including an unparsable key or a missing item, end
        /// up only in the log.
        /// </summary>
        internal static void DeleteExternalItem(DataSourceSetting curDataSource, string itemKey)
        {
            try
            {
                string externalEntityName = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalName"))
                    externalEntityName = curDataSource.DataSourceParams["ExternalName"];

                string externalEntityNamespace = string.Empty;
                if (curDataSource.DataSourceParams.ContainsKey("ExternalNamespace"))
                    externalEntityNamespace = curDataSource.DataSourceParams["ExternalNamespace"];

                string siteUrl = SPContext.Current.Site.PrimaryUri.AbsoluteUri;

                if (!string.IsNullOrEmpty(externalEntityName) && !string.IsNullOrEmpty(externalEntityNamespace))
                {
                    string primaryKey = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ExternalPrimaryKey"))
                        primaryKey = curDataSource.DataSourceParams["ExternalPrimaryKey"];

                    string listStartField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListStartDateField"))
                        listStartField = curDataSource.DataSourceParams["ListStartDateField"];

                    string listEndDateField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListEndDateField"))
                        listEndDateField = curDataSource.DataSourceParams["ListEndDateField"];

                    string listDisplayField = string.Empty;
                    if (curDataSource.DataSourceParams.ContainsKey("ListDisplayField"))
                        listDisplayField = curDataSource.DataSourceParams["ListDisplayField"];

                    string[] tooltipFields = null;
                    if (curDataSource.DataSourceParams.ContainsKey("ListToolTipField"))
                        tooltipFields = curDataSource.DataSourceParams["ListToolTipField"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (new SPServiceContextScope(SPServiceContext.GetContext(site)))
                        {
                            IMetadataCatalog serviceCatalog = SPFarm.Local.Services.GetValue<BdcService>(string.Empty).GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
                            IEntity eqpEntity = serviceCatalog.GetEntity(externalEntityNamespace, externalEntityName);
                            ILobSystemInstance lsi = eqpEntity.GetLobSystem().GetLobSystemInstances()[0].Value;
                            IMethodInstance mi = eqpEntity.GetMethodInstance("Read List", Microsoft.BusinessData.MetadataModel.MethodInstanceType.Finder);

                            Guid runtimeGuid = Guid.Empty;
                            try
                            {
                                runtimeGuid = new Guid(itemKey);
                            }
                            catch { }

                            if (runtimeGuid != Guid.Empty)
                            {
                                Identity id = new Identity(runtimeGuid);
                                // The item is looked up with "Read Item" and then deleted in
                                // place.
                                eqpEntity.FindSpecific(id, "Read Item", lsi).Delete();
                            }
                            else
                            {
                                Identity id = new Identity(int.Parse(itemKey));
                                eqpEntity.FindSpecific(id, "Read Item", lsi).Delete();
                            }

                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and not passed to the caller.
                Logger.LogError(exc.ToString());
            }
        }
    }
}
