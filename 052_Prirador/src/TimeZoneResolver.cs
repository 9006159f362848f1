/*
 * Resolves an integer time zone id into a .NET TimeZoneInfo by looking it up in a hard-coded table
 * that pairs each id with a display name and a Windows system time zone id. GetTimeZoneById builds
 * the table through SPTimeZones and takes the first entry whose ID matches. It then hands that
 * entry's SystemTimeZoneId to TimeZoneInfo.FindSystemTimeZoneById, which reads the zones known to
 * the local machine. No state is kept between calls, because the table is rebuilt on every lookup,
 * so calls need no particular order. An unknown id surfaces as ArgumentOutOfRangeException, and
 * every other failure is wrapped in ApplicationException.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Static class with no fields: callers use only GetTimeZoneById, while SPTimeZones stays private
/// as its data source. The Name strings in the table are never read here; only ID and
/// SystemTimeZoneId take part in the lookup.
/// </summary>
internal static class TimeZoneResolver
{
    /// <summary>
    /// Returns the TimeZoneInfo for the given id or throws. Example: 4 finds the entry whose
    /// SystemTimeZoneId is W. Europe Standard Time and returns that system zone, and 76 gives AUS
    /// Eastern Standard Time. Both 107 and 41 resolve to the same Central Pacific Standard Time
    /// zone, because their entries carry the same system id. An id absent from the table, such as
    /// 0, 1 or any negative number, ends in ArgumentOutOfRangeException.
    /// </summary>
    internal static TimeZoneInfo GetTimeZoneById(int timeZoneId)
    {
        // The try block covers both the table lookup and the system lookup, so the two catch
        // clauses below decide how every exception from either step reaches the caller.
        try
        {
            // Linear scan over the freshly built set, where FirstOrDefault yields null when no ID
            // matches because TimeZoneEntry is a class. The set does not enforce unique IDs, so if
            // two entries ever shared one, which of them comes back would depend on HashSet
            // enumeration order, which is not specified.
            var spTimeZone = SPTimeZones().Where(item => item.ID == timeZoneId).FirstOrDefault();
            // Null here means only that the id is missing from the table; whether the machine
            // knows the matching zone is checked separately on the return line.
            if (spTimeZone == null)
            {
                // Thrown inside the try so that the catch clause for this exception type lets it
                // out unchanged rather than wrapping it.
                throw new ArgumentOutOfRangeException(string.Format("SPTimeZone with ID {0} does not exist", timeZoneId));
            }
            // FindSystemTimeZoneById looks the Windows id up among the zones known to the local
            // system. An id in the table that the machine lacks makes it throw
            // TimeZoneNotFoundException, and corrupt zone data makes it throw
            // InvalidTimeZoneException, and both end up wrapped below. A table entry is therefore
            // only usable on a host where its SystemTimeZoneId exists, and the offset and daylight
            // saving rules come from that system zone, not from the Name text.
            return TimeZoneInfo.FindSystemTimeZoneById(spTimeZone.SystemTimeZoneId);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A bare throw keeps the original stack trace. This clause has to sit before the
            // general Exception clause, which the compiler also requires. Without it, the
            // unknown-id error would be wrapped like any other failure. Any
            // ArgumentOutOfRangeException raised elsewhere in the try passes through the same way.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as those from FindSystemTimeZoneById, becomes an
            // ApplicationException whose message prefixes the inner message and whose
            // InnerException keeps the original, so callers catching ApplicationException can
            // still inspect the real cause. Example: a zone missing on the host yields a message
            // starting with Error converting TimeZoneInfo: followed by the
            // TimeZoneNotFoundException text.
            throw new ApplicationException("Error converting TimeZoneInfo: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Builds the lookup table of id, display name and Windows system time zone id. Each call
    /// creates new objects, so callers never get the same instances twice, and changing a returned
    /// entry affects no later lookup. The display names carry their UTC offset only as text that
    /// nothing here parses.
    /// </summary>
    private static HashSet<TimeZoneEntry> SPTimeZones()
    {
        // Uses the default equality comparer, and TimeZoneEntry does not override Equals or
        // GetHashCode, so entries are compared by reference. Every Add therefore succeeds even if
        // two entries shared an ID or a system id, and keeping IDs distinct is a rule this table
        // must follow whenever entries are added or edited. Entries may appear in any order, since
        // lookup goes by ID and not by position.
        HashSet<TimeZoneEntry> result = new HashSet<TimeZoneEntry>();
        //Id:39
        result.Add(new TimeZoneEntry { ID = 39, Name = "(UTC-12:00) International Date Line West", SystemTimeZoneId = "Dateline Standard Time" });

        //Id:95
        result.Add(new TimeZoneEntry { ID = 95, Name = "(UTC-11:00) Coordinated Universal Time-11", SystemTimeZoneId = "UTC-11" });

        //Id:16
        result.Add(new TimeZoneEntry { ID = 16, Name = "(UTC-11:00) Samoa", SystemTimeZoneId = "Samoa Standard Time" });

        //Id:15
        result.Add(new TimeZoneEntry { ID = 15, Name = "(UTC-10:00) Hawaii", SystemTimeZoneId = "Hawaiian Standard Time" });

        //Id:14
        result.Add(new TimeZoneEntry { ID = 14, Name = "(UTC-09:00) Alaska", SystemTimeZoneId = "Alaskan Standard Time" });

        //Id:13
        result.Add(new TimeZoneEntry { ID = 13, Name = "(UTC-08:00) Pacific Time (US and Canada)", SystemTimeZoneId = "Pacific Standard Time" });

        //Id:78
        result.Add(new TimeZoneEntry { ID = 78, Name = "(UTC-08:00) Baja California", SystemTimeZoneId = "Pacific Standard Time (Mexico)" });

        //Id:38
        result.Add(new TimeZoneEntry { ID = 38, Name = "(UTC-07:00) Arizona", SystemTimeZoneId = "US Mountain Standard Time" });

        //Id:77
        result.Add(new TimeZoneEntry { ID = 77, Name = "(UTC-07:00) Chihuahua, La Paz, Mazatlan", SystemTimeZoneId = "Mountain Standard Time (Mexico)" });

        //Id:12
        result.Add(new TimeZoneEntry { ID = 12, Name = "(UTC-07:00) Mountain Time (US and Canada)", SystemTimeZoneId = "Mountain Standard Time" });

        //Id:55
        result.Add(new TimeZoneEntry { ID = 55, Name = "(UTC-06:00) Central America", SystemTimeZoneId = "Central America Standard Time" });

        //Id:11
        result.Add(new TimeZoneEntry { ID = 11, Name = "(UTC-06:00) Central Time (US and Canada)", SystemTimeZoneId = "Central Standard Time" });

        //Id:37
        result.Add(new TimeZoneEntry { ID = 37, Name = "(UTC-06:00) Guadalajara, Mexico City, Monterrey", SystemTimeZoneId = "Central Standard Time (Mexico)" });

        //Id:36
        result.Add(new TimeZoneEntry { ID = 36, Name = "(UTC-06:00) Saskatchewan", SystemTimeZoneId = "Canada Central Standard Time" });

        //Id:35
        result.Add(new TimeZoneEntry { ID = 35, Name = "(UTC-05:00) Bogota, Lima, Quito", SystemTimeZoneId = "SA Pacific Standard Time" });

        //Id:10
        result.Add(new TimeZoneEntry { ID = 10, Name = "(UTC-05:00) Eastern Time (US and Canada)", SystemTimeZoneId = "Eastern Standard Time" });

        //Id:34
        result.Add(new TimeZoneEntry { ID = 34, Name = "(UTC-05:00) Indiana (East)", SystemTimeZoneId = "US Eastern Standard Time" });

        //Id:88
        result.Add(new TimeZoneEntry { ID = 88, Name = "(UTC-04:30) Caracas", SystemTimeZoneId = "Venezuela Standard Time" });

        //Id:91
        result.Add(new TimeZoneEntry { ID = 91, Name = "(UTC-04:00) Asuncion", SystemTimeZoneId = "Paraguay Standard Time" });

        //Id:9
        result.Add(new TimeZoneEntry { ID = 9, Name = "(UTC-04:00) Atlantic Time (Canada)", SystemTimeZoneId = "Atlantic Standard Time" });

        //Id:33
        result.Add(new TimeZoneEntry { ID = 33, Name = "(UTC-04:00) Georgetown, La Paz, Manaus, San Juan", SystemTimeZoneId = "SA Western Standard Time" });

        //Id:81
        result.Add(new TimeZoneEntry { ID = 81, Name = "(UTC-04:00) Cuiaba", SystemTimeZoneId = "Central Brazilian Standard Time" });

        //Id:65
        result.Add(new TimeZoneEntry { ID = 65, Name = "(UTC-04:00) Santiago", SystemTimeZoneId = "Pacific SA Standard Time" });

        //Id:28
        result.Add(new TimeZoneEntry { ID = 28, Name = "(UTC-03:30) Newfoundland", SystemTimeZoneId = "Newfoundland Standard Time" });

        //Id:8
        result.Add(new TimeZoneEntry { ID = 8, Name = "(UTC-03:00) Brasilia", SystemTimeZoneId = "E. South America Standard Time" });

        //Id:85
        result.Add(new TimeZoneEntry { ID = 85, Name = "(UTC-03:00) Buenos Aires", SystemTimeZoneId = "Argentina Standard Time" });

        //Id:32
        result.Add(new TimeZoneEntry { ID = 32, Name = "(UTC-03:00) Cayenne, Fortaleza", SystemTimeZoneId = "SA Eastern Standard Time" });

        //Id:60
        result.Add(new TimeZoneEntry { ID = 60, Name = "(UTC-03:00) Greenland", SystemTimeZoneId = "Greenland Standard Time" });

        //Id:90
        result.Add(new TimeZoneEntry { ID = 90, Name = "(UTC-03:00) Montevideo", SystemTimeZoneId = "Montevideo Standard Time" });

        //Id:96
        result.Add(new TimeZoneEntry { ID = 96, Name = "(UTC-02:00) Coordinated Universal Time-02", SystemTimeZoneId = "UTC-02" });

        //Id:30
        result.Add(new TimeZoneEntry { ID = 30, Name = "(UTC-02:00) Mid-Atlantic", SystemTimeZoneId = "Mid-Atlantic Standard Time" });

        //Id:29
        result.Add(new TimeZoneEntry { ID = 29, Name = "(UTC-01:00) Azores", SystemTimeZoneId = "Azores Standard Time" });

        //Id:53
        result.Add(new TimeZoneEntry { ID = 53, Name = "(UTC-01:00) Cape Verde Is.", SystemTimeZoneId = "Cape Verde Standard Time" });

        //Id:86
        result.Add(new TimeZoneEntry { ID = 86, Name = "(UTC) Casablanca", SystemTimeZoneId = "Morocco Standard Time" });

        //Id:93
        result.Add(new TimeZoneEntry { ID = 93, Name = "(UTC) Coordinated Universal Time", SystemTimeZoneId = "UTC" });

        //Id:2
        result.Add(new TimeZoneEntry { ID = 2, Name = "(UTC) Greenwich Mean Time : Dublin, Edinburgh, Lisbon, London", SystemTimeZoneId = "GMT Standard Time" });

        //Id:31
        result.Add(new TimeZoneEntry { ID = 31, Name = "(UTC) Monrovia, Reykjavik", SystemTimeZoneId = "Greenwich Standard Time" });

        //Id:4
        result.Add(new TimeZoneEntry { ID = 4, Name = "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", SystemTimeZoneId = "W. Europe Standard Time" });

        //Id:6
        result.Add(new TimeZoneEntry { ID = 6, Name = "(UTC+01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague", SystemTimeZoneId = "Central Europe Standard Time" });

        //Id:3
        result.Add(new TimeZoneEntry { ID = 3, Name = "(UTC+01:00) Brussels, Copenhagen, Madrid, Paris", SystemTimeZoneId = "Romance Standard Time" });

        //Id:57
        result.Add(new TimeZoneEntry { ID = 57, Name = "(UTC+01:00) Sarajevo, Skopje, Warsaw, Zagreb", SystemTimeZoneId = "Central European Standard Time" });

        //Id:69
        result.Add(new TimeZoneEntry { ID = 69, Name = "(UTC+01:00) West Central Africa", SystemTimeZoneId = "W. Central Africa Standard Time" });

        //Id:83
        result.Add(new TimeZoneEntry { ID = 83, Name = "(UTC+01:00) Windhoek", SystemTimeZoneId = "Namibia Standard Time" });

        //Id:79
        result.Add(new TimeZoneEntry { ID = 79, Name = "(UTC+02:00) Amman", SystemTimeZoneId = "Jordan Standard Time" });

        //Id:5
        result.Add(new TimeZoneEntry { ID = 5, Name = "(UTC+02:00) Athens, Bucharest, Istanbul", SystemTimeZoneId = "GTB Standard Time" });

        //Id:80
        result.Add(new TimeZoneEntry { ID = 80, Name = "(UTC+02:00) Beirut", SystemTimeZoneId = "Middle East Standard Time" });

        //Id:49
        result.Add(new TimeZoneEntry { ID = 49, Name = "(UTC+02:00) Cairo", SystemTimeZoneId = "Egypt Standard Time" });

        //Id:98
        result.Add(new TimeZoneEntry { ID = 98, Name = "(UTC+02:00) Damascus", SystemTimeZoneId = "Syria Standard Time" });

        //Id:50
        result.Add(new TimeZoneEntry { ID = 50, Name = "(UTC+02:00) Harare, Pretoria", SystemTimeZoneId = "South Africa Standard Time" });

        //Id:59
        result.Add(new TimeZoneEntry { ID = 59, Name = "(UTC+02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius", SystemTimeZoneId = "FLE Standard Time" });

        //Id:27
        result.Add(new TimeZoneEntry { ID = 27, Name = "(UTC+02:00) Jerusalem", SystemTimeZoneId = "Israel Standard Time" });

        //Id:7
        result.Add(new TimeZoneEntry { ID = 7, Name = "(UTC+02:00) Minsk", SystemTimeZoneId = "E. Europe Standard Time" });

        //Id:26
        result.Add(new TimeZoneEntry { ID = 26, Name = "(UTC+03:00) Baghdad", SystemTimeZoneId = "Arabic Standard Time" });

        //Id:100
        result.Add(new TimeZoneEntry { ID = 100, Name = "(UTC+03:00) Kaliningrad", SystemTimeZoneId = "Kaliningrad Standard Time" });

        //Id:74
        result.Add(new TimeZoneEntry { ID = 74, Name = "(UTC+03:00) Kuwait, Riyadh", SystemTimeZoneId = "Arab Standard Time" });

        //Id:56
        result.Add(new TimeZoneEntry { ID = 56, Name = "(UTC+03:00) Nairobi", SystemTimeZoneId = "E. Africa Standard Time" });

        //Id:25
        result.Add(new TimeZoneEntry { ID = 25, Name = "(UTC+03:30) Tehran", SystemTimeZoneId = "Iran Standard Time" });

        //Id:24
        result.Add(new TimeZoneEntry { ID = 24, Name = "(UTC+04:00) Abu Dhabi, Muscat", SystemTimeZoneId = "Arabian Standard Time" });

        //Id:54
        result.Add(new TimeZoneEntry { ID = 54, Name = "(UTC+04:00) Baku", SystemTimeZoneId = "Azerbaijan Standard Time" });

        //Id:51
        result.Add(new TimeZoneEntry { ID = 51, Name = "(UTC+04:00) Moscow, St. Petersburg, Volgograd", SystemTimeZoneId = "Russian Standard Time" });

        //Id:89
        result.Add(new TimeZoneEntry { ID = 89, Name = "(UTC+04:00) Port Louis", SystemTimeZoneId = "Mauritius Standard Time" });

        //Id:82
        result.Add(new TimeZoneEntry { ID = 82, Name = "(UTC+04:00) Tbilisi", SystemTimeZoneId = "Georgian Standard Time" });

        //Id:84
        result.Add(new TimeZoneEntry { ID = 84, Name = "(UTC+04:00) Yerevan", SystemTimeZoneId = "Caucasus Standard Time" });

        //Id:48
        result.Add(new TimeZoneEntry { ID = 48, Name = "(UTC+04:30) Kabul", SystemTimeZoneId = "Afghanistan Standard Time" });

        //Id:87
        result.Add(new TimeZoneEntry { ID = 87, Name = "(UTC+05:00) Islamabad, Karachi", SystemTimeZoneId = "Pakistan Standard Time" });

        //Id:47
        result.Add(new TimeZoneEntry { ID = 47, Name = "(UTC+05:00) Tashkent", SystemTimeZoneId = "West Asia Standard Time" });

        //Id:23
        result.Add(new TimeZoneEntry { ID = 23, Name = "(UTC+05:30) Chennai, Kolkata, Mumbai, New Delhi", SystemTimeZoneId = "India Standard Time" });

        //Id:66
        result.Add(new TimeZoneEntry { ID = 66, Name = "(UTC+05:30) Sri Jayawardenepura", SystemTimeZoneId = "Sri Lanka Standard Time" });

        //Id:62
        result.Add(new TimeZoneEntry { ID = 62, Name = "(UTC+05:45) Kathmandu", SystemTimeZoneId = "Nepal Standard Time" });

        //Id:71
        result.Add(new TimeZoneEntry { ID = 71, Name = "(UTC+06:00) Astana, Dhaka", SystemTimeZoneId = "Central Asia Standard Time" });

        //Id:58
        result.Add(new TimeZoneEntry { ID = 58, Name = "(UTC+06:00) Ekaterinburg", SystemTimeZoneId = "Ekaterinburg Standard Time" });

        //Id:61
        result.Add(new TimeZoneEntry { ID = 61, Name = "(UTC+06:30) Yangon (Rangoon)", SystemTimeZoneId = "Myanmar Standard Time" });

        //Id:22
        result.Add(new TimeZoneEntry { ID = 22, Name = "(UTC+07:00) Bangkok, Hanoi, Jakarta", SystemTimeZoneId = "SE Asia Standard Time" });

        //Id:46
        result.Add(new TimeZoneEntry { ID = 46, Name = "(UTC+07:00) Novosibirsk", SystemTimeZoneId = "N. Central Asia Standard Time" });

        //Id:45
        result.Add(new TimeZoneEntry { ID = 45, Name = "(UTC+08:00) Beijing, Chongqing, Hong Kong S.A.R., Urumqi", SystemTimeZoneId = "China Standard Time" });

        //Id:21
        result.Add(new TimeZoneEntry { ID = 21, Name = "(UTC+08:00) Kuala Lumpur, Singapore", SystemTimeZoneId = "Singapore Standard Time" });

        //Id:64
        result.Add(new TimeZoneEntry { ID = 64, Name = "(UTC+08:00) Krasnoyarsk", SystemTimeZoneId = "North Asia Standard Time" });

        //Id:73
        result.Add(new TimeZoneEntry { ID = 73, Name = "(UTC+08:00) Perth", SystemTimeZoneId = "W. Australia Standard Time" });

        //Id:75
        result.Add(new TimeZoneEntry { ID = 75, Name = "(UTC+08:00) Taipei", SystemTimeZoneId = "Taipei Standard Time" });

        //Id:94
        result.Add(new TimeZoneEntry { ID = 94, Name = "(UTC+08:00) Ulaanbaatar", SystemTimeZoneId = "Ulaanbaatar Standard Time" });

        //Id:63
        result.Add(new TimeZoneEntry { ID = 63, Name = "(UTC+09:00) Irkutsk", SystemTimeZoneId = "North Asia East Standard Time" });

        //Id:20
        result.Add(new TimeZoneEntry { ID = 20, Name = "(UTC+09:00) Osaka, Sapporo, Tokyo", SystemTimeZoneId = "Tokyo Standard Time" });

        //Id:72
        result.Add(new TimeZoneEntry { ID = 72, Name = "(UTC+09:00) Seoul", SystemTimeZoneId = "Korea Standard Time" });

        //Id:19
        result.Add(new TimeZoneEntry { ID = 19, Name = "(UTC+09:30) Adelaide", SystemTimeZoneId = "Cen. Australia Standard Time" });

        //Id:44
        result.Add(new TimeZoneEntry { ID = 44, Name = "(UTC+09:30) Darwin", SystemTimeZoneId = "AUS Central Standard Time" });

        //Id:18
        result.Add(new TimeZoneEntry { ID = 18, Name = "(UTC+10:00) Brisbane", SystemTimeZoneId = "E. Australia Standard Time" });

        //Id:76
        result.Add(new TimeZoneEntry { ID = 76, Name = "(UTC+10:00) Canberra, Melbourne, Sydney", SystemTimeZoneId = "AUS Eastern Standard Time" });

        //Id:43
        result.Add(new TimeZoneEntry { ID = 43, Name = "(UTC+10:00) Guam, Port Moresby", SystemTimeZoneId = "West Pacific Standard Time" });

        //Id:42
        result.Add(new TimeZoneEntry { ID = 42, Name = "(UTC+10:00) Hobart", SystemTimeZoneId = "Tasmania Standard Time" });

        //Id:70
        result.Add(new TimeZoneEntry { ID = 70, Name = "(UTC+10:00) Yakutsk", SystemTimeZoneId = "Yakutsk Standard Time" });

        //Id:107
        result.Add(new TimeZoneEntry { ID = 107, Name = "(UTC+11:00) Chokurdakh", SystemTimeZoneId = "Central Pacific Standard Time" });

        //Id:41
        result.Add(new TimeZoneEntry { ID = 41, Name = "(UTC+11:00) Solomon Is., New Caledonia", SystemTimeZoneId = "Central Pacific Standard Time" });

        //Id:68
        result.Add(new TimeZoneEntry { ID = 68, Name = "(UTC+11:00) Vladivostok", SystemTimeZoneId = "Vladivostok Standard Time" });

        //Id:17
        result.Add(new TimeZoneEntry { ID = 17, Name = "(UTC+12:00) Auckland, Wellington", SystemTimeZoneId = "New Zealand Standard Time" });

        //Id:97
        result.Add(new TimeZoneEntry { ID = 97, Name = "(UTC+12:00) Coordinated Universal Time+12", SystemTimeZoneId = "UTC+12" });

        //Id:40
        result.Add(new TimeZoneEntry { ID = 40, Name = "(UTC+12:00) Fiji", SystemTimeZoneId = "Fiji Standard Time" });

        //Id:99
        result.Add(new TimeZoneEntry { ID = 99, Name = "(UTC+12:00) Magadan", SystemTimeZoneId = "Magadan Standard Time" });

        //Id:92
        result.Add(new TimeZoneEntry { ID = 92, Name = @"(UTC+12:00) Petropavlovsk-Kamchatsky - Old", SystemTimeZoneId = "Kamchatka Standard Time" });

        //Id:67
        result.Add(new TimeZoneEntry { ID = 67, Name = "(UTC+13:00) Nuku'alofa", SystemTimeZoneId = "Tonga Standard Time" });

        // The returned set is consumed only by the scan in GetTimeZoneById; nothing in this class
        // keeps a reference to it afterwards.
        return result;
    }
}
