/*
 * Edits a date-time filter value: a label shows it as short date plus short time, and clicking the
 * label hides it and reveals a SharePoint DateTimeControl. The value lives in view state; BindData
 * takes it from the expression node, else keeps the stored one, else uses today. A date change
 * from the picker stores the new date and bubbles the event to the parent controls.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Prirador.SharePoint.FilterExpression;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
	internal class DateFilterValueControl : WebControl, IConditionValue
	{
		protected HtmlGenericControl containerDiv;
		protected HtmlGenericControl textContainerDiv;
		protected Microsoft.SharePoint.WebControls.DateTimeControl _dtControl;
		protected Label displayLabel;

		protected override void CreateChildControls()
		{
			containerDiv = new HtmlGenericControl("div");
			textContainerDiv = new HtmlGenericControl("div");
			_dtControl = new Microsoft.SharePoint.WebControls.DateTimeControl();
			displayLabel = new Label();

			// Child IDs derive from this control's ID, so an ID of "d1" yields "d1_dtControl",
			// "d1_divContainer" and "d1_lblText".
			_dtControl.ID = this.ID + "_dtControl";
			_dtControl.DateOnly = false;
			_dtControl.AutoPostBack = false;

			containerDiv.ID = this.ID + "_divContainer";
			textContainerDiv.ID = this.ID + "_divTextContainer";
			displayLabel.ID = this.ID + "_lblText";

			containerDiv.Controls.Add(_dtControl);
			textContainerDiv.Controls.Add(displayLabel);

			containerDiv.Attributes.Add("class", "innerInline");
			containerDiv.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
			textContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "inline");
			containerDiv.Style.Add(HtmlTextWriterStyle.Display, "none");

			displayLabel.CssClass = "dropLabel";
			displayLabel.Style.Add(HtmlTextWriterStyle.Width, "30%");
			// The picker starts hidden; this script shows the label's previous sibling, which is
			// why containerDiv must be added to Controls before textContainerDiv.
			textContainerDiv.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

			this.Controls.Add(containerDiv);
			this.Controls.Add(textContainerDiv);

			Attributes.Add("onclick", string.Format("onfocusDefaultHandler(this, \"{0}\")", this.Page.ClientScript.GetPostBackEventReference(_dtControl, string.Empty, false)));
			Attributes.Add("class", "dropLabel");
		}


		protected override void OnLoad(EventArgs e)
		{
			// Child controls must exist before the handler is attached; the handler is wired again
			// on each request.
			EnsureChildControls();

			_dtControl.DateChanged += new EventHandler(_dtControl_DateChanged);
		}

		protected override void OnPreRender(EventArgs e)
		{
			// With no stored value the label text is not touched.
			if (Value != null)
			{
				displayLabel.Text = GetValueAsString();
			}

			base.OnPreRender(e);
		}

		private string GetDateAsString(DateTime dt)
		{
			return string.Format("{0} {1}", dt.ToShortDateString(), dt.ToShortTimeString());
		}

		private string GetValueAsString()
		{
			return GetDateAsString((DateTime)Value);
		}

		void _dtControl_DateChanged(object sender, EventArgs e)
		{
			Value = _dtControl.SelectedDate;

			RaiseBubbleEvent(this, e);
		}

		#region IConditionValue Members

		public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition)
		{
			EnsureChildControls();

			// With neither a date in node.Value nor a stored value it defaults to today. Otherwise
			// the date comes from node.Value when it holds a DateTime, else from the value already
			// stored.
			if (!(node.Value is DateTime) && Value == null)
			{
				_dtControl.SelectedDate = DateTime.Today;
				displayLabel.Text = GetDateAsString(DateTime.Today);
				Value = DateTime.Today;
			}
			else
			{
				// A DateTime in node.Value wins over the stored value; the stored value is used
				// only when the node holds something else.
				DateTime date = node.Value is DateTime ? (DateTime)node.Value : (DateTime)Value;
				Value = date;

				// Reset the DateTimeControl's value
				_dtControl.ClearSelection();
				_dtControl.SelectedDate = date;
				displayLabel.Text = GetValueAsString();
			}
		}

		public object Value
		{
			// Kept in view state so the chosen date survives postbacks; this control only ever
			// stores DateTime values, which GetValueAsString relies on when it casts.
			get { return ViewState["_Value"]; }
			set { ViewState["_Value"] = value; }
		}

		#endregion
	}
}
