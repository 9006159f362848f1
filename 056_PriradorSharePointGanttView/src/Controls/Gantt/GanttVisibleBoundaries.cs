/*
 * Tracks the date a Gantt view shows while its drag bar moves. Each pixel shift is turned into a
 * time span using the time scale and a pixels-per-unit factor, and that span is added to an
 * unrounded start date. The display date is the start date rounded for the time scale. Handlers
 * registered through DisplayDateChanged run only when that rounded value changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Prirador.SharePoint.GanttView.Controls.Converters;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    class GanttVisibleBoundaries
    {
        /// <summary>
        /// D r a g   D a t e
        /// </summary>
        public GanttVisibleBoundaries(DateTime dragbarDragDate, TimeScaleType timeScale, double scaleFactor)
        {
            SetStartDate(dragbarDragDate);
            SetDisplayDate(dragbarDragDate);
            SetTimeScale(timeScale);
            SetPixelToTimeScalingFactor(scaleFactor);
        }

        double pixelToTimeScaleFactor;

        private double GetPixelToTimeScalingFactor()
        {
            return pixelToTimeScaleFactor;
        }

        TimeScaleType timeScale;

        DateTime startDate;

        EventHandler displayDateChanged;
        private DateTime displayDate;

        public void DisplayDateChanged(EventHandler eventHandler)
        {
            EventHandler handler;
            EventHandler source = this.displayDateChanged;
            // Lock-free add: if another thread changed the field between the read and the swap,
            // CompareExchange returns the newer value and the loop combines again with it.
            do
            {
                handler = source;
                EventHandler handler3 = (EventHandler)Delegate.Combine(handler, eventHandler);
                source = Interlocked.CompareExchange<EventHandler>(ref this.displayDateChanged, handler3, handler);
            }
            while (source != handler);
        }

        private TimeScaleType GetTimeScale()
        {
            return timeScale;
        }

        private void SetTimeScale(TimeScaleType value)
        {
            timeScale = value;
        }

        private void SetStartDate(DateTime value)
        {
            startDate = value;
        }

        private void SetPixelToTimeScalingFactor(double value)
        {
            pixelToTimeScaleFactor = value;
        }
        
        /// <summary>
        /// This is public and changes only displayDate; startDate, and so the base for later
        /// shifts, stays as it was.
        /// </summary>
        public void SetDisplayDate(DateTime value)
        {
            displayDate = value;
        }

        /// <summary>
        /// D r a g   c h a n g e
        /// </summary>
        /// <param name="deltaX"></param>
        public void ShiftDisplayDate(double deltaX)
        {
            // The pixel delta is divided by the factor before conversion. For example, deltaX 50
            // with factor 20 passes 2.5 to GetTimeSpan.
            TimeSpan timeChange = TimelineUtilities.GetTimeSpan(GetTimeScale(), deltaX / GetPixelToTimeScalingFactor());

            // startDate keeps the unrounded sum of every shift, and the display date is recomputed
            // from that total each time rather than from each separate delta.
            SetStartDate(GetStartDate() + timeChange);
            DateTime newDisplayDate = TimeScaleConverter.RoundTime(GetStartDate(), GetTimeScale());

            if (newDisplayDate != GetDisplayDate())
            {
                SetDisplayDate(newDisplayDate);

                // The event is raised after displayDate is stored, so handlers that call
                // GetDisplayDate see the new value. A shift that rounds to the same date raises
                // nothing.
                if (displayDateChanged != null) { displayDateChanged(this, EventArgs.Empty); }
            }
        }

        public void DisplayDateRemoveChange(EventHandler eventHandler)
        {
            // Same retry loop as in DisplayDateChanged, but it removes the handler instead of
            // combining it.
            EventHandler handler;
            EventHandler source = this.displayDateChanged;
            do
            {
                handler = source;
                EventHandler handler3 = (EventHandler)Delegate.Remove(handler, eventHandler);
                source = Interlocked.CompareExchange<EventHandler>(ref this.displayDateChanged, handler3, handler);
            }
            while (source != handler);
        }

        private DateTime GetStartDate()
        {
            return startDate;
        }

        public DateTime GetDisplayDate()
        {
            return displayDate;
        }
    }
}
