/*
 * Print layout choices: WYSIWYG, Full, Grid or Chart; an unassigned value is WYSIWYG.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public enum PrintOptions
    {
        WYSIWYG,
        Full,
        Grid,
        Chart
    }
}
