/*
 * Condition that is true when list holds element by ArrayList.Contains, which compares with
 * Equals; a null list gives false, and only list and element affect the result.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Collections;

namespace Prirador.Sharepoint.Activities
{
    public static class ArrayConditions
    {
        public static bool Contains(WorkflowContext context, string listId, int listItem, ArrayList list, object element)
        {
            if (list == null)
            {
                return false;
            }
            return list.Contains(element);
        }
    }

}
