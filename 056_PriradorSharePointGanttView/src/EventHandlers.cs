/*
 * Declares a parameterless, void handler signature for events that carry no data.
 */
namespace Prirador.SharePoint.GanttView
{
    using Prirador.SharePoint.GanttView.Controls.Gantt;

    public delegate void EmptyEventHandler();
}
