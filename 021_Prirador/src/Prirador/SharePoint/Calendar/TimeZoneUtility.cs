/*
 * Turns a SharePoint time zone number into a .NET TimeZoneInfo by way of a fixed table.
 * GetTimeZoneInfo asks GetSPTimeZones for the table and finds the entry whose Id equals the
 * requested number. It then passes that entry's WindowsId to TimeZoneInfo.FindSystemTimeZoneById,
 * so the result depends on the time zones known to the machine running the code. SPTimeZoneInfo is
 * the plain record held in the table, pairing the SharePoint number with a display name and a
 * Windows identifier. No state is kept between calls: the table is rebuilt on every lookup, and
 * nothing has to be called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.SharePoint.Calendar
{
    #region SPTimeZoneInfo

    /// <summary>
    /// Contains time zone information which suitable for SharePoint.
    /// </summary>
    internal static class TimeZoneUtility
    {
        /// <summary>
        /// Get .NET TimeZoneInfo by SharePoint timezone id.
        /// </summary>
        /// <param name="timeZoneId">SharePoint TimeZone ID</param>
        /// <returns>.NET TimeZoneInfo Object</returns>
        internal static TimeZoneInfo GetTimeZoneInfo(int timeZoneId)
        {
            // The try block splits failures into two kinds. An unknown SharePoint number leaves as
            // ArgumentOutOfRangeException. Anything else raised while resolving the Windows zone
            // leaves wrapped in ApplicationException.
            try
            {
                // GetSPTimeZones builds a fresh set on each call, so every lookup allocates the
                // whole table and scans it in a linear pass. Where plus FirstOrDefault returns the
                // first entry with a matching Id, or null when there is none. For timeZoneId 10
                // the match is the Eastern Time entry, whose WindowsId is "Eastern Standard Time".
                var spTimeZoneInfo = GetSPTimeZones().Where(a => a.Id == timeZoneId).FirstOrDefault();
                // Null means no entry carries this number, for example 0 or any negative value,
                // since every Id in the table is positive.
                if (spTimeZoneInfo == null)
                {
                    // This exception is thrown inside the try. The clause below catches it and
                    // rethrows it, so callers see it as it is rather than inside the
                    // ApplicationException wrapper.
                    throw new ArgumentOutOfRangeException(string.Format("SPTimeZone with ID {0} does not exist", timeZoneId));
                }

                // FindSystemTimeZoneById looks the identifier up among the zones known to the
                // operating system. If the machine lacks it, the TimeZoneNotFoundException it
                // throws is turned into ApplicationException by the general catch. Example: 93
                // maps to "UTC", and the returned TimeZoneInfo is the system's UTC zone.
                return TimeZoneInfo.FindSystemTimeZoneById(spTimeZoneInfo.WindowsId);
            }
            catch (ArgumentOutOfRangeException)
            {
                // This clause must stay ahead of the catch for Exception, because catch clauses
                // are tested in order. Without it, the unknown-number error would be wrapped like
                // any other failure. The bare throw keeps the original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported as ApplicationException, such as
                // TimeZoneNotFoundException or InvalidTimeZoneException from the system lookup.
                // Its message puts "Error converting TimeZoneInfo: " before the original message,
                // and its InnerException holds the original exception for callers that need the
                // exact cause.
                throw new ApplicationException("Error converting TimeZoneInfo: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the known SharePoint time zones.
        /// </summary>
        /// <returns>SPTimeZoneInfo set</returns>
        private static HashSet<SPTimeZoneInfo> GetSPTimeZones()
        {
            // Each entry pairs a SharePoint time zone number with the label shown for it and the
            // Windows time zone identifier used for the lookup. Only Id and WindowsId take part in
            // GetTimeZoneInfo, and display names are never read there. SPTimeZoneInfo does not
            // override Equals or GetHashCode, so the HashSet compares entries by reference. It
            // would therefore keep two entries that shared an Id, and which one the lookup
            // returned would depend on the set's enumeration order. A new zone needs an Id that no
            // other entry uses.
            return new HashSet<SPTimeZoneInfo>{
                    new SPTimeZoneInfo() {Id = 39, DisplayName = "(UTC-12:00) International Date Line West", WindowsId = "Dateline Standard Time"},
                    new SPTimeZoneInfo() {Id = 95, DisplayName = "(UTC-11:00) Coordinated Universal Time-11", WindowsId = "UTC-11"},
                    new SPTimeZoneInfo() {Id = 16, DisplayName = "(UTC-11:00) Samoa", WindowsId = "Samoa Standard Time"},
                    new SPTimeZoneInfo() {Id = 15, DisplayName = "(UTC-10:00) Hawaii", WindowsId = "Hawaiian Standard Time"},
                    new SPTimeZoneInfo() {Id = 14, DisplayName = "(UTC-09:00) Alaska", WindowsId = "Alaskan Standard Time"},
                    new SPTimeZoneInfo() {Id = 13, DisplayName = "(UTC-08:00) Pacific Time (US and Canada)", WindowsId = "Pacific Standard Time"},
                    new SPTimeZoneInfo() {Id = 78, DisplayName = "(UTC-08:00) Baja California", WindowsId = "Pacific Standard Time (Mexico)"},
                    new SPTimeZoneInfo() {Id = 38, DisplayName = "(UTC-07:00) Arizona", WindowsId = "US Mountain Standard Time"},
                    new SPTimeZoneInfo() {Id = 77, DisplayName = "(UTC-07:00) Chihuahua, La Paz, Mazatlan", WindowsId = "Mountain Standard Time (Mexico)"},
                    new SPTimeZoneInfo() {Id = 12, DisplayName = "(UTC-07:00) Mountain Time (US and Canada)", WindowsId = "Mountain Standard Time"},
                    new SPTimeZoneInfo() {Id = 55, DisplayName = "(UTC-06:00) Central America", WindowsId = "Central America Standard Time"},
                    new SPTimeZoneInfo() {Id = 11, DisplayName = "(UTC-06:00) Central Time (US and Canada)", WindowsId = "Central Standard Time"},
                    new SPTimeZoneInfo() {Id = 37, DisplayName = "(UTC-06:00) Guadalajara, Mexico City, Monterrey", WindowsId = "Central Standard Time (Mexico)"},
                    new SPTimeZoneInfo() {Id = 36, DisplayName = "(UTC-06:00) Saskatchewan", WindowsId = "Canada Central Standard Time"},
                    new SPTimeZoneInfo() {Id = 35, DisplayName = "(UTC-05:00) Bogota, Lima, Quito", WindowsId = "SA Pacific Standard Time"},
                    new SPTimeZoneInfo() {Id = 10, DisplayName = "(UTC-05:00) Eastern Time (US and Canada)", WindowsId = "Eastern Standard Time"},
                    new SPTimeZoneInfo() {Id = 34, DisplayName = "(UTC-05:00) Indiana (East)", WindowsId = "US Eastern Standard Time"},
                    new SPTimeZoneInfo() {Id = 88, DisplayName = "(UTC-04:30) Caracas", WindowsId = "Venezuela Standard Time"},
                    new SPTimeZoneInfo() {Id = 91, DisplayName = "(UTC-04:00) Asuncion", WindowsId = "Paraguay Standard Time"},
                    new SPTimeZoneInfo() {Id = 9, DisplayName = "(UTC-04:00) Atlantic Time (Canada)", WindowsId = "Atlantic Standard Time"},
                    new SPTimeZoneInfo() {Id = 33, DisplayName = "(UTC-04:00) Georgetown, La Paz, Manaus, San Juan", WindowsId = "SA Western Standard Time"},
                    new SPTimeZoneInfo() {Id = 81, DisplayName = "(UTC-04:00) Cuiaba", WindowsId = "Central Brazilian Standard Time"},
                    new SPTimeZoneInfo() {Id = 65, DisplayName = "(UTC-04:00) Santiago", WindowsId = "Pacific SA Standard Time"},
                    new SPTimeZoneInfo() {Id = 28, DisplayName = "(UTC-03:30) Newfoundland", WindowsId = "Newfoundland Standard Time"},
                    new SPTimeZoneInfo() {Id = 8, DisplayName = "(UTC-03:00) Brasilia", WindowsId = "E. South America Standard Time"},
                    new SPTimeZoneInfo() {Id = 85, DisplayName = "(UTC-03:00) Buenos Aires", WindowsId = "Argentina Standard Time"},
                    new SPTimeZoneInfo() {Id = 32, DisplayName = "(UTC-03:00) Cayenne, Fortaleza", WindowsId = "SA Eastern Standard Time"},
                    new SPTimeZoneInfo() {Id = 60, DisplayName = "(UTC-03:00) Greenland", WindowsId = "Greenland Standard Time"},
                    new SPTimeZoneInfo() {Id = 90, DisplayName = "(UTC-03:00) Montevideo", WindowsId = "Montevideo Standard Time"},
                    new SPTimeZoneInfo() {Id = 96, DisplayName = "(UTC-02:00) Coordinated Universal Time-02", WindowsId = "UTC-02"},
                    new SPTimeZoneInfo() {Id = 30, DisplayName = "(UTC-02:00) Mid-Atlantic", WindowsId = "Mid-Atlantic Standard Time"},
                    new SPTimeZoneInfo() {Id = 29, DisplayName = "(UTC-01:00) Azores", WindowsId = "Azores Standard Time"},
                    new SPTimeZoneInfo() {Id = 53, DisplayName = "(UTC-01:00) Cape Verde Is.", WindowsId = "Cape Verde Standard Time"},
                    new SPTimeZoneInfo() {Id = 86, DisplayName = "(UTC) Casablanca", WindowsId = "Morocco Standard Time"},
                    new SPTimeZoneInfo() {Id = 93, DisplayName = "(UTC) Coordinated Universal Time", WindowsId = "UTC"},
                    new SPTimeZoneInfo() {Id = 2, DisplayName = "(UTC) Greenwich Mean Time : Dublin, Edinburgh, Lisbon, London", WindowsId = "GMT Standard Time"},
                    new SPTimeZoneInfo() {Id = 31, DisplayName = "(UTC) Monrovia, Reykjavik", WindowsId = "Greenwich Standard Time"},
                    new SPTimeZoneInfo() {Id = 4, DisplayName = "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", WindowsId = "W. Europe Standard Time"},
                    new SPTimeZoneInfo() {Id = 6, DisplayName = "(UTC+01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague", WindowsId = "Central Europe Standard Time"},
                    new SPTimeZoneInfo() {Id = 3, DisplayName = "(UTC+01:00) Brussels, Copenhagen, Madrid, Paris", WindowsId = "Romance Standard Time"},
                    new SPTimeZoneInfo() {Id = 57, DisplayName = "(UTC+01:00) Sarajevo, Skopje, Warsaw, Zagreb", WindowsId = "Central European Standard Time"},
                    new SPTimeZoneInfo() {Id = 69, DisplayName = "(UTC+01:00) West Central Africa", WindowsId = "W. Central Africa Standard Time"},
                    new SPTimeZoneInfo() {Id = 83, DisplayName = "(UTC+01:00) Windhoek", WindowsId = "Namibia Standard Time"},
                    new SPTimeZoneInfo() {Id = 79, DisplayName = "(UTC+02:00) Amman", WindowsId = "Jordan Standard Time"},
                    new SPTimeZoneInfo() {Id = 5, DisplayName = "(UTC+02:00) Athens, Bucharest, Istanbul", WindowsId = "GTB Standard Time"},
                    new SPTimeZoneInfo() {Id = 80, DisplayName = "(UTC+02:00) Beirut", WindowsId = "Middle East Standard Time"},
                    new SPTimeZoneInfo() {Id = 49, DisplayName = "(UTC+02:00) Cairo", WindowsId = "Egypt Standard Time"},
                    new SPTimeZoneInfo() {Id = 98, DisplayName = "(UTC+02:00) Damascus", WindowsId = "Syria Standard Time"},
                    new SPTimeZoneInfo() {Id = 50, DisplayName = "(UTC+02:00) Harare, Pretoria", WindowsId = "South Africa Standard Time"},
                    new SPTimeZoneInfo() {Id = 59, DisplayName = "(UTC+02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius", WindowsId = "FLE Standard Time"},
                    new SPTimeZoneInfo() {Id = 27, DisplayName = "(UTC+02:00) Jerusalem", WindowsId = "Israel Standard Time"},
                    new SPTimeZoneInfo() {Id = 7, DisplayName = "(UTC+02:00) Minsk", WindowsId = "E. Europe Standard Time"},
                    new SPTimeZoneInfo() {Id = 26, DisplayName = "(UTC+03:00) Baghdad", WindowsId = "Arabic Standard Time"},
                    new SPTimeZoneInfo() {Id = 100, DisplayName = "(UTC+03:00) Kaliningrad", WindowsId = "Kaliningrad Standard Time"},
                    new SPTimeZoneInfo() {Id = 74, DisplayName = "(UTC+03:00) Kuwait, Riyadh", WindowsId = "Arab Standard Time"},
                    new SPTimeZoneInfo() {Id = 56, DisplayName = "(UTC+03:00) Nairobi", WindowsId = "E. Africa Standard Time"},
                    new SPTimeZoneInfo() {Id = 25, DisplayName = "(UTC+03:30) Tehran", WindowsId = "Iran Standard Time"},
                    new SPTimeZoneInfo() {Id = 24, DisplayName = "(UTC+04:00) Abu Dhabi, Muscat", WindowsId = "Arabian Standard Time"},
                    new SPTimeZoneInfo() {Id = 54, DisplayName = "(UTC+04:00) Baku", WindowsId = "Azerbaijan Standard Time"},
                    new SPTimeZoneInfo() {Id = 51, DisplayName = "(UTC+04:00) Moscow, St. Petersburg, Volgograd", WindowsId = "Russian Standard Time"},
                    new SPTimeZoneInfo() {Id = 89, DisplayName = "(UTC+04:00) Port Louis", WindowsId = "Mauritius Standard Time"},
                    new SPTimeZoneInfo() {Id = 82, DisplayName = "(UTC+04:00) Tbilisi", WindowsId = "Georgian Standard Time"},
                    new SPTimeZoneInfo() {Id = 84, DisplayName = "(UTC+04:00) Yerevan", WindowsId = "Caucasus Standard Time"},
                    new SPTimeZoneInfo() {Id = 48, DisplayName = "(UTC+04:30) Kabul", WindowsId = "Afghanistan Standard Time"},
                    new SPTimeZoneInfo() {Id = 87, DisplayName = "(UTC+05:00) Islamabad, Karachi", WindowsId = "Pakistan Standard Time"},
                    new SPTimeZoneInfo() {Id = 47, DisplayName = "(UTC+05:00) Tashkent", WindowsId = "West Asia Standard Time"},
                    new SPTimeZoneInfo() {Id = 23, DisplayName = "(UTC+05:30) Chennai, Kolkata, Mumbai, New Delhi", WindowsId = "India Standard Time"},
                    new SPTimeZoneInfo() {Id = 66, DisplayName = "(UTC+05:30) Sri Jayawardenepura", WindowsId = "Sri Lanka Standard Time"},
                    new SPTimeZoneInfo() {Id = 62, DisplayName = "(UTC+05:45) Kathmandu", WindowsId = "Nepal Standard Time"},
                    new SPTimeZoneInfo() {Id = 71, DisplayName = "(UTC+06:00) Astana, Dhaka", WindowsId = "Central Asia Standard Time"},
                    new SPTimeZoneInfo() {Id = 58, DisplayName = "(UTC+06:00) Ekaterinburg", WindowsId = "Ekaterinburg Standard Time"},
                    new SPTimeZoneInfo() {Id = 61, DisplayName = "(UTC+06:30) Yangon (Rangoon)", WindowsId = "Myanmar Standard Time"},
                    new SPTimeZoneInfo() {Id = 22, DisplayName = "(UTC+07:00) Bangkok, Hanoi, Jakarta", WindowsId = "SE Asia Standard Time"},
                    new SPTimeZoneInfo() {Id = 46, DisplayName = "(UTC+07:00) Novosibirsk", WindowsId = "N. Central Asia Standard Time"},
                    new SPTimeZoneInfo() {Id = 45, DisplayName = "(UTC+08:00) Beijing, Chongqing, Hong Kong S.A.R., Urumqi", WindowsId = "China Standard Time"},
                    new SPTimeZoneInfo() {Id = 21, DisplayName = "(UTC+08:00) Kuala Lumpur, Singapore", WindowsId = "Singapore Standard Time"},
                    new SPTimeZoneInfo() {Id = 64, DisplayName = "(UTC+08:00) Krasnoyarsk", WindowsId = "North Asia Standard Time"},
                    new SPTimeZoneInfo() {Id = 73, DisplayName = "(UTC+08:00) Perth", WindowsId = "W. Australia Standard Time"},
                    new SPTimeZoneInfo() {Id = 75, DisplayName = "(UTC+08:00) Taipei", WindowsId = "Taipei Standard Time"},
                    new SPTimeZoneInfo() {Id = 94, DisplayName = "(UTC+08:00) Ulaanbaatar", WindowsId = "Ulaanbaatar Standard Time"},
                    new SPTimeZoneInfo() {Id = 63, DisplayName = "(UTC+09:00) Irkutsk", WindowsId = "North Asia East Standard Time"},
                    new SPTimeZoneInfo() {Id = 20, DisplayName = "(UTC+09:00) Osaka, Sapporo, Tokyo", WindowsId = "Tokyo Standard Time"},
                    new SPTimeZoneInfo() {Id = 72, DisplayName = "(UTC+09:00) Seoul", WindowsId = "Korea Standard Time"},
                    new SPTimeZoneInfo() {Id = 19, DisplayName = "(UTC+09:30) Adelaide", WindowsId = "Cen. Australia Standard Time"},
                    new SPTimeZoneInfo() {Id = 44, DisplayName = "(UTC+09:30) Darwin", WindowsId = "AUS Central Standard Time"},
                    new SPTimeZoneInfo() {Id = 18, DisplayName = "(UTC+10:00) Brisbane", WindowsId = "E. Australia Standard Time"},
                    new SPTimeZoneInfo() {Id = 76, DisplayName = "(UTC+10:00) Canberra, Melbourne, Sydney", WindowsId = "AUS Eastern Standard Time"},
                    new SPTimeZoneInfo() {Id = 43, DisplayName = "(UTC+10:00) Guam, Port Moresby", WindowsId = "West Pacific Standard Time"},
                    new SPTimeZoneInfo() {Id = 42, DisplayName = "(UTC+10:00) Hobart", WindowsId = "Tasmania Standard Time"},
                    new SPTimeZoneInfo() {Id = 70, DisplayName = "(UTC+10:00) Yakutsk", WindowsId = "Yakutsk Standard Time"},
                    new SPTimeZoneInfo() {Id = 41, DisplayName = "(UTC+11:00) Solomon Is., New Caledonia", WindowsId = "Central Pacific Standard Time"},
                    new SPTimeZoneInfo() {Id = 68, DisplayName = "(UTC+11:00) Vladivostok", WindowsId = "Vladivostok Standard Time"},
                    new SPTimeZoneInfo() {Id = 17, DisplayName = "(UTC+12:00) Auckland, Wellington", WindowsId = "New Zealand Standard Time"},
                    new SPTimeZoneInfo() {Id = 97, DisplayName = "(UTC+12:00) Coordinated Universal Time+12", WindowsId = "UTC+12"},
                    new SPTimeZoneInfo() {Id = 40, DisplayName = "(UTC+12:00) Fiji", WindowsId = "Fiji Standard Time"},
                    new SPTimeZoneInfo() {Id = 99, DisplayName = "(UTC+12:00) Magadan", WindowsId = "Magadan Standard Time"},
                    new SPTimeZoneInfo() {Id = 92, DisplayName = "(UTC+12:00) Petropavlovsk-Kamchatsky - Old", WindowsId = "Kamchatka Standard Time"},
                    new SPTimeZoneInfo() {Id = 67, DisplayName = "(UTC+13:00) Nuku'alofa", WindowsId = "Tonga Standard Time"}};
        }
    }

    /// <summary>
    /// A SharePoint time zone and its Windows time zone identifier.
    /// </summary>
    internal class SPTimeZoneInfo
    {
        /// <summary>
        /// The SharePoint time zone identifier.
        /// </summary>
        public int Id
        {
            // Id is the only value the lookup compares against the requested number, so it must be
            // unique across the table for the result to be predictable.
            get { return _Id; }
            // The setter is what the object initializers in GetSPTimeZones call to fill in each
            // entry.
            set { _Id = value; }
        }

        /// <summary>
        /// The display name of the time zone.
        /// </summary>
        public string DisplayName
        {
            // DisplayName is stored with each entry but GetTimeZoneInfo never reads it, so
            // changing it does not affect which TimeZoneInfo is returned.
            get { return _DisplayName; }
            set { _DisplayName = value; }
        }

        /// <summary>
        /// The Windows time zone identifier.
        /// </summary>
        public string WindowsId
        {
            // WindowsId must be a name that FindSystemTimeZoneById recognises on the host;
            // otherwise the lookup ends in ApplicationException rather than returning a zone.
            get { return _WindowsId; }
            set { _WindowsId = value; }
        }

        /// <summary>
        /// Fields hold their defaults, 0 and null, until the object initializer in the table
        /// assigns them. An entry without an Id would carry 0, which no other entry uses, so a
        /// request for 0 would then find it.
        /// </summary>
        private int _Id;
        private string _DisplayName;
        /// <summary>
        /// An entry left with a null WindowsId would make FindSystemTimeZoneById throw
        /// ArgumentNullException. That is not an ArgumentOutOfRangeException, so the general catch
        /// would wrap it as ApplicationException too.
        /// </summary>
        private string _WindowsId;
    }
    #endregion
}
