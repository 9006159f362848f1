using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Содержит одну дату со временем.
	/// </summary>
	internal class DateTimeFilterControl : WebControl, IConditionValue
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl ContainerDiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl TextContainerDiv;
		/// <summary>
		/// The field shares its type's name; inside this class DateTimeControl refers to this field
		/// where an instance is expected.
		/// </summary>
		protected DateTimeControl DateTimeControl;
		protected Label TextLabel;

		protected override void CreateChildControls()
		{
			ContainerDiv = new HtmlGenericControl("div");
			TextContainerDiv = new HtmlGenericControl("div");

			DateTimeControl = new DateTimeControl();
			TextLabel = new Label();
			DateTimeControl.ID = ID + "_dtControl";
			// Time is shown and edited as well, unlike the date-only variant.
			DateTimeControl.DateOnly = false;
			DateTimeControl.AutoPostBack = false;
			
			ContainerDiv.ID = ID + "_divContainer";
			TextContainerDiv.ID = ID + "_divTextContainer";
			TextLabel.ID = ID + "_lblText";

			ContainerDiv.Controls.Add(DateTimeControl);
			TextContainerDiv.Controls.Add(TextLabel);

			this.
			ContainerDiv.Attributes.Add("class", "innerInline");
			ContainerDiv.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");
			TextContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "inline");
			// Hidden until the text label is clicked.
			ContainerDiv.Style.Add(HtmlTextWriterStyle.Display, "none");

			TextLabel.CssClass = "dropLabel";
			TextLabel.Style.Add(HtmlTextWriterStyle.Width, "30%");

			// Depends on ContainerDiv coming just before TextContainerDiv.
			TextContainerDiv.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

			this.Controls.Add(ContainerDiv);
			this.Controls.Add(TextContainerDiv);

			this.Attributes.Add("onclick", String.Format("onfocusDefaultHandler(this, \"{0}\")",
				this.Page.ClientScript.GetPostBackEventReference(DateTimeControl, String.Empty, false)));
			this.Attributes.Add("class", "dropLabel");
		}

		protected override void OnLoad(EventArgs e)
		{
			this.EnsureChildControls();

			// Re-attached each request; event handlers are not kept across postbacks.
			DateTimeControl.DateChanged += new EventHandler(DateTimeControl_DateChanged);
		}

		protected override void OnPreRender(EventArgs e)
		{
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
			// For example, 5 March 2024 14:30 renders as date then time in the current culture's
			// short formats.
			return String.Format("{0} {1}", dt.ToShortDateString(), dt.ToShortTimeString());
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
		/// Handles the DateChanged event of the DateTimeControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void DateTimeControl_DateChanged(object sender, EventArgs e)
		{
			// Stores the pick in ViewState and bubbles the change to the parent.
			Value = DateTimeControl.SelectedDate;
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
			// Default is midnight today, where the date-only control takes the current time.
			if (node.Value == null)
			{
				// когда меняется выбор условия, обновить лэйбл.
				DateTimeControl.SelectedDate = DateTime.Today;
				TextLabel.Text = GetLabelTimeBetween(DateTime.Today);
				Value = DateTime.Today;
				return;
			}
			// node.Value must hold a DateTime or the cast throws.
			Value = (DateTime)node.Value;
			DateTimeControl.ClearSelection();
			DateTimeControl.SelectedDate = (DateTime)node.Value;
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
