/*
 * Edits a filter value that holds both a date and a time. A label shows the short date and the
 * short time; clicking it swaps in a hidden SharePoint date-time picker on the client side. The
 * value lives in ViewState: BindData seeds it from a filter node or from today at midnight,
 * DateChanged from the picker overwrites it, and PreRender rewrites the label from it. OnLoad and
 * BindData call EnsureChildControls because the child controls are created on demand.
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
    internal class DateTimeFilterControl : WebControl, IConditionValue {
        protected HtmlGenericControl DateContainer;
        protected HtmlGenericControl TextContainer;
        protected DateTimeControl DateTimePicker;
        protected Label DateLabel;

        #region Controls create
        protected override void CreateChildControls() {
            DateContainer = new HtmlGenericControl("div");
            TextContainer = new HtmlGenericControl("div");
            DateTimePicker = new DateTimeControl();
            DateLabel = new Label();
            DateTimePicker.ID = this.ID + "_dtControl";
            // With DateOnly set to false, the picker offers time selection as well as the date.
            DateTimePicker.DateOnly = false;
            DateTimePicker.AutoPostBack = false;
            DateContainer.ID = this.ID + "_divContainer";
            TextContainer.ID = this.ID + "_divTextContainer";
            DateLabel.ID = this.ID + "_lblText";

            DateContainer.Controls.Add(DateTimePicker);
            TextContainer.Controls.Add(DateLabel);

            DateContainer.Attributes.Add("class", "innerInline");
            DateContainer.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
            TextContainer.Style.Add(HtmlTextWriterStyle.Display, "inline");
            // The picker container starts hidden, and only the label is visible until it is
            // clicked.
            DateContainer.Style.Add(HtmlTextWriterStyle.Display, "none");

            DateLabel.CssClass = "dropLabel";
            DateLabel.Style.Add(HtmlTextWriterStyle.Width , "30%");

            // The script reaches the picker through previousSibling, which depends on the date
            // container being added just before this one.
            TextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            this.Controls.Add(DateContainer);
            this.Controls.Add(TextContainer);

            // GetPostBackEventReference yields the script that posts back on behalf of the picker;
            // that script is handed to the client-side onfocusDefaultHandler together with the
            // clicked element.
            Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", Page.ClientScript.GetPostBackEventReference(DateTimePicker, string.Empty, false)));
            Attributes.Add("class", "dropLabel");
        }
        #endregion
        #region EventHandlers
        protected override void OnLoad(EventArgs e) {
            this.EnsureChildControls();
            DateTimePicker.DateChanged += new EventHandler(dt_DateChanged);
        }
        protected override void OnPreRender(EventArgs e) {
            
            if (Value != null)
                DateLabel.Text = DateTimeToStr();

            base.OnPreRender(e);
        }

        //Helpers
        private string DateTimeToStr(DateTime dt) {
            // Joins the culture's short date and short time with a single space, so the label
            // shows both parts.
            return String.Format("{0} {1}", dt.ToShortDateString(), dt.ToShortTimeString());
        }

        private string DateTimeToStr() {
            return DateTimeToStr((DateTime)Value);
        }

        void dt_DateChanged(object sender, EventArgs e) {
            // SelectedDate is stored as the new Value so it survives later postbacks, and then the
            // event is bubbled to the parent.
            Value = DateTimePicker.SelectedDate;
            RaiseBubbleEvent(this, e);
        }
        #endregion

        #region IConditionValue Members

        public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition) {
            this.EnsureChildControls();
            // The branch depends on node.Value. A bind without a stored DateTime defaults to today
            // at midnight; otherwise the date and time come from node.Value.
            if (node == null || !(node.Value is DateTime)) {
                DateTimePicker.SelectedDate = DateTime.Today;
                DateLabel.Text = DateTimeToStr(DateTime.Today);
                Value = DateTime.Today;
            } else {
                Value = (DateTime)(node.Value);
                DateTimePicker.ClearSelection();
                DateTimePicker.SelectedDate = (DateTime)node.Value;
                DateLabel.Text = DateTimeToStr();
            }
            
        }

        public object Value {
            get {
                return ViewState["_Value"];
            }
            set {
                ViewState["_Value"] = value;
            }
        }

        #endregion
    }
}
