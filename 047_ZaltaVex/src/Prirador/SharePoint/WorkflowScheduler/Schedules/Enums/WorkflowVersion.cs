/*
 * Two workflow versions, v3 as 0 and v4 as 1, so the default value is v3.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Enums
{
    enum WorkflowVersion
    {
        v3,
        v4
    }
}
