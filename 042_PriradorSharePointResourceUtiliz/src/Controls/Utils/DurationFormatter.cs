using System;
using System.Text;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Utils
{
    static class DurationFormatter
    {
        /// <summary>
        /// Returns a simple text representation of the specified System.TimeSpan.
        /// For example 1 day, 1 hour and 30 minutes will produce: 1d 01h 30m.
        /// </summary>
        public static string FormatDuration(TimeSpan timeSpan, RoundToOptions roundOptions)
        {
            string result = string.Empty;
            // Days always appear. Hours and minutes are cut off rather than rounded, so 1 day 1
            // hour 30 minutes rounded to Hour shows as "1d 01h ".
            result = result + timeSpan.Days.ToString() + TextResources.ResourceManager.GetString("ShortDayString") + " ";

            // Hours are dropped only when rounding is by Day.
            if (roundOptions != RoundToOptions.Day)
            {
                result = result + timeSpan.Hours.ToString("00") + TextResources.ResourceManager.GetString("ShortHourString") + " ";
            }

            // Minutes appear only when rounding is finer than an hour.
            if (roundOptions != RoundToOptions.Day && roundOptions != RoundToOptions.Hour)
            {
                result = result + timeSpan.Minutes.ToString("00") + TextResources.ResourceManager.GetString("ShortMinuteString");
            }
            return result;
        }
    }
}
