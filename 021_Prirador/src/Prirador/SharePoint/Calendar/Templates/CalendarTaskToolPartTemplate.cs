/*
 * Edits the task view settings of the calendar web part: header visibility, day counts, columns
 * per hour, day start and end hours, first day of week, item sizes and today's background colors.
 * LoadProperties stores saved settings. CreateChildControls fills the choice lists and then, only
 * if LoadProperties ran, copies those settings into the controls. Reading Properties builds a new
 * dictionary from the current control values under the same keys that LoadTaskSettings reads.
 */
namespace Prirador.SharePoint.Calendar.Templates
{
	using System;
	using System.Collections.Generic;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	/// <summary>
	/// Implements a UI for Task settings of Calendar Web Part.
	/// </summary>
	public class CalendarTaskToolPartTemplate : CalendarToolPartTemplateBase
	{
		protected CheckBox cbShowHeader;

		protected TextBox txtDaysDaysCount;
		protected TextBox txtHoursDaysCount;
		protected DropDownList ddColumnsPerHour;
		protected DropDownList ddDayStartHour;
		protected DropDownList ddDayEndHour;
		protected DropDownList WeekStart;

		protected TextBox txtItemHeight;
		protected TextBox txtItemsPadding;

		protected Literal ltrDaysCountDays;
		protected Literal ltrDaysCountHours;
		protected Literal ltrColumnsPerHour;
		protected Literal ltrDayStart;
		protected Literal ltrDayEnd;
		protected Literal ltrFirstDayOfWeek;
		protected Literal ltrItemHeight;
		protected Literal ltrItemsPadding;

		protected ColorPicker selectTodayBackground;
		protected ColorPicker selectTodayHeaderBackground;

		/// <summary>
		/// Saved settings from LoadProperties. This is null until that call and is read through
		/// GetParameter.
		/// </summary>
		private IDictionary<string, object> calToolMangerProps;
		/// <summary>
		/// Set to true only by LoadProperties. It decides whether CreateChildControls loads saved
		/// values.
		/// </summary>
		private bool parentIsManagerPanel;

		private void LocalizeTaskSettings()
		{
			// The leading space puts a gap between the checkbox and its text.
			cbShowHeader.Text = " " + Utilities.GetLocalizedString("TaskToolPart_ShowHeader");
			ltrDaysCountDays.Text = Utilities.GetLocalizedString("TaskToolPart_DaysCountDays");
			ltrDaysCountHours.Text = Utilities.GetLocalizedString("TaskToolPart_DaysCountHours");
			ltrColumnsPerHour.Text = Utilities.GetLocalizedString("TaskToolPart_ColumnsPerHour");
			ltrDayStart.Text = Utilities.GetLocalizedString("TaskToolPart_DayStartHour");
			ltrDayEnd.Text = Utilities.GetLocalizedString("TaskToolPart_DayEndHour");
			ltrFirstDayOfWeek.Text = Utilities.GetLocalizedString("TaskToolPart_FirstDayOfWeek");
			ltrItemHeight.Text = Utilities.GetLocalizedString("TaskToolPart_ItemHeight");
			ltrItemsPadding.Text = Utilities.GetLocalizedString("TaskToolPart_ItemsPadding");

			selectTodayBackground.Caption = Utilities.GetLocalizedString("TaskToolPart_TodayBackground");
			selectTodayBackground.ColorLabel = Utilities.GetLocalizedString("TaskToolPart_Color");
			selectTodayHeaderBackground.Caption = Utilities.GetLocalizedString("TaskToolPart_TodayHeaderBackground");
			selectTodayHeaderBackground.ColorLabel = Utilities.GetLocalizedString("TaskToolPart_Color");
		}

		protected override void CreateChildControls()
		{
			// Choice lists are filled before base and before LoadTaskSettings, so saved values can
			// be found with FindByValue.
			Utilities.FillHourDropDowns(ddDayStartHour, ddDayEndHour);
			InitializeTaskSettings();
			base.CreateChildControls();

			if (parentIsManagerPanel)
			{
				LoadTaskSettings();
			}			
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Labels and color picker captions are set on every request just before rendering.
			LocalizeTaskSettings();
			base.OnPreRender(e);
		}

		public override IDictionary<string, object> Properties
		{
			get
			{
				return this.GetTaskSettings();
			}
		}
		
		#region GetTaskSettings

