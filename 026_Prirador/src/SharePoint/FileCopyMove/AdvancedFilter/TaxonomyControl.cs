/*
 * Wraps a SharePoint managed-metadata tagging picker and uses the terms picked in it to filter the
 * items of one list. OnLoad creates the picker as a child control. Bind, which must run after
 * that, points the picker at every term set used by the list's taxonomy fields and stores those
 * fields' internal names in ViewState. QueryItemsByTerms later splits the picker text and returns
 * the items whose taxonomy values contain every picked entry. OnPreRender registers the client
 * scripts and a startup script that re-initialises the picker after asynchronous postbacks.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FileCopyMove.AdvancedFilter
{
    public class TaxonomyControl : UserControl
    {
        private string _webUrl;
        private Guid _listId;
        private TaxonomyWebTaggingControl _taxonomyWebTaggingControl;

        /// <summary>
        /// Lets the host mark the SharePoint scripts as already included so RegisterScripts does
        /// not add them a second time.
        /// </summary>
        private bool _taxonomyScriptsRegistered = false;

        internal bool ScriptsRegistered
        {
            get { return _taxonomyScriptsRegistered; }
            set { _taxonomyScriptsRegistered = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The fixed ID lets the posted picker text be restored into the picker on postback.
            if (_taxonomyWebTaggingControl == null)
            {
                _taxonomyWebTaggingControl = new TaxonomyWebTaggingControl();

                _taxonomyWebTaggingControl.ID = "taxonomyPicker";
                _taxonomyWebTaggingControl.CssClass = "vsTaxonomyPicker";
                
                this.Controls.Add(_taxonomyWebTaggingControl);
            }
        }



        internal void Bind(string weburl, Guid listid)
        {
            // An empty URL or Guid.Empty is rejected with an exception. A call made before OnLoad
            // has created the picker returns without binding anything.
            if (string.IsNullOrEmpty(weburl) || listid.Equals(Guid.Empty))
            {
                throw new NullReferenceException("Site Url or List Id");
            }

            if (_taxonomyWebTaggingControl == null)
            {
                return;
            }

            // _webUrl and _listId are plain fields, not ViewState, so QueryItemsByTerms only works
            // in a request where Bind has already run.
            _webUrl = weburl;
            _listId = listid;
            _taxonomyWebTaggingControl.IsMulti = true;

            using (SPSite site = new SPSite(weburl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[listid];

                    BindTemControl(web, list, _taxonomyWebTaggingControl);
                }
            }
        }

        private void BindTemControl(SPWeb web, SPList list,
            TaxonomyWebTaggingControl taxonomyControl)
        {
            // Example: a list with taxonomy fields whose internal names are Region and Topic
            // stores "Region,Topic" in ViewState. With no such field an empty string is stored,
            // which QueryItemsByTerms treats as nothing to search.
            StringBuilder fieldNames = new StringBuilder();
            foreach (SPField field in list.Fields)
            {
                if (field.IsTaxonomy())
                {
                    BindTermControl(field, taxonomyControl);
                    fieldNames.Append(field.InternalName + ",");
                }
            }

            if (fieldNames.Length > 0)
            {
                fieldNames.Remove(fieldNames.Length - 1, 1);
            }

            ViewState["fieldNames"] = fieldNames.ToString();
        }

        private void BindTermControl(SPField field, TaxonomyWebTaggingControl taxonomyControl)
        {
            TaxonomyField taxonomyField = field as TaxonomyField;

            if (taxonomyField == null)
            {
                return;
            }

            // TermSetId and SspId are appended together so their positions stay paired; a term set
            // shared by two fields is added only once.
            if (!taxonomyControl.TermSetId.Contains(taxonomyField.TermSetId))
            {
                taxonomyControl.TermSetId.Add(taxonomyField.TermSetId);
                taxonomyControl.SspId.Add(taxonomyField.SspId);
            }
        }

        internal List<SPListItem> QueryItemsByTerms()
        {
            if (string.IsNullOrEmpty(_webUrl))
            {
                return null;
            }

            // site and web stay open: the returned items belong to them
            SPSite site = new SPSite(_webUrl);
            {
                SPWeb web = site.OpenWeb();
                {
                    if (_taxonomyWebTaggingControl == null)
                    {
                        return null;
                    }

                    SPList list = web.Lists[_listId];

                    // The field names come from ViewState, so they survive from the request in
                    // which Bind stored them into later postbacks.
                    if (ViewState["fieldNames"] == null)
                    {
                        return null;
                    }

                    string fieldNamesStr = ViewState["fieldNames"].ToString();
                    if (string.IsNullOrEmpty(fieldNamesStr))
                    {
                        return null;
                    }

                    string[] fieldNames = fieldNamesStr.Split(',');

                    string[] values = _taxonomyWebTaggingControl.Text.Split(';');

                    if (fieldNames.Length == 0 || values.Length == 0)
                    {
                        return null;
                    }

                    // No CAML filter is applied: every item in the list and its subfolders is
                    // loaded and tested in memory by Filter.
                    SPQuery spq = new SPQuery();
                    spq.ViewAttributes = "Scope=\"Recursive\"";
                    SPListItemCollection items = list.GetItems(spq);
                    List<SPListItem> results = new List<SPListItem>();

                    foreach (SPListItem item in items)
                    {
                        if (Filter(item, values, fieldNames))
                        {
                            results.Add(item);
                        }
                    }

                    return results;
                }
            }
        }

        // Tests the item for taxonomy values that match the search(those that are in the values array).
        private bool Filter(SPListItem item, string[] values, string[] fieldNames)
        {
            // An item passes only when every picked value equals the ToString text of one of its
            // taxonomy field values, so picking more terms narrows the result. Example: values "A"
            // and "B" against fields holding "A" and "C" fail because "B" is absent. A multi-value
            // field's value is not a TaxonomyFieldValue, so its cast yields null and it takes no
            // part.
            bool result = true;

            List<string> cols = new List<string>();
            for (int j = 0; j < fieldNames.Length; j++)
            {
                TaxonomyFieldValue value = item[fieldNames[j]] as TaxonomyFieldValue;

                if (value != null)
                {
                    cols.Add(value.ToString());
                }
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!cols.Contains(values[i]))
                {
                    result = false;
                }
            }

            return result;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            RegisterScripts();
        }

        internal void RegisterScripts()
        {
            // GetCurrent returns null when the page has no ScriptManager, so this control needs
            // one on the page.
            ScriptManager.GetCurrent(this.Page).LoadScriptsBeforeUI = true;

            if (!ScriptsRegistered)
            {
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(),
                    "SP.UI.Rte.js", "/_layouts/SP.UI.Rte.js");

                ScriptManager.RegisterClientScriptInclude(this, this.GetType(),
                    "ScriptForWebTaggingUI.js", "/_layouts/15/ScriptForWebTaggingUI.js");
            }

            if (_taxonomyWebTaggingControl == null)
            {
                return;
            }

            // With a fixed type and key, the startup script is emitted at most once per page even
            // if RegisterScripts is called more than once.
            ScriptManager.RegisterStartupScript(this,
                this.GetType(), 
                "TaxonomyWebTaggingAjaxIncludeOnce", InitTagging(_taxonomyWebTaggingControl), true);

        }

        private string InitTagging(TaxonomyWebTaggingControl WebTaggingCtl)
        {
            // The picker's second child control is the element that gets initialised and its first
            // child is the hidden field. Both client IDs are script-encoded before going into
            // string literals.
            string ClientId = SPEncode.ScriptEncode(WebTaggingCtl.Controls[1].ClientID);

            // If this is an AJAX request, we need to make sure that we wire this up again.              
            StringBuilder script = new StringBuilder();
            // The emitted script does nothing on page load: it only attaches an endRequest
            // handler. After the next asynchronous postback that handler loads sp.js, runs
            // initTaggingControl and then detaches itself.
            script.Append("var myPrm = Sys.WebForms.PageRequestManager.getInstance();");
            script.Append("myPrm.add_endRequest(EndRequest);");
            script.Append("function EndRequest(sender, args)");
            script.Append("{");
            script.Append("SP.SOD.executeFunc('sp.js', 'SP.ClientContext',initTaggingControl);");

            string NewText = WebTaggingCtl.Text;
            if (!string.IsNullOrEmpty(NewText))
            {
                // Each entry is cut to the part before '|', so "North|<id>;South|<id>" becomes
                // "North;South". This is then set as raw text and resolved again by retrieveTerms
                // and validateAll.
                string[] TaxValues = NewText.Split(';');
                if (TaxValues.Length != 0)
                {
                    StringBuilder vals = new StringBuilder();
                    for (int iCount = 0; iCount < TaxValues.Length; iCount++)
                    {
                        vals.Append(TaxValues[iCount].Split('|')[0] + ";");
                    }

                    vals.Remove(vals.Length - 1, 1);
                    NewText = vals.ToString();
                }
            }

            string hiddenFieldId = SPEncode.ScriptEncode(WebTaggingCtl.Controls[0].ClientID);
            script.Append("function initTaggingControl()");
            script.Append("{");
            script.Append(string.Format("var webTaggingCtl = $get(\"{0}\");", ClientId));
            script.Append("var taxCtlObj = new Microsoft.SharePoint.Taxonomy.ControlObject(webTaggingCtl);");
            script.Append("taxCtlObj.enableControl(true);");
            script.Append(string.Format("taxCtlObj.setRawText(\"{0}\");", SPEncode.ScriptEncode(NewText ?? string.Empty)));
            script.Append("taxCtlObj.retrieveTerms();");
            script.Append("taxCtlObj.validateAll();");

            // The first child of the element's second child gets a click handler that empties the
            // raw text, re-resolves the terms and clears the hidden field.
            script.Append("var img = webTaggingCtl.children[1].children[0];");
            script.Append(string.Format("img.onclick = function () {{var hiddienField = document.getElementById(\"{0}\");taxCtlObj.setRawText(\"\");taxCtlObj.retrieveTerms();hiddienField.value = \"\";}};", hiddenFieldId));

            script.Append("}");
            script.Append("myPrm.remove_endRequest(EndRequest)");
            script.Append("}");

            return script.ToString();
        }
    }
}
