using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.SharePoint.ResourceUtilizationView.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	/// <summary>
	/// Represents a collection of Time Intervals
	/// </summary>
	public class TimeIntervalCollection : IEnumerable<TimeInterval>
	{
		/// <summary>
		/// Internal list for storing the Time Intervals.
		/// </summary>
		private List<TimeInterval> _timeIntervals;
		/// <summary>
		/// Start begins at MaxValue and Finish at MinValue, so any first interval replaces both; an
		/// empty collection reports these sentinels.
		/// </summary>
		private DateTime _startTime;
		private TimeSpan _duration;
		private DateTime _end;

		/// <summary>
		/// Default Constructor
		/// </summary>
		public TimeIntervalCollection()
		{
			_timeIntervals = new List<TimeInterval>();
			_startTime = DateTime.MaxValue;
			_duration = TimeSpan.Zero;
			_end = DateTime.MinValue;
		}

		/// <summary>
		/// This constructor creates a time interval collection from a collectio of 
		/// TimeIntervals.
		/// </summary>
		/// <param name="timeIntervals">
		/// a collection of time intervals which you would like to union into a single
		/// time period.
		/// </param>
		public TimeIntervalCollection(IEnumerable<TimeInterval> timeIntervals): this()
		{
			if(timeIntervals != null)
			{
				AddRange(timeIntervals);
			}
		}

		/// <summary>
		/// Adds a TimeInterval to the collection. Any overlapping intervals will
		/// be merged.
		/// </summary>
		/// <param name="timePeriod">The time period to Add</param>
		public void Add(TimeInterval timePeriod)
		{
			// Added intervals are locked read-only, which means the caller's value can no longer
			// change what is stored.
			timePeriod.IsReadOnly = true;
			if(timePeriod.Duration < TimeSpan.Zero)
			{
				// A reversed interval is swapped so that Start is never after End.
				timePeriod = new TimeInterval(timePeriod.End, timePeriod.Start, true);
			}

			// The list stays sorted and free of overlaps, and Duration always equals the sum of
			// the stored lengths.
			for (int i = 0; i < Count; i++)
			{
				TimeInterval tp = _timeIntervals[i];
				// Because the list is sorted, an interval ending before the first stored one it
				// meets can be inserted there with no merge needed.
				if(timePeriod.End < tp.Start)
				{
					// No overlap in interval just before this one, so just insert.
					_timeIntervals.Insert(i, timePeriod);
					if(timePeriod.Start < _startTime)
						_startTime = timePeriod.Start;
					_duration += timePeriod.Duration;
					return;
				}
				// Touching ends count as overlap, since the strict comparisons let the new
				// interval and tp share a point and still merge.
				if(timePeriod.Start < tp.Start)
				{
					// The time period overlaps with current task and could also overlap 
					// with the previous tasks.

					TimeInterval? previousTask = i <= 0 ? (TimeInterval?)null : _timeIntervals[i-1];
					if(previousTask == null || timePeriod.Start > previousTask.Value.End)
					{
						// The new time period has no overlap with tasks behind it.
						// Join with current task.
						TimeInterval tp2 = tp.Union(timePeriod);
						_timeIntervals[i] = tp2;
						if(tp2.Start < _startTime)
							_startTime = tp2.Start;
						// Only the growth is added. Merging 9–11 into 10–12 gives 9–12, so
						// Duration rises by one hour.
						_duration += tp2.Duration - tp.Duration;
						if(tp2.End > _end)
							_end = tp2.End;
						if(i < Count - 1 && tp2.End >= _timeIntervals[i+1].Start)
						{
							_timeIntervals.RemoveAt(i);
							_duration -= tp2.Duration;
							Add(tp2);
						}
						return;
					}
					// The time period does overlap with a previous time period.
					// Join all three together.
					TimeInterval tp3 = previousTask.Value;
					// All three become one, so two stored lengths are taken off and the merged
					// length added. tp is removed and the merged interval replaces entry i-1.
					TimeInterval tp4 = tp.Union(tp3).Union(timePeriod);
					_timeIntervals.RemoveAt(i); // Delete task 2
					_timeIntervals[i-1] = tp4; // Replace previous this i-1 entry with new joined.

					// Start does not change here, because the earlier interval already began no
					// later than this merge.
					_duration += tp4.Duration - tp.Duration - tp3.Duration;
					if(tp4.End > _end)
						_end = tp4.End;
					if(i < Count && tp4.End >= _timeIntervals[i].Start)
					{
						_timeIntervals.RemoveAt(i-1);
						_duration -= tp4.Duration;
						Add(tp4);
					}
					return;
				}	
				// The new interval starts inside tp.
				if(timePeriod.Start < tp.End)
				{
					// The time period overlaps, but starts after the start of the interval
					// which it overlaps.  Could also overlap with intervals in front of it.
					TimeInterval? nextTask = i >= Count - 1 ? (TimeInterval?)null : _timeIntervals[i+1];
					if(nextTask == null || timePeriod.End < nextTask.Value.Start)
					{
						// No overlap with forward intervals.
						// Merge current interval with new one.
						TimeInterval tp2 = tp.Union(timePeriod);
						_timeIntervals[i] = tp2;
						_duration += tp2.Duration - tp.Duration;
						if(tp2.End > _end)
							_end = tp2.End;
						return;
					}
					// Overlap with forward interval. Merge with both current and forward interval.
					TimeInterval tp3 = nextTask.Value;
					// The next interval is absorbed into tp, entry i is removed, and the merged
					// interval takes the slot the next one moved into.
					TimeInterval tp4 = tp.Union(tp3).Union(timePeriod);
					_timeIntervals.RemoveAt(i); // Delete task 2
					_timeIntervals[i] = tp4; // Replace the forward entry, now at i, with the joined one.

					_duration += tp4.Duration - tp.Duration - tp3.Duration;
					if(tp4.End > _end)
						_end = tp4.End;
					if(i < Count - 1 && tp4.End >= _timeIntervals[i+1].Start)
					{
						_timeIntervals.RemoveAt(i);
						_duration -= tp4.Duration;
						Add(tp4);
					}
					return;
				}
			}
			// An interval that starts at or after every stored end is appended, so it also becomes
			// the latest Finish.
			_timeIntervals.Add(timePeriod);
			if(timePeriod.Start < _startTime)
				_startTime = timePeriod.Start;
			_duration += timePeriod.Duration;
			_end = timePeriod.End;
		}

		/// <summary>
		/// This is the same as calling Add(...) multiple times.
		/// </summary>
		/// <param name="timeIntervals">Collection of time intervals to add.</param>
		public void AddRange(IEnumerable<TimeInterval> timeIntervals)
		{
			foreach (var timeInterval in timeIntervals)
			{
				Add(timeInterval);
			}
		}

		#region IEnumerable<TimeInterval> Members
		/// <summary>
		/// Returns the enumerator for this class.
		/// </summary>
		public IEnumerator<TimeInterval> GetEnumerator()
		{
			return _timeIntervals.GetEnumerator();
		}
		#endregion

		#region IEnumerable Members
		/// <summary>
		/// Get enumerator
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		#endregion

		/// <summary>
		/// Returns the collection of time periods in ascending order.
		/// </summary>
		public IEnumerable<TimeInterval> Ascending
		{
			get
			{
				// The stored list is already in ascending order; this sorts a copy when enumerated
				// and does not change the list.
				return _timeIntervals.OrderBy<TimeInterval, DateTime>(delegate(TimeInterval _ti) { return _ti.Start; });
			}
		}

		/// <summary>
		/// The number of time periods in the collection.
		/// </summary>
		public int Count
		{
			get { return _timeIntervals.Count; }
		}

		/// <summary>
		/// The collection of time periods in descending order.
		/// </summary>
		public IEnumerable<TimeInterval> Descending
		{
			get
			{
				return _timeIntervals.OrderByDescending<TimeInterval, DateTime>(delegate(TimeInterval _ti) { return _ti.Start; });
			}
		}

		/// <summary>
		/// The time span of all the time periods.
		/// </summary>
		public TimeSpan Duration
		{
			get { return _duration; }
		}

		/// <summary>
		/// The latest time any of the time periods end.
		/// </summary>
		public DateTime Finish
		{
			get { return _end; }
		}

		/// <summary>
		/// Returns a TimeInterval at a particular index.
		/// </summary>
		/// <param name="index">The index of the TimeInterval to Access in the TimeIntervalCollection</param>
		/// <returns>A TimeInterval. This TimeInterval is immutable.</returns>
		public TimeInterval this[int index]
		{
			// Indexes follow ascending start order.
			get { return _timeIntervals[index]; }
		}

		/// <summary>
		/// The earliest time any of the time periods start.
		/// </summary>
		public DateTime Start
		{
			get { return _startTime; }
		}
	}
}
