// Stand-in for the Exchange Web Services Managed API (Microsoft.Exchange.WebServices.Data): one in-memory
// Exchange server, whatever the service URL, holding each mailbox's calendar and a directory of mailboxes
// that ResolveName searches. A host seeds it from App_Data\exchange.xml when it has one:
// <exchange><mailbox name="" address="" /><appointment id="" subject="" start="" end="" mailbox="" organizer="" /></exchange>.
// Called members only. Not Exchange.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum WellKnownFolderName { Calendar, Inbox, PublicFoldersRoot }
    public enum ItemTraversal { Shallow, SoftDeleted, Associated }
    public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
    public enum MeetingResponseType { Unknown, Organizer, Tentative, Accept, Decline, NoResponseReceived }
    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }
    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
    public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Day, Weekday, WeekendDay }
    public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }
    public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }

    public class ServiceResponseException : Exception { public ServiceResponseException(string message) : base(message) { } }

    public partial class ExchangeService
    {
        /// <summary>The stand-in server's directory: the mailboxes ResolveName finds.</summary>
        public static readonly List<EmailAddress> Directory = new List<EmailAddress>();
        /// <summary>Every saved appointment, as last saved.</summary>
        internal static readonly List<Appointment> Store = new List<Appointment>();

        static ExchangeService()
        {
            var seed = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "exchange.xml");
            if (!System.IO.File.Exists(seed)) return;
            var root = System.Xml.Linq.XElement.Load(seed);
            foreach (var m in root.Elements("mailbox"))
                Directory.Add(new EmailAddress((string)m.Attribute("name"), (string)m.Attribute("address")));
            foreach (var a in root.Elements("appointment"))
                Store.Add(new Appointment(null)
                {
                    Id = new ItemId((string)a.Attribute("id") ?? Guid.NewGuid().ToString("N")), Subject = (string)a.Attribute("subject"),
                    Start = (DateTime)a.Attribute("start"), End = (DateTime)a.Attribute("end"),
                    Folder = new FolderId(WellKnownFolderName.Calendar, string.IsNullOrEmpty((string)a.Attribute("mailbox")) ? null : new Mailbox((string)a.Attribute("mailbox"))).Key,
                    Organizer = new EmailAddress((string)a.Attribute("organizer"), (string)a.Attribute("organizer"))
                });
        }

        public ExchangeService(ExchangeVersion version) { RequestedServerVersion = version; }
        public ExchangeVersion RequestedServerVersion { get; }
        public Uri Url { get; set; }
        public ICredentials Credentials { get; set; }

        public FindItemsResults<Appointment> FindAppointments(WellKnownFolderName folder, CalendarView view) { return FindAppointments(new FolderId(folder), view); }

        /// <summary>The folder's appointments that overlap the view's range.</summary>
        public FindItemsResults<Appointment> FindAppointments(FolderId folder, CalendarView view)
        {
            // Stored items come back as they are, with recurring masters included and never
            // expanded into occurrences. A CalendarView search in Exchange returns the single
            // items, occurrences and exceptions in the range instead of the masters. Copies are
            // returned, so changes reach the store only through Save, Update or a response.
            lock (Store)
                return new FindItemsResults<Appointment>(Store.Where(a => a.Folder == folder.Key && a.Start <= view.EndDate && a.End >= view.StartDate).Select(a => a.Copy(this)));
        }

        /// <summary>Items here always carry all their properties.</summary>
        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet) { }

        /// <summary>Directory entries whose name or address begins with the text (case-insensitive).</summary>
        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation location, bool returnContactDetails)
        {
            // The search location and returnContactDetails are ignored. Only the directory list is
            // searched, by prefix of name or address, and contacts are never consulted, unlike in
            // Exchange, which honours the location.
            lock (Directory)
                return new NameResolutionCollection(Directory.Where(m => (m.Name ?? "").StartsWith(nameToResolve ?? "", StringComparison.OrdinalIgnoreCase) || (m.Address ?? "").StartsWith(nameToResolve ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(m => new NameResolution(m)));
        }
    }

    public partial class PropertySet { public static readonly PropertySet FirstClassProperties = new PropertySet(); }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate) { StartDate = startDate; EndDate = endDate; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public ItemTraversal Traversal { get; set; }
    }

    public class FindItemsResults<T>
    {
        internal FindItemsResults(IEnumerable<T> items) { Items = new Collection<T>(items.ToList()); }
        public Collection<T> Items { get; }
        public int TotalCount { get { return Items.Count; } }
    }

    public class Mailbox
    {
        public Mailbox(string address) { Address = address; }
        public string Address { get; set; }
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName) { FolderName = folderName; }
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(folderName) { Mailbox = mailbox; }
        public WellKnownFolderName FolderName { get; }
        public Mailbox Mailbox { get; }
        internal string Key { get { return FolderName + "/" + (Mailbox == null ? "" : Mailbox.Address.ToLowerInvariant()); } }
        public static implicit operator FolderId(WellKnownFolderName folderName) { return new FolderId(folderName); }
    }

    public abstract class ServiceId
    {
        protected ServiceId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
    }

    public class ItemId : ServiceId { public ItemId(string uniqueId) : base(uniqueId) { } }

    public class MessageBody
    {
        public string Text { get; set; }
        public static implicit operator MessageBody(string text) { return new MessageBody { Text = text }; }
        public static implicit operator string(MessageBody body) { return body == null ? null : body.Text; }
    }

    public class EmailAddress
    {
        public EmailAddress() { }
        public EmailAddress(string name, string address) { Name = name; Address = address; }
        public string Name { get; set; }
        public string Address { get; set; }
        public override string ToString() { return Name ?? Address; }
    }

    public class Attendee : EmailAddress { public Attendee(string address) : base(null, address) { } }

    public class AttendeeCollection : IEnumerable<Attendee>
    {
        private readonly List<Attendee> items = new List<Attendee>();
        public int Count { get { return items.Count; } }
        public Attendee Add(string smtpAddress) { var attendee = new Attendee(smtpAddress); items.Add(attendee); return attendee; }
        public void Clear() { items.Clear(); }
        public IEnumerator<Attendee> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        internal AttendeeCollection Copy() { var copy = new AttendeeCollection(); copy.items.AddRange(items); return copy; }
    }

    public class NameResolution
    {
        internal NameResolution(EmailAddress mailbox) { Mailbox = mailbox; }
        public EmailAddress Mailbox { get; }
    }

    public class NameResolutionCollection : IEnumerable<NameResolution>
    {
        private readonly List<NameResolution> items;
        internal NameResolutionCollection(IEnumerable<NameResolution> items) { this.items = items.ToList(); }
        public int Count { get { return items.Count; } }
        public NameResolution this[int index] { get { return items[index]; } }
        public IEnumerator<NameResolution> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class OccurrenceInfo
    {
        internal OccurrenceInfo(DateTime start, DateTime end) { Start = start; End = end; }
        public DateTime Start { get; }
        public DateTime End { get; }
    }

    public abstract partial class Item
    {
        protected Item(ExchangeService service) { Service = service; }
        public ExchangeService Service { get; internal set; }
        public ItemId Id { get; internal set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
    }

    public partial class Appointment : Item
    {
        internal string Folder;

        public Appointment(ExchangeService service) : base(service) { }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public bool IsAllDayEvent { get; set; }
        public Sensitivity Sensitivity { get; set; }
        public AppointmentType AppointmentType { get; set; }
        public bool IsRecurring { get { return AppointmentType != AppointmentType.Single; } }
        public Recurrence Recurrence { get; set; }
        /// <summary>
        /// Both properties give the appointment's own start and end, so a series' first and last
        /// occurrences look the same here. Exchange reports the series' actual first and last
        /// occurrences.
        /// </summary>
        public OccurrenceInfo FirstOccurrence { get { return Recurrence == null ? null : new OccurrenceInfo(Start, End); } }
        public OccurrenceInfo LastOccurrence { get { return Recurrence == null ? null : new OccurrenceInfo(Start, End); } }
        public bool IsResponseRequested { get; set; }
        public MeetingResponseType MyResponseType { get; set; }
        public DateTime AppointmentReplyTime { get; private set; }
        public EmailAddress Organizer { get; set; } = new EmailAddress();
        public DateTime DateTimeCreated { get; private set; }
        public DateTime LastModifiedTime { get; private set; }
        public string LastModifiedName { get; private set; }
        public AttendeeCollection RequiredAttendees { get; private set; } = new AttendeeCollection();
        public AttendeeCollection OptionalAttendees { get; private set; } = new AttendeeCollection();
        public AttendeeCollection Resources { get; private set; } = new AttendeeCollection();

        public static Appointment Bind(ExchangeService service, ItemId id)
        {
            lock (ExchangeService.Store)
            {
                var stored = ExchangeService.Store.FirstOrDefault(a => a.Id.UniqueId == id.UniqueId);
                if (stored == null) throw new ServiceResponseException("The specified object was not found in the store.");
                return stored.Copy(service);
            }
        }

        /// <summary>Only a series' own master (an appointment with a recurrence) binds; others throw, as Exchange does.</summary>
        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId occurrenceId)
        {
            // Occurrences are never stored, so an occurrence's id fails here with not found. In
            // Exchange, that id is exactly what this call takes, and the call returns the series'
            // master.
            var appointment = Bind(service, occurrenceId);
            if (appointment.AppointmentType != AppointmentType.RecurringMaster) throw new ServiceResponseException("The item is not an occurrence of a recurring series.");
            return appointment;
        }

        public void Save(FolderId destinationFolderId)
        {
            // A new id is given on every call, so saving an item that already has an id stores a
            // second copy. Exchange refuses Save on an item that already has an id and requires
            // Update instead.
            Id = new ItemId(Guid.NewGuid().ToString("N"));
            Folder = destinationFolderId.Key;
            DateTimeCreated = DateTime.Now;
            if (Recurrence != null && AppointmentType == AppointmentType.Single) AppointmentType = AppointmentType.RecurringMaster;
            Store(false);
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            // The conflict mode is ignored and the stored copy is always overwritten. Exchange can
            // reject the update under NeverOverwrite when the item has changed on the server.
            if (Recurrence != null && AppointmentType == AppointmentType.Single) AppointmentType = AppointmentType.RecurringMaster;
            Store(true);
        }

        /// <summary>
        /// DeleteMode is ignored and the appointment is always removed outright. In Exchange,
        /// SoftDelete and MoveToDeletedItems leave it recoverable or in Deleted Items.
        /// </summary>
        public void Delete(DeleteMode deleteMode) { lock (ExchangeService.Store) ExchangeService.Store.RemoveAll(a => a.Id.UniqueId == Id.UniqueId); }
        /// <summary>
        /// sendResponse is ignored and no reply goes to the organizer; only the response type and
        /// reply time are recorded on the stored copy.
        /// </summary>
        public void Accept(bool sendResponse) { Respond(MeetingResponseType.Accept); }
        public void AcceptTentatively(bool sendResponse) { Respond(MeetingResponseType.Tentative); }
        public void Decline(bool sendResponse) { Respond(MeetingResponseType.Decline); }

        private void Respond(MeetingResponseType response)
        {
            MyResponseType = response;
            AppointmentReplyTime = DateTime.Now;
            Store(true);
        }

        private void Store(bool mustExist)
        {
            LastModifiedTime = DateTime.Now;
            LastModifiedName = Service.Credentials is NetworkCredential ? ((NetworkCredential)Service.Credentials).UserName : "";
            lock (ExchangeService.Store)
            {
                var index = ExchangeService.Store.FindIndex(a => a.Id.UniqueId == Id.UniqueId);
                if (index < 0 && mustExist) throw new ServiceResponseException("The specified object was not found in the store.");
                if (index >= 0) ExchangeService.Store[index] = Copy(null); else ExchangeService.Store.Add(Copy(null));
            }
        }

        internal Appointment Copy(ExchangeService service)
        {
            var copy = (Appointment)MemberwiseClone();
            if (service != null) copy.Service = service;
            copy.RequiredAttendees = RequiredAttendees.Copy();
            copy.OptionalAttendees = OptionalAttendees.Copy();
            copy.Resources = Resources.Copy();
            return copy;
        }
    }

    public abstract class Recurrence
    {
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
        public bool HasEnd { get { return EndDate.HasValue || NumberOfOccurrences.HasValue; } }
        public void NeverEnds() { EndDate = null; NumberOfOccurrences = null; }

        public abstract class IntervalPattern : Recurrence { public int Interval { get; set; } = 1; }
        public sealed class DailyPattern : IntervalPattern { }
        public sealed class WeeklyPattern : IntervalPattern { public DayOfTheWeekCollection DaysOfTheWeek { get; } = new DayOfTheWeekCollection(); }
        public sealed class MonthlyPattern : IntervalPattern { public int DayOfMonth { get; set; } }
        public sealed class RelativeMonthlyPattern : IntervalPattern { public DayOfTheWeek DayOfTheWeek { get; set; } public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; } }
        public sealed class YearlyPattern : Recurrence { public Month Month { get; set; } public int DayOfMonth { get; set; } }
        public sealed class RelativeYearlyPattern : Recurrence { public Month Month { get; set; } public DayOfTheWeek DayOfTheWeek { get; set; } public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; } }
    }

    public class DayOfTheWeekCollection : IEnumerable<DayOfTheWeek>
    {
        private readonly List<DayOfTheWeek> items = new List<DayOfTheWeek>();
        public int Count { get { return items.Count; } }
        public DayOfTheWeek this[int index] { get { return items[index]; } }
        public void Add(DayOfTheWeek dayOfTheWeek) { if (!items.Contains(dayOfTheWeek)) items.Add(dayOfTheWeek); }
        public IEnumerator<DayOfTheWeek> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
