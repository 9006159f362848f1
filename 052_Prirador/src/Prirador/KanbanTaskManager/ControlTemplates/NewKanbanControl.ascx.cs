/*
 * Renders the welcome view. During init it writes the stylesheet links. During pre-render it works
 * out the web part ID, loads the global settings and registers the welcome script module with the
 * board name, client data path and quick-board flag. Errors raised during pre-render are shown
 * HTML-encoded in msgErrorDiv along with the trace log.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Taxonomy;
using System.Xml.XPath;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Configuration;
using System.Web.Configuration;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    public class NewKanbanControl : System.Web.UI.UserControl
    {
        protected HtmlGenericControl divCSS;
        protected System.Web.UI.WebControls.Panel pnlApp;
        protected HiddenField hfWebParID;
        protected HtmlGenericControl msgErrorDiv;

        /// <summary>
        /// Passed unchanged to the welcome module together with ClientDataPath; both must be
        /// assigned before pre-render.
        /// </summary>
        internal string BoardName { get; set; }
        internal string ClientDataPath { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            TraceProvider.WriteLogInfo("OnPreRender KanbanControl", true);
            try
            {
                // Same ID derivation as the board control: the parent's UniqueID minus the
                // grandparent's, without its leading separator.
                hfWebParID.Value = Parent.UniqueID.Replace(Parent.Parent.UniqueID, "").Substring(1);
                TraceProvider.WriteLogInfo("OnPreRender GetRelevantConfig", true);
                GlobalConfigProvider configManager = new GlobalConfigProvider(null);
                var config = configManager.GetGlobalConfig();

                TraceProvider.WriteLogInfo("OnPreRender ScriptHelper", true);
                KanbanScriptRegistrar ScriptHelper = new KanbanScriptRegistrar(this);
                bool hasPermission = SPContext.Current.Web.DoesUserHavePermissions(SPBasePermissions.ManageLists);
                // The last argument disables the quick board. Users without ManageLists on the
                // current web always get true, while other users follow the DisableQuickBoard
                // setting.
                ScriptHelper.RegisterWelcomeModule(pnlApp.ClientID, this.ClientDataPath, this.BoardName, hasPermission ? config.DisableQuickBoard : true);

                // The trace log is shown only when a traced step recorded an error, and on this
                // path it is cleared either way.
                if (TraceProvider.hasError)
                {
                    msgErrorDiv.InnerHtml += TraceProvider.GetLogInfo();
                }
                TraceProvider.LogInfoClear();

            }
            catch (Exception exc)
            {
                // Failures are displayed in red and logged, letting the rest of the page render.
                var errorMsg = exc.Message + " " + exc.StackTrace;
                msgErrorDiv.InnerHtml += "<span style='color:red;'>" + HttpUtility.HtmlEncode(errorMsg) + "</span>; " + TraceProvider.GetLogInfo();
                TraceProvider.WriteLogInfo(errorMsg, true, true);
            }
        }

        protected override void OnInit(EventArgs e)
        {
            KanbanScriptRegistrar ScriptHelper = new KanbanScriptRegistrar(this);

            // {0} is the site URL and {1} is the registrar version, which versions the modal
            // dialog, app, common, kanban and welcome styles. No custom stylesheet is added here.
            divCSS.InnerHtml = string.Format(@" 
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/OfficeUI/fabric.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/OfficeUI/fabric.components.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/jquery-ui.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/animation.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/modalDialog.css?v={1}"" /> 
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/font-awesome.min.css"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/app.min.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/common.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/kanban.css?v={1}"" />  
                <link type=""text/css"" rel=""stylesheet"" href=""{0}/_layouts/15/Prirador.KanbanTaskManager/Content/welcome.css?v={1}"" />  
                ", SPContext.Current.Web.Url,
                   ScriptHelper.Version);
        }

    }

}
