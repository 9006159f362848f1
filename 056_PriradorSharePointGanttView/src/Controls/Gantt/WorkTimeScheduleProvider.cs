namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    using System;

    /// <summary>
    /// Delegate to provide the daily work time schedule.
    /// </summary>
    /// <param name="date">Date to show work schedule</param>
    /// <returns>Returns the schedule.</returns>
    public delegate TimeIntervalCollection WorkTimeScheduleProvider(DateTime date);
}
