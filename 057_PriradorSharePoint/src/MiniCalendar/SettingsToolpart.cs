/*
 * Lets editors change a MiniCalendarWebPart's display settings from the SharePoint tool pane by
 * hosting a user control loaded from a control template. When child controls are built, the
 * selected web part's current values are copied as strings into the control's Properties
 * dictionary under short keys. When changes are applied, the control's GetSettings result is read
 * back by the same keys and parsed onto the web part, which is then refreshed. Keys and string
 * formats must match in both directions, since ApplyChanges parses with int.Parse and bool.Parse.
 */
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;
using System.Web.UI;

namespace Prirador.SharePoint.MiniCalendar
{
    [System.CLSCompliant(false)]
    public class SettingsToolpart : ToolPart
    {
        /// <summary>
        /// Hosted settings control; it stays null until CreateChildControls runs, and both
        /// ApplyChanges and SetProperties skip their work while it is null.
        /// </summary>
        private SettingsToolpartTemplate mwp;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            MiniCalendarWebPart webPart = (MiniCalendarWebPart)ParentToolPane.SelectedWebPart;
            // The cast throws InvalidCastException if the loaded .ascx does not derive from
            // SettingsToolpartTemplate.
            mwp = (SettingsToolpartTemplate)this.Page.LoadControl(string.Format("/_controltemplates/15/PriradorMiniCalendar/{0}", "SettingsToolpartTemplate.ascx"));
            // A fixed ID keeps the control's naming stable across postbacks, so its posted values
            // map back to it.
            mwp.ID = "PropertiesControl";
            // Must follow the assignment to mwp, because SetProperties does nothing while mwp is
            // null.
            SetProperties();
            this.Controls.Add(mwp);
        }

        /// <summary>
        /// Each key is optional, and a missing key leaves that property unchanged. A value that
        /// cannot be parsed, such as "abc" for RowsNum, throws FormatException, which stops the
        /// remaining assignments and skips Refresh.
        /// </summary>
        public override void ApplyChanges()
        {
            MiniCalendarWebPart webPart = (MiniCalendarWebPart)ParentToolPane.SelectedWebPart;
            if (mwp != null)
            {
                IDictionary<string, string> properties = mwp.GetSettings();
                if (properties.ContainsKey("RowsNum"))
                    webPart.NumberOfRows = int.Parse(properties["RowsNum"]);
                if (properties.ContainsKey("ColsNum"))
                    webPart.NumberOfColumns = int.Parse(properties["ColsNum"]);
                if (properties.ContainsKey("CellW"))
                    webPart.CellWidth = int.Parse(properties["CellW"]);
                if (properties.ContainsKey("CellH"))
                    webPart.CellHeight = int.Parse(properties["CellH"]);
                if (properties.ContainsKey("SWN"))
                    webPart.ShowWeekNumbers = bool.Parse(properties["SWN"]);
                if (properties.ContainsKey("SDSL"))
                    webPart.ShowLegend = bool.Parse(properties["SDSL"]);
                if (properties.ContainsKey("Navigation"))
                    webPart.NavigationButtons = int.Parse(properties["Navigation"]);
                if (properties.ContainsKey("Localization"))
                    webPart.Localization = properties["Localization"];
                if (properties.ContainsKey("ExpandEvents"))
                    webPart.ExpandEventsForSelectedDate = bool.Parse(properties["ExpandEvents"]);
                if (properties.ContainsKey("ExpandEventsOnClick"))
                    webPart.ExpandEventsOnClick = bool.Parse(properties["ExpandEventsOnClick"]);
                if (properties.ContainsKey("NoLinksOnCalendarDates"))
                    webPart.NoLinksOnCalendarDates = bool.Parse(properties["NoLinksOnCalendarDates"]);
                if (properties.ContainsKey("CalendarTheme"))
                    webPart.CalendarTheme = properties["CalendarTheme"];
                if (properties.ContainsKey("DisplayStartTimeInLightPopup"))
                    webPart.DisplayEventStartTimeInLightPopup = bool.Parse(properties["DisplayStartTimeInLightPopup"]);
                if (properties.ContainsKey("DisplayEventEndTime"))
                    webPart.DisplayEventEndTime = bool.Parse(properties["DisplayEventEndTime"]);
                if (properties.ContainsKey("HideOrdinalEventIndex"))
                    webPart.HideOrdinalEventIndex = bool.Parse(properties["HideOrdinalEventIndex"]);
                if (properties.ContainsKey("EventTimeFormat"))
                    webPart.EventTimeFormat = properties["EventTimeFormat"];
                if (properties.ContainsKey("EventDateFormat"))
                    webPart.EventDateFormat = properties["EventDateFormat"];

                // Runs once, after every assignment, so the calendar redraws with the full set of
                // new values.
                webPart.Refresh();
            }
            // Called even when mwp is null, so the base tool part still completes its apply step.
            base.ApplyChanges();
        }


        private void SetProperties()
        {
            if (mwp != null)
            {
                MiniCalendarWebPart webPart = (MiniCalendarWebPart)ParentToolPane.SelectedWebPart;
                // A fresh dictionary on each call keeps Add from throwing ArgumentException on
                // keys left from an earlier call.
                mwp.Properties = new Dictionary<string, string>();
                // Integers round-trip as plain digits; for example, NumberOfRows 3 is stored as
                // "3" and parsed back to 3.
                mwp.Properties.Add("RowsNum", webPart.NumberOfRows.ToString());
                mwp.Properties.Add("ColsNum", webPart.NumberOfColumns.ToString());
                mwp.Properties.Add("CellW", webPart.CellWidth.ToString());
                mwp.Properties.Add("CellH", webPart.CellHeight.ToString());
                // SWN and SDSL are stored as "true" or "false", while the later booleans keep
                // "True" or "False"; bool.Parse in ApplyChanges accepts either casing.
                mwp.Properties.Add("SWN", webPart.ShowWeekNumbers.ToString().ToLower());
                mwp.Properties.Add("SDSL", webPart.ShowLegend.ToString().ToLower());
                mwp.Properties.Add("Navigation", webPart.NavigationButtons.ToString());
                // String settings are passed through unchanged, and a null value is allowed in the
                // dictionary.
                mwp.Properties.Add("Localization", webPart.Localization);
                mwp.Properties.Add("ExpandEvents", webPart.ExpandEventsForSelectedDate.ToString());
                mwp.Properties.Add("ExpandEventsOnClick", webPart.ExpandEventsOnClick.ToString());
                mwp.Properties.Add("NoLinksOnCalendarDates", webPart.NoLinksOnCalendarDates.ToString());
                mwp.Properties.Add("DisplayStartTimeInLightPopup", webPart.DisplayEventStartTimeInLightPopup.ToString());
                mwp.Properties.Add("DisplayEventEndTime", webPart.DisplayEventEndTime.ToString());
                mwp.Properties.Add("HideOrdinalEventIndex", webPart.HideOrdinalEventIndex.ToString());
                mwp.Properties.Add("CalendarTheme", webPart.CalendarTheme);
                mwp.Properties.Add("EventTimeFormat", webPart.EventTimeFormat);
                mwp.Properties.Add("EventDateFormat", webPart.EventDateFormat);


            }

        }
    }
}
