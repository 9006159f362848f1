/*
 * Hosts a managed metadata tagging picker loaded with the term sets of the taxonomy fields on a
 * chosen list, and returns the list items whose taxonomy values include every term the user
 * picked. Initialize opens the list, adds each taxonomy field's term set to the picker and saves
 * the fields' internal names in view state. QueryTaggedItems later reads those names back, so
 * Initialize must have run on an earlier request or earlier in the same one. The picker child is
 * created on demand by GetCurrentControlForPage and shared by every method, and prerender
 * registers client scripts that re-initialize it after an asynchronous postback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter
{
    public class TaxonomyControl : UserControl
    {
        private string siteUrl;
        private Guid listId;
        private bool scriptsRegistered;

        /// <summary>
        /// Set by the caller before prerender. When true, RegisterScripts skips the two script
        /// includes.
        /// </summary>
        internal bool ScriptsRegistered
        {
            get
            {
                return scriptsRegistered;
            }

            set
            {
                scriptsRegistered = value;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Add control if control is not added
            GetCurrentControlForPage();
        }

        internal void ClearState()
        {
        }

        internal void Initialize(string targetSite, Guid listGuid)
        {
            // An empty URL or Guid.Empty throws before anything is stored.
            if (string.IsNullOrEmpty(targetSite) || listGuid.Equals(Guid.Empty))
            {
                throw new NullReferenceException("Site Url or List Id");
            }

            var taxonomyControl = GetCurrentControlForPage();
            // Null only when the collection holds two entries and the second is not a tagging
            // control; nothing is stored then.
            if (taxonomyControl == null)
            {
                return;
            }

            siteUrl = targetSite;
            listId = listGuid;
            // Multi-select lets several terms be picked, and QueryTaggedItems splits them on ';'.
            taxonomyControl.IsMulti = true;

            // Get list by guid
            using (var site = new SPSite(targetSite))
            {
                using (var web = site.OpenWeb())
                {
                    var list = web.Lists[listGuid];
                    CheckSelectedListForTaggingField(web, list, taxonomyControl);
                }
            }
        }

        private void CheckSelectedListForTaggingField(SPWeb web, SPList selectedList, TaxonomyWebTaggingControl taxonomyTag)
        {
            var fieldInternalNames = new StringBuilder();

            // Single and multi-value taxonomy fields are matched by type name. Their internal
            // names are joined with commas, e.g. "Region,Topics", for QueryTaggedItems to split
            // later.
            foreach (SPField field in selectedList.Fields)
            {
                if (field.TypeAsString == "TaxonomyFieldType" || field.TypeAsString == "TaxonomyFieldTypeMulti")
                {
                    AddFieldParametersToTaxonomyControl(field, taxonomyTag);
                    fieldInternalNames.Append(field.InternalName + ",");
                }
            }

            if (fieldInternalNames.Length > 0)
            {
                fieldInternalNames.Remove(fieldInternalNames.Length - 1, 1);
            }

            // An empty string is stored when the list has no taxonomy fields, which makes
            // QueryTaggedItems return null.
            ViewState["fieldNames"] = fieldInternalNames.ToString();
        }

        private void AddFieldParametersToTaxonomyControl(SPField field, TaxonomyWebTaggingControl taxonomyControl)
        {
            var taxField = field as TaxonomyField;
            if (taxField == null)
            {
                return;
            }

            // Term set and store ids are added together, and only for a term set not yet present,
            // so the two lists stay aligned by index even when several fields share one term set.
            if (!taxonomyControl.TermSetId.Contains(taxField.TermSetId))
            {
                taxonomyControl.TermSetId.Add(taxField.TermSetId);
                taxonomyControl.SspId.Add(taxField.SspId);
            }
        }

        /// <summary>
        /// Get list items by filter
        /// </summary>
        /// <returns>Return null if control reference is null</returns>
        internal List<SPListItem> QueryTaggedItems()
        {
            // site and web stay open: the returned items belong to them
            var site = new SPSite(siteUrl);
            {
                var web = site.OpenWeb();
                {
                    var taxonomyControl = GetCurrentControlForPage();
                    if (taxonomyControl == null)
                    {
                        return null;
                    }

                    var selectedList = web.Lists[listId];
                    // Null is returned when the picker is missing, when Initialize never stored
                    // field names, or when the list has no taxonomy fields. An empty list instead
                    // means no item matched.
                    if (ViewState["fieldNames"] == null)
                    {
                        return null;
                    }

                    var internalFieldName = ViewState["fieldNames"].ToString();
                    if (string.IsNullOrEmpty(internalFieldName))
                    {
                        return null;
                    }

                    var fieldInternalNames = internalFieldName.Split(',');
                    var values = taxonomyControl.Text.Split(';');

                    if (fieldInternalNames.Length == 0 || values.Length == 0)
                    {
                        return null;
                    }

                    // The recursive scope includes items inside folders. Every item is then tested
                    // in memory against the picked values.
                    var items = selectedList.GetItems(new SPQuery { ViewAttributes = "Scope=\"Recursive\"" });
                    var result = new List<SPListItem>();

                    foreach (SPListItem item in items)
                    {
                        if (NeedAddCurrentItemToList(item, values, fieldInternalNames))
                        {
                            result.Add(item);
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// True only when every selected value equals the text of a taxonomy field value on the
        /// item; values from both single and multi-value fields are collected.
        /// </summary>
        private bool NeedAddCurrentItemToList(SPListItem item, string[] values, string[] fieldNames)
        {
            var resault = true;
            var fieldTagValues = new List<string>();

            for (int fieldIndex = 0; fieldIndex < fieldNames.Length; fieldIndex++)
            {
                // A field value that is neither a single taxonomy value nor a collection of them
                // contributes nothing.
                var fieldValue = item[fieldNames[fieldIndex]];
                var currTaxValue = fieldValue as TaxonomyFieldValue;
                if (currTaxValue != null)
                {
                    fieldTagValues.Add(currTaxValue.ToString());
                }

                var currTaxValues = fieldValue as TaxonomyFieldValueCollection;
                if (currTaxValues != null)
                {
                    foreach (var taxValue in currTaxValues)
                    {
                        fieldTagValues.Add(taxValue.ToString());
                    }
                }
            }

            // With picked values "Red" and "Blue" and item tags "Red" and "Green", "Blue" is
            // missing, so the item is rejected. An item with no taxonomy values fails whenever any
            // value is picked.
            for (int valueIndex = 0; valueIndex < values.Length; valueIndex++)
            {
                if (!fieldTagValues.Contains(values[valueIndex]))
                {
                    resault = false;
                }
            }

            return resault;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            RegisterScripts();
        }

        internal void RegisterScripts()
        {
            var mgr = ScriptManager.GetCurrent(Page);
            // Script references are rendered ahead of the page markup.
            mgr.LoadScriptsBeforeUI = true;

            if (!ScriptsRegistered)
            {
                ScriptManager.RegisterClientScriptInclude(this, GetType(), "SP.UI.Rte.js", "/_layouts/SP.UI.Rte.js");
                ScriptManager.RegisterClientScriptInclude(this, GetType(), "ScriptForWebTaggingUI.js", "/_layouts/15/ScriptForWebTaggingUI.js");
            }

            var control = GetCurrentControlForPage();
            if (control == null)
            {
                return;
            }

            // The fixed key keeps a single copy of this startup script per request, even if
            // registration runs more than once.
            ScriptManager.RegisterStartupScript(this, GetType(), "TaxonomyWebTaggingAjaxIncludeOnce", GetTaggingItem(control), true);
        }

        /// <summary>
        /// This script is needed because on asynchronous partial postback of the page,
        /// some taxobomy functions need to be re-initialized
        /// </summary>
        private string GetTaggingItem(TaxonomyWebTaggingControl control)
        {
            var script = string.Empty;

            // The script treats the element of Controls[1] as the tagging element and that of
            // Controls[0] as a field whose value it clears. Both client ids are script-encoded
            // because they are embedded in string literals.
            var taxCtlClientId = SPEncode.ScriptEncode(control.Controls[1].ClientID);
            var result = new StringBuilder();

            // Create client script string to run on page initialize
            result.Append("var myPrm = Sys.WebForms.PageRequestManager.getInstance();");
            // The handler runs after the next asynchronous postback completes and unhooks itself
            // at its end, so it fires once per registration.
            result.Append("myPrm.add_endRequest(EndRequest);");
            result.Append("function EndRequest(sender, args)");
            result.Append("{");

            // When sp.js is loaded, call initTaggingControl function
            result.Append("SP.SOD.executeFunc('sp.js', 'SP.ClientContext',initTaggingControl);");

            // Keep only the term labels from the control value
            var taxFieldValue = control.Text;
            // Keeps only the part before '|' of each ';'-separated entry: "Red|id1;Blue|id2"
            // becomes "Red;Blue", which is then set as the picker's raw text.
            if (!string.IsNullOrEmpty(taxFieldValue))
            {
                var arr = taxFieldValue.Split(';');

                if (arr.Length > 0)
                {
                    var result2 = new StringBuilder();
                    for (int i = 0; i < arr.Length; i++)
                    {
                        result2.Append(arr[i].Split('|')[0] + ";");
                    }

                    result2.Remove(result2.Length - 1, 1);
                    taxFieldValue = result2.ToString();
                }
            }

            var hiddenFieldCaise = SPEncode.ScriptEncode(control.Controls[0].ClientID);

            // Write function initTaggingControl to settup control values
            result.Append("function initTaggingControl()");
            result.Append("{");
            result.Append(string.Format("var webTaggingCtl = $get(\"{0}\");", taxCtlClientId));

            result.Append("var taxCtlObj = new Microsoft.SharePoint.Taxonomy.ControlObject(webTaggingCtl);");
            result.Append("taxCtlObj.enableControl(true);");
            result.Append(string.Format("taxCtlObj.setRawText(\"{0}\");", SPEncode.ScriptEncode(taxFieldValue)));
            result.Append("taxCtlObj.retrieveTerms();");
            result.Append("taxCtlObj.validateAll();");

            // Create action click on cross picker control
            result.Append("var img = webTaggingCtl.children[1].children[0];");
            result.Append(string.Format("img.onclick = function () {{var hiddienField = document.getElementById(\"{0}\");taxCtlObj.setRawText(\"\");taxCtlObj.retrieveTerms();hiddienField.value = \"\";}};", hiddenFieldCaise));

            // Close function
            result.Append("}");

            result.Append("myPrm.remove_endRequest(EndRequest)");
            result.Append("}");

            script = result.ToString();
            return script;
        }

        private TaxonomyWebTaggingControl GetCurrentControlForPage()
        {
            // The picker is taken from index 1 when the collection holds two entries. Otherwise a
            // new one is created and appended, so if the collection held one entry before, later
            // calls find it at index 1.
            if (Controls.Count == 2)
            {
                return Controls[1] as TaxonomyWebTaggingControl;
            }

            // Create control for current collection
            var taxonomyControl = new TaxonomyWebTaggingControl();
            // A fixed ID keeps the picker's client id, and so its posted value, the same across
            // postbacks.
            taxonomyControl.ID = "taxonomyPicker";
            taxonomyControl.Style.Add("margin-top", "2px");
            taxonomyControl.Style.Add("float", "left");

            Controls.Add(taxonomyControl);
            return taxonomyControl;
        }
    }
}
