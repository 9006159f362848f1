/*
 * Builds a short duration text from whole days, then two-digit hours and minutes, dropping the
 * smaller parts as the rounding option asks and taking each unit suffix from the localized
 * resources.
 */
using System;
using System.Text;
using Prirador.ResourceUtilization.View.Controls.Gantt;

namespace Prirador.ResourceUtilization.View.Controls.Utils
{
    static class DurationFormatter
    {
        #region Methods

        public static string FormatDuration(TimeSpan duration, RoundToOptions roundTo)
        {
            string text = string.Empty + duration.Days.ToString() + TextResources.ResourceManager.GetString("ShortDayString") + " ";
            if (roundTo != RoundToOptions.Day)
            {
                text = text + duration.Hours.ToString("00") + TextResources.ResourceManager.GetString("ShortHourString") + " ";
            }

            // Minutes are left out for Day and Hour rounding, and with Hour the text ends in the
            // space after the hour part.
            if ((roundTo != RoundToOptions.Day) && (roundTo != RoundToOptions.Hour))
            {
                text = text + duration.Minutes.ToString("00") + TextResources.ResourceManager.GetString("ShortMinuteString");
            }

            return text;
        }
        #endregion
    }
}
