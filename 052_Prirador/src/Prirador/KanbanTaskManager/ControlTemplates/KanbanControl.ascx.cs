/*
 * Renders the Kanban board user control inside a hosting web part. During init it loads the global
 * settings and writes the stylesheet links. During pre-render it fills the hidden fields the
 * client script reads, registers event receivers on the configured source lists, and registers the
 * board's script module. Config and ScriptConfig are assigned from outside before pre-render, and
 * without Config pre-render emits nothing. BindConnection can replace the default empty connection
 * clause with CAML built from TextResources, and TraceProvider messages are shown in msgErrorDiv
 * only when an error was recorded.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Microsoft.SharePoint.Publishing;
using Prirador.KanbanTaskManager.Model;
using KanbanConfig = Prirador.KanbanTaskManager.Configuration.KanbanConfig;
using ScriptConfig = Prirador.KanbanTaskManager.Configuration.ScriptConfig;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    public class KanbanControl : UserControl
    {
        protected HtmlGenericControl divCSS;
        protected Panel pnlApp;
        protected HiddenField hfKanbanView;
        protected HiddenField hfWebParID;
        protected HiddenField hfConnection;
        protected HiddenField kanbanPageInfo;
        protected HiddenField hfKanbanGlobalSettings;
        protected HtmlGenericControl msgErrorDiv;

        /// <summary>
        /// Board settings; when null, OnPreRender skips all board setup. OnPreRender overwrites its
        /// ID with the computed web part ID.
        /// </summary>
        internal KanbanConfig Config { get; set; }

        internal GlobalConfigProvider ConfigManager { get; set; }

        internal GlobalConfig GlobalConfig { get; set; }

        internal ScriptConfig ScriptConfig { get; set; }

        /// <summary>
        /// Connection field values consumed by BindConnection. It starts empty in OnInit, so an
        /// unbound control yields the empty connection clause.
        /// </summary>
        internal Dictionary<FieldInfo, string> TextResources { get; set; }

        private KanbanScriptRegistrar ScriptRegistrar { get; set; }

        protected override void OnInit(EventArgs e)
        {
            // Created before the stylesheet block because its Version is appended as ?v= to the
            // versioned stylesheet links.
            ScriptRegistrar = new KanbanScriptRegistrar(this);
            ConfigManager = new GlobalConfigProvider(null);
            // Loaded here because CustomCSS is read just below, and OnPreRender serializes these
            // settings into hfKanbanGlobalSettings.
            GlobalConfig = ConfigManager.GetGlobalConfig();
            // {0} is the site URL and {1} the registrar version. A custom stylesheet URL is
            // lowercased and its {siteurl} token becomes {0}, so the same string.Format call fills
            // in the site URL. For example, "{SiteUrl}/Style/My.css" becomes "{0}/style/my.css"
            // and then the site URL followed by "/style/my.css".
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
                " + (!string.IsNullOrWhiteSpace(GlobalConfig.CustomCSS) ? "<link type=\"text/css\" rel=\"stylesheet\" href=\"" + GlobalConfig.CustomCSS.ToLower().Replace("{siteurl}", "{0}") + "\" />" : "") + @"  
                ",
                SPContext.Current.Web.Url, 
                ScriptRegistrar.Version);

            base.OnInit(e);
            TextResources = new Dictionary<FieldInfo, string>();
            // Default connection value is a JSON object with an empty connectionClause, kept until
            // BindConnection builds a clause.
            hfConnection.Value = @"{""connectionClause"":""""}";
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            TraceProvider.WriteLogInfo("OnPreRender KanbanControl", true);

            try
            {
                if (this.Config != null)
                {
                    TraceProvider.WriteLogInfo("Config != null", true);
                    hfKanbanGlobalSettings.Value = SerializeHelper.Serialize(this.GlobalConfig, null);

                    TraceProvider.WriteLogInfo("ContextInfo", true);

                    ContextInfo contextInfo = new ContextInfo();
                    KanbanCAMLs kanbanCAMLs = new KanbanCAMLs();

                    // The web part ID is the parent's UniqueID with the grandparent's UniqueID
                    // removed and the leading separator dropped. For example, "ctl00$Zone$WP1"
                    // minus "ctl00$Zone" gives "$WP1", then "WP1".
                    hfWebParID.Value = Parent.UniqueID.Replace(Parent.Parent.UniqueID, "").Substring(1);

                    // Set before EnsureEventReceiver and Config.ToJson so that the receivers and
                    // the serialized config both carry this ID.
                    this.Config.ID = hfWebParID.Value;

                    hfKanbanView.Value = this.Config.Configuration.kanbanDefaultType.ToString();

                    TraceProvider.WriteLogInfo("EnsureEventReceiver", true);
                    EnsureEventReceiver();

                    TraceProvider.WriteLogInfo("ScriptHelper", true);
                    KanbanScriptRegistrar ScriptHelper = new KanbanScriptRegistrar(this);

                    TraceProvider.WriteLogInfo("AddKanbanScripts", true);
                    // ScriptConfig must be assigned along with Config, since its jQuery, jQuery
                    // UI, jQuery Migrate and AngularJS flags are read here. The config, CAML and
                    // context objects reach the client as JSON.
                    ScriptHelper.RegisterKanbanModule(pnlApp.ClientID, this.ScriptConfig.AddjQuery, this.ScriptConfig.AddjQueryUI, this.ScriptConfig.AddjQueryMigrate, this.ScriptConfig.AddAngularJS,
                        this.Config.ToJson(), kanbanCAMLs.ToJson(), contextInfo.ToJson(), this.Config.Configuration.AvatarUrlFormat, this.Config.Configuration.FirstDayOfWeek);

                    TraceProvider.WriteLogInfo("user; ", true);
                    var currectUser = SPContext.Current.Web.CurrentUser;
                    kanbanPageInfo.Value =
                        string.Format(@"{{""currentUser"":{{""name"": ""{0}"", ""image"": ""{1}/_layouts/15/Prirador.KanbanTaskManager/api/Images.ashx?UserID={2}&UserLogin={3}"", ""login"":""{4}"", ""id"":""{5}""}} }}",
                        currectUser.Name.Replace(@"\", @"\\"), SPContext.Current.Web.Url.TrimEnd(new char[] { '/' }), currectUser.ID, currectUser.LoginName.Replace(@"\", @"\\"), currectUser.LoginName.Replace(@"\", @"\\"), currectUser.ID);
                    // The accumulated log is shown only when a traced step recorded an error. It
                    // is followed by a link to the board settings page for this page path and web
                    // part ID.
                    if (TraceProvider.hasError)
                    {
                        msgErrorDiv.InnerHtml += TraceProvider.GetLogInfo();
                        // Link building is wrapped so that a failure there leaves the already
                        // appended log in place.
                        try
                        {
                            msgErrorDiv.InnerHtml += "<br/><a href='" + HttpUtility.HtmlAttributeEncode(SPContext.Current.Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_layouts/Prirador.KanbanTaskManager/Pages/KanbanBoardSettings.aspx?kbSource=" + HttpUtility.UrlEncode(HttpContext.Current.Request.Url.LocalPath) + "&webPartId=" + HttpUtility.UrlEncode(hfWebParID.Value)) + "'>Board config";
                        }
                        catch
                        {
                        }
                    }
                    // Cleared on the normal path so that messages from this render are not kept.
                    TraceProvider.LogInfoClear();
                }
            }
            catch (Exception ex)
            {
                // Any failure in board setup is shown HTML-encoded in red, together with the trace
                // log and the settings link, and then written to the log. The rest of the page
                // still renders.
                var errorMsg = ex.Message + " " + ex.StackTrace;
                msgErrorDiv.InnerHtml += "<span style='color:red;'>" + HttpUtility.HtmlEncode(errorMsg) + "</span>; " + TraceProvider.GetLogInfo();
                try
                {
                    msgErrorDiv.InnerHtml += "<br/><a href='" + HttpUtility.HtmlAttributeEncode(SPContext.Current.Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_layouts/Prirador.KanbanTaskManager/Pages/KanbanBoardSettings.aspx?kbSource=" + HttpUtility.UrlEncode(HttpContext.Current.Request.Url.LocalPath) + "&webPartId=" + HttpUtility.UrlEncode(hfWebParID.Value)) + "'>Board config";
                }
                catch
                {
                }
                TraceProvider.WriteLogInfo(errorMsg, true, true);
            }
        }

        private void EnsureEventReceiver()
        {
            try
            {
                // Receivers are created with elevated privileges. Any exception is swallowed and
                // only logged, so the board still renders.
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(this.CreateEventReceivers));
            }
            catch
            {
                TraceProvider.WriteLogInfo("EnsureEventReceiver failed", true);
            }
        }

        private void CreateEventReceivers() {
            // For each configured data source, the existing receivers are removed and then ensured
            // again, and this web part's ID and request path are recorded. The writer is disposed
            // after each list.
            foreach (DSData ds in Config.Configuration.SourceExt.Data) {
                using (ListEventReceiverWriter source = new ListEventReceiverWriter(ds.List.Id, ds.Web.Url, SPContext.Current.Web.ServerRelativeUrl)) {
                    source.RemoveReceivers();
                    source.EnsureReceivers();
                    source.AddWebPart(Config.ID, Request.Path);
                }
            }
        }

        internal void BindConnection()
        {
            TraceProvider.WriteLogInfo("BindConnection", true);
            try
            {
                // Null or empty TextResources resets the field to the empty connection clause.
                if (TextResources != null && TextResources.Count > 0)
                {
                    ConnectionCAML connectionCAML = new ConnectionCAML();
                    connectionCAML.CreateConnectionCAML(TextResources);
                    hfConnection.Value = connectionCAML.BuildConnectionCAML();
                }
                else
                {
                    hfConnection.Value = @"{""connectionClause"":""""}";
                }
                TraceProvider.LogInfoClear();
            }
            catch (Exception ex)
            {
                // On failure hfConnection keeps its previous value, and the log is not cleared
                // here.
                TraceProvider.WriteLogInfo(ex.Message + ": " + ex.StackTrace, true);
            }
        }
    }
}
