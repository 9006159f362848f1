/*
 * Builds a SharePoint settings page for the Kanban task manager's global configuration, either for
 * the current site or, when the query string carries isFarm, for the whole farm. On first load the
 * alternate-URL dropdown is filled, then FillFields reads the chain of stored configs from
 * GlobalConfigProvider and decides which level supplies the values. It also decides which controls
 * are locked because another level in the chain enforces them. CollectFormFields maps the controls
 * back into a GlobalConfig, which Save stores, Export downloads as JSON, and Import loads back
 * into the form without saving. Save, Reset and Cancel all end by redirecting away from the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Configuration;
using Microsoft.SharePoint.Utilities;
using System.IO;

namespace Prirador.KanbanTaskManager.Layouts.Prirador.KanbanTaskManager.Pages
{
    public partial class Config : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        /// <summary>
        /// Tooltip shown on any control that is disabled because a later level in the config chain
        /// has its override flag set; some assignments below repeat the same text as a literal
        /// instead of using this constant.
        /// </summary>
        private const string OverrideChildToolTip = "The choice is enforced on the higher hierarchy level of the SharePoint";
        /// <summary>
        /// Created once per request in OnInit; every read and write of stored settings in this page
        /// goes through this instance.
        /// </summary>
        private GlobalConfigProvider m_settingsHelper;

        /// <summary>
        /// Runs before Page_Load. It resets the error row, sets the labels and wires all button and
        /// checkbox handlers, so the handlers are in place before postback events fire.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            errMsg.Text = "";
            errorMessageRow.Visible = false;
            base.OnInit(e);
            // The provider is created here, after base.OnInit, so FillFields and the click
            // handlers can use it later in the same request.
            m_settingsHelper = new GlobalConfigProvider(null);

            Initialize();

            btnCancel.Click += BtnCancel_Click;
            btnOk.Click += BtnSave_Click;
            // Renders onclick="return beforeSave(true|false);". If the client function returns
            // false, the postback is cancelled and BtnSave_Click never runs.
            btnOk.OnClientClick = String.Concat(" return beforeSave( ", IsFarm ? "true" : "false",");");

            btRemove.Click += BtRemove_Click;

            btnImport.Click += btnImport_Click;
            btnExport.Click += btnExport_Click;

            cbFollowSettings.CheckedChanged += CbFollowSettings_CheckedChanged;

        }

        /// <summary>
        /// The registrar's version string, appended as the v= query to the versioned stylesheet
        /// links in OnPreRender so browsers refetch them when it changes.
        /// </summary>
        public string Salt
        {
            get
            {
                var slt = new KanbanScriptRegistrar(this);
                return slt.Version;
            }
        }

        /// <summary>
        /// Runs after OnInit. On the first GET the controls are filled from stored settings; on
        /// postbacks the values come back from view state or from the handlers that call
        /// FillFields.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Must run before FillFields, because FillFields only selects a saved alternate
                // URL if that value already exists among the dropdown items.
                FillAlternateUrls();
                FillFields(null);
            }
            // Hidden fields hand server-side facts to the page script: the web's server-relative
            // URL without a trailing slash, the client IDs of the upload and import controls, and
            // the current follow-settings state as "True"/"False".
            hfWebUrl.Value = SPContext.Current.Web.ServerRelativeUrl.TrimEnd('/');
            hfFuImportID.Value = this.fuImport.ClientID;
            hfBtnImportID.Value = this.btnImport.ClientID;
            hfFollowSettings.Value = cbFollowSettings.Checked.ToString();
        }

        /// <summary>
        /// Any non-empty isFarm query value switches the page to farm scope, so "?isFarm=false"
        /// also counts as farm.
        /// </summary>
        private bool IsFarm
        {
            get
            {
                return !String.IsNullOrEmpty(Request.QueryString["isFarm"]);
            }
        }

        /// <summary>
        /// Fills the alternate-URL dropdown with one "Zone (url)" item per non-blank incoming URL,
        /// plus a blank item meaning no URL is selected.
        /// </summary>
        private void FillAlternateUrls()
        {
            // The blank entry here is kept only if the query below throws; on success allUrls is
            // replaced by the query result.
            List<ListItem> allUrls = new List<ListItem>() { new ListItem() { Text = "", Value = "" } };
            try
            {
                // Site scope lists only the current web application's alternate URLs.
                var zones = SPContext.Current.Site.WebApplication.AlternateUrls.Cast<SPAlternateUrl>();
                if (IsFarm)
                {
                    // Farm scope instead gathers the alternate URLs of every web application in
                    // the local farm's default web service.
                    zones = SPFarm.Local.Services.GetValue<SPWebService>(string.Empty).WebApplications.ToList().SelectMany(w => w.AlternateUrls);
                }
                // Blank incoming URLs are dropped, and the blank choice is appended after the real
                // URLs, so a config with no URL can still be shown as selected.
                allUrls = zones
                    .Where(u => !String.IsNullOrWhiteSpace(u.IncomingUrl))
                    .Select(u => new ListItem() { Text = String.Format("{0} ({1})",u.UrlZone, u.IncomingUrl), Value = u.IncomingUrl })
                    .ToList()
                    .Union(new List<ListItem>() { new ListItem() { Text = "", Value = "" } })
                    .ToList();
            }
            catch(Exception ex)
            {
                // Failures are not rethrown. The exception message becomes a selectable item with
                // value "error", so the page still renders.
                allUrls.Add(new ListItem() { Text = ex.Message + ")", Value = "error" });
            }
            
            ddlAlternateUrls.DataSource = allUrls;
            ddlAlternateUrls.DataTextField = "Text";
            ddlAlternateUrls.DataValueField = "Value";
            ddlAlternateUrls.DataBind();
        }

        /// <summary>
        /// Registers the client settings module for the app panel and injects the stylesheet links
        /// on every request, including postbacks.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            var slt = new KanbanScriptRegistrar(this);
            slt.RegisterSettingsModule(pnApp.ClientID);
            // Links are absolute from the current web's URL, except Config.aspx.css, which
            // resolves relative to this page. Only some links carry the v= version for cache
            // busting.
            divCSS.InnerHtml = string.Format(@" 
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/OfficeUI/fabric.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/OfficeUI/fabric.components.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/KendoUI/kendo.office365.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/KendoUI/kendo.common-office365.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/jquery-ui.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/animation.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/kanban.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/modalDialog.css?v={1}"" /> 
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/font-awesome.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/app.min.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/miniColor/jquery.minicolors.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/enjoyhint/enjoyhint.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""Config.aspx.css?v={1}"" />  
                ", SPContext.Current.Web.Url, this.Salt);
        }

        /// <summary>
        /// Sets the page title and button captions, and gives the same "Override child" tooltip to
        /// a set of override checkboxes. FillFields may later replace those tooltips when it
        /// disables a control.
        /// </summary>
        void Initialize()
        {
            // Title and the OK and Cancel captions are localized; the Reset, Import and Export
            // captions are fixed English text.
            Title = GetLocalizedString("GlobalConfig_GroupTitle");
            btnOk.Text = GetLocalizedString("Btn_Ok");
            btnCancel.Text = GetLocalizedString("Btn_Cancel");
            btRemove.Text = "Reset settings";
            btnImport1.Text = "Import";
            btnExport.Text = "Export";

            var tooltipMessage = "Override child";
            this.cbAllowCreateTaskOverride.ToolTip = tooltipMessage;
            this.cbAllowCreateTaskCOverride.ToolTip = tooltipMessage;
            this.cbUseScrollOverride.ToolTip = tooltipMessage;
            this.cbDisableDragOverride.ToolTip = tooltipMessage;

            this.cbSwimlaneAllowDragOverride.ToolTip = tooltipMessage;
            this.cbSwimlaneAllowChangeOverride.ToolTip = tooltipMessage;
            this.cbSwimlaneHideEmptyOverride.ToolTip = tooltipMessage;
            this.cbSwimlaneDisplayTotalOverride.ToolTip = tooltipMessage;

            this.cbSortSettingsOverride.ToolTip = tooltipMessage;
            this.cbSendNotification.ToolTip = tooltipMessage;
            this.cbAvatarUrlOverride.ToolTip = tooltipMessage;
            this.cbOpenDblClickOverride.ToolTip = tooltipMessage;

            this.cbUseSPFormOverride.ToolTip = tooltipMessage;
            this.cbEditInlineOverride.ToolTip = tooltipMessage;
            this.cbFirstDayOfWeekOverride.ToolTip = tooltipMessage;
            this.cbCardFieldsHideEmptyOverride.ToolTip = tooltipMessage;
            this.cbCalloutFieldsHideEmptyOverride.ToolTip = tooltipMessage;
        }

        /// <summary>
        /// Shows the effective configuration in the form. Index 0 of the chain is the current
        /// level, unless parentConfig is given, in which case parentConfig replaces index 0. The
        /// effective level is the first config in the chain whose FollowSettings is false.
        /// </summary>
        private void FillFields(GlobalConfig parentConfig = null)
        {
            Dictionary<int, GlobalConfig> configs = new Dictionary<int, GlobalConfig>();
            // Follow-settings is hidden in farm scope, since the farm is shown as the end of the
            // chain.
            cbFollowSettings.Visible = !IsFarm;
            if(IsFarm) // hide main tab if current settings belongs to Farm (Central Admin)
            {
                tabBoards.Style.Add("display", "none");
            }
            var i = 0;
            // Numbers the configs by their position in the chain returned by the provider,
            // starting at 0.
            m_settingsHelper.GetConfigChain(IsFarm).ForEach(c => configs.Add(i++, c)); // form all configs
            if(parentConfig != null)
            {
                // Lets the follow-settings toggle and the import show a config that is not stored
                // yet, in place of the current level's stored one.
                configs[0] = parentConfig;
            }
            // If no config has FollowSettings false, FirstOrDefault yields the default pair, whose
            // key is 0, so the current level is used.
            int indexOfCurrentLevel = configs.FirstOrDefault(k => !k.Value.FollowSettings).Key;
            // True when the site follows a later level. Example: chain [site Follow=true, web app
            // Follow=false, farm] gives index 1, so every field shows the web app's values and is
            // disabled.
            bool isAfterCurrentLevel = !IsFarm  && indexOfCurrentLevel > 0;
            // This config is the source of every value below, unless a later level enforces a
            // field through its override flag.
            var config = configs[indexOfCurrentLevel];
            
            // Read from index 0, not from the effective config, because the checkbox states
            // whether this level itself follows the chain.
            cbFollowSettings.Checked = configs[0].FollowSettings;

            cbDisableQuickBoard.Checked = config.DisableQuickBoard;
            cbDisableQuickBoard.Enabled = !isAfterCurrentLevel;
            cbDisableEventReceivers.Checked = config.DisableEventReceivers;
            cbDisableEventReceivers.Enabled = !isAfterCurrentLevel;
            cbDisableContentSecurityPolicy.Checked = config.DisableContentSecurityPolicy;
            cbDisableContentSecurityPolicy.Enabled = !isAfterCurrentLevel;
            // Debug mode is read from the current level only and stays editable even when the
            // other fields are inherited.
            cbEnableDebugModule.Checked = configs[0].EnableDebugModule;
            cbEnableDebugModule.Enabled = true; // always enabled
            tbCustomCSS.Text = config.CustomCSS;
            tbCustomCSS.Enabled = !isAfterCurrentLevel;
            // A saved URL that is no longer among the dropdown items falls back to the blank entry
            // instead of failing on SelectedValue.
            if (ddlAlternateUrls.Items.Cast<ListItem>().Any(x => x.Value == config.AlternateUrls))
            {
                ddlAlternateUrls.SelectedValue = config.AlternateUrls;
            } else
            {
                ddlAlternateUrls.SelectedValue = "";
            }
            ddlAlternateUrls.Enabled = !isAfterCurrentLevel;
            // The notification message has no visible control here; it travels in a hidden field
            // that page script reads and edits.
            hfAssigneeNotificationMsg.Value = config.AssigneeNotificationMsg;

            // Finds the last chain entry after the effective level whose OAllowDrag flag is set.
            // For example, with current level 0, if levels 1 and 2 both set it, level 2's value is
            // shown and locked.
            var paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OAllowDrag);
            // LastOrDefault on a dictionary returns a default pair with a null Value when nothing
            // matches, which is how "no override" is detected.
            var hasOverride = paramWithOverride.Value != null;
            cbSwimlaneAllowDrag.Checked = (hasOverride ? paramWithOverride.Value : config).AllowDrag;
            // A field is editable only when this level supplies it itself and no later level
            // enforces it. The same rule is repeated for each overridable field below.
            cbSwimlaneAllowDrag.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSwimlaneAllowDragOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OAllowDrag;
            cbSwimlaneAllowDragOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesSwimlaneAllowDrag.Checked = (hasOverride ? paramWithOverride.Value : config).AllowDrag;
            // The No radio is always the inverse of Yes, so exactly one of the pair is checked.
            rbNoSwimlaneAllowDrag.Checked = !rbYesSwimlaneAllowDrag.Checked;
            rbYesSwimlaneAllowDrag.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoSwimlaneAllowDrag.Enabled = !(isAfterCurrentLevel || hasOverride);
            // The tooltip explains the lock only when the control is disabled and is cleared
            // otherwise, so a control re-enabled by the follow toggle loses it.
            rbNoSwimlaneAllowDrag.ToolTip = !rbNoSwimlaneAllowDrag.Enabled ? OverrideChildToolTip : "";
            rbYesSwimlaneAllowDrag.ToolTip = !rbYesSwimlaneAllowDrag.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbSwimlaneAllowDragOverride.ToolTip = !cbSwimlaneAllowDragOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern as above, for whether the dropping dialog is shown by default.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OShowDefaultDroppingDialog);
            hasOverride = paramWithOverride.Value != null;
            cbSwimlaneAllowChange.Checked = (hasOverride ? paramWithOverride.Value : config).ShowDefaultDroppingDialog;
            cbSwimlaneAllowChange.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSwimlaneAllowChangeOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OShowDefaultDroppingDialog;
            cbSwimlaneAllowChangeOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesSwimlaneAllowChange.Checked = (hasOverride ? paramWithOverride.Value : config).ShowDefaultDroppingDialog;
            rbNoSwimlaneAllowChange.Checked = !rbYesSwimlaneAllowChange.Checked;
            rbYesSwimlaneAllowChange.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoSwimlaneAllowChange.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoSwimlaneAllowChange.ToolTip = !rbNoSwimlaneAllowChange.Enabled ? OverrideChildToolTip : "";
            rbYesSwimlaneAllowChange.ToolTip = !rbYesSwimlaneAllowChange.Enabled ? OverrideChildToolTip : "";
            cbSwimlaneAllowChangeOverride.ToolTip = !cbSwimlaneAllowChangeOverride.Enabled ? OverrideChildToolTip : "";

            // Same pattern, for swimlane totals.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OCalculateTotal);
            hasOverride = paramWithOverride.Value != null;
            cbSwimlaneDisplayTotal.Checked = (hasOverride ? paramWithOverride.Value : config).CalculateTotal;
            cbSwimlaneDisplayTotal.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSwimlaneDisplayTotalOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OCalculateTotal;
            cbSwimlaneDisplayTotalOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesSwimlaneDisplayTotal.Checked = (hasOverride ? paramWithOverride.Value : config).CalculateTotal;
            rbNoSwimlaneDisplayTotal.Checked = !rbYesSwimlaneDisplayTotal.Checked;
            rbYesSwimlaneDisplayTotal.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoSwimlaneDisplayTotal.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoSwimlaneDisplayTotal.ToolTip = !rbNoSwimlaneDisplayTotal.Enabled ? OverrideChildToolTip : "";
            rbYesSwimlaneDisplayTotal.ToolTip = !rbYesSwimlaneDisplayTotal.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbSwimlaneDisplayTotalOverride.ToolTip = !cbSwimlaneDisplayTotalOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for hiding empty swimlanes, shown through a dropdown.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OHideEmpty);
            hasOverride = paramWithOverride.Value != null;
            cbSwimlaneHideEmpty.Checked = (hasOverride ? paramWithOverride.Value : config).HideEmpty;
            cbSwimlaneHideEmpty.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSwimlaneHideEmptyOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OHideEmpty;
            cbSwimlaneHideEmptyOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            // Yes/No dropdowns use index 0 for true and 1 for false; CollectFormFields reads them
            // back as SelectedIndex == 0, so the item order in the markup must stay Yes then No.
            ddlSwimlaneHideEmpty.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).HideEmpty ? 0 : 1;
            ddlSwimlaneHideEmpty.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlSwimlaneHideEmpty.ToolTip = !ddlSwimlaneHideEmpty.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbSwimlaneHideEmptyOverride.ToolTip = !cbSwimlaneHideEmptyOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for column scrolling.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OUseColumnScroll);
            hasOverride = paramWithOverride.Value != null;
            cbSwimlaneUseScroll.Checked = (hasOverride ? paramWithOverride.Value : config).UseColumnScroll;
            cbSwimlaneUseScroll.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSwimlaneUseScrollOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OUseColumnScroll;
            cbSwimlaneUseScrollOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlSwimlaneUseScroll.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).UseColumnScroll ? 0 : 1;
            ddlSwimlaneUseScroll.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlSwimlaneUseScroll.ToolTip = !ddlSwimlaneUseScroll.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbSwimlaneUseScrollOverride.ToolTip = !cbSwimlaneUseScrollOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for sort type.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OSortType);
            hasOverride = paramWithOverride.Value != null;
            // SortType is stored as the raw dropdown index, so the stored number only means
            // something while the items stay in the same order.
            ddlSortSettings.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).SortType;
            ddlSortSettings.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSortSettingsOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OSortType;
            cbSortSettingsOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlSortSettings.ToolTip = !ddlSortSettings.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbSortSettingsOverride.ToolTip = !cbSortSettingsOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for editing from the card.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OAllowEditFromCard);
            hasOverride = paramWithOverride.Value != null;
            cbEditInline.Checked = (hasOverride ? paramWithOverride.Value : config).AllowEditFromCard;
            cbEditInline.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbEditInlineOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OAllowEditFromCard;
            cbEditInlineOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesEditInline.Checked = (hasOverride ? paramWithOverride.Value : config).AllowEditFromCard;
            rbNoEditInline.Checked = !rbYesEditInline.Checked;
            rbYesEditInline.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoEditInline.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesEditInline.ToolTip = !rbYesEditInline.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            rbNoEditInline.ToolTip = !rbNoEditInline.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbEditInlineOverride.ToolTip = !cbEditInlineOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for hiding empty fields on cards.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OCardFieldsHideEmpty);
            hasOverride = paramWithOverride.Value != null;
            cbCardFieldsHideEmpty.Checked = (hasOverride ? paramWithOverride.Value : config).CardFieldsHideEmpty;
            cbCardFieldsHideEmpty.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbCardFieldsHideEmptyOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OCardFieldsHideEmpty;
            cbCardFieldsHideEmptyOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlCardFieldsHideEmpty.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).CardFieldsHideEmpty ? 0 : 1;
            ddlCardFieldsHideEmpty.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlCardFieldsHideEmpty.ToolTip = !ddlCardFieldsHideEmpty.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbCardFieldsHideEmptyOverride.ToolTip = !cbCardFieldsHideEmptyOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for hiding empty fields in callouts.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OCalloutFieldsHideEmpty);
            hasOverride = paramWithOverride.Value != null;
            cbCalloutFieldsHideEmpty.Checked = (hasOverride ? paramWithOverride.Value : config).CalloutFieldsHideEmpty;
            cbCalloutFieldsHideEmpty.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbCalloutFieldsHideEmptyOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OCalloutFieldsHideEmpty;
            cbCalloutFieldsHideEmptyOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlCalloutFieldsHideEmpty.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).CalloutFieldsHideEmpty ? 0 : 1;
            ddlCalloutFieldsHideEmpty.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlCalloutFieldsHideEmpty.ToolTip = !ddlCalloutFieldsHideEmpty.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbCalloutFieldsHideEmptyOverride.ToolTip = !cbCalloutFieldsHideEmptyOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for assignment notifications.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OAssignNotify);
            hasOverride = paramWithOverride.Value != null;
            cbSendNotification.Checked = (hasOverride ? paramWithOverride.Value : config).AssignNotify;
            cbSendNotification.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbSendNotificationOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OAssignNotify;
            cbSendNotificationOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlSendNotification.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).AssignNotify ? 0 : 1;
            ddlSendNotification.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlSendNotification.ToolTip = !ddlSendNotification.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbSendNotificationOverride.ToolTip = !cbSendNotificationOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for opening a task by double click.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OOpenByDbClick);
            hasOverride = paramWithOverride.Value != null;
            cbOpenDblClick.Checked = (hasOverride ? paramWithOverride.Value : config).OpenByDbClick;
            cbOpenDblClick.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbOpenDblClickOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OOpenByDbClick;
            cbOpenDblClickOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlOpenDblClick.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).OpenByDbClick ? 0 : 1;
            ddlOpenDblClick.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlOpenDblClick.ToolTip = !ddlOpenDblClick.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbOpenDblClickOverride.ToolTip = !cbOpenDblClickOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for the avatar URL format, shown as free text.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OAvatarUrlFormat);
            hasOverride = paramWithOverride.Value != null;
            tbAvatarUrl.Text = (hasOverride ? paramWithOverride.Value : config).AvatarUrlFormat;
            tbAvatarUrl.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbAvatarUrlOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OAvatarUrlFormat;
            cbAvatarUrlOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            tbAvatarUrl.ToolTip = !tbAvatarUrl.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbAvatarUrlOverride.ToolTip = !cbAvatarUrlOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for quick item creation.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OAllowFastCreateNewItem);
            hasOverride = paramWithOverride.Value != null;
            cbAllowCreateTaskC.Checked = (hasOverride ? paramWithOverride.Value : config).AllowFastCreateNewItem;
            cbAllowCreateTaskC.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbAllowCreateTaskCOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OAllowFastCreateNewItem;
            cbAllowCreateTaskCOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesAllowCreateTaskC.Checked = (hasOverride ? paramWithOverride.Value : config).AllowFastCreateNewItem;
            rbNoAllowCreateTaskC.Checked = !rbYesAllowCreateTaskC.Checked;
            rbYesAllowCreateTaskC.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbNoAllowCreateTaskC.Enabled = !(isAfterCurrentLevel || hasOverride);
            rbYesAllowCreateTaskC.ToolTip = !rbYesAllowCreateTaskC.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            rbNoAllowCreateTaskC.ToolTip = !rbNoAllowCreateTaskC.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbAllowCreateTaskCOverride.ToolTip = !cbAllowCreateTaskCOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for the first day of the week.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OFirstDayOfWeek);
            hasOverride = paramWithOverride.Value != null;
            ddlFirstDayOfWeek.Enabled = !(isAfterCurrentLevel || hasOverride);
            // FirstDayOfWeek is also a raw dropdown index and is read back unchanged by
            // CollectFormFields.
            ddlFirstDayOfWeek.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).FirstDayOfWeek;
            cbFirstDayOfWeekOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbFirstDayOfWeekOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OFirstDayOfWeek;
            ddlFirstDayOfWeek.ToolTip = !ddlFirstDayOfWeek.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbFirstDayOfWeekOverride.ToolTip = !cbFirstDayOfWeekOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for creating new items.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OAllowCreateNewItem);
            hasOverride = paramWithOverride.Value != null;
            cbAllowCreateTask.Checked = (hasOverride ? paramWithOverride.Value : config).AllowCreateNewItem;
            cbAllowCreateTask.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbAllowCreateTaskOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OAllowCreateNewItem;
            cbAllowCreateTaskOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlAllowCreateTask.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).AllowCreateNewItem ? 0 : 1;
            ddlAllowCreateTask.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlAllowCreateTask.ToolTip = !ddlAllowCreateTask.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbAllowCreateTaskOverride.ToolTip = !cbAllowCreateTaskOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for using the standard SharePoint form.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OUseSPForm);
            hasOverride = paramWithOverride.Value != null;
            cbUseSPForm.Checked = (hasOverride ? paramWithOverride.Value : config).UseSPForm;
            cbUseSPForm.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbUseSPFormOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OUseSPForm;
            cbUseSPFormOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlUseSPForm.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).UseSPForm ? 0 : 1;
            ddlUseSPForm.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlUseSPForm.ToolTip = !ddlUseSPForm.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbUseSPFormOverride.ToolTip = !cbUseSPFormOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for horizontal scrolling.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.OUseHorizontalScroll);
            hasOverride = paramWithOverride.Value != null;
            cbUseScroll.Checked = (hasOverride ? paramWithOverride.Value : config).UseHorizontalScroll;
            cbUseScroll.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbUseScrollOverride.Checked = (hasOverride ? paramWithOverride.Value : config).OUseHorizontalScroll;
            cbUseScrollOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlUseScroll.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).UseHorizontalScroll ? 0 : 1;
            ddlUseScroll.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlUseScroll.ToolTip = !ddlUseScroll.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbUseScrollOverride.ToolTip = !cbUseScrollOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";

            // Same pattern, for disabling drag and drop.
            paramWithOverride = configs.LastOrDefault(k => k.Key > indexOfCurrentLevel && k.Value.ODisableDragDrop);
            hasOverride = paramWithOverride.Value != null;
            cbDisableDrag.Checked = (hasOverride ? paramWithOverride.Value : config).DisableDragDrop;
            cbDisableDrag.Enabled = !(isAfterCurrentLevel || hasOverride);
            cbDisableDragOverride.Checked = (hasOverride ? paramWithOverride.Value : config).ODisableDragDrop;
            cbDisableDragOverride.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlDisableDrag.SelectedIndex = (hasOverride ? paramWithOverride.Value : config).DisableDragDrop ? 0 : 1;
            ddlDisableDrag.Enabled = !(isAfterCurrentLevel || hasOverride);
            ddlDisableDrag.ToolTip = !ddlDisableDrag.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
            cbDisableDragOverride.ToolTip = !cbDisableDragOverride.Enabled ? "The choice is enforced on the higher hierarchy level of the SharePoint" : "";
        }

        /// <summary>
        /// Cancel stores nothing; it only calls the parameterless overload, which redirects.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // With no arguments, C# picks the parameterless overload over the one with optional
            // parameters, so this redirects and does not reset settings.
            BtRemove_Click();
        }

        /// <summary>
        /// Builds a GlobalConfig purely from the current control values. Disabled controls still
        /// contribute whatever FillFields put in them, so inherited values are captured as well.
        /// </summary>
        private GlobalConfig CollectFormFields()
        {
            // Boolean dropdowns map index 0 to true. SortType and FirstDayOfWeek keep their raw
            // indexes. Each O-prefixed flag comes from its override checkbox.
            return new GlobalConfig()
            {
                FollowSettings = cbFollowSettings.Checked,
                DisableQuickBoard = cbDisableQuickBoard.Checked,
                DisableEventReceivers = cbDisableEventReceivers.Checked,
                DisableContentSecurityPolicy = cbDisableContentSecurityPolicy.Checked,
                EnableDebugModule = cbEnableDebugModule.Checked,
                CustomCSS = tbCustomCSS.Text,
                AlternateUrls = ddlAlternateUrls.SelectedValue,
                AssigneeNotificationMsg = hfAssigneeNotificationMsg.Value,

                AllowDrag = rbYesSwimlaneAllowDrag.Checked,
                ShowDefaultDroppingDialog = rbYesSwimlaneAllowChange.Checked,
                CalculateTotal = rbYesSwimlaneDisplayTotal.Checked,
                HideEmpty = ddlSwimlaneHideEmpty.SelectedIndex == 0,
                UseColumnScroll = ddlSwimlaneUseScroll.SelectedIndex == 0,
                SortType = ddlSortSettings.SelectedIndex,
                AllowEditFromCard = rbYesEditInline.Checked,
                CardFieldsHideEmpty = ddlCardFieldsHideEmpty.SelectedIndex == 0,
                CalloutFieldsHideEmpty = ddlCalloutFieldsHideEmpty.SelectedIndex == 0,
                AssignNotify = ddlSendNotification.SelectedIndex == 0,
                OpenByDbClick = ddlOpenDblClick.SelectedIndex == 0,
                AvatarUrlFormat = tbAvatarUrl.Text,
                AllowFastCreateNewItem = rbYesAllowCreateTaskC.Checked,
                FirstDayOfWeek = ddlFirstDayOfWeek.SelectedIndex,
                AllowCreateNewItem = ddlAllowCreateTask.SelectedIndex == 0,
                UseSPForm = ddlUseSPForm.SelectedIndex == 0,
                UseHorizontalScroll = ddlUseScroll.SelectedIndex == 0,
                DisableDragDrop = ddlDisableDrag.SelectedIndex == 0,
                OAllowCreateNewItem = cbAllowCreateTaskOverride.Checked,
                OAllowFastCreateNewItem = cbAllowCreateTaskCOverride.Checked,
                OUseHorizontalScroll = cbUseScrollOverride.Checked,
                ODisableDragDrop = cbDisableDragOverride.Checked,
                OAllowDrag = cbSwimlaneAllowDragOverride.Checked,
                OShowDefaultDroppingDialog = cbSwimlaneAllowChangeOverride.Checked,
                OHideEmpty = cbSwimlaneHideEmptyOverride.Checked,
                OCalculateTotal = cbSwimlaneDisplayTotalOverride.Checked,
                OUseColumnScroll = cbSwimlaneUseScrollOverride.Checked,
                OSortType = cbSortSettingsOverride.Checked,
                OAssignNotify = cbSendNotificationOverride.Checked,
                OAvatarUrlFormat = cbAvatarUrlOverride.Checked,
                OOpenByDbClick = cbOpenDblClickOverride.Checked,
                OUseSPForm = cbUseSPFormOverride.Checked,
                OAllowEditFromCard = cbEditInlineOverride.Checked,
                OFirstDayOfWeek = cbFirstDayOfWeekOverride.Checked,
                OCardFieldsHideEmpty = cbCardFieldsHideEmptyOverride.Checked,
                OCalloutFieldsHideEmpty = cbCalloutFieldsHideEmptyOverride.Checked,
            };
        }

        /// <summary>
        /// Saves the form at farm or current-site scope, then leaves the page.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            errMsg.Text = "";
            errorMessageRow.Visible = false;

            // The config is collected before the redirect, because the redirect ends the request.
            var config = CollectFormFields();
            m_settingsHelper.SaveGlobalConfig(IsFarm, config);
            // Resolves to the parameterless overload, so saving ends in a redirect, not in a
            // second save.
            BtRemove_Click();
        }

        /// <summary>
        /// Reset: passes null in place of a config for this scope, then redirects. The optional
        /// parameters let it serve as a click handler while staying distinct from the parameterless
        /// redirect method.
        /// </summary>
        private void BtRemove_Click(object sender = null, EventArgs e = null)
        {
            errMsg.Text = "";
            errorMessageRow.Visible = false;
            // What null does to the stored settings is decided inside GlobalConfigProvider.
            m_settingsHelper.SaveGlobalConfig(IsFarm, null);
            // No arguments selects the parameterless overload, so this redirects once and does not
            // recurse.
            BtRemove_Click();
        }


        /// <summary>
        /// Rebuilds the stored config for this scope, applies the new checkbox value and refills
        /// the form. This immediately re-evaluates which level is effective and which controls
        /// lock, without saving anything.
        /// </summary>
        private void CbFollowSettings_CheckedChanged(object sender, EventArgs e)
        {
            var cfg = m_settingsHelper.BuildGlobalConfig(IsFarm);
            cfg.FollowSettings = cbFollowSettings.Checked;
            // Passing cfg as parentConfig puts it at chain index 0, so its FollowSettings drives
            // indexOfCurrentLevel.
            FillFields(cfg);
        }

        /// <summary>
        /// Shared exit for Save, Reset and Cancel: farm scope goes to the web's default.aspx, site
        /// scope to the site settings page.
        /// </summary>
        private void BtRemove_Click()
        {
            Microsoft.SharePoint.Utilities.SPUtility.Redirect(
                SPContext.Current.Web.Url + (IsFarm ? "/default.aspx" : "/_layouts/settings.aspx"),
                SPRedirectFlags.Default,
                HttpContext.Current);
        }

        /// <summary>
        /// Thin wrapper so the page looks up resources through KanbanCulture with a null second
        /// argument.
        /// </summary>
        protected string GetLocalizedString(string key)
        {
            return KanbanCulture.Localize(key, null);
        }

        /// <summary>
        /// Downloads the form's current values, including unsaved edits, as kanban-config.json.
        /// </summary>
        protected void btnExport_Click(object sender, EventArgs e)
        {
            // Serializes the controls rather than the stored config, so the export matches what
            // the user sees.
            string settings = SerializeHelper.Serialize<GlobalConfig>(CollectFormFields(), null);
            Response.ContentType = "application/json";
            Response.AppendHeader("Content-Disposition", "attachment; filename=kanban-config.json");
            Response.Write(settings);
            // Ends the response right after the JSON, so no page markup is appended to the
            // downloaded file.
            Response.End();
        }

        /// <summary>
        /// Loads a JSON config file into the form for review. Nothing is stored until OK is
        /// pressed.
        /// </summary>
        protected void btnImport_Click(object sender, EventArgs e)
        {
            errMsg.Text = "";
            if (fuImport.HasFile)
            {
                // Accepts uploads shorter than 4000 bytes: a 3999-byte file passes, a 4000-byte
                // file is rejected.
                if (fuImport.PostedFile.InputStream.Length < 4000)
                {
                    // The extension check ignores case, so ".JSON" also passes. Only the name is
                    // checked here; the content is validated by deserializing.
                    if (fuImport.PostedFile.FileName.ToLower().EndsWith(".json"))
                    {
                        // read file contents here 
                        using (StreamReader rd = new StreamReader(fuImport.PostedFile.InputStream))
                        {
                            // The file is read as text with StreamReader's default encoding
                            // handling before being parsed.
                            string settings = rd.ReadToEnd();
                            try
                            {
                                // A parse failure that throws is caught below and shows the
                                // exception message.
                                var config = SerializeHelper.Deserialize<GlobalConfig>(settings, null);
                                if (config != null)
                                {
                                    // The imported config becomes chain index 0. Its
                                    // FollowSettings and override flags therefore decide the
                                    // effective level and the locks just as a stored config would.
                                    FillFields(config);
                                }
                                else
                                {
                                    // A null result is treated as a wrong format and reported.
                                    errMsg.Text = "Wrong format of configuration.";
                                }
                            } catch(Exception ex)
                            {
                                // The exception text is shown directly in the error row.
                                errMsg.Text = ex.Message;
                            }
                        }
                    }
                    else
                    {
                        errMsg.Text = "Please select a .json file.";
                    }
                }
                else
                {
                    errMsg.Text = "Please select a smaller file.";
                }
            }
            else
            {
                errMsg.Text = "Please select a file.";
            }
            // The error row appears only when one of the branches above set a message; a
            // successful import leaves it hidden.
            errorMessageRow.Visible = errMsg.Text.Length > 0;
        }
    }
}
