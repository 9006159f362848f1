/*
 * Composite control that pairs a hidden input with a button. Clicking the button opens a modal
 * dialog on the SharePoint zoom builder page, passing the hidden field as the dialog argument. A
 * returned value is written back into the field. Text reads and writes that field, so the edited
 * value posts back with the form, and ButtonText sets the button's inner HTML.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.SocialAggregator.Configuration.Controls
{
    public class TextEditorControl : System.Web.UI.WebControls.CompositeControl
    {
    	private HtmlInputHidden hiddenField;

    	private HtmlButton builderButton;

    	public TextEditorControl()
        {
            hiddenField = new HtmlInputHidden();
            builderButton = new HtmlButton();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The script forces the field's direction to left-to-right and overwrites its value
            // only when the dialog returns something, so cancelling leaves the old text.
            const string script = "function PriradorAggrToolpartSourceEdit(url,varTargetHiddenField,dir)\r\n        {\t\t\r\n\tvarTargetHiddenField.dir='ltr';\t\r\n\tvar retVal=window.showModalDialog(url, varTargetHiddenField, 'dialogHeight:500px;dialogWidth:620px;resizable:yes;status:no;help:no;');\r\n\tif (typeof(retVal)!='undefined') {\r\n\t\tvarTargetHiddenField.value=retVal;\r\n\t}\r\n}";
            // The block is registered under this type and a fixed key, so several editors on one
            // page emit the function only once.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "PriradorAggrToolpartSourceEdit", script, true);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            hiddenField.ID = "_EDITOR";
            builderButton.ID = "_BUILDER";
            builderButton.Attributes.Add("class", "UserButton");
        	const string url = "/_layouts/zoombldr.aspx?culture=en-US";
            // The field reference goes in unquoted, as a bare script identifier built from this
            // control's ClientID, an underscore and the child's ClientID, so it resolves only if
            // the page exposes an element under exactly that name.
            builderButton.Attributes.Add("onclick", string.Format("javascript:PriradorAggrToolpartSourceEdit('{0}', {1});", url, GetChildClientId(hiddenField)));
            Controls.Add(hiddenField);
            Controls.Add(builderButton);
        }

        private string GetChildClientId(Control control)
        {
            return string.Format("{0}_{1}", ClientID, control.ClientID);
        }

        public string Text
        {
            get
            {
                return hiddenField.Value;
            }
            set
            {
                hiddenField.Value = value;
            }
        }

        public string ButtonText
        {
            get
            {
                return builderButton.InnerHtml;
            }
            set
            {
                // The value is assigned as raw markup, not encoded text.
                builderButton.InnerHtml = value;
            }
        }
    }
}
