/*
 * Edits a date-only filter value. A label shows the short date, and clicking it hides the label
 * and reveals a hidden SharePoint date picker beside it, entirely in the browser. The chosen date
 * is kept in ViewState: BindData seeds it from a filter node, a DateChanged event from the picker
 * replaces it, and PreRender copies it into the label. Child controls are built on demand, so
 * OnLoad and BindData call EnsureChildControls before touching the picker.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;

using System.Web.UI;
using Prirador.SharePoint.FilterExpression;
using System.Web;

namespace Prirador.SharePoint.FilterExpression
{
    internal class DateFilterControl : WebControl, IConditionValue {
        protected HtmlGenericControl DateContainer;
        protected HtmlGenericControl TextContainer;
        protected DateTimeControl DatePicker;
        protected Label DateLabel;

        #region Controls create
        protected override void CreateChildControls() {
            DateContainer = new HtmlGenericControl("div");
            TextContainer = new HtmlGenericControl("div");
            DatePicker = new DateTimeControl();
            DateLabel = new Label();
            // Child IDs are built from this control's ID so that several instances on one page
            // stay distinct; an ID of "cond1" gives "cond1_dtControl".
            DatePicker.ID = this.ID + "_dtControl";
            DatePicker.DateOnly = true;
            DatePicker.AutoPostBack = false;
            DateContainer.ID = this.ID + "_divContainer";
            TextContainer.ID = this.ID + "_divTextContainer";
            DateLabel.ID = this.ID + "_lblText";

            DateContainer.Controls.Add(DatePicker);
            TextContainer.Controls.Add(DateLabel);

            DateContainer.Attributes.Add("class", "innerInline");
            DateContainer.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            TextContainer.Style.Add(HtmlTextWriterStyle.Display, "inline");
            DateContainer.Style.Add(HtmlTextWriterStyle.Display, "none");

            DateLabel.CssClass = "dropLabel";
            DateLabel.Style.Add(HtmlTextWriterStyle.Width, "30%");

            // previousSibling reaches the date container only because that container is added to
            // Controls immediately before this text container.
            TextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            this.Controls.Add(DateContainer);
            this.Controls.Add(TextContainer);

            // The root element's click passes the picker's postback script to the client function
            // onfocusDefaultHandler; this reads Page, so the control must already be in a page's
            // control tree.
            Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", Page.ClientScript.GetPostBackEventReference(DatePicker, string.Empty, false)));
            Attributes.Add("class", "dropLabel");
        }
        #endregion
        #region EventHandlers
        protected override void OnLoad(EventArgs e) {
            this.EnsureChildControls();
            // Subscribing in OnLoad attaches the handler before postback events are raised, so a
            // changed date reaches dt_DateChanged.
            DatePicker.DateChanged += new EventHandler(dt_DateChanged);
        }
        protected override void OnPreRender(EventArgs e) {
            
            // Value stays null until BindData or a date change sets it, and until then the label
            // keeps whatever text it already had.
            if (Value != null)
                DateLabel.Text = DateToStr((DateTime)Value);

            base.OnPreRender(e);
        }

        //Helpers
        private string DateToStr(DateTime dt) {
            return String.Format("{0}", dt.ToShortDateString());
        }

        private string DateToStr() {
            return DateToStr((DateTime)Value);
        }

        void dt_DateChanged(object sender, EventArgs e) {
            Value = DatePicker.SelectedDate;
            // Bubbles the change up so that a parent control can react in its OnBubbleEvent.
            RaiseBubbleEvent(this, e);
        }
        #endregion

        #region IConditionValue Members

        public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition) {
            this.EnsureChildControls();
            // A bind without a stored date uses DateTime.Now, including the current time, not just today's date.
            // Other binds take the date from node.Value.
            if (node == null || !(node.Value is DateTime)) {
                DatePicker.SelectedDate = DateTime.Now;
                DateLabel.Text = DateToStr(DateTime.Now);
                Value = DateTime.Now;
            } else {
                Value = (DateTime)(node.Value);
                DatePicker.ClearSelection();
                DatePicker.SelectedDate = (DateTime)node.Value;
                DateLabel.Text = DateToStr();
            }
            
        }

        public object Value {
            get {
                // ViewState keeps the boxed DateTime across postbacks; DateToStr casts it, so any
                // other type stored here makes that cast throw.
                return ViewState["_Value"];
            }
            set {
                ViewState["_Value"] = value;
            }
        }

        #endregion
    }
}
