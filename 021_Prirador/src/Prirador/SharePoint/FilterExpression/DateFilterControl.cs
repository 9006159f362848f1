using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Содержит одну дату.
	/// </summary>
	internal class DateFilterControl : WebControl, IConditionValue
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl ContainerDiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl TextContainerDiv;
		protected DateTimeControl DateControl;
		protected Label TextLabel;

		/// <summary>
		/// Child IDs derive from this control's ID, so the ID must be set before the children are
		/// built or they lose their prefix.
		/// </summary>
		protected override void CreateChildControls()
		{
			ContainerDiv = new HtmlGenericControl("div");
			TextContainerDiv = new HtmlGenericControl("div");

			DateControl = new DateTimeControl();
			TextLabel = new Label();
			DateControl.ID = ID + "_dtControl";
			DateControl.DateOnly = true;
			DateControl.AutoPostBack = false;

			ContainerDiv.ID = ID + "_divContainer";
			TextContainerDiv.ID = ID + "_divTextContainer";
			TextLabel.ID = ID + "_lblText";

			ContainerDiv.Controls.Add(DateControl);
			TextContainerDiv.Controls.Add(TextLabel);

			this.
			ContainerDiv.Attributes.Add("class", "innerInline");
			ContainerDiv.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
			TextContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "inline");
			// The picker starts hidden; clicking the text label swaps it in through the onclick
			// below.
			ContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "none");

			TextLabel.CssClass = "dropLabel";
			TextLabel.Style.Add(HtmlTextWriterStyle.Width, "30%");

			// Relies on ContainerDiv being the element immediately before TextContainerDiv;
			// changing the add order breaks the toggle.
			TextContainerDiv.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

			this.Controls.Add(ContainerDiv);
			this.Controls.Add(TextContainerDiv);

			// Needs Page, so this runs only once the control is on a page.
			this.Attributes.Add("onclick", String.Format("onfocusDefaultHandler(this, \"{0}\")",
				this.Page.ClientScript.GetPostBackEventReference(DateControl, String.Empty, false)));
			this.Attributes.Add("class", "dropLabel");
		}

		protected override void OnLoad(EventArgs e)
		{
			this.EnsureChildControls();

			// Subscribed on every load because handlers are not kept across postbacks.
			DateControl.DateChanged += new EventHandler(DateControl_DateChanged);
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Refreshes the label after postback events have changed Value.
			if (Value != null)
				TextLabel.Text = GetLabelDate();
			base.OnPreRender(e);
		}

		#region Methods

		/// <summary>
		/// Gets the label beetween time range.
		/// </summary>
		/// <returns></returns>
		private string GetLabelTimeBetween(DateTime dt)
		{
			return String.Format("{0}", dt.ToShortDateString());
		}

		/// <summary>
		/// Gets the label date.
		/// </summary>
		/// <returns></returns>
		private string GetLabelDate()
		{
			return GetLabelTimeBetween((DateTime)Value);
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Handles the DateChanged event of the DateControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void DateControl_DateChanged(object sender, EventArgs e)
		{
			// Value lives in ViewState, so it survives postbacks; the event is bubbled so the
			// parent editor can react.
			Value = DateControl.SelectedDate;
			this.RaiseBubbleEvent(this, e);
		}
		#endregion

		/// <summary>
		/// Создает контрол или выбирает значения из него.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="node">The node.</param>
		/// <param name="condition">The condition.</param>
		public void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition)
		{
			this.EnsureChildControls();
			// When the node holds no date, the stored value is kept, or today with the current
			// time is shown and stored when there is none.
			if (node == null || node.Value == null)
			{
				// когда меняется выбор условия, обновить лэйбл.
				if (Value == null)
					Value = DateTime.Now;
				DateControl.SelectedDate = (DateTime)Value;
				TextLabel.Text = GetLabelDate();
				return;
			}
			// Throws if node.Value is not a DateTime.
			Value = (DateTime)node.Value;
			DateControl.ClearSelection();
			DateControl.SelectedDate = (DateTime)node.Value;
			TextLabel.Text = GetLabelDate();
		}

		/// <summary>
		/// Значение, которое было введено в поле.
		/// </summary>
		/// <value>The value.</value>
		public object Value
		{
			get { return this.ViewState["_Value"]; }
			set { this.ViewState["_Value"] = value; }
		}
	}
}
