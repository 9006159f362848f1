/*
 * Defines the option sets for a calendar view: the kind of view, the first day of the week, the
 * data source kind, the month layout, and how finely an hour is split for rows, task columns and
 * time labels.
 */
namespace Prirador.SharePoint.Calendar
{
    public enum CalendarViewType
    {
        MultiDay = 0,
        Month = 1,
        Year = 2,
        Task = 3,
        MultiSource = 4
    }

    /// <summary>
    /// The numbering matches System.DayOfWeek, from Sunday as 0 to Saturday as 6, so a cast between
    /// the two keeps the same day.
    /// </summary>
    public enum CalendarWeekStartDay
    {
        Sunday = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6
    }

    public enum DataSourceListType
    {
        SharePointList = 0,
        SQLList = 1,
        Exchange = 2,
        Xml = 3,
        Google = 4,
        External = 5,
        SPWebService = 6,
        SalesForce = 7
    }

    public enum MonthDisplayModeType
    {
        LeadToFirstMonthDay = 0,
        FromSelectedDate = 1
    }

    /// <summary>
    /// Each value here, and in TaskColumnsPerHour and TimeLabelsPerHour, divides 60. Splitting an
    /// hour by one of them gives whole minutes: Four gives 15-minute slots and Twelve gives
    /// 5-minute slots.
    /// </summary>
    public enum RowsNumberPerHour
    {
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Six = 6,
        Twelve = 12
    }

    public enum TaskColumnsPerHour
    {
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Six = 6,
        Twelve = 12
    }

    public enum TaskScaleType
    {
        Hour = 0,
        Day = 1
    }

    public enum TimeLabelsPerHour
    {
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Six = 6,
        Twelve = 12
    }

    public enum ViewModeType
    {
        Day = 0,
        WorkWeek = 1,
        Week = 2,
        Custom = 3
    }
}
