/*
 * Reads, creates, updates and deletes calendar events through the Salesforce REST API, and
 * refreshes the OAuth access token when a call fails. Every operation reads the access token and
 * instance URL from the data source's DataSourceParams, and does nothing when either one is empty.
 * After any failed first request, RefreshAccessToken reopens the stored CalendarWebPart described
 * by the client config. It exchanges the saved refresh token for a new access token, writes that
 * token back into the web part and saves it, and the operation retries once with it. Loaded
 * records pass through AddEventFromRecord, which builds each CalendarEvent and its display
 * extensions. Failures are logged, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Newtonsoft.Json.Linq;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Stateless static helper; the only state shared between calls is the token stored in the web
    /// part and the process-wide ServicePointManager protocol setting.
    /// </summary>
    public class SalesforceDataSourceHelper
    {
        /// <summary>
        /// Returns events that overlap the window from minDate to maxData. The result is an empty
        /// array when credentials are missing, and a partial or empty one when an error stops
        /// processing part way.
        /// </summary>
        internal static CalendarEvent[] LoadSalesforceEvents(DataSourceSetting settings, DateTime minDate, DateTime maxData, string timeZone, ClientDataSourceConfig clientSettings)
        {
            var calendarItems = new List<CalendarEvent>();

            // Sets the TLS versions for the whole process before any request is made, so later
            // outgoing requests in the same process use this setting as well.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                   | SecurityProtocolType.Tls11
                   | SecurityProtocolType.Tls12;

            string accessToken = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceAccessToken"))
                accessToken = settings.DataSourceParams["SalesForceAccessToken"];

            string instanceUrl = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceInstanceUrl"))
                instanceUrl = settings.DataSourceParams["SalesForceInstanceUrl"];

            // Both values are needed to build the request URL and its Bearer header; when either
            // is empty the method skips the call and returns an empty array.
            if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(instanceUrl))
            {
                try
                {
                    // The WHERE clause matches three overlap cases with the UTC window: events
                    // inside it, events that start before it and end at or after its start, and
                    // events that start at or before its end and run past it. For a one-week
                    // window, an event from two days before the start until one day after it
                    // matches the second case.
                    var request = WebRequest.Create(string.Format("{0}/services/data/v32.0/query/?q=SELECT+Id,Subject,IsAllDayEvent,Location,ActivityDateTime,ActivityDate,StartDateTime,EndDateTime,Description,IsPrivate,IsRecurrence,RecurrenceActivityId,ReminderDateTime+FROM+Event+WHERE+IsDeleted=false+AND((StartDateTime>={1}+AND+EndDateTime<={2})OR(StartDateTime<{1}+AND+EndDateTime>={1})OR(StartDateTime<={2}+AND+EndDateTime>{2}))", instanceUrl, minDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), maxData.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))) as HttpWebRequest;
                    request.Method = "GET";
                    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                    HttpWebResponse response = null;
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                    }
                    catch
                    {
                        //try update access token
                        var newAccessToken = RefreshAccessToken(settings, clientSettings);
                        // Any exception from the first call, not only an expired-token reply,
                        // leads here. The request is rebuilt with the new token and tried once
                        // more, and a second failure is only logged.
                        if (!string.IsNullOrEmpty(newAccessToken))
                        {
                            accessToken = newAccessToken;

                            // A new HttpWebRequest is created because one whose GetResponse has
                            // already been called cannot be sent again.
                            request = WebRequest.Create(string.Format("{0}/services/data/v32.0/query/?q=SELECT+Id,Subject,IsAllDayEvent,Location,ActivityDateTime,ActivityDate,StartDateTime,EndDateTime,Description,IsPrivate,IsRecurrence,RecurrenceActivityId,ReminderDateTime+FROM+Event+WHERE+IsDeleted=false+AND((StartDateTime>={1}+AND+EndDateTime<={2})OR(StartDateTime<{1}+AND+EndDateTime>={1})OR(StartDateTime<={2}+AND+EndDateTime>{2}))", instanceUrl, minDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), maxData.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))) as HttpWebRequest;
                            request.Method = "GET";
                            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                            try
                            {
                                response = request.GetResponse() as HttpWebResponse;
                            }
                            catch(Exception ex)
                            {
                                Logger.LogError("VCalendar load salesforce events (probably refresh token is expired):" + ex.ToString());
                            }      
                        }
                        else
                        {
                            Logger.LogError("VCalendar load salesforce events: access token has not been updated.");
                        }
                    }

                    // When both attempts failed, response stays null and resultString stays empty.
                    // JObject.Parse then throws into the outer catch, which logs the error and
                    // returns an empty array.
                    var resultString = string.Empty;
                    if (response != null)
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                resultString = reader.ReadToEnd();
                            }
                        }
                    }

                    var o = JObject.Parse(resultString);

                    // Events arrive in the records array of the query result; a missing or empty
                    // array yields no events.
                    var items = o["records"] as JArray;
                    if (items != null && items.Count > 0)
                    {

                        foreach (var item in items)
                        {
                            // Each record is handed to AddEventFromRecord, which appends to
                            // calendarItems itself. An exception from one record ends the loop,
                            // but events already added are still returned.
                            AddEventFromRecord(settings, item, calendarItems, timeZone);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar load salesforce events: " + ex.ToString());
                }
            }

            return calendarItems.ToArray();
        }

        /// <summary>
        /// Turns one Salesforce Event record into a CalendarEvent, works out its time label,
        /// short-event flag, move lock and tooltip data, and appends it to calendarItems. Series
        /// master records are skipped.
        /// </summary>
        internal static void AddEventFromRecord(DataSourceSetting settings, JToken item, List<CalendarEvent> calendarItems, string timeZone)
        {
            //skip recurring event
            bool isRecurring = false;
            // TryParse on the string value leaves isRecurring false when the field is missing or
            // null, so such records are treated as single events.
            bool.TryParse((string)item["IsRecurrence"], out isRecurring);
            if (isRecurring)
                return;

            var calendarItem = new CalendarEvent();
            calendarItem.Uid = item["Id"].ToString();
            calendarItem.Title = item["Subject"].ToString();

            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MaxValue;
            // The JSON time is cast to DateTime and converted to the server's local time. Both the
            // stored dates and the time label use that local value, written in the dotted
            // year-to-second pattern.
            start = ((DateTime)item["StartDateTime"]).ToLocalTime();
            calendarItem.StartDate = start.ToString("yyyy.MM.dd.HH.mm.ss");

            end = ((DateTime)item["EndDateTime"]).ToLocalTime();

            // bool.Parse throws on anything but a boolean text value, and that exception reaches
            // the caller's catch and ends the loop over records.
            calendarItem.IsAllDay = bool.Parse(item["IsAllDayEvent"].ToString());

            calendarItem.EndDate = end.ToString("yyyy.MM.dd.HH.mm.ss");

            var timeString = string.Empty;
            bool showZero = false;
            // Both display options default to false when absent from the data source parameters; a
            // present but non-boolean value throws.
            if (settings.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                showZero = bool.Parse(settings.DataSourceParams["ShowZeroesOnMultiday"]);

            bool showTimeString = false;
            if (settings.DataSourceParams.ContainsKey("ShowTimeString"))
                showTimeString = bool.Parse(settings.DataSourceParams["ShowTimeString"]);

            if (showTimeString)
            {
                // Timed events that start and end on the same local day get a full range from
                // Utilities.FormatTimeRange. Multi-day timed events get only their start time, and
                // all-day events get no label.
                if (start.Date == end.Date && !calendarItem.IsAllDay)
                {
                    timeString = Utilities.FormatTimeRange(start, end, showZero, timeZone);
                }
                else if (!calendarItem.IsAllDay)
                {
                    // English cultures use "h:mm t", where t is the first letter of the AM/PM
                    // mark. Removing spaces and "A" and lowercasing turns 9:05 AM into "9:05" and
                    // 3:40 PM into "3:40p". Other cultures use their short time pattern.
                    timeString += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? start.ToString("h:mm t", CultureInfo.CurrentCulture) : start.ToString("t", CultureInfo.CurrentCulture);
                    timeString = timeString.Replace(" ", "");
                    timeString = timeString.Replace("A", "");
                    timeString = timeString.ToLower();
                }
            }

            // TimeString is added right after the extension object is created, so a later
            // short-event trim can overwrite it by key.
            var extensions = DataSourceHelper.CreateCalendarItemExtension(settings);
            extensions.DataSourceParams.Add("TimeString", timeString);

            // Whole minutes of the duration, with seconds dropped: 1 day, 2 hours and 15 minutes
            // gives 1440 + 120 + 15 = 1575.
            double minutes = (end - start).Days * 24 * 60 + (end - start).Hours * 60 + (end - start).Minutes;
            var minEventInterval = 30;
            // The short-event threshold defaults to 30 minutes. A MultiDayInterval of n sets it to
            // 60 / n using integer division, so 4 gives 15 and 2 gives 30, while 0 throws
            // DivideByZeroException.
            if (extensions.DataSourceParams.ContainsKey("MultiDayInterval"))
            {
                var intervalMinutes = int.Parse(extensions.DataSourceParams["MultiDayInterval"]);
                minEventInterval = 60 / intervalMinutes;
            }

            // Events no longer than the threshold are flagged short. When the label is a range
            // containing " - ", its end part is replaced by the title, so "9:00 - 9:15" becomes
            // "9:00 - Standup".
            if (minutes <= minEventInterval)
            {
                extensions.DataSourceParams.Add("ItemLengthIsMin", "1");
                if (timeString.IndexOf(" - ") >= 0)
                {
                    timeString = timeString.Substring(0, timeString.IndexOf(" - "));
                    timeString += " - " + calendarItem.Title;
                    extensions.DataSourceParams["TimeString"] = timeString;
                }
            }
            else
            {
                extensions.DataSourceParams.Add("ItemLengthIsMin", "0");
            }

            // A non-empty RecurrenceActivityId marks an occurrence of a series; such items are
            // flagged as recurring and cannot be moved.
            if (item["RecurrenceActivityId"] != null && !string.IsNullOrEmpty(item["RecurrenceActivityId"].ToString()))
            {
                //occurance of the recurring event
                extensions.DataSourceParams.Add("IsRec", "1");
                extensions.DataSourceParams.Add("Notmove", "1");
            }
            // Read-only data sources also lock every item. The ContainsKey check stops Add from
            // throwing when an occurrence already set Notmove.
            if (settings.IsReadOnly && !extensions.DataSourceParams.ContainsKey("Notmove"))
                extensions.DataSourceParams.Add("Notmove", "1");

            var tooltipItems = string.Empty;
            var itemsToToolTip = new List<TooltipItemClass>();
            var listToolTipFields = new List<string>();
            // ListToolTipField is a semicolon-separated list of field names; empty entries from
            // doubled or trailing separators are dropped.
            if (settings.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(settings.DataSourceParams["ListToolTipField"]))
            {
                string[] listFields = settings.DataSourceParams["ListToolTipField"].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                listToolTipFields.AddRange(listFields);
            }

            if (listToolTipFields.Count > 0)
            {
                foreach (var field in listToolTipFields)
                {
                    TooltipItemClass tooltipItem = new TooltipItemClass();
                    tooltipItem.IsAttachment = false;
                    tooltipItem.IsPicture = false;
                    tooltipItem.Name = field;
                    // Only Location and Description are filled from the record, as empty strings
                    // when the record has no value for them. Any other name still gets a tooltip
                    // entry, but no Value is assigned.
                    switch (field)
                    {
                        case "Location":
                            if (item["Location"] != null && !string.IsNullOrEmpty(item["Location"].ToString()))
                                tooltipItem.Value = item["Location"].ToString();
                            else
                                tooltipItem.Value = "";
                            break;
                        case "Description":
                            if (item["Description"] != null && !string.IsNullOrEmpty(item["Description"].ToString()))
                                tooltipItem.Value = item["Description"].ToString();
                            else
                                tooltipItem.Value = "";
                            break;
                    }
                    itemsToToolTip.Add(tooltipItem);
                }
                // The tooltip entries are stored as a JSON array string. When no fields are
                // configured, TooltipField is still added, as an empty string.
                var serializer = new JavaScriptSerializer();
                tooltipItems = serializer.Serialize(itemsToToolTip.ToArray());
            }
            extensions.DataSourceParams.Add("TooltipField", tooltipItems);
            calendarItem.Extensions = extensions;

            calendarItems.Add(calendarItem);
        }

        /// <summary>
        /// Returns a new access token, or null when the config is incomplete, the web part or
        /// refresh token is missing, or any step fails. On success the token is also saved in the
        /// web part's stored data source, but not in the settings object that was passed in.
        /// </summary>
        internal static string RefreshAccessToken(DataSourceSetting settings, ClientDataSourceConfig clientSettings)
        {
            string access_token = null;
            if (clientSettings != null)
            {
                // SiteId, StorageId and PageUrl together locate the stored web part; each one
                // missing ends the method with a log entry and null.
                if (string.IsNullOrEmpty(clientSettings.SiteId))
                {
                    Logger.LogError("VCalendar updating salesforce calendar access token: siteId is empty");
                    return access_token;
                }
                // A missing WebId is filled in from the current context's web, which changes the
                // caller's clientSettings object.
                if (string.IsNullOrEmpty(clientSettings.WebId))
                    clientSettings.WebId = SPContext.Current.Web.ID.ToString();
                
                if (clientSettings.StorageId == Guid.Empty)
                {
                    Logger.LogError("VCalendar updating salesforce calendar access token: storageId is empty");
                    return access_token;
                }
                if (string.IsNullOrEmpty(clientSettings.PageUrl))
                {
                    Logger.LogError("VCalendar updating salesforce calendar access token: pageUrl is empty");
                    return access_token;
                }

                try
                {
                    // The site is opened by its ID with the caller's identity, and the using
                    // blocks dispose the site and web on every path, including exceptions.
                    using (var site = new SPSite(new Guid(clientSettings.SiteId)))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            CalendarWebPart cwp = null;
                            SPLimitedWebPartManager wpManager;
                            var pageUrl = clientSettings.PageUrl;


                            // Unlike the attachment handler, the shared scope is tried here first,
                            // so the shared copy of the web part is the one whose token gets
                            // updated.
                            wpManager = web.GetLimitedWebPartManager(pageUrl, PersonalizationScope.Shared);
                            if (wpManager != null)
                                cwp = wpManager.WebParts[clientSettings.StorageId] as CalendarWebPart;
                            if (wpManager == null || cwp == null)
                            {
                                wpManager = web.GetLimitedWebPartManager(pageUrl, PersonalizationScope.User);
                                cwp = wpManager.WebParts[clientSettings.StorageId] as CalendarWebPart;
                            }

                            if (cwp != null)
                            {
                                if (cwp.DataSourceConfig != null && cwp.DataSourceConfig.DataSources != null && cwp.DataSourceConfig.DataSources.Count > 0)
                                {
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                   | SecurityProtocolType.Tls11
                                   | SecurityProtocolType.Tls12;
                                    // The stored data source with the same ID as the caller's
                                    // settings is used, so a refresh token saved in the web part
                                    // is read even if the in-memory settings are stale.
                                    DataSourceSetting googleCalendar = cwp.DataSourceConfig.DataSources.Where(x => x.ID == settings.ID).FirstOrDefault();
                                    if (googleCalendar != null)
                                    {
                                        if (googleCalendar.DataSourceParams.ContainsKey("SalesForceRefreshToken") && !string.IsNullOrEmpty(googleCalendar.DataSourceParams["SalesForceRefreshToken"]))
                                        {
                                            // Standard OAuth 2.0 refresh_token grant, sent as a
                                            // form-encoded POST to the Salesforce login endpoint.
                                            var request = WebRequest.Create("https://login.salesforce.com/services/oauth2/token") as HttpWebRequest;
                                            request.Method = "POST";
                                            request.ContentType = "application/x-www-form-urlencoded";

                                            var postData = string.Empty;
                                            postData = string.Format("grant_type=refresh_token&client_id={0}&client_secret={1}&refresh_token={2}", "YOUR_SALESFORCE_CLIENT_ID", "YOUR_SALESFORCE_CLIENT_SECRET", googleCalendar.DataSourceParams["SalesForceRefreshToken"]);

                                            var encoding = new UTF8Encoding();
                                            var bytes = encoding.GetBytes(postData);
                                            // ContentLength must equal the UTF-8 byte count, and
                                            // the body must be fully written and its stream closed
                                            // before GetResponse sends the request.
                                            request.ContentLength = bytes.Length;
                                            var target = request.GetRequestStream();
                                            target.Write(bytes, 0, bytes.Length);
                                            target.Close();

                                            // An error status from the token endpoint throws out
                                            // of GetResponse and reaches the catch below, so this
                                            // point is reached only with a successful reply.
                                            var response = request.GetResponse() as HttpWebResponse;
                                            var resultString = string.Empty;

                                            using (var stream = response.GetResponseStream())
                                            {
                                                using (var reader = new StreamReader(stream))
                                                {
                                                    resultString = reader.ReadToEnd();
                                                }
                                            }

                                            JObject o = JObject.Parse(resultString);
                                            if (o["access_token"] != null && !string.IsNullOrEmpty(o["access_token"].ToString()))
                                            {
                                                access_token = o["access_token"].ToString();
                                                // The new token is written into the stored data
                                                // source, and the loop puts that object back into
                                                // the list at the position with the same ID, first
                                                // match only.
                                                googleCalendar.DataSourceParams["SalesForceAccessToken"] = access_token;
                                                for (int i = 0; i < cwp.DataSourceConfig.DataSources.Count; i++)
                                                {
                                                    if (cwp.DataSourceConfig.DataSources[i].ID == settings.ID)
                                                    {
                                                        cwp.DataSourceConfig.DataSources[i] = googleCalendar;
                                                        break;
                                                    }
                                                }
                                                // Unsafe updates are enabled only around the save,
                                                // because SharePoint otherwise rejects writes made
                                                // during a GET request without a form digest.
                                                web.AllowUnsafeUpdates = true;
                                                wpManager.SaveChanges(cwp);
                                                web.Update();
                                                web.AllowUnsafeUpdates = false;
                                            }
                                            else
                                            {
                                                Logger.LogError("VCalendar updating salesforce calendar access token: access token not retrieved for calendar " + googleCalendar.Name);
                                            }
                                        }
                                        else
                                        {
                                            Logger.LogError("VCalendar updating salesforce calendar access token: refresh token not found for calendar " + googleCalendar.Name);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Logger.LogError("VCalendar updating salesforce calendar access token: calendar web part not found.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the lookup, the token call or the save ends here; the null
                    // return makes callers log that the token was not updated.
                    Logger.LogError("VCalendar updating salesforce calendar access token exception: " + ex.ToString());
                }
            }
            else
            {
                Logger.LogError("VCalendar updating salesforce calendar access token: client config is null");
            }
            return access_token;
        }

        /// <summary>
        /// Sends a PATCH to the event's sobject URL whose JSON body holds the UTC start, UTC end
        /// and all-day flag. A failed first call gets one retry after a token refresh.
        /// </summary>
        internal static void UpdateSalesforceEvent(DataSourceSetting settings, string eventId, string title, DateTime dateStart, DateTime dateEnd, string location, bool isAllDay, ClientDataSourceConfig clientSettings)
        {
            string accessToken = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceAccessToken"))
                accessToken = settings.DataSourceParams["SalesForceAccessToken"];

            string instanceUrl = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceInstanceUrl"))
                instanceUrl = settings.DataSourceParams["SalesForceInstanceUrl"];

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                   | SecurityProtocolType.Tls11
                   | SecurityProtocolType.Tls12;
            if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(instanceUrl))
            {
                try
                {
                    var request = WebRequest.Create(string.Format("{0}/services/data/v32.0/sobjects/Event/{1}", instanceUrl, eventId)) as HttpWebRequest;
                    request.Method = "PATCH";
                    request.ContentType = "application/json";
                    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                    var data = string.Empty;
                    // The body is built by string concatenation with UTC times in ISO form, and
                    // the flag is sent as lowercase "true" or "false" inside quotes.
                    data = "{\"StartDateTime\": \"" + dateStart.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"EndDateTime\": \"" + dateEnd.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"IsAllDayEvent\":\"" + isAllDay.ToString().ToLower() + "\"}";
                    var encoding = new UTF8Encoding();
                    var bytes = encoding.GetBytes(data);
                    request.ContentLength = bytes.Length;
                    var target = request.GetRequestStream();
                    target.Write(bytes, 0, bytes.Length);
                    target.Close();

                    HttpWebResponse response = null;
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                    }
                    catch
                    {
                        //try update access token
                        var newAccessToken = RefreshAccessToken(settings, clientSettings);
                        // The retry rebuilds the whole request, body included, because the first
                        // request's stream has been closed and the request cannot be sent again.
                        if (!string.IsNullOrEmpty(newAccessToken))
                        {
                            accessToken = newAccessToken;

                            request = WebRequest.Create(string.Format("{0}/services/data/v32.0/sobjects/Event/{1}", instanceUrl, eventId)) as HttpWebRequest;
                            request.Method = "PATCH";
                            request.ContentType = "application/json";
                            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                            data = string.Empty;
                            data = "{\"StartDateTime\": \"" + dateStart.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"EndDateTime\": \"" + dateEnd.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"IsAllDayEvent\":\"" + isAllDay.ToString().ToLower() + "\"}";
                             encoding = new UTF8Encoding();
                            bytes = encoding.GetBytes(data);
                            request.ContentLength = bytes.Length;
                             target = request.GetRequestStream();
                            target.Write(bytes, 0, bytes.Length);
                            target.Close();

                            try
                            {
                                response = request.GetResponse() as HttpWebResponse;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError("VCalendar save salesforce event (probably refresh token is expired):" + ex.ToString());
                            }
                        }
                        else
                        {
                            Logger.LogError("VCalendar save salesforce event: access token has not been updated.");
                        }
                    }

                    // Any status other than 200 has its response body read and logged. When both
                    // attempts failed, response is null, so this line throws into the outer catch
                    // and is logged there.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var resultReq = string.Empty;
                        using (var stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                resultReq = reader.ReadToEnd();
                            }
                        }
                        Logger.LogError("VCalendar update salesforce event failed: " + resultReq);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar update google event failed: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// POSTs a new Event holding UTC start, UTC end and Subject. A failed first call is retried
        /// once with a refreshed token, as in UpdateSalesforceEvent.
        /// </summary>
        internal static void CreateSalesforceEvent(DataSourceSetting settings, string title, DateTime dateStart, DateTime dateEnd, string location, bool isAllDay, ClientDataSourceConfig clientSettings)
        {
            string accessToken = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceAccessToken"))
                accessToken = settings.DataSourceParams["SalesForceAccessToken"];

            string instanceUrl = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceInstanceUrl"))
                instanceUrl = settings.DataSourceParams["SalesForceInstanceUrl"];

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                   | SecurityProtocolType.Tls11
                   | SecurityProtocolType.Tls12;

            if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(instanceUrl))
            {
                try
                {
                    // The URL is built once and reused for the retry, since only the token changes
                    // between attempts.
                    var createNewEventUrl = string.Format("{0}/services/data/v32.0/sobjects/Event", instanceUrl);

                    var request = WebRequest.Create(createNewEventUrl) as HttpWebRequest;
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                    var data = string.Empty;
                    // JavaScriptStringEncode escapes quotes, backslashes and control characters in
                    // the title, so a title containing quotation marks still gives a valid JSON
                    // string.
                    data = "{\"StartDateTime\": \"" + dateStart.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"EndDateTime\": \"" + dateEnd.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"Subject\":\"" + HttpUtility.JavaScriptStringEncode(title) + "\"}";
                    var encoding = new UTF8Encoding();
                    var bytes = encoding.GetBytes(data);
                    request.ContentLength = bytes.Length;
                    var target = request.GetRequestStream();
                    target.Write(bytes, 0, bytes.Length);
                    target.Close();

                    HttpWebResponse response = null;
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                    }
                    catch
                    {
                        //try update access token
                        var newAccessToken = RefreshAccessToken(settings, clientSettings);
                        if (!string.IsNullOrEmpty(newAccessToken))
                        {
                            accessToken = newAccessToken;

                            request = WebRequest.Create(createNewEventUrl) as HttpWebRequest;
                            request.Method = "POST";
                            request.ContentType = "application/json";
                            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                            data = string.Empty;
                            data = "{\"StartDateTime\": \"" + dateStart.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"EndDateTime\": \"" + dateEnd.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"Subject\":\"" + HttpUtility.JavaScriptStringEncode(title) + "\"}";
                            encoding = new UTF8Encoding();
                            bytes = encoding.GetBytes(data);
                            request.ContentLength = bytes.Length;
                            target = request.GetRequestStream();
                            target.Write(bytes, 0, bytes.Length);
                            target.Close();

                            try
                            {
                                response = request.GetResponse() as HttpWebResponse;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError("VCalendar create salesforce event (probably refresh token is expired):" + ex.ToString());
                            }
                        }
                        else
                        {
                            Logger.LogError("VCalendar create salesforce event: access token has not been updated.");
                        }
                    }

                    // Only a 200 status counts as success here; any other status has its response
                    // body read and logged.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var resultReq = string.Empty;
                        using (var stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                resultReq = reader.ReadToEnd();
                            }
                        }
                        Logger.LogError("VCalendar create salesforce event failed: " + resultReq);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar create salesforce event failed: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes the event by id with a DELETE request, retrying once with a refreshed token when
        /// the first call fails.
        /// </summary>
        internal static void DeleteSalesforceEvent(DataSourceSetting settings, string eventId, ClientDataSourceConfig clientSettings)
        {
            string accessToken = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceAccessToken"))
                accessToken = settings.DataSourceParams["SalesForceAccessToken"];

            string instanceUrl = string.Empty;
            if (settings.DataSourceParams.ContainsKey("SalesForceInstanceUrl"))
                instanceUrl = settings.DataSourceParams["SalesForceInstanceUrl"];

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                   | SecurityProtocolType.Tls11
                   | SecurityProtocolType.Tls12;
            if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(instanceUrl))
            {
                try
                {
                    var request = WebRequest.Create(string.Format("{0}/services/data/v32.0/sobjects/Event/{1}", instanceUrl, eventId)) as HttpWebRequest;
                    request.Method = "DELETE";
                    request.ContentType = "application/json";
                    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                    HttpWebResponse response = null;
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                    }
                    catch
                    {
                        //try update access token
                        var newAccessToken = RefreshAccessToken(settings, clientSettings);
                        if (!string.IsNullOrEmpty(newAccessToken))
                        {
                            accessToken = newAccessToken;

                            // The retry sets no content type, since a DELETE here carries no body.
                            request = WebRequest.Create(string.Format("{0}/services/data/v32.0/sobjects/Event/{1}", instanceUrl, eventId)) as HttpWebRequest;
                            request.Method = "DELETE";
                            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                            try
                            {
                                response = request.GetResponse() as HttpWebResponse;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError("VCalendar delete salesforce event (probably refresh token is expired):" + ex.ToString());
                            }
                        }
                        else
                        {
                            Logger.LogError("VCalendar delete salesforce event: access token has not been updated.");
                        }
                    }

                    // A delete counts as successful on either 204 or 200; any other status has its
                    // body read and logged.
                    if (response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.OK)
                    {
                        var resultReq = string.Empty;
                        using (var stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                resultReq = reader.ReadToEnd();
                            }
                        }
                        Logger.LogError("VCalendar delete salesforce event failed: " + resultReq);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("VCalendar create salesforce event failed: " + ex.ToString());
                }
            }
        }
    }
}
