/*
 * Units for an interval length: minutes, hours or days.
 */
namespace Prirador.SharePoint.WorkflowMonitor
{
  public enum IntervalTypeEnum
  {
    Minutes,
    Hours,
    Days
  }
}
