// Compile stand-in for the Google Data API client (Google.GData.Client, Google.GData.Calendar,
// Google.GData.Extensions). Google's calendar feeds cannot be reached from here: every request to the
// service is refused with GDataRequestException. Called members only. Not the Google library.
using System;
using System.Collections.Generic;

namespace Google.GData.Client
{
    /// <summary>
    /// Entries and the extension types are plain holders with no Atom XML behind them, unlike the
    /// real client, which reads and writes feeds; Update, Delete, Query and Insert all throw
    /// through Refuse before anything is sent.
    /// </summary>
    public class GDataRequestException : Exception { public GDataRequestException(string message) : base(message) { } }

    public class AtomTextConstruct { public string Text { get; set; } }

    public class AtomEntry
    {
        public AtomTextConstruct Title { get; } = new AtomTextConstruct();
        public Uri SelfUri { get; set; }
        public bool ReadOnly { get; set; }
        public void Update() { GoogleService.Refuse(); }
        public void Delete() { GoogleService.Refuse(); }
    }

    public class AtomFeed { public List<AtomEntry> Entries { get; } = new List<AtomEntry>(); }

    public class FeedQuery
    {
        public FeedQuery() { }
        public FeedQuery(string uri) { Uri = new Uri(uri); }
        public Uri Uri { get; set; }
        public int NumberToRetrieve { get; set; }
    }

    public class GoogleService
    {
        public GoogleService(string applicationName) { ApplicationName = applicationName; }
        public string ApplicationName { get; }
        /// <summary>
        /// The credentials are dropped here, whereas the real GoogleService keeps them to sign in
        /// on later requests.
        /// </summary>
        public void setUserCredentials(string username, string password) { }
        internal static void Refuse() { throw new GDataRequestException("Google Calendar cannot be reached from this host (stand-in)."); }
    }
}

namespace Google.GData.Extensions
{
    public class EventStatus { public string Value { get; set; } }
    public class Recurrence { public string Value { get; set; } }
    public class Where { public string ValueString { get; set; } }

    public class When
    {
        public When() { }
        public When(DateTime start, DateTime end, bool allDay) { StartTime = start; EndTime = end; AllDay = allDay; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool AllDay { get; set; }
    }
}

namespace Google.GData.Calendar
{
    using Google.GData.Client;
    using Google.GData.Extensions;

    public class CalendarEntry : AtomEntry { }
    public class CalendarFeed : AtomFeed { }
    public class EventFeed : AtomFeed { }
    public class CalendarQuery : FeedQuery { }

    public class EventQuery : FeedQuery
    {
        public EventQuery(string uri) : base(uri) { }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime RecurrenceStart { get; set; }
        public DateTime RecurrenceEnd { get; set; }
    }

    public class EventEntry : AtomEntry
    {
        public EventEntry() { }
        public EventEntry(string title) { Title.Text = title; }
        public string EventId { get; set; }
        public EventStatus Status { get; set; } = new EventStatus();
        public Recurrence Recurrence { get; set; }
        public List<When> Times { get; } = new List<When>();
        public List<Where> Locations { get; } = new List<Where>();
    }

    public class CalendarService : GoogleService
    {
        public CalendarService(string applicationName) : base(applicationName) { }
        public EventFeed Query(EventQuery query) { Refuse(); return null; }
        public CalendarFeed Query(CalendarQuery query) { Refuse(); return null; }
        public EventEntry Insert(Uri feedUri, EventEntry entry) { Refuse(); return null; }
    }
}
