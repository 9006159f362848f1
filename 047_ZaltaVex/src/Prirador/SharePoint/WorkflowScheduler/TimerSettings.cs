using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;

namespace Prirador.SharePoint.WorkflowScheduler
{
	/// <summary>
	/// Schedule settings stored as XML; only the values for the chosen TimerType are read when the
	/// next run is worked out.
	/// </summary>
	public class TimerSettings
	{
		#region Serializable Properties

		/// <summary>
		/// Timer type
		/// </summary>
		public TimerType TimerType { get; set; }

		#region Hourly values
		/// <summary>
		/// Hourly start time
		/// </summary>
        [XmlElement(DataType = "dateTime")]
		public DateTime HourlyStartTime { get; set; }
		/// <summary>
		/// Hours of Day to recure in
		/// </summary>
		public List<Int32> HourlyHours { get; set; }
		#endregion

		#region Daily values
		/// <summary>
		/// Start time for daily timer
		/// </summary>
        [XmlElement(DataType = "dateTime")]
		public DateTime DailyStartTime { get; set; }
		/// <summary>
		/// Days to recure in
		/// </summary>
		public int DailyRecur { get; set; }
		#endregion

		#region Weekly values
		/// <summary>
		/// Start time for weekly timer
		/// </summary>
        [XmlElement(DataType = "dateTime")]
		public DateTime WeeklyStartTime { get; set; }
		/// <summary>
		/// Weeks to recure in
		/// </summary>
		public int WeeklyRecur { get; set; }
		/// <summary>
		/// Name of days to execute timer job
		/// </summary>
		public List<DayOfWeek> WeeklyDayNames { get; set; }
		#endregion

		#region Monthly values
        [XmlElement(DataType = "dateTime")]
		public DateTime MonthlyStartTime { get; set; }
		/// <summary>
		/// Months to recur in
		/// </summary>
		public List<int> MonthlyMonths { get; set; }
		/// <summary>
		/// Days to recur in
		/// </summary>
		public List<int> MonthlyDays { get; set; }
		/// <summary>
		/// Position of month day to recur in
		/// First, Second, Third, etc.
		/// </summary>
		public List<DayPositionEnum> MonthlyDayPosition { get; set; }
		/// <summary>
		/// Day Name to recur in.
		/// </summary>
		public List<DayOfWeek> MonthlyOnDayNames { get; set; }
		/// <summary>
		/// Should monthly ON be used.
		/// </summary>
		public bool IsMonthlyOn { get; set; }
		#endregion

		#region One time values
		/// <summary>
		/// Date to execute job
		/// </summary>
        [XmlElement(DataType = "dateTime")]
		public DateTime OneTimeStartTime { get; set; }
		#endregion

		#endregion

		/// <summary>
		/// Calculates next job execution time based on current time
		/// </summary>
		/// <param name="currentTime">Current time of the job's OnTimerRun event</param>
		/// <returns>Next execution time</returns>
		internal DateTime GetNextRunTime(DateTime currentTime)
		{
			DateTime nextStartTime;
			switch (TimerType)
			{
				case Prirador.SharePoint.WorkflowScheduler.TimerType.Hourly:
					nextStartTime = GetHourlyStartTime(currentTime);
					break;
				case Prirador.SharePoint.WorkflowScheduler.TimerType.Daily:
					nextStartTime = GetDailyStartTime(currentTime);
					break;
				case Prirador.SharePoint.WorkflowScheduler.TimerType.Weekly:
					nextStartTime = GetWeeklyStartTime(currentTime);
					break;
				case Prirador.SharePoint.WorkflowScheduler.TimerType.Monthly:
					nextStartTime = GetMonthlyStartTime(currentTime);
					break;
				case Prirador.SharePoint.WorkflowScheduler.TimerType.OneTime:
					nextStartTime = GetOneTimeStartTime(currentTime);
					break;
				default:
					// An unknown type yields DateTime.MinValue, the same value that marks a
					// one-time job that has already passed.
					nextStartTime = new DateTime();
					break;
			}

			return nextStartTime;
		}

		private DateTime GetHourlyStartTime(DateTime currentTime)
		{
			// Steps one hour at a time from the start time. An empty hour list never ends the
			// loop, and a start far in the past means many steps.
			DateTime nextValidHourlyTime = this.HourlyStartTime;

			// Repeat until execution is scheduled in future on one of the selected hours
			while (!this.HourlyHours.Contains(nextValidHourlyTime.Hour) || DateTime.Compare(nextValidHourlyTime, currentTime) < 0)
			{
				nextValidHourlyTime = nextValidHourlyTime.AddHours(1);
			}

			return nextValidHourlyTime;
		}

		private DateTime GetDailyStartTime(DateTime currentTime)
		{
			// DailyRecur must be positive, otherwise the loop never ends. For example, a start on
			// the 1st at 08:00, recur 3, and now the 5th at 09:00 give the 7th at 08:00.
			DateTime nextValidDailyTime = this.DailyStartTime;

			// add days until start time is after current time - increasing by the 'recur' number of days
			while (DateTime.Compare(nextValidDailyTime, currentTime) < 0)
			{
				nextValidDailyTime = nextValidDailyTime.AddDays(this.DailyRecur);
			}

			return nextValidDailyTime;
		}

