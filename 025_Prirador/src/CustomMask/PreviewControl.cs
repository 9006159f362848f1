/*
 * A web control that previews a mask. It shows one editor per MaskDescriptor, with the Separator
 * text between editors, and turns what was entered back into an HTML string. Initialize rebuilds
 * all child controls from PreviewList, Separator, Case, Scope and Field, so set those properties
 * before calling it. GetValue then walks the editors to validate, apply case and wrap each value
 * in a coloured span. SetValuesFromHtml does the reverse, handing each span's text to the editor
 * at the same position. A Separator of "[Not use]" means no separator at all.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.CustomMask.MaskEditors;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Web;

namespace Prirador.CustomMask
{
    public class PreviewControl : WebControl
    {
        private List<MaskDescriptor> _previewList;
        private string _separator;
        private string _case;
        private string _scope;
        public List<MaskDescriptor> PreviewList { get { return _previewList; } set { _previewList = value; } }
        public string Separator { get { return _separator; } set { _separator = value; } }
        public string Case { get { return _case; } set { _case = value; } }
        public string Scope { get { return _scope; } set { _scope = value; } }

        private CustomMaskField _field;
        public CustomMaskField Field { get { return _field; } set { _field = value; } }
        private SPControlMode _controlMode;
        public SPControlMode ControlMode { get { return _controlMode; } set { _controlMode = value; } }

        public void Initialize()
        {
            // Child controls are cleared on every call, so any values entered are rebuilt from
            // scratch.
            EnsureChildControls();
            this.Controls.Clear();
            // With no descriptors the control shows only a "No items" text.
            if (PreviewList.Count == 0)
            {
                this.Controls.Add(new LiteralControl("No items"));
                return;
            }
            foreach (MaskDescriptor maskDesc in PreviewList)
            {
                // A plain EditorBase is kept for any editor kind the switch does not handle.
                EditorBase editor = new EditorBase();
                switch (maskDesc.EditorType)
                {
                    case FieldEditorTypeEnum.Text:
                        editor = new TextEditor(maskDesc);
                        break;
                    case FieldEditorTypeEnum.DateTime:
                        editor = new DateTimeEditor(maskDesc);
                        break;
                    case FieldEditorTypeEnum.ExistingColumnValue:
                        editor = new LabelEditor(maskDesc);
                        break;
                    case FieldEditorTypeEnum.SiteName:
                        editor = new SiteNameEditor(maskDesc);
                        break;
                    case FieldEditorTypeEnum.ListName:
                        editor = new ListNameEditor(maskDesc);
                        break;
                    case FieldEditorTypeEnum.Number:
                        // The number editor also gets the Scope value and, when a field is set,
                        // the field's internal name.
                        var ed = new NumberEditor(maskDesc);
                        ed.ExistingColumnValue = Scope;
                        if (Field != null)
                        {
                            ed.ExistingColumnInternalName = Field.InternalName;
                        }
                        editor = ed;
                        break;
                }
                // Each editor ID is this control's ID plus the descriptor's position: for "prev"
                // and the third descriptor the ID is "prev2".
                editor.ID = this.ID + PreviewList.IndexOf(maskDesc);
                editor.SetValues(null, Case);
                this.Controls.Add(editor);
                // A separator literal follows every editor, and the one after the last editor is
                // removed below. Three editors with "-" give E0 - E1 - E2.
                if (Separator != "[Not use]")
                {
                    this.Controls.Add(new LiteralControl(Separator));
                }
            }
            if (Separator != "[Not use]")
            {
                this.Controls.RemoveAt(this.Controls.Count - 1);
            }
        }

        public string GetValue()
        {
            string tempValue = string.Empty;
            string val = string.Empty;
            string errorPool = string.Empty;
            // "[Not use]" is turned into an empty separator for the output string.
            string sep = (Separator != "[Not use]") ? Separator : "";
            for (int i = 0; i < this.Controls.Count; i++)
            {
                // The separator literals fail this cast and are skipped, so the output separator
                // comes only from sep.
                var editor = this.Controls[i] as EditorBase;
                if (editor != null)
                {
                    tempValue = editor.GetValue();
                    // A value that fails validation is still written out; only its error message
                    // is collected.
                    editor.Validate(tempValue);
                    if (!editor.IsValid)
                    {
                        errorPool += editor.ErrorMessage + " ";
                    }
                    // Case is applied after validation, so the editor validates the text as it was
                    // entered.
                    tempValue = Extensions.SetFieldCase(tempValue, Case);
                    string tagStart = string.Empty;
                    string tagEnd = string.Empty;
                    // Label editors wrap their text in a vecn tag that records the column name and
                    // case inside the span.
                    if (editor is LabelEditor)
                    {
                        tagStart = "<vecn column=" + editor.Mask.ExistingColumnName + " case=" + Case + ">";
                        tagEnd = "</vecn>";
                    }
                    // If the mask's colour text makes FromHtml throw, black is kept.
                    var tempColor = Color.Black;
                    try
                    {
                        tempColor = ColorTranslator.FromHtml(editor.Mask.TextColor);
                    }
                    catch { }
                    // The test counts literal controls too. With E0, literal, E1 the count is 3,
                    // so E1 at index 2 gets no trailing separator.
                    if (i == this.Controls.Count - 1)
                    {
                        sep = "";
                    }
                    // Each editor yields a span whose style holds the colour, with the
                    // HTML-encoded value inside any vecn tag, followed by the separator.
                    val += "<span style=\"color:" + ColorTranslator.ToHtml(tempColor) + "\">" + tagStart + HttpUtility.HtmlEncode(tempValue) + tagEnd + "</span>" + sep;
                }
            }
            if (!string.IsNullOrEmpty(errorPool))
            {
                // Errors follow a "#errors:" marker, each message followed by a space. They are
                // not inside a span, so SetValuesFromHtml ignores them.
                val += "#errors:" + errorPool;
            }
            return val;
        }

        /// <summary>
        /// Reverses GetValue. Spans are matched by position, so the k-th span goes to the k-th
        /// editor, and the string must come from GetValue for the same editor layout.
        /// </summary>
        internal void SetValuesFromHtml(string value)
        {
            var curValue = value;
            // Non-greedy and Singleline, so each match stops at the first closing span and may
            // cross line breaks. A label's vecn tag stays part of the captured text.
            var m = Regex.Match(curValue, @"<span\b[^>]*>(.*?)</span>", RegexOptions.Singleline);
            var ctrls = new List<string>();
            while (m.Success)
            {
                ctrls.Add(HttpUtility.HtmlDecode(m.Groups[1].Value));
                m = m.NextMatch();
            }
            // An empty value leaves every editor as it was.
            if (value.Length > 0)
            {
                int k = 0;
                for (int j = 0; j < this.Controls.Count; j++)
                {
                    var editor = this.Controls[j] as EditorBase;
                    if (editor != null)
                    {
                        editor.SetValues(ctrls[k++], Case);
                    }
                }
            }
        }
    }
}
