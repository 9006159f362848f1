/*
 * Edits the calendar's month-view settings through drop-downs, check boxes, text boxes and two
 * color pickers, whose values round-trip through a string-keyed dictionary. LoadProperties only
 * stores the incoming values. They are pushed into the controls in CreateChildControls, after the
 * drop-down items exist, so that FindByValue can match them. Reading Properties builds a fresh
 * dictionary from the current control state, with booleans as "True" or "False" and colors as CSS
 * values. Labels are localized in OnPreRender on every request.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class CalendarMonthToolPartTemplate : CalendarToolPartTemplateBase
    {
        /// <summary>
        /// Holds "1" for Monday and "0" for Sunday, as filled by FillDropDownItems.
        /// </summary>
        protected DropDownList WeekStart;
        /// <summary>
        /// Holds "0" for the mode labelled as leading with the first day and "1" for the mode
        /// labelled as starting from the selected date.
        /// </summary>
        protected DropDownList ddDisplayMode;
        protected CheckBox cbShowHeader;
        protected CheckBox cbShowMonthName;
        protected CheckBox cbShowWeekends;
        protected CheckBox cbShowEventTime;
        protected TextBox txtMoreItemsText;
        protected TextBox txtWeeksInMonth;
        protected TextBox txtItemHeight;
        protected TextBox txtMonthHeight;
        protected Literal ltrFirstDayOfWeek;
        protected Literal ltrMonthDisplayMode;
        protected Literal ltrMoreItems;
        protected Literal ltrWeeksInMonth;
        protected Literal ltrWeekInMonthWarning;
        protected Literal ltrItemHeight;
        protected Literal ltrMonthHeight;
        protected ColorPicker selectColorBackground;
        protected ColorPicker selectTodayBackground;

        private IDictionary<string, object> properties;
        /// <summary>
        /// Set by LoadProperties; without it, CreateChildControls leaves the controls at their
        /// markup defaults.
        /// </summary>
        private bool propertiesLoaded;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        private void LocalizeControls()
        {
            ltrFirstDayOfWeek.Text = Utilities.GetLocalizedString("MonthToolPart_FirstDayOfWeek");
            ltrMonthDisplayMode.Text = Utilities.GetLocalizedString("MonthToolPart_DisplayMode");
            // The leading space separates the label text from the check box.
            cbShowHeader.Text = " " + Utilities.GetLocalizedString("MonthToolPart_ShowHeader");
            cbShowMonthName.Text = " " + Utilities.GetLocalizedString("MonthToolPart_ShowMonthNameFirstDay");
            cbShowWeekends.Text = " " + Utilities.GetLocalizedString("MonthToolPart_ShowWeekends");
            cbShowEventTime.Text = " " + Utilities.GetLocalizedString("MonthToolPart_ShowEventTime");
            ltrMoreItems.Text = Utilities.GetLocalizedString("MonthToolPart_MoreItemsText");
            ltrWeeksInMonth.Text = Utilities.GetLocalizedString("MonthToolPart_WeeksInMonth");
            ltrWeekInMonthWarning.Text = Utilities.GetLocalizedString("MonthToolPart_WeeksInMonthWarning");
            ltrItemHeight.Text = Utilities.GetLocalizedString("MonthToolPart_ItemHeight");
            ltrMonthHeight.Text = Utilities.GetLocalizedString("MonthToolPart_Height");
            selectColorBackground.Caption = Utilities.GetLocalizedString("MonthToolPart_SelectedMonthBackground");
            selectColorBackground.ColorLabel = Utilities.GetLocalizedString("MonthToolPart_Color");
            selectTodayBackground.Caption = Utilities.GetLocalizedString("MonthToolPart_TodayBackground");
            selectTodayBackground.ColorLabel = Utilities.GetLocalizedString("MonthToolPart_Color");
        }

        protected override void CreateChildControls()
        {
            // Items are filled before base.CreateChildControls and before ApplyProperties, because
            // selecting a saved value needs the items to exist.
            FillDropDownItems();
            base.CreateChildControls();

            if (propertiesLoaded)
            {
                ApplyProperties();
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            LocalizeControls();
            base.OnPreRender(e);
        }

        public override IDictionary<string, object> Properties
        {
            get
            {
                return BuildProperties();
            }
        }

        private Dictionary<string, object> BuildProperties()
        {
            // The keys here must match the ones read in ApplyProperties, or a setting will not
            // survive a save and reload. Text box values are saved exactly as typed, with no
            // numeric check on weeks, item height or month height.
            return new Dictionary<string, object>() {
                { "MonthFirstDayOfWeek", WeekStart.SelectedValue },
                { "MonthDisplayMode", ddDisplayMode.SelectedValue },
                { "MonthShowHeader", cbShowHeader.Checked.ToString() },
                { "MonthShowMonthNameOnFirstDay", cbShowMonthName.Checked.ToString() },
                { "MonthShowWeekends", cbShowWeekends.Checked.ToString() },
                { "MonthShowEventTime", cbShowEventTime.Checked.ToString() },
                { "MonthMoreItemsText", txtMoreItemsText.Text },
                { "MonthWeeksInMonth", txtWeeksInMonth.Text },
                { "MonthItemHeight", txtItemHeight.Text },
                { "MonthSelectedMonthBackgroundColor", selectColorBackground.GetColorCssValue() },
                { "MonthTodayBackgroundColor", selectTodayBackground.GetColorCssValue() },
                { "MonthHeight", txtMonthHeight.Text }
            };
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            // Values are only stored here; they are applied when CreateChildControls runs.
            properties = props;
            propertiesLoaded = true;
        }

        private void ApplyProperties()
        {
            // Each setting is applied only when it is non-empty, so an empty stored value leaves
            // the control as it was rather than clearing it.
            if (!string.IsNullOrEmpty(GetProperty("MonthFirstDayOfWeek")))
            {
                // A saved value that is not in the list, such as "2", is ignored and the current
                // selection is kept.
                ListItem listItem = WeekStart.Items.FindByValue(GetProperty("MonthFirstDayOfWeek"));
                if (listItem != null)
                {
                    WeekStart.ClearSelection();
                    listItem.Selected = true;
                }
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthDisplayMode")))
            {
                ListItem listItem2 = ddDisplayMode.Items.FindByValue(GetProperty("MonthDisplayMode"));
                if (listItem2 != null)
                {
                    ddDisplayMode.ClearSelection();
                    listItem2.Selected = true;
                }
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthShowHeader")))
            {
                // bool.Parse accepts the "True" or "False" written by BuildProperties in any
                // letter case; any other text throws.
                cbShowHeader.Checked = bool.Parse(GetProperty("MonthShowHeader"));
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthShowMonthNameOnFirstDay")))
            {
                cbShowMonthName.Checked = bool.Parse(GetProperty("MonthShowMonthNameOnFirstDay"));
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthShowWeekends")))
            {
                cbShowWeekends.Checked = bool.Parse(GetProperty("MonthShowWeekends"));
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthShowEventTime")))
            {
                cbShowEventTime.Checked = bool.Parse(GetProperty("MonthShowEventTime"));
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthMoreItemsText")))
            {
                txtMoreItemsText.Text = GetProperty("MonthMoreItemsText");
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthWeeksInMonth")))
            {
                txtWeeksInMonth.Text = GetProperty("MonthWeeksInMonth");
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthItemHeight")))
            {
                txtItemHeight.Text = GetProperty("MonthItemHeight");
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthHeight")))
            {
                txtMonthHeight.Text = GetProperty("MonthHeight");
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthSelectedMonthBackgroundColor")))
            {
                // Colors are saved with GetColorCssValue and converted back to an integer ARGB
                // value before SetColor is called.
                int selectedColor = Utilities.ParseRgbToArgb(GetProperty("MonthSelectedMonthBackgroundColor"));
                selectColorBackground.SetColor(selectedColor);
            }

            if (!string.IsNullOrEmpty(GetProperty("MonthTodayBackgroundColor")))
            {
                int selectedColor2 = Utilities.ParseRgbToArgb(GetProperty("MonthTodayBackgroundColor"));
                selectTodayBackground.SetColor(selectedColor2);
            }
        }

        private string GetProperty(string key)
        {
            // ApplyProperties calls this only after LoadProperties has set properties.
            if (properties.ContainsKey(key))
            {
                return (string)properties[key];
            }
            return string.Empty;
        }

        private void FillDropDownItems()
        {
            // Clearing first stops repeated calls from duplicating items. ApplyProperties restores
            // the saved selection afterwards.
            WeekStart.Items.Clear();
            WeekStart.Items.Add(new ListItem(Utilities.GetLocalizedString("MonthToolPart_Monday"), "1"));
            WeekStart.Items.Add(new ListItem(Utilities.GetLocalizedString("MonthToolPart_Sunday"), "0"));
            ddDisplayMode.Items.Clear();
            ddDisplayMode.Items.Add(new ListItem(Utilities.GetLocalizedString("MonthToolPart_LeadFirstDay"), "0"));
            ddDisplayMode.Items.Add(new ListItem(Utilities.GetLocalizedString("MonthToolPart_FromSelectedDate"), "1"));
        }
    }
}
