/*
 * Runs a quick setup that generates facet categories and data sources for the owning tool part,
 * using one of four source-specific settings controls. The Start link opens pnlNewDataSource. The
 * source type drop-down decides which child control is visible and which one CurrentSettings
 * returns, and each switch resets the chosen control. Generate asks that control for its values,
 * loads them into the tool part and closes the panel. The drop-down is filled only by
 * ReloadSourceTypes: the SharePoint list type is always offered, and the other three only when the
 * license check passes.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.PivotView.DataSources;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.SourceSettingsControls.QuickSettingsProps;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    public class QuickDSTPControl : UserControl
    {
        protected Label lblQuickDS;
        protected Label lblQuickDSComment;
        protected Label lblDataSource;
        protected DropDownList ddlSourceType;
        protected LinkButton lbtnQuickDS;
        protected Panel pnlNewDataSource;
        protected Panel pnlSourceSettings;
        protected Button btnGenerate;
        protected Button btnCancel;
        protected QuickSPList qsSPList;
        protected QuickUserDirectory qsUDirectory;
        protected QuickSql qsSql;
        protected QuickAD qsAD;

        /// <summary>
        /// Owning tool part. It must be assigned before Start or Generate is clicked, since both
        /// call it directly.
        /// </summary>
        private PivotToolPart _toolPane;

        internal PivotToolPart ToolPane
        {
            get
            {
                return (this._toolPane);
            }
            set
            {
                this._toolPane = value;
            }
        }

        /// <summary>
        /// Maps the selected source type to its settings control. It returns null when the
        /// drop-down is empty, when the value does not parse as a SourceType, or when no case
        /// matches.
        /// </summary>
        internal QuickSettingsBase CurrentSettings
        {
            get
            {
                QuickSettingsBase ss = null;

                if (ddlSourceType.Items.Count > 0)
                {
                    try
                    {
                        switch ((SourceType)Enum.Parse(typeof(SourceType), ddlSourceType.SelectedValue))
                        {
                            case SourceType.SharePointList:
                                ss = qsSPList;
                                break;
                            case SourceType.UserDirectory:
                                ss = qsUDirectory;
                                break;
                            case SourceType.SQL:
                                ss = qsSql;
                                break;
                            case SourceType.AD:
                                ss = qsAD;
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        ss = null;
                    }
                }

                return ss;
            }
        }

        private void InitControlEvents()
        {
            this.lbtnQuickDS.Click += new EventHandler(this.btnQuickDS_Click);
            this.ddlSourceType.SelectedIndexChanged += new EventHandler(this.ddlSourceType_SelectedIndexChanged);
            this.btnGenerate.Click += new EventHandler(this.btnGenerate_Click);
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
        }

        private void TranslateControls()
        {
            // The heading text is wrapped in bold markup here, so the label renders it as HTML.
            this.lblQuickDS.Text = String.Format("<b>{0}</b>", ResourceHelper.GetLocalizedString("QuickDSTPControl_QuickDSLabel"));
            this.lblQuickDSComment.Text = ResourceHelper.GetLocalizedString("QuickDSTPControl_QuickDSComment");
            this.lblDataSource.Text = ResourceHelper.GetLocalizedString("tpDataSource_DataSourceLabel");
            this.lbtnQuickDS.Text = ResourceHelper.GetLocalizedString("QuickDSTPControl_StartButton");
            this.btnGenerate.Text = ResourceHelper.GetLocalizedString("GenerateButton");
            this.btnCancel.Text = ResourceHelper.GetLocalizedString("CancelButton");
        }

        protected override void OnInit(EventArgs e)
        {
            this.TranslateControls();
            this.InitControlEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
        }

        /// <summary>
        /// Tells the tool part to reset its dependent controls, then opens the panel. It shows only
        /// the settings control for the selected type and clears that control's fields.
        /// </summary>
        private void btnQuickDS_Click(object sender, EventArgs e)
        {
            ToolPane.ResetDependentControls(typeof(QuickDSTPControl));
            this.pnlNewDataSource.Visible = true;

            SourceType selectedType = (SourceType)Enum.Parse(typeof(SourceType), this.ddlSourceType.SelectedValue);
            // setContolView returns the same control that CurrentSettings would pick for this
            // type.
            QuickSettingsBase settings = setContolView(selectedType) as QuickSettingsBase;
            settings.ResetControls();
        }

        /// <summary>
        /// Switching the type shows the matching settings control and resets it, so no values carry
        /// over from an earlier selection.
        /// </summary>
        private void ddlSourceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            SourceType selectedType = (SourceType)Enum.Parse(typeof(SourceType), this.ddlSourceType.SelectedValue);
            QuickSettingsBase settings = setContolView(selectedType) as QuickSettingsBase;

            settings.ResetControls();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.pnlNewDataSource.Visible = false;
        }

        /// <summary>
        /// Reads the generated values from the visible settings control and loads facet categories
        /// into the tool part before data sources. It then closes this panel and calls HideQuickDs
        /// with false.
        /// </summary>
        private void btnGenerate_Click(object sender, EventArgs e)
        {
            QuickSettingsValues settings = this.CurrentSettings.GetToolPartProperties();

            ToolPane.LoadFacetCategories(settings.FacetCategoriesProperties);
            ToolPane.LoadDataSources(settings.DataSourcesProperties);

            this.HidePanel();
            ToolPane.HideQuickDs(false);
        }

        /// <summary>
        /// Makes exactly one of the four settings controls visible and returns it. For example, SQL
        /// shows only qsSql. An unmatched type hides all four and returns null.
        /// </summary>
        private Control setContolView(SourceType selType)
        {
            qsSPList.Visible = (selType == SourceType.SharePointList);
            qsUDirectory.Visible = (selType == SourceType.UserDirectory);
            qsSql.Visible = (selType == SourceType.SQL);
            qsAD.Visible = (selType == SourceType.AD);

            switch (selType)
            {
                case SourceType.SharePointList:
                    return qsSPList;
                case SourceType.UserDirectory:
                    return qsUDirectory;
                case SourceType.SQL:
                    return qsSql;
                case SourceType.AD:
                    return qsAD;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rebuilds the source type list from scratch and then selects the requested type, falling
        /// back to SharePointList.
        /// </summary>
        private void bindDataSourceTypes(string selectedSourceType)
        {
            ddlSourceType.Items.Clear();
            ddlSourceType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("SourceTypeName_SharePointList"), SourceType.SharePointList.ToString()));

            // The user directory, SQL and AD types are added only when
            // LicensePageBase.CheckLicense returns true. Otherwise SharePoint list is the only
            // choice.
            if (LicensePageBase.CheckLicense(new LicensePageBase(), null, false))
            {
                ddlSourceType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("SourceTypeName_UserDirectory"), SourceType.UserDirectory.ToString()));
                ddlSourceType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("SourceTypeName_Sql"), SourceType.SQL.ToString()));
                ddlSourceType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("SourceTypeName_AD"), SourceType.AD.ToString()));
            }

            // The first item is selected before the requested one, so something stays selected
            // even if SelectItem finds no match.
            WebHelper.SelectFirstItem(ddlSourceType);

            // ReloadSourceTypes passes null, so after a reload SharePointList is always the
            // selected type.
            if (!string.IsNullOrEmpty(selectedSourceType))
            {
                WebHelper.SelectItem(this.ddlSourceType, selectedSourceType, TextValueEnum.Value);
            }
            else
            {
                WebHelper.SelectItem(this.ddlSourceType, SourceType.SharePointList.ToString(), TextValueEnum.Value);
            }
        }

        #region Public methods

        internal void ReloadSourceTypes()
        {
            this.bindDataSourceTypes(null);
        }

        /// <summary>
        /// Closes the quick setup panel without changing the settings controls.
        /// </summary>
        internal void HidePanel()
        {
            pnlNewDataSource.Visible = false;
        }

        #endregion
    }
}
