/*
 * Hosts a client-side search widget backed by FastSearchScript.js and jQuery. On init it registers
 * both includes plus a block that creates a JavaScript object named "control" followed by this
 * control's ClientID, passing it that ID and the hidden field's ID. The browser writes the chosen
 * content type IDs into the hidden field as a comma-separated list, and GetSelectedContentTypes
 * parses them back into GUIDs on postback. PrepareInitCallToFastSearchService emits a function
 * that makes that object request JSON for a given web, list and folder flag, and GetJsonContent
 * returns the script expression that calls its FileFastSearch method.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.BulkCheckIn.AdvancedFilter
{
    public class FastSearchControl : UserControl
    {
        protected HiddenField hfSelectedItems;

        public string ControlId
        {
            get { return ClientID; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            AddJSreferences();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Binds the control and its children on every request, postbacks included, just before
            // rendering.
            DataBind();
        }

        #region AddJSreferences

        /// <summary>
        /// Add Script references
        /// </summary>
        private void AddJSreferences()
        {
            // For a ClientID of ctl00_fs and a hidden field ctl00_fs_hf this gives var
            // controlctl00_fs = new FastSearch('ctl00_fs','ctl00_fs_hf'); GetJsonContent and the
            // init function refer to the same variable name.
            string script = String.Format(@"<script type=""text/javascript""> var control{0} = new FastSearch('{0}','{1}');</script>", ControlId, hfSelectedItems.ClientID);
            ScriptManager.RegisterClientScriptInclude(this, GetType(), "jquery-1.10.2.min", "/_layouts/15/Prirador.SharePoint.BulkCheckIn/Scripts/jquery-1.10.2.min.js");
            ScriptManager.RegisterClientScriptInclude(this, GetType(), "fastSearchScript", "/_layouts/15/Prirador.SharePoint.BulkCheckIn/Scripts/FastSearchScript.js");
            // The key includes ID, so several instances on one page each register their own block,
            // while the two includes above use fixed keys and are emitted once.
            ScriptManager.RegisterClientScriptBlock(this, GetType(), "olololoplololo" + ID, script, false);
        }

        #endregion

        #region Functionality

        internal string GetJsonContent()
        {
            return String.Format("control{0}.FileFastSearch()", ControlId);
        }

        internal List<Guid> GetSelectedContentTypes()
        {
            // Returns null rather than an empty list when nothing is selected, so callers must
            // check for null.
            if (String.IsNullOrEmpty(hfSelectedItems.Value))
                return null;

            String[] contentTypesIds = hfSelectedItems.Value.Split(',');
            List<Guid> result = new List<Guid>();
            for (int i = 0; i < contentTypesIds.Length; i++)
            {
                // Every comma-separated piece must be a GUID string; an empty piece, such as one
                // left by a trailing comma, makes the Guid constructor throw FormatException.
                Guid guid = new Guid(contentTypesIds[i]);
                result.Add(guid);
            }

            return result;
        }

        internal void PrepareInitCallToFastSearchService(string webUrl, Guid listGuid, bool isFolder)
        {
            using (SPSite site = new SPSite(webUrl))
            {
                using (SPWeb currentWeb = site.OpenWeb())
                {
                    // Replaces the incoming URL with the URL of the web that the given address
                    // resolves to, and the script below receives that value.
                    webUrl = currentWeb.Url;
                }
            }
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "InitCallToFastSearchService",
                               GetInitCallToFastSearchService(webUrl, listGuid, isFolder),
                               false);
        }

        internal string GetInitCallToFastSearchService(string webUrl, Guid listGuid, bool isFolder)
        {
            // Doubled braces become literal braces in the output; the flag is written as True or
            // False by bool.ToString.
            return string.Format(@"<script type = ""text/javascript"">function InitCallToFastSearchService(){{control{0}.GetJsonFromFastSearchService(""{1}"", ""{2}"", ""{3}"")}}</script>" , ControlId, webUrl, listGuid.ToString(), isFolder.ToString());
        }

        #endregion
    }
}
