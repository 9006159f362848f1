/*
 * Event data that carries one time band, stored as an untyped object that handlers must cast.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    using System;

    internal class GanttTimeBandEventArgs : EventArgs
    {
        public GanttTimeBandEventArgs(object ganttTimeBand)
        {
            this.GanttTimeBand = ganttTimeBand;
        }

        public object GanttTimeBand { get; private set; }
    }
}
