using System;
using System.Globalization;

namespace Prirador.SharePoint.Calendar
{
	/// <summary>
	/// The data object of a calendar event from various event sources.
	/// </summary>
	public sealed class MultiSourceCalendarEvent
	{
		/// <summary>
		/// The unique event identifier
		/// </summary>
		public string Uid
		{
			get { return _Uid; }
			set { _Uid = value; }
		}

		/// <summary>
		/// The event name
		/// </summary>
		public string Title
		{
			get { return _Title; }
			set { _Title = value; }
		}

		/// <summary>
		/// The event start date
		/// </summary>
		public string StartDate
		{
			// The dates are plain strings, and this class neither validates them nor converts them
			// between time zones.
			get { return _StartDate; }
			set { _StartDate = value; }
		}

		/// <summary>
		/// The event end date
		/// </summary>
		public string EndDate
		{
			get { return _EndDate; }
			set { _EndDate = value; }
		}

		/// <summary>
		/// The event description
		/// </summary>
		public string Description
		{
			get { return _Description; }
			set { _Description = value; }
		}

		/// <summary>
		/// True if this is an all-day event, otherwise false
		/// </summary>
		public bool IsAllDay
		{
			get { return _IsAllDay; }
			set { _IsAllDay = value; }
		}

		/// <summary>
		/// The unique identifier of the source
		/// </summary>
		public string SourceUid
		{
			get { return _SourceUid; }
			set { _SourceUid = value; }
		}

		/// <summary>
		/// Additional properties of the event from various event sources
		/// </summary>
		public object Extensions
		{
			get { return _Extensions; }
			set { _Extensions = value; }
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		public MultiSourceCalendarEvent()
		{
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		public MultiSourceCalendarEvent(string title, string startDate, string endDate)
		{
			// Constructors without sourceUid leave SourceUid as an empty string.
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		public MultiSourceCalendarEvent(string title, string startDate, string endDate, string description)
		{
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		public MultiSourceCalendarEvent(string title, string startDate, string endDate, string description, bool isAllDay)
		{
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		/// <param name="extensions">Additional properties of the event from various event sources.</param>
		public MultiSourceCalendarEvent(string title, string startDate, string endDate, string description, bool isAllDay, object extensions)
		{
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
			_Extensions = extensions;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		/// <param name="sourceUid">The unique identifier of the source.</param>
		/// <param name="extensions">Additional properties of the event from various event sources.</param>
		public MultiSourceCalendarEvent(string title, string startDate, string endDate, string description, bool isAllDay, string sourceUid, object extensions)
		{
			// The seven-argument constructor sets SourceUid but not Uid, so the event keeps its
			// generated GUID.
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
			_Extensions = extensions;
			_SourceUid = sourceUid;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="MultiSourceCalendarEvent"/> class.
		/// </summary>
		/// <param name="uid">The unique event identifier.</param>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		/// <param name="sourceUid">The unique identifier of the source.</param>
		/// <param name="extensions">Additional properties of the event from various event sources.</param>
		public MultiSourceCalendarEvent(string uid, string title, string startDate, string endDate, string description, bool isAllDay, string sourceUid, object extensions)
		{
			// The uid and sourceUid are stored unchecked, so the pair is only distinct if callers
			// make it so.
			_Uid = uid;
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
			_SourceUid = sourceUid;
			_Extensions = extensions;
		}

		/// <summary>
		/// Each new instance gets its own GUID string unless the uid constructor or the setter
		/// replaces it.
		/// </summary>
		private string _Uid = Guid.NewGuid().ToString();
		private string _Title = string.Empty;
		/// <summary>
		/// The start defaults to the creation-time local clock in the invariant, unpadded
		/// "yyyy.M.d.H.m.s" form. For example, 5 March 2024 at 09:07:03 becomes "2024.3.5.9.7.3".
		/// </summary>
		private string _StartDate = DateTime.Now.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture);
		/// <summary>
		/// This is a separate DateTime.Now call from the start default, so the default end can be a
		/// second later than the start.
		/// </summary>
		private string _EndDate = DateTime.Now.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture);
		private string _Description = string.Empty;
		private bool _IsAllDay = false;
		/// <summary>
		/// SourceUid defaults to an empty string rather than null. Only the seven- and
		/// eight-argument constructors set it.
		/// </summary>
		private string _SourceUid = string.Empty;
		/// <summary>
		/// Extensions stays null unless supplied, so consumers must check for null before using it.
		/// </summary>
		private object _Extensions = null;
	}
}
