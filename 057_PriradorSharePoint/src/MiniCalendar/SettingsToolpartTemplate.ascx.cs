/*
 * Lets an editor view and change the mini calendar's display settings as a string-keyed
 * dictionary. The host fills Properties before the first OnLoad. On that first load the control
 * fills its dropdowns, copies Properties into the textboxes, checkboxes and dropdowns, and marks
 * itself bound in ViewState so later postbacks keep the user's edits. Captions are re-localized at
 * PreRender on every request. GetSettings reads the controls back into a fresh dictionary whose
 * keys match those LoadSettings reads, so settings round-trip. The end-time checkbox is usable
 * only while the light-popup start-time checkbox is checked; both LoadSettings and the
 * CheckedChanged handler enforce this.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace Prirador.SharePoint.MiniCalendar
{
    public class SettingsToolpartTemplate : UserControl
    {
        protected Literal ltNumberOfRows;
        protected Literal ltNumberOfCols;
        protected Literal ltCellWidth;
        protected Literal ltCellHeight;
        protected CheckBox cbShowWeekNumbers;
        protected CheckBox cbShowDataSourceLegend;
        protected CheckBox cbExpandEventsForSelectedDate;
        protected CheckBox cbExpandEventsOnClick;
        protected CheckBox cbNoLinksOnCalendarDates;
        protected CheckBox cbHideOrdinalEventIndex;
        protected CheckBox cbDisplayEventEndTime;
        protected TextBox tbNumberOfRows;
        protected TextBox tbNumberOfCols;
        protected TextBox tbCellWidth;
        protected TextBox tbCellHeight;
        protected Literal ltNavigationButtons;
        protected DropDownList ddlNavigationButtons;
        protected Literal ltLocalization;
        protected DropDownList ddlLocalization;
        protected CheckBox cbDisplayStartTimeInLightPopup;
        protected Literal ltCalendarTheme;
        protected DropDownList ddlCalendarTheme;
        protected Literal ltEventTimeSettings;
        protected Literal ltTimeFormat;
        protected TextBox tbTimeFormat;
        protected Literal ltDateFormat;
        protected TextBox tbDateFormat;

        /// <summary>
        /// Stored settings that LoadSettings reads. It must be filled before the first OnLoad to
        /// have any effect. A key that is absent leaves its control at the markup default, and a
        /// null dictionary skips loading entirely.
        /// </summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>
        /// Kept in ViewState so it survives postbacks. A missing entry reads as false, so only the
        /// first request binds and loads.
        /// </summary>
        private bool IsBound
        {
            get { return ViewState["IsBound"] != null && (bool)ViewState["IsBound"]; }
            set { ViewState["IsBound"] = value; }
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The handler is wired during Init so it is registered before ASP.NET raises postback
            // change events, which come after Load.
            cbDisplayStartTimeInLightPopup.CheckedChanged += new EventHandler(cbDisplayStartTimeInLightPopup_CheckedChanged);
        }

        /// <summary>
        /// Keeps the end-time option tied to the start-time option. Unchecking start time also
        /// clears end time, so GetSettings then saves DisplayEventEndTime as False.
        /// </summary>
        void cbDisplayStartTimeInLightPopup_CheckedChanged(object sender, EventArgs e)
        {
            if (cbDisplayStartTimeInLightPopup.Checked)
            {
                cbDisplayEventEndTime.Enabled = true;
            }
            else
            {
                cbDisplayEventEndTime.Enabled = false;
                cbDisplayEventEndTime.Checked = false;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs only once per control lifetime. On postbacks ViewState restores the user's
            // values, and reloading Properties here would overwrite them.
            if (!IsBound)
            {
                // The dropdowns must have items before LoadSettings can select among them, so
                // BindData has to run first.
                BindData();
                LoadSettings();
                IsBound = true;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Captions are set on every request at PreRender, so they always come from the current
            // resources rather than from ViewState.
            LocalizeUI();
        }

        private void LocalizeUI()
        {
            ltNumberOfRows.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_NumberOfRows");
            ltNumberOfCols.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_NumberOfCols");
            ltCellWidth.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_CellWidth");
            ltCellHeight.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_CellHeight");
            cbShowWeekNumbers.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_ShowWeekNumbers");
            cbShowDataSourceLegend.Text = CalendarUtils.GetLocalizedString("GeneralToolPart_ShowLegend");
            ltNavigationButtons.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_NavigationButtons");
            cbExpandEventsForSelectedDate.Text = CalendarUtils.GetLocalizedString("GeneralToolPart_ExpandEvents");

            ltCalendarTheme.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_CalendarTheme");
            cbDisplayStartTimeInLightPopup.Text =
                CalendarUtils.GetLocalizedString("SettingsToolPart_DisplayEventStartTimeInLightPopup");

            ltEventTimeSettings.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_EventTimeSettings");
            ltTimeFormat.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_EventTimeFormat");
            ltDateFormat.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_EventDateFormat");
            cbExpandEventsOnClick.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_ExpandEventsAfterCellClick");
            cbNoLinksOnCalendarDates.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_NoLinksOnCalendarDates");
            cbHideOrdinalEventIndex.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_HideOrdinalTaskIndex");
            cbDisplayEventEndTime.Text = CalendarUtils.GetLocalizedString("SettingsToolPart_DisplayEventEndDate");
        }


        /// <summary>
        /// Every boolean entry goes through bool.Parse, which ignores case, so both the lowercase
        /// values GetSettings writes for SWN and SDSL and the capitalised True/False it writes
        /// elsewhere load back. Any other text throws FormatException.
        /// </summary>
        internal void LoadSettings()
        {

            if (Properties != null)
            {
                if (Properties.ContainsKey("RowsNum"))
                {
                    tbNumberOfRows.Text = Properties["RowsNum"];
                }
                if (Properties.ContainsKey("ColsNum"))
                {
                    tbNumberOfCols.Text = Properties["ColsNum"];
                }
                if (Properties.ContainsKey("CellW"))
                {
                    tbCellWidth.Text = Properties["CellW"];
                }
                if (Properties.ContainsKey("CellH"))
                {
                    tbCellHeight.Text = Properties["CellH"];
                }
                if (Properties.ContainsKey("SWN"))
                {
                    cbShowWeekNumbers.Checked = bool.Parse(Properties["SWN"]);
                }
                if (Properties.ContainsKey("SDSL"))
                {
                    cbShowDataSourceLegend.Checked = bool.Parse(Properties["SDSL"]);
                }
                if (Properties.ContainsKey("Navigation"))
                {
                    // The stored value has to be one of the enum-number strings BindData added,
                    // such as the integer of NavigationOnTails.
                    ddlNavigationButtons.SelectedValue = Properties["Navigation"];
                }
                if (Properties.ContainsKey("Localization"))
                {
                    CalendarUtils.SelectDropDownItem(ddlLocalization, Properties["Localization"]);
                }

                if (Properties.ContainsKey("ExpandEvents"))
                {
                    cbExpandEventsForSelectedDate.Checked = bool.Parse(Properties["ExpandEvents"]);
                }

                if (Properties.ContainsKey("ExpandEventsOnClick"))
                {
                    cbExpandEventsOnClick.Checked = bool.Parse(Properties["ExpandEventsOnClick"]);
                }

                if (Properties.ContainsKey("NoLinksOnCalendarDates"))
                {
                    cbNoLinksOnCalendarDates.Checked = bool.Parse(Properties["NoLinksOnCalendarDates"]);
                }

                if (Properties.ContainsKey("HideOrdinalEventIndex"))
                {
                    cbHideOrdinalEventIndex.Checked = bool.Parse(Properties["HideOrdinalEventIndex"]);
                }

                if (Properties.ContainsKey("DisplayStartTimeInLightPopup"))
                {
                    cbDisplayStartTimeInLightPopup.Checked = bool.Parse(Properties["DisplayStartTimeInLightPopup"]);
                }

                // This uses the checkbox state after the stored value is applied. If the
                // start-time key is missing, the markup default decides, and a stored
                // DisplayEventEndTime is ignored whenever start time is off.
                if (cbDisplayStartTimeInLightPopup.Checked)
                {
                    cbDisplayEventEndTime.Enabled = true;
                    if (Properties.ContainsKey("DisplayEventEndTime"))
                    {
                        cbDisplayEventEndTime.Checked = bool.Parse(Properties["DisplayEventEndTime"]);
                    }
                }
                else
                {
                    cbDisplayEventEndTime.Checked = false;
                    cbDisplayEventEndTime.Enabled = false;
                }

                if (Properties.ContainsKey("CalendarTheme"))
                {
                    // FindByValue returns null for a theme whose stylesheet no longer exists, so
                    // an unknown name leaves the current selection unchanged.
                    var selectedItem = ddlCalendarTheme.Items.FindByValue(Properties["CalendarTheme"]);
                    if (selectedItem != null)
                        selectedItem.Selected = true;
                }

                // A missing or empty format clears the textbox instead of keeping any markup text,
                // so GetSettings saves an empty string for it.
                if (Properties.ContainsKey("EventTimeFormat") && !string.IsNullOrEmpty(Properties["EventTimeFormat"]))
                {
                    tbTimeFormat.Text = Properties["EventTimeFormat"];
                }
                else
                {
                    tbTimeFormat.Text = String.Empty;
                }

                if (Properties.ContainsKey("EventDateFormat") && !string.IsNullOrEmpty(Properties["EventDateFormat"]))
                {
                    tbDateFormat.Text = Properties["EventDateFormat"];
                }
                else
                {
                    tbDateFormat.Text = String.Empty;
                }
            }
        }

        private void BindData()
        {
            ddlNavigationButtons.Items.Clear();
            // Each item's value is the enum member cast to int and turned into a string. This is
            // the form saved under Navigation and matched by LoadSettings.
            ddlNavigationButtons.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("SettingsToolPart_NavigationOnTailsOnly"), ((int)NavigationButtonsMode.NavigationOnTails).ToString()));
            ddlNavigationButtons.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("SettingsToolPart_NavigationOnEachMonth"), ((int)NavigationButtonsMode.Normal).ToString()));

            ddlLocalization.Items.Clear();
            // Items come from CalendarUtils.GetResourceFileNames, bound as both text and value.
            ddlLocalization.DataSource = CalendarUtils.GetResourceFileNames();
            ddlLocalization.DataBind();

            ddlCalendarTheme.Items.Clear();
            // Themes are found from the .css files in the layouts Styles folder under the 15 hive,
            // so adding a stylesheet there adds a theme.
            var directory = HttpContext.Current.Server.MapPath("~/_layouts/15/PriradorMiniCalendar/Styles/");
            var dinfo = new DirectoryInfo(directory);
            foreach (var fileInfo in dinfo.GetFiles("*.css"))
            {
                // This strips the extension to get the theme name. For "dark.css",
                // LastIndexOf(".css") is 4, and removing 4 characters from there leaves "dark",
                // which is used as both text and value.
                string themeName = fileInfo.Name.Remove(fileInfo.Name.LastIndexOf(fileInfo.Extension), 4);//4 = ".css".Length
                ddlCalendarTheme.Items.Add(new ListItem(themeName, themeName));
            }
           
        }

        /// <summary>
        /// Builds a new dictionary on each call rather than changing Properties. Dictionary.Add is
        /// used throughout, so each key is written at most once.
        /// </summary>
        internal IDictionary<string, string> GetSettings()
        {
            var properties = new Dictionary<string, string>();
            int result = -1;
            // Only positive whole numbers are saved. For example, " 5 " trims and parses to 5 and
            // is stored as "5", while "0", "-2" or "abc" leave RowsNum out, so the next
            // LoadSettings keeps the textbox default. The same rule applies to the column count
            // and cell sizes below.
            if (int.TryParse(tbNumberOfRows.Text.Trim(), out result))
                if (result > 0)
                    properties.Add("RowsNum", result.ToString());

            if (int.TryParse(tbNumberOfCols.Text.Trim(), out result))
                if (result > 0)
                    properties.Add("ColsNum", result.ToString());

            if (int.TryParse(tbCellWidth.Text.Trim(), out result))
                if (result > 0)
                    properties.Add("CellW", result.ToString());

            if (int.TryParse(tbCellHeight.Text.Trim(), out result))
                if (result > 0)
                    properties.Add("CellH", result.ToString());
            // Written as lowercase "true"/"false". The other checkboxes below use bool.ToString's
            // "True"/"False"; LoadSettings accepts both.
            properties.Add("SWN", cbShowWeekNumbers.Checked.ToString().ToLower());

            properties.Add("SDSL", cbShowDataSourceLegend.Checked.ToString().ToLower());

            properties.Add("Navigation", ddlNavigationButtons.SelectedValue);

            properties.Add("Localization", ddlLocalization.SelectedValue);

            properties.Add("ExpandEvents", cbExpandEventsForSelectedDate.Checked.ToString());

            properties.Add("ExpandEventsOnClick", cbExpandEventsOnClick.Checked.ToString());

            properties.Add("NoLinksOnCalendarDates", cbNoLinksOnCalendarDates.Checked.ToString());

            properties.Add("HideOrdinalEventIndex", cbHideOrdinalEventIndex.Checked.ToString());

            // Always written. When start time in the light popup is off, this checkbox has been
            // cleared, so the value saved is False.
            properties.Add("DisplayEventEndTime", cbDisplayEventEndTime.Checked.ToString());

            properties.Add("CalendarTheme", ddlCalendarTheme.SelectedValue);

            properties.Add("DisplayStartTimeInLightPopup", cbDisplayStartTimeInLightPopup.Checked.ToString());

            // Formats are trimmed and saved even when empty. LoadSettings treats an empty value
            // the same as a missing one.
            properties.Add("EventTimeFormat", tbTimeFormat.Text.Trim());

            properties.Add("EventDateFormat", tbDateFormat.Text.Trim());

            return properties;
        }
    }
}
