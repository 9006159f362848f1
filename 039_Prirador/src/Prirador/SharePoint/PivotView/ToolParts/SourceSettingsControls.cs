// Written from their callers: the settings controls the tool parts load (markup under
// TEMPLATE/CONTROLTEMPLATES/15/Prirador.SharePoint.PivotView), in plainest form.
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.PivotView.DataSources;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    /// <summary>The settings of one data source type: the list's name, or the directory's or database's connection and query.</summary>
    public class SourceSettingsBase : UserControl
    {
        /// <summary>
        /// These boxes are created with the control, so the fields are never null, even before the
        /// children are built; every source type gets all three, whether its settings use them or
        /// not.
        /// </summary>
        protected TextBox tbListName = new TextBox { ID = "tbListName" };
        protected TextBox tbConnectionString = new TextBox { ID = "tbConnectionString" };
        protected TextBox tbQuery = new TextBox { ID = "tbQuery" };
        /// <summary>
        /// Puts the boxes into the control tree, where they render and keep posted text; the page
        /// framework runs this once, on first need or through EnsureChildControls.
        /// </summary>
        protected override void CreateChildControls() { Controls.Add(tbListName); Controls.Add(tbConnectionString); Controls.Add(tbQuery); }
        /// <summary>
        /// This is the only member the subclasses change; GetValues stamps it on every source it
        /// builds, so this base class and SourceSettingsSPList both give SharePointList.
        /// </summary>
        internal virtual SourceType SourceType { get { return SourceType.SharePointList; } }
        public List<FacetCategory> EditorSettings { get; set; }

        /// <summary>
        /// A null source empties all three boxes rather than leaving the text of an earlier call.
        /// </summary>
        public void SetValues(DataSourceBase source)
        {
            // Builds the children first, so the text lands on boxes already in the tree even when
            // this runs before the page has asked for them.
            EnsureChildControls();
            tbListName.Text = source == null ? "" : source.ListName;
            tbConnectionString.Text = source == null ? "" : source.ConnectionString;
            tbQuery.Text = source == null ? "" : source.Query;
        }

        /// <summary>
        /// Builds a new source on each call from the boxes' current text, so it shares nothing with
        /// the source given to SetValues; its type comes from SourceType.
        /// </summary>
        public DataSourceBase GetValues()
        {
            return new DataSourceBase { DataSourceType = SourceType, ListName = tbListName.Text, ConnectionString = tbConnectionString.Text, Query = tbQuery.Text };
        }
    }

    /// <summary>
    /// The four classes differ only in the SourceType that GetValues records.
    /// </summary>
    public class SourceSettingsSPList : SourceSettingsBase { }
    public class SourceSettingsUserDirectory : SourceSettingsBase { internal override SourceType SourceType { get { return SourceType.UserDirectory; } } }
    public class SourceSettingsSql : SourceSettingsBase { internal override SourceType SourceType { get { return SourceType.SQL; } } }
    public class SourceSettingsAD : SourceSettingsBase { internal override SourceType SourceType { get { return SourceType.AD; } } }
}

namespace Prirador.SharePoint.PivotView.ToolParts.SourceSettingsControls.QuickSettingsProps
{
    /// <summary>The quick set-up result: a source and its facet categories.</summary>
    public class QuickSettingsValues
    {
        /// <summary>
        /// Both holders are made with the object, so GetToolPartProperties can reach their lists
        /// without creating them first.
        /// </summary>
        public FacetCategoriesProperties FacetCategoriesProperties { get; set; } = new FacetCategoriesProperties();
        public DataSourcesProperties DataSourcesProperties { get; set; } = new DataSourcesProperties();
    }

    /// <summary>Quick set-up of one source type: its settings (as SourceSettingsBase) and its columns (comma separated) as string facets.</summary>
    public class QuickSettingsBase : UserControl
    {
        protected TextBox tbListName = new TextBox { ID = "tbListName" };
        protected TextBox tbConnectionString = new TextBox { ID = "tbConnectionString" };
        protected TextBox tbQuery = new TextBox { ID = "tbQuery" };
        protected TextBox tbColumns = new TextBox { ID = "tbColumns" };
        protected override void CreateChildControls() { Controls.Add(tbListName); Controls.Add(tbConnectionString); Controls.Add(tbQuery); Controls.Add(tbColumns); }
        internal virtual SourceType SourceType { get { return SourceType.SharePointList; } }

        public void ResetControls()
        {
            // The chained assignment gives all four boxes the empty string; the source type stays
            // as the subclass fixes it.
            tbListName.Text = tbConnectionString.Text = tbQuery.Text = tbColumns.Text = "";
        }

