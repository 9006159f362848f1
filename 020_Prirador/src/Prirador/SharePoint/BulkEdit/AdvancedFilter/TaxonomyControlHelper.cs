using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.BulkEdit.AdvancedFilter
{
    /// <summary>
    /// The taxonomy filter: 027's FileDeleter TaxonomyControlHelper, taken in under the names BulkEdit calls.
    /// </summary>
    internal static class TaxonomyControlHelper
    {
        internal static void AddTaxonomyControl(Page page, Panel panel, string url, Guid id, bool scriptsRegistered)
        {
            var taxonomyControl = (TaxonomyControl)page.LoadControl("~/_controltemplates/15/Prirador.SharePoint.BulkEdit/TaxonomyControl.ascx");
            taxonomyControl.ID = "taxonomyControl";
            taxonomyControl.ScriptsRegistered = scriptsRegistered;
            panel.Controls.AddAt(0, taxonomyControl);
            taxonomyControl.Initialize(url, id);
        }

        /// <summary>The items tagged with the chosen terms; null when the filter was not added.</summary>
        internal static List<SPListItem> GetTaxonomyMatches(Panel panel)
        {
            var control = panel.FindControl("taxonomyControl") as TaxonomyControl;
            return control == null ? null : control.QueryTaggedItems();
        }

        /// <summary>True when the farm has one of the SharePoint Server products (they bring the term store).</summary>
        internal static bool IsProductInstalled()
        {
            Guid[] productIds =
            {
                new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"), new Guid("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"),
                new Guid("BC7BAF08-4D97-462C-8411-341052402E71"), new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"),
                new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"), new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"),
                new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"), new Guid("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC")
            };
            return SPFarm.Local.Products.Any(guid => productIds.Contains(guid));
        }

        /// <summary>
        /// The script that sets up a tagging control again after a partial postback (027's TaxonomyControl.GetTaggingItem):
        /// child 1 of the control is its editor, child 0 its hidden value.
        /// </summary>
        internal static string GetOnLoadScript(Control control, bool scriptsRegistered)
        {
            var taxonomyControl = (TaxonomyWebTaggingControl)control;
            var result = new StringBuilder();
            result.Append("var myPrm = Sys.WebForms.PageRequestManager.getInstance();myPrm.add_endRequest(EndRequest);function EndRequest(sender, args){");
            result.Append("SP.SOD.executeFunc('sp.js', 'SP.ClientContext',initTaggingControl);");
            var labels = string.Join(";", (taxonomyControl.Text ?? string.Empty).Split(';').Select(v => v.Split('|')[0]));
            result.Append("function initTaggingControl(){");
            result.Append(string.Format("var webTaggingCtl = $get(\"{0}\");", SPEncode.ScriptEncode(control.Controls[1].ClientID)));
            result.Append("var taxCtlObj = new Microsoft.SharePoint.Taxonomy.ControlObject(webTaggingCtl);taxCtlObj.enableControl(true);");
            result.Append(string.Format("taxCtlObj.setRawText(\"{0}\");taxCtlObj.retrieveTerms();taxCtlObj.validateAll();", SPEncode.ScriptEncode(labels)));
            result.Append("var img = webTaggingCtl.children[1].children[0];");
            result.Append(string.Format("img.onclick = function () {{var hiddienField = document.getElementById(\"{0}\");taxCtlObj.setRawText(\"\");taxCtlObj.retrieveTerms();hiddienField.value = \"\";}};", SPEncode.ScriptEncode(control.Controls[0].ClientID)));
            result.Append("}myPrm.remove_endRequest(EndRequest)}");
            return result.ToString();
        }
    }

    /// <summary>
    /// A tagging picker over the list's managed metadata fields (027's FileDeleter TaxonomyControl, taken in).
    /// </summary>
    public class TaxonomyControl : UserControl
    {
        private string siteUrl;
        private Guid listId;

        internal bool ScriptsRegistered { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GetCurrentControlForPage();
        }

        internal void Initialize(string targetSite, Guid listGuid)
        {
            if (string.IsNullOrEmpty(targetSite) || listGuid.Equals(Guid.Empty))
                throw new NullReferenceException("Site Url or List Id");
            var taxonomyControl = GetCurrentControlForPage();
            siteUrl = targetSite;
            listId = listGuid;
            taxonomyControl.IsMulti = true;
            var names = new List<string>();
            using (var site = new SPSite(targetSite))
            using (var web = site.OpenWeb())
                foreach (SPField field in web.Lists[listGuid].Fields)
                {
                    var taxField = field as TaxonomyField;
                    if (taxField == null) continue;
                    names.Add(field.InternalName);
                    if (!taxonomyControl.TermSetId.Contains(taxField.TermSetId))
                    {
                        taxonomyControl.TermSetId.Add(taxField.TermSetId);
                        taxonomyControl.SspId.Add(taxField.SspId);
                    }
                }
            ViewState["fieldNames"] = string.Join(",", names);
        }

        /// <summary>The items whose taxonomy fields hold every chosen term.</summary>
        internal List<SPListItem> QueryTaggedItems()
        {
            var fieldNames = ViewState["fieldNames"] as string;
            if (string.IsNullOrEmpty(fieldNames))
                return null;
            var values = GetCurrentControlForPage().Text.Split(';');
            // site and web stay open: the returned items belong to them
            var site = new SPSite(siteUrl);
            var web = site.OpenWeb();
            return web.Lists[listId].GetItems(new SPQuery { ViewAttributes = "Scope=\"Recursive\"" }).Cast<SPListItem>()
                .Where(item => values.All(v => fieldNames.Split(',').Select(n => item[n] as TaxonomyFieldValue).Any(t => t != null && t.ToString() == v)))
                .ToList();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ScriptManager.GetCurrent(Page).LoadScriptsBeforeUI = true;
            if (!ScriptsRegistered)
            {
                ScriptManager.RegisterClientScriptInclude(this, GetType(), "SP.UI.Rte.js", "/_layouts/SP.UI.Rte.js");
                ScriptManager.RegisterClientScriptInclude(this, GetType(), "ScriptForWebTaggingUI.js", "/_layouts/15/ScriptForWebTaggingUI.js");
            }
            ScriptManager.RegisterStartupScript(this, GetType(), "TaxonomyWebTaggingAjaxIncludeOnce", TaxonomyControlHelper.GetOnLoadScript(GetCurrentControlForPage(), ScriptsRegistered), true);
        }

        private TaxonomyWebTaggingControl GetCurrentControlForPage()
        {
            var taxonomyControl = FindControl("taxonomyPicker") as TaxonomyWebTaggingControl;
            if (taxonomyControl != null)
                return taxonomyControl;
            taxonomyControl = new TaxonomyWebTaggingControl { ID = "taxonomyPicker" };
            taxonomyControl.Style.Add("margin-top", "2px");
            taxonomyControl.Style.Add("float", "left");
            Controls.Add(taxonomyControl);
            return taxonomyControl;
        }
    }
}
