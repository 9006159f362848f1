/*
 * Creates one task item in a SharePoint list as a workflow activity step. Execute checks the
 * license, stores the execution context and runs ExecuteInternal with elevated privileges.
 * ExecuteInternal resolves the list and target folder from ListUrl and can redirect the target
 * under a parent task given by ID or by folder path. It then adds the item with the built-in Task
 * content type, title and dates, and hands it to ProcessItem, which applies the optional bulk
 * update, saves the item and can start workflows. Finally the new item's ID is written back to
 * NewItemId for later activities to read.
 */
using System;
using System.ComponentModel;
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
    /// Each input and the output is a dependency property, so the workflow designer can bind it to
    /// values of other activities; every one of them is marked Required for validation.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CreateSharePointTask: BaseSharepointActivity 
    {
        /// <summary>
        /// ExecuteInternal reads this context's Web to open the site that ListUrl points into.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));
        
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
               return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Used both as the leaf name passed to Items.Add and as the Title field value.
        /// </summary>
        public static readonly DependencyProperty TaskTitleProperty = DependencyProperty.Register("TaskTitle", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("Title of the task")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string TaskTitle
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.TaskTitleProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.TaskTitleProperty, value);
            }
        }

        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register("StartDate", typeof(System.DateTime), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("Start Date")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public System.DateTime StartDate
        {
            get
            {
                return ((System.DateTime)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.StartDateProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.StartDateProperty, value);
            }
        }

        public static readonly DependencyProperty DueDateProperty = DependencyProperty.Register("DueDate", typeof(System.DateTime), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("Due Date")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public System.DateTime DueDate
        {
            get
            {
                return ((System.DateTime)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.DueDateProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.DueDateProperty, value);
            }
        }

        /// <summary>
        /// Optional parent. After ProcessStringField, text that parses as an integer is taken as an
        /// item ID, and any other non-empty text as a folder path below the list root, separated by
        /// / or \. An empty result means no parent.
        /// </summary>
        public static readonly DependencyProperty ParentTaskProperty = DependencyProperty.Register("ParentTask", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("Parent Task")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ParentTask
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.ParentTaskProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.ParentTaskProperty, value);
            }
        }

        /// <summary>
        /// URL of the list or of a folder inside it; the task is created in that folder unless
        /// ParentTask names another one.
        /// </summary>
        public static readonly DependencyProperty ListUrlProperty = DependencyProperty.Register("ListUrl", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("URL of the list")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.ListUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.ListUrlProperty, value);
            }
        }

        /// <summary>
        /// Passed through ProcessStringField and, when the result is non-empty, applied to the new
        /// item by ListItemHelper.ApplyBulkUpdate before the item is saved.
        /// </summary>
        public static readonly DependencyProperty BulkUpdateProperty = DependencyProperty.Register("BulkUpdate", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("Bulk Update")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string BulkUpdate
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.BulkUpdateProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.BulkUpdateProperty, value);
            }
        }

        /// <summary>
        /// The metadata default of false matches the DefaultValue attribute shown in the designer.
        /// </summary>
        public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(bool), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask), new PropertyMetadata(false));

        [Description("TriggerUpdateEvent")]
        [DefaultValue(false)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool TriggerUpdateEvent
        {
            get
            {
                return ((bool)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.TriggerUpdateEventProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.TriggerUpdateEventProperty, value);
            }
        }

        /// <summary>
        /// Output, set at the end of ExecuteInternal to the ID of the item just created.
        /// </summary>
        public static readonly DependencyProperty NewItemIdProperty = DependencyProperty.Register("NewItemId", typeof(int), typeof(Prirador.Sharepoint.Activities.CreateSharePointTask));

        [Description("NewItemId")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int NewItemId
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.NewItemIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateSharePointTask.NewItemIdProperty, value);
            }
        }

        public CreateSharePointTask()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Runs the whole activity synchronously. A failed license check closes the activity at
        /// once without touching the list. Otherwise the elevated call either completes and the
        /// base Execute result is returned, or throws, and the exception is traced, logged and
        /// rethrown so the workflow faults.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true)) return ActivityExecutionStatus.Closed;

            try
            {
                // Set before the elevated delegate runs because ExecuteInternal and the base
                // helpers it calls run inside that delegate. The finally block clears it, so no
                // context is kept after this call, whether it succeeded or failed.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                LogException(e);
                // A bare throw keeps the original stack trace.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }
    
		/// <summary>
		/// Picks the target folder and creates the task there. Example: a ListUrl that resolves to
		/// the list's root folder gives an empty path, so with no ParentTask the task lands in the
		/// root; ParentTask "12" instead places it in the folder of item 12.
		/// </summary>
		private void ExecuteInternal()
        {
            string url = this.ListUrl;

            // The using blocks dispose the site and web when the method returns or throws.
            using (var site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, url))
            using (var web = site.OpenWeb())
            {
                var folder = web.GetFolder(url);
                // A ListUrl that matches no folder fails here with InvalidOperationException,
                // before any list lookup.
                if (!folder.Exists)
                    throw new InvalidOperationException(string.Format("List at {0} does not exist!", this.ListUrl));
                
                // The list is found through the folder's owning list ID, so ListUrl may point to
                // any folder in the list, not only to the list itself.
                var list = web.Lists[folder.ParentListId];
                // An empty path stands for the list root; a subfolder keeps its server-relative
                // URL so the task is created inside it.
                var currentPath = list.RootFolder.UniqueId == folder.UniqueId ? string.Empty : folder.ServerRelativeUrl;

                var parentTask = this.ProcessStringField(this.ParentTask);
                if (!string.IsNullOrEmpty(parentTask)) {
                    int parentItemId;
                    // Text that parses as an integer is always treated as an item ID, so a folder
                    // literally named "7" cannot be chosen by name; "7" becomes GetItemById(7),
                    // and the task goes into that item's folder.
                    if (int.TryParse (parentTask, out parentItemId)) {
                        var parentItem = list.GetItemById (parentItemId);
                        currentPath = parentItem.Folder.ServerRelativeUrl;
                    } else {
                        // Example: "Phase 1/Design" and "Phase 1\Design" both split into ["Phase
                        // 1", "Design"], which FindFolder matches from the root folder's
                        // subfolders downward.
                        var cTaskPath = parentTask.Split ('\\', '/');
                        var cTaskFolder = this.FindFolder (list.RootFolder.SubFolders, cTaskPath, 0);
                        if (cTaskFolder == null) {
                            throw new Exception ("Could not find parent task from string");
                        }

                        currentPath = cTaskFolder.ServerRelativeUrl;
                    }
                }

                // Added as a file-type item, a plain task rather than a folder, in currentPath
                // with TaskTitle as its leaf name; nothing is saved until ProcessItem calls
                // SystemUpdate.
                var item = list.Items.Add(currentPath, SPFileSystemObjectType.File, this.TaskTitle);
                // The Task content type is looked up among the web's available types by its
                // built-in ID, and its ID is written into the item's content type field.
                var taskType = web.AvailableContentTypes [SPBuiltInContentTypeId.Task];
                item [SPBuiltInFieldId.ContentTypeId] = taskType.Id;
                item [SPBuiltInFieldId.Title] = this.TaskTitle;
                item [SPBuiltInFieldId.StartDate] = this.StartDate;
                item [SPBuiltInFieldId.TaskDueDate] = this.DueDate;

                this.ProcessItem(item);

                // Read only after ProcessItem, because the item receives its ID when it is first
                // saved there.
                this.NewItemId = item.ID;
            }
        }

        /// <summary>
        /// Walks one folder level per path segment. It takes the first folder in folders whose Name
        /// equals folderParts[currentLevel] (an exact, case-sensitive comparison) and returns it if
        /// that was the last segment; otherwise it recurses into that folder's subfolders with the
        /// next index. If nothing matches at a level, or the matched folder's subtree lacks the
        /// remaining segments, the result is null and no other sibling is tried. Example: ["A",
        /// "B"] matches A at level 0, then B under A at level 1, and 2 == 1 + 1 returns B.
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
        /// Order matters here: the bulk update runs before SystemUpdate so its values are written
        /// in the same save, and workflows start only once the item is saved. SystemUpdate saves
        /// the item without changing its Modified and Editor values.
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
                // Runs only when TriggerUpdateEvent is true, on the item as just saved.
                Utils.ListItemHelper.StartWorkflows(currentItem, true, false);
            }
        }

        /// <summary>
        /// Gives each new instance the activity name CreateSharePointTask.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CreateSharePointTask";
        }
    }
}
