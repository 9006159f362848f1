/*
 * Lets a user edit timescale label formats: CreateChildControls copies a TimescaleConfig from the
 * dictionary given to LoadProperties into text boxes and a checkbox, and the Properties getter
 * builds a new TimescaleConfig back from those controls. LoadProperties has to run before child
 * controls are created. Both directions use the single key "TimescaleConfig", so a Properties
 * result can be passed back into LoadProperties.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates
{
    public partial class TimescaleSettingsToolPartTemplate : ToolPartTemplateBase
    {
        protected override void OnInit(EventArgs e)
        {
            
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
        protected override void CreateChildControls()
        {
            // The flag is stored in ViewState, so it survives postbacks: the config is copied into
            // the controls only on the first request, and later postbacks keep the values the user
            // typed instead of overwriting them with the stored config.
            if (this.ViewState["TimescaleSettingsToolPartTemplate_PostBack"] == null)
            {
                // Requires LoadProperties to have been called with a dictionary holding a
                // TimescaleConfig under this key; a missing key throws on the indexer, and a null
                // value fails at the first property read.
                var config = (TimescaleConfig) _props["TimescaleConfig"];

                tbxHoursTopTierLabelFormat.Text = config.HoursTopTierLabelFormat;
                tbxHoursBottomTierLabelFormat.Text = config.HoursBottomTierLabelFormat;

                tbxDaysTopTierLabelFormat.Text = config.DaysTopTierLabelFormat;
                tbxDaysBottomTierLabelFormat.Text = config.DaysBottomTierLabelFormat;

                tbxQuarterDaysTopTierLabelFormat.Text = config.QuarterDaysTopTierLabelFormat;
                tbxQuarterDaysBottomTierLabelFormat.Text = config.QuarterDaysBottomTierLabelFormat;

                tbxWeeksTopTierLabelFormat.Text = config.WeeksTopTierLabelFormat;
                tbxWeeksBottomTierLabelFormat.Text = config.WeeksBottomTierLabelFormat;
                cbShowWeekNumber.Checked = config.ShowWeekNumber;
                
                tbxMonthsBottomTierLabelFormat.Text = config.MonthsBottomTierLabelFormat;

                tbxThirdsOfMonthTopTierLabelFormat.Text = config.ThirdsOfMonthTopTierLabelFormat;
                
                tbxQuartersTopTierLabelFormat.Text = config.QuartersTopTierLabelFormat;

                tbxHalfYearsTopTierLabelFormat.Text = config.HalfYearsTopTierLabelFormat;
              

                this.ViewState["TimescaleSettingsToolPartTemplate_PostBack"] = true;
            }
        }

       private IDictionary<string, object> _props;
        /// <summary>
        /// Keeps the caller's dictionary by reference; it is read later, when child controls are
        /// created.
        /// </summary>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
        }

        /// <summary>
        /// Returns an empty string rather than throwing when the key is absent.
        /// </summary>
        private string GetPropValue(string prop)
        {
            if (_props.ContainsKey(prop))
            {
                return _props[prop].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Each get builds a new dictionary and TimescaleConfig from the current control values, so
        /// two reads return distinct objects.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get
            {
                return GetValues();
            }
        }

        private Dictionary<string, object> GetValues()
        {
            var props = new Dictionary<string, object>();
            TimescaleConfig cfg = new TimescaleConfig();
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

            props["TimescaleConfig"] = cfg;

            return props;
        }
    }
}
