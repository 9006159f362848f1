/*
 * Carries the date a calendar moved to, set once in the constructor and read-only afterwards, for
 * date-change event handlers.
 */
using System;

namespace Prirador.SharePoint.MiniCalendar
{
    public class CalendarDateChangedEventArgs : EventArgs
    {
        private DateTime newDate;


        public DateTime NewDate
        {
            get
            {
                return newDate;
            }
        }

        public CalendarDateChangedEventArgs(DateTime newdate)
        {
            this.newDate = newdate;
        }
    }
}