		private IDictionary<string, object> GetTaskSettings()
		{
			// TaskShowHeader is stored as "True" or "False" without lowering, and bool.Parse reads
			// both back. Text values are stored trimmed but not checked, and colors are stored as
			// the pickers' CSS values.
			var dict = new Dictionary<string, object>
					{
						{"TaskShowHeader", cbShowHeader.Checked.ToString()},
						{"TaskDaysDaysCount", txtDaysDaysCount.Text.Trim()},
						{"TaskHoursDaysCount", txtHoursDaysCount.Text.Trim()},
						{"TaskColumnsPerHour", ddColumnsPerHour.SelectedValue},
						{"TaskDayStartHour", ddDayStartHour.SelectedValue},
						{"TaskDayEndHour", ddDayEndHour.SelectedValue},
						{"TaskFirstDayOfWeek", WeekStart.SelectedValue},
						{"TaskItemHeight", txtItemHeight.Text.Trim().ToString()},
						{"TaskItemsPadding", txtItemsPadding.Text.Trim().ToString()},
						{"TaskTodayBackgroundColor", selectTodayBackground.GetColorCssValue()},
						{"TaskHeaderTodayBackgroundColor", selectTodayHeaderBackground.GetColorCssValue()}
					};
			return dict;
		}

		#endregion

		public override void LoadProperties(IDictionary<string, object> props)
		{
			// Only stores the settings; CreateChildControls applies them later, so this call has
			// to come first.
			calToolMangerProps = props;
			parentIsManagerPanel = true;
		}

		private void LoadTaskSettings()
		{
			if (!String.IsNullOrEmpty(this.GetParameter("TaskShowHeader")))
			{
				cbShowHeader.Checked = bool.Parse(GetParameter("TaskShowHeader"));
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskDaysDaysCount")))
			{
				txtDaysDaysCount.Text = GetParameter("TaskDaysDaysCount");
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskHoursDaysCount")))
			{
				txtHoursDaysCount.Text = this.GetParameter("TaskHoursDaysCount");
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskColumnsPerHour")))
			{
				// A saved value that is not in a list leaves the current selection unchanged.
				var item = ddColumnsPerHour.Items.FindByValue(GetParameter("TaskColumnsPerHour"));
				if (item != null)
				{
					ddColumnsPerHour.ClearSelection();
					item.Selected = true;
				}
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskDayStartHour")))
			{
				var item = ddDayStartHour.Items.FindByValue(GetParameter("TaskDayStartHour"));
				if (item != null)
				{
					ddDayStartHour.ClearSelection();
					item.Selected = true;
				}
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskDayEndHour")))
			{
				var item = ddDayEndHour.Items.FindByValue(GetParameter("TaskDayEndHour"));
				if (item != null)
				{
					ddDayEndHour.ClearSelection();
					item.Selected = true;
				}
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskFirstDayOfWeek")))
			{
				var item = WeekStart.Items.FindByValue(GetParameter("TaskFirstDayOfWeek"));
				if (item != null)
				{
					WeekStart.ClearSelection();
					item.Selected = true;
				}
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskItemHeight")))
			{
				txtItemHeight.Text = this.GetParameter("TaskItemHeight");
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskItemsPadding")))
			{
				txtItemsPadding.Text = this.GetParameter("TaskItemsPadding");
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskTodayBackgroundColor")))
			{
				// The saved CSS color is turned back into an int by Utilities.ParseRgbToArgb
				// before SetColor.
				int todayBgColor = Utilities.ParseRgbToArgb(this.GetParameter("TaskTodayBackgroundColor"));
				selectTodayBackground.SetColor(todayBgColor);
			}

			if (!string.IsNullOrEmpty(this.GetParameter("TaskHeaderTodayBackgroundColor")))
			{
				int todayHeadBgColor = Utilities.ParseRgbToArgb(this.GetParameter("TaskHeaderTodayBackgroundColor"));
				selectTodayHeaderBackground.SetColor(todayHeadBgColor);
			}
		}

		private string GetParameter(string parameterName)
		{
			// A missing key returns an empty string, which LoadTaskSettings treats as keeping the
			// control's default.
			if (calToolMangerProps.ContainsKey(parameterName))
			{
				return (string)calToolMangerProps[parameterName];
			}

			return string.Empty;
		}

		private void InitializeTaskSettings()
		{
			// Cleared first so that repeated CreateChildControls calls do not duplicate items.
			ddColumnsPerHour.Items.Clear();
			ddColumnsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_One"), "1"));
			ddColumnsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Two"), "2"));
			ddColumnsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Three"), "3"));
			ddColumnsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Four"), "4"));
			ddColumnsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Six"), "6"));
			ddColumnsPerHour.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Twelve"), "12"));

			WeekStart.Items.Clear();
			// Monday is listed first, so with no saved value it is the selection the DropDownList
			// reports by default.
			WeekStart.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Monday"), "1"));
			WeekStart.Items.Add(new ListItem(Utilities.GetLocalizedString("TaskToolPart_Sunday"), "0"));
		}

	}
}
