// Stand-in for the Exchange Web Services members the Calendar (021) calls beyond 057's: service options,
// property sets, calendar folders (only the well-known ones exist: a search finds no sub-folder), categories
// (no category list is stored), and file attachments kept with the appointment in memory. Not Exchange.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Answers every bind, load and search at once from local objects, where the EWS Managed API
    /// would ask the server; a bound folder is named after its well-known name, and a new
    /// attachment gets a random id at once.
    /// </summary>
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum OffsetBasePoint { Beginning, End }
    public enum UserConfigurationProperties { Id, Dictionary, XmlData, BinaryData, All }

    public partial class ExchangeService
    {
        /// <summary>
        /// The time zone argument is dropped here, whereas the EWS Managed API uses it to convert
        /// the times it sends and receives.
        /// </summary>
        public ExchangeService(ExchangeVersion version, TimeZoneInfo timeZone) : this(version) { }
        public bool TraceEnabled { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view) { return new FindFoldersResults(); }
    }

    public class WebCredentials : NetworkCredential { public WebCredentials(string userName, string password) : base(userName, password) { } }

    public partial class PropertySet
    {
        public PropertySet() { }
        /// <summary>
        /// These constructors ignore their arguments, whereas the real PropertySet records which
        /// properties a bind or load returns.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params object[] additionalProperties) { }
        public PropertySet(params object[] properties) { }
    }

    public static class FolderSchema { public static readonly object DisplayName = "DisplayName", Id = "Id", ChildFolderCount = "ChildFolderCount"; }

    public class FolderView
    {
        public FolderView(int pageSize, int offset) { PageSize = pageSize; Offset = offset; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public OffsetBasePoint OffsetBasePoint { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class Folder
    {
        public FolderId Id { get; set; }
        public string DisplayName { get; set; }
        public int ChildFolderCount { get; set; }
        public static Folder Bind(ExchangeService service, WellKnownFolderName name) { return new Folder { Id = new FolderId(name), DisplayName = name.ToString() }; }
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        public int? NextPageOffset { get { return null; } }
        public bool MoreAvailable { get { return false; } }
        public IEnumerator<Folder> GetEnumerator() { return Enumerable.Empty<Folder>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A mailbox's stored settings: none is stored here (binding throws, as for a missing one).</summary>
    public class UserConfiguration
    {
        public byte[] XmlData { get; set; }
        public static UserConfiguration Bind(ExchangeService service, string name, WellKnownFolderName folder, UserConfigurationProperties properties)
        {
            throw new ServiceResponseException("The specified object was not found in the store.");
        }
    }

    public class StringList : List<string>
    {
        public StringList() { }
        public StringList(IEnumerable<string> strings) : base(strings) { }
    }

    public abstract class Attachment
    {
        public string Id { get; internal set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string ContentType { get; set; } = "application/octet-stream";
        public void Load() { }
    }

    public class FileAttachment : Attachment { public byte[] Content { get; internal set; } }

    public class AttachmentCollection : List<Attachment>
    {
        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var attachment = new FileAttachment { Name = name, Content = content };
            Add(attachment);
            return attachment;
        }
    }

    public abstract partial class Item
    {
        public StringList Categories { get; set; } = new StringList();
        public AttachmentCollection Attachments { get; internal set; } = new AttachmentCollection();
        public bool HasAttachments { get { return Attachments.Count > 0; } }
        /// <summary>Items here always carry all their properties.</summary>
        public void Load() { }
    }

    public partial class Appointment
    {
        public TimeZoneInfo StartTimeZone { get; set; }
        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet) { return Bind(service, id); }
        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId id, PropertySet propertySet) { return BindToRecurringMaster(service, id); }
    }
}
