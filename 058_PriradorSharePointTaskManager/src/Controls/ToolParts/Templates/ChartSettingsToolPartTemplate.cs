/*
 * Shows a Gantt chart view configuration in web form controls and turns the edited controls back
 * into a new configuration object. LoadProperties stores the incoming dictionary, and
 * CreateChildControls then reads its "ViewConfig" entry into the labels, text boxes, drop-downs,
 * check boxes and color pickers once, guarded by a view-state flag. Reading Properties builds a
 * fresh ViewConfig from the current control state, replacing out-of-range or unparsable numbers
 * with fixed defaults. LoadProperties must run before the first CreateChildControls, and the
 * control fields, which are never created here, must be assigned before either method runs.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
                     
namespace Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates
{
    /// <summary>
    /// Overrides the base template's load, create and read members so the tool part can move a
    /// ViewConfig in and out of its controls.
    /// </summary>
    public class ChartSettingsToolPartTemplate : ToolPartTemplateBase
    {
        protected Label lblGanttWidth;
        protected Label lblGanttHeight;
        protected Label lblDefaultTimeScale;
        protected Label lblSplitterPosition;
        protected Label lblStopExpandLevel;
        
        protected TextBox txbGanttWidth;
        protected TextBox txbGanttHeight;
        protected TextBox txbSplitterPosition;
        protected DropDownList ddlDefaultTimeScale;        
        protected DropDownList ddlFirstDayOfWeek;
        protected DropDownList ddlFirstWeekOfYear;
        protected DropDownList ddlScrollToTask;

		protected ColorPicker cpTaskColor;
		protected ColorPicker cpProgressBarColor;
        protected ColorPicker cpSummaryColor;
        protected ColorPicker cpMilestoneColor;
        
        protected TextBox txbStopExpandLevel;
        protected CheckBox cbShowWeekNumbers;
        protected CheckBox cbShowFindAndFilterPanel;
        protected CheckBox cbShowColorCodingLegend;
        protected CheckBox cbGradientTaskColor;
        protected CheckBox cbShowHLines;
        protected CheckBox cbShowPrintButton;
        protected TextBox txbGanttViewWidth;
        protected DropDownList ddlPaginMode;
        protected DropDownList ddlFitDateInterval;
        protected DropDownList ddlSyncMove;

        protected CheckBox cbSummaryTaskBackgroundRowColor;
        protected ColorPicker cpSummaryTaskBackgroundRowColor;

        protected CheckBox cbSummaryTaskForegroundRowColor;
        protected ColorPicker cpSummaryTaskForegroundRowColor;

        protected CheckBox cbGroupNameInUpperCase;

        /// <summary>
        /// Null until LoadProperties runs; CreateChildControls and GetObjectValue both read it
        /// without a null check.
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
            // The flag is stored in ViewState, so the block runs only on the first request. On
            // postbacks the controls keep the user's edits, and the drop-down items added below
            // are not appended a second time.
            if (ViewState["ChartSettingsToolPartTemplate_PostBack"] == null)
            {
                // Throws if the dictionary has no "ViewConfig" key or holds another type under it.
                ViewConfig viewConfig = (ViewConfig) _properties["ViewConfig"];
                //Gantt chart size
				txbGanttWidth.Text = viewConfig.Width;
				txbGanttHeight.Text = viewConfig.Height;
                txbSplitterPosition.Text = viewConfig.SplitterPosition.ToString();
                txbStopExpandLevel.Text = viewConfig.StopExpandLevel.ToString();
                //Default timescale
                ddlDefaultTimeScale.Items.Add("Hours");
                ddlDefaultTimeScale.Items.Add("Quarter Days");
                ddlDefaultTimeScale.Items.Add("Days");
                ddlDefaultTimeScale.Items.Add("Weeks");
                ddlDefaultTimeScale.Items.Add("Thirds Of Month");
                ddlDefaultTimeScale.Items.Add("Months");
                ddlDefaultTimeScale.Items.Add("Quarters");
                ddlDefaultTimeScale.Items.Add("Half Years");
                // Because items were just added, an index below -1 or at least 8 makes the setter
                // throw.
                ddlDefaultTimeScale.SelectedIndex = viewConfig.DefaultTimeScale;
				//Color Coding colors
				cpTaskColor.SelectColor(viewConfig.TaskColor);
                cpProgressBarColor.SelectColor(viewConfig.ProgressBarColor);
                cpSummaryColor.SelectColor(viewConfig.SummaryColor);
                cpMilestoneColor.SelectColor(viewConfig.MilestoneColor);
                //First day of Week
                ddlFirstDayOfWeek.SelectedValue = viewConfig.FirstDayOfWeek.ToString();
                //First Week of Year
                ddlFirstWeekOfYear.SelectedValue = viewConfig.FirstWeekOfYear.ToString();
                //Show Week Numbers
				cbShowWeekNumbers.Checked = viewConfig.ShowWeekNumbers;
                //Serch and Filter Panel
				cbShowFindAndFilterPanel.Checked = viewConfig.ShowFindAndFilterPanel;
                //Scroll to task mode
                ddlScrollToTask.Items.Add("Middle of the View");
                ddlScrollToTask.Items.Add("Begin of the View");
                ddlScrollToTask.SelectedIndex = viewConfig.ScrollToTaskMode;
                //Show Color Coding Legend
                cbShowColorCodingLegend.Checked = viewConfig.ShowColorCodingLegend;
                //Gradient of Task colors
                cbGradientTaskColor.Checked = viewConfig.Gradient;
                //Horizontal Lines
                cbShowHLines.Checked = viewConfig.GanttHLine;
                //Print Button
                cbShowPrintButton.Checked = viewConfig.ShowPrintButton;
                //Gantt Chart view width
                txbGanttViewWidth.Text = viewConfig.ViewWidth.ToString();
                //Paging Mode
                ddlPaginMode.Items.Add("Full Page");
                ddlPaginMode.Items.Add("Half Page");
                ddlPaginMode.SelectedIndex = viewConfig.PagingMode;
                //Fit date interval Mode
                ddlFitDateInterval.SelectedValue = viewConfig.FitDateInterval.ToString();
                //Sync scroll Mode
                ddlSyncMove.SelectedValue = viewConfig.SyncMode.ToString();

                //Summary task background color
                if (viewConfig.SummaryTaskBackgroundColor != null)
                {
                    cbSummaryTaskBackgroundRowColor.Checked = true;
                    cpSummaryTaskBackgroundRowColor.SelectColor(viewConfig.SummaryTaskBackgroundColor.Value);
                }
                else
                {
                    cbSummaryTaskBackgroundRowColor.Checked = false;
                    cpSummaryTaskBackgroundRowColor.SelectColor(0xFFFFFF);
                }

                //Summary task foreground color
                if (viewConfig.SummaryTaskForegroundColor != null)
                {
                    cbSummaryTaskForegroundRowColor.Checked = true;
                    cpSummaryTaskForegroundRowColor.SelectColor(viewConfig.SummaryTaskForegroundColor.Value);
                }
                else
                {
                    cbSummaryTaskForegroundRowColor.Checked = false;
                    cpSummaryTaskForegroundRowColor.SelectColor(0);
                }

                //Summary task name in Upper case
                cbGroupNameInUpperCase.Checked = viewConfig.GroupNameInUpperCase;

                // Set after all controls are filled, so a failure above leaves the flag unset and
                // the fill is retried on the next request.
                ViewState["ChartSettingsToolPartTemplate_PostBack"] = true;
            }
        }

        /// <summary>
        /// Keeps the caller's dictionary itself rather than a copy.
        /// </summary>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _properties = props;
        }

        /// <summary>
        /// Returns an empty string for a missing key. A key present with a null value throws on
        /// ToString.
        /// </summary>
        private string GetObjectValue(string key)
        {
            if (_properties.ContainsKey(key))
            {
                return _properties[key].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Each read builds a new dictionary and ViewConfig from the live controls; nothing is
        /// cached.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get { return GetProperties(); }
        }

        private Dictionary<string, object> GetProperties()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            var viewConfig = new ViewConfig();
            //Size    
            viewConfig.Width = txbGanttWidth.Text;
            viewConfig.Height = txbGanttHeight.Text;
            int tint;
            // Accepts 0 to 100 inclusive. "35" gives 35, while "120" or "abc" gives 50.
            if (int.TryParse(txbSplitterPosition.Text, out tint) && (tint >= 0) && (tint <= 100))
            {
                viewConfig.SplitterPosition = tint;
            }
            else
            {
                viewConfig.SplitterPosition = 50;
            }
            //Default timescale
            viewConfig.DefaultTimeScale = ddlDefaultTimeScale.SelectedIndex;
            //Color Coding Colors
            viewConfig.TaskColor = cpTaskColor.GetSelectedColor();
            viewConfig.ProgressBarColor = cpProgressBarColor.GetSelectedColor();
            viewConfig.SummaryColor = cpSummaryColor.GetSelectedColor();
            viewConfig.MilestoneColor = cpMilestoneColor.GetSelectedColor();

            // Any non-negative integer is kept; "-3" or an empty box gives 0.
            if (int.TryParse(txbStopExpandLevel.Text, out tint) && (tint >= 0))
            {
                viewConfig.StopExpandLevel = tint;
            }
            else
            {
                viewConfig.StopExpandLevel = 0;
            }

            //First day of Week
            viewConfig.FirstDayOfWeek = Int32.Parse(ddlFirstDayOfWeek.SelectedValue);
            //First Week of Year
            viewConfig.FirstWeekOfYear = Int32.Parse(ddlFirstWeekOfYear.SelectedValue);
            //Show Week Numbers
			viewConfig.ShowWeekNumbers = cbShowWeekNumbers.Checked;
            //Search and Filter Panel
			viewConfig.ShowFindAndFilterPanel = cbShowFindAndFilterPanel.Checked;
            //Scroll to task mode
            viewConfig.ScrollToTaskMode = ddlScrollToTask.SelectedIndex;
            //Show Color Coding Legend
            viewConfig.ShowColorCodingLegend = cbShowColorCodingLegend.Checked;
            //Gradient of Task colors
            viewConfig.Gradient = cbGradientTaskColor.Checked;
            //Horizontal Lines
            viewConfig.GanttHLine = cbShowHLines.Checked;
            //Print Button
            viewConfig.ShowPrintButton = cbShowPrintButton.Checked;
            //Gantt Chart View Width
            if (int.TryParse(txbGanttViewWidth.Text, out tint) && (tint >= 1024) && (tint <= 5120))
            {
                viewConfig.ViewWidth = tint;
            }
            else
            {
                viewConfig.ViewWidth = 2000;
            }
            //Paging Mode
            viewConfig.PagingMode = ddlPaginMode.SelectedIndex;
            //Fit date interval Mode
            if (int.TryParse(ddlFitDateInterval.SelectedValue, out tint) && (tint >= 0) && (tint <= 5))
            {
                viewConfig.FitDateInterval = tint;
            }
            else
            {
                viewConfig.FitDateInterval = 1;
            }
            //Sync scroll Mode
            if (int.TryParse(ddlSyncMove.SelectedValue, out tint) && (tint >= 0) && (tint <= 2))
            {
                viewConfig.SyncMode = tint;
            }
            else
            {
                viewConfig.SyncMode = 0;
            }

            //Summary task background color
            if (cbSummaryTaskBackgroundRowColor.Checked)
            {
                viewConfig.SummaryTaskBackgroundColor = cpSummaryTaskBackgroundRowColor.GetSelectedColor();
            }
            else
            {
                viewConfig.SummaryTaskBackgroundColor = null;
            }

            //Summary task foreground color
            if (cbSummaryTaskForegroundRowColor.Checked)
            {
                viewConfig.SummaryTaskForegroundColor = cpSummaryTaskForegroundRowColor.GetSelectedColor();
            }
            else
            {
                viewConfig.SummaryTaskForegroundColor = null;
            }

            //Summary task name in Upper case
            viewConfig.GroupNameInUpperCase = cbGroupNameInUpperCase.Checked;

            // Uses the same single key that CreateChildControls reads, so the returned dictionary
            // can be passed straight back to LoadProperties.
            d["ViewConfig"] = viewConfig;

            return d;
        }
    }
}
