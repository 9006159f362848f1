/*
 * Edits a calendar's year-view settings as a set of string-valued properties. LoadProperties only
 * stores the incoming dictionary. CreateChildControls later copies each non-empty value into its
 * check box, text box or color picker. Properties reads the controls back into a fresh dictionary
 * under the same keys, writing check boxes as "True"/"False" and colors as CSS rgb strings, so a
 * saved dictionary can be loaded again. Captions are localized in OnPreRender on every request.
 */
using System;
using System.Collections.Generic;
using Prirador.SharePoint.Calendar;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class CalendarYearToolPartTemplate : CalendarToolPartTemplateBase
    {
        #region Controls
        protected System.Web.UI.WebControls.CheckBox cbShowHeader;
        protected System.Web.UI.WebControls.CheckBox cbShowYearOnFirstMonth;
        protected System.Web.UI.WebControls.TextBox txtMonthInRow;
        protected System.Web.UI.WebControls.TextBox txtMonthInYear;
        protected System.Web.UI.WebControls.TextBox txtItemHeight;
        protected System.Web.UI.WebControls.TextBox txtMoreItemsText;        
        protected System.Web.UI.WebControls.Literal ltrMonthInRow;
        protected System.Web.UI.WebControls.Literal ltrMonthInYear;
        protected System.Web.UI.WebControls.Literal ltrItemHeight;
        protected System.Web.UI.WebControls.Literal ltrMoreItemsText;
        protected System.Web.UI.WebControls.TextBox txtHeight;
        protected System.Web.UI.WebControls.Literal ltrHeight;
        protected System.Web.UI.WebControls.CheckBox cbShowDatesRange;
        protected Prirador.SharePoint.Calendar.Templates.ColorPicker selectColorBackground;
        protected Prirador.SharePoint.Calendar.Templates.ColorPicker selectTodayBackground;
        #endregion

        /// <summary>
        /// Dictionary from the last LoadProperties call. GetProp reads it, so it must be set before
        /// LoadProps runs, and _hasPropsToLoad ensures that.
        /// </summary>
        private IDictionary<string, object> _properties;
        /// <summary>
        /// Only LoadProperties sets this. Without it, CreateChildControls skips LoadProps and the
        /// controls keep their markup values.
        /// </summary>
        private bool _hasPropsToLoad;

        /// <summary>
        /// Runs from OnPreRender, so the texts are set again on every request, postbacks included.
        /// The check box captions start with a space to separate the text from the box. Both
        /// pickers get the same color label.
        /// </summary>
        private void SetLocalization()
        {
            cbShowHeader.Text = " " + Utilities.GetLocalizedString("YearToolPart_ShowHeader");
            cbShowYearOnFirstMonth.Text = " " + Utilities.GetLocalizedString("YearToolPart_ShowYearOnFirstmonth");
            ltrMonthInRow.Text = Utilities.GetLocalizedString("YearToolPart_MonthesInRow");
            ltrMonthInYear.Text = Utilities.GetLocalizedString("YearToolPart_MonthesInYear");
            ltrItemHeight.Text = Utilities.GetLocalizedString("YearToolPart_ItemHeight");
            ltrMoreItemsText.Text = Utilities.GetLocalizedString("YearToolPart_MoreItemsText");           
            ltrHeight.Text = Utilities.GetLocalizedString("YearToolPart_Height");
            cbShowDatesRange.Text = " " + Utilities.GetLocalizedString("YearToolPart_ShowDatesRange");
            selectColorBackground.Caption = Utilities.GetLocalizedString("YearToolPart_SelectedYearBackground");
            selectColorBackground.ColorLabel = Utilities.GetLocalizedString("YearToolPart_Color");
            selectTodayBackground.Caption = Utilities.GetLocalizedString("YearToolPart_TodayBackground");
            selectTodayBackground.ColorLabel = Utilities.GetLocalizedString("YearToolPart_Color");
        }

        protected override void CreateChildControls()
        {
            // The base controls come first and LoadProps then overwrites their values, so loaded
            // settings take precedence over markup defaults. Properties loaded after this runs
            // reach the controls only if CreateChildControls runs again.
            base.CreateChildControls();

            if (_hasPropsToLoad)
            {
                LoadProps();
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            SetLocalization();
            base.OnPreRender(e);
        }

        public override IDictionary<string, object> Properties
        {
            get
            {
                // Builds a new dictionary from the current control values on each read. Editing
                // the returned dictionary does not change the controls.
                return GetProps();
            }
        }
        private Dictionary<string, object> GetProps()
        {
            // The month counts and item height are trimmed, but the more-items text and height
            // keep their whitespace. Check boxes give "True" or "False", which bool.Parse in
            // LoadProps accepts. Colors come from GetColorCssValue, e.g. "rgb(51, 102, 153)".
            Dictionary<string, object> properties = new Dictionary<string, object>()
            {
                {"YearShowHeader",cbShowHeader.Checked.ToString()},
                {"YearShowYearOnFirstMonth", cbShowYearOnFirstMonth.Checked.ToString()},
                {"YearMonthInRow", txtMonthInRow.Text.Trim()},
                {"YearMonthInYear", txtMonthInYear.Text.Trim()},
                {"YearItemHeight", txtItemHeight.Text.Trim()},               
                {"YearMoreItemsText", txtMoreItemsText.Text},                
                {"YearSelectedYearBackgroundColor", selectColorBackground.GetColorCssValue()},
                {"YearTodayBackgroundColor", selectTodayBackground.GetColorCssValue()},
                {"YearHeight", txtHeight.Text},
                {"YearShowDatesRange", cbShowDatesRange.Checked.ToString()}
            };

            return properties;
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            // Only stores the values. They reach the controls in CreateChildControls, after the
            // base class has built them.
            _properties = props;
            _hasPropsToLoad = true;
        }

        private void LoadProps()
        {
            // A missing key or empty value leaves the control untouched. Boolean values must pass
            // bool.Parse ("True" or "false" in any case). Any other text throws FormatException,
            // which ends the load before the remaining settings are applied.
            if (!string.IsNullOrEmpty(GetProp("YearShowHeader")))
            {
                cbShowHeader.Checked = bool.Parse(GetProp("YearShowHeader"));
            }
            if (!string.IsNullOrEmpty(GetProp("YearShowYearOnFirstMonth")))
            {
                cbShowYearOnFirstMonth.Checked = bool.Parse(GetProp("YearShowYearOnFirstMonth"));
            }
            if (!string.IsNullOrEmpty(GetProp("YearMonthInRow")))
            {
                txtMonthInRow.Text = GetProp("YearMonthInRow");
            }
            if (!string.IsNullOrEmpty(GetProp("YearMonthInYear")))
            {
                txtMonthInYear.Text = GetProp("YearMonthInYear");
            }
            if (!string.IsNullOrEmpty(GetProp("YearItemHeight")))
            {
                txtItemHeight.Text = GetProp("YearItemHeight");
            }
            if (!string.IsNullOrEmpty(GetProp("YearHeight")))
            {
                txtHeight.Text = GetProp("YearHeight");
            }
            if (!string.IsNullOrEmpty(GetProp("YearMoreItemsText")))
            {
                txtMoreItemsText.Text = GetProp("YearMoreItemsText");
            }
            // The stored color string goes through Utilities.ParseRgbToArgb, and SetColor splits
            // the result into the red, green and blue boxes.
            if (!string.IsNullOrEmpty(GetProp("YearSelectedYearBackgroundColor")))
            {
                int color = Utilities.ParseRgbToArgb(GetProp("YearSelectedYearBackgroundColor"));
                selectColorBackground.SetColor(color);
            }
            if (!string.IsNullOrEmpty(GetProp("YearTodayBackgroundColor")))
            {
                int color = Utilities.ParseRgbToArgb(GetProp("YearTodayBackgroundColor"));
                selectTodayBackground.SetColor(color);
            }
            if (!string.IsNullOrEmpty(GetProp("YearShowDatesRange")))
            {
                cbShowDatesRange.Checked = bool.Parse(GetProp("YearShowDatesRange"));
            }           
        }

        private string GetProp(string propName)
        {
            // A missing key yields an empty string, which LoadProps treats as not set. A null
            // value returns null, which IsNullOrEmpty also skips. A stored non-string value makes
            // the cast throw.
            if (_properties.ContainsKey(propName))
            {
                return (string)_properties[propName];
            }
            return string.Empty;
        }
    }
}
