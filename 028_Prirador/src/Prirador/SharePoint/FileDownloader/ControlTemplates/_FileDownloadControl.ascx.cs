/*
 * Hosts an AngularJS download application inside a panel and supplies it with configuration and
 * localized strings. OnLoad resolves the configured list in the current web and records whether
 * the user can manage it. CreateChildControls adds a hidden field and stylesheets, plus taxonomy
 * scripts only for such users. OnPreRender serializes Config into the hidden field, disabling the
 * taxonomy view for other users, and registers the string table, jQuery, Angular, three
 * application scripts and a block that bootstraps an Angular module on the panel.
 * HasManagePermissions is set only in OnLoad, so any stage that runs before it sees false.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.Helpers;
using Prirador.SharePoint.FileDownloader.Helpers;
using Prirador.SharePoint.FileDownloader.Model;

namespace Prirador.SharePoint.FileDownloader.ControlTemplates
{
    public class FileDownloadControl : UserControl
    {
        #region Constants

        /// <summary>
        /// The names serve as registration keys, so each vendor include is added at most once per
        /// page type.
        /// </summary>
        private const string JQUERY_SCRIPT_NAME = "jquery-3.6.0.min.js";
        private const string JQUERY_SCRIPT_PATH = "/_layouts/15/Prirador.SharePoint.FileDownloader/Scripts/Vendor/jquery-3.6.0.min.js";
        private const string ANGULAR_SCRIPT_NAME = "angular.min.js";
        private const string ANGULAR_SCRIPT_PATH = "/_layouts/15/Prirador.SharePoint.FileDownloader/Scripts/Vendor/angular.min.js";
        /// <summary>
        /// ID of the hidden field created in CreateChildControls and found again in OnPreRender.
        /// </summary>
        private const string CONTROL_PROPERTY_NAME = "hfWebPartProperties";

        #endregion

        #region Properties

        /// <summary>
        /// The panel whose ClientID names the Angular module and whose element serves as the
        /// bootstrap root.
        /// </summary>
        protected Panel pnApp;

        /// <summary>
        /// Supplied by the host. When it is null, OnLoad skips the permission check and
        /// HasManagePermissions stays false.
        /// </summary>
        public JSConfig Config { get; set; }
        private bool HasManagePermissions { get; set; }

        #endregion

        #region Events

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Config != null)
            {
                // ListId must be a GUID string, since the Guid constructor throws on any other
                // format; the list is looked up in the current web only.
                SPList list = SPContext.Current.Web.Lists[new Guid(Config.ListId)];

                this.HasManagePermissions = PermissionHelper.HasManagePermissions(list);
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The hidden field is added on every request, which lets OnPreRender find it by
            // CONTROL_PROPERTY_NAME.
            this.pnApp.Controls.Add(new HiddenField() { ID = CONTROL_PROPERTY_NAME });

            Microsoft.SharePoint.WebControls.CssRegistration.Register(this, "/_layouts/15/Prirador.SharePoint.FileDownloader/Styles/root.css?v=5.5.52");
            Microsoft.SharePoint.WebControls.CssRegistration.Register(this, "/_layouts/15/1033/styles/WebTaggingUI.css");

            // Only users with manage permission get the tagging UI and taxonomy scripts.
            if (this.HasManagePermissions)
            {
                // The LoadAfterUI and Localizable settings come from GetScriptLink.
                this.pnApp.Controls.Add(GetScriptLink("scriptforwebtaggingui.js"));
                this.pnApp.Controls.Add(GetScriptLink("sp.taxonomy.js"));
            }

        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            HiddenField hfProperties = pnApp.FindControl(CONTROL_PROPERTY_NAME) as HiddenField;

            if (hfProperties != null)
            {
                // This overrides Config itself, so a non-manager never receives an enabled
                // taxonomy view whatever the stored setting is.
                if (!this.HasManagePermissions)
                {
                    Config.IsEnableTaxonomyView = false;
                }

                // The serialized configuration reaches the browser as this hidden field's value.
                hfProperties.Value = Config.ToJson();
            }

            ProcessScripts();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Registers the client scripts on the page's ClientScriptManager, each keyed under the
        /// concrete page type.
        /// </summary>
        private void ProcessScripts()
        {
            var cs = this.Page.ClientScript;
            var controlType = this.Page.GetType();

            if (!cs.IsClientScriptBlockRegistered("DownloaderStrings"))
            {
                // The addScriptTags argument is omitted, so the block relies on the script tags
                // that RenderLocaleStrings writes itself.
                cs.RegisterClientScriptBlock(controlType, "DownloaderStrings", RenderLocaleStrings());
            }

            if (!cs.IsClientScriptIncludeRegistered(controlType, JQUERY_SCRIPT_NAME))
            {
                cs.RegisterClientScriptInclude(controlType, JQUERY_SCRIPT_NAME, JQUERY_SCRIPT_PATH);
            }

            if (!cs.IsClientScriptIncludeRegistered(controlType, ANGULAR_SCRIPT_NAME))
            {
                cs.RegisterClientScriptInclude(controlType, ANGULAR_SCRIPT_NAME, ANGULAR_SCRIPT_PATH);
            }

            SourceHelper.RegisterScript(cs, controlType, "tree");
            SourceHelper.RegisterScript(cs, controlType, "sphelper");
            SourceHelper.RegisterScript(cs, controlType, "app");
            // Keyed by the panel's ClientID, so each instance of the control on a page registers
            // its own bootstrap block.
            cs.RegisterClientScriptBlock(controlType, pnApp.ClientID, ConstructJavaScriptFunction());
        }

        /// <summary>
        /// For a panel ClientID of "ctl00_pnApp" this emits var ctl00_pnApp =
        /// angular.module("ctl00_pnApp", ["downloadApp", "spHelperApp", "treeViewApp"]) and then
        /// bootstraps the element with id ctl00_pnApp using that module, once the document is
        /// ready.
        /// </summary>
        private string ConstructJavaScriptFunction()
        {
            StringBuilder tempscript = new StringBuilder();

            // Writes its own script tags because ProcessScripts registers the block without
            // addScriptTags.
            tempscript.Append(@"<script type=""text/javascript"">");
            tempscript.Append("angular.element(document).ready(function() { ");
            tempscript.AppendFormat("var {0} = angular.module(\"{0}\", [\"downloadApp\", \"spHelperApp\", \"treeViewApp\"]);", pnApp.ClientID);
            tempscript.AppendFormat("angular.bootstrap(document.getElementById(\"{0}\"), [\"{0}\"]);", pnApp.ClientID);
            tempscript.Append("});");
            tempscript.Append("</script>");

            return tempscript.ToString();
        }

        /// <summary>
        /// Wraps a SharePoint ScriptLink that loads the named script after the page UI, with
        /// Localizable turned off.
        /// </summary>
        private Control GetScriptLink(string name)
        {
            return new ScriptLink
            {
                Name = name,
                LoadAfterUI = true,
                Localizable = false
            };
        }


        /// <summary>
        /// Values are placed inside single quotes, encoded for a script string, so a resource text
        /// may hold an apostrophe.
        /// </summary>
        private string RenderLocaleStrings()
        {
            // Builds a global DownloaderStrings object in which each key maps to the encoded text
            // of one resource.
            var all = new StringBuilder();

            all.Append("<script>\n");
            all.Append("var DownloaderStrings = {");

            all.AppendFormat("{0}: \'{1}\',", "working_on_it", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Working_On_It")));
            all.AppendFormat("{0}: \'{1}\',", "please_wait", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Please_Wait")));
            all.AppendFormat("{0}: \'{1}\',", "creating_archive", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Creating_Archive")));
            all.AppendFormat("{0}: \'{1}\',", "please_dontClose", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Dont_Close")));
            all.AppendFormat("{0}: \'{1}\',", "something_wrong", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Something_Wrong")));

            all.AppendFormat("{0}: \'{1}\',", "or", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Or")));
            all.AppendFormat("{0}: \'{1}\',", "and", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_And")));
            all.AppendFormat("{0}: \'{1}\',", "is_equal_to", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Is_Equal_To")));
            all.AppendFormat("{0}: \'{1}\',", "is_not_equal_to", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Is_Not_Equal_To")));
            all.AppendFormat("{0}: \'{1}\',", "is_greater_than", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Is_Greater_Than")));
            all.AppendFormat("{0}: \'{1}\',", "is_less_than", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Is_Less_Than")));
            all.AppendFormat("{0}: \'{1}\',", "is_greater_than_or_equal_to", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Is_Greater_Than_Or_Equal_To")));
            all.AppendFormat("{0}: \'{1}\',", "is_less_than_or_equal_to", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Is_Less_Than_Or_Equal_To")));
            all.AppendFormat("{0}: \'{1}\',", "begins_with", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Begins_With")));
            all.AppendFormat("{0}: \'{1}\',", "contains", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Contains")));
            all.AppendFormat("{0}: \'{1}\',", "none", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_None")));

            all.AppendFormat("{0}: \'{1}\',", "tree_View", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_TreeView")));
            all.AppendFormat("{0}: \'{1}\',", "filter_View", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_FilterView")));
            all.AppendFormat("{0}: \'{1}\',", "fast_Search", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_FastSearch")));
            all.AppendFormat("{0}: \'{1}\',", "taxonomy_Picker", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_TaxonomyPicker")));

            all.AppendFormat("{0}: \'{1}\',", "close", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Close")));

            all.AppendFormat("{0}: \'{1}\',", "search_isnot_configured", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Search_Isnot_Configured")));
            all.AppendFormat("{0}: \'{1}\',", "search_placeholder", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Search_placeholder")));
            all.AppendFormat("{0}: \'{1}\',", "search_noresults", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Search_Noresults")));

            all.AppendFormat("{0}: \'{1}\',", "show_items", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Show_Items")));
            all.AppendFormat("{0}: \'{1}\',", "when_Column", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_When_Column")));
            all.AppendFormat("{0}: \'{1}\',", "show_more_columns", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Show_More_Columns")));
            all.AppendFormat("{0}: \'{1}\',", "no_taxonomy_fields", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_No_Taxonomy_Fields")));
            all.AppendFormat("{0}: \'{1}\',", "more", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_More")));
            all.AppendFormat("{0}: \'{1}\',", "view", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_View")));

            all.AppendFormat("{0}: \'{1}\',", "optionsText", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Options_Text")));
            all.AppendFormat("{0}: \'{1}\',", "cancelButtonText", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Cancel_Button_Text")));
            all.AppendFormat("{0}: \'{1}\',", "downloadButtonText", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Download_Button_Text")));
            all.AppendFormat("{0}: \'{1}\',", "configureWebPartText", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Client_Configure_WebPart_Text")));
            // Unlike the other keys, maxFilesSize reads a Settings_ resource instead of a Client_
            // one.
            all.AppendFormat("{0}: \'{1}\',", "maxFilesSize", HttpUtility.JavaScriptStringEncode(ResourceHelper.GetLocalizedString("Settings_Max_Files")));

            // Every entry ends with a comma, so the object literal closes after a trailing comma,
            // which JavaScript object literals accept.
            all.Append("};\n");

            all.Append("</script>");
            return all.ToString();
        }
        #endregion
    }
}
