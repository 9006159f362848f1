/*
 * A SharePoint user control that lets a user move the visible fields of a list between a source
 * box and a selected box in the browser, keeping the chosen field IDs in a hidden field. The host
 * sets List and SelectedFields. OnPreRender then splits the list's non-hidden fields into selected
 * and unselected groups by matching GUID strings against the stored selection, and registers a
 * script that fills both select elements and wires the add and remove buttons. On postback, the
 * SelectedFields getter reads the comma-joined IDs from the hidden field rather than from memory.
 * Because of this, the setter must run before prerender for a preselection to appear.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader.ControlTemplates
{
    public class FieldsPicker : UserControl
    {
        /// <summary>
        /// Each prefix is joined with this control's ClientID to form the ids of the two select
        /// boxes and two buttons that the script looks up, so the markup has to render elements
        /// with exactly those ids.
        /// </summary>
        private const string _sourceFildPrefix = "vfd_source";
        private const string _selectedFildPrefix = "vfd_selected";
        private const string _addBtnPrefix = "vfd_add";
        private const string _removeBtnPrefix = "vfd_remove";
        /// <summary>
        /// Holds the selection passed to the setter; OnPreRender uses it only to sort fields, and
        /// the getter never reads it.
        /// </summary>
        private List<String> _selectedFields = new List<string>();
        private SPList _list;

        /// <summary>
        /// Holds field GUIDs joined by commas, written both by the setter and by the client
        /// script's saveSelected.
        /// </summary>
        protected HiddenField vfd_hfFields;

        /// <summary>
        /// The list whose fields are offered; while it is null OnPreRender emits no script at all.
        /// </summary>
        internal SPList List
        {
            get { return _list; }
            set { _list = value; }
        }

        internal List<string> SelectedFields
        {
            // Splits the hidden value on commas and drops empty pieces, so "a,,b" yields ["a","b"]
            // and an empty value yields an empty list.
            get
            {
                List<string> retval = new List<string>();
                if (!string.IsNullOrEmpty(this.vfd_hfFields.Value))
                {
                    string[] fields = this.vfd_hfFields.Value.Split(',');
                    foreach (string @field in fields)
                    {
                        if (!string.IsNullOrEmpty(@field))
                        {
                            retval.Add(@field);
                        }
                    }
                }

                return retval;
            }
            set
            {
                // A null value is not a List<string>, so assigning null leaves both the stored
                // selection and the hidden field unchanged.
                if (value is List<string>)
                {
                    this._selectedFields = value;
                    // Joining ["a","b"] writes "a,b", the same format the getter splits.
                    this.vfd_hfFields.Value = String.Join(",", this._selectedFields);
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (this._list != null)
            {
                SPFieldCollection fields = this._list.Fields;
                var sourceFields = new List<ListItem>();
                var selectedFields = new List<ListItem>();
                foreach (SPField field in fields)
                {
                    // Hidden fields are never offered in either box.
                    if (field.Hidden)
                        continue;

                    // Contains compares strings exactly, so stored IDs only match when they use
                    // the same lowercase, hyphenated form that Guid.ToString() produces.
                    if (this._selectedFields.Contains(field.Id.ToString()))
                    {
                        selectedFields.Add(new ListItem(field.Title, field.Id.ToString()));
                        continue;
                    }

                    sourceFields.Add(new ListItem(field.Title, field.Id.ToString()));
                }

                string script = this.ConstructJavaScriptFunction(sourceFields, selectedFields);
                ClientScriptManager cs = this.Page.ClientScript;
                // The key is this control's ClientID, so several pickers on one page each register
                // their own script, and a repeated prerender of the same control adds nothing.
                if (!cs.IsClientScriptBlockRegistered(this.Page.GetType(), this.ClientID))
                {
                    cs.RegisterClientScriptBlock(this.Page.GetType(), this.ClientID, script, true);
                }
            }
        }

        /// <summary>
        /// Builds a self-invoking JavaScript function whose pub object keeps references to the two
        /// select boxes and the two buttons. It moves one option per click between the boxes, keeps
        /// the button enabled states consistent with what is left, and mirrors the selected box
        /// into the hidden field after every move.
        /// </summary>
        private string ConstructJavaScriptFunction(List<ListItem> sourceItems, List<ListItem> selectedItems)
        {
            StringBuilder tempscript = new StringBuilder();
            // Double braces are String.Format escapes and come out as single braces in the script.
            tempscript.Append(String.Format("var VFDFS_{0} = (function () {{", this.ClientID));
            tempscript.Append("var pub = {};");
            tempscript.Append("pub.source =null;");
            tempscript.Append("pub.selected = null;");
            tempscript.Append("pub.addBtn = null;");
            tempscript.Append("pub.removeBtn = null;");
            // Moves the highlighted source option into the selected box. Remove is then always
            // enabled, and add is disabled once the source box is empty.
            tempscript.Append("pub.addClick = function () {");
            tempscript.Append("var element = pub.removeElementFromSelect(pub.source);");
            tempscript.Append("if (element !== null) {");
            tempscript.Append("pub.addElementToSelect(pub.selected,element);");            
            tempscript.Append("}");
            tempscript.Append("pub.removeBtn.disabled = false;");
            tempscript.Append("if (pub.source.options.length === 0) {");
            tempscript.Append("pub.addBtn.disabled = true;");
            tempscript.Append("}");
            tempscript.Append("pub.saveSelected();");            
            tempscript.Append("};");
            tempscript.Append("pub.removeClick = function () {");
            tempscript.Append("var element = pub.removeElementFromSelect(pub.selected);");
            tempscript.Append("if (element !== null) {");
            tempscript.Append("pub.addElementToSelect(pub.source, element);");            
            tempscript.Append("}");
            tempscript.Append("pub.addBtn.disabled = false;");
            tempscript.Append("if (pub.selected.options.length === 0) {");
            tempscript.Append("pub.removeBtn.disabled = true;");
            tempscript.Append("}");
            tempscript.Append("pub.saveSelected();");
            tempscript.Append("};");
            tempscript.Append("pub.addElementToSelect = function(select, element){");
            tempscript.Append("var option = document.createElement('option');");
            tempscript.Append("option.value = element.value;");
            tempscript.Append("option.text = element.text;");
            tempscript.Append("select.appendChild(option);");
            tempscript.Append("};");
            // Returns the text and value of the highlighted option and removes it from the box,
            // falling back to removeNode where remove does not exist. With nothing highlighted
            // (selectedIndex -1) it returns null and changes nothing.
            tempscript.Append("pub.removeElementFromSelect = function(select){");
            tempscript.Append("var retval = null;");
            tempscript.Append("if (select.selectedIndex !== -1) {");
            tempscript.Append("var optionToRemove = select.options[select.selectedIndex];");
            tempscript.Append("retval = {");
            tempscript.Append("text: optionToRemove.text,");
            tempscript.Append("value: optionToRemove.value");
            tempscript.Append("};");
            tempscript.Append("if(optionToRemove.remove) {");
            tempscript.Append("optionToRemove.remove();");
            tempscript.Append("} else {");
            tempscript.Append("optionToRemove.removeNode();");
            tempscript.Append("}");
            tempscript.Append("}");
            tempscript.Append("return retval;");
            tempscript.Append("};");
            tempscript.Append("pub.saveSelected = function () {");
            // Collects every option in the selected box, not just the highlighted one; join() with
            // no argument uses commas, which matches the server-side split.
            tempscript.Append("var values = [], l = pub.selected.options.length;");
            tempscript.Append("for (var i = 0; i < l; i++) {");
            tempscript.Append("values.push(pub.selected.options[i].value);");
            tempscript.Append("}");
            tempscript.Append(string.Format("document.getElementById('{0}').value = values.join();", this.vfd_hfFields.ClientID));
            tempscript.Append("};");
            // Waits for DOMContentLoaded so the elements exist before getElementById runs.
            tempscript.Append("document.addEventListener('DOMContentLoaded', function () {");
            tempscript.Append(String.Format("pub.source = document.getElementById('{0}');", _sourceFildPrefix + this.ClientID));
            tempscript.Append(String.Format("pub.selected = document.getElementById('{0}');", _selectedFildPrefix + this.ClientID));
            tempscript.Append(String.Format("pub.removeBtn = document.getElementById('{0}');", _removeBtnPrefix + this.ClientID));
            tempscript.Append(String.Format("pub.addBtn = document.getElementById('{0}');", _addBtnPrefix + this.ClientID));
            // bool.ToString gives "True" or "False", which ToLower turns into a JavaScript
            // literal; with zero source items this emits "pub.addBtn.disabled = true;".
            tempscript.Append(String.Format("pub.addBtn.disabled = {0};", (sourceItems.Count == 0).ToString().ToLower()));
            foreach (ListItem source in sourceItems)
            {
                // Values and titles are encoded so that a field title containing a quote cannot
                // end the single-quoted literal early.
                tempscript.Append(String.Format("pub.addElementToSelect(pub.source, {{ value: '{0}', text: '{1}' }});", HttpUtility.JavaScriptStringEncode(source.Value), HttpUtility.JavaScriptStringEncode(source.Text)));
            }
            tempscript.Append(String.Format("pub.removeBtn.disabled = {0};", (selectedItems.Count == 0).ToString().ToLower()));
            foreach (ListItem selected in selectedItems)
            {
                tempscript.Append(String.Format("pub.addElementToSelect(pub.selected, {{ value: '{0}', text: '{1}' }});", HttpUtility.JavaScriptStringEncode(selected.Value), HttpUtility.JavaScriptStringEncode(selected.Text)));
            }
            // Click handlers are attached only after both boxes are filled.
            tempscript.Append("pub.addBtn.addEventListener('click', pub.addClick);");
            tempscript.Append("pub.removeBtn.addEventListener('click', pub.removeClick);");
            tempscript.Append("});");
            tempscript.Append("}());");

            return tempscript.ToString();
        }

    }
}
