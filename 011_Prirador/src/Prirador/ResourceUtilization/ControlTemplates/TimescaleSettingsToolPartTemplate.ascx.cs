/*
 * Edits a TimescaleConfig through text boxes and one check box. The host must call LoadProperties
 * first, passing a dictionary that holds a TimescaleConfig under the key "TimescaleConfig".
 * CreateChildControls then copies that object's label formats into the controls, but only on the
 * first render; a ViewState flag makes later postbacks keep what the user typed. Each read of
 * Properties builds a fresh TimescaleConfig from the current control values and returns it under
 * the same key, so the output can be passed back through LoadProperties.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Prirador.ResourceUtilization;
using Prirador.ResourceUtilization.Controls;

namespace Prirador.ResourceUtilization.ControlTemplates
{
    public partial class TimescaleSettingsToolPartTemplate : ToolPartTemplateBase
    {
        /// <summary>
        /// Holds the dictionary given to LoadProperties as the same reference. It is read only
        /// while the controls are first filled, and stays null if LoadProperties was never called.
        /// </summary>
        private IDictionary<string, object> _properties;

        protected override void OnInit(EventArgs e)
        {
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            // The flag exists only after the first fill. Postbacks skip this block, so the posted
            // text box values are not overwritten by the stored config.
            if (ViewState["TimescaleSettingsToolPartTemplate_PostBack"] == null)
            {
                // A missing key makes the indexer throw. A value of another type fails the cast. A
                // null value passes the cast but fails at the first property read below.
                var info = (TimescaleConfig)_properties["TimescaleConfig"];

                tbxHoursTopTierLabelFormat.Text = info.HoursTopTierLabelFormat;
                tbxHoursBottomTierLabelFormat.Text = info.HoursBottomTierLabelFormat;

                tbxDaysTopTierLabelFormat.Text = info.DaysTopTierLabelFormat;
                tbxDaysBottomTierLabelFormat.Text = info.DaysBottomTierLabelFormat;

                tbxQuarterDaysTopTierLabelFormat.Text = info.QuarterDaysTopTierLabelFormat;
                tbxQuarterDaysBottomTierLabelFormat.Text = info.QuarterDaysBottomTierLabelFormat;

                tbxWeeksTopTierLabelFormat.Text = info.WeeksTopTierLabelFormat;
                tbxWeeksBottomTierLabelFormat.Text = info.WeeksBottomTierLabelFormat;
                cbShowWeekNumber.Checked = info.ShowWeekNumber;

                tbxMonthsBottomTierLabelFormat.Text = info.MonthsBottomTierLabelFormat;
                tbxThirdsOfMonthTopTierLabelFormat.Text = info.ThirdsOfMonthTopTierLabelFormat;

                tbxQuartersTopTierLabelFormat.Text = info.QuartersTopTierLabelFormat;
                tbxHalfYearsTopTierLabelFormat.Text = info.HalfYearsTopTierLabelFormat;

                // Setting the flag after the copy means the block runs once for as long as this
                // ViewState lives.
                ViewState["TimescaleSettingsToolPartTemplate_PostBack"] = true;
            }
        }

        /// <summary>
        /// Only stores the reference. The controls are filled later, in CreateChildControls.
        /// </summary>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _properties = props;
        }

        /// <summary>
        /// Returns ToString() of the stored value for a present key, or an empty string when the
        /// key is absent.
        /// </summary>
        private string GetStringValue(string code)
        {
            if (_properties.ContainsKey(code))
            {
                return _properties[code].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Nothing is cached. Every read returns a new dictionary and a new TimescaleConfig that
        /// reflect the controls at that moment.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get
            { 
                return GetProperties();
            }
        }

        /// <summary>
        /// Values are copied straight from the controls with no checks, so an empty text box gives
        /// an empty string. The result uses the key "TimescaleConfig", the same key
        /// CreateChildControls reads.
        /// </summary>
        private Dictionary<string, object> GetProperties()
        {
            Dictionary<string, object> retVal = new Dictionary<string, object>();

            var info = new TimescaleConfig();
            info.HoursTopTierLabelFormat = tbxHoursTopTierLabelFormat.Text;
            info.HoursBottomTierLabelFormat = tbxHoursBottomTierLabelFormat.Text;
            info.QuarterDaysTopTierLabelFormat = tbxQuarterDaysTopTierLabelFormat.Text;
            info.QuarterDaysBottomTierLabelFormat = tbxQuarterDaysBottomTierLabelFormat.Text;
            info.DaysTopTierLabelFormat = tbxDaysTopTierLabelFormat.Text;
            info.DaysBottomTierLabelFormat = tbxDaysBottomTierLabelFormat.Text;
            info.WeeksTopTierLabelFormat = tbxWeeksTopTierLabelFormat.Text;
            info.WeeksBottomTierLabelFormat = tbxWeeksBottomTierLabelFormat.Text;
            info.ShowWeekNumber = cbShowWeekNumber.Checked;
            info.MonthsBottomTierLabelFormat = tbxMonthsBottomTierLabelFormat.Text;
            info.ThirdsOfMonthTopTierLabelFormat = tbxThirdsOfMonthTopTierLabelFormat.Text;
            info.QuartersTopTierLabelFormat = tbxQuartersTopTierLabelFormat.Text;
            info.HalfYearsTopTierLabelFormat = tbxHalfYearsTopTierLabelFormat.Text;

            retVal["TimescaleConfig"] = info;

            return retVal;
        }
    }
}
