/*
 * Keeps hierarchical task numbering consistent in a SharePoint task list by reacting to item add,
 * update and delete events. Each task has a dotted outline number such as "2.3.1", a TaskIndex
 * giving its position in one flat ordering of the whole list, a parent lookup and optionally a WBS
 * copy of the outline number, and OutlinePair holds these values in memory. On adding, the new
 * task's values are computed and written into the pending AfterProperties. On a change of parent,
 * the moved task gets new values and SaveTask renumbers and reindexes the other affected tasks. On
 * deleting, descendants are removed and later tasks are shifted back, and the event handlers
 * suppress event firing so that the SystemUpdate and delete calls made on other items do not
 * re-enter this receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Diagnostics;

namespace Prirador.ResourceUtilization
{
    /// <summary>
    /// Every override guards its work the same way and writes any exception to the trace instead of
    /// rethrowing it, so a failed renumbering does not cancel the user's add, update or delete.
    /// </summary>
    [CLSCompliant(false)]
    public class OutlineSyncEventReceiver : SPItemEventReceiver
    {
        #region public overriden methods of SPItemEventReceiver base class

        /// <summary>
        /// An item is being added.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            // Turned off before any work because ApplyOutline on other items calls SystemUpdate,
            // which would otherwise raise ItemUpdating on this receiver again; the finally block
            // turns it back on even after an error.
            this.DisableEventFiring();
            try
            {
                // The list is taken from properties.List because the item does not exist yet while
                // it is being added.
                if (PriradorTaskFields.IsPriradorTaskList(properties.List))
                    this.OnTaskInserting(properties);
                base.ItemAdding(properties);
            }
            catch (Exception ex)
            {
                // Exceptions are only traced, so the add goes ahead with whatever AfterProperties
                // were set before the failure.
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }

        /// <summary>
        /// Chooses the new task's outline values from its requested parent and writes them into
        /// AfterProperties, so they are saved with the item itself rather than by a second update.
        /// </summary>
        private void OnTaskInserting(SPItemEventProperties properties)
        {
            // A value of -1 is treated as no parent, which makes this a top-level insert.
            int owner = SharePointHelper.GetInt32(properties.AfterProperties["OwningTaskID"]);

            OutlinePair pair = new OutlinePair();

            // Starting values; the subtask branch replaces the whole pair, and the root branch
            // overwrites the number and index but keeps the parent id of -1, which ApplyOutline
            // turns into an empty lookup.
            pair.OutlineNumber = "1";
            pair.TaskIndex = 0;
            pair.ParentTaskId = -1;

            if (owner != -1)
            {
                pair = OnSubTaskInsert(properties, owner);
            }
            else
            {
                // The site and web are opened inside the delegate because only objects created
                // there carry the elevated identity, so the queries see every task regardless of
                // the current user's rights; the using blocks dispose them.
                SPSecurity.CodeToRunElevated codeToRunElevated = new SPSecurity.CodeToRunElevated(() =>
                {
                    using (SPSite site = new SPSite(properties.WebUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPList list = web.Lists[properties.ListId];
                            SPListItemCollection items = GetTasks(list, -1, "<FieldRef Name=\"ID\"/>");

                            // The top-level number is one past the count of root tasks: with root
                            // tasks 1, 2 and 3 present, the new task becomes "4".
                            pair.OutlineNumber = (items.Count + 1).ToString();
                            // Puts the task at the end of the flat order: if the highest TaskIndex
                            // is 12 the new task gets 13, and in an empty list 0 + 1 = 1.
                            pair.TaskIndex = this.GetLastTaskIndex(list) + 1;
                        }
                    }
                });
                SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);

            }
            ApplyOutline(properties, pair);
        }

        /// <summary>
        /// Returns the highest TaskIndex in the list, or 0 when the list has no items, by sorting
        /// descending and reading only the first row.
        /// </summary>
        private int GetLastTaskIndex(SPList list)
        {
            SPQuery query = new SPQuery();
            query.RowLimit = 1;
            query.Query = string.Format("<OrderBy><FieldRef Name='{0}' Ascending='FALSE'/></OrderBy>",
                                        "TaskIndex");
            foreach (SPListItem taskItem in list.GetItems(query))
                return (int)(double)taskItem[PriradorTaskFields.TaskIndexFieldId];
            return 0;

        }

        /// <summary>
        /// Computes the values for a task placed as the last child of ownerId; it only reads the
        /// list, and callers write the result.
        /// </summary>
        private static OutlinePair OnSubTaskInsert(SPItemEventProperties properties, int ownerId)
        {
            // get parent Outline and TaskIndex
            OutlinePair pair = new OutlinePair();
            pair.ParentTaskId = ownerId;
            // The index is the position after the owner's last descendant, set below.

            SPSecurity.RunWithElevatedPrivileges(
                new SPSecurity.CodeToRunElevated(
                    () =>
                    {
                        using (SPSite site = new SPSite(properties.WebUrl))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                SPList list = web.Lists[properties.ListId];
                                SPListItem owner = list.GetItemById(ownerId);
                                OutlinePair ownerPair = ToOutline(owner);
                                // All descendants at any depth, ordered by TaskIndex, so the last
                                // one ends the owner's block in the flat order.
                                SPListItemCollection descendants = GetTasks(list, ownerPair.OutlineNumber, GetOutlineFields());
                                // Example: owner "2" at index 5 with descendants at 6, 7 and 8
                                // gives 9; an owner at index 5 with no descendants gives 6.
                                pair.TaskIndex = descendants.Count > 0
                                    ? (int)(double)descendants[descendants.Count - 1][PriradorTaskFields.TaskIndexFieldId] + 1
                                    : ownerPair.TaskIndex + 1;
                                int count = 0;
                                // Counts only direct children through the parent lookup, so
                                // grandchildren do not affect the last segment: with children
                                // "2.1" and "2.2" and grandchild "2.2.1", the new number is "2.3".
                                SPListItemCollection items = GetTasks(list, ownerId, "<FieldRef Name=\"ID\"/>");
                                if (items != null)
                                    count = items.Count;
                                pair.OutlineNumber = string.Format("{0}.{1}",
                                                                   owner[PriradorTaskFields.OutlineNumberFieldId],
                                                                   count + 1);
                            }
                        }
                    }));

            return pair;
        }

        /// <summary>
        /// Gets all children of specified task from specified list. Optionally
        /// project fields only specified in <paramref name="viewFields" />.
        /// </summary>
        /// <param name="list">List to process.</param>
        /// <param name="id">Task id.</param>
        /// <param name="viewFields">CAML query with list of ViewFields.</param>
        /// <returns>List of items.</returns>
        private static SPListItemCollection GetTasks(SPList list, int id, string viewFields)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            if (viewFields == null)
                throw new ArgumentNullException("viewFields");

            SPQuery query = new SPQuery();

            // An id of zero or less selects root tasks, whose parent lookup is empty; a positive
            // id is matched against the lookup's id rather than its display text, which
            // LookupId='TRUE' requests.
            if (id > 0)
                query.Query = string.Format(
                    "<Where>" +
                        "<Eq>" +
                            "<FieldRef Name='{0}' LookupId='TRUE'/>" +
                            "<Value Type='Lookup'>{2}</Value>" +
                        "</Eq>" +
                    "</Where>" +
                    "<OrderBy><FieldRef Name='{1}' /></OrderBy>",
                    "OwningTaskID",
                    "TaskIndex",
                    id);
            else
                query.Query = string.Format(
                    "<Where>" +
                        "<IsNull>" +
                            "<FieldRef Name='{0}'/>" +
                        "</IsNull>" +
                    "</Where>" +
                    "<OrderBy><FieldRef Name='{1}' /></OrderBy>",
                    "OwningTaskID",
                    "TaskIndex");

            // ViewFields limits the returned columns, so any field a caller reads later must be
            // listed in the string it passes.
            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        /// <summary>
        /// Same selection as the overload above, narrowed to tasks whose TaskIndex is strictly
        /// greater than afterIndex.
        /// </summary>
        private static SPListItemCollection GetTasks(SPList list, int id, int afterIndex, string viewFields)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            if (viewFields == null)
                throw new ArgumentNullException("viewFields");

            SPQuery query = new SPQuery();

            if (id > 0)
                query.Query = string.Format(
                    "<Where>" +
                        "<And>" +
                            "<Eq>" +
                                "<FieldRef Name='{0}' LookupId='TRUE'/>" +
                                "<Value Type='Lookup'>{2}</Value>" +
                            "</Eq>" +
                            "<Gt>" +
                                "<FieldRef Name='{1}'/>" +
                                "<Value Type='Number'>{3}</Value>" +
                            "</Gt>" +
                      "</And>" +
                    "</Where>" +
                    "<OrderBy><FieldRef Name='{1}' /></OrderBy>",
                    "OwningTaskID",
                    "TaskIndex",
                    id,
                    afterIndex);
            else
                query.Query = string.Format(
                    "<Where>" +
                        "<And>" +
                            "<IsNull>" +
                                "<FieldRef Name='{0}'/>" +
                            "</IsNull>" +
                            "<Gt>" +
                                "<FieldRef Name='{1}'/>" +
                                "<Value Type='Number'>{2}</Value>" +
                            "</Gt>" +
                        "</And>" +
                    "</Where>" +
                    "<OrderBy><FieldRef Name='{1}' /></OrderBy>",
                    "OwningTaskID",
                    "TaskIndex",
                    afterIndex);

            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        /// <summary>
        /// Gets all descendants of specified task from specified list. Optionally 
        /// project fields only specified in <paramref name="viewFields" />.
        /// </summary>
        /// <param name="list">List to process.</param>
        /// <param name="parentTaskOutlineNumber">Parent task outline number.</param>
        /// <param name="viewFields">CAML query with list of ViewFields.</param>
        /// <returns>List of items.</returns>
        private static SPListItemCollection GetTasks(SPList list, string parentTaskOutlineNumber, string viewFields)
        {
            // Searches for descendants by outline prefix rather than by parent lookup, so it
            // returns every level below the parent, ordered by TaskIndex.
            if (list == null)
                throw new ArgumentNullException("list");
            if (parentTaskOutlineNumber == null)
                throw new ArgumentNullException("parentTaskOutlineNumber");
            if (viewFields == null)
                throw new ArgumentNullException("viewFields");

            SPQuery query = new SPQuery();
            // The dot is appended before matching so "1" selects "1.2" and "1.2.1" but not "10" or
            // "11.1"; Escape encodes XML special characters so the value cannot break the CAML
            // markup.
            query.Query = string.Format(
                "<Where>" +
                    "<BeginsWith>" +
                        "<FieldRef Name='{0}' />" +
                        "<Value Type='Text'>{1}</Value>" +
                    "</BeginsWith>" +
                "</Where>" +
                "<OrderBy><FieldRef Name='{2}' /></OrderBy>",
                "OutlineNumber",
                System.Security.SecurityElement.Escape(parentTaskOutlineNumber + "."),
                "TaskIndex");

            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        /// <summary>
        /// Every task in the list whose TaskIndex is greater than afterIndex, in ascending order,
        /// whatever its parent; callers pass index - 1 when the range must include that index
        /// itself.
        /// </summary>
        private static SPListItemCollection GetTasksAfter(SPList list, int afterIndex, string viewFields)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            if (viewFields == null)
                throw new ArgumentNullException("viewFields");

            SPQuery query = new SPQuery();
            query.Query = string.Format(
                "<Where>" +
                    "<Gt>" +
                        "<FieldRef Name='{0}'/>" +
                        "<Value Type='Number'>{1}</Value>" +
                    "</Gt>" +
                "</Where>" +
                "<OrderBy><FieldRef Name='{0}' /></OrderBy>",
                "TaskIndex",
                afterIndex);

            query.ViewFields = viewFields;
            return list.GetItems(query);

        }

        /// <summary>
        /// Reads the outline values of the item with id newOwnerId under elevated rights and hands
        /// them back through the local that the delegate captures and assigns.
        /// </summary>
        private static OutlinePair GetSubtaskOwner(SPItemEventProperties properties, int newOwnerId)
        {
            OutlinePair ownerPair = null;

            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(() =>
                    {
                        using (SPSite site = new SPSite(properties.WebUrl))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                SPList list = web.Lists[properties.ListId];
                                SPListItem owner = list.GetItemById(newOwnerId);
                                ownerPair = ToOutline(owner);
                            }
                        }
                    }));

            return ownerPair;
        }

        /// <summary>
        /// Converts <paramref name="task" /> to <see cref="OutlinePair" />.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <exception cref="ArgumentNullException" />
        /// <returns>Task outline.</returns>
        private static OutlinePair ToOutline(SPListItem task)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            OutlinePair pair = new OutlinePair();
            pair.OutlineNumber = (string)task[PriradorTaskFields.OutlineNumberFieldId];
            pair.TaskIndex = (int)(double)task[PriradorTaskFields.TaskIndexFieldId];
            pair.ParentTaskId = SharePointHelper.GetInt32(task[PriradorTaskFields.ParentTaskFieldId]);
            return pair;
        }

        /// <summary>
        /// Applies outline number and task index from <paramref name="outlinePair" />
        /// to <paramref name="item" />.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="outlinePair">The outline pair.</param>
        /// <exception cref="ArgumentNullException" />
        private static void ApplyOutline(SPListItem item, OutlinePair outlinePair)
        {
            if (item == null)
                throw new ArgumentNullException("task");

            if (outlinePair == null)
                throw new ArgumentNullException("outlinePair");

            // Evaluated before the outline number is overwritten, because IsWbsMatchOn compares
            // WBS with the current number; checked afterwards it would match only when the number
            // was unchanged.
            bool updateWbs = IsWbsMatchOn(item);

            item[PriradorTaskFields.OutlineLevelFieldId] = outlinePair.OutlineLevel;
            item[PriradorTaskFields.OutlineNumberFieldId] = outlinePair.OutlineNumber;
            item[PriradorTaskFields.TaskIndexFieldId] = outlinePair.TaskIndex;
            // A parent id of zero or less clears the parent lookup.
            item[PriradorTaskFields.ParentTaskFieldId] = outlinePair.ParentTaskId <= 0 ? null : (object)outlinePair.ParentTaskId;

            if (updateWbs)
                item[PriradorTaskFields.WBSFieldId] = outlinePair.OutlineNumber;

            // SystemUpdate(false) saves without touching Modified and Editor and without a new
            // version, so renumbering does not show up as a user edit.
            item.SystemUpdate(false);
        }

        /// <summary>
        /// Writes the same values into the event's AfterProperties, so the pending add or update
        /// saves them instead of a separate item update.
        /// </summary>
        private static void ApplyOutline(SPItemEventProperties properties, OutlinePair outlinePair)
        {
            // When ListItem is null, as during ItemAdding, IsWbsMatchOn returns true and WBS
            // always follows the new outline number.
            bool updateWbs = IsWbsMatchOn(properties.ListItem);

            properties.AfterProperties["OutlineNumber"] = outlinePair.OutlineNumber;
            properties.AfterProperties["OutlineLevel"] = outlinePair.OutlineLevel;

            // Lookup values are written in the "id;#" form; an empty string clears the parent.
            if (outlinePair.ParentTaskId > 0)
                properties.AfterProperties["OwningTaskID"] = outlinePair.ParentTaskId.ToString() + ";#";
            else
                properties.AfterProperties["OwningTaskID"] = "";

            properties.AfterProperties["TaskIndex"] = outlinePair.TaskIndex;

            if (updateWbs)
                properties.AfterProperties["WBS"] = properties.AfterProperties["OutlineNumber"];
        }

        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            // Outline values were already set in ItemAdding; this handler only reaches the base
            // handler inside the same suppress-and-trace wrapper.
            this.DisableEventFiring();
            try
            {
                PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList);
                base.ItemAdded(properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }

        /// <summary>
        /// An item is being updated.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            this.DisableEventFiring();
            try
            {
                // Here the item already exists, so the list is taken from the stored ListItem.
                if (PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList))
                    this.OnTaskChanging(properties);

                base.ItemUpdating(properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }

        /// <summary>
        /// Compares the stored parent with the requested one; when it changes, it computes the
        /// moved task's new values into AfterProperties and then renumbers the rest of the list
        /// through SaveTask.
        /// </summary>
        private void OnTaskChanging(SPItemEventProperties properties)
        {
            // Old parent from the saved item, new parent from the pending update; -1 means no
            // parent in both.
            int sourceOwnerId = SharePointHelper.GetInt32(properties.ListItem[PriradorTaskFields.ParentTaskFieldId]);
            int newOwnerId = SharePointHelper.GetInt32(properties.AfterProperties["OwningTaskID"]);
            // Captured before any change so SaveTask knows the task's old number, level and index.
            OutlinePair childPair = ToOutline(properties.ListItem);

            // Subtask becomes a top-level task. Its number is taken as the one after its former
            // parent's top-level number.
            if (sourceOwnerId != -1 && newOwnerId == -1)
            {
                OutlinePair newOwner = this.MoveSubtaskToRoot(properties, sourceOwnerId);
                SaveTask(properties.ListItem, childPair, newOwner);
                return;
            }

            if (sourceOwnerId == -1 && newOwnerId != -1)
            {
                // Root task to task
                OutlinePair pair = this.MoveRootToSubtask(properties, newOwnerId);
                SaveTask(properties.ListItem, childPair, pair);
                return;
            }

            // change owner
            if (sourceOwnerId != -1 && sourceOwnerId != newOwnerId)
            {
                OutlinePair newOwner = this.MoveRootToSubtask(properties, newOwnerId);
                SaveTask(properties.ListItem, childPair, newOwner);
            }
        }

        /// <summary>
        /// Places sourceItem as the last child under the task with id ownerId and renumbers the
        /// list through SaveTask, working on list items directly rather than on event properties.
        /// </summary>
        private void MoveSubtaskToSubtask(SPListItem sourceItem, int ownerId)
        {
            if (sourceItem == null)
                throw new ArgumentNullException("task");

            SPListItem target = GetTask(sourceItem.ParentList, ownerId);
            OutlinePair ownerPair = ToOutline(target);
            OutlinePair childPair = ToOutline(sourceItem);

            OutlinePair newPair;

            // Every descendant of the new owner, ordered by TaskIndex.
            SPListItemCollection taskColl = GetTasks(target.ParentList, ownerPair.OutlineNumber, "<FieldRef Name=\"ID\"/><FieldRef Name=\"OutlineLevel\"/><FieldRef Name=\"OutlineNumber\"/><FieldRef Name=\"WBS\"/><FieldRef Name=\"TaskIndex\"/><FieldRef Name=\"OwningTaskID\"/>");

            // With no descendants, owner "2" at index 5 yields "2.1" at index 6.
            if (taskColl.Count == 0)
            {
                // в уровень подзадач той задачи
                newPair = new OutlinePair()
                {
                    TaskIndex = ownerPair.TaskIndex + 1,
                    OutlineNumber = ownerPair.OutlineNumber + ".1",
                    ParentTaskId = ownerId
                };

                this.SaveTask(sourceItem, childPair, newPair);
                return;
            }

            // The last descendant in flat order; the moved task follows it by one index and takes
            // the next number, so a last descendant "2.2" at index 8 gives "2.3" at index 9.
            var prevItem = taskColl[taskColl.Count - 1];

            OutlinePair prevPair = ToOutline(prevItem);

            newPair = new OutlinePair()
                {
                    TaskIndex = prevPair.TaskIndex + 1,
                    OutlineNumber = OutlinePair.IncrementNumber(prevPair.OutlineNumber),
                    ParentTaskId = ownerId
                };

            this.SaveTask(sourceItem, childPair, newPair);
        }

        /// <summary>
        /// Updates every other task affected by moving one task and its descendants from childPair
        /// to newPair. It relies on a task's descendants holding the indexes directly after it, so
        /// childPair.TaskIndex + 1 through childPair.TaskIndex + count form the moved block. The
        /// moved task itself is skipped, because its values go through AfterProperties.
        /// </summary>
        private void SaveTask(SPListItem sourceItem, OutlinePair childPair, OutlinePair newPair)
        {
            // True when the task moves to an earlier index or to a deeper level; the first branch
            // then walks from the new position, the second from the old one.
            bool sourceGreeterInLocationThenNew = childPair.TaskIndex > newPair.TaskIndex || childPair.OutlineLevel < newPair.OutlineLevel;
            // The count is the size of the block below the moved task, found from its old outline
            // number.
            SPListItemCollection taskColl = GetTasks(sourceItem.ParentList, childPair.OutlineNumber, "<FieldRef Name=\"ID\"/><FieldRef Name=\"OutlineLevel\"/><FieldRef Name=\"OutlineNumber\"/><FieldRef Name=\"WBS\"/><FieldRef Name=\"TaskIndex\"/><FieldRef Name=\"OwningTaskID\"/>");


            int count = taskColl.Count;

            // These parent numbers limit which siblings are renumbered; a top-level task gives "",
            // which IsChildNumber treats as containing every task.
            string childParent = OutlinePair.ParentNumber(childPair.OutlineNumber);
            string newParent = OutlinePair.ParentNumber(newPair.OutlineNumber);

            if (sourceGreeterInLocationThenNew)
            {
                // Starts at newPair.TaskIndex itself, so the task now holding the target position
                // is included.
                var siblings = GetTasksAfter(sourceItem.ParentList, newPair.TaskIndex - 1, "<FieldRef Name=\"ID\"/><FieldRef Name=\"OutlineLevel\"/><FieldRef Name=\"OutlineNumber\"/><FieldRef Name=\"WBS\"/><FieldRef Name=\"TaskIndex\"/><FieldRef Name=\"OwningTaskID\"/>");

                foreach (SPListItem sib in siblings)
                {
                    // Two separate reads of the same item: op keeps the stored values for
                    // comparison, and oldOp receives the changes.
                    OutlinePair op = ToOutline(sib);
                    OutlinePair oldOp = ToOutline(sib);

                    int taskIndex = op.TaskIndex;

                    // Tasks between the target and the old position under the new parent have
                    // their segment at the new level raised by one and their index moved past the
                    // inserted block of count + 1 tasks; with newPair "1.3", an existing "1.3"
                    // becomes "1.4".
                    if (taskIndex < childPair.TaskIndex && OutlinePair.IsChildNumber(newParent, oldOp.OutlineNumber))
                    {
                        oldOp.OutlineNumber = OutlinePair.AdjustNumber(oldOp.OutlineNumber, 1, newPair.OutlineLevel);
                        oldOp.TaskIndex++;
                        oldOp.TaskIndex += count;
                    }
                    else if (taskIndex < childPair.TaskIndex)
                    {
                        // Other tasks in that range only move later in the flat order by the block
                        // size.
                        oldOp.TaskIndex += count + 1;
                    }
                    else if (taskIndex != childPair.TaskIndex)
                    {
                        // A descendant of the moved task keeps its offset from the task, now
                        // counted from the new index. In the next case, later tasks under the old
                        // parent close the gap at the old level: when the task leaves "2.2", "2.3"
                        // becomes "2.2".
                        if (taskIndex > childPair.TaskIndex && taskIndex <= childPair.TaskIndex + count)
                        {
                            oldOp.TaskIndex = newPair.TaskIndex + (taskIndex - childPair.TaskIndex);
                            // The old prefix and its dot are replaced, so moving "3" to "1.3"
                            // turns descendant "3.2" into "1.3.2".
                            oldOp.OutlineNumber = newPair.OutlineNumber + "." + (oldOp.OutlineNumber.Substring(childPair.OutlineNumber.Length + 1));
                        }

                        else if (taskIndex > (childPair.TaskIndex + count) && OutlinePair.IsChildNumber(childParent, oldOp.OutlineNumber))
                            oldOp.OutlineNumber = OutlinePair.AdjustNumber(op.OutlineNumber, -1, childPair.OutlineLevel);
                    }

                    // The != operator compares all four outline values, so only tasks that
                    // actually changed are saved.
                    if (oldOp != op)
                        ApplyOutline(sib, oldOp);

                }
            }
            else
            {
                // Walks from the task's old position, including it, to the end of the list.
                SPListItemCollection sibsAfter = GetTasksAfter(sourceItem.ParentList, childPair.TaskIndex - 1, "<FieldRef Name=\"ID\"/><FieldRef Name=\"OutlineLevel\"/><FieldRef Name=\"OutlineNumber\"/><FieldRef Name=\"WBS\"/><FieldRef Name=\"TaskIndex\"/><FieldRef Name=\"OwningTaskID\"/>");

                foreach (SPListItem sib in sibsAfter)
                {
                    OutlinePair curPair = ToOutline(sib);
                    OutlinePair oldPair = ToOutline(sib);

                    int taskIndex = curPair.TaskIndex;

                    if (taskIndex != childPair.TaskIndex)
                    {
                        // Descendants keep their offset from the moved task, now counted from
                        // newPair.TaskIndex, and their prefix is rewritten as in the first branch.
                        if (taskIndex > childPair.TaskIndex && taskIndex <= childPair.TaskIndex + count)
                        {
                            oldPair.TaskIndex = newPair.TaskIndex + (taskIndex - childPair.TaskIndex);
                            oldPair.OutlineNumber = newPair.OutlineNumber + "." +
                                                    oldPair.OutlineNumber.Substring(
                                                        childPair.OutlineNumber.Length + 1);
                        }
                        else if (taskIndex > (childPair.TaskIndex + count) &&
                                 OutlinePair.IsChildNumber(childParent, oldPair.OutlineNumber))
                            oldPair.OutlineNumber = OutlinePair.AdjustNumber(curPair.OutlineNumber, -1, childPair.OutlineLevel);

                        else if (taskIndex < newPair.TaskIndex)
                        {
                            // Tasks between the old block and the new position move earlier by the
                            // block size of count + 1 to fill the vacated indexes; the checks run
                            // in order, so a task matched by an earlier case is not shifted here.
                            oldPair.TaskIndex = oldPair.TaskIndex - 1 -
                                                count;
                        }
                        else if (taskIndex > newPair.TaskIndex && OutlinePair.IsChildNumber(newParent, oldPair.OutlineNumber))
                            oldPair.OutlineNumber = OutlinePair.AdjustNumber(oldPair.OutlineNumber, 1, newPair.OutlineLevel);
                    }

                    if (oldPair != curPair)
                        ApplyOutline(sib, oldPair);
                }
            }
        }

        /// <summary>
        /// Fetches a task by list item id after checking the list.
        /// </summary>
        private static SPListItem GetTask(SPList list, int id)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            return list.GetItemById(id);
        }

        /// <summary>
        /// Finds the single task at a given flat position and returns null when no task holds that
        /// index.
        /// </summary>
        private static SPListItem GetTaskByTaskIndex(SPList list, int taskIndex, string viewFields)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            if (viewFields == null)
                throw new ArgumentNullException("viewFields");

            SPQuery query = new SPQuery();
            query.Query = string.Format(
                "<Where><Eq><FieldRef Name='{0}' /><Value Type='Number'>{1}</Value></Eq></Where>",
                "TaskIndex", taskIndex);

            query.ViewFields = viewFields;
            query.RowLimit = 1;

            SPListItemCollection items = list.GetItems(query);
            if (items.Count > 0)
                return items[0];

            return null;
        }

        /// <summary>
        /// Computes the values for a subtask that becomes top-level and writes them into
        /// AfterProperties; only the number and parent change.
        /// </summary>
        private OutlinePair MoveSubtaskToRoot(SPItemEventProperties properties, int siblingId)
        {
            // get sibling Outline and TaskIndex
            OutlinePair sibling = GetSubtaskOwner(properties, siblingId);

            // calculate new outline pair
            OutlinePair newPair = new OutlinePair();
            // The former parent's top-level number plus one. For example, the parent "3"
            // gives "4", and "1.2" gives "2".
            newPair.OutlineNumber = OutlinePair.IncrementNumber(sibling.OutlineNumber.Split('.')[0]);
            // Read from the stored item, because the flat position does not change in this move.
            newPair.TaskIndex = (int)(double)properties.ListItem[PriradorTaskFields.TaskIndexFieldId];
            // The caller takes this path only when the requested parent is -1, so ApplyOutline
            // clears the lookup.
            newPair.ParentTaskId = SharePointHelper.GetInt32(properties.AfterProperties["OwningTaskID"]);

            // update
            ApplyOutline(properties, newPair);

            // return created pair
            return newPair;
        }

        /// <summary>
        /// Places the task as the last child of ownerId using OnSubTaskInsert and writes the result
        /// into AfterProperties.
        /// </summary>
        private OutlinePair MoveRootToSubtask(SPItemEventProperties properties, int ownerId)
        {
            OutlinePair newPair = OnSubTaskInsert(properties, ownerId);

            // update
            ApplyOutline(properties, newPair);
            // return created pair
            return newPair;
        }

        /// <summary>
        /// True when there is no item, when WBS is empty, or when it still equals the outline
        /// number; a WBS set to anything else is left alone by both ApplyOutline overloads.
        /// </summary>
        private static bool IsWbsMatchOn(SPListItem item)
        {
            // adjust WBS only if WBS is updated in sync with project details task number
            return item == null || item[PriradorTaskFields.WBSFieldId] == null || 
                    (string.Empty.Equals(item[PriradorTaskFields.WBSFieldId])) ||
                    (object.Equals(item[PriradorTaskFields.OutlineNumberFieldId], item[PriradorTaskFields.WBSFieldId]));
        }

        /// <summary>
        /// An item was updated.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            // Renumbering happened in ItemUpdating; this handler only reaches the base handler
            // inside the same wrapper.
            this.DisableEventFiring();
            try
            {
                PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList);
                base.ItemUpdated(properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }

        /// <summary>
        /// The columns projected by the renumbering queries; ToOutline and IsWbsMatchOn read these,
        /// so an item fetched with a narrower projection would lack them.
        /// </summary>
        private static string GetOutlineFields()
        {
            return "<FieldRef Name=\"ID\"/><FieldRef Name=\"OutlineLevel\"/><FieldRef Name=\"OutlineNumber\"/><FieldRef Name=\"WBS\"/><FieldRef Name=\"TaskIndex\"/><FieldRef Name=\"OwningTaskID\"/>";
        }
        /// <summary>
        /// An item is being deleted.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            this.DisableEventFiring();
            try
            {
                // Deletes the task's descendants first, then shifts every later task back by the
                // number of tasks removed.
                if (PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList))
                {
                    int count = DeleteTasks(properties.ListItem);
                    // Runs after DeleteTasks but reads the task being deleted, which still exists
                    // during ItemDeleting.
                    OutlinePair pair = ToOutline(properties.ListItem);
                    // The shift covers the descendants and the task itself: deleting "2" with two
                    // descendants gives -3.
                    this.ReindexTasks(properties.ListItem.ParentList, pair, -1 * (count + 1));
                }
                base.ItemDeleting(properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }

        /// <summary>
        /// Moves every task after pair.TaskIndex by shift in the flat order and renumbers those
        /// under the same parent at pair's level by one step in the direction of shift.
        /// </summary>
        private void ReindexTasks(SPList list, OutlinePair pair, int shift)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            // The strict greater-than leaves out the removed task's own index.
            SPListItemCollection taskColl = GetTasksAfter(list, pair.TaskIndex, GetOutlineFields());

            string parentOutline = OutlinePair.ParentNumber(pair.OutlineNumber);

            foreach (SPListItem task in taskColl)
            {
                OutlinePair p = ToOutline(task);
                p.TaskIndex = p.TaskIndex + shift;

                // Deleting "2.3" gives parent "2", so "2.4" becomes "2.3" and "2.4.1" becomes
                // "2.3.1", while "3" keeps its number and only changes index; for a top-level task
                // every later task is renumbered at level 1.
                if (p.OutlineNumber.StartsWith(parentOutline+".") || string.IsNullOrEmpty(parentOutline))
                {
                    string newOutline = OutlinePair.AdjustNumber(p.OutlineNumber, Math.Sign(shift), pair.OutlineLevel);
                    p.OutlineNumber = newOutline;
                }
                // Each task is saved even when its number is unchanged, because its index moves by
                // shift.
                ApplyOutline(task, p);
            }
        }

        /// <summary>
        /// Removes every descendant of parentTask and returns how many there were; the task itself
        /// is left for the pending delete.
        /// </summary>
        private int DeleteTasks(SPListItem parentTask)
        {
            if (parentTask == null)
                throw new ArgumentNullException("parentTask");

            OutlinePair parentPair = ToOutline(parentTask);

            SPListItemCollection items = GetTasks(parentTask.ParentList, parentPair.OutlineNumber, GetOutlineFields());
            // delete
            int count = items.Count;
            // The count is read before this loop because each Delete(0) removes the first item
            // from the list and the collection, shrinking it until empty; with event firing off,
            // these deletions do not call ItemDeleting again.
            while (items.Count > 0)
            {
                items.Delete(0);
            }
            return count;
        }


        /// <summary>
        /// An item was deleted.
        /// </summary>
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            // Outline work was done in ItemDeleting; this handler only reaches the base handler
            // inside the same wrapper.
            this.DisableEventFiring();
            try
            {
                PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList);
                base.ItemDeleted(properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion
    }

    /// <summary>
    /// In-memory copy of one task's outline values; OutlineLevel comes from the number, and
    /// equality compares all four values so SaveTask can tell whether a task changed.
    /// </summary>
    class OutlinePair
    {
        #region Static methods

        /// <summary>
        /// Raises only the last segment: "3" gives "4" and "1.2" gives "1.3"; int.Parse throws
        /// FormatException on a non-numeric last segment.
        /// </summary>
        public static string IncrementNumber(string number)
        {
            if (number == null)
                throw new ArgumentNullException("number");
            int pos = number.LastIndexOf('.');
            if (pos == -1)
            {
                int x = int.Parse(number) + 1;
                return x.ToString();
            }
            else
                return number.Substring(0, pos+1) + (int.Parse(number.Substring(pos+1)) + 1).ToString();
        }

        #endregion
        /// <summary>
        /// Shows index, parent id and number, for example "[#9:2] 2.3".
        /// </summary>
        public override string ToString()
        {
            return string.Format("[#{0}:{3}] {2}", this.TaskIndex, this.OutlineLevel, this.OutlineNumber, this.ParentTaskId);
        }
        public override bool Equals(object obj)
        {
            OutlinePair other = obj as OutlinePair;
            if (obj == null)
                return false;
            return other.OutlineLevel == this.OutlineLevel && this.OutlineNumber == other.OutlineNumber && this.TaskIndex == other.TaskIndex && this.ParentTaskId == other.ParentTaskId;
        }
        /// <summary>
        /// object.Equals handles null on either side and otherwise calls Equals; using == here
        /// would call this operator again.
        /// </summary>
        public static bool operator == (OutlinePair x, OutlinePair y)
        {
            return object.Equals(x, y);
        }

        public static bool operator !=(OutlinePair x, OutlinePair y)
        {
            return !object.Equals(x, y);
        }

        /// <summary>
        /// Combines the member hashes with bitwise OR, so pairs that are equal under Equals get
        /// equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.OutlineNumber == null)
                return ((((this.OutlineLevel.GetHashCode() | this.TaskIndex.GetHashCode())) | this.ParentTaskId.GetHashCode()));
            return ((((this.OutlineLevel.GetHashCode() | this.OutlineNumber.GetHashCode()) | this.TaskIndex.GetHashCode())) | this.ParentTaskId.GetHashCode());
        }

        /// <summary>
        /// "1.2.3" gives "1.2"; a top-level number such as "4", a null or an empty string gives "".
        /// </summary>
        internal static string ParentNumber(string outlineNumber)
        {
            if (string.IsNullOrEmpty(outlineNumber))
                return string.Empty;
            
            int pos = outlineNumber.LastIndexOf('.');
            if (pos != -1)
                return outlineNumber.Substring(0, pos);
            return string.Empty;
        }

        /// <summary>
        /// pos is the 1-based level whose segment changes by num: ("2.3.1", 1, 2) gives "2.4.1"; a
        /// pos above the number of segments throws IndexOutOfRangeException.
        /// </summary>
        internal static string AdjustNumber(string outlineNumber, int num, int pos)
        {
            string[] nums = outlineNumber.Split('.');
            nums[pos - 1] = (int.Parse(nums[pos - 1]) + num).ToString();
            return string.Join(".", nums);
        }

        /// <summary>
        /// An empty parent means the top level, which contains every task; otherwise the dot suffix
        /// keeps "1" from claiming "10", and any depth below counts, so "1" contains "1.2.3".
        /// </summary>
        internal static bool IsChildNumber(string parentIdNumber, string taskNumber)
        {
            if (taskNumber == null)
                throw new ArgumentNullException("taskNumber");
            if (parentIdNumber == null)
                throw new ArgumentNullException("parentIdNumber");
            if (string.IsNullOrEmpty(parentIdNumber))
                return true;
            if (taskNumber.StartsWith(parentIdNumber + "."))
                return true;
            return false;
        }

        public string OutlineNumber { get; set; }
        /// <summary>
        /// Number of dotted segments, so "1.2.3" is level 3; reading it while OutlineNumber is null
        /// throws.
        /// </summary>
        public int OutlineLevel 
        {
            get { return this.OutlineNumber.Split('.').Length; }
        }
        /// <summary>
        /// Position in one flat ordering of the whole list, in which each task's descendants
        /// directly follow it.
        /// </summary>
        public int TaskIndex { get; set; }
        /// <summary>
        /// Id of the parent task; ApplyOutline treats zero or less as no parent.
        /// </summary>
        public int ParentTaskId { get; set; }
    }
}
