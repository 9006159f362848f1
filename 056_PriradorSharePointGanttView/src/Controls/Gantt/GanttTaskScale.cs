/*
 * Defines two event-argument types for time previews on a scale. ScalePreviewTimeChangedEventArgs
 * carries one time fixed at construction, plus Text and TimeFormat strings that either side may
 * set and that stay null until they are assigned. ScalePreviewTimesChangedEventArgs carries a
 * fixed view start and end and a list of times that starts empty; the list reference cannot be
 * replaced, but its items can be added through the interface. Nothing checks that the start comes
 * before the end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using Prirador.SharePoint.GanttView.Controls.Utils;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using System.Collections.Generic;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Represents a temporary mouse event that occur while a scale resize is in progress.
    /// </summary>
    internal class ScalePreviewTimeChangedEventArgs : EventArgs
    {
        private DateTime m_newTime;

        /// <summary>
        /// Null until assigned; the constructor does not set it.
        /// </summary>
        private string m_text;

        private string m_timeFormat;

        public ScalePreviewTimeChangedEventArgs(DateTime time)
        {
            NewTime = time;
        }

        public DateTime NewTime
        {
            get
            {
                return m_newTime;
            }
            private set
            {
                m_newTime = value;
            }
        }

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public string TimeFormat
        {
            get
            {
                return m_timeFormat;
            }
            set
            {
                m_timeFormat = value;
            }
        }
    }

    internal class ScalePreviewTimesChangedEventArgs : EventArgs
    {
        private IList<DateTime> m_newTime;

        private DateTime m_viewEndTime;

        private DateTime m_viewStartTime;

        /// <summary>
        /// Start and end are stored as given; their order is not checked.
        /// </summary>
        public ScalePreviewTimesChangedEventArgs(DateTime viewStartTime, DateTime viewEndTimeTime)
        {
            ViewStartTime = viewStartTime;
            ViewEndTime = viewEndTimeTime;
            // Each instance gets its own empty list, so items added for one event never appear in
            // another.
            NewTime = new List<DateTime>();
        }

        /// <summary>
        /// The private setter only stops the list from being swapped; callers still fill it through
        /// IList methods.
        /// </summary>
        public IList<DateTime> NewTime
        {
            get
            {
                return m_newTime;
            }
            private set
            {
                m_newTime = value;
            }
        }

        public DateTime ViewEndTime
        {
            get
            {
                return m_viewEndTime;
            }
            private set
            {
                m_viewEndTime = value;
            }
        }

        public DateTime ViewStartTime
        {
            get
            {
                return m_viewStartTime;
            }
            private set
            {
                m_viewStartTime = value;
            }
        }
    }
}
