/*
 * Pairs a SharePoint content type id with its display title.
 */
using Microsoft.SharePoint;

namespace Prirador.RelatedItems.Model
{
    public class ContentData
    {
        public SPContentTypeId Id { get; set; }
        public string Title { get; set; }
    }
}
