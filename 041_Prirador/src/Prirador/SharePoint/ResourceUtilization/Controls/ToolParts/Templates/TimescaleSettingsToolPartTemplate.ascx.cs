/*
 * Code-behind for the timescale settings user control: it fills text boxes and a check box from a
 * TimescaleConfig, then builds a new TimescaleConfig from whatever the user typed. An editor part
 * first calls LoadProperties with a dictionary, then child-control creation copies the config into
 * the controls once, and later reads of Properties collect the edited values. Values only flow out
 * through Properties, never back into the passed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates {
    public class TimescaleSettingsToolPartTemplate : ToolPartTemplateBase {
        #region Fields
        /// <summary>
        /// Assigned from the markup controls whose IDs match these names; each label pairs with the
        /// text box after it, and the check box carries ShowWeekNumber.
        /// </summary>
        protected Label lblHoursTopTierLabelFormat;
        protected TextBox tbxHoursTopTierLabelFormat;
        protected Label lblHoursBottomTierLabelFormat;
        protected TextBox tbxHoursBottomTierLabelFormat;
        protected Label lblQuarterDaysTopTierLabelFormat;
        protected TextBox tbxQuarterDaysTopTierLabelFormat;
        protected Label lblQuarterDaysBottomTierLabelFormat;
        protected TextBox tbxQuarterDaysBottomTierLabelFormat;
        protected Label lblDaysTopTierLabelFormat;
        protected TextBox tbxDaysTopTierLabelFormat;
        protected Label lblDaysBottomTierLabelFormat;
        protected TextBox tbxDaysBottomTierLabelFormat;
        protected Label lblWeeksTopTierLabelFormat;
        protected TextBox tbxWeeksTopTierLabelFormat;
        protected Label lblWeeksBottomTierLabelFormat;
        protected TextBox tbxWeeksBottomTierLabelFormat;
        protected CheckBox cbShowWeekNumber;
        protected Label lblThirdsOfMonthTopTierLabelFormat;
        protected TextBox tbxThirdsOfMonthTopTierLabelFormat;
        protected Label lblMonthsBottomTierLabelFormat;
        protected TextBox tbxMonthsBottomTierLabelFormat;
        protected Label lblQuartersTopTierLabelFormat;
        protected TextBox tbxQuartersTopTierLabelFormat;
        protected Label lblHalfYearsTopTierLabelFormat;
        protected TextBox tbxHalfYearsTopTierLabelFormat;

        #endregion
        #region Template Methods
        protected override void OnInit( EventArgs e ) {

        }

        protected override void OnPreRender( EventArgs e ) {
            base.OnPreRender( e );
        }

        protected override void CreateChildControls() {

            // The ViewState flag makes the copy from the config happen only on the first creation;
            // on postbacks the controls keep the user's posted text instead of being reset to
            // stored values.
            if( ViewState["TimescaleSettingsToolPartTemplate_PostBack"] == null ) {
                // this section for initial loading
                var cfg = (TimescaleConfig)props["TimescaleConfig"];
                tbxHoursTopTierLabelFormat.Text = cfg.HoursTopTierLabelFormat;
                tbxHoursBottomTierLabelFormat.Text = cfg.HoursBottomTierLabelFormat;
                tbxDaysTopTierLabelFormat.Text = cfg.DaysTopTierLabelFormat;
                tbxDaysBottomTierLabelFormat.Text = cfg.DaysBottomTierLabelFormat;
                tbxQuarterDaysTopTierLabelFormat.Text = cfg.QuarterDaysTopTierLabelFormat;
                tbxQuarterDaysBottomTierLabelFormat.Text = cfg.QuarterDaysBottomTierLabelFormat;
                tbxWeeksTopTierLabelFormat.Text = cfg.WeeksTopTierLabelFormat;
                tbxWeeksBottomTierLabelFormat.Text = cfg.WeeksBottomTierLabelFormat;
                cbShowWeekNumber.Checked = cfg.ShowWeekNumber;
                tbxMonthsBottomTierLabelFormat.Text = cfg.MonthsBottomTierLabelFormat;
                tbxThirdsOfMonthTopTierLabelFormat.Text = cfg.ThirdsOfMonthTopTierLabelFormat;
                tbxQuartersTopTierLabelFormat.Text = cfg.QuartersTopTierLabelFormat;
                tbxHalfYearsTopTierLabelFormat.Text = cfg.HalfYearsTopTierLabelFormat;

                ViewState["TimescaleSettingsToolPartTemplate_PostBack"] = true;
            }
        }

        /// <summary>
        /// Reference to the caller's dictionary, kept as is rather than copied, so later changes by
        /// the caller are visible here.
        /// </summary>
        IDictionary<string, object> props;
        public override void LoadProperties( IDictionary<string, object> props ) {
            this.props = props;
        }

        /// <summary>
        /// Returns the stored value as text, or an empty string when the key is missing; a stored
        /// null would throw on ToString.
        /// </summary>
        string GetPropertyValue( string key ) {
            if( props.ContainsKey( key ) )
                return props[key].ToString();
            return string.Empty;
        }

        /// <summary>
        /// Not cached: each read builds a new dictionary from the current control values, so two
        /// reads give two separate TimescaleConfig objects.
        /// </summary>
        public override IDictionary<string, object> Properties {
            get {
                return GetSavedProperties();
            }
        }

        /// <summary>
        /// The result holds a single key, TimescaleConfig, whose object starts from the constructor
        /// defaults and then has every one of its properties overwritten from the controls,
        /// including ShowWeekNumber from the check box.
        /// </summary>
        private Dictionary<string, object> GetSavedProperties() {
            // this section for save changes.
            Dictionary<string, object> _props = new Dictionary<string, object>();
            var cfg = new TimescaleConfig();
            cfg.HoursTopTierLabelFormat = tbxHoursTopTierLabelFormat.Text;
            cfg.HoursBottomTierLabelFormat = tbxHoursBottomTierLabelFormat.Text;
            cfg.QuarterDaysTopTierLabelFormat = tbxQuarterDaysTopTierLabelFormat.Text;
            cfg.QuarterDaysBottomTierLabelFormat = tbxQuarterDaysBottomTierLabelFormat.Text;
            cfg.DaysTopTierLabelFormat = tbxDaysTopTierLabelFormat.Text;
            cfg.DaysBottomTierLabelFormat = tbxDaysBottomTierLabelFormat.Text;
            cfg.WeeksTopTierLabelFormat = tbxWeeksTopTierLabelFormat.Text;
            cfg.WeeksBottomTierLabelFormat = tbxWeeksBottomTierLabelFormat.Text;
            cfg.ShowWeekNumber = cbShowWeekNumber.Checked;
            cfg.MonthsBottomTierLabelFormat = tbxMonthsBottomTierLabelFormat.Text;
            cfg.ThirdsOfMonthTopTierLabelFormat = tbxThirdsOfMonthTopTierLabelFormat.Text;
            cfg.QuartersTopTierLabelFormat = tbxQuartersTopTierLabelFormat.Text;
            cfg.HalfYearsTopTierLabelFormat = tbxHalfYearsTopTierLabelFormat.Text;
            _props["TimescaleConfig"] = cfg;

            return _props;
        }
        #endregion

    }
}
