/*
 * A filter value editor for a single calendar date. It renders a hidden div holding a date-only
 * SharePoint date picker, followed by a visible div whose label shows the chosen date. Clicking
 * the label swaps the two divs on the client. The chosen date lives in ViewState under "_Value",
 * so it survives postbacks. BindData seeds that value from a filter node. The picker's DateChanged
 * handler overwrites the value and bubbles the event to parent controls. OnPreRender then copies
 * the latest value into the label.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Child controls are built from this.ID and this.Page, so the control needs an ID and must
    /// already sit on a page before CreateChildControls runs.
    /// </summary>
    class DateFilterControl : WebControl, IConditionValue
    {
        #region Controls
        protected HtmlGenericControl ContainerDiv;
        protected HtmlGenericControl TextContainerDiv;
        protected DateTimeControl DatePicker;
        protected Label TextLabel;
        #endregion

        #region Override methods

        protected override void CreateChildControls()
        {
            ContainerDiv = new HtmlGenericControl("div");
            TextContainerDiv = new HtmlGenericControl("div");
            DatePicker = new DateTimeControl();
            TextLabel = new Label();

            // Every child ID is prefixed with the control's own ID, so two instances on one page
            // get distinct client IDs.
            DatePicker.ID = this.ID + "_dtControl";
            DatePicker.DateOnly = true;
            DatePicker.AutoPostBack = false;
            ContainerDiv.ID = this.ID + "_divContainer";
            TextContainerDiv.ID = this.ID + "_divTextContainer";
            TextLabel.ID = this.ID + "_lblText";

            ContainerDiv.Controls.Add(DatePicker);
            TextContainerDiv.Controls.Add(TextLabel);

            ContainerDiv.Attributes.Add("class", "innerInline");
            ContainerDiv.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            TextContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "inline");
            ContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "none");
            TextLabel.CssClass = "dropLabel";
            TextLabel.Style.Add(HtmlTextWriterStyle.Width, "30%");
            // The script relies on ContainerDiv rendering directly before TextContainerDiv, which
            // is the add order below. Clicking the text shows the picker and hides the text.
            TextContainerDiv.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");


            this.Controls.Add(ContainerDiv);
            this.Controls.Add(TextContainerDiv);
            // The outer element's click passes the picker's postback script string to the client
            // function onfocusDefaultHandler.
            Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", this.Page.ClientScript.GetPostBackEventReference(this.DatePicker, string.Empty)));
            Attributes.Add("class", "dropLabel");
        }

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            // Event handlers are not kept across requests, so the handler is attached on every
            // load. Because AutoPostBack is off, a date change is raised on the next postback
            // instead of at once.
            DatePicker.DateChanged += new EventHandler(DatePicker_DateChanged);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Value is null until BindData or a date change sets it. In that case the label keeps
            // whatever text it already has.
            if (Value != null)
            {
                TextLabel.Text = GetTextValue();
            }
            base.OnPreRender(e);
        }

        private string GetText(DateTime dt)
        {
            return string.Format("{0}", dt.ToShortDateString());
        }

        private string GetTextValue()
        {
            return GetText((DateTime)Value);
        }
        #endregion

        #region IConditionValue Members

        /// <summary>
        /// RaiseBubbleEvent passes the change up to ancestors through OnBubbleEvent, so a
        /// containing control can react after Value is updated.
        /// </summary>
        protected virtual void DatePicker_DateChanged(object sender, EventArgs e)
        {
            Value = DatePicker.SelectedDate;
            RaiseBubbleEvent(this, e);
        }

        public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition)
        {
            EnsureChildControls();
            // A node without a value defaults to the current moment, which includes the time of
            // day. Only the date part is displayed, because GetText uses ToShortDateString in the
            // current culture.
            if (node.Value == null)
            {
                DatePicker.SelectedDate = System.DateTime.Now;
                TextLabel.Text = GetText(System.DateTime.Now);
                Value = System.DateTime.Now;
            }
            else
            {
                // Any non-null node value must be a DateTime, or this cast throws
                // InvalidCastException.
                Value = (DateTime)node.Value;
                DatePicker.ClearSelection();
                DatePicker.SelectedDate = (DateTime)node.Value;
                TextLabel.Text = GetTextValue();
            }
        }

        public object Value
        {
            // Backed by ViewState, so the value persists only while view state is enabled for this
            // control.
            get { return this.ViewState["_Value"]; }
            set 
            { 
                this.ViewState["_Value"] = value;
            }
        }

        #endregion
    }
}
