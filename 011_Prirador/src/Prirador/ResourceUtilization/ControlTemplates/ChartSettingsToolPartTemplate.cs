/*
 * Edits a ViewConfig through form controls in the chart settings panel. ChartSettingsToolPart
 * passes the web part's ViewConfig in through LoadProperties under the key "ViewConfig".
 * CreateChildControls copies its values into the controls on the first render only. Reading
 * Properties later builds a new ViewConfig from whatever the controls hold, replacing unparsable
 * or out-of-range numbers with defaults, and the editor part assigns that object back to the web
 * part.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.ResourceUtilization.Controls;
using System.Collections;

namespace Prirador.ResourceUtilization.ControlTemplates
{
    public class ChartSettingsToolPartTemplate : ToolPartTemplateBase
    {
        /// <summary>
        /// Set by LoadProperties. CreateChildControls reads its "ViewConfig" entry, so it must be
        /// loaded before the controls are created.
        /// </summary>
        private IDictionary<string, object> _props;
        protected Label lblGanttWidth;
        protected TextBox txbGanttWidth;
        protected Label lblGanttHeight;
        protected TextBox txbGanttHeight;
        protected Label Label1;
        protected TextBox txbGanttViewWidth;
        protected Label lblSplitterPosition;
        protected TextBox txbSplitterPosition;
        protected Label lblStopExpandLevel;
        protected TextBox txbStopExpandLevel;
        protected Label lblDefaultTimeScale;
        /// <summary>
        /// The order of the items added in CreateChildControls gives meaning to the stored
        /// DefaultTimeScale index: 0 is Hours, 2 is Days, 7 is Half Years.
        /// </summary>
        protected DropDownList ddlDefaultTimeScale;

        protected Label lblScrollToTask;
        protected DropDownList ddlScrollToTask;

        protected Label lblPaginMode;
        protected DropDownList ddlPaginMode;


        protected Label lblFitDateInterval;
        protected DropDownList ddlFitDateInterval;


        protected CheckBox cbShowFindAndFilterPanel;
        protected CheckBox cbShowLegend;
        protected CheckBox cbShowPrintButton;
        protected CheckBox cbShowHLines;

        protected Label lblFirstDayOfWeek;
        protected DropDownList ddlFirstDayOfWeek;
        protected Label lblFirstWeekOfYear;
        protected DropDownList ddlFirstWeekOfYear;
        protected CheckBox cbShowWeekNumbers;

        protected Label lblTaskColor;
        protected ColorPicker cpTaskColor;
        protected CheckBox cbGradientTaskColor;

        protected Label lblProgressBarColor;
        protected ColorPicker cpProgressBarColor;

        protected Label lblSummaryColor;
        protected ColorPicker cpSummaryColor;

        protected Label lblMileStoneColor;
        protected ColorPicker cpMilestoneColor;

        protected Label lblThresholds;

        protected Label lblYellowThreshold;
        protected TextBox tbYellowThreshold;
        protected Label lblRedThreshold;
        protected TextBox tbRedThreshold;


        protected override void OnInit(EventArgs e)
        {
        }

        protected override void OnPreRender(EventArgs e)
        {

            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            // The ViewState flag makes this initialisation run once. On postbacks the controls
            // keep their posted values and are not refilled, which would otherwise add the
            // dropdown items again and overwrite the user's input.
            if (ViewState["ChartSettingsToolPartTemplate_PostBack"] == null)
            {

                ViewConfig @viewConfig = (ViewConfig)_props["ViewConfig"];
                txbGanttWidth.Text = @viewConfig.Width;
                txbGanttHeight.Text = @viewConfig.Height;
                txbSplitterPosition.Text = @viewConfig.SplitterPosition.ToString();
                txbStopExpandLevel.Text = @viewConfig.StopExpandLevel.ToString();

                ddlDefaultTimeScale.Items.Add("Hours");
                ddlDefaultTimeScale.Items.Add("Quarter Days");
                ddlDefaultTimeScale.Items.Add("Days");
                ddlDefaultTimeScale.Items.Add("Weeks");
                ddlDefaultTimeScale.Items.Add("Thirds Of Month");
                ddlDefaultTimeScale.Items.Add("Months");
                ddlDefaultTimeScale.Items.Add("Quarters");
                ddlDefaultTimeScale.Items.Add("Half Years");
                // The stored index selects the item at that position in the list built just above.
                ddlDefaultTimeScale.SelectedIndex = @viewConfig.DefaultTimeScale;

                cpTaskColor.SelectColor(@viewConfig.TaskColor);
                cpProgressBarColor.SelectColor(@viewConfig.ProgressBarColor);
                cpSummaryColor.SelectColor(@viewConfig.SummaryColor);
                cpMilestoneColor.SelectColor(@viewConfig.MilestoneColor);

				// These two dropdowns receive no items here, so their items must be declared in
				// the .ascx markup. The stored integer is matched against those items as text.
				ddlFirstDayOfWeek.SelectedValue = @viewConfig.FirstDayOfWeek.ToString();
				ddlFirstWeekOfYear.SelectedValue = @viewConfig.FirstWeekOfYear.ToString();

				cbShowWeekNumbers.Checked = @viewConfig.ShowWeekNumbers;

				cbShowFindAndFilterPanel.Checked = @viewConfig.ShowFindAndFilterPanel;
                
                // ScrollToTaskMode 0 means "Middle of the View" and 1 means "Begin of the View".
                ddlScrollToTask.Items.Add("Middle of the View");
                ddlScrollToTask.Items.Add("Begin of the View");
				ddlScrollToTask.SelectedIndex = @viewConfig.ScrollToTaskMode;

                cbShowLegend.Checked = @viewConfig.ShowLegend;
                cbGradientTaskColor.Checked = @viewConfig.Gradient;

                tbYellowThreshold.Text = @viewConfig.YellowThreshold.ToString();
                tbRedThreshold.Text = @viewConfig.RedThreshold.ToString();

                cbShowHLines.Checked = @viewConfig.GanttHLine;

                cbShowPrintButton.Checked = @viewConfig.ShowPrintButton;

                txbGanttViewWidth.Text = @viewConfig.ViewWidth.ToString();

                // PagingMode 0 means "Full Page" and 1 means "Half Page".
                ddlPaginMode.Items.Add("Full Page");
                ddlPaginMode.Items.Add("Half Page");
                ddlPaginMode.SelectedIndex = @viewConfig.PagingMode;

                // FitDateInterval also selects a markup-declared item by its text value.
                ddlFitDateInterval.SelectedValue = @viewConfig.FitDateInterval.ToString();

                ViewState["ChartSettingsToolPartTemplate_PostBack"] = true;
            }
        }
        
        #region Methods
        /// <summary>
        /// Only stores the dictionary. The controls are filled later, in CreateChildControls.
        /// </summary>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
        }

        private string GetPropsValueOfIndex(string _name)
        {
            if (_props.ContainsKey(_name))
            {
                return _props[_name].ToString();
            }
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Each read builds a new dictionary holding a new ViewConfig taken from the current
        /// control values. ChartSettingsToolPart.ApplyChanges reads it to update the web part.
        /// </summary>
        public override System.Collections.Generic.IDictionary<string, object> Properties
        {
            get
            {
                return GetPropertiesDictionary();
            }
        }
        private System.Collections.Generic.Dictionary<string, object> GetPropertiesDictionary()
        {
            // This local dictionary shadows the field, so the properties passed to LoadProperties
            // are left unchanged.
            Dictionary<string, object> _props = new Dictionary<string, object>();

            //View Config
            ViewConfig viewConfig = new ViewConfig();
            // Width and height are copied exactly as entered, without checks.
            viewConfig.Width = txbGanttWidth.Text;
            viewConfig.Height = txbGanttHeight.Text;
            int intValue;
            // The splitter position must be an integer from 0 to 100. For example, "120" and "abc"
            // both become 50.
            if (int.TryParse(txbSplitterPosition.Text, out intValue) && intValue >= 0 && intValue <= 100)
            {
                viewConfig.SplitterPosition = intValue;
            }
            else
            {
                viewConfig.SplitterPosition = 50;
            }

            viewConfig.DefaultTimeScale = ddlDefaultTimeScale.SelectedIndex;
            viewConfig.TaskColor = cpTaskColor.GetSelectedColor();
            viewConfig.ProgressBarColor = cpProgressBarColor.GetSelectedColor();
            viewConfig.SummaryColor = cpSummaryColor.GetSelectedColor();
            viewConfig.MilestoneColor = cpMilestoneColor.GetSelectedColor();


            int IDDValue;
            // Negative or non-numeric levels become 0.
            if (int.TryParse(txbStopExpandLevel.Text, out IDDValue) && IDDValue >= 0)
            {
                viewConfig.StopExpandLevel = IDDValue;
            }
            else
            {
                viewConfig.StopExpandLevel = 0;
            }

            // int.Parse throws if a selected value is not an integer, so the markup items must
            // carry integer values.
            viewConfig.FirstDayOfWeek = int.Parse(ddlFirstDayOfWeek.SelectedValue);
            viewConfig.FirstWeekOfYear = int.Parse(ddlFirstWeekOfYear.SelectedValue);

            viewConfig.ShowWeekNumbers = cbShowWeekNumbers.Checked;

            viewConfig.ShowFindAndFilterPanel = cbShowFindAndFilterPanel.Checked;
            viewConfig.ScrollToTaskMode = ddlScrollToTask.SelectedIndex;

            int yellowWarn;
            // Any integer is accepted for either threshold. Text that does not parse falls back to
            // 1 for yellow and 2 for red.
            if (int.TryParse(tbYellowThreshold.Text, out yellowWarn))
            {
                viewConfig.YellowThreshold = yellowWarn;
            }
            else
            {
                viewConfig.YellowThreshold = 1;
            }

            int redWarn;
            if (int.TryParse(tbRedThreshold.Text, out redWarn))
            {
                viewConfig.RedThreshold = redWarn;
            }
            else
            {
                viewConfig.RedThreshold = 2;
            }

            viewConfig.ShowLegend = cbShowLegend.Checked;
            viewConfig.Gradient = cbGradientTaskColor.Checked;
            viewConfig.GanttHLine = cbShowHLines.Checked;

            viewConfig.ShowPrintButton = cbShowPrintButton.Checked;


            int newGanttViewWidth;
            // The width must lie from 1024 to 5120. For example, "800" or empty text becomes 2000.
            if (int.TryParse(txbGanttViewWidth.Text, out newGanttViewWidth) && newGanttViewWidth >= 1024 && newGanttViewWidth <= 5120)
            {
                viewConfig.ViewWidth = newGanttViewWidth;
            }
            else
            {
                viewConfig.ViewWidth = 2000;
            }

            viewConfig.PagingMode = ddlPaginMode.SelectedIndex;


            int ss;
            // Only 0 through 5 are kept. Anything else, including a non-numeric value, becomes 1.
            if (int.TryParse(ddlFitDateInterval.SelectedValue, out ss) && ss >= 0 && ss <= 5)
            {
                viewConfig.FitDateInterval = ss;
            }
            else
            {
                viewConfig.FitDateInterval = 1;
            }

            _props["ViewConfig"] = viewConfig;

            return _props;
        }
    }
}
