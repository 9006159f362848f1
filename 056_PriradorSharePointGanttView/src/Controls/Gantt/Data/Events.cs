/*
 * Declares handler signatures for adjusting start times to constraints and for newly added tasks.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    public delegate void AdjustStartTimeForConstraintsEventHandler(object sender, AdjustStartTimeEventArgs args);

    public delegate void NewTaskAddedEventHandler(object sender, NewTaskAddedEventArgs args);
}
