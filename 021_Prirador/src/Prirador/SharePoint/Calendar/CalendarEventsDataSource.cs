using System;

namespace Prirador.SharePoint.Calendar
{
	/// <summary>
	/// The data object of the calendar event data source.
	/// </summary>
	[Serializable]
	public class CalendarEventsDataSource
	{
		/// <summary>
		/// The path to the web service of the event data source.
		/// </summary>
		public string EventsWebServicePath
		{
			get { return _EventsWebServicePath; }
			set { _EventsWebServicePath = value; }
		}

		/// <summary>
		/// The full name of the web service of the event data source. It is used to instantiate the class by name without a namespace.
		/// </summary>
		public string EventsWebServiceFullName
		{
			get { return _EventsWebServiceFullName; }
			set { _EventsWebServiceFullName = value; }
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEventsDataSource"/> class.
		/// </summary>
		public CalendarEventsDataSource()
		{
		}

		/// <summary>
		/// Initiates a new instance of the <see cref="CalendarEventsDataSource"/> class.
		/// </summary>
		/// <param name="eventsWebServicePath">The path to the web service of the event data source.</param>
		/// <param name="eventsWebServiceFullName">The full name of the web service of the event data source. It is used to instantiate the class by name without a namespace.</param>
		public CalendarEventsDataSource(string eventsWebServicePath, string eventsWebServiceFullName)
		{
			// The values are stored as given, with no check that the path or the type name
			// resolves.
			_EventsWebServicePath = eventsWebServicePath;
			_EventsWebServiceFullName = eventsWebServiceFullName;
		}

		/// <summary>
		/// Both fields start as empty strings, so a default-constructed data source never returns
		/// null. The two-argument constructor stores whatever it is given, null included.
		/// </summary>
		private string _EventsWebServicePath = string.Empty;
		private string _EventsWebServiceFullName = string.Empty;
	}
}
