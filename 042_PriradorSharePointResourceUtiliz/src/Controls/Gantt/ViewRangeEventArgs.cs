/*
 * Carries a view's start and end times together with a list of column dates. The constructor sets
 * both times, which cannot change afterwards, and starts an empty list. ColumnDates returns that
 * same list instance, so receivers fill it in place.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    internal class ViewRangeEventArgs : EventArgs
    {

        #region C/DTOR 
        public ViewRangeEventArgs(DateTime start, DateTime end)
        {
            this.ViewStartTime = start;
            this.ViewEndTime = end;

            this.ColumnDates = new List<DateTime>();
        }

        #endregion

        #region Implementation of properties
        public IList<DateTime> ColumnDates
        {
            get { return columnDates; }
            private set { columnDates = value; }
        }

        public DateTime ViewEndTime
        {
            get { return viewEndTime; }
            private set { viewEndTime = value; }
        }

        public DateTime ViewStartTime
        {
            get { return viewStartTime; }
            private set { viewStartTime = value; }
        }
        #endregion

        #region Fields

        private IList<DateTime> columnDates;

        private DateTime viewEndTime;

        private DateTime viewStartTime;
        #endregion
    }
}
