/*
 * The date-and-time counterpart of the date filter control: the same label and picker pair and
 * view-state Value, but the picker also takes a time and the label shows the date plus a short
 * time. Data enters through BindData. A picker change stores SelectedDate and bubbles an event
 * upward, and OnPreRender refreshes the label from Value. Child controls are created on demand,
 * which is why OnLoad and BindData call EnsureChildControls first.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FilterExpression
{    
    class DateTimeConditionControl : System.Web.UI.WebControls.WebControl, IConditionValue
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl DateContainer;
        protected System.Web.UI.HtmlControls.HtmlGenericControl TextContainer;
        protected System.Web.UI.WebControls.Label DateLabel;
        protected DateTimeControl DatePicker;

        /// <summary>
        /// Kept in view state across postbacks; GetValueText casts it, so any value other than a
        /// DateTime or null fails when the label is built.
        /// </summary>
        public object Value
        {
            get { return this.ViewState["_Value"]; }
            set { this.ViewState["_Value"] = value; }
        }

        protected override void CreateChildControls()
        {
            DateContainer = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
            TextContainer = new System.Web.UI.HtmlControls.HtmlGenericControl("div");

            DatePicker = new DateTimeControl();
            DatePicker.ID = this.ID + "_dtControl";
            DatePicker.DatePickerFrameUrl = SPContext.Current.Web.ServerRelativeUrl + "/_layouts/15/iframe.aspx";
            // Unlike the date-only control, the picker here also offers a time.
            DatePicker.DateOnly = false;
            DatePicker.AutoPostBack = false;

            

            this.DateContainer.ID = this.ID + "_divContainer";
            this.TextContainer.ID = this.ID + "_divTextContainer";

            this.DateLabel = new System.Web.UI.WebControls.Label();
            this.DateLabel.ID = this.ID + "_lblText";
            this.DateContainer.Controls.Add(this.DatePicker);
            this.TextContainer.Controls.Add(this.DateLabel);
            this.DateContainer.Attributes.Add("class", "innerInline");
            this.DateContainer.Style.Add(System.Web.UI.HtmlTextWriterStyle.WhiteSpace, "nowrap");
            this.TextContainer.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "inline");
            this.DateContainer.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "none");
            this.DateLabel.CssClass = "dropLabel";
            this.DateLabel.Style.Add(System.Web.UI.HtmlTextWriterStyle.Width, "30%");
            // This script shows its previous sibling, so DateContainer must be added to Controls
            // immediately before TextContainer, as done below.
            this.TextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            this.Controls.Add(this.DateContainer);
            this.Controls.Add(this.TextContainer);

            // Posts back on behalf of DatePicker through onfocusDefaultHandler; with AutoPostBack
            // off, the picked value travels with whichever postback comes next.
            this.Attributes.Add("onclick", $"onfocusDefaultHandler(this, \"{this.Page.ClientScript.GetPostBackEventReference(this.DatePicker, String.Empty, false)}\")");
                
            this.Attributes.Add("class", "dropLabel"); 

            
        }

        protected override void OnLoad(EventArgs e)
        {
            this.EnsureChildControls();
            // Attached again on each request, because event subscriptions do not persist between
            // postbacks.
            DatePicker.DateChanged += new EventHandler(DatePicker_DateChanged);
            
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Skips the refresh until a value exists, since GetValueText would throw on a null
            // cast.
            if (this.Value != null)
                this.DateLabel.Text = this.GetValueText();

            
            base.OnPreRender(e);
        }


        private string GetDateText(DateTime value)
        {
            // Both parts follow the current culture; under en-US an afternoon value renders as the
            // short date followed by a time such as 2:30 PM.
            return string.Format("{0} {1}", value.ToShortDateString(), value.ToShortTimeString());
        }

        private string GetValueText()
        {
            return (GetDateText((DateTime)Value));
        }


        private void DatePicker_DateChanged(object sender, EventArgs e)
        {

            this.Value = DatePicker.SelectedDate;

            this.RaiseBubbleEvent(this, e);
        }

        /// <summary>
        /// With no value on the node, it defaults to today at midnight, unlike the date-only control,
        /// which uses the current time. Otherwise node.Value must be a DateTime.
        /// </summary>
        public void BindData(string expressionPlace, string expressionKey,  FilterExpressionNode node, ConditionElement condition)
        {
            this.EnsureChildControls();
            // node must be non-null here; only a null Value takes the default branch, so a value
            // of another type reaches the cast below and throws InvalidCastException.
            if (node.Value == null)
            {
                // DateTime.Today is midnight, so the label shows 12:00 AM under en-US.
                this.DatePicker.SelectedDate = DateTime.Today;
                this.DateLabel.Text = GetDateText(DateTime.Today);

                Value = DateTime.Today;
                return;
            }
            else
            {
                this.Value = (DateTime)node.Value;
                this.DatePicker.ClearSelection();
            }
            this.DatePicker.SelectedDate = (DateTime)node.Value;

            DateLabel.Text = GetValueText();
            
            
        }
    }
}
