/*
 * Web control for editing a date condition value in a filter expression. The value is either a
 * concrete DateTime or an int index into a fixed list of relative date names, such as today or end
 * of this month. The control renders a clickable text label and a hidden editor that holds a date
 * picker and a drop-down of those names. It also places a link in the parent that switches between
 * the two modes. The current value lives in view state and is set by BindData and by the editors'
 * change handlers, and changes made through the editors or the mode link are bubbled to containing
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using Prirador.SharePoint.Alert;
using ControlCollection = System.Web.UI.ControlCollection;


namespace Prirador.SharePoint.FilterExpression
{
    internal class DateTimeField: WebControl, IConditionValue 
    {        
        protected HtmlGenericControl divContainer;
        protected HtmlGenericControl divTextContainer;
        protected DateTimeControl dtControl;
        protected Label lblText;
        protected LinkButton lbMode;
        protected DropDownList ddlConstant;
        #region Overrides

        protected override void CreateChildControls() {
            divContainer = new HtmlGenericControl("div");
            divTextContainer = new HtmlGenericControl("div");
            dtControl = new DateTimeControl();
            lblText = new Label();
            lbMode = new LinkButton();
            ddlConstant = new DropDownList();
            
            // Child IDs are derived from this control's ID so that several fields on one page stay
            // distinct.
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
            // The editor starts hidden, and only the text label shows until it is clicked.
            divContainer.Style.Add(HtmlTextWriterStyle.Display, "none");

            lblText.CssClass = "dropLabel";
            lblText.Style.Add(HtmlTextWriterStyle.Width, "30%");
            lblText.Style.Add(HtmlTextWriterStyle.VerticalAlign, "0%");

            // Clicking the label reveals the editor and hides the label on the client. This relies
            // on divContainer being rendered directly before divTextContainer, which is the order
            // of the Add calls below.
            divTextContainer.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            lbMode.ID = this.ID + "_lbMode";
            lbMode.Text = PriradorHelper.GetResourceString("DateTimeCamlFilter_SwitchMode");
            lbMode.CssClass = "dropLabel";

            ddlConstant.ID = this.ID + "_ddlConstant";
            // Items are added in the same order as the list in GetConstantString, so a
            // SelectedIndex equals the stored int value. There are 14 items, indexes 0 to 13.
            ddlConstant.Items.Add(GetConstantString(0));
            ddlConstant.Items.Add(GetConstantString(1));
            ddlConstant.Items.Add(GetConstantString(2));
            ddlConstant.Items.Add(GetConstantString(3));
            ddlConstant.Items.Add(GetConstantString(4));
            ddlConstant.Items.Add(GetConstantString(5));
            ddlConstant.Items.Add(GetConstantString(6));
            ddlConstant.Items.Add(GetConstantString(7));
            ddlConstant.Items.Add(GetConstantString(8));
            ddlConstant.Items.Add(GetConstantString(9));
            ddlConstant.Items.Add(GetConstantString(10));
            ddlConstant.Items.Add(GetConstantString(11));
            ddlConstant.Items.Add(GetConstantString(12));
            ddlConstant.Items.Add(GetConstantString(13));

            // The visible editor follows the current Value: an int shows the drop-down, and null
            // or a DateTime shows the date picker.
            DisplayViewModeControl();

            divContainer.Controls.Add(ddlConstant);

            this.Controls.Add(divContainer);
            this.Controls.Add(divTextContainer);
            // The mode link goes into the parent's collection rather than this control's, so
            // Parent must already be set when child controls are created.
            this.Parent.Controls.Add(lbMode);

            // Clicking anywhere on the field calls the page script onfocusDefaultHandler with the
            // postback reference for the date picker.
            this.Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", this.Page.ClientScript.GetPostBackEventReference(dtControl, string.Empty)));
            this.Attributes.Add("class", "dropLabel");
        }

        protected override void OnLoad(EventArgs e) {
            // Child controls must exist before their events can be wired. Wiring them in OnLoad is
            // early enough, because postback change events are raised after load.
            this.EnsureChildControls();
            
            this.dtControl.DateChanged+= new EventHandler(DateTimeField_DateChanged);
            this.lbMode.Click += new EventHandler(lbMode_Click);
            this.ddlConstant.SelectedIndexChanged += new EventHandler(ddlConstant_SelectedIndexChanged);
        }

        private void lbMode_Click(object sender, EventArgs e) {
            // This toggles the mode. A date becomes index 0, the first name, and anything else,
            // including null, becomes today's date.
            if(Value is DateTime) {
                this.Value = 0;
            } else {
                this.Value = DateTime.Today;
            }
            
            DisplayViewModeControl();

            // Bubbling lets containing controls react to the mode change before the label is
            // refreshed.
            this.RaiseBubbleEvent(this, e);

            if(Value != null) {
                lblText.Text = getStringFromValue();
            }
        }

        private void DisplayViewModeControl() {
            if(Value is int) {
                ddlConstant.Visible = true;
                dtControl.Visible = false;
            } else {
                ddlConstant.Visible = false;
                dtControl.Visible = true;
            }
        }

        private void ddlConstant_SelectedIndexChanged(object sender, EventArgs e) {
            this.Value = ddlConstant.SelectedIndex;
            this.RaiseBubbleEvent(this, e);
        }

        protected override void OnPreRender(EventArgs e) {
            
            if (Value != null) {
                // The label is refreshed here, after any change handlers have run in this request.
                lblText.Text = getStringFromValue();
            }

            base.OnPreRender(e);
        }

        #endregion

        private string getStringFromValue(DateTime value) {
            return string.Format("{0} {1}", value.ToShortDateString(), value.ToShortTimeString());
        }

        private string getStringFromValue() {
            if (Value is int) {
                return "[" + GetConstantString((int)Value) + "]";
            } else {
                return getStringFromValue((DateTime)Value);
            }
        }

        private string GetConstantString(int index ) {            
            // The list is rebuilt, and every resource looked up, on each call.
            var constants = new List<string>(new string[]{
                PriradorHelper.GetResourceString("DateTimeTemplate_Now"),
                PriradorHelper.GetResourceString("DateTimeTemplate_Today"),
                PriradorHelper.GetResourceString("DateTimeTemplate_Yesterday"),
                PriradorHelper.GetResourceString("DateTimeTemplate_Tomorrow"),
                PriradorHelper.GetResourceString("DateTimeTemplate_BeginOfThisWeek"),
                PriradorHelper.GetResourceString("DateTimeTemplate_EndOfThisWeek"),
                PriradorHelper.GetResourceString("DateTimeTemplate_BeginOfNextWeek"),
                PriradorHelper.GetResourceString("DateTimeTemplate_EndOfNextWeek"),
                PriradorHelper.GetResourceString("DateTimeTemplate_BeginOfThisMonth"),
                PriradorHelper.GetResourceString("DateTimeTemplate_EndOfThisMonth"),
                PriradorHelper.GetResourceString("DateTimeTemplate_BeginOfNextMonth"),
                PriradorHelper.GetResourceString("DateTimeTemplate_EndOfNextMonth"),
                PriradorHelper.GetResourceString("DateTimeTemplate_BeginOfThisYear"),
                PriradorHelper.GetResourceString("DateTimeTemplate_EndOfThisYear")
            });
            // Indexes outside 0 to 13 fall back to 0, so 14 or -1 yields the first name instead of
            // throwing.
            return constants[(index<0 || index >= constants.Count ? 0 : index)];
        }

        #region IConditionRepresentProvider Members        

        private void DateTimeField_DateChanged(object sender, EventArgs e) {
            // Stores the picker's date, which switches the field into date mode for
            // getStringFromValue and DisplayViewModeControl.
            this.Value = dtControl.SelectedDate;
            this.RaiseBubbleEvent(this, e);
        }

        #endregion

        #region IConditionValue Members

        public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition) {
            this.EnsureChildControls();

            // Only null, DateTime and int values are handled. A value of any other type leaves the
            // field as it was.
            if(node.Value == null) {
                // With no stored value the field defaults to today's date in date mode.
                dtControl.SelectedDate = DateTime.Today;
                lblText.Text = getStringFromValue(DateTime.Today);
                this.Value = DateTime.Today;
            } else if (node.Value is DateTime) {
                this.Value = (DateTime) node.Value;
                dtControl.ClearSelection();
                dtControl.SelectedDate = (DateTime)node.Value;
                lblText.Text = getStringFromValue();
            } else if (node.Value is int) {
                this.Value = (int)node.Value;                
                ddlConstant.ClearSelection();
                // The stored int is used directly as the drop-down index, relying on the shared
                // ordering with GetConstantString.
                ddlConstant.SelectedIndex = (int)Value;
                DisplayViewModeControl();
                lblText.Text = getStringFromValue();
            }
            
        }

        public object Value {
            get {
                // The value is kept in view state so it survives postbacks. It is null until
                // BindData or an editor sets it.
                return this.ViewState["_Value"];
            }
            set {
                this.ViewState["_Value"] = value;
            }
        }

        #endregion


    }
}
