/*
 * Holds one calendar entry as plain values for the calendar display: an id, title, description,
 * start and end text, an all-day flag and an untyped extensions object. Start and end are strings
 * in the "yyyy.M.d.H.m.s" pattern and default to the moment the item is created. Every constructor
 * without a uid argument keeps the fresh GUID assigned at construction. The richer constructors
 * only add fields to the same assignments, so omitted values stay at their defaults.
 */
using System;
using System.Globalization;

namespace Prirador.SharePoint.MiniCalendar
{
    public sealed class CalendarItem
    {
        /// <summary>
        /// A new GUID string per instance, so items built without an explicit uid get distinct ids.
        /// Only the seven-argument constructor or the setter replaces it.
        /// </summary>
        string _Uid = Guid.NewGuid().ToString();
        public string Uid
        {
            get { return _Uid; }
            set { _Uid = value; }
        }
        string _Title = string.Empty;
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }
        /// <summary>
        /// Invariant culture with no zero padding, so a time of 9:05:07 ends the string in
        /// ".9.5.7". The Exchange reader fills this field with the same pattern.
        /// </summary>
        string _StartDate = DateTime.Now.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture);
        public string StartDate
        {
            get { return _StartDate; }
            set { _StartDate = value; }
        }
        string _EndDate = DateTime.Now.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture);
        public string EndDate
        {
            get { return _EndDate; }
            set { _EndDate = value; }
        }
        string _Description = string.Empty;
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        bool isAllDay;
        public bool IsAllDay
        {
            get { return isAllDay; }
            set { isAllDay = value; }
        }

        /// <summary>
        /// Untyped. The Exchange reader stores a DataSourceSetting here that carries per-item flags
        /// such as Notmove and TimeString.
        /// </summary>
        object _Extensions;
        public object Extensions
        {
            get { return _Extensions; }
            set { _Extensions = value; }
        }

        public CalendarItem()
        { }

        public CalendarItem(string Title, string StartDate, string EndDate)
        {
            this.Title = Title;
            this.StartDate = StartDate;
            this.EndDate = EndDate;
        }

        public CalendarItem(string Title, string StartDate, string EndDate, string Description)
        {
            this.Title = Title;
            this.StartDate = StartDate;
            this.EndDate = EndDate;
            this.Description = Description;
        }

        public CalendarItem(string Title, string StartDate, string EndDate, string Description, bool IsAllDay)
        {
            this.Title = Title;
            this.StartDate = StartDate;
            this.EndDate = EndDate;
            this.Description = Description;
            this.IsAllDay = IsAllDay;
        }

        public CalendarItem(string Title, string StartDate, string EndDate, string Description, bool IsAllDay, object Extensions)
        {
            this.Title = Title;
            this.StartDate = StartDate;
            this.EndDate = EndDate;
            this.Description = Description;
            this.IsAllDay = IsAllDay;
            this.Extensions = Extensions;
        }

        public CalendarItem(string uid, string Title, string StartDate, string EndDate, string Description, bool IsAllDay, object Extensions)
        {
            this.Uid = uid;
            this.Title = Title;
            this.StartDate = StartDate;
            this.EndDate = EndDate;
            this.Description = Description;
            this.IsAllDay = IsAllDay;
            this.Extensions = Extensions;
        }
    }
}
