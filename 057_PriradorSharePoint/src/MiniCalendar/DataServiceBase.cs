/*
 * Serves a calendar front end by reading, creating, updating and deleting events across configured
 * data sources, and by tracking which sources each user has hidden. Each call carries a calendar
 * extension object that CalendarUtils turns into a DataSourceConfig. The methods loop over its
 * DataSources and dispatch on the DataSourceType string to the matching helper class. Loading
 * passes every returned CalendarItem through the abstract CreateDataSourceItem, so a derived
 * service decides the output shape. ChangeDataSourceVisibility writes a JSON list of hidden source
 * GUIDs into a per-user cookie, and LoadItemsInternal reads the same cookie key and skips those
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using Microsoft.SharePoint;
using System.Xml;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.Exchange.WebServices.Data;
using System.ServiceModel;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Xml.Linq;
using System.Diagnostics;
using Microsoft.SharePoint.Security;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// Сводное описание для DataService
    /// </summary>
    public abstract class DataServiceBase : System.Web.Services.WebService
    {
        /// <summary>
        /// Derived services turn one CalendarItem into their own client item type here, with source
        /// being the data source ID as a string. LoadItemsInternal casts the result to its T. A
        /// wrong type raises InvalidCastException, which that method's per-source catch logs, so
        /// the rest of that source's items are dropped.
        /// </summary>
        protected abstract object CreateDataSourceItem(CalendarItem item, string source);

        /// <summary>
        /// Runs once per application domain, before the first use of this type, and hooks a
        /// process-wide callback into ServicePointManager. It therefore affects every outgoing
        /// HTTPS request in the process that goes through that validation, not only calls made by
        /// this class.
        /// </summary>
        static DataServiceBase()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback
                += delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    // A certificate is accepted only when no SSL policy errors were reported. A
                    // name mismatch, chain error or missing certificate returns false, which fails
                    // the connection and writes a warning to the trace.
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                        return true;
                    Trace.WriteLine("Warning, untrusted certificate rejected");
                    return false;
                };
        }

        /// <summary>
        /// Load Calendar Items
        /// </summary>
        /// <param name="startDate">Start Period</param>
        /// <param name="endDate">End Period</param>
        /// <returns>Array of Databinder items</returns>
        protected virtual T[] LoadItemsInternal<T>(string startDate, string endDate, object calendarExtension)
        {
            // Create List for JSON items objects
            // Create Start-End Date Items

            TraceLogger.WriteError("VMC_StartLoading");

            // The current SharePoint context supplies the user ID that goes into the visibility
            // cookie key below.
            SPContext context = SPContext.Current;

            List<T> jsSchedulerItems = new List<T>();


            // Fallback range used when parsing fails: from now to one minute later. Any parse or
            // range error is swallowed. If only the end string fails, the parsed start is kept
            // together with this fallback end.
            DateTime StartDate = DateTime.Now;
            DateTime EndDate = DateTime.Now.AddMinutes(1);
            try
            {
                // Parts are read as year, month and day in that order, and any further parts are
                // ignored. The start is set to midnight, 00:00:00.
                string[] p = startDate.Split('.');
                StartDate = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), 0, 0, 0);
                p = endDate.Split('.');
                // The end is set to 23:59:59 of its day, so passing the same year.month.day for
                // both strings covers that whole day.
                EndDate = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), 23, 59, 59);
            }
            catch
            {
            }

            // The license lookup runs before any source is read. It swallows all of its own
            // exceptions, so loading continues whatever it finds.
            CheckLicnese();
            TraceLogger.WriteError("VMC_CheckedLic");


            // config.DataSources drives which sources are read. The same calendarExtension is
            // parsed again below as client settings JSON.
            DataSourceConfig config = CalendarUtils.DeserializeDataSourceConfig(calendarExtension);
            IList<DataSourceSetting> configurations = config.DataSources;

            List<Guid> hidenSources = new List<Guid>();
            JavaScriptSerializer s = new JavaScriptSerializer();
            ClientDataSourceConfig clientConfig = null;
            string userID = string.Empty;

            // calendarExtension arrives either as a two-element array (the settings JSON, then a
            // user ID string) or as the settings JSON alone.
            if (calendarExtension.GetType() == typeof(object[]))
            {
                clientConfig = s.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
                userID = ((object[])calendarExtension)[1].ToString();
            }
            else {
                clientConfig = s.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
            }

            // ExtraFormat is passed to every helper as the time format, and Localization only to
            // Exchange. Both stay empty when no client config was parsed.
            string localization = string.Empty;
            string timeFormat = string.Empty;
            if (clientConfig != null)
            {
                timeFormat = clientConfig.ExtraFormat;
                localization = clientConfig.Localization;
            }

            // The SharePoint user's numeric ID goes into the cookie key. With no web or no current
            // user it stays empty, and the key then ends in the underscore.
            string userIdString = string.Empty;
            if (context.Web != null && context.Web.CurrentUser != null)
            {
                int userId = context.Web.CurrentUser.ID;
                userIdString = userId.ToString();
            }

            // Same key shape as ChangeDataSourceVisibility builds: StorageId "cal1" and user 12
            // give "vc_cal1_12". The cookie holds a JSON array of the GUIDs of hidden sources.
            string cookieKey = string.Concat("vc_",clientConfig.StorageId,"_" , userIdString);
            HttpCookie visibilityCookie = HttpContext.Current.Request.Cookies[cookieKey];
            if (visibilityCookie != null) {
                hidenSources = s.Deserialize<List< Guid>>(visibilityCookie.Value);
             }

            if (configurations != null)
            {
                // This flag is threaded in and out of the SharePoint, SQL and Exchange helpers in
                // configuration order, so the value one returns is what the next of those
                // receives. The other source types neither receive nor change it.
                bool l_needRecalcFullList = false;
                foreach (DataSourceSetting dataSource in configurations)
                {
                    // A source is skipped when it has no parameters, when its "Enabled" parameter
                    // equals Boolean false's string form "False", or when the user hid it via the
                    // cookie.
                    if (dataSource.DataSourceParams.Count == 0)
                        continue;

                    if (dataSource.DataSourceParams["Enabled"] == false.ToString())
                        continue;
                    if (hidenSources != null && hidenSources.Contains(dataSource.ID)) 
                    {
                        continue;
                    }
                    
                        
                    // Dispatch compares the stored type string with enum member names. A type
                    // matching none of the branches contributes no items.
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        // Both GUID parameters are required. Without them the source is skipped
                        // with nothing logged.
                        if (dataSource.DataSourceParams.ContainsKey("SPListId")
                            && dataSource.DataSourceParams.ContainsKey("SPWebId"))
                        {
                            CalendarItem[] items = null;
                            // Turning CatchAccessDeniedException off makes an access-denied error
                            // surface as an exception that is caught and logged here, instead of
                            // going through SharePoint's own access-denied handling. The finally
                            // block restores the previous value even when the helper throws.
                            bool oldCatchAD = SPSecurity.CatchAccessDeniedException;
                            SPSecurity.CatchAccessDeniedException = false;
                            try
                            {
                                items = ListDataSourceHelper.GetCalendarItems(dataSource, new Guid(dataSource.DataSourceParams["SPWebId"]),
                                                                                   new Guid(dataSource.DataSourceParams["SPListId"]), StartDate, EndDate, l_needRecalcFullList, out l_needRecalcFullList, Server, timeFormat);
                                foreach (var item in items)
                                {
                                    // Each item is tagged with its source ID string, the same text
                                    // form that CreateItemInternal compares against.
                                    jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                                }
                            }
                            catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                            finally
                            {
                                SPSecurity.CatchAccessDeniedException = oldCatchAD;
                            }
                        }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
                    {
                        // Each source type sits in its own try block, so an exception from one
                        // source is logged and loading moves on to the next. Items a source added
                        // before failing stay in the result.
                        CalendarItem[] items = null;
                        try
                        {
                            items = SqlDataSourceHelper.GetCalendarItems(dataSource, StartDate, EndDate, l_needRecalcFullList, out l_needRecalcFullList, timeFormat);
                            foreach (var item in items)
                            {
                                jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
                    {
                        CalendarItem[] items = null;
                        DateTime _ExcStart, _ExcEnd;
                        try
                        {
                            // Exchange loading is timed from before the call until all its items
                            // are converted, and the elapsed milliseconds are logged with the
                            // source name. No timing line is written if the call throws.
                            _ExcStart = DateTime.Now;
                            items = ExchangeDataSourceHelper.GetCalendarItemsFromExchange(dataSource, StartDate, EndDate, l_needRecalcFullList, out l_needRecalcFullList, timeFormat, localization);
                            foreach (var item in items)
                            {
                                jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }

                            _ExcEnd = DateTime.Now;
                            TraceLogger.WriteError(string.Format("VMCExch. DSName: {0}. ServiceLoadingTime: {1}ms.", dataSource.Name, (_ExcEnd - _ExcStart).TotalMilliseconds.ToString()));
                        }
                        catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Xml.ToString())
                    {
                        CalendarItem[] items = null;
                        try
                        {
                            // XML, Google, external and SharePoint web-service sources receive
                            // only the range and the time format.
                            items = XmlCalendarSource.GetCalendarItems(dataSource, StartDate, EndDate, timeFormat);
                            foreach (var item in items)
                            {
                                jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
                    {
                        CalendarItem[] items = null;
                        try
                        {
                            items = GoogleDataSourceHelper.GetCalendarItems(dataSource, StartDate, EndDate, timeFormat);
                            foreach (var item in items)
                            {
                                jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.External.ToString())
                    {
                        CalendarItem[] items = null;
                        try
                        {
                            items = ExternalDataSourceHelper.GetCalendarItems(dataSource, StartDate, EndDate, timeFormat);
                            foreach (var item in items)
                            {
                                jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.SPWebService.ToString())
                    {
                        CalendarItem[] items = null;
                        try
                        {
                            items = CalendarListHelper.GetCalendarItems(dataSource, StartDate, EndDate, timeFormat);
                            foreach (var item in items)
                            {
                                jsSchedulerItems.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex) { TraceLogger.WriteError(ex.ToString()); }
                    }
                }
            }

            // Items come out in configuration order, and within a source in the order its helper
            // returned them. With no configured or visible sources the array is empty.
            return jsSchedulerItems.ToArray();
        }

        /// <summary>
        /// Create JSCalendarItem in data source
        /// </summary>
        /// <param name="title">Title of item</param>
        /// <param name="startDate">Start time as dot-separated string</param>
        /// <param name="endDate">End time as dot-separated string</param>
        /// <param name="description">description of item</param>
        /// <param name="isAllDay">All-Day event?</param>
        protected virtual void CreateItemInternal(string title, string startDate, string endDate, string description, bool isAllDay, object extentions, object calendarExtension)
        {
            // Dates here carry six dot-separated parts: year.month.day.hour.minute.second. On a
            // parse error the failing value, and any after it, keeps its fallback of now or now
            // plus one minute.
            DateTime Start = DateTime.Now;
            DateTime End = DateTime.Now.AddMinutes(1);
            try
            {
                string[] p = startDate.Split('.');
                Start = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5])); ;
                p = endDate.Split('.');
                End = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5]));
            }
            catch
            {
            }

            DataSourceConfig calendarSettings = CalendarUtils.DeserializeDataSourceConfig(calendarExtension);
            // extentions is the target source's ID, compared as text against each source's GUID,
            // and every matching source gets the new event. Only SharePoint list, SQL, Exchange
            // and Google sources write anything. Helper exceptions propagate to the caller.
            foreach (var dataSource in calendarSettings.DataSources)
            {
                if (dataSource.ID.ToString() == extentions.ToString())
                {
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        ListDataSourceHelper.CreateEventItem(dataSource, title, Start, End, description, isAllDay);
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
                    {
                        SqlDataSourceHelper.InsertSqlItem(dataSource, title, Start, End, description, isAllDay);
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
                    {
                        ExchangeDataSourceHelper.CreateExchangeItem(dataSource, title, Start, End, description, isAllDay);
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
                    {
                        GoogleDataSourceHelper.InsertCalendarEvent(dataSource, title, Start, End, description, isAllDay);
                    }
                }
            }
        }

        /// <summary>
        /// Update JSCalendarItem in data source
        /// </summary>
        /// <param name="uid">SP ListItem ID</param>
        /// <param name="title">Title of item</param>
        /// <param name="startDate">Start time as dot-separated string</param>
        /// <param name="endDate">End time as dot-separated string</param>
        /// <param name="description">description of item</param>
        /// <param name="isAllDay">All-Day event?</param>
        /// 
        protected virtual void UpdateItemInternal(string uid, string title, string startDate, string endDate, string description, bool isAllDay, object extentions, object calendarExtension)
        {
            // Uses the same six-part date form and fallbacks as CreateItemInternal.
            DateTime Start = DateTime.Now;
            DateTime End = DateTime.Now.AddMinutes(1);
            try
            {
                string[] p = startDate.Split('.');
                Start = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5])); ;
                p = endDate.Split('.');
                End = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5]));
            }
            catch
            {
            }

            // Unlike creation, extentions must be a dictionary like the JSON serializer produces,
            // with "ID" holding the source GUID. Any other value throws before a source is
            // touched.
            Dictionary<string, object> jsonExt = (Dictionary<string, object>)extentions;
            Guid extId = new Guid(jsonExt["ID"].ToString());

            // Optional per-item parameters that are passed only to the Exchange helper. The value
            // is null when the key is absent or its value is not a dictionary.
            Dictionary<string, object> lostrings = jsonExt.ContainsKey("DataSourceParams") ? jsonExt["DataSourceParams"] as Dictionary<string, object> : null;

            DataSourceConfig calendarSettings = CalendarUtils.DeserializeDataSourceConfig(calendarExtension);
            foreach (var dataSource in calendarSettings.DataSources)
            {
                if (dataSource.ID == extId)
                {
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        // SharePoint list items are addressed by an integer ID, so uid must parse
                        // as an int here. SQL, Exchange and Google receive uid unchanged as a
                        // string.
                        ListDataSourceHelper.UpdateEventItem(dataSource, int.Parse(uid), title, Start, End, description, isAllDay);
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
                    {
                        SqlDataSourceHelper.UpdateSqlItem(dataSource, uid, title, Start, End, description, isAllDay);
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
                    {
                        ExchangeDataSourceHelper.UpdateExchangeItem(dataSource, uid, title, Start, End, description, isAllDay, lostrings);
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
                    {
                        GoogleDataSourceHelper.UpdateCalendarEvent(dataSource, uid, title, Start, End, description, isAllDay);
                    }
                }
            }
        }


        /// <summary>
        /// Delete JSCalendarItem from the data source whose ID extentions carries
        /// </summary>
        /// <param name="uid">SP ListItem ID</param>
        public void DeleteItemInternal(string uid, object extentions, object calendarExtension)
        {
            // extentions must be a dictionary with an "ID" entry holding the source GUID, as in
            // UpdateItemInternal. A cast or key failure propagates.
            Guid extId = new Guid(((Dictionary<string, object>)extentions)["ID"].ToString());
            DataSourceConfig calendarSettings = CalendarUtils.DeserializeDataSourceConfig(calendarExtension);
            foreach (var dataSource in calendarSettings.DataSources)
            {
                // Only the source whose GUID matches is acted on, and only SharePoint list, SQL,
                // Exchange and Google types delete anything.
                if (dataSource.ID != extId)
                    continue;
                if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                {
                    // A uid that is not an integer throws FormatException to the caller.
                    ListDataSourceHelper.DeleteListItem(dataSource, int.Parse(uid));
                }
                else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
                {
                    SqlDataSourceHelper.DeleteSqlItem(dataSource, uid);
                }
                else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
                {
                    ExchangeDataSourceHelper.DeleteExchangeItem(dataSource, uid);
                }
                else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
                {
                    GoogleDataSourceHelper.DeleteCalendarEvent(dataSource, uid);
                }

            }
        }

        /// <summary>
        /// Resolves a license identifier from, in order, the session value, the request's Items
        /// entry "LicUid", and finally a call to LicensingHelper.IsTrial() followed by reading
        /// Items["LicUid"]. The result is written back to session so later requests take the first
        /// path.
        /// </summary>
        private void CheckLicnese()
        {
            string licUid = string.Empty;

            try
            {
                if (Session["LicenseStatus"] != null)
                {
                    licUid = (string)Session["LicenseStatus"];
                    // Copying the session value into Items shares it with the rest of this
                    // request. The Contains check avoids the duplicate-key exception that Add
                    // would throw.
                    if (!string.IsNullOrEmpty(licUid) && !HttpContext.Current.Items.Contains("LicUid"))
                    {
                        HttpContext.Current.Items.Add("LicUid", licUid);
                    }
                }
                if (String.IsNullOrEmpty(licUid))
                {
                    if (HttpContext.Current.Items.Contains("LicUid"))
                    {
                        licUid = HttpContext.Current.Items["LicUid"].ToString();
                    }
                }
                // If Items has no "LicUid" after IsTrial, the ToString call throws and the catch
                // ends the lookup without updating session. Lacking session state ends it the same
                // way.
                if (String.IsNullOrEmpty(licUid))
                {
                    LicensingHelper.IsTrial();
                    licUid = HttpContext.Current.Items["LicUid"].ToString();
                }
                Session["LicenseStatus"] = licUid;
            }
            catch { }
        }

        #region View Logic
        /// <summary>
        /// EnableSession gives this call access to session state. extension must be a dictionary
        /// with "ID". Only SharePoint list sources yield a tooltip; other types or no match return
        /// an empty string, and with repeated IDs the last match wins.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string LoadTooltip(object extension, object uid, object calendarExtension)
        {
            string retMessage = string.Empty;

            Dictionary<string, object> jsonExt = (Dictionary<string, object>)extension;
            Guid extId = new Guid(jsonExt["ID"].ToString());

            DataSourceConfig calendarSettings = CalendarUtils.DeserializeDataSourceConfig(calendarExtension);
            foreach (var dataSource in calendarSettings.DataSources)
            {
                if (dataSource.ID == extId)
                {
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        retMessage = ListDataSourceHelper.GetItemTooltip(dataSource, uid.ToString());
                    }

                }
            }

            return retMessage;
        }

        /// <summary>
        /// Returns true on success, false when no calendar extension was sent, or an OutcomePair of
        /// false and the exception text on any error, so callers must handle three result shapes.
        /// </summary>
        [WebMethod]
        public object ChangeDataSourceVisibility(string dsId, bool visible, object calendarExtension)
        {
            object result = true;
            try
            {
                SPContext context = SPContext.Current;

                if (calendarExtension == null)
                {
                    result = false;
                    return result;
                }

                JavaScriptSerializer jSerializer = new JavaScriptSerializer();
                ClientDataSourceConfig clientConfig = null;
                string userID = string.Empty;

                // Accepts the same two extension forms as LoadItemsInternal.
                if (calendarExtension.GetType() == typeof(object[]))
                {
                    clientConfig = jSerializer.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
                    userID = ((object[])calendarExtension)[1].ToString();
                }
                else {
                    clientConfig = jSerializer.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
                }

                string userIdString = string.Empty;
                if (context.Web != null && context.Web.CurrentUser != null)
                {
                    int userId = context.Web.CurrentUser.ID;
                    userIdString = userId.ToString();
                }
                
                // Built exactly like the key in LoadItemsInternal, so this method writes the
                // cookie that loading reads.
                string cookieKey = string.Concat("vc_", clientConfig.StorageId, "_", userIdString );

                HttpCookie visibilityCookie = HttpContext.Current.Request.Cookies[cookieKey];

                bool isCookieExisted = false;
                if (visibilityCookie != null)
                {
                    isCookieExisted = true;
                    if (!String.IsNullOrEmpty(visibilityCookie.Value))
                    {
                        // The hidden list is edited as a set: showing removes the GUID if present,
                        // and hiding adds it only if missing. For example, [A] hiding B becomes
                        // [A,B], and then showing A gives [B]. dsId must be GUID text, or the
                        // constructor throws into the outer catch.
                        List<Guid> hidenSources = jSerializer.Deserialize<List<Guid>>(visibilityCookie.Value);
                        Guid dsGuid = new Guid(dsId);
                        if (visible)
                        {
                            if (hidenSources.Contains(dsGuid))
                            {
                                hidenSources.Remove(dsGuid);
                            }
                        }
                        else
                        {
                            if (!hidenSources.Contains(dsGuid))
                            {
                                hidenSources.Add(dsGuid);
                            }
                        }
                        visibilityCookie.Value = jSerializer.Serialize(hidenSources);
                    }
                    else
                    {
                        // An existing but empty cookie is replaced by a fresh one. When showing,
                        // it stays without a value, so nothing is listed as hidden.
                        visibilityCookie = new HttpCookie(cookieKey);
                        if (!visible)
                        {
                            visibilityCookie.Value = jSerializer.Serialize(new List<Guid>() { new Guid(dsId) });
                        }
                    }
                }
                else
                {
                    // With no cookie in the request, a new one is created. It gets a value only
                    // when hiding, as a one-element list.
                    visibilityCookie = new HttpCookie(cookieKey);
                    if (!visible)
                    {
                        visibilityCookie.Value = jSerializer.Serialize(new List<Guid>() { new Guid(dsId) });
                    }
                }

                // Every call moves the expiry to 30 days from now, so a calendar that keeps being
                // used keeps its settings.
                visibilityCookie.Expires = DateTime.Now.AddDays(30);
                // Set replaces a response cookie of the same name, and Add appends a new one. The
                // choice follows whether the request carried the cookie.
                if (isCookieExisted)
                {
                    HttpContext.Current.Response.Cookies.Set(visibilityCookie);
                }
                else
                {
                    HttpContext.Current.Response.Cookies.Add(visibilityCookie);
                }
            }
            catch (Exception ex)
            {
                result = new OutcomePair<bool, string>(false, ex.ToString());
            }

            return result;
        }
        #endregion

    }

}
