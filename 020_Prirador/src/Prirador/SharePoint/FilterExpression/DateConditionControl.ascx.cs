/*
 * Shows a date-only filter value as a clickable text label that swaps to a SharePoint date picker
 * in the browser, and keeps the chosen date in view state. BindData seeds the picker, the label
 * and Value from a filter node. A change in the picker stores the new date and bubbles an event to
 * the parent, and OnPreRender then rewrites the label from Value. Child controls are built on
 * demand, so OnLoad and BindData call EnsureChildControls before touching them.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FilterExpression
{    
    class DateConditionControl : System.Web.UI.WebControls.WebControl, IConditionValue
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl DateContainer;
        protected System.Web.UI.HtmlControls.HtmlGenericControl TextContainer;
        protected System.Web.UI.WebControls.Label DateLabel;
        protected DateTimeControl DatePicker;

        /// <summary>
        /// Held in view state so the date survives postbacks; when it is set it must be a DateTime,
        /// because GetValueText casts it.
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
            DateLabel = new System.Web.UI.WebControls.Label();

            DatePicker.ID = this.ID + "_dtControl";
            // Needs a current SharePoint context, since the picker's frame page is resolved under
            // the current web's server-relative URL.
            DatePicker.DatePickerFrameUrl = SPContext.Current.Web.ServerRelativeUrl + "/_layouts/15/iframe.aspx";
            DatePicker.DateOnly = true;
            DatePicker.AutoPostBack = false;
            this.DateContainer.ID = this.ID + "_divContainer";
            this.TextContainer.ID = this.ID + "_divTextContainer";
            this.DateLabel.ID = this.ID + "_lblText";
            
            this.DateContainer.Controls.Add(this.DatePicker);
            this.TextContainer.Controls.Add(this.DateLabel);
            
            this.DateContainer.Attributes.Add("class", "innerInline");
            this.DateContainer.Style.Add(System.Web.UI.HtmlTextWriterStyle.WhiteSpace, "nowrap");
            this.TextContainer.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "inline");
            // The picker starts hidden and the label shown; the label's onclick script below
            // reveals the picker through previousSibling, which works only while DateContainer is
            // added directly before TextContainer.
            this.DateContainer.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "none");
            this.DateLabel.CssClass = "dropLabel";
            this.DateLabel.Style.Add(System.Web.UI.HtmlTextWriterStyle.Width, "30%");
            this.TextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            this.Controls.Add(DateContainer);
            this.Controls.Add(TextContainer);

            // The outer element's click hands onfocusDefaultHandler a client script that posts
            // back on behalf of DatePicker; with AutoPostBack off, a picked date is sent with the
            // next postback rather than at once.
            this.Attributes.Add("onclick", $"onfocusDefaultHandler(this, \"{this.Page.ClientScript.GetPostBackEventReference(this.DatePicker, String.Empty, false)}\")");
            this.Attributes.Add("class", "dropLabel"); 
            
        }

        protected override void OnLoad(EventArgs e)
        {
            this.EnsureChildControls();
            // Event subscriptions do not persist between requests, so this runs on every load,
            // after EnsureChildControls has created the picker.
            DatePicker.DateChanged += new EventHandler(DatePicker_DateChanged);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Rewrites the label late in the cycle so that a date stored by DatePicker_DateChanged
            // during this postback is shown; the null check keeps the DateTime cast from failing
            // before any value exists.
            if (this.Value != null)
                this.DateLabel.Text = this.GetValueText();
            base.OnPreRender(e);
        }


        private string GetDateText(DateTime value)
        {
            // Uses the current culture's short date pattern, so only the date part is shown even
            // though Value may carry a time of day.
            return string.Format("{0}", value.ToShortDateString());
        }

        private string GetValueText()
        {
            return (GetDateText((DateTime)Value));
        }


        private void DatePicker_DateChanged(object sender, EventArgs e)
        {

            this.Value = DatePicker.SelectedDate;

            // Passes the event up to the parent controls' OnBubbleEvent so a containing editor can
            // react to the new date.
            this.RaiseBubbleEvent(this, e);
        }

        /// <summary>
        /// With no date on the node, it defaults to now and returns. Otherwise it takes the node's
        /// date.
        /// </summary>
        public void BindData(string expressionPlace, string expressionKey,  FilterExpressionNode node, ConditionElement condition)
        {
            this.EnsureChildControls();
            if (!(node?.Value is DateTime))
            {
                this.DatePicker.SelectedDate = DateTime.Now;
                this.DateLabel.Text = GetDateText(DateTime.Now);

                Value = DateTime.Now;
                return;
            }
            else
            {
                // Value is set before the picker is reset, and the label is then built from Value,
                // so the label and the stored value agree.
                this.Value = (DateTime)node.Value;
                this.DatePicker.ClearSelection();
            }
            this.DatePicker.SelectedDate = (DateTime)node.Value;

            DateLabel.Text = GetValueText();
        }
    }
}
