/*
 * Event data carrying the date and calendar view type of a selection, set once in the constructor
 * and exposed only through read-only properties.
 */
namespace Prirador.SharePoint.Calendar
{
    using System;

    public class CalendarViewSelectEventArgs : EventArgs
    {
        private DateTime newDate;
        private CalendarViewType newViewType;

        public DateTime NewDate
        {
            get
            {
                return this.newDate;
            }
        }

        public CalendarViewType NewViewType
        {
            get
            {
                return this.newViewType;
            }
        }

        /// <summary>
        /// Both arguments are stored unchecked, so any date or view type passes through to
        /// handlers.
        /// </summary>
        public CalendarViewSelectEventArgs(DateTime date, CalendarViewType type)
        {
            this.newDate = date;
            this.newViewType = type;
        }
    }
}
