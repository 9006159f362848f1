/*
 * Connects the calendar component to a Google Calendar account. It builds an authorized
 * CalendarService from a settings dictionary, lists calendars, reads the events in a date range
 * into CalendarEvent objects, and creates, updates or deletes single events. The event methods
 * first read GoogleSelectedCalendar and GoogleAccessToken from DataSourceParams and skip all work
 * if either is missing or empty. Exceptions in GetCalendars and the event methods are logged and
 * swallowed, so callers get an empty or partial array, or no change, rather than an error.
 * SettingsTokenStore hands the same dictionary to the OAuth broker, so tokens are read from it on
 * authorize and written back to it when the library stores them.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.Json;
using System.Collections;
using Newtonsoft.Json.Linq;
using Google.Apis.Calendar.v3.Data;
using System.Web.Script.Serialization;
using System.Threading;

namespace Prirador.SharePoint.Calendar
{
    public class GoogleDataSourceHelper
    {
        /// <summary>
        /// Scopes requested on every authorize call; they cover reading the calendar list and
        /// writing events.
        /// </summary>
        static string[] Scopes = { CalendarService.Scope.CalendarEvents, CalendarService.Scope.Calendar };

        /// <summary>
        /// JSON bridge between the dictionary and the library's stored token object; the snake_case
        /// property names match the token field names, so a serialize/deserialize round trip maps
        /// fields by name.
        /// </summary>
        public class GoogleToken
        {
            public string access_token { get; set; }
            /// <summary>
            /// The dictionary keeps no token type or lifetime, so every token read back from the
            /// store reports these defaults.
            /// </summary>
            public string token_type { get; set; } = "Bearer";
            public int expires_in { get; set; } = 3599;
            public string refresh_token { get; set; }
            public string scope { get; set; }
            public string Issued { get; set; }
            public string IssuedUtc { get; set; }
        }
        /// <summary>
        /// Token store for the OAuth broker that keeps only the access and refresh token, as two
        /// entries in a string dictionary.
        /// </summary>
        public class SettingsTokenStore : Google.Apis.Util.Store.IDataStore
        {
            /// <summary>
            /// The caller's settings dictionary, held by reference, so StoreAsync writes land in
            /// the same DataSourceParams that GetSerivce was given.
            /// </summary>
            IDictionary<string, string> _values = null;
            public SettingsTokenStore(IDictionary<string, string> values)
            {
                _values = values;
            }
            /// <summary>
            /// Returns an already completed task; no dictionary entries are removed.
            /// </summary>
            public Task ClearAsync()
            {
                TaskCompletionSource<int> tsc = new TaskCompletionSource<int>();
                tsc.SetResult(0);
                return tsc.Task;
            }

            /// <summary>
            /// Completes at once with default(T); the key is ignored and both token entries stay in
            /// place.
            /// </summary>
            public Task DeleteAsync<T>(string key)
            {
                TaskCompletionSource<T> tsc = new TaskCompletionSource<T>();
                tsc.SetResult(default(T));
                return tsc.Task;
            }
            /// <summary>
            /// Ignores the key apart from the empty check, so every user name reads the same two
            /// entries. An empty key throws synchronously, while failures in the JSON round trip
            /// come back as a faulted task.
            /// </summary>
            public Task<T> GetAsync<T>(string key)
            {
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }
                TaskCompletionSource<T> tsc = new TaskCompletionSource<T>();

                try
                {
                    GoogleToken t = new GoogleToken();
                    // A missing entry becomes an empty string rather than null, so the token
                    // object always has both fields set.
                    t.access_token = _values.ContainsKey("GoogleAccessToken") ? _values["GoogleAccessToken"] : string.Empty;
                    t.refresh_token = _values.ContainsKey("GoogleRefreshToken") ? _values["GoogleRefreshToken"] : string.Empty;
                    // Serializing GoogleToken and deserializing as T fills whichever fields of T
                    // share the JSON names, such as access_token and refresh_token.
                    string s = NewtonsoftJsonSerializer.Instance.Serialize(t);

                    tsc.SetResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(s));
                }
                catch (Exception ex)
                {
                    tsc.SetException(ex);
                }
                return tsc.Task;
            }
            /// <summary>
            /// Keeps only the two token strings from whatever object the library stores,
            /// overwriting the dictionary entries. A serialization failure here throws
            /// synchronously instead of faulting the returned task.
            /// </summary>
            public Task StoreAsync<T>(string key, T value)
            {
                string s = NewtonsoftJsonSerializer.Instance.Serialize(value);
                GoogleToken t = NewtonsoftJsonSerializer.Instance.Deserialize<GoogleToken>(s);
                _values["GoogleAccessToken"] = t.access_token;
                _values["GoogleRefreshToken"] = t.refresh_token;

                TaskCompletionSource<T> tsc = new TaskCompletionSource<T>();
                tsc.SetResult(default(T));
                return tsc.Task;
            }
        }

        /// <summary>
        /// Maps each calendar-list entry to an Id and a Title (the calendar summary). Unlike the
        /// event methods, it calls the API without checking the selected calendar or token entries.
        /// On failure it logs, and the array holds only what was added before the error.
        /// </summary>
        internal static Calendar[] GetCalendars(DataSourceSetting dataSourceSetting)
        {
            List<Calendar> list = new List<Calendar>();

            try
            {
                // Create Google Calendar API service.
                CalendarService service = GetSerivce(dataSourceSetting.DataSourceParams);

                // get list of calendars
                var calendarList = service.CalendarList.List().Execute();
                // Guard keeps a null or empty Items list from throwing in the loop.
                if (calendarList.Items != null && calendarList.Items.Count > 0)
                {
                    foreach (var calendar in calendarList.Items)
                    {
                        list.Add(new Calendar() { Id = calendar.Id, Title = calendar.Summary });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("VCalendar load google events: " + ex.ToString());
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns an empty array without any API call unless both the selected calendar id and an
        /// access token are present. Recurring series are expanded into instances inside the
        /// window, and each event is converted by AddEventToList into the shared list.
        /// </summary>
        internal static CalendarEvent[] GetEvents(DataSourceSetting dataSourceSetting, DateTime start, DateTime end, string filter, ClientDataSourceConfig clientConfigs)
        {
            List<CalendarEvent> list = new List<CalendarEvent>();

            string calendarId = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                calendarId = dataSourceSetting.DataSourceParams["GoogleSelectedCalendar"];
            }
            string accessToken = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleAccessToken"))
            {
                accessToken = dataSourceSetting.DataSourceParams["GoogleAccessToken"];
            }
            if (!string.IsNullOrEmpty(calendarId) && !string.IsNullOrEmpty(accessToken))
            {
                try
                {
                    // Create Google Calendar API service.
                    CalendarService service = GetSerivce(dataSourceSetting.DataSourceParams);

                    // create get events request
                    EventsResource.ListRequest req = service.Events.List(calendarId);
                    // The window bounds limit results to events overlapping start..end, and
                    // SingleEvents asks the API to return recurring series as individual
                    // occurrences.
                    req.TimeMin = start;
                    req.TimeMax = end;
                    req.ShowDeleted = false;
                    req.SingleEvents = true;

                    // get events
                    Events events = req.Execute();
                    if (events.Items != null && events.Items.Count > 0)
                    {
                        foreach (Google.Apis.Calendar.v3.Data.Event g_event in events.Items)
                        {
                            // An event that still carries recurrence rules is replaced by its
                            // instances in the same window; continue skips adding the series event
                            // itself.
                            if (g_event.Recurrence != null && g_event.Recurrence.Count > 0)
                            {
                                EventsResource.InstancesRequest instanceRequst = service.Events.Instances(calendarId, g_event.Id);
                                instanceRequst.TimeMin = start;
                                instanceRequst.TimeMax = end;
                                instanceRequst.ShowDeleted = false;

                                Events evList = instanceRequst.Execute();
                                foreach (Google.Apis.Calendar.v3.Data.Event item in evList.Items)
                                {
                                    AddEventToList(dataSourceSetting, item, list, filter);
                                }
                                continue;
                            }

                            AddEventToList(dataSourceSetting, g_event, list, filter);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar load google events: " + ex.ToString());
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Converts one API event into a CalendarEvent and appends it to list; events with no
        /// summary or start are dropped. Exceptions, such as bad settings values, propagate to the
        /// caller's catch block in GetEvents.
        /// </summary>
        internal static void AddEventToList(DataSourceSetting dataSourceSetting, Google.Apis.Calendar.v3.Data.Event g_event,
            List<CalendarEvent> list, string filter)
        {
            CalendarEvent cEvent = new CalendarEvent();
            // Occurrences of a series take the series id, so every instance of one recurring event
            // shares the same Uid.
            cEvent.Uid = g_event.RecurringEventId != null ? g_event.RecurringEventId : g_event.Id;
            
            if (g_event.Summary == null || g_event.Start == null)
            {
                return;
            }

            cEvent.Title = g_event.Summary;
            
            var eventStart = g_event.Start;
            DateTime evStart = DateTime.MinValue;
            DateTime evEnd = DateTime.MaxValue;
            bool IsAllDay = false;
            // All-day events carry a date-only string; timed events carry DateTimeRaw with an
            // offset. Only the first 19 characters are parsed, so a raw value ending
            // "T09:30:00+01:00" yields 09:30 with the offset discarded.
            if (eventStart.Date != null && !String.IsNullOrEmpty(eventStart.Date))
            {
                evStart = DateTime.ParseExact(eventStart.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                IsAllDay = true;
            }
            else
            {
                evStart = DateTime.Parse(eventStart.DateTimeRaw.Substring(0, 19));
            }
            // Dates leave this method as dotted strings, for example 09:30:00 becomes
            // "...09.30.00" after the year, month and day.
            cEvent.StartDate = evStart.ToString("yyyy.MM.dd.HH.mm.ss");
                    
            var eventStartEnd = g_event.End;
            // The API's all-day end date is the day after the last day, so a one-day all-day event
            // spans 24 hours here. IsAllDay becomes true if either the start or the end is
            // date-only.
            if (eventStartEnd.Date != null && !String.IsNullOrEmpty(eventStartEnd.Date))
            {
                IsAllDay = true;
                evEnd = DateTime.ParseExact(eventStartEnd.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                evEnd = DateTime.Parse(eventStartEnd.DateTimeRaw.Substring(0, 19));          
            }
            cEvent.IsAllDay = IsAllDay;
            cEvent.EndDate = evEnd.ToString("yyyy.MM.dd.HH.mm.ss");

            string TimeString = "";
            var ShowZeroesOnMultiday = false;
            // bool.Parse accepts only "true" or "false" (any case); any other value throws and
            // aborts the whole GetEvents load.
            if (dataSourceSetting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
            {
                ShowZeroesOnMultiday = bool.Parse(dataSourceSetting.DataSourceParams["ShowZeroesOnMultiday"]);
            }
            var ShowTimeString = false;
            if (dataSourceSetting.DataSourceParams.ContainsKey("ShowTimeString"))
            {
                ShowTimeString = bool.Parse(dataSourceSetting.DataSourceParams["ShowTimeString"]);
            }
            if (ShowTimeString)
            {
                // Same-day timed events get a full range from Utilities.FormatTimeRange, multi-day
                // timed events get only their start time, and all-day events keep an empty string.
                if (!IsAllDay && (evStart.Date == evEnd.Date))
                {
                    TimeString = Utilities.FormatTimeRange(evStart, evEnd, ShowZeroesOnMultiday, filter);
                }
                else if (!IsAllDay)
                {
                    // Culture names containing "en" use "h:mm t", whose single-letter designator
                    // turns 9:30 PM into "9:30 P" and then "9:30p", and 9:30 AM into "9:30 A" and
                    // then "9:30". Only an uppercase A is removed, because ToLower runs last.
                    TimeString += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
                        ? evStart.ToString("h:mm t", CultureInfo.CurrentCulture)
                        : evStart.ToString("t", CultureInfo.CurrentCulture);

                    TimeString = TimeString.Replace(" ", "");
                    TimeString = TimeString.Replace("A", "");
                    TimeString = TimeString.ToLower();
                }
            }
                
            // Per-item display values travel to the client as string entries in this extension's
            // DataSourceParams.
            DataSourceSetting extension = DataSourceHelper.CreateCalendarItemExtension(dataSourceSetting);
            extension.DataSourceParams.Add("TimeString", TimeString);

            // Whole minutes between start and end, with seconds ignored; 09:00 to 09:45 gives 45.
            double dif = ((evEnd - evStart).Days * 24 * 60) + ((evEnd - evStart).Hours * 60) + (evEnd - evStart).Minutes; ;

            // The threshold defaults to 30 minutes; with MultiDayInterval n it becomes 60 / n in
            // integer division, so 4 gives 15 and 7 gives 8. A value of 0 throws
            // DivideByZeroException.
            int dayinterval = 30;
            if (extension.DataSourceParams.ContainsKey("MultiDayInterval"))
            {
                int multiDayInterval = int.Parse(extension.DataSourceParams["MultiDayInterval"]);
                dayinterval = 60 / multiDayInterval;
            }

            // Items no longer than the threshold are flagged as short. A range text "X - Y" is cut
            // to its start and followed by the title, giving "X - Title".
            if (dif <= dayinterval)
            {
                extension.DataSourceParams.Add("ItemLengthIsMin", "1");
                if (TimeString.IndexOf(" - ") >= 0)
                {
                    TimeString = TimeString.Substring(0, TimeString.IndexOf(" - "));
                    TimeString = TimeString + " - " + cEvent.Title;
                    extension.DataSourceParams["TimeString"] = TimeString;
                }
            }
            else
            {
                extension.DataSourceParams.Add("ItemLengthIsMin", "0");
            }

            // Occurrences of a recurring series get both IsRec and Notmove set to "1".
            if (g_event.RecurringEventId != null && !String.IsNullOrEmpty(g_event.RecurringEventId.ToString()))
            {
                extension.DataSourceParams.Add("IsRec", "1");
                extension.DataSourceParams.Add("Notmove", "1");
            }

            // The ContainsKey check is needed because Dictionary.Add throws when Notmove was
            // already added for a recurring occurrence.
            if (dataSourceSetting.IsReadOnly && !extension.DataSourceParams.ContainsKey("Notmove"))
            {
                extension.DataSourceParams.Add("Notmove", "1");
            }

            string tooltipParams = string.Empty;
            List<TooltipItemClass> tl = new List<TooltipItemClass>();
            List<string> li = new List<string>();
            
            if (dataSourceSetting.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(dataSourceSetting.DataSourceParams["ListToolTipField"]))
            {
                // Field names are semicolon-separated with empty segments dropped, so
                // "Location;;Description" yields two fields.
                string[] fields = dataSourceSetting.DataSourceParams["ListToolTipField"].Split(new string[1] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                li.AddRange(fields);
            }
            if (li.Count > 0)
            {
                foreach (string field in li)
                {
                    TooltipItemClass ti = new TooltipItemClass();
                    ti.IsAttachment = false;
                    ti.IsPicture = false;
                    ti.Name = field;
                    // Only Location and Description get values, with "" when the event has none;
                    // any other field name still yields an entry whose Value is left unset.
                    switch (field)
                    {
                        case "Location":
                            if (g_event.Location != null && !string.IsNullOrEmpty(g_event.Location))
                            {
                                ti.Value = g_event.Location;
                            }
                            else
                            {
                                ti.Value = "";
                            }
                            break;
                        case "Description":
                            if (g_event.Description != null && !string.IsNullOrEmpty(g_event.Description))
                            {
                                ti.Value = g_event.Description;
                            }
                            else
                            {
                                ti.Value = "";
                            }
                            break;
                        default: break;
                    }
                    tl.Add(ti);
                }

                JavaScriptSerializer oSerializer = new JavaScriptSerializer();
                // The tooltip list is sent as a JSON array; with no configured fields TooltipField
                // stays an empty string.
                tooltipParams = oSerializer.Serialize(tl.ToArray());
            }
            extension.DataSourceParams.Add("TooltipField", tooltipParams);
                
            cEvent.Extensions = extension;
            list.Add(cEvent);
        }

        /// <summary>
        /// Fetches the event by uid, replaces its summary, start and end, and sends the whole event
        /// back, so its other fields are kept. Nothing happens without a selected calendar and
        /// token, and failures are only logged.
        /// </summary>
        internal static void UpdateEvent(DataSourceSetting dataSourceSetting,
            string uid, string title, DateTime startDate, DateTime endDate, string filter,
            bool isReadOnly, ClientDataSourceConfig clientConfigs
            )
        {
            string calendarId = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                calendarId = dataSourceSetting.DataSourceParams["GoogleSelectedCalendar"];
            }
            string accessToken = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleAccessToken"))
            {
                accessToken = dataSourceSetting.DataSourceParams["GoogleAccessToken"];
            }
            if (!string.IsNullOrEmpty(calendarId) && !string.IsNullOrEmpty(accessToken))
            {
                try
                {
                    // Create Google Calendar API service.
                    CalendarService service = GetSerivce(dataSourceSetting.DataSourceParams);

                    // create get events request
                    var existEvent = service.Events.Get(calendarId, uid).Execute();
                    existEvent.Summary = title;
                    // The calendar is fetched only for its TimeZone. Times are written as
                    // wall-clock strings without an offset, so the API reads them in that zone
                    // whatever the DateTime's Kind.
                    var calendarRequest = service.Calendars.Get(calendarId).Execute();
                    EventDateTime start = new EventDateTime();
                    start.DateTimeRaw = startDate.ToString("yyyy-MM-dd'T'HH:mm:ss");
                    start.TimeZone = calendarRequest.TimeZone;
                    existEvent.Start = start;

                    EventDateTime end = new EventDateTime();
                    end.DateTimeRaw = endDate.ToString("yyyy-MM-dd'T'HH:mm:ss");
                    end.TimeZone = calendarRequest.TimeZone;
                    existEvent.End = end;
                    service.Events.Update(existEvent, calendarId, uid).Execute();
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar update google event failed: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Inserts a new timed event with the given title into the selected calendar, using the
        /// same wall-clock-plus-calendar-zone encoding as UpdateEvent. Nothing happens without a
        /// selected calendar and token, and failures are only logged.
        /// </summary>
        internal static void CreateEvent(DataSourceSetting dataSourceSetting,
            string title, DateTime startDate, DateTime endDate, string filter,
            bool isReadOnly, ClientDataSourceConfig clientConfigs)
        {
            string calendarId = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                calendarId = dataSourceSetting.DataSourceParams["GoogleSelectedCalendar"];
            }
            string accessToken = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleAccessToken"))
            {
                accessToken = dataSourceSetting.DataSourceParams["GoogleAccessToken"];
            }
            if (!string.IsNullOrEmpty(calendarId) && !string.IsNullOrEmpty(accessToken))
            {
                try
                {
                    // Create Google Calendar API service.
                    CalendarService service = GetSerivce(dataSourceSetting.DataSourceParams);

                    string calendarId1 = calendarId;
                    var calendarRequest = service.Calendars.Get(calendarId1).Execute();
                    //Create Event
                    Event newEvent = new Event();
                    newEvent.Summary = title;

                    EventDateTime start = new EventDateTime();
                    start.TimeZone = calendarRequest.TimeZone;
                    start.DateTimeRaw = startDate.ToString("yyyy-MM-dd'T'HH:mm:ss");

                    newEvent.Start = start;

                    EventDateTime end = new EventDateTime();
                    end.DateTimeRaw = endDate.ToString("yyyy-MM-dd'T'HH:mm:ss");
                    end.TimeZone = calendarRequest.TimeZone;
                    newEvent.End = end;
                    newEvent = service.Events.Insert(newEvent, calendarId1).Execute();
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar create google event failed: " + ex.ToString());
                }
            }
        }


        /// <summary>
        /// Deletes the event with the given uid from the selected calendar; an API error, such as
        /// an unknown id, is logged and not rethrown.
        /// </summary>
        internal static void DeleteEvent(DataSourceSetting dataSourceSetting,
            string uid,
            ClientDataSourceConfig clientConfigs)
        {
            string calendarId = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleSelectedCalendar"))
            {
                calendarId = dataSourceSetting.DataSourceParams["GoogleSelectedCalendar"];
            }
            string accessToken = string.Empty;
            if (dataSourceSetting.DataSourceParams.ContainsKey("GoogleAccessToken"))
            {
                accessToken = dataSourceSetting.DataSourceParams["GoogleAccessToken"];
            }
            if (!string.IsNullOrEmpty(calendarId) && !string.IsNullOrEmpty(accessToken))
            {
                try
                {
                    // Create Google Calendar API service.
                    CalendarService service = GetSerivce(dataSourceSetting.DataSourceParams);

                    string calendarId1 = calendarId;
                    service.Events.Delete(calendarId1, uid).Execute();
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar create google event failed: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The authorize call is blocked on with .Result, so it runs synchronously on the request
        /// thread. Tokens are read from and written to the given dictionary through SettingsTokenStore, so a
        /// refreshed token ends up in the component's settings.
        /// </summary>
        private static CalendarService GetSerivce(IDictionary<string, string> dataSourceSetting)
        {
            // "user" is the key handed to the store, which ignores it, so each call authorizes
            // with the two token entries of this dictionary. A new store, credential and service
            // are built on every call.
            UserCredential credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets
                {
                    ClientId = "YOUR_GOOGLE_CLIENT_ID",
                    ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET"
                },
                Scopes,
                            "user",
                            CancellationToken.None,
                            new SettingsTokenStore(dataSourceSetting)).Result;

            // Create Google Calendar API service.
            var service = new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "calendar.example"
            });
            return service;
        }
    }
}
