/*
 * Renders and reads a schedule editor: a dropdown picks hourly, daily, weekly, monthly or
 * one-time, and only the matching panel is shown with its start date and options. The checkbox
 * grids for hours, weekdays, months and month days are built in code on each load, and each is
 * kept in a dictionary keyed by the value it stands for, so the Get helpers can turn checked boxes
 * back into lists. A host either sets CurrentSettings before load, which LoadSettings applies, or
 * lets the control take its defaults from the dropdown. Validate writes error labels for the
 * active type, and GetValue packs the active panel's inputs into a TimerSettings.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.WorkflowScheduler.Helpers;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.WorkflowScheduler
{
	/// <summary>
	/// Code-behind of a user control; ASP.NET fills its protected fields from the markup's controls
	/// with matching IDs, so renaming a field needs the same change in the markup.
	/// </summary>
	public class TimeControl : UserControl
	{
		protected Panel pnlDaily;
		protected Panel pnlWeekly;
		protected Panel pnlWeeklyDays;
		protected Panel pnlMonthly;
		protected Panel pnlOneTime;
		protected Panel pnlMonthlyDays;
		protected Panel pnlMonthlyOnDays;
		protected Panel pnlMonthlyMonths;
		protected Panel pnlMonthlyOnPosition;
		protected Label lblDailyStart;
		protected Label lblDailyRecur;
		protected Label lblDailyDays;
		protected Label lblWeeklyStart;
		protected Label lblWeeklyRecur;
		protected Label lblWeeklyWeeksOn;
		protected Label lblMonthlyStart;
		protected Label lblMonthlyMonths;
		protected Label lblOneTimeStart;
		protected Label errDailyRecur;
		protected Label errWeeklyRecur;
		protected Label errWeeklyDays;
		protected Label errMonthlyMonths;
		protected Label errMonthlyDays;
		protected Label errMonthlyOn;
		protected Label errMonthlyOnDays;
		protected TextBox tbxDailyRecur;
		protected TextBox tbxWeeklyRecur;
		protected DropDownList ddlTimeTriggerType;
		protected CheckBoxList cblMonthlyOn;
		protected RadioButton rbtnMonthlyDays;
		protected RadioButton rbtnMonthlyOn;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtcDailyStart;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtcWeeklyStart;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtcMonthlyStart;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtcOneTimeStart;
		protected Label lblHourlyStart;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtcHourlyStart;
		protected Panel pnlHourly;
		protected Panel pnlHourlyHours;
		protected Label errHourlyHours;

		/// <summary>
		/// Looked up once when the control is constructed; shown in each error label whose required
		/// input is missing.
		/// </summary>
		string RequiredField = ResourceHelper.GetLocalizedString("RequiredField");
		/// <summary>
		/// Each dictionary maps a schedule value to its checkbox in a generated grid. They start
		/// empty on every request and are filled only when the matching Create method runs, so a
		/// Get helper for a grid not built this request returns an empty list.
		/// </summary>
		Dictionary<int, CheckBox> MonthlyDaysCheckBoxes = new Dictionary<int, CheckBox>();
		Dictionary<DayOfWeek, CheckBox> WeeklyDaysCheckBoxes = new Dictionary<DayOfWeek, CheckBox>();
		Dictionary<DayOfWeek, CheckBox> MonthlyOnDaysCheckBoxes = new Dictionary<DayOfWeek, CheckBox>();
		Dictionary<int, CheckBox> MonthlyMonthsCheckBoxes = new Dictionary<int, CheckBox>();
		Dictionary<int, CheckBox> HourlyHoursCheckBoxes = new Dictionary<int, CheckBox>();

		/// <summary>
		/// Optional preset: when a host assigns it before OnLoad, the control shows these settings
		/// instead of the defaults.
		/// </summary>
		internal TimerSettings CurrentSettings;

		#region Init

		/// <summary>
		/// Captions are set in code, so this has to run on every request, first requests and
		/// postbacks alike.
		/// </summary>
		private void LocalizeControls()
		{
			lblDailyStart.Text = ResourceHelper.GetLocalizedString("TimeControl_DailyStart"); ;
			lblDailyRecur.Text = ResourceHelper.GetLocalizedString("TimeControl_DailyRecur"); ;
			lblDailyDays.Text = ResourceHelper.GetLocalizedString("TimeControl_DailyDays");

			lblWeeklyStart.Text = ResourceHelper.GetLocalizedString("TimeControl_WeeklyStart");
			lblWeeklyRecur.Text = ResourceHelper.GetLocalizedString("TimeControl_WeeklyRecur"); ;
			lblWeeklyWeeksOn.Text = ResourceHelper.GetLocalizedString("TimeControl_WeeklyWeeksOn"); ;
			lblMonthlyStart.Text = ResourceHelper.GetLocalizedString("TimeControl_MonthlyStart"); ;
			lblMonthlyMonths.Text = ResourceHelper.GetLocalizedString("TimeControl_MonthlyMonths");
			lblOneTimeStart.Text = ResourceHelper.GetLocalizedString("TimeControl_OneTimeStart"); ;
			rbtnMonthlyDays.Text = ResourceHelper.GetLocalizedString("TimeControl_MonthlyDays");
			rbtnMonthlyOn.Text = ResourceHelper.GetLocalizedString("TimeControl_MonthlyOn");
		}

		/// <summary>
		/// Handlers are not kept between requests, so they are attached on every request, early
		/// enough for the change events raised later in the page life cycle.
		/// </summary>
		private void InitEvents()
		{
			ddlTimeTriggerType.SelectedIndexChanged += new EventHandler(ddlTimeTriggerType_SelectedIndexChanged);
			rbtnMonthlyDays.CheckedChanged += new EventHandler(rbtnMonthly_CheckedChanged);
			rbtnMonthlyOn.CheckedChanged += new EventHandler(rbtnMonthly_CheckedChanged);
		}

		/// <summary>
		/// Reshows the panels for the newly picked type; the value parsed is the enum name that
		/// BindSchedulerTimeTypes stored as the item value.
		/// </summary>
		void ddlTimeTriggerType_SelectedIndexChanged(object sender, EventArgs e)
		{
			TimerType scheduleType = (TimerType)Enum.Parse(typeof(TimerType), ddlTimeTriggerType.SelectedValue);
			ShowControls(scheduleType);
		}

		/// <summary>
		/// Both radios share this handler; the day-of-month grid and the weekday-plus-position pair
		/// are enabled opposite to each other, following which radio is checked.
		/// </summary>
		void rbtnMonthly_CheckedChanged(object sender, EventArgs e)
		{
			pnlMonthlyOnPosition.Enabled = pnlMonthlyOnDays.Enabled = rbtnMonthlyOn.Checked;
			pnlMonthlyDays.Enabled = rbtnMonthlyDays.Checked;
		}


		/// <summary>
		/// Captions and handlers both have to be in place before OnLoad reads the dropdown and
		/// before change events fire.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			LocalizeControls();
			InitEvents();
		}

		/// <summary>
		/// The dropdown and the position list are filled only on the first request because their
		/// items are kept across postbacks in view state. The generated checkbox grids are not
		/// kept, so they are rebuilt on every load through LoadSettings or ShowControls.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			if (!IsPostBack)
			{
				BindSchedulerTimeTypes();
				CreateMonthlyDayPosition(null);
			}

			// When a host sets CurrentSettings, it is applied on every load, including postbacks.
			// Otherwise the panels follow the selected trigger type and the start dates are set to
			// their defaults on the first request, or on a postback only when they are empty.
			if (CurrentSettings != null)
			{
				LoadSettings(CurrentSettings);
			}
			else
			{
				TimerType scheduleType = (TimerType)Enum.Parse(typeof(TimerType), ddlTimeTriggerType.SelectedValue);
				ShowControls(scheduleType);
			}

			if (IsPostBack)
			{
				//dtc forget their DateTime on postback - tell it again
				dtcHourlyStart.SelectedDate = dtcHourlyStart.SelectedDate;
				dtcDailyStart.SelectedDate = dtcDailyStart.SelectedDate;
				dtcWeeklyStart.SelectedDate = dtcWeeklyStart.SelectedDate;
				dtcMonthlyStart.SelectedDate = dtcMonthlyStart.SelectedDate;
				dtcOneTimeStart.SelectedDate = dtcOneTimeStart.SelectedDate;
			}
		}

		#endregion

		/// <summary>
		/// Each item's text is localized and its value is the TimerType name, which every
		/// Enum.Parse in this control depends on. SelectedIndex 1 makes Daily, the second item
		/// added, the default choice.
		/// </summary>
		private void BindSchedulerTimeTypes()
		{
			ddlTimeTriggerType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TimeTriggerType_Hourly"), TimerType.Hourly.ToString()));
			ddlTimeTriggerType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TimeTriggerType_Daily"), TimerType.Daily.ToString()));
			ddlTimeTriggerType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TimeTriggerType_Weekly"), TimerType.Weekly.ToString()));
			ddlTimeTriggerType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TimeTriggerType_Monthly"), TimerType.Monthly.ToString()));
			ddlTimeTriggerType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TimeTriggerType_OneTime"), TimerType.OneTime.ToString()));
			ddlTimeTriggerType.SelectedIndex = 1;
		}

		/// <summary>
		/// Shows only the panel of the given type and sets that type's default start date: always
		/// on the first request, and on a postback only when the picker is empty. The default is
		/// the next whole hour, e.g. 14:37 becomes 14:00 plus one hour, 15:00. It then rebuilds the
		/// grids the visible panel needs; the daily and one-time panels have none.
		/// </summary>
		private void ShowControls(TimerType timeScheduledType)
		{
			pnlHourly.Visible = timeScheduledType == TimerType.Hourly;
			pnlDaily.Visible = timeScheduledType == TimerType.Daily;
			pnlWeekly.Visible = timeScheduledType == TimerType.Weekly;
			pnlMonthly.Visible = timeScheduledType == TimerType.Monthly;
			pnlOneTime.Visible = timeScheduledType == TimerType.OneTime;
			switch (timeScheduledType)
			{
				case TimerType.Hourly:
					{
						if (!IsPostBack || dtcHourlyStart.IsDateEmpty)
							dtcHourlyStart.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0).AddHours(1);
						break;
					}
				case TimerType.Daily:
					{
						if (!IsPostBack || dtcDailyStart.IsDateEmpty)
							dtcDailyStart.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0).AddHours(1);
						break;
					}
				case TimerType.Weekly:
					{
						if (!IsPostBack || dtcWeeklyStart.IsDateEmpty)
							dtcWeeklyStart.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0).AddHours(1);
						break;
					}
				case TimerType.Monthly:
					{
						if (!IsPostBack || dtcMonthlyStart.IsDateEmpty)
							dtcMonthlyStart.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0).AddHours(1);
						break;
					}
				case TimerType.OneTime:
					{
						if (!IsPostBack || dtcOneTimeStart.IsDateEmpty)
							dtcOneTimeStart.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0).AddHours(1);
						break;
					}
			}

			// Grids are passed null, so no box is prechecked here; the rebuilt boxes get the same
			// IDs as on the previous request, which lets ASP.NET match posted check states to
			// them.
			if (pnlMonthly.Visible)
			{
				CreateMonthlyMonthsTable(null);
				CreateMonthlyDaysTable(null);
				CreateMonthlyOnDaysTable(null);
			}
			else if (pnlWeekly.Visible)
				CreateWeeklyDaysTable(null);
			else if (pnlHourly.Visible)
				CreateHourlyHoursTable(null);
		}


		/// <summary>
		/// Builds a 4 by 6 grid with one box per hour, keyed 0 to 23 and labelled with two digits,
		/// so key 7 reads "07". Hours run left to right across rows, so the second row starts at
		/// 06. Entries in checkHourlyHours outside 0..23 are ignored.
		/// </summary>
		private void CreateHourlyHoursTable(List<int> checkHourlyHours)
		{
			// Clearing the panel and the dictionary first lets the method run twice in one request
			// without duplicate control IDs, or an exception from Dictionary.Add on a duplicate
			// key.
			pnlHourlyHours.Controls.Clear();
			HourlyHoursCheckBoxes.Clear();
			Table table = new Table();
			table.BorderWidth = Unit.Pixel(0);
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.CssClass = "ms-authoringcontrols";
			table.Width = Unit.Percentage(100);
			TableRow row = null;
			TableCell cell = null;
			int count = 0;
			int j = 0;

			while (j < 4)
			{
				row = new TableRow();
				row.VerticalAlign = VerticalAlign.Top;
				for (int k = 0; k < 6; k++)
				{
					cell = new TableCell();
					CheckBox chk = new CheckBox();
					// The ID is derived from the key, so every rebuild produces the same ID for
					// the same hour.
					chk.ID = "cbhh" + count.ToString();
					chk.Text = count.ToString("00");
					cell.Controls.Add(chk);

					HourlyHoursCheckBoxes.Add(count, chk);
					count++;
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
				j++;
			}
			if (checkHourlyHours != null)
				foreach (int hh in checkHourlyHours)
				{
					if (HourlyHoursCheckBoxes.ContainsKey(hh))
						HourlyHoursCheckBoxes[hh].Checked = true;
				}

			pnlHourlyHours.Controls.Add(table);
		}


		/// <summary>
		/// Builds a 3 by 4 grid of month names keyed 1 to 12 and filled down the columns: row j
		/// starts at j+1 and each step right adds 3, so the first row holds 1, 4, 7 and 10 and the
		/// last row 3, 6, 9 and 12. The names come from the current culture.
		/// </summary>
		private void CreateMonthlyMonthsTable(List<int> checkMonthsMonths)
		{
			pnlMonthlyMonths.Controls.Clear();
			MonthlyMonthsCheckBoxes.Clear();
			Table table = new Table();
			table.BorderWidth = Unit.Pixel(0);
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.CssClass = "ms-authoringcontrols";
			table.Width = Unit.Percentage(100);
			TableRow row = null;
			TableCell cell = null;

			int j = 0;
			while (j < 3)
			{
				row = new TableRow();
				row.VerticalAlign = VerticalAlign.Top;
				int count = j + 1;
				for (int k = 0; k < 4; k++)
				{
					cell = new TableCell();
					CheckBox chk = new CheckBox();
					chk.ID = "cbmm" + count.ToString();
					chk.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.GetMonthName(count);
					cell.Controls.Add(chk);

					MonthlyMonthsCheckBoxes.Add(count, chk);
					count = count + 3;
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
				j++;
			}
			if (checkMonthsMonths != null)
				foreach (int mm in checkMonthsMonths)
				{
					if (MonthlyMonthsCheckBoxes.ContainsKey(mm))
						MonthlyMonthsCheckBoxes[mm].Checked = true;
				}

			pnlMonthlyMonths.Controls.Add(table);

		}

		/// <summary>
		/// Builds a 5 by 7 grid of day-of-month boxes filled down the columns: cell (j, k) gets key
		/// j+1+5k, so the first row holds 1, 6 … 31 and the second 2, 7 … 32. Keys 33 to 35 would
		/// fall in the last cells of the third to fifth rows, and those cells stay empty.
		/// </summary>
		private void CreateMonthlyDaysTable(List<int> checkMonthsDays)
		{
			pnlMonthlyDays.Controls.Clear();
			MonthlyDaysCheckBoxes.Clear();
			Table table = new Table();
			table.BorderWidth = Unit.Pixel(0);
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.CssClass = "ms-authoringcontrols";
			table.Width = Unit.Percentage(100);
			TableRow row = null;
			TableCell cell = null;

			int j = 0;
			while (j < 5)
			{
				row = new TableRow();
				row.VerticalAlign = VerticalAlign.Top;
				int count = j + 1;
				for (int k = 0; k < 7; k++)
				{
					cell = new TableCell();
					if (count < 33)
					{
						CheckBox chk = new CheckBox();
						chk.ID = "cb" +count.ToString();
						// Key 32 is labelled with the localized Timer_LastDay text instead of a
						// number.
						chk.Text = count < 32 ? count.ToString() : ResourceHelper.GetLocalizedString("Timer_LastDay");
						cell.Controls.Add(chk);
						MonthlyDaysCheckBoxes.Add(count, chk);
					}
					count = count + 5;
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
				j++;
			}
			if (checkMonthsDays != null)
				foreach (int md in checkMonthsDays)
				{
					if (MonthlyDaysCheckBoxes.ContainsKey(md))
						MonthlyDaysCheckBoxes[md].Checked = true;
				}

			pnlMonthlyDays.Controls.Add(table);

		}

		/// <summary>
		/// Builds a 2 by 4 grid holding the seven DayOfWeek values in enum order, Sunday first, and
		/// leaves the last cell of the second row empty. The index still advances on that skipped
		/// cell, but nothing is read there, so it never goes past Saturday. Keys are the DayOfWeek
		/// values and labels are the current culture's day names.
		/// </summary>
		private void CreateMonthlyOnDaysTable(List<DayOfWeek> checkMonthsOnDays)
		{
			pnlMonthlyOnDays.Controls.Clear();
			MonthlyOnDaysCheckBoxes.Clear();
			Table table = new Table();
			table.BorderWidth = Unit.Pixel(0);
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.CssClass = "ms-authoringcontrols";
			table.Width = Unit.Percentage(100);
			TableRow row = null;
			TableCell cell = null;
			Array daysOfWeek = Enum.GetValues(typeof(DayOfWeek));

			int j = 0;
			int index = 0;
			while (j < 2)
			{
				row = new TableRow();
				row.VerticalAlign = VerticalAlign.Top;
				for (int k = 0; k < 4; k++)
				{
					cell = new TableCell();
					if (j != 1 || k != 3)
					{
						CheckBox chk = new CheckBox();
						chk.ID = "cbmd" + index.ToString();
						chk.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName((DayOfWeek)daysOfWeek.GetValue(index));
						cell.Controls.Add(chk);

						MonthlyOnDaysCheckBoxes.Add((DayOfWeek)daysOfWeek.GetValue(index), chk);
					}
					index++;
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
				j++;
			}
			if (checkMonthsOnDays != null)
				foreach (DayOfWeek mod in checkMonthsOnDays)
				{
					if (MonthlyOnDaysCheckBoxes.ContainsKey(mod))
						MonthlyOnDaysCheckBoxes[mod].Checked = true;
				}

			pnlMonthlyOnDays.Controls.Add(table);

		}


		/// <summary>
		/// Uses the same layout and keying as CreateMonthlyOnDaysTable, with its own ID prefix so
		/// the IDs of the two grids never collide.
		/// </summary>
		private void CreateWeeklyDaysTable(List<DayOfWeek> checkWeeklyDays)
		{
			pnlWeeklyDays.Controls.Clear();
			WeeklyDaysCheckBoxes.Clear();
			Table table = new Table();
			table.BorderWidth = Unit.Pixel(0);
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.CssClass = "ms-authoringcontrols";
			table.Width = Unit.Percentage(100);
			TableRow row = null;
			TableCell cell = null;
			Array daysOfWeek = Enum.GetValues(typeof(DayOfWeek));

			int j = 0;
			int index = 0;
			while (j < 2)
			{
				row = new TableRow();
				row.VerticalAlign = VerticalAlign.Top;
				for (int k = 0; k < 4; k++)
				{
					cell = new TableCell();
					if (j != 1 || k != 3)
					{
						CheckBox chk = new CheckBox();
						chk.ID = "cbwd" + index.ToString();
						chk.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName((DayOfWeek)daysOfWeek.GetValue(index));
						cell.Controls.Add(chk);

						WeeklyDaysCheckBoxes.Add((DayOfWeek)daysOfWeek.GetValue(index), chk);
					}
					index++;
					row.Cells.Add(cell);
				}

				table.Rows.Add(row);
				j++;
			}

			if (checkWeeklyDays != null)
				foreach (DayOfWeek wd in checkWeeklyDays)
				{
					if (WeeklyDaysCheckBoxes.ContainsKey(wd))
						WeeklyDaysCheckBoxes[wd].Checked = true;
				}

			pnlWeeklyDays.Controls.Add(table);
		}

		/// <summary>
		/// Refills the position list with every DayPositionEnum member, using the member name as
		/// both the text and the value; GetMonthlyDayPosition parses that value back. Saved
		/// positions that have no matching item are skipped.
		/// </summary>
		private void CreateMonthlyDayPosition(List<DayPositionEnum> checkMonthlyList)
		{
			cblMonthlyOn.Items.Clear();
			foreach (DayPositionEnum dayPosition in Enum.GetValues(typeof(DayPositionEnum)))
			{
				cblMonthlyOn.Items.Add(new ListItem(dayPosition.ToString(), dayPosition.ToString()));
			}
			if (checkMonthlyList != null)
				foreach (DayPositionEnum day in checkMonthlyList)
				{
					ListItem item = cblMonthlyOn.Items.FindByValue(day.ToString());
					if (item != null)
						item.Selected = true;
				}
		}

		/// <summary>
		/// Reads the control into a new TimerSettings and fills only the fields of the selected
		/// type. If the dropdown value cannot be parsed, the exception is swallowed and TimerType
		/// keeps its initial value, which then picks the switch branch.
		/// </summary>
		public TimerSettings GetValue()
		{
			TimerSettings timerSettings = new TimerSettings();
			try
			{
				timerSettings.TimerType = (TimerType)Enum.Parse(typeof(TimerType), ddlTimeTriggerType.SelectedValue);
			}
			catch (Exception)
			{
			}
			switch (timerSettings.TimerType)
			{
				case TimerType.Hourly:
					{
						timerSettings.HourlyStartTime = dtcHourlyStart.SelectedDate;
						timerSettings.HourlyHours = GetHourlyHours();
						break;
					}
				case TimerType.Daily:
					{
						timerSettings.DailyStartTime = dtcDailyStart.SelectedDate;
						// Recurrence text that is not an integer, an empty box included, becomes
						// 1; "3" gives 3.
						timerSettings.DailyRecur = int.TryParse(tbxDailyRecur.Text, out int daysCount) ? daysCount : 1;
						break;
					}
				case TimerType.Weekly:
					{
						timerSettings.WeeklyStartTime = dtcWeeklyStart.SelectedDate;
						timerSettings.WeeklyRecur = int.TryParse(tbxWeeklyRecur.Text, out int weeksCount) ? weeksCount : 1;

						timerSettings.WeeklyDayNames = GetWeeklyDayNames();
						break;
					}
				case TimerType.Monthly:
					{
						timerSettings.MonthlyStartTime = dtcMonthlyStart.SelectedDate;
						timerSettings.MonthlyMonths = GetMonthlyMonths();
						// Only the checked monthly option's lists are read. With the day-of-month
						// radio the weekday and position fields are left untouched, and if neither
						// radio is checked IsMonthlyOn is not set at all.
						if (rbtnMonthlyDays.Checked)
						{
							timerSettings.MonthlyDays = GetMonthsDays();
							timerSettings.IsMonthlyOn = false;
						}
						else if (rbtnMonthlyOn.Checked)
						{
							timerSettings.IsMonthlyOn = true;
							timerSettings.MonthlyOnDayNames = GetMonthlyOnDayNames();
							timerSettings.MonthlyDayPosition = GetMonthlyDayPosition();
						}
						break;
					}
				case TimerType.OneTime:
					{
						timerSettings.OneTimeStartTime = dtcOneTimeStart.SelectedDate;
						break;
					}
			}

			return timerSettings;
		}

		/// <summary>
		/// Returns the keys of the checked weekday boxes, or an empty list when none is checked or
		/// the grid was not built this request. The Get helpers below work the same way on their
		/// own dictionaries.
		/// </summary>
		private List<DayOfWeek> GetWeeklyDayNames()
		{
			List<DayOfWeek> retVal = new List<DayOfWeek>();
			foreach (KeyValuePair<DayOfWeek, CheckBox> chk in WeeklyDaysCheckBoxes)
			{
				if (chk.Value.Checked)
				{
					retVal.Add(chk.Key);
				}
			}

			return retVal;
		}

		private List<DayOfWeek> GetMonthlyOnDayNames()
		{
			List<DayOfWeek> retVal = new List<DayOfWeek>();
			foreach (KeyValuePair<DayOfWeek, CheckBox> chk in MonthlyOnDaysCheckBoxes)
			{
				if (chk.Value.Checked)
				{
					retVal.Add(chk.Key);
				}
			}

			return retVal;
		}

		/// <summary>
		/// Reads the position list, whose items come from view state rather than a rebuild, and
		/// parses each selected value back to its enum member.
		/// </summary>
		private List<DayPositionEnum> GetMonthlyDayPosition()
		{
			List<DayPositionEnum> retVal = new List<DayPositionEnum>();
			foreach (ListItem chk in cblMonthlyOn.Items)
			{

				if (chk.Selected)
				{
					retVal.Add((DayPositionEnum)Enum.Parse(typeof(DayPositionEnum), chk.Value));
				}
			}

			return retVal;
		}

		private List<int> GetMonthsDays()
		{
			List<int> retVal = new List<int>();
			foreach (KeyValuePair<int, CheckBox> chk in MonthlyDaysCheckBoxes)
			{
				if (chk.Value.Checked)
				{
					retVal.Add(chk.Key);
				}
			}

			return retVal;
		}

		private List<int> GetMonthlyMonths()
		{
			List<int> retVal = new List<int>();
			foreach (KeyValuePair<int, CheckBox> chk in MonthlyMonthsCheckBoxes)
			{
				if (chk.Value.Checked)
				{
					retVal.Add(chk.Key);
				}
			}

			return retVal;
		}

		private List<int> GetHourlyHours()
		{
			List<int> retVal = new List<int>();
			foreach (KeyValuePair<int, CheckBox> chk in HourlyHoursCheckBoxes)
			{
				if (chk.Value.Checked)
				{
					retVal.Add(chk.Key);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Applies saved settings: it shows the matching panel, selects the matching dropdown item
		/// and fills that type's inputs, rebuilding its grids with the saved entries checked. Only
		/// the fields of the saved type are read.
		/// </summary>
		internal void LoadSettings(TimerSettings timerSettings)
		{
			pnlHourly.Visible = timerSettings.TimerType == TimerType.Hourly;
			pnlDaily.Visible = timerSettings.TimerType == TimerType.Daily;
			pnlWeekly.Visible = timerSettings.TimerType == TimerType.Weekly;
			pnlMonthly.Visible = timerSettings.TimerType == TimerType.Monthly;
			pnlOneTime.Visible = timerSettings.TimerType == TimerType.OneTime;

			ListItem li = ddlTimeTriggerType.Items.FindByValue(timerSettings.TimerType.ToString());
			if (li != null)
			{
				// ClearSelection comes first because a DropDownList throws when more than one item
				// is selected. If the type has no item, the dropdown keeps its current choice
				// while the panels still follow the saved type.
				ddlTimeTriggerType.ClearSelection();
				li.Selected = true;
			}

			switch (timerSettings.TimerType)
			{
				case TimerType.Hourly:
					{
						dtcHourlyStart.SelectedDate = timerSettings.HourlyStartTime;
						CreateHourlyHoursTable(timerSettings.HourlyHours);
						break;
					}
				case TimerType.Daily:
					{
						dtcDailyStart.SelectedDate = timerSettings.DailyStartTime;
						tbxDailyRecur.Text = timerSettings.DailyRecur.ToString();
						break;
					}
				case TimerType.Weekly:
					{
						dtcWeeklyStart.SelectedDate = timerSettings.WeeklyStartTime;
						tbxWeeklyRecur.Text = timerSettings.WeeklyRecur.ToString();
						CreateWeeklyDaysTable(timerSettings.WeeklyDayNames);
						break;
					}
				case TimerType.Monthly:
					{
						// The grids are rebuilt before the radios and panels are set. The two
						// options' panels are enabled opposite to each other, matching
						// rbtnMonthly_CheckedChanged.
						CreateMonthlyMonthsTable(timerSettings.MonthlyMonths);
						CreateMonthlyDaysTable(timerSettings.MonthlyDays);
						CreateMonthlyOnDaysTable(timerSettings.MonthlyOnDayNames);
						CreateMonthlyDayPosition(timerSettings.MonthlyDayPosition);

						dtcMonthlyStart.SelectedDate = timerSettings.MonthlyStartTime;
						rbtnMonthlyOn.Checked = timerSettings.IsMonthlyOn;
						pnlMonthlyOnDays.Enabled = timerSettings.IsMonthlyOn;
						pnlMonthlyOnPosition.Enabled = timerSettings.IsMonthlyOn;
						rbtnMonthlyDays.Checked = !timerSettings.IsMonthlyOn;
						pnlMonthlyDays.Enabled = !timerSettings.IsMonthlyOn;

						break;
					}
				case TimerType.OneTime:
					{
						dtcOneTimeStart.SelectedDate = timerSettings.OneTimeStartTime;
						break;
					}
			}
		}

		/// <summary>
		/// Checks only the selected type's required inputs. Each failing check writes RequiredField
		/// or a number error into its label, and each passing check clears its label, so messages
		/// from an earlier postback disappear. Every check in a branch runs even after one fails,
		/// so all problems show at once. OneTime has no checks and returns true.
		/// </summary>
		internal bool Validate()
		{
			bool isValid = true;

			// Enum.Parse throws if the dropdown value is not a TimerType name.
			TimerType scheduleType = (TimerType)Enum.Parse(typeof(TimerType), ddlTimeTriggerType.SelectedValue);
			switch (scheduleType)
			{
				case TimerType.Hourly:
					{
						if (GetHourlyHours().Count == 0)
						{
							errHourlyHours.Text = RequiredField;
							isValid = false;
						}
						else
							errHourlyHours.Text = string.Empty;
						break;
					}
				case TimerType.Daily:
					{
						var tbxValue = tbxDailyRecur.Text.Trim();
						if (string.IsNullOrEmpty(tbxValue))
						{
							errDailyRecur.Text = RequiredField;
							isValid = false;
						}
						else if (!int.TryParse(tbxDailyRecur.Text.Trim(), out var _))
						{
							errDailyRecur.Text = ResourceHelper.GetLocalizedString("Err_Number");
							isValid = false;
						}
						else
							errDailyRecur.Text = string.Empty;
						break;
					}
				case TimerType.Weekly:
					{
						if (string.IsNullOrEmpty(tbxWeeklyRecur.Text.Trim()))
						{
							errWeeklyRecur.Text = RequiredField;
							isValid = false;
						}
						else
							errWeeklyRecur.Text = string.Empty;

						if (GetWeeklyDayNames().Count == 0)
						{
							errWeeklyDays.Text = RequiredField;
							isValid = false;
						}
						else
							errWeeklyDays.Text = string.Empty;
						break;
					}
				case TimerType.Monthly:
					{
						if (GetMonthlyMonths().Count == 0)
						{
							errMonthlyMonths.Text = RequiredField;
							isValid = false;
						}
						else
							errMonthlyMonths.Text = string.Empty;

						// Only the checked monthly option is validated, and the other option's
						// labels are cleared so they show no stale errors. If neither radio is
						// checked, only the months are required.
						if (rbtnMonthlyDays.Checked)
						{
							if (GetMonthsDays().Count == 0)
							{
								errMonthlyDays.Text = RequiredField;
								isValid = false;
							}
							else
								errMonthlyDays.Text = string.Empty;

							errMonthlyOn.Text = string.Empty;
							errMonthlyOnDays.Text = string.Empty;
						}
						else if (rbtnMonthlyOn.Checked)
						{
							if (GetMonthlyOnDayNames().Count == 0)
							{
								errMonthlyOnDays.Text = RequiredField;
								isValid = false;
							}
							else
								errMonthlyOnDays.Text = string.Empty;

							if (GetMonthlyDayPosition().Count == 0)
							{
								errMonthlyOn.Text = RequiredField;
								isValid = false;
							}
							else
								errMonthlyOn.Text = string.Empty;

							errMonthlyDays.Text = string.Empty;
						}

						break;
					}
			}

			return isValid;
		}
	}
}
