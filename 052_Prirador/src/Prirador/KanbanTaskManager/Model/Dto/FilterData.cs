/*
 * Holds a set of board filters and answers, for a given SharePoint list or item, whether they
 * apply and what CAML they produce. MakeCAML folds each selected filter's CAML into one query.
 * Contains checks list IDs and field availability. CanAdd matches an item's user field against the
 * chosen users. UseFilterView looks up a per-list view entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    using FilterDefinition = Prirador.KanbanTaskManager.Configuration.v3.FilterDefinition;

    public class FilterData
    {
        public List<FilterDefinition> filters { get; set; }
        public List<string> lists { get; set; }
        public List<UserData> users { get; set; }
        public Dictionary<string, string> views { get; set; }
        public FieldInfo swimlane { get; set; }

        public const string showSubtasksFilterName = "Show subtasks";

        /// <summary>
        /// Skips unselected filters and filters without conditions. The first fragment seeds the
        /// result and each later one wraps it, so filters A, B, C with isAnd give And(And(A,B),C).
        /// Returns an empty string when nothing qualifies.
        /// </summary>
        public string MakeCAML(SPWeb web, TimeSpan offset, SPList list, bool isAnd = true)
        {
            string ret = string.Empty;
            if (filters != null)
                foreach (var filter in filters.Where(a => !a.isUnselected))
                {
                    if (filter.Conditions == null) continue;

                    string cml = filter.BuildFilterCaml(web, offset, list);

                    if (string.IsNullOrEmpty(ret)) ret = cml;
                    else if (isAnd) ret = CAML.And(ret, cml);
                    else ret = CAML.Or(ret, cml);
                }
            return ret;
        }

        public bool Contains(SPList list)
        {
            // A null or empty lists allows any list. Otherwise the list ID must match exactly in
            // Guid.ToString() form, which is lowercase with hyphens.
            if (lists != null && lists.Count > 0 && !lists.Any(a => a == list.ID.ToString())) return false;
            if (filters != null)
                foreach (var f in filters)
                {
                    // This loop checks every filter, including unselected ones, so a filter on a
                    // field the list lacks rejects the list.
                    if (f.HasFieldsNotInList(list)) return false;
                }
            return true;
        }

        public bool ContainsShowSubtasks()
        {
            return filters.Any(a => a.isSystem && a.Name == showSubtasksFilterName);
        }

        public bool UseFilterView(Guid listId)
        {
            // True only when views holds a non-null entry keyed by the list ID's string form.
            return (views != null && views.ContainsKey(listId.ToString()) && views[listId.ToString()] != null);
        }

        public bool CanAdd(SPListItem item, string userField)
        {
            // With no users chosen, every item passes. Otherwise the item passes if any user in
            // userField has a matching id.
            if (users != null && users.Any())
            {
                List<SPUser> a = ListItemExtensions.GetUserFieldUsers(item, userField);

                foreach (SPUser user in a)
                {
                    if (users.Any(b => b.id == user.ID))
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
