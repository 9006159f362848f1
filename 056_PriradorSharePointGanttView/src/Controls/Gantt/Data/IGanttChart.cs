/*
 * Declares an internal handler signature for view change notifications carrying
 * ViewChangedEventArgs.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    internal delegate void ViewChangedEventHandler(object sender, ViewChangedEventArgs args);
}
