/*
 * Schedule option values None 0, Enabled 1 and Site 2, with no [Flags] attribute.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Enums
{
    enum ScheduleOptions
    {
        None = 0,
        Enabled = 1,
        Site = 2,
    }
}
