using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
  /// <summary>
  /// Represents a repeating work time schedule, specifying availability specific to one particular day, rather
  /// than a list of individual excluded dates. The working hours of each day are supplied by a provider delegate.
  /// </summary>
  public class WorkTimeSchedule
  {
    /// <summary>
    /// The name of the schedule.
    /// </summary>
    private string name;

    /// <summary>
    /// A delegate to provide a TimeIntervalCollection on a per-day basis.
    /// </summary>
    private WorkTimeScheduleProvider dayCalendarProvider;

    /// <summary>
    /// The single standard schedule (excluding weekends).
    /// </summary>
    private static WorkTimeSchedule standardSchedule;

    /// <summary>
    /// The schedule with 24 working hours per day, Monday through Friday.
    /// </summary>
    private static WorkTimeSchedule twentyFourSevenSchedule;

    /// <summary>
    /// The cache for the day calendar.
    /// </summary>
    private static Dictionary<DateTime, TimeIntervalCollection> dayCalendarCache = new Dictionary<DateTime, TimeIntervalCollection>();

    /// <summary>
    /// The search cache for the day calendar.
    /// </summary>
    private static Dictionary<DateTime, TimeIntervalCollection> dayCalendarSearchCache = new Dictionary<DateTime, TimeIntervalCollection>();

    /// <summary>
    /// The maximum amount of time to search when deciding whether or not to break from the method.
    /// </summary>
    public static TimeSpan SearchBreakTimeSpan = TimeSpan.FromDays(3650);

    /// <summary>
    /// Whether the caching of timespans is enabled.
    /// </summary>
    private bool cachingEnabled = true;

    /// <summary>
    /// A GUID used for internal purposes only.
    /// </summary>
    private Guid hashGuid = Guid.NewGuid();

    /// <summary>
    /// The cache of computed time intervals.
    /// </summary>
    private Dictionary<HashRecord, ReadOnlyCollection<TimeInterval>> intervalCache = new Dictionary<HashRecord, ReadOnlyCollection<TimeInterval>>();

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkTimeSchedule"/> class.
    /// </summary>
    /// <param name="calendarName">The name of the calendar.</param>
    /// <param name="calendarProvider">The calendar provider.</param>
    public WorkTimeSchedule(string calendarName, WorkTimeScheduleProvider calendarProvider)
    {
      // The null check runs before any field is set, so a schedule never exists without a
      // provider; the parameter name reported in the exception is the field name rather than the
      // argument name.
      if (calendarProvider == null)
      {
        throw new ArgumentNullException("dayCalendarProvider", "The specified CalendarProvider delegate cannot be null.");
      }
      this.Name = calendarName;
      this.WorkTimeScheduleProvider = calendarProvider;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the calendar cache is enabled.
    /// </summary>
    public bool IsCachingEnabled
    {
      get { return this.cachingEnabled; }
      set
      {
        this.cachingEnabled = value;
        // Turning caching off also empties the interval cache, so re-enabling it later starts from
        // nothing rather than serving results computed before.
        if (!this.IsCachingEnabled)
        {
          this.ClearCache();
        }
      }
    }

    /// <summary>
    /// Gets the name of the schedule.  This is primarily for display purposes.
    /// </summary>
    public string Name
    {
      get { return this.name; }
      internal set { this.name = value; }
    }

    /// <summary>
    /// Gets the 24x5 schedule.  This schedule is 5 days a week, Monday through Friday,
    /// 24 hours per day.
    /// </summary>
    public static WorkTimeSchedule Schedule24X5
    {
      get
      {
        // Lazy creation with no locking; two threads reaching this together could each build a
        // schedule, and the loser's instance would carry a different hashGuid.
        if (twentyFourSevenSchedule == null)
        {
          twentyFourSevenSchedule = new WorkTimeSchedule("24X5 Schedule", new WorkTimeScheduleProvider(_24X5Schedule));
        }
        return twentyFourSevenSchedule;
      }
    }

    /// <summary>
    /// Gets the standard schedule.  This schedule is 5 days a week, Monday through Friday,
    /// 8 hours per day from 8am to 4pm.
    /// </summary>
    public static WorkTimeSchedule Schedule8X5
    {
      get
      {
        if (standardSchedule == null)
        {
          // Built once and shared, so every caller using the standard schedule shares one interval
          // cache.
          standardSchedule = new WorkTimeSchedule("8X5 Schedule", new WorkTimeScheduleProvider(_8X524Schedule));
        }
        return standardSchedule;
      }
    }

    /// <summary>
    /// Gets the work time schedule provider.
    /// </summary>
    public WorkTimeScheduleProvider WorkTimeScheduleProvider
    {
      get { return this.dayCalendarProvider; }
      internal set { this.dayCalendarProvider = value; }
    }

    /// <summary>
    /// The provides HashRecord which is useable internally as a key for caching purposes.
    /// </summary>
    private struct HashRecord : IComparable<HashRecord>
    {
      /// <summary>
      /// Specified start date for the hashing record.
      /// </summary>
      private DateTime start;

      /// <summary>
      /// Specified time span for the hashing record.
      /// </summary>
      private TimeSpan ts;

      /// <summary>
      /// Specified schedules for the hashing record.
      /// </summary>
      private WorkTimeSchedule[] subtractSchedules;

      /// <summary>
      /// Break timespan for the hashing record.
      /// </summary>
      private TimeSpan breakTimeSpan;

      /// <summary>
      /// Specifies whether the search runs forwards.
      /// </summary>
      private bool forwards;

      /// <summary>
      /// Initializes a new instance of the <see cref="HashRecord"/> struct.
      /// </summary>
      public HashRecord(DateTime start, TimeSpan ts, WorkTimeSchedule[] subtractSchedules, TimeSpan breakTimeSpan, bool forwards)
      {
        this.start = start;
        this.ts = ts;
        this.subtractSchedules = subtractSchedules;
        this.breakTimeSpan = breakTimeSpan;
        this.forwards = forwards;
      }

      /// <summary>
      /// Compares the current object with another object of the same type.
      /// </summary>
      /// <param name="other">An object to compare with this object.</param>
      /// <returns>
      /// A 32-bit signed integer that indicates the relative order of the objects being compared. The return value has the following meanings: Value Meaning Less than zero This object is less than the <paramref name="other"/> parameter.Zero This object is equal to <paramref name="other"/>. Greater than zero This object is greater than <paramref name="other"/>.
      /// </returns>
      public int CompareTo(HashRecord other)
      {
        // Fields are compared in a fixed order (start, effort, subtract schedules, break span,
        // direction) and the first difference decides the result.
        int result = 0;

        if (result == 0)
        {
          result = this.start.CompareTo(other.start);
        }
        if (result == 0)
        {
          result = this.ts.CompareTo(other.ts);
        }
        // When either side has a null subtract array the schedules are not compared at all, so a
        // null array and a non-empty one can compare equal if every other field matches.
        if (result == 0 && this.subtractSchedules != null && other.subtractSchedules != null)
        {
          result = this.subtractSchedules.Length.CompareTo(other.subtractSchedules.Length);
          if (result == 0)
          {
            for (int i = 0; i < this.subtractSchedules.Length; i++)
            {
              WorkTimeSchedule wts = this.subtractSchedules[i];
              WorkTimeSchedule wtsOther = other.subtractSchedules[i];
              // Schedules are matched by identity: the per-instance hashGuid gives two distinct
              // schedules a stable order even when they share a name and provider.
              if (!object.ReferenceEquals(wts, wtsOther))
              {
                if (wts != null && wtsOther != null)
                {
                  result = wts.hashGuid.CompareTo(wtsOther.hashGuid);
                }
                else
                {
                  // A null entry sorts before a non-null one.
                  result = wts != null ? 1 : -1;
                }
                if (result != 0)
                {
                  break;
                }
              }
            }
          }
        }
        if (result == 0)
        {
          result = this.breakTimeSpan.CompareTo(other.breakTimeSpan);
        }
        if (result == 0)
        {
          result = this.forwards.CompareTo(other.forwards);
        }
        return result;
      }
    }

    /// <summary>
    /// Returns ReadOnlyCollection of TimeInterval objects which represent the working hours specified both by this
    /// WorkTimeSchedule and any additional sibling WorkTimeSchedule objects.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="requiredWorkEffort">The work effort required (positive TimeSpan).</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <param name="maxSearchEffort">The amount of work effort which can be exerted to satisfy the requiriements. Set this to TimeSpan.Zero to ignore it.</param>
    /// <param name="forwards">Whether we are searching forward, or backward.</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    private ReadOnlyCollection<TimeInterval> GetTimeIntervals(DateTime from, TimeSpan requiredWorkEffort, WorkTimeSchedule[] subtractSchedules, TimeSpan maxSearchEffort, bool forwards)
    {
      if (requiredWorkEffort < TimeSpan.Zero)
      {
        throw new ArgumentOutOfRangeException("requiredWorkEffort", "Required work effort must be a positive TimeSpan.");
      }
      if (maxSearchEffort < TimeSpan.Zero)
      {
        throw new ArgumentOutOfRangeException("maxSearchEffort", "Maximum search effort must be a positive TimeSpan.");
      }

      // Check the cache.
      HashRecord? hashRecord = !this.IsCachingEnabled ? null : (HashRecord?)new HashRecord(from, requiredWorkEffort, subtractSchedules, maxSearchEffort, forwards);
      // The cache is a Dictionary, so lookup goes through the struct's default Equals and
      // GetHashCode, which compare the subtract array by reference; CompareTo plays no part in the
      // lookup.
      if (hashRecord != null)
      {
        HashRecord key = (HashRecord)hashRecord;
        if (this.intervalCache.ContainsKey(key))
        {
          return this.intervalCache[key];
        }
      }

      // Not cached so actually need to do the work.
      List<TimeInterval> intervals = new List<TimeInterval>();
      TimeSpan remainingWorkEffort = requiredWorkEffort;
      // The window runs forwards from the start for a forward search and backwards for a backward
      // one, so a backward window's Start is its later end. For example, from Friday 12:00 with a
      // 3650-day limit the backward window covers the ten years before Friday noon.
      TimeInterval maxSearchWindow = new TimeInterval(from, forwards ? maxSearchEffort : -maxSearchEffort);
      bool finished = false;
      // A search that would step past the ends of the DateTime range returns an empty result at
      // once rather than overflow.
      if ((forwards && from < DateTime.MaxValue) || (!forwards && from > DateTime.MinValue))
      {
        // The loop starts at midnight of the start day, so intervals earlier that day (forwards)
        // or later that day (backwards) are trimmed by the window checks below.
        for (DateTime calDay = from.Date; remainingWorkEffort >= TimeSpan.Zero; calDay = calDay.AddDays(forwards ? 1d : -1d))
        {
          // These guards stop AddDays from overflowing at the ends of the DateTime range and stop
          // the search once whole days pass beyond the search limit.
          if (forwards && calDay > DateTime.MaxValue.AddDays(-1)) break;
          if (!forwards && calDay == DateTime.MinValue) break;
          if (forwards && (calDay - from) > maxSearchEffort) break;
          // Going backwards the day is measured from its end, so a day that only partly lies
          // inside the limit is still visited.
          if (!forwards && (from - calDay.AddDays(1)) > maxSearchEffort) break;

          // A null result means the schedule has no working time that day, such as weekends in the
          // built-in schedules.
          TimeIntervalCollection dayIntervals = this.WorkTimeScheduleProvider(calDay);

          // If this schedule doesn't implement this day, then don't bother and just skip to the next day.
          if (dayIntervals != null)
          {
            // No provider may return intervals that leave its own day; this rule keeps each day's
            // work self-contained and ordered.
            if (calDay > DateTime.MaxValue.AddDays(-1)) break;

            // Sanity check that all intervals for this day are actually on this day.
            if (dayIntervals.Start < calDay || dayIntervals.Finish > calDay.AddDays(1))
            {
              throw new InvalidOperationException("CalendarProvider must provide time intervals that start and finish on the specified date.");
            }

            // Iterate through each time interval (forwards or backwards), taking however much we need.
            foreach (TimeInterval interval in (forwards ? dayIntervals.Ascending : dayIntervals.Descending))
            {
              // If this interval finishes before the start, then skip it.
              if (forwards && interval.End <= maxSearchWindow.Start) continue;
              // Backwards, intervals that start at or after the search point are skipped; the one
              // straddling it is clipped by the intersection below.
              if (!forwards && interval.Start >= maxSearchWindow.Start) continue;

              // No overlap with the search window ends the search.
              TimeInterval? actualInterval = interval.Intersect(maxSearchWindow);
              // Once an interval lies wholly past the search limit, later intervals lie even
              // further out, so the whole search ends.
              if (actualInterval == null)
              {
                finished = true;
                break;
              }

              List<TimeInterval> intervalsToProcess = new List<TimeInterval>() { (TimeInterval)actualInterval };
              if (subtractSchedules != null)
              {
                foreach (WorkTimeSchedule subtractSchedule in subtractSchedules)
                {
                  if (subtractSchedule != null)
                  {
                    List<TimeInterval> newIntervalsToProcess = new List<TimeInterval>();
                    foreach (TimeInterval intervalToProcess in intervalsToProcess)
                    {
                      // Each piece is replaced by the working time the subtract schedule has
                      // inside it, so only time working in both schedules is kept. The effort is
                      // unlimited and the window is the piece's own length, so the whole piece is
                      // covered.
                      foreach (TimeInterval instanceSubInterval in subtractSchedule.GetTimeIntervals(intervalToProcess.Start, TimeSpan.MaxValue, null, intervalToProcess.Duration >= TimeSpan.Zero ? intervalToProcess.Duration : -intervalToProcess.Duration, forwards))
                      {
                        newIntervalsToProcess.Add(instanceSubInterval);
                      }
                    }
                    // Each subtract schedule further narrows what the previous one left.
                    intervalsToProcess = newIntervalsToProcess;
                  }
                }
              }


              foreach (TimeInterval instanceInterval in intervalsToProcess)
              {
                TimeInterval newInterval = instanceInterval;
                // Zero-length pieces add nothing when work is needed and are dropped early.
                if (newInterval.Duration == TimeSpan.Zero && requiredWorkEffort > TimeSpan.Zero)
                {
                  continue;
                }
                // Check that the duration will fit.
                if ((forwards && newInterval.Duration > remainingWorkEffort) || (!forwards && newInterval.Duration < -remainingWorkEffort))
                {
                  // The last piece is cut to what is still needed, keeping the sign of the
                  // direction. For example, with 3 hours left and a 4-hour piece from 8:00,
                  // forwards keeps 8:00 to 11:00.
                  newInterval.Duration = (newInterval.Duration >= TimeSpan.Zero) ? remainingWorkEffort : -remainingWorkEffort;
                }
                // Do not bother adding 0 duration results unless there is no work effort required.
                if (newInterval.Duration != TimeSpan.Zero || requiredWorkEffort == TimeSpan.Zero)
                {
                  // A zero effort request keeps the first piece even at zero length, so callers
                  // can read the start of the next working period from it.
                  intervals.Add(newInterval);
                }

                // Take away this from the remaining required work effort.
                remainingWorkEffort -= (forwards ? newInterval.Duration : -newInterval.Duration);

                // We have all we need.
                if (requiredWorkEffort == TimeSpan.Zero || remainingWorkEffort == TimeSpan.Zero)
                {
                  finished = true;
                  break;
                }
              }

              if (finished) break;
            }

            if (finished) break;
          }
        }
      }

      ReadOnlyCollection<TimeInterval> ic = new ReadOnlyCollection<TimeInterval>(intervals);

      // Cache the result, and return it.
      {
        // A result is cached even when the search ended early without finding all the effort, so
        // later calls with the same key get the same partial answer.
        if (hashRecord != null)
        {
          HashRecord key = (HashRecord)hashRecord;
          this.intervalCache.Add(key, ic);
        }

        return ic;
      }
    }

    /// <summary>
    /// Clears the cache for this work time schedule.
    /// </summary>
    internal void ClearCache()
    {
      this.intervalCache.Clear();
    }

    /// <summary>
    /// Returns the previous start of working time period, given the specified date.  This is exclusive, so if you pass an exact working time start time, it will find the previous one.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <returns>The resulting DateTime.</returns>
    internal DateTime GetPreviousStartOfWorking(DateTime from)
    {
      return this.GetPreviousStartOfWorking(from, null);
    }
    
    /// <summary>
    /// Returns the previous start of working time period, given the specified date.  This is exclusive, so if you pass an exact working time start time, it will find the previous one.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>The resulting DateTime.</returns>
    internal DateTime GetPreviousStartOfWorking(DateTime from, WorkTimeSchedule[] subtractSchedules)
    {
      ReadOnlyCollection<TimeInterval> intervals = this.FromToBackGetAllWorkingTime(from, TimeSpan.Zero, subtractSchedules);
      if (intervals.Count > 0)
      {
        // Backwards, the first piece found is the latest working period before the start point.
        return intervals[0].Start;
      }
      else
      {
        return DateTime.MinValue;
      }
    }

    /// <summary>
    /// Returns the next start of working time period, given the specified date.  This is exclusive, so if you pass an exact working time start time, it will find the next one.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <returns>The resulting DateTime.</returns>
    internal DateTime GetNextStartOfWorking(DateTime from)
    {
      return this.GetNextStartOfWorking(from, null);
    }

    /// <summary>
    /// Returns the next start of working time period, given the specified date.  This is exclusive, so if you pass an exact working time start time, it will find the next one.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>The resulting DateTime.</returns>
    internal DateTime GetNextStartOfWorking(DateTime from, WorkTimeSchedule[] subtractSchedules)
    {
      ReadOnlyCollection<TimeInterval> intervals = this.FromToForwardGetAllWorkingTime(from, TimeSpan.Zero, subtractSchedules);
      if (intervals.Count > 0)
      {
        return intervals[0].Start;
      }
      else
      {
        return DateTime.MaxValue;
      }
    }

    /// <summary>
    /// Returns a TimeIntervalCollection from the WorkTimeSchedule based on this WorkTimeSchedule as well as all sibling WorkTimeSchedules.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="requiredWorkEffort">The work effort required (positive TimeSpan).</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    internal ReadOnlyCollection<TimeInterval> FromToForwardGetAllWorkingTime(DateTime from, TimeSpan requiredWorkEffort)
    {
      return this.FromToForwardGetAllWorkingTime(from, requiredWorkEffort, null);
    }

    /// <summary>
    /// Returns a TimeIntervalCollection from the WorkTimeSchedule based on this WorkTimeSchedule as well as all sibling WorkTimeSchedules.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="requiredWorkEffort">The work effort required (positive TimeSpan).</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    internal ReadOnlyCollection<TimeInterval> FromToForwardGetAllWorkingTime(DateTime from, TimeSpan requiredWorkEffort, WorkTimeSchedule[] subtractSchedules)
    {
      return this.FromToForwardGetAllWorkingTime(from, requiredWorkEffort, subtractSchedules, SearchBreakTimeSpan);
    }

    /// <summary>
    /// Returns a TimeIntervalCollection from the WorkTimeSchedule based on this WorkTimeSchedule as well as all sibling WorkTimeSchedules.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="requiredWorkEffort">The work effort required (positive TimeSpan).</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <param name="maxSearchEffort">The amount of work effort which can be exerted to satisfy the requiriements. Set this to TimeSpan.Zero to ignore it.</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    internal ReadOnlyCollection<TimeInterval> FromToForwardGetAllWorkingTime(DateTime from, TimeSpan requiredWorkEffort, WorkTimeSchedule[] subtractSchedules, TimeSpan maxSearchEffort)
    {
      return this.GetTimeIntervals(from, requiredWorkEffort, subtractSchedules, maxSearchEffort, true);
    }

    /// <summary>
    /// Returns a TimeIntervalCollection from the WorkTimeSchedule based on this WorkTimeSchedule as well as all sibling WorkTimeSchedules.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="requiredWorkEffort">The work effort required (positive TimeSpan).</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    internal ReadOnlyCollection<TimeInterval> FromToBackGetAllWorkingTime(DateTime from, TimeSpan requiredWorkEffort)
    {
      return this.FromToBackGetAllWorkingTime(from, requiredWorkEffort, null);
    }

    /// <summary>
    /// Returns a TimeIntervalCollection from the WorkTimeSchedule based on this WorkTimeSchedule as well as all sibling WorkTimeSchedules.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="remainingWorkTime">The work effort required (positive TimeSpan).</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    internal ReadOnlyCollection<TimeInterval> FromToBackGetAllWorkingTime(DateTime from, TimeSpan remainingWorkTime, WorkTimeSchedule[] subtractSchedules)
    {
      return this.FromToBackGetAllWorkingTime(from, remainingWorkTime, subtractSchedules, SearchBreakTimeSpan);
    }

    /// <summary>
    /// Returns a TimeIntervalCollection from the WorkTimeSchedule based on this WorkTimeSchedule as well as all sibling WorkTimeSchedules.
    /// </summary>
    /// <param name="from">The date on which to start.</param>
    /// <param name="remainingWorkTime">The work effort required (positive TimeSpan).</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <param name="maxSearchEffort">The amount of work effort which can be exerted to satisfy the requiriements. Set this to TimeSpan.Zero to ignore it.</param>
    /// <returns>A ReadOnlyCollection of TimeInterval objects which represent the working hours.</returns>
    internal ReadOnlyCollection<TimeInterval> FromToBackGetAllWorkingTime(DateTime from, TimeSpan remainingWorkTime, WorkTimeSchedule[] subtractSchedules, TimeSpan maxSearchEffort)
    {
      return this.GetTimeIntervals(from, remainingWorkTime, subtractSchedules, maxSearchEffort, false);
    }

    /// <summary>
    /// The day calendar.
    /// </summary>
    /// <param name="day">The day to check.</param>
    /// <returns>The result of the calendar.</returns>
    internal static TimeIntervalCollection _8X524Schedule(DateTime day)
    {
      day = day.Date;

      // This cache is static and is never cleared, so it grows with each distinct day asked for;
      // weekends are cached as null as well.
      if (!dayCalendarCache.ContainsKey(day))
      {
        if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
        {
          TimeIntervalCollection wd = new TimeIntervalCollection();
          // Weekdays hold one interval from 8:00 to 16:00.
          wd.Add(new TimeInterval(day.AddHours(8), TimeSpan.FromHours(8)));
          dayCalendarCache.Add(day, wd);
        }
        else
        {
          dayCalendarCache.Add(day, null);
        }
      }
      return dayCalendarCache[day];
    }

    /// <summary>
    /// Returns the duration between two DateTimes.
    /// </summary>
    /// <param name="from">The start time to consider.</param>
    /// <param name="to">The end time to consider.</param>
    /// <returns>The duration between the two DateTimes.</returns>
    internal TimeSpan Between(DateTime from, DateTime to)
    {
      return this.Between(from, to, null);
    }

    /// <summary>
    /// Returns the duration between two DateTimes.
    /// </summary>
    /// <param name="from">The start time to consider.</param>
    /// <param name="to">The end time to consider.</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>The duration between the two DateTimes.</returns>
    internal TimeSpan Between(DateTime from, DateTime to, WorkTimeSchedule[] subtractSchedules)
    {
      // The search limit is the span between the two dates with unlimited effort, so all working
      // time in the range is summed; a "to" before "from" gives a negative span and is rejected.
      TimeIntervalCollection tic = new TimeIntervalCollection(this.FromToForwardGetAllWorkingTime(from, TimeSpan.MaxValue, subtractSchedules, to - from));
      return tic.Duration;
    }

    /// <summary>
    /// Gets the finish DateTime of a working time period with the specified start date and required working time duration while also excluding a collection of WorkTimeSchedules.
    /// </summary>
    /// <param name="start">The start time to consider.</param>
    /// <param name="requiredTicks">The ticks to add to the start.</param>
    /// <returns>The result of adding X ticks to the start date.</returns>
    internal DateTime FinishTimeForWorkTime(DateTime start, TimeSpan requiredTicks)
    {
      return this.FinishTimeForWorkTime(start, requiredTicks, null);
    }

    /// <summary>
    /// Gets the finish DateTime of a working time period with the specified start date and required working time duration while also excluding a collection of WorkTimeSchedules.
    /// </summary>
    /// <param name="start">The start time to consider.</param>
    /// <param name="requiredTicks">The ticks to add to the start.</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>The result of adding X ticks to the start date.</returns>
    internal DateTime FinishTimeForWorkTime(DateTime start, TimeSpan requiredTicks, WorkTimeSchedule[] subtractSchedules)
    {
      // The finish is the end of the last piece; the pieces must add up to the required time, so
      // the finish falls inside a working period.
      TimeIntervalCollection tic = new TimeIntervalCollection(this.FromToForwardGetAllWorkingTime(start, requiredTicks, subtractSchedules));
      return tic.Finish;
    }

    /// <summary>
    /// Gets the start DateTime of a working time period with the specified finish date and required working time duration while also excluding a collection of WorkTimeSchedules.
    /// </summary>
    /// <param name="finish">The end time to consider.</param>
    /// <param name="requiredTicks">TimeSpan - the ticks to add to the and end.</param>
    /// <returns>The start time of a working time period with the specified finish date and required working time duration</returns>
    internal DateTime StartTimeForWorkTime(DateTime finish, TimeSpan requiredTicks)
    {
      return this.StartTimeForWorkTime(finish, requiredTicks, null);
    }

    /// <summary>
    /// Gets the start DateTime of a working time period with the specified finish date and required working time duration while also excluding a collection of WorkTimeSchedules.
    /// </summary>
    /// <param name="finish">The end time to consider.</param>
    /// <param name="requiredTicks">TimeSpan - the ticks to add to the and end.</param>
    /// <param name="subtractSchedules">A collection of WorkTimeSchedules which specify additional times that must be excluded.</param>
    /// <returns>The start time of a working time period with the specified finish date and required working time duration</returns>
    internal DateTime StartTimeForWorkTime(DateTime finish, TimeSpan requiredTicks, WorkTimeSchedule[] subtractSchedules)
    {
      // Searching backwards from the finish, the earliest piece found marks the start.
      TimeIntervalCollection tic = new TimeIntervalCollection(this.FromToBackGetAllWorkingTime(finish, requiredTicks, subtractSchedules));
      return tic.Start;
    }

    /// <summary>
    /// Returns the name of the schedule.
    /// </summary>
    /// <returns>The schedule name.</returns>
    public override string ToString()
    {
      if (this.Name == null)
      {
        return string.Empty;
      }
      else
      {
        return this.Name.ToString();
      }
    }

    /// <summary>
    /// The day calendar.
    /// </summary>
    /// <param name="day">The day to check.</param>
    /// <returns>The result of the calendar.</returns>
    internal static TimeIntervalCollection _24X5Schedule(DateTime day)
    {
      day = day.Date;

      if (!dayCalendarSearchCache.ContainsKey(day))
      {
        if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
        {
          TimeIntervalCollection wd = new TimeIntervalCollection();
          // Each weekday is one interval from midnight to the next midnight, which still passes
          // the rule that intervals end on their own day.
          wd.Add(new TimeInterval(day.Date, TimeSpan.FromDays(1)));
          dayCalendarSearchCache.Add(day, wd);
        }
        else
        {
          dayCalendarSearchCache.Add(day, null);
        }
      }
      return dayCalendarSearchCache[day];
    }
  }
}
