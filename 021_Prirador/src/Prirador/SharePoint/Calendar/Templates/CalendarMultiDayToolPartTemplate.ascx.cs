/*
 * Supplies the editing panel for a multi-day calendar view: it fills, labels and pre-selects its
 * controls, then reports their values as a dictionary of strings. LoadProperties only keeps the
 * incoming dictionary and sets a flag. CreateChildControls fills the drop-down lists and, only if
 * LoadProperties ran before it, writes the stored values back into the controls. OnPreRender sets
 * the localized captions. The Properties getter reads the controls on every access, using the same
 * sixteen keys that SetOldControlsValues reads, so saved settings come back into the same
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class CalendarMultiDayToolPartTemplate : CalendarToolPartTemplateBase
    {
        /// <summary>
        /// Holds the dictionary handed to LoadProperties by reference; GetValByKey is its only
        /// reader, and it expects every value to be a string or null.
        /// </summary>
        private IDictionary<string, object> userControlState;
        protected DropDownList WeekStart;
        protected CheckBox cbShowHeader;
        protected CheckBox cbShowEventBar;
        protected CheckBox cbEventBarOnly;
        protected DropDownList ddDayStartHour;
        protected DropDownList ddDayEndHour;
        protected DropDownList ddRowsPerHour;
        protected TextBox txtRowHeight;
        protected DropDownList ddLabelsPerHour;
        protected Literal ltrFirstDayOfWeek;
        protected Literal ltrDayStart;
        protected Literal ltrDayEnd;
        protected Literal ltrRowsPerHour;
        protected Literal ltrRowHeight;
        protected Literal ltrLabelsPerHour;
        protected Literal ltMultiDayHeaderFormat;
        protected TextBox tbMultiDayHeaderFormat;
        protected Literal ltLeftColumnTimeFormat;
        protected TextBox tbLeftColumnTimeFormat;
        protected TextBox txtHeight;
        protected Literal ltrHeight;
        protected CheckBox cbShowZeroesInTimeString;
        protected ColorPicker selectTodayBackground;
        protected ColorPicker selectTodayHeaderBackground;
        protected CheckBox cbShowTimeString;
        /// <summary>
        /// Set by LoadProperties; if it is still false when CreateChildControls runs, the controls
        /// keep their markup or list defaults.
        /// </summary>
        private bool loadPropertiesIsCalled = false;

        /// <summary>
        /// Runs from OnPreRender on each request, after any restore, so it only touches captions
        /// and labels, never selections or checked states; both colour pickers share the same
        /// colour label key.
        /// </summary>
        private void LocalizeTemplateControls()
        {
            cbShowHeader.Text = " " + Utilities.GetLocalizedString("MultidayToolPart_ShowHeader");
            cbShowEventBar.Text = " " + Utilities.GetLocalizedString("MultidayToolPart_ShowEventBar");
            ltrFirstDayOfWeek.Text = Utilities.GetLocalizedString("MultidayToolPart_FirstDayOfWeek");
            ltrDayStart.Text = Utilities.GetLocalizedString("MultidayToolPart_DayStartHour");
            ltrDayEnd.Text = Utilities.GetLocalizedString("MultidayToolPart_DayEndHour");
            ltrRowsPerHour.Text = Utilities.GetLocalizedString("MultidayToolPart_RowsPerHour");
            ltrRowHeight.Text = Utilities.GetLocalizedString("MultidayToolPart_RowHeight");
            ltrLabelsPerHour.Text = Utilities.GetLocalizedString("MultidayToolPart_TimeLabelsPerHour");
            ltrHeight.Text = Utilities.GetLocalizedString("MultidayToolPart_Height");
            ltMultiDayHeaderFormat.Text = Utilities.GetLocalizedString("MultidayToolPart_HeaderDateFormat");
            ltLeftColumnTimeFormat.Text = Utilities.GetLocalizedString("MultidayToolPart_LeftColumnTimeFormat");
            cbShowZeroesInTimeString.Text = " " + Utilities.GetLocalizedString("MultidayToolPart_ShowZeroesInTimeString");
            selectTodayBackground.Caption = Utilities.GetLocalizedString("MultidayToolPart_TodayBackground");
            selectTodayBackground.ColorLabel = Utilities.GetLocalizedString("MultidayToolPart_Color");
            selectTodayHeaderBackground.Caption = Utilities.GetLocalizedString("MultidayToolPart_TodayHeaderBackground");
            selectTodayHeaderBackground.ColorLabel = Utilities.GetLocalizedString("MultidayToolPart_Color");
            cbEventBarOnly.Text = " " + Utilities.GetLocalizedString("MultidayToolPart_EventBarOnly");
            cbShowTimeString.Text = " " + Utilities.GetLocalizedString("MultidayToolPart_ShowTimeString");
        }

        /// <summary>
        /// Creates the child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The lists are filled before anything is restored, because SetOldControlsValues
            // selects items with FindByValue and finds nothing in an empty list.
            Utilities.FillHourDropDowns(ddDayStartHour, ddDayEndHour);
            FillDropDownListsValues();
            base.CreateChildControls();
            // Restoring depends on the order of calls: LoadProperties must come before
            // CreateChildControls, or the stored values are never applied.
            if (loadPropertiesIsCalled)
            {
                SetOldControlsValues();
            }
        }

        /// <summary>
        /// Called before rendering.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected override void OnPreRender(EventArgs e)
        {
            LocalizeTemplateControls();
            base.OnPreRender(e);
        }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public override IDictionary<string, object> Properties
        {
            get
            {
                // Returns a new dictionary built from the controls' current state on each read, so
                // changes to the returned object do not reach the controls.
                return GetPropertiesDictionary();
            }
        }

        /// <summary>
        /// Gets the properties dictionary.
        /// </summary>
        private Dictionary<string, object> GetPropertiesDictionary()
        {
            // Every value is a string. Booleans go through bool.ToString ("True"/"False"), which
            // bool.Parse in SetOldControlsValues accepts. Colours come from the pickers as CSS
            // values. Only the two format boxes are trimmed; the row height and height text are
            // stored as typed.
            return new Dictionary<string, object>{
                                { "DayStartHour", ddDayStartHour.SelectedValue},
                                { "DayEndHour", ddDayEndHour.SelectedValue },
                                { "MultidayFirstDayOfWeek", WeekStart.SelectedValue },
                                { "MultidayRowsPerHour", ddRowsPerHour.SelectedValue },
                                { "MultidayGridRowHeight", txtRowHeight.Text },
                                { "MultidayTimeLabelsPerHour", ddLabelsPerHour.SelectedValue },
                                { "MultiDayShowHeader", cbShowHeader.Checked.ToString() },
                                { "MultidayHeaderFormat", tbMultiDayHeaderFormat.Text.Trim() },
                                { "MultidayLeftColumnTimeFormat", tbLeftColumnTimeFormat.Text.Trim() },
                                { "MultiDayShowEventBar", cbShowEventBar.Checked.ToString() },
                                { "MultiDayEventBarOnly", cbEventBarOnly.Checked.ToString() },
                                { "MultidayTodayBackgroundColor", selectTodayBackground.GetColorCssValue() },
                                { "MultidayHeaderTodayBackgroundColor", selectTodayHeaderBackground.GetColorCssValue() },
                                { "MultidayHeight", txtHeight.Text },
                                { "MultidayShowZeroInTimeString", cbShowZeroesInTimeString.Checked.ToString()},
                                { "MultidayShowTimeString", cbShowTimeString.Checked.ToString()}
                                };
        }

        /// <summary>
        /// Loads the properties.
        /// </summary>
        /// <param name="props">The props.</param>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            // Nothing is applied here; the values reach the controls only when CreateChildControls
            // runs afterwards.
            userControlState = props;
            loadPropertiesIsCalled = true;
        }

        private string GetValByKey(string key)
        {
            // A missing key gives an empty string, which every caller treats as "leave the control
            // alone". A null value casts to null and is skipped the same way, while a non-string
            // value makes the cast throw.
            return userControlState.ContainsKey(key) ? (string)userControlState[key] : String.Empty;
        }

        /// <summary>
        /// Sets the user control state.
        /// </summary>
        private void SetOldControlsValues()
        {
            // day start
            if (!String.IsNullOrEmpty(GetValByKey("DayStartHour")))
            {
                // FindByValue returns null for a value no longer in the list (for example an hour
                // the list does not contain), and then the current selection stays.
                var selectedDayStart = ddDayStartHour.Items.FindByValue(GetValByKey("DayStartHour"));
                if (selectedDayStart != null)
                {
                    // The old selection is cleared first, because a DropDownList with two items
                    // marked Selected throws when it renders.
                    ddDayStartHour.ClearSelection();
                    selectedDayStart.Selected = true;
                }
            }

            // day end
            if (!String.IsNullOrEmpty(GetValByKey("DayEndHour")))
            {
                var selectedDayEnd = ddDayEndHour.Items.FindByValue(GetValByKey("DayEndHour"));
                if (selectedDayEnd != null)
                {
                    ddDayEndHour.ClearSelection();
                    selectedDayEnd.Selected = true;
                }
            }

            // Week start values are "1" for Monday and "0" for Sunday, as filled in
            // FillDropDownListsValues.
            if (!String.IsNullOrEmpty(GetValByKey("MultidayFirstDayOfWeek")))
            {
                var selectedMultidayFirstDayOfWeek = WeekStart.Items.FindByValue(GetValByKey("MultidayFirstDayOfWeek"));
                if (selectedMultidayFirstDayOfWeek != null)
                {
                    WeekStart.ClearSelection();
                    selectedMultidayFirstDayOfWeek.Selected = true;
                }
            }

            // Only values that are present in the list can be restored; a stored "5" matches no
            // item, so the selection does not change.
            if (!String.IsNullOrEmpty(GetValByKey("MultidayRowsPerHour")))
            {
                var selectedRowsPerHour = ddRowsPerHour.Items.FindByValue(GetValByKey("MultidayRowsPerHour"));
                if (selectedRowsPerHour != null)
                {
                    ddRowsPerHour.ClearSelection();
                    selectedRowsPerHour.Selected = true;
                }
            }

            // Text values are copied as stored, with no numeric check; whatever was typed comes
            // back unchanged.
            if (!String.IsNullOrEmpty(GetValByKey("MultidayGridRowHeight")))
            {
                txtRowHeight.Text = GetValByKey("MultidayGridRowHeight");
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultidayHeight")))
            {
                txtHeight.Text = GetValByKey("MultidayHeight");
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultidayTimeLabelsPerHour")))
            {
                var selectedLabelsPerHour = ddLabelsPerHour.Items.FindByValue(GetValByKey("MultidayTimeLabelsPerHour"));
                if (selectedLabelsPerHour != null)
                {
                    ddLabelsPerHour.ClearSelection();
                    selectedLabelsPerHour.Selected = true;
                }
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultiDayShowHeader")))
            {
                // bool.Parse ignores case and surrounding spaces, so "true" or " False " work, but
                // text such as "yes" throws a FormatException here and stops the rest of the
                // restore.
                bool showHeader = bool.Parse(GetValByKey("MultiDayShowHeader"));
                cbShowHeader.Checked = showHeader;
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultiDayShowEventBar")))
            {
                bool showEventBar = bool.Parse(GetValByKey("MultiDayShowEventBar"));
                cbShowEventBar.Checked = showEventBar;
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultiDayEventBarOnly")))
            {
                bool showEventBarOnly = bool.Parse(GetValByKey("MultiDayEventBarOnly"));
                cbEventBarOnly.Checked = showEventBarOnly;
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultidayTodayBackgroundColor")))
            {
                // The CSS colour string written by GetColorCssValue is turned back into an integer
                // colour for the picker.
                int color = Utilities.ParseRgbToArgb(GetValByKey("MultidayTodayBackgroundColor"));
                selectTodayBackground.SetColor(color);
            }
            if (!String.IsNullOrEmpty(GetValByKey("MultidayHeaderTodayBackgroundColor")))
            {
                int color = Utilities.ParseRgbToArgb(GetValByKey("MultidayHeaderTodayBackgroundColor"));
                selectTodayHeaderBackground.SetColor(color);
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultidayShowZeroInTimeString")))
            {
                bool showZeroes = bool.Parse(GetValByKey("MultidayShowZeroInTimeString"));
                cbShowZeroesInTimeString.Checked = showZeroes;
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultidayShowTimeString")))
            {
                bool showTime = bool.Parse(GetValByKey("MultidayShowTimeString"));
                cbShowTimeString.Checked = showTime;
            }

            // Format strings are trimmed when saved, so clearing the box or typing only spaces
            // stores "", and on the next load the box keeps its markup default instead of staying
            // empty.
            if (!String.IsNullOrEmpty(GetValByKey("MultidayHeaderFormat")))
            {
                tbMultiDayHeaderFormat.Text = GetValByKey("MultidayHeaderFormat");
            }

            if (!String.IsNullOrEmpty(GetValByKey("MultidayLeftColumnTimeFormat")))
            {
                tbLeftColumnTimeFormat.Text = GetValByKey("MultidayLeftColumnTimeFormat");
            }
        }

        /// <summary>
        /// Fills the drop down lists values.
        /// </summary>
        private void FillDropDownListsValues()
        {
            //Rows per hour
            ddRowsPerHour.Items.Clear();
            // Rows and labels per hour offer 1, 2, 3, 4, 6 and 12, each of which divides 60
            // evenly; for example, 4 gives 15 minutes per step.
            ddRowsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_One"), "1"));
            ddRowsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Two"), "2"));
            ddRowsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Three"), "3"));
            ddRowsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Four"), "4"));
            ddRowsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Six"), "6"));
            ddRowsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Twelve"), "12"));

            //Time labels per hour
            ddLabelsPerHour.Items.Clear();
            ddLabelsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_One"), "1"));
            ddLabelsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Two"), "2"));
            ddLabelsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Three"), "3"));
            ddLabelsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Four"), "4"));
            ddLabelsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Six"), "6"));
            ddLabelsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Twelve"), "12"));

            // Every list is cleared before items are added, so a second call does not add
            // duplicates. Monday is added first, so it shows as the default when nothing is
            // restored.
            WeekStart.Items.Clear();
            WeekStart.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Monday"), "1"));
            WeekStart.Items.Add(new ListItem(Utilities.GetLocalizedString("MultidayToolPart_Sunday"), "0"));
        }
    }
}
