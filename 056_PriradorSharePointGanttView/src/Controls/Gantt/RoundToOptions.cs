/*
 * Rounding steps from fifteen minutes to a day, plus None (the default) and Auto.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public enum RoundToOptions
    {
        None,
        Auto,
        FifteenMinutes,
        ThirtyMinutes,
        Hour,
        Day
    }
}
