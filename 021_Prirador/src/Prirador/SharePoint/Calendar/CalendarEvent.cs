using System;
using System.Globalization;

namespace Prirador.SharePoint.Calendar
{
	/// <summary>
	/// The data object of a calendar event
	/// </summary>
	public sealed class CalendarEvent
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
			// Dates are held as strings, so nothing here parses or checks their format or their
			// order.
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
		/// Additional properties of the event from various event sources
		/// </summary>
		public object Extensions
		{
			get { return _Extensions; }
			set { _Extensions = value; }
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEvent"/> class.
		/// </summary>
		public CalendarEvent()
		{
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		public CalendarEvent(string title, string startDate, string endDate)
		{
			// Constructors without a uid keep the generated GUID from the field initializer. Any
			// field they do not set keeps its initializer default.
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		public CalendarEvent(string title, string startDate, string endDate, string description)
		{
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		public CalendarEvent(string title, string startDate, string endDate, string description, bool isAllDay)
		{
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEvent"/> class.
		/// </summary>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		/// <param name="extensions">Additional properties of the event from various event sources.</param>
		public CalendarEvent(string title, string startDate, string endDate, string description, bool isAllDay, object extensions)
		{
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
			_Extensions = extensions;
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEvent"/> class.
		/// </summary>
		/// <param name="uid">The unique event identifier.</param>
		/// <param name="title">The event name.</param>
		/// <param name="startDate">The event start date.</param>
		/// <param name="endDate">The event end date.</param>
		/// <param name="description">The event description.</param>
		/// <param name="isAllDay">True if this is an all-day event, otherwise false.</param>
		/// <param name="extensions">Additional properties of the event from various event sources.</param>
		public CalendarEvent(string uid, string title, string startDate, string endDate, string description, bool isAllDay, object extensions)
		{
			// The uid is stored as given, so null or duplicate identifiers are possible when
			// callers pass them.
			_Uid = uid;
			_Title = title;
			_StartDate = startDate;
			_EndDate = endDate;
			_Description = description;
			_IsAllDay = isAllDay;
			_Extensions = extensions;
		}

		/// <summary>
		/// Every instance gets a fresh GUID string unless a constructor or the setter replaces it.
		/// Only the constructor that takes a uid overrides this default.
		/// </summary>
		private string _Uid = Guid.NewGuid().ToString();
		private string _Title = string.Empty;
		/// <summary>
		/// The default start is the local time when the object is created, written with the
		/// invariant culture so the digits and separators do not vary with the thread culture.
		/// Single-digit month, day, hour, minute and second have no leading zero. For example, 5
		/// March 2024 at 09:07:03 becomes "2024.3.5.9.7.3".
		/// </summary>
		private string _StartDate = DateTime.Now.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture);
		/// <summary>
		/// Start and end defaults are each taken from their own DateTime.Now call, so they can
		/// differ slightly. The end can also land on a later second than the start.
		/// </summary>
		private string _EndDate = DateTime.Now.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture);
		private string _Description = string.Empty;
		private bool _IsAllDay = false;
		/// <summary>
		/// Extensions stays null unless a constructor or the setter supplies it, so readers must
		/// handle null.
		/// </summary>
		private object _Extensions = null;
	}
}
