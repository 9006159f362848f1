/*
 * Holds date-format strings for the top and bottom label tiers of each timescale level, plus a
 * week-number switch, with defaults set in the constructor. It can round-trip through JSON via
 * Serialize and Deserialize, and is marked Serializable so binary serialisation can copy it.
 */
using System;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.ResourceUtilization
{
    [Serializable]
    [TypeConverter( typeof( TimescaleConfigConverter ) )]
    public class TimescaleConfig
    {
        #region Constructor
        /// <summary>
        /// The strings are .NET DateTime format strings: "D" is the long date pattern, "Y" the
        /// year-month pattern, and "%H" is the 24-hour hour as a lone custom specifier, so 2 PM
        /// prints "14".
        /// </summary>
        public TimescaleConfig()
        {
            // Hours
            HoursTopTierLabelFormat = "D";
            HoursBottomTierLabelFormat = "%H";
            // Six-eight hour period
            QuarterDaysTopTierLabelFormat = "ddd dd MMM";
            QuarterDaysBottomTierLabelFormat = "%H";
            // Days
            DaysTopTierLabelFormat = "MMMM dd, yyyy";
            DaysBottomTierLabelFormat = "";
            // Weeks
            WeeksTopTierLabelFormat = "Y";
            WeeksBottomTierLabelFormat = "dd MMM";
            // Third of month
            ThirdsOfMonthTopTierLabelFormat = "Y";
            // Months
            MonthsBottomTierLabelFormat = "MMM";
            // Quarters
            QuartersTopTierLabelFormat = "yyyy";
            // Half a years
            HalfYearsTopTierLabelFormat = "yyyy";
        }
        #endregion

        #region Hours
        public string HoursTopTierLabelFormat { get; set; }
        public string HoursBottomTierLabelFormat { get; set; }
        #endregion

        #region Six-eight hour period
        public string QuarterDaysTopTierLabelFormat { get; set; }
        public string QuarterDaysBottomTierLabelFormat { get; set; }
        #endregion

        #region Days
        public string DaysTopTierLabelFormat { get; set; }
        public string DaysBottomTierLabelFormat { get; set; }
        #endregion

        #region Weeks
        public string WeeksTopTierLabelFormat { get; set; }
        public string WeeksBottomTierLabelFormat { get; set; }
        /// <summary>
        /// Not set by the constructor, so it defaults to false.
        /// </summary>
        public bool ShowWeekNumber { get; set; }
        #endregion

        #region Third of month
        public string ThirdsOfMonthTopTierLabelFormat { get; set; }
        #endregion

        #region Months
        public string MonthsBottomTierLabelFormat { get; set; }
        #endregion

        #region Quarters
        public string QuartersTopTierLabelFormat { get; set; }
        #endregion

        #region Half a years
        public string HalfYearsTopTierLabelFormat { get; set; }
        #endregion

        #region Serialization
        public string Serialize() {
            var js = new JavaScriptSerializer();
            return js.Serialize( this );
        }

        /// <summary>
        /// JavaScriptSerializer builds the object with the parameterless constructor and then sets
        /// only the properties present in the JSON, so {"ShowWeekNumber":true} yields a config with
        /// the default formats and the week number on.
        /// </summary>
        public static TimescaleConfig Deserialize( string code ) {
            var js = new JavaScriptSerializer();
            return js.Deserialize<TimescaleConfig>( code );
        }
        #endregion
    }
}
