/*
 * Copies one list item into a destination list. With Overwrite, the first destination item with
 * the same title is reused; otherwise a new item is added. Only fields that are writable, not
 * hidden, present in the destination and not null are copied, and attachments follow when asked
 * for. FieldMapper then saves the target, starting create workflows only if asked, and a Move
 * deletes the source afterwards.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.SharePoint.Activities.v4.ServiceModel;

namespace Prirador.SharePoint.Activities.v4.Helper
{
    /// <summary>
    /// Copies (or moves) a list item into another list (defined nowhere; written from ListProcessing.CopyMoveItem):
    /// the writable fields both lists have, and its attachments; Overwrite reuses the target's item of the same title.
    /// </summary>
    internal class ListItemCopier : IDisposable
    {
        internal class ListItemCopyOptions
        {
            internal bool IncludeAttachments { get; set; }
            internal CopyMoveMethodType OperationType { get; set; }
            internal bool Overwrite { get; set; }
            internal bool TriggerWorkflow { get; set; }
        }

        private readonly SPListItem item;
        private readonly SPList destination;
        private readonly ListItemCopyOptions options;

        internal ListItemCopier(SPListItem item, SPList destination, ListItemCopyOptions options)
        {
            this.item = item;
            this.destination = destination;
            this.options = options;
        }

        /// <summary>Returns the new item's ID.</summary>
        internal int Copy()
        {
            // Overwrite scans every destination item in memory; when several items match, the
            // first one is used.
            var target = options.Overwrite ? destination.Items.Cast<SPListItem>().FirstOrDefault(i => i.Title == item.Title) : null;
            target = target ?? destination.AddItem();
            // Null source values are skipped, so an overwritten target keeps its existing value in
            // those fields.
            foreach (SPField field in item.Fields)
                if (!field.ReadOnlyField && !field.Hidden && destination.Fields.ContainsField(field.InternalName) && item[field.InternalName] != null)
                    target[field.InternalName] = item[field.InternalName];
            if (options.IncludeAttachments)
                foreach (string name in item.Attachments)
                    target.Attachments.Add(name, item.Web.GetFile(item.Attachments.UrlPrefix + name).OpenBinary());
            var mapper = new FieldMapper(target);
            // Workflows start as on creation only when TriggerWorkflow is set, and the same flag
            // is FieldMapper's first argument.
            mapper.Update(options.TriggerWorkflow, options.TriggerWorkflow ? WFStartOptions.Create : WFStartOptions.None);
            // The source is deleted only after the target has been saved, so a failing save leaves
            // the source in place.
            if (options.OperationType == CopyMoveMethodType.Move) item.Delete();
            // After saving, target.ID is the new or reused item's ID.
            return target.ID;
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}
