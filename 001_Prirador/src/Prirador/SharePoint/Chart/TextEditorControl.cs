/*
 * Renders an editor for a block of script text: a hidden input holds the text, a button opens a
 * modal dialog to edit it, and two literals print a function header before it and a closing brace
 * after it. The constructor creates the children, so Text and ButtonText can be set before the
 * control tree exists. CreateChildControls sets the child IDs, wires the button's click to a
 * script function and adds the children in render order. OnLoad registers that script function for
 * the page.
 */
namespace Prirador.SharePoint.Chart
{
    using System;
    using Microsoft.SharePoint.WebControls;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
using System.Text;


    /// <summary>
    /// The text editor control.
    /// </summary>
    public class TextEditorControl : CompositeControl
    {

        #region Private fields

        /// <summary>
        /// The hidden field holding the edited text.
        /// </summary>
        private HtmlInputHidden childHidden;

        /// <summary>
        /// The button.
        /// </summary>
        private HtmlButton button;

        /// <summary>
        /// The beginning texteditor.
        /// </summary>
        private Literal beginningTexteditor;

        /// <summary>
        /// The end texteditor.
        /// </summary>
        private Literal endTexteditor;

        #endregion Private fields


        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the TextEditorControl class.
        /// </summary>
        public TextEditorControl()
        {
            // The children are created here rather than in CreateChildControls, so the property
            // accessors never find them null.
            this.childHidden = new HtmlInputHidden();
            this.button = new HtmlButton();
            this.beginningTexteditor = new Literal();
            this.endTexteditor = new Literal();
        }

        #endregion Constructors and Destructors


        #region Public Properties

        /// <summary>
        /// Gets or sets Text
        /// </summary>
        public string Text
        {
            get
            {
                // Reads the hidden input's value, so the text travels with the form on postback.
                return this.childHidden.Value;
            }

            set
            {
                this.childHidden.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets ButtonText
        /// </summary>
        public string ButtonText
        {
            get
            {
                // The caption is stored as the button's inner HTML, so markup in the value is
                // rendered rather than shown as text.
                return this.button.InnerHtml;
            }

            set
            {
                this.button.InnerHtml = value;
            }
        }

        #endregion Public Properties


        #region Public Methods

        /// <summary>
        /// The on load.
        /// </summary>
        /// <param name="e">The e.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            StringBuilder strScript = new StringBuilder();
            // The script sets the passed field's text direction to left-to-right and opens the
            // given url in a 500 by 620 pixel modal dialog with the field as its argument. It
            // copies the returned value into the field only when one is returned, so closing the
            // dialog without a value leaves the text unchanged.
            strScript.Append("function PriradorAggrToolpartSourceEdit(url,varTargetHiddenField,dir)\r\n        {\t\t\r\n\tvarTargetHiddenField.dir='ltr';\t\r\n\tvar retVal=window.showModalDialog(url, varTargetHiddenField, 'dialogHeight:500px;dialogWidth:620px;resizable:yes;status:no;help:no;');\r\n\tif (typeof(retVal)!='undefined') {\r\n\t\tvarTargetHiddenField.value=retVal;\r\n\t}\r\n}");


            // Registered by this control's type and a fixed key, so several editors on one page
            // emit the function only once.
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "PriradorChartToolpartCustomSettingsEdit", strScript.ToString(), true);

        }

        /// <summary>
        /// The on pre render.
        /// </summary>
        /// <param name="e">The e.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        /// <summary>
        /// The create child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Fixed child IDs; because a composite control is a naming container, they are
            // prefixed to stay unique on the page.
            this.childHidden.ID = "_EDITOR";

            this.button.ID = "_BUILDER";
            this.button.Attributes.Add("class", "UserButton");

            string strZoomBlrLayoutUrl = "/_layouts/zoombldr.aspx?culture=en-US";
            // The id string from GetChildIdString is inserted without quotes, so the script
            // receives it as an identifier rather than as text; the third dir argument is not
            // passed.
            this.button.Attributes.Add("onclick", string.Format("javascript:PriradorAggrToolpartSourceEdit('{0}', {1});", strZoomBlrLayoutUrl, this.GetChildIdString(this.childHidden)));

            beginningTexteditor.Text = "function ApplyAdvancedSettings(vhc_chart, vhc_colors, vhc_lang, vhc_legend, vhc_plotOptions, vhc_subtitle, vhc_title, vhc_tooltip, vhc_xAxis, vhc_yAxis, vhc_exporting){";

            // The add order sets the render order: header literal, hidden field, button, closing
            // literal.
            this.Controls.Add(this.beginningTexteditor);
            this.Controls.Add(this.childHidden);
            this.Controls.Add(this.button);

            endTexteditor.Text = "<br/>}<br/><br>";
            this.Controls.Add(this.endTexteditor);

        }

        #endregion Public Methods


        #region Methods

        /// <summary>
        /// Get ChildId
        /// </summary>
        /// <param name="c">Control
        /// </param>
        /// <returns>
        /// Control ID
        /// </returns>
        private string GetChildIdString(Control c)
        {
            // Joins this control's ClientID and the child's ClientID with an underscore; for
            // example "A" and "B" give "A_B".
            return string.Format("{0}_{1}", this.ClientID, c.ClientID);
        }

        #endregion Methods
    }
}
