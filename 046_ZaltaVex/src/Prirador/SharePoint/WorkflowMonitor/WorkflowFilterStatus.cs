/*
 * Status filter choices; the trailing comments give each member's implicit integer value, 0
 * through 7.
 */
namespace Prirador.SharePoint.WorkflowMonitor
{
  internal enum WorkflowFilterStatus
  {
    All, // 0
    AllCompleted, // 1
    AllRunning,  // 2
    InProgress, // 3
    ErrorOccured, // 4
    Completed, // 5
    Canceled, // 6
    FailedOnStart // 7
  }
}
