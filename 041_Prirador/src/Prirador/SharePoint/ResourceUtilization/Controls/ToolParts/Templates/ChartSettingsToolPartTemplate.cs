/*
 * Edits a ViewConfig for the chart view through web form controls. The host passes the current
 * configuration in through LoadProperties under the key "ViewConfig", so LoadProperties must run
 * before CreateChildControls. CreateChildControls copies that configuration into the controls only
 * on the first pass, and a view-state flag stops later postbacks from overwriting the user's
 * edits. The Properties getter works the other way: it builds a new ViewConfig from the current
 * control values, replaces bad or out-of-range input with fixed defaults, and returns it under the
 * same key.
 */
using System;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;


namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates
{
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
        protected TextBox tbYellowThreshold;
        protected TextBox tbRedThreshold;
        protected CheckBox cbShowLegend;
        protected CheckBox cbGradientTaskColor;
        protected CheckBox cbShowHLines;
        protected CheckBox cbShowPrintButton;
        protected TextBox txbGanttViewWidth;
        protected DropDownList ddlPaginMode;
        protected DropDownList ddlFitDateInterval;
        IDictionary<string, object> _properties;
        protected override void OnInit(EventArgs e)
        {
        }

        
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            // View state keeps both the flag and the dropdown items that are added below. Because
            // of this, the items are added only once and are not duplicated on postback.
            if (ViewState["ChartSettingsToolPartTemplate_PostBack"] == null)
            {
                ViewConfig conf = (ViewConfig)_properties["ViewConfig"];
                txbGanttWidth.Text = conf.Width;
                txbGanttHeight.Text = conf.Height;
                txbSplitterPosition.Text = conf.SplitterPosition.ToString();
                txbStopExpandLevel.Text = conf.StopExpandLevel.ToString();

                ddlDefaultTimeScale.Items.Add("Hours");
                ddlDefaultTimeScale.Items.Add("Quarter Days");
                ddlDefaultTimeScale.Items.Add("Days");
                ddlDefaultTimeScale.Items.Add("Weeks");
                ddlDefaultTimeScale.Items.Add("Thirds Of Month");
                ddlDefaultTimeScale.Items.Add("Months");
                ddlDefaultTimeScale.Items.Add("Quarters");
                ddlDefaultTimeScale.Items.Add("Half Years");

                // The stored value is an index into the list above, in list order: 0 is Hours and
                // 7 is Half Years. GetProperties saves SelectedIndex, so the order of the list
                // must stay fixed.
                ddlDefaultTimeScale.SelectedIndex = conf.DefaultTimeScale;

                cpTaskColor.SelectColor(conf.TaskColor);
                cpProgressBarColor.SelectColor(conf.ProgressBarColor);
                cpSummaryColor.SelectColor(conf.SummaryColor);
                cpMilestoneColor.SelectColor(conf.MilestoneColor);


                // These two lists get no items here, so the stored number, as text, has to match
                // the value of an item that is already in the list.
                ddlFirstDayOfWeek.SelectedValue = conf.FirstDayOfWeek.ToString();
                ddlFirstWeekOfYear.SelectedValue = conf.FirstWeekOfYear.ToString();
                cbShowWeekNumbers.Checked = conf.ShowWeekNumbers;
                cbShowFindAndFilterPanel.Checked = conf.ShowFindAndFilterPanel;

                ddlScrollToTask.Items.Add("Middle of the View");
                ddlScrollToTask.Items.Add("Begin of the View");
                // 0 means the middle of the view and 1 means the beginning, following the order
                // the items are added.
                ddlScrollToTask.SelectedIndex = conf.ScrollToTaskMode;

                

                cbShowLegend.Checked = conf.ShowLegend;

                cbGradientTaskColor.Checked = conf.Gradient;

                tbYellowThreshold.Text = conf.YellowThreshold.ToString();
                tbRedThreshold.Text = conf.RedThreshold.ToString();

                cbShowHLines.Checked = conf.GanttHLine;

                cbShowPrintButton.Checked = conf.ShowPrintButton;

                txbGanttViewWidth.Text = conf.ViewWidth.ToString();

                ddlPaginMode.Items.Add("Full Page");
                ddlPaginMode.Items.Add("Half Page");
                // 0 is Full Page and 1 is Half Page, and this index is saved back as-is by
                // GetProperties.
                ddlPaginMode.SelectedIndex = conf.PagingMode;

                ddlFitDateInterval.SelectedValue = conf.FitDateInterval.ToString();

                ViewState["ChartSettingsToolPartTemplate_PostBack"] = true;
            }
        }

        
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _properties = props;
        }

        private string GetValueFromProperties(string key)
        {
            if (_properties.ContainsKey(key))
            {
                return _properties[key].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        public override IDictionary<string, object> Properties
        {
            // Each read rebuilds the configuration from the live control values, so the result
            // reflects whatever the user has entered at that moment.
            get { return GetProperties(); }
        }

        private Dictionary<string, object> GetProperties()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            ViewConfig vc = new ViewConfig();

            // Width and height are copied as raw text with no checks, unlike the numeric fields
            // below.
            vc.Width = txbGanttWidth.Text;
            vc.Height = txbGanttHeight.Text;

            int sp;
            // Anything that does not parse, or falls outside 0 to 100, becomes 50. For example,
            // "120" and "abc" both give 50, while "0" is kept.
            if (int.TryParse(txbSplitterPosition.Text, out sp) && sp >= 0 && sp <= 100)
            {
                vc.SplitterPosition = sp;
            }
            else
            {
                vc.SplitterPosition = 50;
            }
            

            vc.DefaultTimeScale = ddlDefaultTimeScale.SelectedIndex;

            vc.TaskColor = cpTaskColor.GetSelectedColor();
            vc.ProgressBarColor = cpProgressBarColor.GetSelectedColor();
            vc.SummaryColor = cpSummaryColor.GetSelectedColor();
            vc.MilestoneColor = cpMilestoneColor.GetSelectedColor();

            int editLevel;
            // Negative or non-numeric input becomes 0.
            if (int.TryParse(txbStopExpandLevel.Text, out editLevel) && editLevel >= 0)
            {
                vc.StopExpandLevel = editLevel;
            }
            else
            {
                vc.StopExpandLevel = 0;
            }

            // These use int.Parse, so a list value that is not numeric throws instead of falling
            // back to a default.
            vc.FirstDayOfWeek = int.Parse(ddlFirstDayOfWeek.SelectedValue);
            vc.FirstWeekOfYear = int.Parse(ddlFirstWeekOfYear.SelectedValue);
            vc.ShowWeekNumbers = cbShowWeekNumbers.Checked;
            vc.ShowFindAndFilterPanel = cbShowFindAndFilterPanel.Checked;
            vc.ScrollToTaskMode = ddlScrollToTask.SelectedIndex;

            int yt;
            // The thresholds are checked only for being integers, not for range or order. Bad text
            // becomes 1 for yellow and 2 for red.
            if (int.TryParse(tbYellowThreshold.Text, out yt))
            {
                vc.YellowThreshold = yt;
            }
            else
            {
                vc.YellowThreshold = 1;
            }

            int rt;
            if (int.TryParse(tbRedThreshold.Text, out rt))
            {
                vc.RedThreshold = rt;
            }
            else
            {
                vc.RedThreshold = 2;
            }
            
            vc.ShowLegend = cbShowLegend.Checked;

            vc.Gradient = cbGradientTaskColor.Checked;

            vc.GanttHLine = cbShowHLines.Checked;

            vc.ShowPrintButton = cbShowPrintButton.Checked;

            int vw;
            // Only widths from 1024 to 5120 are kept. For example, "800" or "6000" becomes 2000.
            if (int.TryParse(txbGanttViewWidth.Text, out vw) && vw >= 1024 && vw <= 5120)
            {
                vc.ViewWidth = vw;
            }
            else
            {
                vc.ViewWidth = 2000;
            }

            vc.PagingMode = ddlPaginMode.SelectedIndex;

            int fdi;
            // Values outside 0 to 5, or that do not parse, become 1.
            if (int.TryParse(ddlFitDateInterval.SelectedValue, out fdi) && fdi >= 0 && fdi <= 5)
            {
                vc.FitDateInterval = fdi;
            }
            else
            {
                vc.FitDateInterval = 1;
            }

            // This uses the same key that CreateChildControls reads, so the returned dictionary
            // can be passed back in through LoadProperties.
            dict["ViewConfig"] = vc;

            return dict;
        }
    }
}
