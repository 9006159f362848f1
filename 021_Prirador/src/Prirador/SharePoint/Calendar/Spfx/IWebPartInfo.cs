/*
 * Describes a web part by its storage id, page URL and data source id.
 */
using System;

namespace Prirador.SharePoint.Calendar.Spfx
{
    public interface IWebPartInfo
    {
        Guid storageId { get; set; }
        string pageUrl { get; set; }
        Guid dataSourceID { get; set; }
    }
}
