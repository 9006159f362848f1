using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// One load of ResourceLoader (written from its use there): the site's users or a group's (WorkflowAssociationId),
    /// or the items of a list (DocumentListGuid, shown by ColumnName), and the handlers waiting for it. Loads with the
    /// same key are made once.
    /// </summary>
    internal class LoadRequest
    {
        public LoadRequest()
        {
            Handlers = new List<EventHandler<LoadCompletedEventArgs>>();
        }

        public string SiteUrl { get; set; }
        public bool AllowSP2010Group { get; set; }
        public string WorkflowAssociationId { get; set; }
        public string WorkflowTemplateId { get; set; }
        public string DocumentListGuid { get; set; }
        public string ViewGuid { get; set; }
        public string ColumnName { get; set; }
        public string TagColumnName { get; set; }
        public string FilterQuery { get; set; }
        public List<EventHandler<LoadCompletedEventArgs>> Handlers { get; private set; }

        public string GenerateKey()
        {
            return string.Join("|", new[] { SiteUrl, AllowSP2010Group.ToString(), WorkflowAssociationId, WorkflowTemplateId, DocumentListGuid, ViewGuid, ColumnName, TagColumnName, FilterQuery });
        }
    }

    /// <summary>The users, groups or list items a load found.</summary>
    internal class LoadCompletedEventArgs : EventArgs
    {
        public LoadCompletedEventArgs(ResourceInfoCollection resources)
        {
            Resources = resources;
        }

        public ResourceInfoCollection Resources { get; private set; }
    }
}
