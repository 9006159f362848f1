/*
 * Client side of the fast search. The control publishes its hidden field's client ID to script,
 * includes jQuery and the fast search script, and can register a script that passes the web URL
 * and list ID to GetJsonFromFastSearchService. The selection made in the browser comes back in the
 * hidden field as comma-separated GUIDs, which GetSelectedItemIds parses on postback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileDeleter.Helpers;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter
{
    public class FastSearchControl : UserControl
    {
        protected HiddenField hfSelectedItems;
        /// <summary>
        /// OnInit event realization. Register scripts in the page.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.RegisterScripts();
        }
        /// <summary>
        /// Register scripts in the page.
        /// </summary>
        private void RegisterScripts()
        {
            // The hidden field's ClientID is exposed as the global variable priradorHiddenFieldId,
            // so client script can find the field by that name.
            var hfIdScript = string.Format("<script type=\"text/javascript\">var priradorHiddenFieldId = \"{0}\"; </script>", this.hfSelectedItems.ClientID);
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "hiddenFieldClientId", hfIdScript, false);
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "jquery-1.10.2.min", "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/jquery-1.10.2.min.js");
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "fastSearchScript", "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/FastSearchScript.js");
        }
        /// <summary>
        /// Returns call method script for lesser remove function.
        /// </summary>
        /// <returns>Call method script as string</returns>
        internal string GetDownloadCallScript()
        {
            return "DownloadFileFastSearch();";
        }
        /// <summary>
        /// Returns a list of selected items in the fast search window.
        /// </summary>
        /// <returns>List of items id</returns>
        internal List<Guid> GetSelectedItemIds()
        {
            // Returns null rather than an empty list when nothing was selected, so callers must
            // check for null.
            if (string.IsNullOrEmpty(this.hfSelectedItems.Value))
            {
                return null;
            }
            // For example, the value "<guid1>,<guid2>" yields two IDs. An entry that fails to
            // parse, including the empty entry left by a trailing comma, is logged and skipped, so
            // the result can be empty even when the field is not.
            string[] hfVals = this.hfSelectedItems.Value.Split(',');
            List<Guid> selectedItemIds = new List<Guid>();
            for (int index = 0; index < hfVals.Length; index++)
            {
                try
                {
                    var id = new Guid(hfVals[index]);
                    selectedItemIds.Add(id);
                }
                catch (Exception ex)
                {

                    PriradorTraceProvider.LogToSharepointPortalDiagnostics(ex.ToString());
                }
            }
            return selectedItemIds;
        }
        /// <summary>
        /// Generates and register JavaScript, that calls the JavaScript function after page has been loaded.
        /// </summary>
        /// <remarks>This JavaScript function gets response from FastSearchService</remarks>
        /// <param name="siteUrl">Parent site Url</param>
        /// <param name="listId">List Id</param>
        internal void RegisterFastSearchInit(string siteUrl, Guid listId)
        {
            using (Microsoft.SharePoint.SPSite spSite = new Microsoft.SharePoint.SPSite(siteUrl))
            {
                using (Microsoft.SharePoint.SPWeb spWeb = spSite.OpenWeb())
                {
                    // Opening the web from siteUrl replaces the parameter with that web's full
                    // URL, and that URL is what the generated script receives.
                    siteUrl = spWeb.Url;
                }
            }

            // The registered script only defines InitCallToFastSearchService and does not call it;
            // it runs only when other client script invokes it.
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "InitCallToFastSearchService", this.BuildFastSearchInitScript(siteUrl, listId), false);
        }
        /// <summary>
        /// Generate and return script that calls the external function "GetJsonFromFastSearchService".
        /// </summary>
        /// <param name="siteUrl">Parent site Url</param>
        /// <param name="listId">List Id</param>
        /// <returns>Generated script as string</returns>
        internal string BuildFastSearchInitScript(string siteUrl, Guid listId)
        {
            // Doubled braces are literal braces in string.Format, so the output is a plain
            // JavaScript function. The list GUID is written in its default hyphenated form.
            return string.Format("<script type = \"text/javascript\">function InitCallToFastSearchService(){{GetJsonFromFastSearchService(\"{0}\", \"{1}\");}}</script>", siteUrl, listId.ToString());
        }
    }
}
