using System;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	/// <summary>
	/// Represents an immutable time interval given a starting point and duration. The interval 
	/// can be negative in duration.
	/// <seealso cref="System.DateTime"/>.
	/// </summary>
	public struct TimeInterval :
		IEquatable<TimeInterval>,
		IComparable<TimeInterval>
	{
		#region Fields (4)

		private DateTime _start;
		private TimeSpan _duration;
		private DateTime _end;
		private bool _readOnly;

		#endregion

		#region Constructors (3)

		/// <summary>
		/// Creates a new instance of TimeInterval starting at <paramref name="start"/> and lasting 
		/// for <paramref name="duration"/> time.
		/// </summary>
		/// <remarks>
		/// Duration parameter has an upper limit defined by DateTime.Max and a lower limit defined by DateTime.Min
		/// so if duration parameter causes going beyond these limits, the duration is then limited to the limit
		/// reached.
		/// <seealso cref="TimeInterval(DateTime, DateTime)" />
		/// </remarks>
		/// <param name="start">Beginning of the interval.</param>
		/// <param name="duration">Duration of the interval.</param>
		public TimeInterval (DateTime start, TimeSpan duration) : this(start, duration, false) { }
		/// <summary>
		/// Creates a new instance of TimeInterval starting at <paramref name="start"/> and end
		/// at <paramref name="end"/>
		/// </summary>
		/// <param name="start">Beginning of the interval.</param>
		/// <param name="end">Ending of the interval.</param>
		public TimeInterval (DateTime start, DateTime end) : this(start, end - start){}

		/// <summary>
		/// Constructor for 'internal' stuff.
		/// </summary>
		internal TimeInterval (DateTime start, DateTime end, bool lockInterval) 
			: this(start, end-start, lockInterval) { }

		/// <summary>
		/// Do the actual .ctor stuff
		/// </summary>
		internal TimeInterval (DateTime start, TimeSpan duration, bool lockInterval)
			: this()
		{
			// Clamps the duration so Start.Add never goes past DateTime.MaxValue or below
			// MinValue, which would throw; a start one day before MaxValue with a two-day duration
			// keeps one day.
			if (duration > TimeSpan.Zero && duration > DateTime.MaxValue - start)
			{
				duration = DateTime.MaxValue - start;
			}
			else if (duration < TimeSpan.Zero && duration < DateTime.MinValue - start)
			{
				duration = DateTime.MinValue - start;
			}

			// End is cached here, so every setter that changes Start or Duration must also
			// recompute _end.
			_start = start;
			_duration = duration;
			_end = start.Add (duration);
			// The read-only flag is set last, after the fields are assigned, because the
			// constructor itself writes the fields directly.
			IsReadOnly = lockInterval;
		}

		#endregion

		#region Properties (3)

		/// <summary>
		/// Gets or sets whether the time interval can be changed.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _readOnly; }
			set { _readOnly = value; }
		}

		/// <summary>
		/// Starting point of the Time Interval.
		/// </summary>
		[CategoryAttribute ("Content")]
		public DateTime Start
		{
			get { return _start; }
			set
			{
				if (this.IsReadOnly)
					throw new Exception ("IsReadOnly");

				if (value != _start)
				{
					_start = value;
					// End moves with Start because the duration is kept fixed, and this addition
					// is not clamped the way Duration is.
					_end = _start.Add (_duration);
				}
			}
		}

		/// <summary>
		/// Duration of the interval. This can be negative meaning a negative 'durationness'.
		/// </summary>
		[CategoryAttribute ("Content")]
		public TimeSpan Duration
		{
			get { return _duration; }
			set
			{
				// The Duration setter has no IsReadOnly check, so End and Duration can still
				// change on a locked interval.
				if (value > TimeSpan.Zero && value > DateTime.MaxValue - _start)
				{
					value = DateTime.MaxValue - _start;
				}
				else if(value < TimeSpan.Zero && value < DateTime.MinValue - _start)
				{
					value = DateTime.MinValue - _start;
				}

				if (value != _duration)
				{
					_duration = value;
					_end = _start.Add (_duration);
				}
			}
		}

		/// <summary>
		/// Returns the end of the interval. Can be after or before the Start point of the 
		/// interval, depending on the Duration.
		/// </summary>
		[CategoryAttribute ("Content")]
		public DateTime End
		{
			get { return _end; }
			set
			{
				if (this.IsReadOnly)
					throw new Exception ("IsReadOnly");

				// The new End is turned into a duration and clamped by the Duration setter, so the
				// stored End can differ from the value given.
				Duration = value - Start;
			}
		}

		#endregion

		#region Methods (8)

		/// <summary>
		/// Returns if <paramref name="other"/> is exactly aligned with this TimeInterval.
		/// </summary>
		public bool Equals(TimeInterval other)
		{
			// Equality uses Start and Duration only; IsReadOnly is ignored.
			return this.Start.Equals(other.Start) && this.Duration.Equals(other.Duration);
		}

		/// <summary>
		/// Like DateTime.CompareTo(object) - this to TimeInterval, negative if less than
		/// <paramref name="other"/>, 0 if equal to <paramref name="other"/>, positive if
		/// greater than <paramref name="other"/>.
		/// </summary>
		public int CompareTo(TimeInterval other)
		{
			// Orders by Start only, so two intervals with the same start compare as 0 even when
			// their durations differ.
			return this.Start.CompareTo(other.Start);
		}

		/// <summary>
		/// Returns the intersection(a) <see cref="TimeInterval"/> of this and <paramref name="other"/>. 
		/// Return value is null if the TimeIntervals don't intersect.(a) "The intersection (or meet) of 
		/// two sets A and B is the largest set that is contained in both A and B." from Wikipedia.org.
		/// </summary>
		public TimeInterval? Intersect(TimeInterval other)
		{
			// A negative interval is turned around first so every comparison below works on a
			// low-to-high range.
			DateTime leftStart = IsPositive(this) ? this.Start : this.End;
			DateTime leftEnd   = IsPositive(this) ? this.End   : this.Start;

			DateTime rightStart = IsPositive(other) ? other.Start : other.End;
			DateTime rightEnd   = IsPositive(other) ? other.End   : other.Start;

			// Touching endpoints count as an overlap and give a zero-length result rather than
			// null.
			if (leftStart > rightEnd || leftEnd < rightStart)
				return null;

			DateTime newStart = (leftStart > rightStart) ? leftStart : rightStart;
			DateTime newEnd   = (leftEnd   < rightEnd)   ? leftEnd   : rightEnd;

			// When both inputs share a sign the result keeps it; when they differ it is built
			// backwards and so is negative.
			if (IsPositive(this) == IsPositive(other))
				return new TimeInterval(newStart, newEnd);

			return new TimeInterval(newEnd, newStart);
		}

		private bool IsPositive(TimeInterval time)
		{
			return time.Duration >= TimeSpan.Zero;
		}

		/// <summary>
		/// Returns the 'union'(u) of this <see cref="TimeInterval"/> and <paramref name="other"/>. 
		/// "The union (or join) of two sets A and B is the smallest set that contains all the 
		/// elements of A and all the elements of B." - from Wikipedia
		/// </summary>
		public TimeInterval Union(TimeInterval other)
		{
			DateTime leftStart = IsPositive(this) ? this.Start : this.End;
			DateTime leftEnd   = IsPositive(this) ? this.End   : this.Start;

			DateTime rightStart = IsPositive(other) ? other.Start : other.End;
			DateTime rightEnd   = IsPositive(other) ? other.End   : other.Start;

			// The smallest low bound and the largest high bound are taken, so a gap between the
			// two inputs is part of the union.
			DateTime newStart = (leftStart < rightStart) ? leftStart : rightStart;
			DateTime newEnd   = (leftEnd > rightEnd )    ? leftEnd   : rightEnd; 

			if (IsPositive(this) == IsPositive(other))
				return new TimeInterval(newStart, newEnd);

			return new TimeInterval(newEnd, newStart);
		}

		#endregion
	}
}