		private DateTime GetWeeklyStartTime(DateTime currentTime)
		{
			DateTime nextValidWeeklyTime = WeeklyStartTime;

			// Repeat until next execution time is after current time
			// and weekly names contain the next execution date
			while (nextValidWeeklyTime.CompareTo(currentTime) < 0 || !this.WeeklyDayNames.Contains(nextValidWeeklyTime.DayOfWeek))
			{
				// Add days by 1 day
				nextValidWeeklyTime = nextValidWeeklyTime.AddDays(1);

				// Skip weeks based on recur for the weekly timer properties
				if (this.WeeklyRecur > 1)
				{
					// The week border follows the current thread culture, so the same settings can
					// give different dates under different cultures.
					DayOfWeek StartDayOfWeek = System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek;
					DayOfWeek CurrentWeeklyTime = nextValidWeeklyTime.DayOfWeek;
					if (StartDayOfWeek == CurrentWeeklyTime)
					{
						// a new week starts, jump over the weeks between recurrences
						nextValidWeeklyTime = nextValidWeeklyTime.AddDays(7 * (WeeklyRecur - 1));
					}
				}
			}

			return nextValidWeeklyTime;
		}

		private DateTime GetMonthlyStartTime(DateTime currentTime)
		{
			DateTime nextValidMonthlyTime = MonthlyStartTime;

			// If option is ON then set date, otherwise set day and months.
			if (this.IsMonthlyOn)
			{
				// Option: ON
				// Find next date that corresponds to the Month filters, Day Name Filters, and
				// Day Position filters
				bool exitLoop = true;

				// Moves one day at a time, keeping the time of day. If the filters never match,
				// for example with empty lists, the loop never ends.
				while (exitLoop)
				{
					// compare dates - nextValidMonthlyTime needs to be greater
					if (DateTime.Compare(nextValidMonthlyTime, currentTime) > 0)
					{
						// Selected ON - Day Name
						if (this.MonthlyMonths.Contains(nextValidMonthlyTime.Month) &&
							this.MonthlyOnDayNames.Contains(nextValidMonthlyTime.DayOfWeek))
						{
							// Get list of day position for the month
							List<DayPositionEnum> days = GetDayPositionList(nextValidMonthlyTime);

							// if list contains the day position
							if (days.Intersect(this.MonthlyDayPosition).ToList().Count > 0)
							{
								exitLoop = false;
							}
						}
					}

					if (exitLoop)
					{
						// Add one day
						nextValidMonthlyTime = nextValidMonthlyTime.AddDays(1);
					}
				}
			}
			else
			{
				// Option: OFF
				
				// Find a date that is after current time, and corresponds to the month filters
				// and day filters until we find a valid scheduled time.
				bool exit = false;
				while (!exit)
				{
					// nextValidMonthlyTime after current time and contains the month filter
					if (DateTime.Compare(nextValidMonthlyTime, currentTime) > 0 && this.MonthlyMonths.Contains(nextValidMonthlyTime.Month))
					{
						// nextValidMonthlyTime contains the day, or the last day
						if (this.MonthlyDays.Contains(nextValidMonthlyTime.Day) || (this.MonthlyDays.Contains(32) && (DateTime.DaysInMonth(nextValidMonthlyTime.Year, nextValidMonthlyTime.Month) == nextValidMonthlyTime.Day)))
						{
							exit = true;
						}
					}

					if (!exit)
					{
						nextValidMonthlyTime = nextValidMonthlyTime.AddDays(1);
					}
				}
			}

			return nextValidMonthlyTime;
		}

		/// <summary>
		/// Gets Day Position - ie. First, Second, Last vs 1, 2 or 3 - for the day
		/// Day position corresponds to DayPositionEnum
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		private List<DayPositionEnum> GetDayPositionList(DateTime dateTime)
		{
			List<DayPositionEnum> days = new List<DayPositionEnum>();
			int ctr = 0, matchFirst = 0;
			int year = dateTime.Year;
			int month = dateTime.Month;
			DateTime currentTime = new DateTime(year, month, 1);

			// Start at beginning of month, and loop through until last day in the month.
			for (int c = 0; c < DateTime.DaysInMonth(dateTime.Year, dateTime.Month); c++)
			{
				if (currentTime.DayOfWeek == dateTime.DayOfWeek)
				{
					ctr = ctr + 1;
				}

				if (currentTime.Day == dateTime.Day)
				{
					matchFirst = ctr;
				}

				currentTime = currentTime.AddDays(1);
			}

			// A fifth occurrence is always the last one, because no month holds six of the same
			// weekday.
			switch (matchFirst)
			{
				case 1:
					days.Add(DayPositionEnum.First);
					break;
				case 2:
					days.Add(DayPositionEnum.Second);
					break;
				case 3:
					days.Add(DayPositionEnum.Third);
					break;
				case 4:
					days.Add(DayPositionEnum.Fourth);
					// the fourth day is also the last one when the month holds only four of them
					if (ctr == matchFirst)
					{
						days.Add(DayPositionEnum.Last);
					}
					break;
				case 5:
					days.Add(DayPositionEnum.Last);
					break;
			}

			return days;
		}

		private DateTime GetOneTimeStartTime(DateTime currentTime)
		{
			// if onetime date is greater than current time - return onetime date
			if (DateTime.Compare(OneTimeStartTime, currentTime) >= 0)
			{
				return OneTimeStartTime;
			}
			else
			{
				return new DateTime();
			}
		}

		#region Serialization
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
			using (StringWriter text = new StringWriter(sb))
			{
				serializer.Serialize(text, this);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns null if the XML root is not a TimerSettings. Malformed XML throws
		/// InvalidOperationException.
		/// </summary>
		public static TimerSettings CreateFromString(string xml)
		{
			System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(TimerSettings));
			TimerSettings settings = xs.Deserialize(new StringReader(xml)) as TimerSettings;
			return settings;
		}


		#endregion
	}


}
