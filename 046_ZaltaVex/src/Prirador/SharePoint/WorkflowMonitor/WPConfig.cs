/*
 * Serializable web part configuration; by default it uses a site source with empty list and web
 * ids and shows 50 rows per page.
 */
using System;

namespace Prirador.SharePoint.WorkflowMonitor
{
    [Serializable]
    public class WPConfig
    {
        public SourceTypeEnum SourceType { get; set; }
        public Guid ListId { get; set; }
        public Guid WebId { get; set; }
        public int PageSize { get; set; }

        public WPConfig()
        {
            SourceType = SourceTypeEnum.Site;
            ListId = Guid.Empty;
            WebId = Guid.Empty;
            PageSize = 50;
        }
    }
}
