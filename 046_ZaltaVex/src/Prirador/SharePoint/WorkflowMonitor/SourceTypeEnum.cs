/*
 * Scope of a workflow source: site collection, site or list.
 */
namespace Prirador.SharePoint.WorkflowMonitor
{
  public enum SourceTypeEnum
  {
    SiteCollection,
    Site,
    List
  }
}
