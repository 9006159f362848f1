/*
 * Supplies the settings editor with a web's lists, views and fields. Each query turns a SharePoint
 * collection into a list of anonymous objects with ID and Title (for fields, ID is the field's
 * Id). The list is built at once, so binding does not enumerate the SharePoint collection again.
 * With visibleOnly set, hidden entries are dropped. SettingsItem holds the chosen IDs as text,
 * together with the board's option flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    /// <summary>The settings the editor control edits: list, view, choice, title, user and description fields.</summary>
    public class SettingsItem
    {
        public string ListId { get; set; }
        public string ViewId { get; set; }
        public string ChoiceFieldId { get; set; }
        public string TitleFieldId { get; set; }
        public string UserFieldId { get; set; }
        public string ShortDescription { get; set; }
        public string ColumnConfig { get; set; }
        public bool AllowChangeView { get; set; }
        public bool IncludeFolder { get; set; }
        public bool AllowCreateNewItem { get; set; }
    }

    /// <summary>The web's lists, views and fields as ID/Title pairs for the editor control's drop-down lists.</summary>
    internal class SPListDAL
    {
        private readonly SPWeb web;

        internal SPListDAL(SPWeb web) { this.web = web; }

        internal IEnumerable GetSPLists(bool visibleOnly)
        {
            return web.Lists.Cast<SPList>().Where(l => !visibleOnly || !l.Hidden).Select(l => new { l.ID, l.Title }).ToList();
        }

        internal IEnumerable GetSPViews(Guid listId, bool visibleOnly)
        {
            return web.Lists[listId].Views.Cast<SPView>().Where(v => !visibleOnly || !v.Hidden).Select(v => new { v.ID, v.Title }).ToList();
        }

        internal IEnumerable GetSPFields(Guid listId, SPFieldType type, bool visibleOnly)
        {
            return GetSPFields(listId, new List<SPFieldType> { type }, visibleOnly);
        }

        internal IEnumerable GetSPFields(Guid listId, List<SPFieldType> types, bool visibleOnly)
        {
            // The single-type overload wraps its type in a list; a field passes when its type is
            // in the list and, with visibleOnly set, it is not hidden.
            return web.Lists[listId].Fields.Cast<SPField>().Where(f => types.Contains(f.Type) && (!visibleOnly || !f.Hidden)).Select(f => new { ID = f.Id, f.Title }).ToList();
        }

        internal SPFieldChoice GetSPChoiceField(Guid listId, Guid fieldId)
        {
            // The "as" cast gives null for a field that is not a choice field, rather than
            // throwing.
            return web.Lists[listId].Fields[fieldId] as SPFieldChoice;
        }
    }
}
