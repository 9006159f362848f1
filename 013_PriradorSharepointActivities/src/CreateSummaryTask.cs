/*
 * Creates a summary task as a workflow activity step: a folder-type list item that later tasks can
 * be placed inside. Execute checks the license, keeps the execution context while ExecuteInternal
 * runs with elevated privileges, and logs and rethrows any failure. ExecuteInternal resolves the
 * list and folder from ListUrl and optionally moves the target under a parent given by item ID or
 * folder path. It adds the folder item, chooses a Summary Task content type (the list's own
 * derived type first, the web's built-in one otherwise) and sets title and dates. ProcessItem then
 * applies the bulk update, saves and can start workflows, and NewItemId receives the new ID.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Taxonomy;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Inputs and output are dependency properties so the designer can bind them; every one carries
    /// ValidationOption.Required.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CreateSummaryTask: BaseSharepointActivity 
    {
        /// <summary>
        /// Source of the Web from which ExecuteInternal opens the site holding ListUrl.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));
        
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
               return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Serves as both the folder's leaf name in Items.Add and its Title field.
        /// </summary>
        public static readonly DependencyProperty TaskTitleProperty = DependencyProperty.Register("TaskTitle", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("Title of the task")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string TaskTitle
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.TaskTitleProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.TaskTitleProperty, value);
            }
        }

        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(System.DateTime), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("Start Date")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public System.DateTime StartDate
        {
            get
            {
                return ((System.DateTime)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.StartDateProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.StartDateProperty, value);
            }
        }

        public static readonly DependencyProperty DueDateProperty = DependencyProperty.Register("DueDate", typeof(System.DateTime), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("Due Date")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public System.DateTime DueDate
        {
            get
            {
                return ((System.DateTime)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.DueDateProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.DueDateProperty, value);
            }
        }

        /// <summary>
        /// After ProcessStringField, an integer is read as the ID of the parent item and any other
        /// non-empty text as a / or \ separated folder path from the list root; empty leaves the
        /// target folder unchanged.
        /// </summary>
        public static readonly DependencyProperty ParentTaskProperty = DependencyProperty.Register("ParentTask", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("Parent Task")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ParentTask
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.ParentTaskProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.ParentTaskProperty, value);
            }
        }

        /// <summary>
        /// URL of the list, or of a folder in it, where the summary task is created when no
        /// ParentTask applies.
        /// </summary>
        public static readonly DependencyProperty ListUrlProperty = DependencyProperty.Register("ListUrl", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("URL of the list")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.ListUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.ListUrlProperty, value);
            }
        }

        /// <summary>
        /// Text run through ProcessStringField and, if non-empty, applied by
        /// ListItemHelper.ApplyBulkUpdate before the save.
        /// </summary>
        public static readonly DependencyProperty BulkUpdateProperty = DependencyProperty.Register("BulkUpdate", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("Bulk Update")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string BulkUpdate
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.BulkUpdateProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.BulkUpdateProperty, value);
            }
        }

        /// <summary>
        /// Defaults to false, in step with the DefaultValue attribute.
        /// </summary>
        public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(bool), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask), new PropertyMetadata(false));

        [Description("TriggerUpdateEvent")]
        [DefaultValue(false)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool TriggerUpdateEvent
        {
            get
            {
                return ((bool)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.TriggerUpdateEventProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.TriggerUpdateEventProperty, value);
            }
        }

        /// <summary>
        /// Receives the created item's ID as the last step of ExecuteInternal.
        /// </summary>
        public static readonly DependencyProperty NewItemIdProperty = DependencyProperty.Register("NewItemId", typeof(int), typeof(Prirador.Sharepoint.Activities.CreateSummaryTask));

        [Description("NewItemId")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int NewItemId
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.NewItemIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSummaryTask.NewItemIdProperty, value);
            }
        }

        public CreateSummaryTask()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// A failed license check returns Closed without any list work. On success of the elevated
        /// call the base Execute status is returned; on an exception it is traced, logged and
        /// rethrown unchanged.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true)) return ActivityExecutionStatus.Closed;

            try
            {
                // ExecuteInternal and base helpers run inside the elevated delegate, so the
                // context must be stored first; finally clears it on success and on failure alike.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                LogException(e);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }
    
		/// <summary>
		/// Resolves where the summary task goes and creates it. Example: ListUrl naming a subfolder
		/// keeps that folder's server-relative URL as the path, unless ParentTask "5" swaps it for
		/// the folder of item 5.
		/// </summary>
		private void ExecuteInternal()
        {
            string url = this.ListUrl;

            // Site and web are released by the using blocks even when an exception leaves the
            // method.
            using (var site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, url))
            using (var web = site.OpenWeb())
            {
                SPFolder folder = web.GetFolder(url);
                // An unknown ListUrl stops here with InvalidOperationException.
                if (!folder.Exists)
                    throw new InvalidOperationException(string.Format("List at {0} does not exist!", this.ListUrl));
                // Looking the list up by the folder's owning list ID lets ListUrl name any folder
                // in the list.
                var list = web.Lists[folder.ParentListId];
                // Empty means the list root; any other folder contributes its server-relative URL.
                var currentPath = list.RootFolder.UniqueId == folder.UniqueId ? string.Empty : folder.ServerRelativeUrl;

                var parentTask = this.ProcessStringField(this.ParentTask);
                if (!string.IsNullOrEmpty(parentTask))
                {
                    int parentItemId;
                    // Any value int.TryParse accepts is an item ID; a folder whose name is a
                    // number cannot be selected by its name.
                    if (int.TryParse(parentTask, out parentItemId))
                    {
                        var parentItem = list.GetItemById(parentItemId);
                        currentPath = parentItem.Folder.ServerRelativeUrl;
                    }
                    else {
                        // Both separators are accepted: "Release/Sprint 2" and "Release\Sprint 2"
                        // give ["Release", "Sprint 2"].
                        var cTaskPath = parentTask.Split ('\\', '/');
                        var cTaskFolder = this.FindFolder (list.RootFolder.SubFolders, cTaskPath, 0);
                        if (cTaskFolder == null) {
                            throw new Exception ("Could not find parent task from string");
                        }

                        currentPath = cTaskFolder.ServerRelativeUrl;
                    }
                }

                // Created as a folder, so its own Folder URL can later serve as the target path
                // for tasks that name it as ParentTask, by ID or by path.
                var item = list.Items.Add(currentPath, SPFileSystemObjectType.Folder, this.TaskTitle);
                // The list's own content types are searched first for one whose ID counts as a
                // child of the built-in Summary Task ID, and FirstOrDefault takes the first such
                // in list order. Only when none is found is the web's available Summary Task type
                // used instead.
                var taskType = list.ContentTypes.Cast<SPContentType>().FirstOrDefault(t => t.Id.IsChildOf(SPBuiltInContentTypeId.SummaryTask)) ?? web.AvailableContentTypes[SPBuiltInContentTypeId.SummaryTask];
                item[SPBuiltInFieldId.ContentTypeId] = taskType.Id;
                item[SPBuiltInFieldId.Title] = this.TaskTitle;
                item[SPBuiltInFieldId.StartDate] = this.StartDate;
                item[SPBuiltInFieldId.TaskDueDate] = this.DueDate;

                this.ProcessItem(item);

                // Taken after ProcessItem, since the ID is assigned when the item is first saved
                // there.
                this.NewItemId = item.ID;
            }
        }

        /// <summary>
        /// Matches one path segment per level with exact, case-sensitive names: the first folder in
        /// folders named folderParts[currentLevel] is returned if it is the last segment, else the
        /// search continues in its subfolders with currentLevel + 1. No match at a level, or a dead
        /// end below the first match, gives null; later siblings are not tried. Example: ["X"]
        /// returns X at level 0 because 1 == 0 + 1.
        /// </summary>
        private SPFolder FindFolder(SPFolderCollection folders, string[] folderParts, int currentLevel)
		{
			foreach (SPFolder folder in folders)
			{
				if (folder.Name == folderParts[currentLevel])
				{
					if (folderParts.Length == currentLevel + 1)
					{
						return folder;
					}

					return this.FindFolder(folder.SubFolders, folderParts, currentLevel + 1);
				}
			}

			return null;
		}

        /// <summary>
        /// The bulk update must precede SystemUpdate so its values go out in the same save, and
        /// workflows start only after the item is stored. SystemUpdate leaves the Modified and
        /// Editor values unchanged.
        /// </summary>
        private void ProcessItem(SPListItem currentItem)
        {
            if (currentItem == null)
                throw new ArgumentNullException("currentItem");

            var bulkUpdate = this.ProcessStringField(this.BulkUpdate);
            if (!string.IsNullOrEmpty(bulkUpdate))
            {
                Utils.ListItemHelper.ApplyBulkUpdate(currentItem, bulkUpdate);
            }

            currentItem.SystemUpdate();
            if (this.TriggerUpdateEvent)
            {
                // Reached only when TriggerUpdateEvent is true, with the saved item.
                Utils.ListItemHelper.StartWorkflows(currentItem, true, false);
            }
        }

        /// <summary>
        /// Sets the default activity name CreateSummaryTask on each new instance.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CreateSummaryTask";
        }
    }
}
