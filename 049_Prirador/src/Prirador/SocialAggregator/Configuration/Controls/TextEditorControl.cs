/*
 * Toolpart control that stores text in a hidden field and offers a button that opens the zoom
 * builder page in a modal dialog. The client function, registered once per page on load, passes
 * the hidden field to the dialog and copies back any returned value. The edited text therefore
 * posts back with the form and is read through Text.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Prirador.SocialAggregator.Configuration.Controls
{
    public class TextEditorControl : CompositeControl
    {
        /// <summary>
        /// Holds the edited text; its value posts back with the form.
        /// </summary>
        private HtmlInputHidden m_EditorField;
        private HtmlButton m_EditorLink;

        public TextEditorControl()
        {
            m_EditorField = new HtmlInputHidden();
            m_EditorLink = new HtmlButton();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The dialog receives the hidden field as its argument; if it closes without a return
            // value, the field keeps its old content.
            string script = "function PriradorAggrToolpartSourceEdit(url,varTargetHiddenField,dir)\r\n        {\t\t\r\n\tvarTargetHiddenField.dir='ltr';\t\r\n\tvar retVal=window.showModalDialog(url, varTargetHiddenField, 'dialogHeight:500px;dialogWidth:620px;resizable:yes;status:no;help:no;');\r\n\tif (typeof(retVal)!='undefined') {\r\n\t\tvarTargetHiddenField.value=retVal;\r\n\t}\r\n}";

            // The type and key make several controls on one page register the function only once.
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "PriradorAggrToolpartSourceEdit", script, true);

        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }


        protected override void CreateChildControls()
        {
            m_EditorField.ID = "_EDITOR";
            m_EditorLink.ID = "_BUILDER";
            m_EditorLink.Attributes.Add("class", "UserButton");

            // The builder page path and culture are fixed, not taken from the current site or
            // language.
            string clickUrl = "/_layouts/15/zoombldr.aspx?culture=en-US";
            // The client ID is inserted unquoted, so the script receives the page element that the
            // browser exposes under that name.
            m_EditorLink.Attributes.Add("onclick", string.Format("javascript:PriradorAggrToolpartSourceEdit('{0}', {1});", clickUrl, GetClientId(m_EditorField)));

            this.Controls.Add(m_EditorField);
            this.Controls.Add(m_EditorLink);
        }

        private string GetClientId(Control c)
        {
            // Joins this control's ClientID and the child's ClientID with an underscore.
            return string.Format("{0}_{1}", this.ClientID, c.ClientID);
        }

        /// <summary>
        /// The child fields are created in the constructor, so Text and ButtonText work before
        /// CreateChildControls runs.
        /// </summary>
        public string Text
        {
            get
            {
                return m_EditorField.Value;
            }
            set
            {
                m_EditorField.Value = value;
            }
        }

        /// <summary>
        /// Sets the button's inner HTML, so markup in the value is rendered, not escaped.
        /// </summary>
        public string ButtonText
        {
            get
            {
                return m_EditorLink.InnerHtml;
            }
            set
            {
                m_EditorLink.InnerHtml = value;
            }
        }
    }
}
