/*
 * Formats a TimeSpan as localized days, hours and minutes, with suffixes read from TextResources
 * and truncated to the requested rounding unit.
 */
using System;
using Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView.Controls.Utils
{
    internal static class TimeUtil
    {
        /// <summary>
        /// Formats the TimeSpan to "dd hh mm" format
        /// </summary>
        /// <param name="span"></param>
        /// <param name="round"></param>
        /// <returns></returns>
        public static string Format(TimeSpan span, RoundToOptions round)
        {
            // Days always appear; hours are omitted for Day rounding, and minutes for Day or Hour,
            // so 1 day 2 h 5 m with Hour rounding gives days and "02" hours with a trailing space.
            string result = string.Empty + span.Days.ToString() + TextResources.ResourceManager.GetString("ShortDayString") + " ";
            if (round != RoundToOptions.Day)
                result += span.Hours.ToString("00") + TextResources.ResourceManager.GetString("ShortHourString") + " ";
            if (round != RoundToOptions.Day && round != RoundToOptions.Hour)
                result += span.Minutes.ToString("00") + TextResources.ResourceManager.GetString("ShortMinuteString");
            return result;
        }

    }
}
