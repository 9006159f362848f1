using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.ResourceUtilization
{
    /// <summary>
    /// List Item Events
    /// </summary>
    [CLSCompliant(false)]
    public class OutlineSyncEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OutlineSyncEventReceiver"/> class.
        /// </summary>
        public OutlineSyncEventReceiver()
        {
        }

        #region ItemAdding
        /// <summary>
        /// Occurs before an item is added to the list.
        /// </summary>
        /// <param name="properties">An <see cref="T:SPItemEventProperties"/> object that represents properties of the event handler.</param>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            // Event firing is turned off so that the SystemUpdate and Delete calls made while
            // renumbering do not re-enter this receiver. The finally block turns it back on even
            // when an exception is thrown.
            this.DisableEventFiring();
            try
            {
                if (PriradorTaskFields.IsPriradorTaskList(properties.List))
                {
                    OnTaskAdding(properties);
                }
                base.ItemAdding(properties);
            }
            catch (Exception ex)
            {
                // Exceptions are only traced, never rethrown, so the add goes ahead even if the
                // outline fields could not be computed.
                Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion

        #region UpdateFieldsBeforeInsert
        /// <summary>
        /// This function calculates the OutlineNumber, 
        /// OutlineLevel, and TaskIndex fields for the task being added 
        /// to the Task List.
        /// </summary>
        /// <param name="properties"></param>
        private void OnTaskAdding(SPItemEventProperties properties)
        {
            // These are the defaults for a root task. Revision holds the parent task ID, and -1
            // means the task has no parent.
            HierarchicalNumber outlinePair = new HierarchicalNumber() { Number = "1", Sequence = 0, Revision = -1 };

            // A return of -1 means no parent was chosen. Every parent check in this class compares
            // against -1.
            int owningTaskId =
                FieldHelper.ToInt32OrMinusOne(properties.AfterProperties[PriradorTaskFields.ParentTaskFieldName]);

            if (owningTaskId != -1)
            {
                // Compute outlinePair for tasks other than root task elevated
                outlinePair = ComputeNewTaskOutlineInfo(properties, owningTaskId);
            }
            else
            {
                // Runs with elevated privileges so that the count and the highest-index queries
                // see every item in the list. The site is opened inside the delegate so that it
                // takes on the elevated identity.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite taskSite = new SPSite(properties.WebUrl))
                    using (SPWeb web = taskSite.OpenWeb())
                    {
                        SPList list = web.Lists[properties.ListId];
                        SPListItemCollection rootTasks = GetRelatedTaskItems(list, -1, "<FieldRef Name=\"ID\"/>");
                        // The new root is numbered after the existing roots. For example, with 3
                        // root tasks it becomes "4".
                        outlinePair.Number = (rootTasks.Count + 1).ToString();
                        // One past the highest TaskIndex in the whole list, so the new root task
                        // goes to the end of the ordering.
                        outlinePair.Sequence = GetMaximumTaskIndex(list) + 1;
                    }
                });
            }

            // Update all relevant fields to conform to Task List's definition
            UpdateTaskFieldsBeforeInsert(properties, outlinePair);
        }

        private int GetMaximumTaskIndex(SPList taskList)
        {
            SPQuery query = new SPQuery();
            // Sorting descending with a row limit of 1 returns only the item that has the highest
            // TaskIndex.
            query.RowLimit = 1;
            query.Query = string.Format(@"<OrderBy><FieldRef Name='{0}' Ascending='FALSE'/></OrderBy>", PriradorTaskFields.TaskIndexFieldName);

            foreach (SPListItem item in taskList.GetItems(query))
            {
                // TaskIndex is stored as a number field and read back as a double, so it has to be
                // unboxed as double before the cast to int.
                return (int)(double)item[PriradorTaskFields.TaskIndexFieldId];
            }

            // An empty list yields 0, so the first task gets index 1.
            return 0;
        }

        private static HierarchicalNumber ComputeNewTaskOutlineInfo(SPItemEventProperties properties, int owningTaskId)
        {
            HierarchicalNumber resultPair = new HierarchicalNumber();
            // The parent ID is carried in Revision so that it can be written back to the lookup
            // field later.
            resultPair.Revision = owningTaskId;
            // The sequence is the position after the parent's last descendant, set below.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite taskSite = new SPSite(properties.WebUrl))
                using (SPWeb web = taskSite.OpenWeb())
                {
                    SPList list = web.Lists[properties.ListId];
                    SPListItem parentTask = list.GetItemById(owningTaskId);
                    HierarchicalNumber parentPair = GetOutlinePairForItem(parentTask);
                    SPListItemCollection subTasks = GetSubTaskItems(list, parentPair.Number, GetRelatedTaskItemsFieldViewDefinition());
                    resultPair.Sequence = subTasks.Count > 0 ? GetOutlinePairForItem(subTasks[subTasks.Count - 1]).Sequence + 1 : parentPair.Sequence + 1;
                    int lastIndex = 0;
                    // Only direct children are counted, because the query matches on the parent
                    // lookup ID.
                    SPListItemCollection collection = GetRelatedTaskItems(list, owningTaskId, "<FieldRef Name=\"ID\"/>");
                    if (collection != null)
                    {
                        lastIndex = collection.Count;
                    }

                    // The new task becomes the next direct child. For example, a parent "2.1" with
                    // 3 children gives "2.1.4".
                    resultPair.Number = string.Format("{0}.{1}", parentTask[PriradorTaskFields.OutlineNumberFieldId], lastIndex + 1);
                }
            });
            return resultPair;
        }

        private static SPListItemCollection GetRelatedTaskItems(SPList list, int parentTaskId, string viewFields)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (viewFields == null)
            {
                throw new ArgumentNullException("viewFields");
            }

            SPQuery query = new SPQuery();
            // A parent ID of zero or less selects root tasks, which are the tasks whose parent
            // lookup is empty.
            if (parentTaskId <= 0)
            {
                query.Query = string.Format(@"<Where><IsNull><FieldRef Name='{0}'/></IsNull></Where><OrderBy><FieldRef Name='{1}' /></OrderBy>", PriradorTaskFields.ParentTaskFieldName, PriradorTaskFields.TaskIndexFieldName);
            }
            else
            {
                // LookupId='TRUE' makes the comparison use the lookup's item ID instead of its
                // display text.
                query.Query = string.Format(@"<Where><Eq><FieldRef Name='{0}' LookupId='TRUE'/><Value Type='Lookup'>{2}</Value></Eq></Where><OrderBy><FieldRef Name='{1}' /></OrderBy>", PriradorTaskFields.ParentTaskFieldName, PriradorTaskFields.TaskIndexFieldName, parentTaskId);
            }

            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        private static SPListItemCollection GetRelatedAndBelowTaskItems(SPList list, int parentTaskId, int lastIndex, string viewFields)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (viewFields == null)
            {
                throw new ArgumentNullException("viewFields");
            }

            SPQuery query = new SPQuery();
            if (parentTaskId <= 0)
            {
                query.Query = string.Format(@"<Where><And><IsNull><FieldRef Name='{0}'/></IsNull><Gt><FieldRef Name='{1}'/><Value Type='Number'>{2}</Value></Gt></And></Where><OrderBy><FieldRef Name='{1}' /></OrderBy>", PriradorTaskFields.ParentTaskFieldName, PriradorTaskFields.TaskIndexFieldName, lastIndex);
            }
            else
            {
                query.Query = string.Format(@"<Where><And><Eq><FieldRef Name='{0}' LookupId='TRUE'/><Value Type='Lookup'>{2}</Value></Eq><Gt><FieldRef Name='{1}'/><Value Type='Number'>{3}</Value></Gt></And></Where><OrderBy><FieldRef Name='{1}' /></OrderBy>", PriradorTaskFields.ParentTaskFieldName, PriradorTaskFields.TaskIndexFieldName, parentTaskId, lastIndex);
            }

            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        private static SPListItemCollection GetSubTaskItems(SPList list, string parentTaskOutlineNumber, string viewFields)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (parentTaskOutlineNumber == null)
            {
                throw new ArgumentNullException("parentTaskOutlineNumber");
            }

            if (viewFields == null)
            {
                throw new ArgumentNullException("viewFields");
            }

            SPQuery query = new SPQuery();
            // The trailing dot keeps "1" from matching "10". The match covers every descendant at
            // any depth, not just direct children, and the results are ordered by TaskIndex. The
            // value is HTML-encoded so that it stays valid inside the CAML XML.
            query.Query = string.Format(
                @"<Where><BeginsWith><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></BeginsWith></Where><OrderBy><FieldRef Name='{2}' /></OrderBy>",
                PriradorTaskFields.OutlineNumberFieldName,
                SPEncode.HtmlEncode(parentTaskOutlineNumber + "."),
                PriradorTaskFields.TaskIndexFieldName);
            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        private static SPListItemCollection GetTasksStartingWithTaskIndex(SPList list, int lastIndex, string viewFields)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (viewFields == null)
            {
                throw new ArgumentNullException("viewFields");
            }

            SPQuery query = new SPQuery();
            // The comparison is strictly greater than, so callers pass one less than the first
            // index they want to include.
            query.Query = string.Format(@"<Where><Gt><FieldRef Name='{0}'/><Value Type='Number'>{1}</Value></Gt></Where><OrderBy><FieldRef Name='{0}' /></OrderBy>", PriradorTaskFields.TaskIndexFieldName, lastIndex);
            query.ViewFields = viewFields;
            return list.GetItems(query);
        }

        /// <summary>
        /// Reads the outline data of the given task under elevated privileges.
        /// </summary>
        private static HierarchicalNumber InitializeOutlinePairForTask(SPItemEventProperties properties, int owningTaskId)
        {
            HierarchicalNumber pair = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite taskSite = new SPSite(properties.WebUrl))
                using (SPWeb web = taskSite.OpenWeb())
                {
                    SPList list = web.Lists[properties.ListId];
                    SPListItem parentTask = list.GetItemById(owningTaskId);
                    pair = GetOutlinePairForItem(parentTask);
                }
            });

            return pair;
        }

        private static HierarchicalNumber GetOutlinePairForItem(SPListItem task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            HierarchicalNumber result = new HierarchicalNumber();

            // Field values are read by Guid. The queries and AfterProperties use the internal
            // field names instead.
            result.Number = (string)task[PriradorTaskFields.OutlineNumberFieldId];
            result.Sequence = (int)(double)task[PriradorTaskFields.TaskIndexFieldId];
            // Revision becomes the parent ID, or -1 when the task has no parent.
            result.Revision = FieldHelper.ToInt32OrMinusOne(task[PriradorTaskFields.ParentTaskFieldId]);

            return result;
        }

        private static void SetOutlinePairForItem(SPListItem task, HierarchicalNumber outlinePair)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            if (outlinePair == null)
            {
                throw new ArgumentNullException("outlinePair");
            }

            // This check has to run before the outline number is overwritten, because it compares
            // WBS against the old outline number.
            bool wbsIsOutlineNumber = WbsIsOutlineNumber(task);
            // The outline level is the number of parts in the outline number. For example, "2.1.4"
            // has level 3.
            task[PriradorTaskFields.OutlineLevelFieldId] = outlinePair.PartCount;
            task[PriradorTaskFields.OutlineNumberFieldId] = outlinePair.Number;
            task[PriradorTaskFields.TaskIndexFieldId] = outlinePair.Sequence;
            // A Revision of zero or less clears the parent lookup, which makes the item a root
            // task.
            task[PriradorTaskFields.ParentTaskFieldId] = outlinePair.Revision > 0 ? outlinePair.Revision : (object)null;

            if (wbsIsOutlineNumber)
                task[PriradorTaskFields.WBSFieldId] = outlinePair.Number;
            // SystemUpdate(false) saves the changes without creating a new version or changing the
            // Modified fields.
            task.SystemUpdate(false);
        }

        private static void UpdateTaskFieldsBeforeInsert(SPItemEventProperties properties, HierarchicalNumber outlinePair)
        {
            // The check is made against the stored item, because AfterProperties does not hold the
            // old WBS value.
            bool wbsIsOutlineNumber = WbsIsOutlineNumber(properties.ListItem);
            properties.AfterProperties[PriradorTaskFields.OutlineNumberFieldName] = outlinePair.Number;
            properties.AfterProperties[PriradorTaskFields.OutlineLevelFieldName] = outlinePair.PartCount;
            // Lookup values in AfterProperties use the "id;#" form. An empty string clears the
            // parent.
            if (outlinePair.Revision > 0)
                properties.AfterProperties[PriradorTaskFields.ParentTaskFieldName] = outlinePair.Revision.ToString() + ";#";
            else
                properties.AfterProperties[PriradorTaskFields.ParentTaskFieldName] = "";
            properties.AfterProperties[PriradorTaskFields.TaskIndexFieldName] = outlinePair.Sequence;

            if (wbsIsOutlineNumber)
                properties.AfterProperties[PriradorTaskFields.WBSFieldName] = properties.AfterProperties[PriradorTaskFields.OutlineNumberFieldName];
        }
        #endregion

        #region ItemAdded
        /// <summary>
        /// Occurs when an item was added.
        /// </summary>
        /// <param name="properties">An <see cref="T:SPItemEventProperties"/> object that represents properties of the event handler.</param>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            this.DisableEventFiring();

            try
            {
                // The return value is ignored. This handler only passes the event on to the base
                // class.
                PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList);
                base.ItemAdded(properties);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion

        #region ItemUpdating
        /// <summary>
        /// Occurs before the item was updated.
        /// </summary>
        /// <param name="properties">An <see cref="T:SPItemEventProperties"/> object that represents properties of the event handler.</param>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            this.DisableEventFiring();

            try
            {
                if (PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList))
                {
                    OnTaskUpdating(properties);
                }

                base.ItemUpdating(properties);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion

        #region OnTaskUpdating
        private void OnTaskUpdating(SPItemEventProperties properties)
        {
            // The old parent comes from the stored item and the new parent from the incoming
            // values. Nothing is renumbered when the two are equal.
            int oldOwningTaskID = FieldHelper.ToInt32OrMinusOne(properties.ListItem[PriradorTaskFields.ParentTaskFieldId]);
            int newOwningTaskID = FieldHelper.ToInt32OrMinusOne(properties.AfterProperties[PriradorTaskFields.ParentTaskFieldName]);
            // Snapshot of the task's outline data before any change, used to find and move its
            // descendants.
            HierarchicalNumber currentOutlinePair = GetOutlinePairForItem(properties.ListItem);

            // If the task was root, and got moved under another task
            if (oldOwningTaskID == -1 && newOwningTaskID != -1)
            {
                HierarchicalNumber newOutlinePair = ApplyNewParentOutlineInfo(properties, newOwningTaskID);
                UpdateListTasksAfterUpdating(properties.ListItem, currentOutlinePair, newOutlinePair);
            }
            // If the task was moved to root (because the parent was deleted or because the subtask was disconnected from the parent)
            else if (oldOwningTaskID != -1 && newOwningTaskID == -1)
            {
                HierarchicalNumber newOutlinePair = ApplyDetachedOutlineInfo(properties, oldOwningTaskID);
                UpdateListTasksAfterUpdating(properties.ListItem, currentOutlinePair, newOutlinePair);
            }
            // If the task's parent was changed
            else if (oldOwningTaskID != -1 && oldOwningTaskID != newOwningTaskID)
            {
                HierarchicalNumber newOutlinePair = ApplyNewParentOutlineInfo(properties, newOwningTaskID);
                UpdateListTasksAfterUpdating(properties.ListItem, currentOutlinePair, newOutlinePair);
            }
        }

        // Modify task to become a sub-task of the task with the given task id
        private void PromoteSubTask(SPListItem task, int newParentTaskId)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            SPListItem newParent = GetTaskWithId(task.ParentList, newParentTaskId);
            HierarchicalNumber parent = GetOutlinePairForItem(newParent);
            HierarchicalNumber child = GetOutlinePairForItem(task);
            HierarchicalNumber result;

            // Get the list of sub-tasks of the new parent task before the task was originally promoted
            SPListItemCollection subTasks = GetSubTaskItems(newParent.ParentList, parent.Number, GetRelatedTaskItemsFieldViewDefinition());

            // With no sub-tasks, the task goes right after its parent. For example, parent "3" at
            // index 7 gives "3.1" at index 8.
            if (subTasks.Count == 0)
            {
                result = new HierarchicalNumber();
                result.Sequence = parent.Sequence + 1;
                result.Number = parent.Number + ".1";
                result.Revision = newParentTaskId;
            }
            else
            {
                HierarchicalNumber lastSubTaskd = GetOutlinePairForItem(subTasks[subTasks.Count - 1]);
                result = new HierarchicalNumber();
                result.Sequence = lastSubTaskd.Sequence + 1;
                result.Number = HierarchicalNumber.IncrementNumber(lastSubTaskd.Number);
                result.Revision = newParentTaskId;
            }

            UpdateListTasksAfterUpdating(task, child, result);
        }

        /// <summary>
        /// Moves the task together with its descendants from oldPair to newPair, then shifts the
        /// index and sibling numbers of the tasks the move passes over.
        /// </summary>
        private void UpdateListTasksAfterUpdating(SPListItem listItem, HierarchicalNumber oldPair, HierarchicalNumber newPair)
        {
            // Increment applies when the task moves to a lower index or a deeper level. Otherwise
            // the block moves toward the end and the tasks between close the gap.
            bool shouldIncrement = oldPair.Sequence > newPair.Sequence || oldPair.PartCount < newPair.PartCount;
            // These are the descendants of the moved task. They travel with it as one block.
            SPListItemCollection listItemsRequiringUpdate = GetSubTaskItems(listItem.ParentList, oldPair.Number, GetRelatedTaskItemsFieldViewDefinition());
            // The size of the block beyond the task itself. Other tasks shift by this number plus
            // 1.
            int numberOfUpwardSiblingTasks = listItemsRequiringUpdate.Count;
            // Sibling tests compare against the parent part of the number. For example, "2.3" has
            // the parent part "2".
            string oldOutlineNumberWithContextLevelRemoved = HierarchicalNumber.ParentNumber(oldPair.Number);
            string newOutlineNumberWithContextLevelRemoved = HierarchicalNumber.ParentNumber(newPair.Number);

            if (shouldIncrement)
            {
                // This is a promotion to a higher index, more nested level (ie. 1 before 1.1) or a more specific level (ie. 1 before 2)

                // Update the below index tasks level and index
                SPListItemCollection belowIndexTasks = GetTasksStartingWithTaskIndex(listItem.ParentList, newPair.Sequence - 1, GetRelatedTaskItemsFieldViewDefinition());
                foreach (SPListItem below in belowIndexTasks)
                {
                    HierarchicalNumber belowIndexTask = GetOutlinePairForItem(below);
                    HierarchicalNumber modifiedBelowIndexTask = GetOutlinePairForItem(below);
                    int belowTaskIndex = belowIndexTask.Sequence;

                    if (belowTaskIndex < oldPair.Sequence && HierarchicalNumber.IsChildOf(newOutlineNumberWithContextLevelRemoved, modifiedBelowIndexTask.Number))
                    {
                        // This task is before the modified task, and is a sibling task
                        modifiedBelowIndexTask.Number = HierarchicalNumber.AddToPart(modifiedBelowIndexTask.Number, 1, newPair.PartCount);
                        // Makes room for the whole moved block. For example, a task with 2
                        // descendants pushes each of these tasks down 3 places.
                        modifiedBelowIndexTask.Sequence = modifiedBelowIndexTask.Sequence + 1 + numberOfUpwardSiblingTasks;
                    }
                    else if (belowTaskIndex < oldPair.Sequence)
                    {
                        // This task is before the modified task, and is a not sibling task
                        // only the index needs to change for this section
                        modifiedBelowIndexTask.Sequence = modifiedBelowIndexTask.Sequence + 1 + numberOfUpwardSiblingTasks;
                    }
                    else if (belowTaskIndex == oldPair.Sequence)
                    {
                        // This is the item being modified, it is left unchanged
                    }
                    else if (belowTaskIndex > oldPair.Sequence && belowTaskIndex <= oldPair.Sequence + numberOfUpwardSiblingTasks)
                    {
                        // This task is after the modified task, and is a child of the task which is being modified
                        modifiedBelowIndexTask.Sequence = newPair.Sequence + (belowTaskIndex - oldPair.Sequence);
                        // The descendant keeps its path below the moved task. For example, an old
                        // "2" that becomes "1.3" turns child "2.1" into "1.3.1".
                        modifiedBelowIndexTask.Number = newPair.Number + "." + modifiedBelowIndexTask.Number.Substring(oldPair.Number.Length + 1);
                    }
                    else if (belowTaskIndex > oldPair.Sequence + numberOfUpwardSiblingTasks && HierarchicalNumber.IsChildOf(oldOutlineNumberWithContextLevelRemoved, modifiedBelowIndexTask.Number))
                    {
                        // This task is after the modified task, and is a sibling task
                        // only the outline number needs to change for this section, not the index
                        modifiedBelowIndexTask.Number = HierarchicalNumber.AddToPart(belowIndexTask.Number, -1, oldPair.PartCount);
                    }

                    if (modifiedBelowIndexTask != belowIndexTask)
                    {
                        // Update the fields of the task if any values have changed
                        SetOutlinePairForItem(below, modifiedBelowIndexTask);
                    }
                }
            }
            else
            {
                // This is a demotion to a lower index, more nested or less nested level
                // Update the below index tasks level and index
                SPListItemCollection belowIndexTasks = GetTasksStartingWithTaskIndex(listItem.ParentList, oldPair.Sequence - 1, GetRelatedTaskItemsFieldViewDefinition());
                foreach (SPListItem below in belowIndexTasks)
                {
                    HierarchicalNumber belowIndexTask = GetOutlinePairForItem(below);
                    HierarchicalNumber modifiedBelowIndexTask = GetOutlinePairForItem(below);
                    int belowTaskIndex = belowIndexTask.Sequence;

                    if (belowTaskIndex == oldPair.Sequence)
                    {
                        // This is the item being modified, it is left unchanged
                    }
                    else if (belowTaskIndex > oldPair.Sequence && belowTaskIndex <= oldPair.Sequence + numberOfUpwardSiblingTasks)
                    {
                        // This task is after the modified task, and is a child of the task which is being modified
                        modifiedBelowIndexTask.Sequence = newPair.Sequence + (belowTaskIndex - oldPair.Sequence);
                        modifiedBelowIndexTask.Number = newPair.Number + "." + modifiedBelowIndexTask.Number.Substring(oldPair.Number.Length + 1);
                    }
                    else if (belowTaskIndex > oldPair.Sequence + numberOfUpwardSiblingTasks && HierarchicalNumber.IsChildOf(oldOutlineNumberWithContextLevelRemoved, modifiedBelowIndexTask.Number))
                    {
                        // This task is after the modified task, and is a sibling task
                        // only the outline number needs to change for this section, not the index
                        modifiedBelowIndexTask.Number = HierarchicalNumber.AddToPart(belowIndexTask.Number, -1, oldPair.PartCount);
                    }
                    else if (belowTaskIndex < newPair.Sequence)
                    {
                        // This task is before the target task, only the index needs to change for this section
                        // The context is not changing for this section. This is to handle the edge case where 
                        // the item has index modified in a direct edit, not through promotion / demotion buttons
                        modifiedBelowIndexTask.Sequence = modifiedBelowIndexTask.Sequence - 1 - numberOfUpwardSiblingTasks;
                    }
                    else if (belowTaskIndex > newPair.Sequence && HierarchicalNumber.IsChildOf(newOutlineNumberWithContextLevelRemoved, modifiedBelowIndexTask.Number))
                    {
                        // This task is after the target task, and is a sibling task
                        // only the outline number needs to change for this section, not the index
                        // The context is not changing for this section. This is to handle the edge case where 
                        // the item has index modified in a direct edit, not through promotion / demotion buttons
                        modifiedBelowIndexTask.Number = HierarchicalNumber.AddToPart(modifiedBelowIndexTask.Number, 1, newPair.PartCount);
                    }

                    if (modifiedBelowIndexTask != belowIndexTask)
                    {
                        // Update the fields of the task if any values have changed
                        SetOutlinePairForItem(below, modifiedBelowIndexTask);
                    }
                }
            }
        }
        #endregion

        #region Generate Queries & Check For Valid Items
        private static SPListItem GetTaskWithId(SPList list, int itemId)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            return list.GetItemById(itemId);
        }

        private static SPListItem GetTaskWithIndex(SPList list, int taskIndex, string viewFields)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (viewFields == null)
            {
                throw new ArgumentNullException("viewFields");
            }

            SPQuery query = new SPQuery();
            query.Query = string.Format(
                @"<Where><Eq><FieldRef Name='{0}' /><Value Type='Number'>{1}</Value></Eq></Where>",
                PriradorTaskFields.TaskIndexFieldName,
                taskIndex);
            query.ViewFields = viewFields;
            query.RowLimit = 1;
            SPListItemCollection itemCollection = list.GetItems(query);
            // Returns null when no task has this index.
            if (itemCollection.Count > 0)
            {
                return itemCollection[0];
            }
            else
            {
                return null;
            }
        }

        // Places a task that was detached from its parent right after that former parent
        private HierarchicalNumber ApplyDetachedOutlineInfo(SPItemEventProperties properties, int formerParentTaskId)
        {
            HierarchicalNumber formerParent = InitializeOutlinePairForTask(properties, formerParentTaskId);
            HierarchicalNumber result = new HierarchicalNumber();
            result.Number = HierarchicalNumber.IncrementNumber(formerParent.Number.Split('.')[0]);
            // The detached task keeps its current TaskIndex.
            result.Sequence = (int)(double)properties.ListItem[PriradorTaskFields.TaskIndexFieldId];
            result.Revision = FieldHelper.ToInt32OrMinusOne(properties.AfterProperties[PriradorTaskFields.ParentTaskFieldName]);
            // The outline fields are written into AfterProperties so that they are saved together
            // with the user's change.
            UpdateTaskFieldsBeforeInsert(properties, result);
            return result;
        }

        // Places a task as the last sub-task of its new parent
        private HierarchicalNumber ApplyNewParentOutlineInfo(SPItemEventProperties properties, int newParentTaskId)
        {
            HierarchicalNumber result = ComputeNewTaskOutlineInfo(properties, newParentTaskId);
            UpdateTaskFieldsBeforeInsert(properties, result);
            return result;
        }

        /// <summary>
        /// True when WBS is empty or equal to the outline number, meaning WBS should keep following
        /// the outline. A missing item also counts as following.
        /// </summary>
        private static bool WbsIsOutlineNumber(SPListItem task)
        {
            if (task == null)
            {
                return true;
            }

            if (task[PriradorTaskFields.WBSFieldId] == null)
            {
                return true;
            }

            if (object.Equals(string.Empty, task[PriradorTaskFields.WBSFieldId]))
            {
                return true;
            }

            return object.Equals(task[PriradorTaskFields.OutlineNumberFieldId], task[PriradorTaskFields.WBSFieldId]);
        }

        /// <summary>
        /// Gets the view fields used by the outline queries.
        /// </summary>
        /// <returns>
        /// Utilized fields for normal tasks
        /// </returns>
        private static string GetRelatedTaskItemsFieldViewDefinition()
        {
            // Limits the fields the queries return to the ones that the outline reads and writes.
            return "<FieldRef Name=\"ID\"/><FieldRef Name=\"OutlineLevel\"/><FieldRef Name=\"OutlineNumber\"/><FieldRef Name=\"WBS\"/><FieldRef Name=\"TaskIndex\"/><FieldRef Name=\"OwningTaskID\"/>";
        }
        #endregion Generate Queries & Check For Valid Items

        #region OnTaskUpdated
        /// <summary>
        /// Occurs when an item was updated.
        /// </summary>
        /// <param name="properties">An <see cref="T:SPItemEventProperties"/> object that represents properties of the event handler.</param>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            this.DisableEventFiring();

            try
            {
                // The return value is ignored. This handler only passes the event on to the base
                // class.
                PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList);
                base.ItemUpdated(properties);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion

        #region ItemDeleting
        /// <summary>
        /// Occurs before an item is deleted.
        /// </summary>
        /// <param name="properties">An <see cref="T:listItemEventProperties"/> object that represents properties of the event handler.</param>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            this.DisableEventFiring();

            try
            {
                if (PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList))
                {
                    // The descendants are deleted first and counted, so the tasks after them shift
                    // by their number plus the deleted task. For example, with 2 children they
                    // shift by -3.
                    int shiftOutlineCount = ComputeNumberOfItemsDependentOnTask(properties.ListItem);
                    HierarchicalNumber outlinePair = GetOutlinePairForItem(properties.ListItem);
                    UpdateListTasksAfterDeleting(properties.ListItem.ParentList, outlinePair, -1 * (shiftOutlineCount + 1));
                }
                base.ItemDeleting(properties);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion

        #region UpdateTasksAfterDeleting
        /// <summary>
        /// Updates all necessary items in the task list after a 
        /// task and its sub-tasks are deleted
        /// </summary>
        /// <param name="list"></param>
        /// <param name="pair"></param>
        /// <param name="shiftOutlineCount"></param>
        private void UpdateListTasksAfterDeleting(SPList list, HierarchicalNumber pair, int shiftOutlineCount)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            SPListItemCollection items = GetTasksStartingWithTaskIndex(list, pair.Sequence, GetRelatedTaskItemsFieldViewDefinition());
            // Later tasks that share this parent part are siblings whose numbers change. For a
            // root task the parent part is empty, so every later task is renumbered.
            string outlineNumberToCompareWith = HierarchicalNumber.ParentNumber(pair.Number);

            foreach (SPListItem item in items)
            {
                HierarchicalNumber itemPair = GetOutlinePairForItem(item);
                // Every later task moves up by the size of the deleted block.
                itemPair.Sequence += shiftOutlineCount;
                if (itemPair.Number.StartsWith(outlineNumberToCompareWith + ".") || string.IsNullOrEmpty(outlineNumberToCompareWith))
                {
                    string newOutlineNumber = HierarchicalNumber.AddToPart(itemPair.Number, Math.Sign(shiftOutlineCount), pair.PartCount);
                    itemPair.Number = newOutlineNumber;
                }
                SetOutlinePairForItem(item, itemPair);
            }
        }
        #endregion

        #region ComputeNumberOfItemsDependentOnTask
        /// <summary>
        /// Deletes the items dependent on this task
        /// and returns how many there were
        /// </summary>
        /// <param name="parentTask"></param>
        /// <returns></returns>
        private int ComputeNumberOfItemsDependentOnTask(SPListItem parentTask)
        {
            if (parentTask == null)
            {
                throw new ArgumentNullException("parentTask");
            }

            HierarchicalNumber pair = GetOutlinePairForItem(parentTask);
            SPListItemCollection dependantItems = GetSubTaskItems(parentTask.ParentList, pair.Number, GetRelatedTaskItemsFieldViewDefinition());
            int numberChildren = dependantItems.Count;

            // Deletes the item at position 0 until the collection is empty. This depends on Delete
            // removing the item from the collection.
            while (dependantItems.Count > 0)
            {
                dependantItems[0].Delete();
            }

            return numberChildren;
        }
        #endregion

        #region OnTaskDeleted
        /// <summary>
        /// Occurs after an item is deleted.
        /// </summary>
        /// <param name="properties">An <see cref="T:listItemEventProperties"/> object that represents properties of the event handler.</param>
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            this.DisableEventFiring();

            try
            {
                // The return value is ignored. This handler only passes the event on to the base
                // class.
                PriradorTaskFields.IsPriradorTaskList(properties.ListItem.ParentList);
                base.ItemDeleted(properties);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "OutlineSyncEventReceiver");
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
        #endregion
    }
}
