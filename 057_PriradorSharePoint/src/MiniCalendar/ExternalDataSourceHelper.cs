/*
 * Reads calendar items for the mini calendar from an external content type through Business
 * Connectivity Services. Entity name, namespace, field names, tooltip fields and display options
 * all come from DataSourceParams. Each instance returned by the "Read List" finder becomes a
 * CalendarItem when it has a start date and overlaps the requested range. Each item carries an
 * extension setting holding its time string, short-item flag, tooltip JSON and, for read-only
 * sources, a no-move flag. Any exception is logged, and the items gathered so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using System.Web.Script.Serialization;
using Microsoft.BusinessData;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.MiniCalendar
{
    public class ExternalDataSourceHelper
    {
        /// <summary>
        /// Returns an empty array when ExternalName or ExternalNamespace is missing or empty. start
        /// and end are compared with values already converted to local time.
        /// </summary>
        internal static CalendarItem[] GetCalendarItems(DataSourceSetting dataSource, DateTime start, DateTime end, string timezoneKey)
        {
            List<CalendarItem> schedule = new List<CalendarItem>();
            try
            {

                // A missing key leaves the value as an empty string, and the later checks treat
                // that as unset.
                string externalName = "";

                if (dataSource.DataSourceParams.ContainsKey("ExternalName"))
                {
                    externalName = dataSource.DataSourceParams["ExternalName"];
                }

                string ExternalNamespace = "";

                if (dataSource.DataSourceParams.ContainsKey("ExternalNamespace"))
                {
                    ExternalNamespace = dataSource.DataSourceParams["ExternalNamespace"];
                }
                // SPContext.Current must exist. Without a request context this throws, the
                // exception is logged, and the result is empty.
                string siteurl = Microsoft.SharePoint.SPContext.Current.Site.Url;


                if (!string.IsNullOrEmpty(externalName) && !string.IsNullOrEmpty(ExternalNamespace))
                {
                    string ListPrimaryKeyField = "";

                    if (dataSource.DataSourceParams.ContainsKey("ExternalPrimaryKey"))
                    {
                        ListPrimaryKeyField = dataSource.DataSourceParams["ExternalPrimaryKey"];
                    }

                    string ListStartDateField = "";

                    if (dataSource.DataSourceParams.ContainsKey("ListStartDateField"))
                    {
                        ListStartDateField = dataSource.DataSourceParams["ListStartDateField"];
                    }

                    string ListEndDateField = "";

                    if (dataSource.DataSourceParams.ContainsKey("ListEndDateField"))
                    {
                        ListEndDateField = dataSource.DataSourceParams["ListEndDateField"];
                    }

                    string ListDisplayField = "";

                    if (dataSource.DataSourceParams.ContainsKey("ListDisplayField"))
                    {
                        ListDisplayField = dataSource.DataSourceParams["ListDisplayField"];
                    }

                    string[] tooltips = null;

                    if (dataSource.DataSourceParams.ContainsKey("ListToolTipField"))
                    {
                        // Empty names are dropped, so "Title;;Owner" yields two tooltip fields.
                        tooltips = dataSource.DataSourceParams["ListToolTipField"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }




                    // The site is opened by URL and disposed afterwards. The scope makes
                    // SPServiceContext.Current inside it refer to this site's service context,
                    // which the metadata catalog lookup uses.
                    using (SPSite site = new Microsoft.SharePoint.SPSite(siteurl)) {
                        using (SPServiceContextScope scope = new SPServiceContextScope(SPServiceContext.GetContext(site))) {
                            BdcService service = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
                            IMetadataCatalog databaseBackedMetadataCatalog = service.GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
                            IEntity type = databaseBackedMetadataCatalog.GetEntity(ExternalNamespace, externalName);
                            // Only the first LOB system instance of the entity's system is used.
                            ILobSystemInstance instance = ((Microsoft.BusinessData.Infrastructure.Collections.IReadOnlyCollection<KeyValuePair<string, ILobSystemInstance>>)type.GetLobSystem().GetLobSystemInstances())[0].Value;
                            IMethodInstance methodInstance = ((IDataClass)type).GetMethodInstance("Read List", MethodInstanceType.Finder);
                            // The finder's default filters are passed unchanged, so every item it
                            // returns is read and the date-range filtering happens in the loop
                            // below.
                            using (IEntityInstanceEnumerator enumerator = type.FindFiltered(methodInstance.GetFilters(), instance))
                            {
                                while (enumerator.MoveNext())
                                {
                                    // MinValue marks a missing start date; such items are skipped
                                    // further down.
                                    DateTime starttmp = DateTime.MinValue;
                                    DateTime endTmp = DateTime.MinValue;
                                    if (enumerator.Current[ListStartDateField] != null)
                                    {

                                        // The value is cast straight to DateTime, so a field of
                                        // another type throws. The catch sits outside the loop, so
                                        // the rest of the read stops and only the items already
                                        // added are returned.
                                        starttmp = (DateTime)enumerator.Current[ListStartDateField];
                                        // ToLocalTime shifts UTC and unspecified values into the
                                        // server's time zone.
                                        starttmp = starttmp.ToLocalTime();
                                    }

                                    // With no end field configured, or a null end value, the item
                                    // gets zero length, ending at its start.
                                    if (!string.IsNullOrEmpty(ListEndDateField)) {
                                        if (enumerator.Current[ListEndDateField] != null)
                                        {
                                            endTmp = (DateTime)enumerator.Current[ListEndDateField];
                                            endTmp = endTmp.ToLocalTime();
                                        }
                                        else
                                        {
                                            endTmp = starttmp;
                                        }
                                    }
                                    else
                                    {
                                        endTmp = starttmp;
                                    }


                                    if (starttmp != DateTime.MinValue)
                                    {
                                        // Overlap test: keep the item when its start or end is on
                                        // or after the range start, and its start or end is on or
                                        // before the range end. For a March range, an item from
                                        // Feb 20 to Mar 5 passes both checks, while Feb 1 to Feb
                                        // 10 fails the first.
                                        if (starttmp >= start || endTmp >= start)
                                        {
                                            if (starttmp <= end || endTmp <= end)
                                            {

                                                CalendarItem temp = new CalendarItem();
                                                // Uid stays unset when the primary key value is
                                                // null.
                                                if (enumerator.Current[ListPrimaryKeyField] != null)
                                                {
                                                    temp.Uid = enumerator.Current[ListPrimaryKeyField].ToString();
                                                }




                                                // The format has no zero padding: hour 14, minute 5
                                                // and second 0 end the string as ".14.5.0".
                                                temp.StartDate = starttmp.ToString("yyyy.M.d.H.m.s");
                                                temp.EndDate = endTmp.ToString("yyyy.M.d.H.m.s");
                                                // CreateCalendarItemExtension is called once per
                                                // item to get the setting that carries this item's
                                                // display values.
                                                DataSourceSetting myds = DataSourceHelper.CreateCalendarItemExtension(dataSource);

                                                // For a read-only source, "Notmove" is set to "1"
                                                // unless the extension already has it.
                                                if (dataSource.IsReadOnly)
                                                {
                                                    if (!myds.DataSourceParams.ContainsKey("Notmove"))
                                                    {
                                                        myds.DataSourceParams.Add("Notmove", "1");
                                                    }
                                                }
                                                string timeString = "";

                                                bool ShowZeroesOnMultiday = false;
                                                if (dataSource.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                                                {
                                                    // bool.Parse accepts only "True" or "False" in any
                                                    // case; any other value throws and ends the read.
                                                    ShowZeroesOnMultiday = bool.Parse(dataSource.DataSourceParams["ShowZeroesOnMultiday"]);
                                                }

                                                bool ShowTimeString = false;
                                                if (dataSource.DataSourceParams.ContainsKey("ShowTimeString"))
                                                {
                                                    ShowTimeString = bool.Parse(dataSource.DataSourceParams["ShowTimeString"]);
                                                }
                                                if (ShowTimeString)
                                                {
                                                    // A timed item on a single day gets a full range
                                                    // from FormatTimeRange. A timed item spanning days
                                                    // shows only its start time.
                                                    if (temp.IsAllDay == false && starttmp.Date == endTmp.Date)
                                                    {
                                                        timeString = CalendarUtils.FormatTimeRange(starttmp, endTmp, ShowZeroesOnMultiday, timezoneKey);
                                                    }
                                                    else if (temp.IsAllDay == false)
                                                    {
                                                        // For culture names containing "en", "h:mm t" gives
                                                        // for example "2:05 P". After removing spaces and
                                                        // "A" and lowercasing, that becomes "2:05p", while
                                                        // "9:30 A" becomes "9:30".
                                                        if (CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0)
                                                        {
                                                            timeString += starttmp.ToString("h:mm t", CultureInfo.CurrentCulture);
                                                        }
                                                        else
                                                        {
                                                            timeString += starttmp.ToString("t", CultureInfo.CurrentCulture);
                                                        }
                                                        timeString = timeString.Replace(" ", "");
                                                        timeString = timeString.Replace("A", "");
                                                        timeString = timeString.ToLower();
                                                    }
                                                }

                                                // TimeString is always added, even when it is empty.
                                                myds.DataSourceParams.Add("TimeString", timeString);

                                                if (enumerator.Current[ListDisplayField] != null)
                                                {
                                                    temp.Title = enumerator.Current[ListDisplayField].ToString();
                                                }

                                                // Length in whole minutes with seconds ignored: 1
                                                // day, 2 hours and 15 minutes gives 1440 + 120 + 15
                                                // = 1575.
                                                int itemLength = ((endTmp - starttmp).Days * 24 * 60 + (endTmp - starttmp).Hours * 60 + (endTmp - starttmp).Minutes);

                                                // Defaults to 30 minutes. A MultiDayInterval value
                                                // of n, read from the extension rather than the data
                                                // source, gives 60 / n in integer division: 2 gives
                                                // 30, 3 gives 20, 4 gives 15. A value of 0 or a
                                                // non-number throws and ends the read.
                                                int interval = 30;
                                                if (myds.DataSourceParams.ContainsKey("MultiDayInterval"))
                                                {
                                                    int temptValue = int.Parse(myds.DataSourceParams["MultiDayInterval"]);
                                                    interval = 60 / temptValue;
                                                }
                                                // Items no longer than the interval, including
                                                // zero-length ones, are flagged as short.
                                                if (itemLength <= interval)
                                                {
                                                    myds.DataSourceParams.Add("ItemLengthIsMin", "1");

                                                    // For a short item the end time is replaced by the
                                                    // title, so "9:00 - 9:15" for an item titled
                                                    // "Standup" becomes "9:00 - Standup".
                                                    if (timeString.IndexOf(" - ") >= 0)
                                                    {
                                                        timeString = timeString.Substring(0, timeString.IndexOf(" - "));
                                                        timeString = timeString + " - " + temp.Title;
                                                        myds.DataSourceParams["TimeString"] = timeString;
                                                    }
                                                }
                                                else
                                                {
                                                    myds.DataSourceParams.Add("ItemLengthIsMin", "0");
                                                }

                                                // Each configured tooltip field becomes a name/value
                                                // pair. DateTime values are converted to local time
                                                // and formatted with the default ToString, and null
                                                // values become empty strings.
                                                List<TooltipItemClass> tooltipItems = new List<TooltipItemClass>();


                                                if (tooltips != null && tooltips.Length > 0)
                                                {
                                                    foreach (var item in tooltips)
                                                    {
                                                        TooltipItemClass temptitem = new TooltipItemClass();
                                                        temptitem.HasLocation = false;
                                                        temptitem.HasPicture = false;
                                                        temptitem.Name = item;
                                                        if (enumerator.Current[item] != null)
                                                        {
                                                            temptitem.Value = enumerator.Current[item].ToString();
                                                            if ((enumerator.Current[item]) is DateTime)
                                                            {
                                                                temptitem.Value = ((DateTime)enumerator.Current[item]).ToLocalTime().ToString();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            temptitem.Value = string.Empty;
                                                        }

                                                        tooltipItems.Add(temptitem);

                                                    }
                                                }

                                                JavaScriptSerializer oSerializer = new JavaScriptSerializer();
                                                // With no tooltip fields configured this serializes
                                                // an empty array, "[]".
                                                string sJSON = oSerializer.Serialize(tooltipItems.ToArray());

                                                myds.DataSourceParams.Add("TooltipField", sJSON);

                                                temp.Extensions = myds;


                                                schedule.Add(temp);

                                            }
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
                // The error is only traced, so callers cannot tell a failure from an empty range
                // except by the log.
                TraceLogger.WriteError(ex.ToString());
            }
            return schedule.ToArray();
        }

        
    }
}
