namespace Prirador.Sharepoint.Activities {
    using System;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    using Utils;

    /// <summary>
    /// Provides a set of conditions
    /// related to SharePoint Lists and Items
    /// </summary>
    public static class ListConditons {
        /// <summary>
        /// Determines whether or not an existing file exists at the 'destination'
        /// </summary>
        public static bool IsItemExist(WorkflowContext context, string listId, int listItem, string destinationListUrl) {
            try {
                // The site and web are opened here and disposed by the using blocks. context.Web
                // itself is not disposed.
                using (var site = new SPSite(context.Web.Url)) {
                    using (var web = site.OpenWeb()) {
                        // A malformed listId makes the Guid constructor throw FormatException.
                        // That exception, like any other here, is written to the workflow history
                        // and rethrown.
                        var list = web.Lists[new Guid(listId)];
                        var item = list.GetItemById(listItem);

                        using (var destinationSite = new SPSite(destinationListUrl)) {
                            using (var destinationWeb = destinationSite.OpenWeb()) {
                                // destinationListUrl must be an absolute URL. It serves both to
                                // open the site and as the folder path.
                                var destinationFolder = destinationWeb.GetFolder(destinationListUrl);
                                if (destinationFolder.Exists) {
                                    var destinationList = destinationWeb.Lists[destinationFolder.ParentListId];
                                    // A missing folder or a destination that is not a document
                                    // library gives false rather than an error.
                                    if (destinationList.BaseType == SPBaseType.DocumentLibrary) {
                                        // The source item must be a file, because only its file
                                        // name is reused. For example, folder "Docs/Sub" and file
                                        // "report.docx" are checked as "<web
                                        // url>/Docs/Sub/report.docx".
                                        string destinationFileAbsoluteUrl = destinationList.ParentWeb.Url + "/" + destinationFolder.Url + "/" + item.File.Name;
                                        var destinationFile = destinationList.ParentWeb.GetFile(destinationFileAbsoluteUrl);
                                        return destinationFile.Exists;
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Determines if the file at 'destination' is currently checked out
        /// </summary>
        public static bool IsItemCheckedOut(WorkflowContext context, string listId, int listItem, string destinationListUrl) {
            try {
                var isCheckedOut = false;
                // isCheckedOut stays false unless the callback runs for a found item.
                SharePointWorkflowHelpers.InvokeWithListItemByUrl(destinationListUrl, destinationItem => {
                    // Any status other than None counts as checked out, whether the checkout is
                    // short-term or long-term.
                    isCheckedOut = (destinationItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None);
                });

                return isCheckedOut;
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Determines if a file is currently checked out
        /// </summary>
        public static bool IsCurrentItemCheckedOut(WorkflowContext context, string listId, int listItem) {
            try {
                using (var site = new SPSite(context.Web.Url)) {
                    using (var web = site.OpenWeb()) {
                        var list = web.Lists[new Guid(listId)];
                        var item = list.GetItemById(listItem);
                        return (item.File.CheckOutStatus != SPFile.SPCheckOutStatus.None);
                    }
                }
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Determines whether or not a particular workflow running for a specified item
        /// </summary>
        /// <param name="context">The current context</param>
        /// <param name="listId">The  current ID</param>
        /// <param name="listItem">The ID of the item</param>
        /// <param name="workflowName">The name of the workflow</param>
        /// <param name="targetListId">The ID of the list containing the target item</param>
        /// <param name="targetListItem">The ID of the item containing the workflow</param>
        /// <returns>True if the workflow is running, otherwise false</returns>
        public static bool IsWorkflowRunning(WorkflowContext context, string listId, int listItem, string workflowName, string targetListId, int targetListItem) {
            try {
                using (var site = new SPSite(context.Web.Url)) {
                    using (var web = site.OpenWeb()) {
                        var targetlist = web.Lists[new Guid(targetListId)];
                        var targetItem = targetlist.GetItemById(targetListItem);
                        // The association is looked up by name in the current thread culture. List
                        // associations are searched first, then those on the item's content type.
                        var wfAssociation = targetlist.WorkflowAssociations.GetAssociationByName(workflowName, System.Threading.Thread.CurrentThread.CurrentCulture);
                        if (wfAssociation == null && targetItem.ContentType != null)
                            wfAssociation = targetItem.ContentType.WorkflowAssociations.GetAssociationByName(workflowName, System.Threading.Thread.CurrentThread.CurrentCulture);

                        // An unknown workflow name is an error, not "not running".
                        if (wfAssociation == null)
                            throw new Exception(string.Format("Couldn't find SPWorkflowAssociation by '{0}' in list '{1}'", workflowName, targetlist.Title));

                        foreach (SPWorkflow workFlow in targetItem.Workflows) {
                            // InternalState is a flag set, so Running combined with other flags
                            // still counts as running. Any one running instance of the association
                            // is enough.
                            if (workFlow.AssociationId == wfAssociation.Id && ((workFlow.InternalState & SPWorkflowState.Running) == SPWorkflowState.Running)) {
                                return true;
                            }
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Determine whether the item detailed by the properties provided exists
        /// </summary>
        /// <param name="context">The property context</param>
        /// <param name="listId">The id of the list desired to check</param>
        /// <param name="listItem">The ID of the item to check</param>
        /// <param name="listItemUrl">The url of the item to check</param>
        /// <returns>True if the item is found</returns>
        public static bool IsItemExistExtended(WorkflowContext context, string listId, int listItem, string listItemUrl) {
            try {
                var doesItemExist = false;
                SharePointWorkflowHelpers.InvokeWithListItemByUrl(listItemUrl, destinationItem => {
                    doesItemExist = true;
                });
                return doesItemExist;
            }
            catch {
            }
            // This line is reached only when the lookup threw. Every exception, including a
            // malformed URL, is reported as "item does not exist" and nothing is logged.
            return false;
        }

        /// <summary>
        /// Determines whether or not a folder exists at the desired location
        /// </summary>
        public static bool DoesFolderExist(WorkflowContext context, string listId, int listItem, string folderUrl) {
            bool bRetVal = false;
            try {
                // folderUrl must be absolute so SPSite can locate the site collection from it.
                using (var site = new SPSite(folderUrl)) {
                    using (var web = site.OpenWeb()) {
                        var folder = web.GetFolder(folderUrl);
                        if ((folder != null) && (folder.Exists)) {
                            bRetVal = true;
                        }
                    }
                }
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }

            return bRetVal;
        }

        /// <summary>
        /// Determines whether or not a user has the desired permissions for the list item provided
        /// </summary>
        public static bool DoesUserHavePermissions(WorkflowContext context, string listId, int listItem, string userName, string permission) {
            try {
                using (var site = new SPSite(context.Web.Url)) {
                    using (var web = site.OpenWeb()) {
                        var list = web.Lists[new Guid(listId)];
                        var item = list.GetItemById(listItem);

                        var user = UserResolver.FindUser(web, userName);

                        SPBasePermissions? permissions = null;
                        // The permission is resolved first as a role definition name such as
                        // "Contribute". If no role has that name, the indexer throws and the
                        // fallback runs.
                        try {
                            permissions = web.RoleDefinitions[permission].BasePermissions;
                        }
                        catch {
                            try {
                                // The fallback is an SPBasePermissions name such as
                                // "EditListItems". Enum.Parse also accepts a comma-separated list
                                // like "ViewListItems, EditListItems" and is case-sensitive.
                                permissions = (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), permission);
                            }
                            catch (Exception) {
                            }
                        }

                        // When neither form resolves, the caller gets an
                        // ArgumentOutOfRangeException naming the input, not a false result.
                        if (!permissions.HasValue)
                            throw new ArgumentOutOfRangeException("permission", permission, "Could not resolve permission");
                        
                        return item.DoesUserHavePermissions(user, permissions.Value);
                    }
                }
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Extended version of the DoesUserHavePermissions custom condition
        /// </summary>
        public static bool DoesUserHavePermissionsEx(WorkflowContext context, string listId, int listItem, string userName, string permisison, string listItemUrl) {
            try {
                bool bRetVal = false;
                SharePointWorkflowHelpers.InvokeWithListItemByUrl(listItemUrl, item => {
                    // This variant accepts only SPBasePermissions names, not role definition
                    // names. A name that fails to parse throws and is logged below.
                    var permissions = (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), permisison);
                    // The user is resolved in the item's own web, which may differ from the
                    // workflow's web.
                    var user = UserResolver.FindUser(item.ParentList.ParentWeb, userName);
                    bRetVal = item.DoesUserHavePermissions(user, permissions);
                });
                return bRetVal;
            }
            catch (Exception ex) {
                UserConditions.LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }
    }
}
