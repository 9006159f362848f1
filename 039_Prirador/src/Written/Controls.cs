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
    /// <summary>The settings of one data source type; the SharePoint list settings ask for the list's name.</summary>
    public class SourceSettingsBase : UserControl
    {
        protected TextBox tbListName = new TextBox { ID = "tbListName" };
        protected override void CreateChildControls() { Controls.Add(tbListName); }
        internal virtual SourceType SourceType { get { return SourceType.SharePointList; } }
        public List<FacetCategory> EditorSettings { get; set; }

        public void SetValues(DataSourceBase source)
        {
            EnsureChildControls();
            tbListName.Text = source == null ? "" : source.ListName;
        }

        public DataSourceBase GetValues()
        {
            return new DataSourceBase { DataSourceType = SourceType, ListName = tbListName.Text };
        }
    }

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
        public FacetCategoriesProperties FacetCategoriesProperties { get; set; } = new FacetCategoriesProperties();
        public DataSourcesProperties DataSourcesProperties { get; set; } = new DataSourcesProperties();
    }

    /// <summary>Quick set-up of one source type: a list name and its columns (comma separated) as string facets.</summary>
    public class QuickSettingsBase : UserControl
    {
        protected TextBox tbListName = new TextBox { ID = "tbListName" };
        protected TextBox tbColumns = new TextBox { ID = "tbColumns" };
        protected override void CreateChildControls() { Controls.Add(tbListName); Controls.Add(tbColumns); }
        internal virtual SourceType SourceType { get { return SourceType.SharePointList; } }

        public void ResetControls()
        {
            tbListName.Text = "";
            tbColumns.Text = "";
        }

        public QuickSettingsValues GetToolPartProperties()
        {
            var values = new QuickSettingsValues();
            values.DataSourcesProperties.DataSources.Add(new DataSourceBase { DataSourceType = SourceType, ListName = tbListName.Text });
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

        public void SyncChanges(ActionProperties properties)
        {
            tbActionName.Text = properties.ActionName;
            tbActionDescr.Text = properties.ActionDescr;
            cbActionEnabled.Checked = properties.ActionEnabled;
            cbOpenLinkInNewWindow.Checked = properties.OpenLinkInNewWindow;
        }

        public ActionProperties ApplyChanges()
        {
            return new ActionProperties { ActionName = tbActionName.Text, ActionDescr = tbActionDescr.Text, ActionEnabled = cbActionEnabled.Checked, OpenLinkInNewWindow = cbOpenLinkInNewWindow.Checked };
        }
    }

    /// <summary>A cache schedule (plainest: the TimerSettings as its XML text). 047's TimeControl is not joined yet.</summary>
    public class TimeControl : UserControl
    {
        protected TextBox tbSettings = new TextBox { ID = "tbSettings", TextMode = TextBoxMode.MultiLine };
        protected override void CreateChildControls() { Controls.Add(tbSettings); }
        public TimerSettings TimerSettings { set { EnsureChildControls(); tbSettings.Text = value == null ? "" : value.ToString(); } }
        public TimerSettings GetValue() { return TimerSettings.CreateFromString(tbSettings.Text); }
    }
}
