/*
 * Gives the Calendar web part and its services their shared helpers. The data-source configuration
 * lives on a CalendarWebPart on the page, found by storage key through the shared-scope web part
 * manager. Converter and the script builders read it from there, and the save methods write a part
 * back. The SQL and Exchange helpers turn each DataSourceSetting's parameter dictionary into a
 * connection and read or change events. The cache, diagnostics and user classes are small wrappers
 * over HttpRuntime.Cache, the ULS service and SPSite.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// The Calendar's classes that its callers name and no copy defines (written from the calls): the web part's
    /// settings kept on its page (CalendarHelpers, Converter), the caches, the diagnostics writer, the user
    /// wrappers and the SQL and Exchange sources.
    /// </summary>
    public static class CalendarHelpers
    {
        /// <summary>The services run outside the part: the culture of the web, the default locale file.</summary>
        public static void SetDefaultLocale()
        {
            // The thread culture follows the web's language ID; with no SharePoint context the
            // thread keeps its current culture.
            if (SPContext.Current != null && SPContext.Current.Web != null)
                Thread.CurrentThread.CurrentCulture = new CultureInfo((int)SPContext.Current.Web.Language);
            // The default locale is written only when no localization is set for this request yet,
            // so an earlier choice wins.
            if (HttpContext.Current != null && !HttpContext.Current.Items.Contains(Utilities.CurrentLocalizationKey))
                SetCurrentLocalization("1033.English");
        }

        public static void SetCurrentLocalization(string localization) { Utilities.SetCurrentLocalization(localization); }

        /// <summary>The Calendar web part with this storage key on the page.</summary>
        internal static CalendarWebPart GetWebPart(Guid storageId, string pageUrl, SPContext context)
        {
            // The 'as' cast gives null when the part under this key is of another type.
            return context.Web.GetLimitedWebPartManager(pageUrl, PersonalizationScope.Shared).WebParts[storageId] as CalendarWebPart;
        }

        public static DataSourceConfig GetDataSourceConfig(Guid storageId, string pageUrl, SPContext context)
        {
            CalendarWebPart part = GetWebPart(storageId, pageUrl, context);
            return part == null ? null : part.DataSourceConfig;
        }

        public static string SaveDataSourceConfig(Guid storageId, string pageUrl, DataSourceConfigExt config, SPContext context)
        {
            // With no part under this key a new CalendarWebPart is created, so a save always ends
            // with a part on the page; the key comes back as a string.
            CalendarWebPart part = GetWebPart(storageId, pageUrl, context) ?? new CalendarWebPart();
            part.DataSourceConfig = config;
            return AddWebPartToPage(pageUrl, part, context).ToString();
        }

        public static void CopyDataSourceConfig(string pageUrl, Guid draftStorageId, Guid storageId, SPContext context)
        {
            CalendarWebPart draft = GetWebPart(draftStorageId, pageUrl, context), part = GetWebPart(storageId, pageUrl, context);
            if (draft != null && part != null) part.DataSourceConfig = draft.DataSourceConfig;
        }

        /// <summary>Puts the part on the page (it keeps its key if it is there) and returns its storage key.</summary>
        public static Guid AddWebPartToPage(string pageUrl, CalendarWebPart part, SPContext context)
        {
            SPLimitedWebPartManager manager = context.Web.GetLimitedWebPartManager(pageUrl, PersonalizationScope.Shared);
            // The part goes into the zone with an empty ID at position 0, and SaveChanges then
            // stores its properties, including the new config.
            manager.AddWebPart(part, "", 0);
            manager.SaveChanges(part);
            return part.StorageKey;
        }

        /// <summary>The part's sources for the page's script: "var PriradorCalendarDataSources = [{ID, Name, Type, Color}];".</summary>
        public static string GetDataSourcesScript(Guid storageId, string pageUrl, SPContext context)
        {
            DataSourceConfig config = GetDataSourceConfig(storageId, pageUrl, context);
            // No part, no config or no sources give an empty array, so the script is "var
            // PriradorCalendarDataSources = [];". A source without CalendarColor gets an empty
            // colour string.
            var sources = config == null || config.DataSources == null ? new List<object>()
                : config.DataSources.Select(d => (object)new { d.ID, d.Name, Type = d.DataSourceType, Color = d.DataSourceParams.ContainsKey("CalendarColor") ? d.DataSourceParams["CalendarColor"] : "" }).ToList();
            return "var PriradorCalendarDataSources = " + new JavaScriptSerializer().Serialize(sources) + ";";
        }

        /// <summary>The current locale file as a JSON object of its keys.</summary>
        public static string GetLocaleJson()
        {
            // This call runs before Items is read, and its result is not used. The fallback locale
            // is the same one SetDefaultLocale writes, and a missing resource entry serializes as
            // null.
            Utilities.GetLocalizedString(string.Empty);
            string locale = HttpContext.Current.Items[Utilities.CurrentLocalizationKey] as string ?? "1033.English";
            return new JavaScriptSerializer().Serialize(HttpContext.Current.Items["__PriradorCalendarResources_" + locale]);
        }
    }

    /// <summary>The client's calendar extension (the config JSON, or [config JSON, client id]) to the part's sources.</summary>
    public static class Converter
    {
        public static DataSourceConfig ParseDataSourceConfig(object calendarExtension, SPContext context)
        {
            // An object array carries the config JSON in element 0; any other value is used as the
            // JSON itself.
            object json = calendarExtension is object[] ? ((object[])calendarExtension)[0] : calendarExtension;
            ClientDataSourceConfig client = new JavaScriptSerializer().Deserialize<ClientDataSourceConfig>(json.ToString());
            DataSourceConfig config = CalendarHelpers.GetDataSourceConfig(client.StorageId, client.PageUrl, context);
            // A page with no matching part still gets a config, with an empty source list.
            return config ?? new DataSourceConfig { DataSources = new List<DataSourceSetting>() };
        }
    }

    /// <summary>Application-wide cache of computed values (CalendarCache in the callers' other name VCalendarCache).</summary>
    public class DataMemoryCache
    {
        public static DataMemoryCache Current { get; } = new DataMemoryCache();
        public object Get(string key) { return HttpRuntime.Cache[key]; }
        /// <summary>
        /// Insert replaces any entry with the same key. Entries expire 10 minutes after they are
        /// set, whether or not they are read.
        /// </summary>
        public void Set(string key, object value) { HttpRuntime.Cache.Insert(key, value, null, DateTime.Now.AddMinutes(10), Cache.NoSlidingExpiration); }
    }

    /// <summary>
    /// The hiding Current is a separate instance over the same HttpRuntime.Cache, so both classes
    /// see the same entries.
    /// </summary>
    public class VCalendarCache : DataMemoryCache { public static new VCalendarCache Current { get; } = new VCalendarCache(); }

    /// <summary>The diagnostics writer: a ULS line.</summary>
    public class CalendarDiagnosticsService
    {
        public enum EventLevel { Critical, Error, Warning, Monitorable, Information, Verbose }
        /// <summary>
        /// Packs the low byte of each character, with the first character in the highest position:
        /// "AB" gives 0x4142 (16706). Past four characters, the earliest ones shift out of the 32
        /// bits.
        /// </summary>
        public static uint ToFourCharCode(string code) { return code.Aggregate(0u, (c, ch) => (c << 8) | (byte)ch); }
        public void WriteSourcedMessage(uint id, EventLevel level, string source, string product, string area, string message)
        {
            // The trace is always written at Monitorable severity, whatever level is passed; area
            // becomes the category name.
            SPDiagnosticsService.Local.WriteTrace(id, new SPDiagnosticsCategory(area, TraceSeverity.Monitorable, EventSeverity.Warning), TraceSeverity.Monitorable, source + " " + product + ": " + message);
        }
    }

    /// <summary>The current user as the callers hold it: CurrentPincipal is the signed-in user.</summary>
    public class CurrentSPUser
    {
        public SPPrincipal CurrentPincipal { get; private set; }
        /// <summary>
        /// A null user gives null; otherwise the user becomes CurrentPincipal, which only this
        /// conversion sets.
        /// </summary>
        public static implicit operator CurrentSPUser(SPUser user) { return user == null ? null : new CurrentSPUser { CurrentPincipal = user }; }
    }

    /// <summary>A user token to open a web as that user: SPSite.OpenWeb(id, wrapper) (Guid.Empty: the root web).</summary>
    public class UserTokenWrapper
    {
        public UserTokenWrapper(SPUserToken token) { Token = token; }
        public SPUserToken Token { get; }
    }

    public static class UserTokenWrapperExtensions
    {
        public static SPWeb OpenWeb(this SPSite site, Guid webId, UserTokenWrapper wrapper)
        {
            // Reopens the same site collection under the wrapper's token, so the returned web
            // carries that user's permissions.
            SPSite asUser = new SPSite(site.ID, wrapper.Token);
            return webId == Guid.Empty ? asUser.OpenWeb() : asUser.OpenWeb(webId);
        }
    }

    /// <summary>Reads a list of a web by its ID (the colouring values of the Data tool part).</summary>
    public class GoogleCalendar
    {
        public SPList GetList(SPWeb web, Guid listId) { return web.Lists[listId]; }
    }

    /// <summary>A SQL table source (SqlServerName, SqlWinAuth, SqlUserName, SqlUserPassword, SqlDatabaseName, SqlTableName,
    /// SqlPKField, SqlOrderBy, and the list's ListDisplayField, ListStartDateField, ListEndDateField). Values go as parameters.</summary>
    public static class SqlDataSourceHelper
    {
        internal static string ConnectionString(DataSourceSetting setting)
        {
            IDictionary<string, string> p = setting.DataSourceParams;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder { DataSource = p["SqlServerName"], InitialCatalog = p["SqlDatabaseName"] };
            // bool.Parse accepts "true" or "false" in any case and throws on other text. Without
            // SqlWinAuth, the SQL login from SqlUserName and SqlUserPassword is used.
            if (p.ContainsKey("SqlWinAuth") && bool.Parse(p["SqlWinAuth"])) builder.IntegratedSecurity = true;
            else { builder.UserID = p["SqlUserName"]; builder.Password = p["SqlUserPassword"]; }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Brackets a configured table or column name and doubles any ']' inside it, so "a]b"
        /// becomes "[a]]b]".
        /// </summary>
        private static string Name(DataSourceSetting setting, string key) { return "[" + setting.DataSourceParams[key].Replace("]", "]]") + "]"; }

        private static int Execute(DataSourceSetting setting, string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString(setting)))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                // Values are bound in order as @p0, @p1 and so on, and a null value is sent as
                // DBNull; the return value is the affected-row count.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        public static CalendarEvent[] LoadEvents(DataSourceSetting setting, DateTime start, DateTime end, bool noDataMessageAdded, out bool noDataMessageAlreadyAdded, string titleFormat)
        {
            noDataMessageAlreadyAdded = noDataMessageAdded;
            List<CalendarEvent> events = new List<CalendarEvent>();
            // An event is kept when it overlaps the range: it starts on or before the range end
            // (@p1) and ends on or after the range start (@p0). Example: a range of day 10 to day
            // 20 keeps an event running from day 8 to day 11.
            string sql = string.Format("SELECT {0}, {1}, {2}, {3} FROM {4} WHERE {2} <= @p1 AND {3} >= @p0", Name(setting, "SqlPKField"), Name(setting, "ListDisplayField"),
                Name(setting, "ListStartDateField"), Name(setting, "ListEndDateField"), Name(setting, "SqlTableName"));
            using (SqlConnection connection = new SqlConnection(ConnectionString(setting)))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@p0", start);
                command.Parameters.AddWithValue("@p1", end);
                connection.Open();
                // Columns come back in SELECT order: key, title, start, end. Dates are formatted
                // as yyyy.MM.dd.HH.mm.ss, the same form the Exchange source uses, and a NULL date
                // fails the cast.
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        events.Add(new CalendarEvent { Uid = Convert.ToString(reader[0]), Title = Convert.ToString(reader[1]),
                            StartDate = ((DateTime)reader[2]).ToString("yyyy.MM.dd.HH.mm.ss"), EndDate = ((DateTime)reader[3]).ToString("yyyy.MM.dd.HH.mm.ss") });
            }
            return events.ToArray();
        }

        public static void InsertSqlItem(DataSourceSetting setting, string title, DateTime start, DateTime end, string description, bool isAllDay)
        {
            // Only title, start and end are written; the key column is left to the table, and
            // description and isAllDay are not stored.
            Execute(setting, string.Format("INSERT INTO {0} ({1}, {2}, {3}) VALUES (@p0, @p1, @p2)", Name(setting, "SqlTableName"), Name(setting, "ListDisplayField"),
                Name(setting, "ListStartDateField"), Name(setting, "ListEndDateField")), title, start, end);
        }

        public static void UpdateSqlItem(DataSourceSetting setting, string uid, string title, DateTime start, DateTime end, string description, bool isAllDay)
        {
            // uid binds to @p3 and is compared with the key column as it was passed in.
            Execute(setting, string.Format("UPDATE {0} SET {1} = @p0, {2} = @p1, {3} = @p2 WHERE {4} = @p3", Name(setting, "SqlTableName"), Name(setting, "ListDisplayField"),
                Name(setting, "ListStartDateField"), Name(setting, "ListEndDateField"), Name(setting, "SqlPKField")), title, start, end, uid);
        }

        public static void DeleteSqlItem(DataSourceSetting setting, string uid)
        {
            Execute(setting, string.Format("DELETE FROM {0} WHERE {1} = @p0", Name(setting, "SqlTableName"), Name(setting, "SqlPKField")), uid);
        }
    }

    /// <summary>An Exchange calendar source, through ExchangeHelper (ExchangeMailbox: the mailbox whose calendar is read).</summary>
    public static class ExchangeDataSourceHelper
    {
        private static FolderId Calendar(DataSourceSetting setting)
        {
            string mailbox = setting.DataSourceParams.ContainsKey("ExchangeMailbox") ? setting.DataSourceParams["ExchangeMailbox"] : null;
            // Without ExchangeMailbox, the default Calendar of the account the service uses;
            // otherwise the Calendar of the named mailbox.
            return string.IsNullOrEmpty(mailbox) ? new FolderId(WellKnownFolderName.Calendar) : new FolderId(WellKnownFolderName.Calendar, new Mailbox(mailbox));
        }

        public static CalendarEvent[] GetCalendarEvents(DataSourceSetting setting, DateTime start, DateTime end, bool noDataMessageAdded, out bool noDataMessageAlreadyAdded,
            string titleFormat, string localization, ClientDataSourceConfig clientConfig)
        {
            noDataMessageAlreadyAdded = noDataMessageAdded;
            ExchangeHelper helper = new ExchangeHelper(setting);
            string mailbox = setting.DataSourceParams.ContainsKey("ExchangeMailbox") ? setting.DataSourceParams["ExchangeMailbox"] : null;
            // Each appointment's unique ID becomes the event Uid, which update and delete later
            // bind by.
            return helper.GetAppointments(mailbox, start, end, setting).Select(a => new CalendarEvent { Uid = a.Id.UniqueId, Title = a.Subject, IsAllDay = a.IsAllDayEvent,
                StartDate = a.Start.ToString("yyyy.MM.dd.HH.mm.ss"), EndDate = a.End.ToString("yyyy.MM.dd.HH.mm.ss") }).ToArray();
        }

        public static void CreateExchangeAppointment(DataSourceSetting setting, string title, DateTime start, DateTime end, string description, bool isAllDay)
        {
            Appointment appointment = new Appointment(new ExchangeHelper(setting).Service) { Subject = title, Start = start, End = end, IsAllDayEvent = isAllDay, Body = description };
            // The appointment is saved into the folder from Calendar, so the mailbox setting
            // decides where it goes.
            appointment.Save(Calendar(setting));
        }

        public static void UpdateExchangeAppointment(DataSourceSetting setting, string uid, string title, DateTime start, DateTime end, string description, bool isAllDay, object parameters)
        {
            Appointment appointment = Appointment.Bind(new ExchangeHelper(setting).Service, new ItemId(uid));
            appointment.Subject = title;
            appointment.Start = start;
            appointment.End = end;
            appointment.IsAllDayEvent = isAllDay;
            // AlwaysOverwrite writes these fields even if the server copy changed after the bind;
            // the body keeps its previous value.
            appointment.Update(ConflictResolutionMode.AlwaysOverwrite);
        }

        public static void DeleteExchangeItem(DataSourceSetting setting, string uid)
        {
            // MoveToDeletedItems moves the item to Deleted Items rather than removing it for good.
            Appointment.Bind(new ExchangeHelper(setting).Service, new ItemId(uid)).Delete(DeleteMode.MoveToDeletedItems);
        }
    }
}
