/*
 * Defines two event-argument types built on CancelEventArgs, so a handler can read the proposed
 * values and also set the inherited Cancel flag. UpdateEventArgs carries a day, an hour and a
 * minute, and ValueChangingEventArgs carries a single integer; both also carry a Proceed flag.
 * Every value is set once in the constructor through a private setter, so only Cancel can be
 * changed by handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.ComponentModel;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    internal class UpdateEventArgs : CancelEventArgs
    {
        private int m_newHour;

        private int m_newMinute;

        /// <summary>
        /// Proceed is stored apart from the inherited Cancel flag, which starts false; the two are
        /// never linked here.
        /// </summary>
        private bool m_proc;

        private int m_newDay;

        /// <summary>
        /// Values are stored without range checks, so a call such as (3, 25, 70, true) keeps 25 and
        /// 70 as given.
        /// </summary>
        public UpdateEventArgs(int day, int hour, int minute, bool proc)
        {
            NewDay = day;
            NewHour = hour;
            NewMinute = minute;
            Proceed = proc;
        }

        public int NewHour
        {
            get
            {
                return m_newHour;
            }
            private set
            {
                m_newHour = value;
            }
        }

        public int NewMinute
        {
            get
            {
                return m_newMinute;
            }
            private set
            {
                m_newMinute = value;
            }
        }

        public bool Proceed
        {
            get
            {
                return m_proc;
            }
            private set
            {
                m_proc = value;
            }
        }

        public int NewDay
        {
            get
            {
                return m_newDay;
            }
            private set
            {
                m_newDay = value;
            }
        }
    }

    internal class ValueChangingEventArgs : CancelEventArgs
    {
        private int m_newValue;

        private bool m_proc;

        /// <summary>
        /// As with UpdateEventArgs, newValue is kept unchecked and Proceed is independent of
        /// Cancel.
        /// </summary>
        public ValueChangingEventArgs(int newValue, bool proc)
        {
            NewValue = newValue;
            Proceed = proc;
        }

        public int NewValue
        {
            get
            {
                return m_newValue;
            }
            private set
            {
                m_newValue = value;
            }
        }

        public bool Proceed
        {
            get
            {
                return m_proc;
            }
            private set
            {
                m_proc = value;
            }
        }
    }
}
