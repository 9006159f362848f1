namespace Prirador.SharePoint.GanttView
{
    /// <summary>
    /// Represents view time scale type.
    /// </summary>
    public enum ViewTimeScaleType
    {
        /// <summary>
        /// Hours time scale type.
        /// </summary>
        Hours,

        /// <summary>
        /// QuarterDays time scale type.
        /// </summary>
        QuarterDays,

        /// <summary>
        /// Days time scale type.
        /// </summary>
        Days,

        /// <summary>
        /// Weeks time scale type.
        /// </summary>
        Weeks,

        /// <summary>
        /// Sits at value 4 between Weeks and Months. Members have implicit values, so inserting or
        /// moving one shifts every later number, including an int time scale setting.
        /// </summary>
        ThirdsOfMonth,

        /// <summary>
        /// Months time scale type.
        /// </summary>
        Months,

        /// <summary>
        /// Quarters time scale type.
        /// </summary>
        Quarters,

        /// <summary>
        /// HalfYears time scale type.
        /// </summary>
        HalfYears,

        /// <summary>
        /// Years time scale type.
        /// </summary>
        Years
    }
}
