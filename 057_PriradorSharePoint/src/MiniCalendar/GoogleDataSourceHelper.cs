/*
 * Reads and edits events in a Google Calendar through the GData calendar client, using the user
 * name, password and calendar id kept in a DataSourceSetting's DataSourceParams. GetCalendarItems
 * queries one date range and turns each remaining occurrence into a CalendarItem. Each item
 * carries a time string, a short-item flag, optional recurrence and no-move flags, and a JSON
 * tooltip. UpdateCalendarEvent and DeleteCalendarEvent fetch one entry by id and change or remove
 * it, while InsertCalendarEvent posts a new one. Each method signs in with its own new
 * CalendarService and shares no state, and the three write methods log failures through
 * TraceLogger instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.GData.Calendar;
using Google.GData.Client;
using Google.GData.Extensions;
using System.Web.Script.Serialization;
using System.Globalization;

namespace Prirador.SharePoint.MiniCalendar
{
    public class GoogleDataSourceHelper
    {
        /// <summary>
        /// Returns one item per occurrence in the range, after dropping cancelled entries and base
        /// occurrences that have a moved or cancelled instance. An empty feed gives an empty array.
        /// </summary>
        internal static CalendarItem[] GetCalendarItems(DataSourceSetting dss, DateTime startDate, DateTime endDate, string LocalizedMessage)
        {
            // A missing setting falls back to an empty string, and nothing checks these values
            // before they are passed to setUserCredentials.
            var calendarItems = new List<CalendarItem>();
            var username = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleUserName"))
            {
                username = dss.DataSourceParams["GoogleUserName"];
            }
            
            var password = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GooglePassword"))
            {
                password = dss.DataSourceParams["GooglePassword"];
            }

            var selectedCalendar = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                selectedCalendar = dss.DataSourceParams["GoogleSelectedCalendar"];
            }

            // The service is created and signed in for this call only; the constructor argument is
            // the application name the client library sends.
            var service = new CalendarService("PriradorAjaxMiniCalendarWebPart_");
            service.setUserCredentials(username, password);

            // The calendar id is placed into the private, full feed URL of the calendar.
            var query = new EventQuery(string.Format("https://www.google.com/calendar/feeds/{0}/private/full", selectedCalendar));
            // Asks for every entry in one feed, so the code reads a single feed and does no
            // paging.
            query.NumberToRetrieve = Int32.MaxValue;
            // RecurrenceStart and RecurrenceEnd bound the occurrences of recurring events, and
            // StartTime and EndTime bound the events, to the same window. One second is added so
            // that an end of 23:59:59 becomes the following midnight and the whole last day is
            // inside the window.
            query.RecurrenceStart = startDate;
            query.RecurrenceEnd = endDate.AddSeconds(1);
            query.StartTime = startDate;
            query.EndTime = endDate.AddSeconds(1);

            // Query errors are not caught in this method and reach the caller.
            var calendarFeed = service.Query(query);
            if (calendarFeed.Entries != null && calendarFeed.Entries.Count > 0)
            {
                //Recurring event handling
                var checkexceptions = new Dictionary<string, List<DateTime>>();

                // Entries whose ID has an "_" (moved or cancelled instances) are read first, so their
                // exceptions are recorded before the base recurring entry is expanded, wherever the feed
                // lists it.
                foreach (EventEntry entry in calendarFeed.Entries.Cast<EventEntry>().OrderBy(e => string.IsNullOrEmpty(e.EventId) || !e.EventId.Contains("_")))
                {
                    //Recurring event handling
                    if (!string.IsNullOrEmpty(entry.EventId) && entry.EventId.Contains("_"))
                    {
                        // Only ids that split into exactly two non-empty parts are used. The first
                        // part is taken as the base event's id and the second as the occurrence
                        // stamp, so "abc_20240515" gives base "abc" and 15 May 2024.
                        var split = entry.EventId.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                        if (split != null && split.Length == 2)
                        {
                            var baseId = split[0];
                            var occurence = DateTime.MinValue;
                            // The date-only form is tried first. A failed TryParseExact leaves
                            // DateTime.MinValue, which triggers the timed form, and if both fail
                            // no exception date is recorded.
                            DateTime.TryParseExact(split[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out occurence);
                            if (occurence == DateTime.MinValue)
                            {
                                DateTime.TryParseExact(split[1], "yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out occurence);
                            }
                            if (occurence != DateTime.MinValue)
                            {
                                if (!checkexceptions.ContainsKey(baseId))
                                {
                                    // Only the date part is kept, and each date is stored once per
                                    // base id, so any instance moved from or cancelled on a day
                                    // hides the base occurrence starting that day.
                                    checkexceptions.Add(baseId, new List<DateTime> { occurence.Date });
                                }
                                else if (!checkexceptions[baseId].Contains(occurence.Date))
                                {
                                    checkexceptions[baseId].Add(occurence.Date);
                                }
                            }
                        }
                    }

                    // Cancelled instances still come back in the feed. A cancelled instance has
                    // registered its exception above, so the base occurrence that day is hidden too;
                    // then it is skipped before it can become an item.
                    if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled") 
                    {
                        continue;
                    }       

                    // An entry with no times adds nothing; otherwise each When becomes its own
                    // item.
                    if (entry.Times != null && entry.Times.Count > 0)
                    {
                        //Recurring event handling
                        foreach (When eventTime in entry.Times)
                        {
                            // The lookup uses the entry's full EventId, while recorded keys are
                            // ids with no '_'. So only base entries are filtered here, by
                            // comparing the occurrence's start date; exception entries themselves
                            // are never skipped at this step.
                            if (checkexceptions.ContainsKey(entry.EventId))
                            {
                                var exceptionDays = checkexceptions[entry.EventId];
                                if (exceptionDays.Contains(eventTime.StartTime.Date)) 
                                {
                                    continue;
                                }
                            }

                            var calendarItem = new CalendarItem();
                            // All items from one entry share this Uid, so a recurring event yields
                            // several items with the same Uid.
                            calendarItem.Uid = entry.EventId;
                            calendarItem.Title = entry.Title.Text;
                            var startTime = eventTime.StartTime;
                            var endTime = eventTime.EndTime;
                            // Dates are written with dots, in 24-hour form and without zero
                            // padding, so 9:05 on 15 May 2024 becomes "2024.5.15.9.5.0".
                            calendarItem.StartDate = startTime.ToString("yyyy.M.d.H.m.s");
                            calendarItem.EndDate = endTime.ToString("yyyy.M.d.H.m.s");
                            calendarItem.IsAllDay = eventTime.AllDay;

                            #region Expand multyday event

                            var timeString = string.Empty;

                            var showZeroes = false;
                            // Both flags are read again for every occurrence. A value other than
                            // true or false in any letter case makes bool.Parse throw, and that is
                            // not caught here.
                            if (dss.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                            {
                                showZeroes = bool.Parse(dss.DataSourceParams["ShowZeroesOnMultiday"]);
                            }

                            var showTimeString = false;
                            if (dss.DataSourceParams.ContainsKey("ShowTimeString"))
                            {
                                showTimeString = bool.Parse(dss.DataSourceParams["ShowTimeString"]);
                            }

                            if (showTimeString)
                            {
                                // A timed event that starts and ends on the same date gets a
                                // start-to-end range. A timed event spanning dates gets only its
                                // start time, and an all-day event keeps an empty string.
                                if (!calendarItem.IsAllDay && eventTime.StartTime.Date == eventTime.EndTime.Date)
                                {
                                    timeString = CalendarUtils.FormatTimeRange(eventTime.StartTime, eventTime.EndTime, showZeroes, LocalizedMessage);
                                }
                                else
                                {
                                    if (!calendarItem.IsAllDay)
                                    {
                                        // Cultures whose lowercased name contains "en" use "h:mm
                                        // t", where t is the first letter of the AM/PM designator.
                                        // Removing spaces and "A" and lowercasing turns 9:05 AM
                                        // into "9:05" and 2:30 PM into "2:30p", while other
                                        // cultures use their short time pattern, such as "14:30".
                                        timeString += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") < 0 ? eventTime.StartTime.ToString("t", System.Globalization.CultureInfo.CurrentCulture) : eventTime.StartTime.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture);
                                        timeString = timeString.Replace(" ", "").Replace("A", "").ToLower();
                                    }
                                }
                            }

                            // The extension is built from dss for this occurrence, and the keys
                            // below are added to it: TimeString, ItemLengthIsMin, the optional
                            // IsRec and Notmove, and TooltipField.
                            var calDataSourceSettingsEx = DataSourceHelper.CreateCalendarItemExtension(dss);

                            calDataSourceSettingsEx.DataSourceParams.Add("TimeString", timeString);

                            // Gives the duration in whole minutes from the days, hours and minutes
                            // parts, dropping seconds: 1 day 2 hours 15 minutes gives 1440 + 120 +
                            // 15 = 1575.
                            var gdiException = ((TimeSpan)(endTime - startTime)).Days * 24 * 60
                           + (endTime - startTime).Hours * 60
                           + (endTime - startTime).Minutes;

                            // The short-item threshold defaults to 30 minutes. MultiDayInterval,
                            // read from the extension rather than dss, sets it to 60 / n by
                            // integer division: 2 gives 30, 3 gives 20 and 4 gives 15. A value of
                            // 0 throws DivideByZeroException, and a non-number makes int.Parse
                            // throw.
                            int MDInterval = 30;
                            if (calDataSourceSettingsEx.DataSourceParams.ContainsKey("MultiDayInterval"))
                            {
                                var inte = int.Parse(calDataSourceSettingsEx.DataSourceParams["MultiDayInterval"]);
                                MDInterval = 60 / inte;
                            }

                            // Items no longer than the threshold are flagged short. If their time
                            // string contains " - ", only the part before it is kept and the title
                            // is added, so "9:00 - 9:30" with title Standup becomes "9:00 -
                            // Standup".
                            if (gdiException <= MDInterval)
                            {
                                calDataSourceSettingsEx.DataSourceParams.Add("ItemLengthIsMin", "1");
                                if (timeString.IndexOf(" - ") >= 0)
                                {
                                    timeString = timeString.Substring(0, timeString.IndexOf(" - "));
                                    timeString = timeString + " - " + entry.Title.Text;
                                    calDataSourceSettingsEx.DataSourceParams["TimeString"] = timeString;
                                }
                            }
                            else
                            {
                                calDataSourceSettingsEx.DataSourceParams.Add("ItemLengthIsMin", "0");
                            }

                            #endregion


                            #region  Check recurrence

                            // Recurring entries get IsRec and Notmove set to 1. An exception while
                            // reading Recurrence is logged, and the item is still added without
                            // those flags.
                            try
                            {
                                var evRec = entry.Recurrence;

                                if (evRec != null)
                                {

                                    calDataSourceSettingsEx.DataSourceParams.Add("IsRec", "1");
                                    calDataSourceSettingsEx.DataSourceParams.Add("Notmove", "1");
                                }
                            }
                            catch (Exception ex)
                            {
                                TraceLogger.WriteError(ex.ToString());
                            }

                            // A read-only entry or read-only data source also gets Notmove. The
                            // ContainsKey check skips it when the recurrence step already set it,
                            // so the key is not added twice.
                            if (entry.ReadOnly || dss.IsReadOnly)
                            {
                                if (!calDataSourceSettingsEx.DataSourceParams.ContainsKey("Notmove"))
                                {
                                    calDataSourceSettingsEx.DataSourceParams.Add("Notmove", "1");
                                }
                            }
                            #endregion

                            #region tooltip

                            string jsonToolTip = string.Empty;
                            List<TooltipItemClass> tooltipCollection = new List<TooltipItemClass>();
                            List<string> tooltipContentFields = new List<string>();
                            // Tooltip field names come from ListToolTipField split on ';' with
                            // empty parts dropped, so "Location;;Notes" gives two names.
                            if (dss.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(dss.DataSourceParams["ListToolTipField"]))
                            {
                                string toolTipFields = dss.DataSourceParams["ListToolTipField"];

                                string[] seperatedToolTipFields = toolTipFields.Split((new string[] { ";" }), StringSplitOptions.RemoveEmptyEntries);
                                tooltipContentFields.AddRange(seperatedToolTipFields);

                            }

                            if (tooltipContentFields.Count > 0)
                            {
                                foreach (string item in tooltipContentFields)
                                {
                                    // Each listed name yields one entry with HasLocation and
                                    // HasPicture false. Only "Location" gets a Value: all
                                    // locations joined with ';', or an empty string when there are
                                    // none. Other names leave Value unset.
                                    TooltipItemClass tic = new TooltipItemClass();
                                    tic.HasLocation = false;
                                    tic.HasPicture = false;
                                    tic.Name = item;

                                    switch (item)
                                    {
                                        case "Location":

                                            if (entry.Locations != null && entry.Locations.Count > 0)
                                            {
                                                List<string> toolTipContents = new List<string>();

                                                foreach (Where val in entry.Locations)
                                                {
                                                    toolTipContents.Add(val.ValueString);
                                                }

                                                tic.Value = string.Join(";", toolTipContents.ToArray());

                                            }
                                            else
                                            {
                                                tic.Value = "";
                                            }
                                            break;
                                    }


                                    tooltipCollection.Add(tic);
                                }

                                // The entries are serialized as a JSON array. With no field names,
                                // TooltipField stays an empty string rather than an empty array.
                                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                                jsonToolTip = jsSerializer.Serialize(tooltipCollection.ToArray());

                            }

                            calDataSourceSettingsEx.DataSourceParams.Add("TooltipField", jsonToolTip);

                            #endregion

                            calendarItem.Extensions = calDataSourceSettingsEx;
                            calendarItems.Add(calendarItem);

                        }

                        
                    }

                    
                }
            }

            // Items come out in the order the sorted entries and their times were read.
            return calendarItems.ToArray();
        }

        /// <summary>
        /// Loads the entry by id and sets its title and the first time's all-day flag, start and
        /// end; any other times are left unchanged. Update runs only when the entry has at least
        /// one time, so a title change is not sent for an entry without times. An empty feed does
        /// nothing, and failures are logged and not rethrown.
        /// </summary>
        internal static void UpdateCalendarEvent(DataSourceSetting dss, string itemId, string Title, DateTime sDate, DateTime eDate, string sBody, bool allDayEvent)
        {
            var username = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleUserName"))
            {
                username = dss.DataSourceParams["GoogleUserName"];
            }

            var password = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GooglePassword"))
            {
                password = dss.DataSourceParams["GooglePassword"];
            }

            var selectedCalendar = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                selectedCalendar = dss.DataSourceParams["GoogleSelectedCalendar"];
            }

            var service = new CalendarService("PriradorAjaxMiniCalendarWebPart_");
            service.setUserCredentials(username, password);

            // Appending the item id to the feed URL fetches that single entry.
            var query = new EventQuery(string.Format("https://www.google.com/calendar/feeds/{0}/private/full/{1}", selectedCalendar, itemId));
            try
            {
                var calendarFeed = service.Query(query);
                if (calendarFeed.Entries != null && calendarFeed.Entries.Count > 0)
                {
                    var eventEntry = (EventEntry)calendarFeed.Entries[0];
                    eventEntry.Title.Text = Title;

                    if (eventEntry.Times != null && eventEntry.Times.Count > 0)
                    {
                        eventEntry.Times[0].AllDay = allDayEvent;
                        eventEntry.Times[0].StartTime = sDate;
                        eventEntry.Times[0].EndTime = eDate;
                        eventEntry.Update();
                    }
                }
            }
            catch(Exception ex)
            {
                TraceLogger.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a new entry from the title and one time span and posts it to the calendar's feed
        /// URI. A failure in the insert is logged and not rethrown.
        /// </summary>
        internal static void InsertCalendarEvent(DataSourceSetting dss,string Title, DateTime sdate, DateTime edate,string sBody,bool allDayEvent)
        {
            var username = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleUserName"))
            {
                username = dss.DataSourceParams["GoogleUserName"];
            }

            var password = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GooglePassword"))
            {
                password = dss.DataSourceParams["GooglePassword"];
            }

            var selectedCalendar = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                selectedCalendar = dss.DataSourceParams["GoogleSelectedCalendar"];
            }

            var service = new CalendarService("PriradorAjaxMiniCalendarWebPart_");
            service.setUserCredentials(username, password);

            var query = new EventQuery(string.Format("https://www.google.com/calendar/feeds/{0}/private/full", selectedCalendar));

            var entry = new EventEntry(Title);

            entry.Times.Add(new When(sdate, edate, allDayEvent));

            try
            {
                service.Insert(query.Uri, entry);
            }
            catch(Exception ex)
            {
                TraceLogger.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Fetches the entry by id and deletes the first one returned. An empty feed deletes
        /// nothing, and failures are logged and not rethrown.
        /// </summary>
        internal static void DeleteCalendarEvent(DataSourceSetting dss, string itemId)
        {
            var username = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleUserName"))
            {
                username = dss.DataSourceParams["GoogleUserName"];
            }

            var password = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GooglePassword"))
            {
                password = dss.DataSourceParams["GooglePassword"];
            }

            var selectedCalendar = string.Empty;
            if (dss.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                selectedCalendar = dss.DataSourceParams["GoogleSelectedCalendar"];
            }

            var service = new CalendarService("PriradorAjaxMiniCalendarWebPart_");
            service.setUserCredentials(username, password);

            var query = new EventQuery(string.Format("https://www.google.com/calendar/feeds/{0}/private/full/{1}", selectedCalendar, itemId));
            try
            {
                var calendarFeed = service.Query(query);
                if (calendarFeed.Entries != null && calendarFeed.Entries.Count > 0)
                {
                    var eventEntry = (EventEntry)calendarFeed.Entries[0];
                    eventEntry.Delete();
                }
            }
            catch(Exception ex)
            {
                TraceLogger.WriteError(ex.ToString());
            }
        }
    }
}