        /// <summary>
        /// Returns exactly one source of this control's SourceType and one facet per column, in the
        /// order typed. For example, "Title, Owner,,Status " splits into "Title", " Owner" and
        /// "Status ", because RemoveEmptyEntries drops the empty piece. Those trim to three string
        /// facets, each shown in both panes. A name typed twice gives two facets, and an empty box
        /// gives none.
        /// </summary>
        public QuickSettingsValues GetToolPartProperties()
        {
            var values = new QuickSettingsValues();
            values.DataSourcesProperties.DataSources.Add(new DataSourceBase { DataSourceType = SourceType, ListName = tbListName.Text, ConnectionString = tbConnectionString.Text, Query = tbQuery.Text });
            foreach (var column in tbColumns.Text.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                values.FacetCategoriesProperties.FacetCategories.Add(new FacetCategory { Name = column.Trim(), FacetType = FacetType.String, IsShowInFacetPane = true, IsShowInInfoPane = true });
            return values;
        }
    }

    public class QuickSPList : QuickSettingsBase { }
    public class QuickUserDirectory : QuickSettingsBase { internal override SourceType SourceType { get { return SourceType.UserDirectory; } } }
    public class QuickSql : QuickSettingsBase { internal override SourceType SourceType { get { return SourceType.SQL; } } }
    public class QuickAD : QuickSettingsBase { internal override SourceType SourceType { get { return SourceType.AD; } } }
}

namespace Prirador.SharePoint.PivotView
{
    public class AboutTPControl : UserControl
    {
        /// <summary>
        /// This class never assigns it, so it must come from the control's markup before
        /// DrawLicenseStatement hands it to the licence check.
        /// </summary>
        protected PlaceHolder phLicense;

        /// <summary>The licence notice (VLicense's banner) in the about box.</summary>
        public void DrawLicenseStatement() { LicensePageBase.CheckLicense(new LicensePageBase(), phLicense, true); }
    }

    public class ActionsTPControl : UserControl
    {
        protected TextBox tbActionName;
        protected TextBox tbActionDescr;
        protected CheckBox cbActionEnabled;
        protected CheckBox cbOpenLinkInNewWindow;

        /// <summary>
        /// Copies the four properties into the boxes; a null argument throws at the first read.
        /// </summary>
        public void SyncChanges(ActionProperties properties)
        {
            tbActionName.Text = properties.ActionName;
            tbActionDescr.Text = properties.ActionDescr;
            cbActionEnabled.Checked = properties.ActionEnabled;
            cbOpenLinkInNewWindow.Checked = properties.OpenLinkInNewWindow;
        }

        /// <summary>
        /// The inverse of SyncChanges over the same four members, so a new action property has to
        /// be added to both methods.
        /// </summary>
        public ActionProperties ApplyChanges()
        {
            return new ActionProperties { ActionName = tbActionName.Text, ActionDescr = tbActionDescr.Text, ActionEnabled = cbActionEnabled.Checked, OpenLinkInNewWindow = cbOpenLinkInNewWindow.Checked };
        }
    }

    /// <summary>
    /// The cache schedule: 047's TimeControl (the products' schedule control, with its .ascx), given and giving this part's
    /// TimerSettings through their common XML form. Its CurrentSettings is internal to 047 (set by reflection); this part's
    /// TimerSettings has no hourly timer, so that choice is left out.
    /// </summary>
    public class TimeControl : UserControl
    {
        /// <summary>
        /// Null until OnInit loads it; TimerSettings and GetValue both use it, so neither may run
        /// earlier.
        /// </summary>
        private WorkflowScheduler.TimeControl schedule;

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            // The control is loaded from its .ascx and added during OnInit, early enough for it to
            // restore its view state and posted values.
            Controls.Add(schedule = (WorkflowScheduler.TimeControl)Page.LoadControl("~/_controltemplates/15/Prirador.SharePoint.WorkflowScheduler/TimeControl.ascx"));
        }

        public TimerSettings TimerSettings
        {
            // Write-only. The value is turned into a string and parsed as the schedule's own
            // settings type, then written into the schedule's non-public CurrentSettings field by
            // reflection. A null value throws at ToString.
            set { typeof(WorkflowScheduler.TimeControl).GetField("CurrentSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(schedule, WorkflowScheduler.TimerSettings.CreateFromString(value.ToString())); }
        }

        /// <summary>
        /// The reverse trip: the schedule's current value goes out as a string and is parsed back
        /// into this part's settings type.
        /// </summary>
        public TimerSettings GetValue() { return TimerSettings.CreateFromString(schedule.GetValue().ToString()); }

        protected override void OnPreRender(System.EventArgs e)
        {
            // If the schedule has no control with this ID, FindControl returns null and the next
            // line throws.
            var types = (DropDownList)schedule.FindControl("ddlTimeTriggerType");
            types.Items.Remove(types.Items.FindByValue("Hourly"));
            base.OnPreRender(e);
        }
    }
}
