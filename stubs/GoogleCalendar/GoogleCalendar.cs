// Stand-in for the Google Calendar API v3 client library (Google.Apis.Calendar.v3, .Data). Google's service
// cannot be reached from here: Execute() of every request refuses with GoogleApiException. Called members only.
using System;
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// Resource methods drop their calendar id, event id and body, and list filters are stored but
    /// never read, since Execute throws first; the real client builds its request from all of them.
    /// </summary>
    public class EventDateTime { public string Date { get; set; } public string DateTimeRaw { get; set; } public string TimeZone { get; set; } }
    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public string RecurringEventId { get; set; }
        public IList<string> Recurrence { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }
    public class Events { public IList<Event> Items { get; set; } }
    public class CalendarListEntry { public string Id { get; set; } public string Summary { get; set; } }
    public class CalendarList { public IList<CalendarListEntry> Items { get; set; } }
    public class Calendar { public string Id { get; set; } public string Summary { get; set; } public string TimeZone { get; set; } }
}

namespace Google.Apis.Calendar.v3
{
    using Google.Apis.Calendar.v3.Data;

    public class Request<T>
    {
        public T Execute() { throw new Google.GoogleApiException("calendar", "Google Calendar cannot be reached from here."); }
    }

    public class EventsResource
    {
        public class ListRequest : Request<Events>
        {
            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public bool? ShowDeleted { get; set; }
            public bool? SingleEvents { get; set; }
        }
        public class InstancesRequest : ListRequest { }
        public ListRequest List(string calendarId) { return new ListRequest(); }
        public InstancesRequest Instances(string calendarId, string eventId) { return new InstancesRequest(); }
        public Request<Event> Get(string calendarId, string eventId) { return new Request<Event>(); }
        public Request<Event> Update(Event body, string calendarId, string eventId) { return new Request<Event>(); }
        public Request<Event> Insert(Event body, string calendarId) { return new Request<Event>(); }
        public Request<string> Delete(string calendarId, string eventId) { return new Request<string>(); }
    }

    public class CalendarListResource { public Request<CalendarList> List() { return new Request<CalendarList>(); } }
    public class CalendarsResource { public Request<Data.Calendar> Get(string calendarId) { return new Request<Data.Calendar>(); } }

    public class CalendarService
    {
        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
            public const string CalendarEvents = "https://www.googleapis.com/auth/calendar.events";
        }
        /// <summary>
        /// The initializer is ignored, whereas the real service takes its credentials and
        /// application name from it.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer) { }
        public EventsResource Events { get; } = new EventsResource();
        public CalendarListResource CalendarList { get; } = new CalendarListResource();
        public CalendarsResource Calendars { get; } = new CalendarsResource();
    }
}
