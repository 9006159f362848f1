/*
 * An inline date-and-time editor for a filter condition. It shows the chosen value as a label and
 * keeps a SharePoint DateTimeControl hidden until the label is clicked. BindData loads the value
 * from a FilterExpressionNode, or today when the node has none. A date change in the picker stores
 * the new date and raises a bubble event so a parent control can react. The value is kept in
 * ViewState, so it survives postbacks, and the label text is rebuilt from it before each render.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
    internal class DateTimeField : WebControl, IConditionValue
    {
        protected HtmlGenericControl divContainer;
        protected HtmlGenericControl divTextContainer;

        protected DateTimeControl dtControl;
        protected Label lblText;

        protected override void CreateChildControls()
        {
            // The picker container starts hidden (display none), and its text sibling is shown
            // inline.
            divContainer = new HtmlGenericControl("div");
            divTextContainer = new HtmlGenericControl("div");

            dtControl = new DateTimeControl();
            lblText = new Label();

            // Child IDs are built from this control's ID, so several instances on one page get
            // distinct client IDs.
            dtControl.ID = this.ID + "_dtControl";
            dtControl.DateOnly = false;
            dtControl.AutoPostBack = false;

            divContainer.ID = this.ID + "_divContainer";
            divTextContainer.ID = this.ID + "_divTextContainer";
            lblText.ID = this.ID + "_lblText";

            divContainer.Controls.Add(dtControl);
            divTextContainer.Controls.Add(lblText);

            divContainer.Attributes.Add("class", "innerInline");
            divContainer.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            divTextContainer.Style.Add(HtmlTextWriterStyle.Display, "inline");
            divContainer.Style.Add(HtmlTextWriterStyle.Display, "none");
            lblText.CssClass = "dropLabel";
            lblText.Style.Add(HtmlTextWriterStyle.Width, "30%");

            // This onclick reaches the picker through previousSibling, so it relies on
            // divContainer being added to Controls before divTextContainer.
            divTextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            this.Controls.Add(divContainer);
            this.Controls.Add(divTextContainer);

            // The client handler receives the postback script for dtControl; the script it calls
            // is defined outside this control.
            this.Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", Page.ClientScript.GetPostBackEventReference(dtControl, string.Empty, false)));
            this.Attributes.Add("class", "dropLabel");
        }

        protected override void OnLoad(EventArgs e)
        {
            // The child controls must exist before the DateChanged handler can be attached.
            EnsureChildControls();
            dtControl.DateChanged += new EventHandler(DateTimeField_DateChanged);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Value stays null until BindData or a date change sets it, and the cast in
            // getStringFromValue() would fail on null, so the label keeps its current text until
            // then.
            if (Value != null)
            {
                lblText.Text = getStringFromValue();
            }
            base.OnPreRender(e);
        }

        /// <summary>
        /// Formats with the current culture's short date and short time patterns, separated by a
        /// space.
        /// </summary>
        private string getStringFromValue(DateTime value)
        {
            return string.Format("{0} {1}", value.ToShortDateString(), value.ToShortTimeString());
        }

        private string getStringFromValue()
        {
            return getStringFromValue((DateTime)Value);
        }

        /// <summary>
        /// Copies the picker's date into Value and then bubbles the event up to parent controls.
        /// </summary>
        private void DateTimeField_DateChanged(object sender, EventArgs e)
        {
            Value = dtControl.SelectedDate;
            RaiseBubbleEvent(this, e);
        }

        #region IConditionValue Members

        public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition)
        {
            EnsureChildControls();

            // With no stored value, the picker, label and Value all start at today's date at
            // midnight.
            if (node.Value == null)
            {
                dtControl.SelectedDate = DateTime.Today;

                lblText.Text = getStringFromValue(DateTime.Today);
                Value = DateTime.Today;
            }
            else
            {
                Value = (DateTime)node.Value;

                // Clears the earlier selection before applying the node's date.
                dtControl.ClearSelection();

                dtControl.SelectedDate = ((DateTime)node.Value);
                lblText.Text = getStringFromValue();
            }
        }

        /// <summary>
        /// Kept in ViewState under "_Value" and holds a boxed DateTime.
        /// </summary>
        public object Value
        {
            get { return ViewState["_Value"]; }
            set { ViewState["_Value"] = value; }
        }

        #endregion
    }
}
