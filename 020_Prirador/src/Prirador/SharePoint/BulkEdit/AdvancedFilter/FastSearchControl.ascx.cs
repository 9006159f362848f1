using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.BulkEdit.AdvancedFilter
{
    /// <summary>
    /// The fast search view: 027's FileDeleter FastSearchControl, taken in under the names BulkEditUI calls.
    /// The script (FastSearchScript.js) asks the FastSearchService page and puts the ticked UniqueIds in the hidden field.
    /// </summary>
    public class FastSearchControl : UserControl
    {
        protected HiddenField hfSelectedItems;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ScriptManager.RegisterClientScriptBlock(this, GetType(), "hiddenFieldClientId", string.Format("<script type=\"text/javascript\">var priradorHiddenFieldId = \"{0}\"; </script>", hfSelectedItems.ClientID), false);
            AppScripts.AddScript(this, AppScript.JQuery);
            AppScripts.AddScript(this, AppScript.FastSearch);
        }

        /// <summary>The client call that copies the ticked search results into the hidden field before the post.</summary>
        internal string GetDownloadScript()
        {
            return "DownloadFileFastSearch();";
        }

        internal List<Guid> GetSelectedItemIds()
        {
            var selectedItemIds = new List<Guid>();
            if (string.IsNullOrEmpty(hfSelectedItems.Value))
                return selectedItemIds;
            foreach (var value in hfSelectedItems.Value.Split(','))
            {
                Guid id;
                if (Guid.TryParse(value, out id))
                    selectedItemIds.Add(id);
            }
            return selectedItemIds;
        }

        /// <summary>Registers InitCallToFastSearchService, which the script calls to query the service for this list.</summary>
        internal void RegisterFastSearchInit(string siteUrl, Guid listId)
        {
            using (SPSite site = new SPSite(siteUrl))
            using (SPWeb web = site.OpenWeb())
                siteUrl = web.Url;
            ScriptManager.RegisterClientScriptBlock(this, GetType(), "InitCallToFastSearchService",
                string.Format("<script type = \"text/javascript\">function InitCallToFastSearchService(){{GetJsonFromFastSearchService(\"{0}\", \"{1}\");}}</script>", siteUrl, listId), false);
        }
    }
}
