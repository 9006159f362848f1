/*
 * Internal kinds of view change: items added, items removed, or a refresh.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    internal enum ViewChangedAction
    {
        Add,
        Remove,
        Refresh
    }
}
