/*
 * Plain data-holder classes that the alert web part's services fill and hand back to callers: a
 * success/message result, alert list rows, communication settings, communication types, and the
 * full editable form of one alert split into sections. None has a constructor or any checks, so
 * every property starts at its type's default (null, 0, false, Guid.Empty or DateTime.MinValue)
 * until a caller sets it. Only CommunicationsListDataContract opts into data-contract
 * serialization. The other classes rely on serializers that read public properties.
 */
using System;
using System.Collections.Generic;
using Prirador.SharePoint.Alert;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.AlertWebPart.Services
{
    /// <summary>
    /// Pairs a success flag with a text message. Successful is false and Message is null until set,
    /// so an unset result reads as a failure with no text.
    /// </summary>
    public class ActionResult
    {
        private bool _successful;
        public bool Successful { get { return _successful; } set { _successful = value; } }
        private string _message;
        public string Message { get { return _message; } set { _message = value; } }

    }
    /// <summary>
    /// One summary row for an alert. The scalars are plain fields behind properties, so an unset
    /// LastRunDate is DateTime.MinValue rather than null, and an unset NextPageItemId is 0.
    /// </summary>
    public class AlertListDataContract
    {
        private int _id;
        private Guid _uniqId;
        private string _title;
        private string _alertListName;
        private string _alertEvent;
        private string _queryType;
        private string _schedule;
        private string _recipients;
        private string _createdBy;
        private string _alertStatus;
        private string _lastRunStatus;
        private DateTime _lastRunDate;
        private int _nextPageItemId;
        private bool _canEdit;
        private string _externalHostUrl;

        public int Id { get { return _id; } set { _id = value; } }
        public Guid UniqId { get { return _uniqId; } set { _uniqId = value; } }
        public string Title { get { return _title; } set { _title = value; } }
        public string AlertListName { get { return _alertListName; } set { _alertListName = value; } }
        public string AlertEvent { get { return _alertEvent; } set { _alertEvent = value; } }
        public string QueryType { get { return _queryType; } set { _queryType = value; } }
        public string Schedule { get { return _schedule; } set { _schedule = value; } }
        public string Recipients { get { return _recipients; } set { _recipients = value; } }
        public string CreatedBy { get { return _createdBy; } set { _createdBy = value; } }
        public string AlertStatus { get { return _alertStatus; } set { _alertStatus = value; } }
        public string LastRunStatus { get { return _lastRunStatus; } set { _lastRunStatus = value; } }
        public DateTime LastRunDate { get { return _lastRunDate; } set { _lastRunDate = value; } }
        public int NextPageItemId { get { return _nextPageItemId; } set { _nextPageItemId = value; } }
        public bool CanEdit { get { return _canEdit; } set { _canEdit = value; } }
        /// <summary>
        /// The property is named ExternalHostPath while its field is _externalHostUrl. Serializers
        /// that use property names expose it as ExternalHostPath.
        /// </summary>
        public string ExternalHostPath { get { return _externalHostUrl; } set { _externalHostUrl = value; } }

    }


    /// <summary>
    /// Under data-contract serialization only members marked DataMember are written, and all six
    /// properties here carry the mark. A property added later without it would be left out
    /// silently.
    /// </summary>
    [DataContract()]
    public class CommunicationsListDataContract
    {
        private int _id;
        private string _name;
        private string _type;
        private bool _isDefault;
        private string _status;
        private CommunicationSetting _settings;

        [DataMember()]
        public int Id { get { return _id; } set { _id = value; } }
        [DataMember()]
        public string Name { get { return _name; } set { _name = value; } }
        [DataMember()]
        public string Type { get { return _type; } set { _type = value; } }
        [DataMember()]
        public bool IsDefault { get { return _isDefault; } set { _isDefault = value; } }
        [DataMember()]
        public string Status { get { return _status; } set { _status = value; } }
        /// <summary>
        /// The contract serializer must also be able to handle CommunicationSetting, or serializing
        /// this object fails.
        /// </summary>
        [DataMember()]
        public CommunicationSetting Settings { get { return _settings; } set { _settings = value; } }
    }

    /// <summary>
    /// Groups communication types under one type name. Cnt is a ushort, so it ranges from 0 to
    /// 65535, and nothing here keeps it equal to Comm.Count. Comm stays null until assigned.
    /// </summary>
    public class CommTypeDataContract
    {
        private string _type;
        private ushort _cnt;
        private List<CommType> _comm;
        public string Type { get { return _type; } set { _type = value; } }
        public ushort Cnt { get { return _cnt; } set { _cnt = value; } }
        public List<CommType> Comm { get { return _comm; } set { _comm = value; } }
    }
    public class CommType
    {
        private int _id;
        private Guid _uniqId;
        private string _title;
        private bool _isDefault;
        public int Id { get { return _id; } set { _id = value; } }
        public Guid UniqId { get { return _uniqId; } set { _uniqId = value; } }
        public string Title { get { return _title; } set { _title = value; } }
        public bool IsDefault { get { return _isDefault; } set { _isDefault = value; } }

    }
    /// <summary>
    /// The full editable form of one alert. Its sections are separate objects that all start as
    /// null, so readers must null-check each one.
    /// </summary>
    public class AlertItemDataContract
    {
        private int _id;
        private Guid _uniqId;
        private string _errMsg;
        /// <summary>
        /// This is a computed property, not a stored field. It turns true for any non-empty ErrMsg,
        /// including whitespace such as " ", and stays false for both null and "".
        /// </summary>
        private bool _hasErr { get { return !string.IsNullOrEmpty(_errMsg); } }
        private bool _canEdit;

        public int Id { get { return _id; } set { _id = value; } }
        public Guid UniqId { get { return _uniqId; } set { _uniqId = value; } }
        public string ErrMsg { get { return _errMsg; } set { _errMsg = value; } }
        /// <summary>
        /// HasErr is read-only: a serializer can write it out, but incoming data cannot set it. The
        /// only way to flag an error is through ErrMsg.
        /// </summary>
        public bool HasErr { get { return _hasErr; } }
        public bool CanEdit { get { return _canEdit; } set { _canEdit = value; } }
        public ItemDataCommon Common { get; set; }
        public ItemDataGeneral General { get; set; }
        public ItemDataRecipients Recipients { get; set; }
        public ItemDataMessageView MessageView { get; set; }
        public ItemDataOptions Options { get; set; }
    }
    public class ItemDataCommon
    {
        public string AlertTitle { get; set; }
        /// <summary>
        /// Stored as uint, so negative ids cannot be represented here, even though the other Id
        /// properties are int.
        /// </summary>
        public uint CommunicationId { get; set; }
        public string CommunicationType { get; set; }
        public string AlertStatus { get; set; }
    }
    public class ItemDataGeneral
    {
        public string AlertListWebId { get; set; }
        public string AlertListId { get; set; }
        public string AlertEvent { get; set; }
    }
    public class ItemDataRecipients
    {
        /// <summary>
        /// Each recipient list holds Select2Item entries, which carry Text, Value and ItemType. A
        /// null array and an empty array are both possible, and they are different values.
        /// </summary>
        public Select2Item[] Recipients { get; set; }
        public Select2Item[] CCRecipients { get; set; }
        public Select2Item[] BCCRecipients { get; set; }
        public string WebContactId { get; set; }
        public string ListContactId { get; set; }
        public string ViewContactId { get; set; }
        public string FieldContactId { get; set; }
        public string SenderFromEMail { get; set; }
        public string SenderFromTitle { get; set; }
        public string ReplyToEMail { get; set; }
        public string ReplyToTitle { get; set; }
    }
    public class ItemDataMessageView
    {
        public string MessageSubject { get; set; }
        public bool IncludeAttachmentsInEmail { get; set; }
        public string MsgBody { get; set; }
        public string MsgHeader { get; set; }
        public string MsgFooter { get; set; }
    }
    public class ItemDataOptions
    {
        public string QueryType { get; set; }
        public string AlertListViewId { get; set; }
        public string FrequencySentMessage { get; set; }
        public string SendDateFieldId { get; set; }
        public string TypeDayOffset { get; set; }
        public string ValueDayOffset { get; set; }
        public bool SetTimeDayOffset { get; set; }
        public string AlertListIntFieldId { get; set; }
        public DateTime SendTime { get; set; }
        /// <summary>
        /// Weekdays and Weekday both exist, and nothing in this class ties one to the other.
        /// </summary>
        public string[] Weekdays { get; set; }
        public string Weekday { get; set; }
        public bool UseExternalHostPath { get; set; }
        public bool UseSeparateEmails { get; set; }
        public string ExternalHostPath { get; set; }
        /// <summary>
        /// Each line carries its own Conjunction, so how the lines combine depends on their order
        /// in this array.
        /// </summary>
        public CustomQueryLine[] CustomQueryLines { get; set; }
        /// <summary>The window in which alerts are sent, in a time zone (an id of TimeZoneInfo); the data service saves and reads them.</summary>
        public string SendingAlertItemsTimeZoneId { get; set; }
        /// <summary>
        /// Nothing here checks that SendingAlertItemsStart comes before SendingAlertItemsEnd.
        /// </summary>
        public DateTime SendingAlertItemsStart { get; set; }
        public DateTime SendingAlertItemsEnd { get; set; }
    }
    /// <summary>
    /// A text/value pair. Both are strings and both may be null.
    /// </summary>
    public class DropDownItem
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Inherits Text and Value and adds ItemType. Because of that, a Select2Item can be used
    /// anywhere a DropDownItem is expected.
    /// </summary>
    public class Select2Item : DropDownItem
    {
        public string ItemType { get; set; }
    }
    public class CustomQueryLine
    {

        public string Conjunction { get; set; }
        public string FieldId { get; set; }
        public string FieldType { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// Typed as object so one property can hold any value. Code that reads it must check its
        /// runtime type before casting.
        /// </summary>
        public object Value { get; set; }
    }
}
