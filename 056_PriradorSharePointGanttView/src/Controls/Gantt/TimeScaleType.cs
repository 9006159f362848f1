/*
 * Time scale units from hours to years, plus Custom; Hours is the default value.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public enum TimeScaleType
    {
        Hours,
        Days,
        Weeks,
        Months,
        Years,
        Custom
    }
}
