/*
 * Builds the data for one related list from SharePoint: the web and list titles, every view, the
 * fields named by the given related fields, and the list's unsealed content types. The constructor
 * opens its own site and web from the current context, so it only works inside a SharePoint
 * request. Key identifies the web and list pair.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.RelatedItems.Model
{
    public class RelatedList
    {
        internal Guid WebId { get; private set; }
        public string WebName { get; private set; }

        internal Guid ListId { get; private set; }
        public string ListName { get; private set; }

        internal List<ContentData> ContentTypes { get; private set; }
        internal List<RelatedData> Views { get; private set; }
        internal List<RelatedData> Fields { get; private set; }

        /// <summary>
        /// Requires SPContext.Current. The web and list must exist, otherwise OpenWeb or the Lists
        /// indexer throws.
        /// </summary>
        internal RelatedList(Guid webId, Guid listId, IList<SPRelatedField> fields)
        {
            WebId = webId;
            ListId = listId;
            ContentTypes = new List<ContentData>();
            Views = new List<RelatedData>();
            Fields = new List<RelatedData>();

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(WebId))
            {

                WebName = web.Title;
                SPList list = web.Lists[ListId];
                ListName = list.Title;

                foreach (SPView view in list.Views)
                {
                    // The list's default view starts out selected.
                    Views.Add(new RelatedData { Id = view.ID, Title = view.Title, Selected = view.DefaultView });
                }

                foreach (SPRelatedField relField in fields)
                {
                    // The field indexer throws if a related field's ID is not on this list.
                    SPField field = list.Fields[relField.FieldId];
                    Fields.Add(new RelatedData { Id = field.Id, Title = field.Title });
                }

                // First() throws InvalidOperationException when no related fields were passed, so
                // at least one is required. The first field becomes the initial selection.
                Fields.First().Selected = true;

                // Sealed content types are left out.
                foreach (SPContentType cont in list.ContentTypes.OfType<SPContentType>().Where(c => !c.Sealed))
                {
                    ContentTypes.Add(new ContentData { Id = cont.Id, Title = cont.Name });
                }
            }
        }


        /// <summary>
        /// "N" formats each Guid as 32 hex digits without hyphens, so the key is 64 characters: the
        /// web ID followed by the list ID.
        /// </summary>
        public string Key { get { return string.Format("{0:N}{1:N}", WebId, ListId); } }
    }
}
