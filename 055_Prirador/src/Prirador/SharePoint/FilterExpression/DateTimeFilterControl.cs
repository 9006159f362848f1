/*
 * A filter value editor that holds either a fixed date and time or a relative date constant. The
 * kind of value is decided by its runtime type in ViewState: a DateTime means a fixed moment shown
 * with the picker, and an int means an index into 14 localized constants shown with a drop-down.
 * BindData seeds the value from a filter node. The switch link toggles between the two modes, and
 * the picker and drop-down handlers overwrite the value. Each change is bubbled to parent
 * controls. ModeChanged keeps the visible editor in step with the value type, and OnPreRender
 * refreshes the label text.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Shares its layout and client swap script with the date-only control. It differs in adding
    /// time to the picker, a constant drop-down, and a mode-switch link.
    /// </summary>
    class DateTimeFilterControl : WebControl, IConditionValue
    {
        #region Controls
        protected HtmlGenericControl ContainerDiv;
        protected HtmlGenericControl TextContainerDiv;
        protected DateTimeControl DatePicker;
        protected Label TextLabel;
        /// <summary>
        /// Placed in the parent's control tree rather than this one, so it renders outside this
        /// control's outer element.
        /// </summary>
        protected LinkButton SwitchModeLink;
        protected DropDownList ConstantDropDown;
        #endregion

        #region Override methods

        protected override void CreateChildControls()
        {
            ContainerDiv = new HtmlGenericControl("div");
            TextContainerDiv = new HtmlGenericControl("div");
            DatePicker = new DateTimeControl();
            TextLabel = new Label();
            SwitchModeLink = new LinkButton();
            ConstantDropDown = new DropDownList();

            DatePicker.ID = this.ID + "_dtControl";
            DatePicker.DateOnly = false;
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
            TextLabel.Style.Add(HtmlTextWriterStyle.VerticalAlign, "0%");
            TextContainerDiv.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            SwitchModeLink.ID = this.ID + "_lbMode";
            SwitchModeLink.Text = Resources.GetLocalizedString("DateTimeCamlFilter_SwitchMode");
            SwitchModeLink.CssClass = "dropLabel";

            ConstantDropDown.ID = this.ID + "_ddlConstant";
            // Items are added in the same order as the list in GetText(int), so a drop-down
            // SelectedIndex can be used directly as the constant id.
            ConstantDropDown.Items.Add(GetText(0));
            ConstantDropDown.Items.Add(GetText(1));
            ConstantDropDown.Items.Add(GetText(2));
            ConstantDropDown.Items.Add(GetText(3));
            ConstantDropDown.Items.Add(GetText(4));
            ConstantDropDown.Items.Add(GetText(5));
            ConstantDropDown.Items.Add(GetText(6));
            ConstantDropDown.Items.Add(GetText(7));
            ConstantDropDown.Items.Add(GetText(8));
            ConstantDropDown.Items.Add(GetText(9));
            ConstantDropDown.Items.Add(GetText(10));
            ConstantDropDown.Items.Add(GetText(11));
            ConstantDropDown.Items.Add(GetText(12));
            ConstantDropDown.Items.Add(GetText(13));
            // Sets the initial visibility from whatever Value holds at this point. With no value
            // yet, the picker is shown and the drop-down is hidden.
            ModeChanged();

            ContainerDiv.Controls.Add(ConstantDropDown);

            this.Controls.Add(ContainerDiv);
            this.Controls.Add(TextContainerDiv);
            // Requires a non-null Parent. The link is added as a sibling after this control in the
            // parent's collection.
            this.Parent.Controls.Add(SwitchModeLink);
            
            Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", this.Page.ClientScript.GetPostBackEventReference(this.DatePicker, string.Empty)));
            Attributes.Add("class", "dropLabel");
        }

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            DatePicker.DateChanged += new EventHandler(DatePicker_DateChanged);
            SwitchModeLink.Click += new EventHandler(SwitchModeLink_Click);
            // All three handlers are reattached on each load because delegates are not stored
            // across requests. Neither the picker nor the drop-down posts back by itself.
            ConstantDropDown.SelectedIndexChanged += new EventHandler(ConstantDropDown_SelectedIndexChanged);
        }

        void SwitchModeLink_Click(object sender, EventArgs e)
        {
            // Toggles the mode. A fixed date becomes constant 0, the first entry. An int, or a
            // null value, becomes today's date at midnight.
            if (Value is DateTime)
                Value = 0;
            else
                Value = DateTime.Today;

            // Visibility has to follow the new value type before rendering, or the old editor
            // would stay visible.
            ModeChanged();
            RaiseBubbleEvent(this, e);

            // After the toggle Value is never null, so the label is always rewritten here.
            if (Value != null)
            {
                TextLabel.Text = GetTextValue();
            }
        }

        private void ModeChanged()
        {
            // Only an int value selects constant mode. A DateTime or null value shows the picker.
            if (Value is int)
            {
                ConstantDropDown.Visible = true;
                DatePicker.Visible = false;
            }
            else
            {
                ConstantDropDown.Visible = false;
                DatePicker.Visible = true;
            }
        }

        void ConstantDropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stores the index as an int, which switches the value into constant mode.
            Value = ConstantDropDown.SelectedIndex;
            RaiseBubbleEvent(this, e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            if (Value != null)
            {
                TextLabel.Text = GetTextValue();
            }
            base.OnPreRender(e);
        }

        private string GetText(DateTime dt)
        {
            // Uses current-culture short date and short time. For example, 3 March 2024 at 14:05
            // in en-US shows as "3/3/2024 2:05 PM".
            string formattedDate = string.Format("{0} {1}", dt.ToShortDateString(), dt.ToShortTimeString());
            return formattedDate;
        }

        private string GetTextValue()
        {
            if (Value is int)
            {
                // Constants are wrapped in brackets so they read differently from literal dates.
                // For example, Value 2 shows the localized "Yesterday" text inside square
                // brackets.
                return "[" + this.GetText((int)Value) + "]";
            }
            return GetText((DateTime)Value);
        }

        private string GetText(int id)
        {
            // The list is rebuilt on every call. Its order must match the drop-down items and the
            // ids that BindData and the drop-down handler store.
            List<string> constants = new List<string>();
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_Now"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_Today"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_Yesterday"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_Tomorrow"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_BeginOfThisWeek"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_EndOfThisWeek"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_BeginOfNextWeek"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_EndOfNextWeek"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_BeginOfThisMonth"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_EndOfThisMonth"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_BeginOfNextMonth"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_EndOfNextMonth"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_BeginOfThisYear"));
            constants.Add(Resources.GetLocalizedString("DateTimeTemplate_EndOfThisYear"));
            // An out-of-range id falls back to the first constant. For example, -1 or 14 both show
            // the "Now" text.
            if (id < 0 || id >= constants.Count)
            {
                id = 0;
            }

            return constants[id];
        }
        #endregion

        #region IConditionValue Members

        protected virtual void DatePicker_DateChanged(object sender, EventArgs e)
        {
            Value = DatePicker.SelectedDate;
            RaiseBubbleEvent(this, e);
        }

        public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition)
        {
            EnsureChildControls();
            if (node.Value == null)
            {
                // A node without a value defaults to today at midnight, which differs from the
                // date-only control's use of the current time.
                DatePicker.SelectedDate = System.DateTime.Today;
                TextLabel.Text = GetText(System.DateTime.Today);
                Value = System.DateTime.Today;
            }
            else if(node.Value is DateTime)
            {
                Value = (DateTime)node.Value;
                DatePicker.ClearSelection();
                DatePicker.SelectedDate = (DateTime)node.Value;
                TextLabel.Text = GetTextValue();
            }
            else if (node.Value is int)
            {
                // In constant mode the node's int is used both as the stored value and as the
                // drop-down index.
                Value = (int)node.Value;
                ConstantDropDown.ClearSelection();
                ConstantDropDown.SelectedIndex = (int)Value;
                TextLabel.Text = GetTextValue();
                // Only this branch calls ModeChanged. The other branches rely on the visibility
                // already set in CreateChildControls or by earlier toggles.
                ModeChanged();
            }
        }

        public object Value
        {
            // The stored object is either a boxed DateTime or a boxed int, and callers must test
            // its type before casting.
            get { return this.ViewState["_Value"]; }
            set 
            { 
                this.ViewState["_Value"] = value;
            }
        }

        #endregion
    }

}
