/*
 * Loads the fast search client scripts and carries the user's selection back to the server through
 * a hidden field. InitializeSearch hands the library URL, the view id and the hidden field's
 * client id to the client init call. GetSelectedIds later parses the comma-separated ids that the
 * client left in that field.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileCopyMove.Helpers;


namespace Prirador.SharePoint.FileCopyMove.AdvancedFilter
{
    public class FastSearchControl : UserControl
    {
        protected System.Web.UI.WebControls.HiddenField hfSelectedItems;

        internal const string DownloadScriptFormat = "Prirador.CopyMove.FastSearch.Download('{0}')";

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            InitFastSearch();
        }

        void InitFastSearch()
        {
            // Registration is keyed by this control's type and a script name, so a repeated
            // registration with the same key on one page includes the script only once.
            ScriptManager.RegisterClientScriptInclude(this, GetType(), "jquery-1.10.2.min", "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/jquery-1.10.2.min.js");
            ScriptManager.RegisterClientScriptInclude(this, GetType(), "fastSearchScript", "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/fastSearch.js");

        }

        /// <summary>
        /// Returns null when nothing was selected and otherwise the parsed GUIDs. Entries that fail
        /// to parse are logged and skipped, so a value of "id1,bad" yields a list with one element.
        /// </summary>
        internal List<Guid> GetSelectedIds()
        {
            if(string.IsNullOrEmpty(hfSelectedItems.Value))
                return null;

            var arr = hfSelectedItems.Value.Split(',');

            List<Guid> lGuids = new List<Guid>();

            for (int i = 0; i < arr.Length; i++)
            {
                try
                {
                    Guid uGuid = new Guid(arr[i]);
                    lGuids.Add(uGuid);
                }
                catch (Exception ex)
                {
                    TraceLogger.LogTrace(ex.ToString());
                }
            }

            return lGuids;
        }

        internal void InitializeSearch(string libUrl, Guid viewGuid)
        {
            string script = string.Format("<script>Prirador.CopyMove.FastSearch.init('{0}', '{1}','{2}')</script>", libUrl,viewGuid, hfSelectedItems.ClientID);

            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "FastSearchInit", script, false);
        }

    }
}
