/*
 * Loads SharePoint list items through the Lists.asmx SOAP service into a Silverlight Gantt and
 * resource view, groups them under made-up header rows, and writes the user's edits back to the
 * lists. Loading runs as a chain of callbacks: ActivateAsync, then LoadResourceAsync if any user
 * column exists, then ProceedActivateAsync for the main list and for each additional data source
 * in turn, and finally FinalTasksActivate, which sorts, groups, binds and filters. OriginalTasks
 * holds every loaded row. Tasks holds what is shown, with group headers that carry negative IDs.
 * Changes raised by a task's PropertyChanged become New, Update or Delete methods that
 * EnqueueCommand queues, and ProcessUpdateQueue sends them as one batch per data source. Code that
 * sets task properties itself wraps the change in an IdRegistrationScope so it is not sent back to
 * the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using DevExpress.AgMenu;

using Prirador.SharePoint.ResourceUtilizationView.Controls;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using Prirador.SharePoint.ResourceUtilizationView.Filters;
using Prirador.SharePoint.FileUploader.Services.Lists;
using Prirador.SharePoint.ResourceUtilizationView.Services.UserGroup;

using Binding = System.Windows.Data.Binding;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    public partial class MainPage : UserControl
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the site about which it deals with data.
        /// </summary>
        public string SiteUrl { get; set; }

        /// <summary>
        /// Gets or sets the list URL.
        /// </summary>
        public string ListUrl { get; set; }

        /// <summary>
        /// List id
        /// </summary>
        public string ListId { get; set; }

        /// <summary>
        /// Gets or sets whether the task list is the SpPlus list.
        /// </summary>
        public bool IsPriradorTaskList { get; set; }

        /// <summary>
        /// Gets or sets the data source configuration.
        /// </summary>
        public DataSourceConfig DataSourceConfig { get; set; }

        /// <summary>
        /// Gets or sets the view configuration.
        /// </summary>
        public ViewConfig ViewConfig { get; set; }

        /// <summary>
        /// Gets or sets filter criteria for tasks and users
        /// </summary>
        public string Filters { get; set; }
        #endregion

        #region Private Properties

        /// <summary>
        /// Gets or sets the original collection of tasks exactly like it returned SharePoint.
        /// </summary>
        /// <value>The original tasks</value>
        private List<TaskInfo> OriginalTasks { get; set; }

        /// <summary>
        /// Gets the collection of tasks which shows on screen.
        /// </summary>
        /// <value>The tasks.</value>
        private ObservableCollection<TaskInfo> Tasks { get; set; }

        /// <summary>
        /// Gets the source collection of users.
        /// </summary>
        /// <value>The users collection.</value>
        public ObservableCollection<ResourceInfo> Users { get; set; }

        /// <summary>
        /// Commands that EnqueueCommand has queued but not yet sent. ProcessUpdateQueue moves the
        /// leading run of commands that share one data source from here into
        /// ProceedingUpdateTaskRequests. Commands queued while a batch is in flight or a
        /// NestedCallScope is active wait here.
        /// </summary>
        private CommandQueue PendingUpdateTaskRequests { get; set; }

        /// <summary>
        /// The batch currently in flight. While it is not empty, ProcessUpdateQueue sends nothing,
        /// so at most one UpdateListItems request is outstanding. CompleteBatch clears it once
        /// every command in it has handled the shared response.
        /// </summary>
        private CommandQueue ProceedingUpdateTaskRequests { get; set; }
        #endregion

        /// <summary>
        /// An ID generator of temporary objects that haven't got an actual identifier yet.
        /// </summary>        
        private int _localID = 1;

        /// <summary>
        /// Returns the next local identifier.
        /// </summary>
        private int NextLocalId()
        {
            // Post-increment: the first call returns 1, the next 2, and so on. Every real task
            // therefore gets a positive local ID, while AddGroupNodes gives headers IDs from -100
            // downward. The many "ID < 0" and "ID > 0" checks depend on this split. The counter is
            // never reset, so a refresh keeps counting upward.
            return _localID++;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainPage"/> class.
        /// </summary>
        public MainPage()
        {
            // Must run first: it creates the named XAML elements, such as ganttControl and the
            // menu items, that the wiring below uses.
            InitializeComponent();

            // Tasks is created before its CollectionChanged subscription so that every item added
            // later, including group headers, passes through Tasks_CollectionChanged.
            Tasks = new ObservableCollection<TaskInfo>();
            Users = new ObservableCollection<ResourceInfo>();

            PendingUpdateTaskRequests = new CommandQueue();
            ProceedingUpdateTaskRequests = new CommandQueue();

            // This subscription is what turns on-screen edits into server updates. Each TaskInfo
            // added to Tasks gets ti_PropertyChanged attached.
            Tasks.CollectionChanged += Tasks_CollectionChanged;
            // GanttTable exists only after the Gantt control's own template is applied, so
            // table-level handlers are attached inside this callback. The table's TemplateApplied
            // then runs ConfigureGanttChart, which builds the columns.
            ganttControl.TemplateApplied += delegate
            {
                ganttControl.GanttTable.TemplateApplied += ganttControl_Table_TemplateApplied;

                ganttControl.GanttTable.LayoutUpdated += new EventHandler(ganttControl_Table_LayoutUpdated);
            };
            ganttControl.AfterPrint += new EventHandler(this.ganttControl_AfterPrint);
            ganttControl.BeforeContextMenu += new EventHandler<GanttContextMenuEventArgs>(this.ganttControl_BeforeContextMenu);
            this.printAllMenuItem.Click += new EventHandler(this.printAllMenuItem_Click);
            this.printTableMenuItem.Click += new EventHandler(this.printTableMenuItem_Click);
            this.printChartMenuItem.Click += new EventHandler(this.printChartMenuItem_Click);
            this.printViewMenuItem.Click += new EventHandler(this.printViewMenuItem_Click);
            this.actionsMenuItem.BeforePopup += new AgMenuItemBeforePopupEventHandler(this.actionsMenuItem_BeforePopup);
            this.addMenuItem.Click += new EventHandler(this.addMenuItem_Click);
            this.deleteMenuItem.Click += new EventHandler(this.deleteMenuItem_Click);
            this.refreshMenuItem.Click += new EventHandler(this.refreshMenuItem_Click);
            // All eight timescale items share one Checked handler, and timescaleAgMenu_Checked
            // tells them apart by comparing the sender with each field.
            this.hoursViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.daysViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.weeksViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.monthsViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.quarterDaysViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.thirdsOfMonthsMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.quartersViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.halfYearsViewMenuItem.Checked += new EventHandler(this.timescaleAgMenu_Checked);
            this.todayActionMenuItem.Click += new EventHandler(this.todayActionMenuItem_Click);
            this.gotoTaskActionMenuItem.Click += new EventHandler(this.gotoTaskActionMenuItem_Click);
            this.viewTaskActionMenuItem.Click += new EventHandler(this.viewTaskActionMenuItem_Click);
            this.editTaskActionMenuItem.Click += new EventHandler(this.editTaskActionMenuItem_Click);
            this.fullScreenMenuItem.Click += new EventHandler(this.fullScreenMenuItem_Click);
            this.outlineTaskActionMenuItemAll.Click += new EventHandler(this.outlineTaskActionsMenuItem_Click);
            // The numbered outline items share one handler, which reads the target outline level
            // from each item's Tag.
            this.outlineTaskActionMenuItem1.Click += new EventHandler(this.levelTaskActionsMenuItem_Click);
            this.outlineTaskActionMenuItem2.Click += new EventHandler(this.levelTaskActionsMenuItem_Click);
            this.outlineTaskActionMenuItem3.Click += new EventHandler(this.levelTaskActionsMenuItem_Click);
            this.KeyDown += new KeyEventHandler(this.MainPage_KeyDown);

            // OriginalTasks collects the rows of every data source without group headers.
            // applyFilters tests filters against this list, not against Tasks.
            this.OriginalTasks = new List<TaskInfo>();
            ganttControl.CreateNewTask += new EventHandler<CreateNewTaskEventArgs>(this.ganttControl_CreateNewTask);
        }
       
        /// <summary>
        /// Handles the CreateNewTask event of the ganttControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Controls.Gantt.CreateNewTaskEventArgs"/> instance containing the event data.</param>
        void ganttControl_CreateNewTask(object sender, CreateNewTaskEventArgs e)
        {
            // Field values that take precedence over the defaults in createNewTask, because
            // createNewTask merges initialValues last. The group value is keyed by GroupBy1's
            // display name, and the dates are keyed by the configured start and end field names.
            Dictionary<string, object> initialValues = new Dictionary<string, object>();
            AdditionalDataSource amd = null;
            // With an owner row, the new task takes that row's data source and group value, so it
            // is created in the same list and appears in the same group.
            if (e.OwnerTask != null)
            {
                Task ownerTask = e.OwnerTask;
                // Group headers have IDs of 0 or less and no list data, so the loop descends
                // through first children until it reaches a real task, e.g. group header, then
                // subgroup header, then its first task. If a header has no children, the loop
                // stops at the header itself.
                while (ownerTask.ID <= 0 && ownerTask.ChildTasks != null && ownerTask.ChildTasks.Count > 0)
                {
                    ownerTask = ownerTask.ChildTasks[0];
                }

                if (ownerTask != null)
                {
                    // The task view's DataSource is the TaskInfo. Its own DataSource is the
                    // AdditionalDataSource the row came from, and null stands for the main list.
                    var ti = ownerTask.DataSource as TaskInfo;
                    amd = ti.DataSource;
                    
                    // The group value is copied only when a resource field is configured. It is
                    // read under GroupBy1's display name, the same key ExtractTask uses when it
                    // stores group values.
                    if (!string.IsNullOrEmpty(DataSourceConfig.ResourceFieldName))
                    {
                        object groupBy = ti[DataSourceConfig.GroupBy1.DisplayName];
                        // The value is turned into SharePoint wire text: a single user or lookup
                        // becomes its SharePointValue, a collection uses ToSharePointValue, a date
                        // becomes a Zulu time string, and anything else uses ToString. A null
                        // group value adds no entry.
                        if (groupBy is ResourceInfo)
                        {
                            initialValues[DataSourceConfig.GroupBy1.DisplayName] = ((ResourceInfo) groupBy).SharePointValue;
                        }
                        else if (groupBy is ResourceInfoCollection)
                        {
                            initialValues[DataSourceConfig.GroupBy1.DisplayName] = ((ResourceInfoCollection)groupBy).ToSharePointValue();
                        }
                        else
                        {
                            if (groupBy is DateTime)
                            {
                                initialValues[DataSourceConfig.GroupBy1.DisplayName] = SharePointConvert.DateToZuluTimeString((DateTime)groupBy);
                            }
                            else if (groupBy != null)
                            {
                                initialValues[DataSourceConfig.GroupBy1.DisplayName] = groupBy.ToString();
                            }
                        }
                    }
                }
            }

            // The dates proposed by the chart always replace the "now"-based defaults, because
            // these entries are merged after the defaults are computed.
            initialValues[DataSourceConfig.StartDateFieldName] = SharePointConvert.DateToZuluTimeString(e.ProposedStart);
            initialValues[DataSourceConfig.EndDateFieldName] = SharePointConvert.DateToZuluTimeString(e.ProposedEnd);

            // Continues on the shared creation path, which picks the form mode and carries the
            // owner's data source along.
            createNewTask(-1, amd, initialValues);
        }

        /// <summary>
        /// Handles the KeyDown event of the MainPage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        void MainPage_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Handles the SiteNewTemplateChanged event of the DataSourceConfig control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void DataSourceConfig_SiteNewTemplateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handles the FilterModified event of the ganttControl_FilterPanel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void ganttControl_FilterPanel_FilterModified(object sender, EventArgs e)
        {
            // Any change in the filter panel re-evaluates every row's visibility.
            this.applyFilters();
        }

        /// <summary>
        /// Applies the filters.
        /// </summary>
        private void applyFilters()
        {
            // TaskViews is null until the Gantt control has an ItemsSource, for example when the
            // filter panel fires before the first load. There are then no rows to show or hide.
            if (ganttControl.TaskViews == null)
            {
                return;
            }

            // While this scope is active, ti_PropertyChanged returns early, so the visibility and
            // expansion changes below never become server updates.
            using (new IdRegistrationScope())
            {
                using (new UpdateScope())
                {
                    var filters = ganttControl.FilterPanel.GetFilters();

                    if (filters.Count > 0)
                    {
                        // Filters are tested against OriginalTasks, which holds no group headers,
                        // so no header ID can appear in the match set.
                        var data = filters.GetFilteredData(OriginalTasks);
                        // Used as a set of the local IDs that matched, and its values are ignored.
                        // Add would throw on a repeated key, but NextLocalId keeps the local IDs
                        // unique.
                        var viewTaskIDs = new Dictionary<int, object>();
                        foreach (var task in data)
                        {
                            viewTaskIDs.Add(task.ID, null);
                        }

                        foreach (var taskView in ganttControl.TaskViews)
                        {
                            // Rows that do not match, including every group header, collapse. A
                            // matching row, and every ancestor up the chain, goes back to
                            // following its parent's expanded state. A match therefore shows its
                            // own group headers again, even though headers never match by
                            // themselves.
                            if (!viewTaskIDs.ContainsKey(taskView.Task.ID))
                            {
                                taskView.CollapseRow();
                            }
                            else
                            {
                                taskView.BindVisibilityToParent();
                                var parentTaskView = taskView.ParentView;
                                while (parentTaskView != null)
                                {
                                    parentTaskView.BindVisibilityToParent();
                                    parentTaskView = parentTaskView.ParentView;
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no filter set, every row, header or task, goes back to the
                        // visibility its parent's expansion gives it.
                        foreach (var taskView in ganttControl.TaskViews)
                        {
                            taskView.BindVisibilityToParent();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the LayoutUpdated event of the gantt table.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void ganttControl_Table_LayoutUpdated(object sender, EventArgs e)
        {
            DataGrid dg = (DataGrid)sender;
        }

        /// <summary>
        /// Handles the Click event of the fullScreenMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void fullScreenMenuItem_Click(object sender, EventArgs e)
        {
            // Switches the Silverlight plug-in between full-screen and embedded mode. Silverlight
            // allows entering full screen only from a user-initiated event such as this click.
            System.Windows.Application.Current.Host.Content.IsFullScreen = !System.Windows.Application.Current.Host.Content.IsFullScreen;
        }

        /// <summary>
        /// Handles the BeforeContextMenu event of the ganttControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Controls.Gantt.ContextMenuRequestEventArgs"/> instance containing the event data.</param>
        private void ganttControl_BeforeContextMenu(object sender, GanttContextMenuEventArgs e)
        {
            // The menu object is kept between openings, so the item counts below show whether the
            // shared items were already added.
            var contextMenu = e.Menu;
            switch (e.Target)
            {
                // For a table row, DataItem is the DataGridRow, and its DataContext is the
                // GanttTaskView of that row.
                case MenuTrigger.Row:
                    {
                        var dgr = (DataGridRow) e.DataItem;
                        var contextTask = (GanttTaskView)dgr.DataContext;
                        
                        // Group header rows get no context menu.
                        if (contextTask.IsGroup)
                        {
                            e.Cancel = true;
                        }

                        // An empty menu means this is the first opening. Any item means the shared
                        // items were added earlier and must not be added twice.
                        if (contextMenu.Items.Count > 0)
                        {
                            // The context menu was build early
                            break;
                        }

                        // Add task name column cell menu
                        this.buildContextMenu(contextMenu);
                        break;
                    }
                // For a timeline bar, DataItem is the GanttTaskItemBar. Its task becomes the
                // selection because every shared menu action works on SelectedTask, not on the bar
                // that was clicked.
                case MenuTrigger.ContextMenu:
                    {
                        var timelineBar = (GanttTaskItemBar) e.DataItem;
                        if (timelineBar.TaskView.IsGroup)
                        {
                            e.Cancel = true;
                        }

                        ganttControl.SelectedTask = timelineBar.TaskView.Task;

                        // The bar's menu is expected to hold exactly one item of its own before
                        // extension. A count of one means it has not been extended yet, and any
                        // other count means it has. A separator then divides the bar item from the
                        // shared items.
                        if (contextMenu.Items.Count != 1)
                        {
                            // The context menu was build early
                            break;
                        }

                        // Add timeline bar menu
                        contextMenu.Items.Add(new Separator());

                        this.buildContextMenu(contextMenu);
                        break;
                    }
            }
        }

        /// <summary>
        /// Adds the main context menu items
        /// </summary>
        /// <param name="contextMenu">The context menu.</param>
        private void buildContextMenu(ContextMenu contextMenu)
        {
            // "New task" appears only when the list is writable and the new-form mode is not
            // ReadOnly. These are the same two conditions under which ConfigureGanttChart leaves
            // addMenuItem enabled.
            if (!this.DataSourceConfig.IsReadOnly && this.DataSourceConfig.NewFormMode != NewFormModes.ReadOnly)
            {
                // Task - New task
                var newTaskMenu = new MenuItem();
                newTaskMenu.Header = TextResources.NewTaskString;
                newTaskMenu.Icon = new Image { Source = new BitmapImage(new Uri("/Images/newItem.png", UriKind.RelativeOrAbsolute)) };
                newTaskMenu.Click += NewTaskMenu_Click;
                contextMenu.Items.Add(newTaskMenu);

                contextMenu.Items.Add(new Separator());
            }

            // Task - Go to task
            var gotoTaskMenu = new MenuItem();
            // "Go to task" and "View task" are added even for read-only lists, since neither
            // changes data.
            gotoTaskMenu.Header = TextResources.gotoTaskActionMenuItem_Header;
            gotoTaskMenu.Icon = new Image { Source = new BitmapImage(new Uri("/Images/gototask.png", UriKind.RelativeOrAbsolute)) };
            gotoTaskMenu.Click += GotoTaskMenu_Click;
            contextMenu.Items.Add(gotoTaskMenu);

            // Task - View task
            var viewTaskMenu = new MenuItem();
            viewTaskMenu.Header = TextResources.ViewTaskString;
            viewTaskMenu.Icon = new Image { Source = new BitmapImage(new Uri("/Images/viewtask.png", UriKind.RelativeOrAbsolute)) };
            viewTaskMenu.Click += ViewTaskMenu_Click;
            contextMenu.Items.Add(viewTaskMenu);

            if (!this.DataSourceConfig.IsReadOnly)
            {
                // Task - Edit task
                var editTaskMenu = new MenuItem();
                // Edit and Delete are added only for writable lists. Delete sits after its own
                // separator and has no icon.
                editTaskMenu.Header = TextResources.EditTaskString;
                editTaskMenu.Icon = new Image { Source = new BitmapImage(new Uri("/Images/edittask.png", UriKind.RelativeOrAbsolute)) };
                editTaskMenu.Click += EditTaskMenu_Click;
                contextMenu.Items.Add(editTaskMenu);

                // Task - Delete task
                contextMenu.Items.Add(new Separator());

                var deleteTaskMenu = new MenuItem { Header = TextResources.DeleteTaskString };
                deleteTaskMenu.Click += this.DeleteTaskMenu_Click;
                contextMenu.Items.Add(deleteTaskMenu);
            }
        }

        /// <summary>
        /// The context-menu handlers forward to the main menu handlers, passing the RoutedEventArgs
        /// on as plain EventArgs, so both menus share one code path.
        /// </summary>
        void EditTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            editTaskActionMenuItem_Click(sender, e);
        }

        void DeleteTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            this.deleteMenuItem_Click(sender, e);
        }

        void OutdentTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            outdentTaskActionMenuItem_Click(sender, e);
        }

        void IndentTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            indentTaskActionMenuItem_Click(sender, e);
        }

        /// <summary>
        /// Handles the Click event of the ViewTaskMenu control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void ViewTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            viewTaskActionMenuItem_Click(sender, e);
        }

        /// <summary>
        /// Handles the Click event of the GotoTaskMenu control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void GotoTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            gotoTaskActionMenuItem_Click(sender, e);
        }

        /// <summary>
        /// Handles the Click event of the NewTaskMenu control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void NewTaskMenu_Click(object sender, RoutedEventArgs e)
        {
            createNewTask();
        }

        /// <summary>
        /// Handles the Click event of the viewTaskActionMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void viewTaskActionMenuItem_Click(object sender, EventArgs e)
        {
            // Needs a selected task. The main Actions menu enables this entry only when a real
            // task, not a header, is selected.
            var ti = ganttControl.SelectedTask.DataSource as TaskInfo;
            TaskNavigator.RequestTaskEdit(ti);
        }

        /// <summary>
        /// Handles the Click event of the editTaskActionMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void editTaskActionMenuItem_Click(object sender, EventArgs e)
        {
            // Hands the selected task's data item to TaskNavigator. The Actions menu enables this
            // entry only for a real task in a writable list.
            var ti = ganttControl.SelectedTask.DataSource as TaskInfo;
            TaskNavigator.RequestTaskCreate(ti);
        }

        /// <summary>
        /// Handles the Click event of the outlineTaskActionMenuItemAll control: expands all the tasks.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void outlineTaskActionsMenuItem_Click(object sender, EventArgs e)
        {
            ganttControl.ExpandAll();
        }

        /// <summary>
        /// Handles the Click event of the outline level menu items: expands the tasks up to the level kept in the tag.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void levelTaskActionsMenuItem_Click(object sender, EventArgs e)
        {
            // The Tag holds the level as text, and subtracting 1 gives a zero-based IndentLevel.
            // For Tag "2", level is 1: parents at indent 0 expand and parents at indent 1 or more
            // collapse, so two outline levels are shown. A Tag that is not a number makes
            // int.Parse throw.
            string tag = (string)((AgMenuItemNormal)sender).Tag;
            int level = int.Parse(tag) - 1;
            foreach (GanttTaskView taskView in ganttControl.TaskViews)
            {
                if (taskView.IsParent)
                {
                    if (taskView.Task.IndentLevel >= level)
                    {
                        taskView.IsExpanded = false;
                    }
                    else
                    {
                        taskView.IsExpanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Outdents the selected tasks.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void outdentTaskActionMenuItem_Click(object sender, EventArgs eventArgs)
        {
            // While the scope is active, ProcessUpdateQueue returns at once, so the Update
            // commands raised by every outdented task pile up in the pending queue.
            // ProcessUpdateQueue is handed to the scope so the queue can be processed afterwards.
            using (new NestedCallScope(new EmptyEventHandler(this.ProcessUpdateQueue)))
            {
                foreach (var task in ganttControl.SelectedTasks)
                {
                    // Only a real task whose parent is also a real task can be outdented. A task
                    // sitting directly under a group header, whose ID is negative, stays where it
                    // is.
                    if (task.ID > 0 && task.ParentTask != null && task.ParentTask.ID > 0)
                    {
                        var tv = ganttControl.TaskViews[task];
                        ganttControl.TaskOutdent(tv);
                    }
                }
            }
        }

        /// <summary>
        /// Indents the selected tasks.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void indentTaskActionMenuItem_Click(object sender, EventArgs e)
        {
            using (new NestedCallScope(new EmptyEventHandler(this.ProcessUpdateQueue)))
            {
                foreach (var task in ganttControl.SelectedTasks)
                {
                    // Group headers have negative IDs and are skipped, so only real list items are
                    // indented.
                    if (task.ID > 0)
                    {
                        var tv = ganttControl.TaskViews[task];
                        ganttControl.TaskIndent(tv);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the gotoTaskActionMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void gotoTaskActionMenuItem_Click(object sender, EventArgs e)
        {
            // Does nothing when no task is selected. Start mode moves the anchor, the left edge of
            // the chart, to the task start. Current mode scrolls to it. Any other mode leaves the
            // chart as it is.
            if (ganttControl.SelectedTask != null)
            {
                if (this.ViewConfig.ScrollToTaskMode == ScrollToTaskModes.Start)
                { 
                    ganttControl.GanttChart.AnchorTime = ganttControl.SelectedTask.StartTime;
                }
                else if (this.ViewConfig.ScrollToTaskMode == ScrollToTaskModes.Current)
                {
                    ganttControl.GanttChart.ScrollToTime(ganttControl.SelectedTask.StartTime);
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the todayActionMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void todayActionMenuItem_Click(object sender, EventArgs e)
        {
            // Anchors the chart at local midnight of the current day.
            ganttControl.GanttChart.AnchorTime = DateTime.Today;
        }

        /// <summary>
        /// Handles the Click event of the timescaleAgMenu control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void timescaleAgMenu_Checked(object sender, EventArgs e)
        {
            // The item is chosen by object identity with the sender. Because the handler runs on
            // Checked, picking a radio item rebuilds the timescale headers and resets the zoom
            // range through setViewMode.
            if (sender == this.hoursViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.Hours);
            }
            else if (sender == this.quarterDaysViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.QuarterDays);
            }
            else if (sender == this.daysViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.Days);
            }
            else if (sender == this.weeksViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.Weeks);
            }
            else if (sender == this.thirdsOfMonthsMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.ThirdsOfMonth);
            }
            else if (sender == this.monthsViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.Months);
            }
            else if (sender == this.quartersViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.Quarters);
            }
            else if (sender == this.halfYearsViewMenuItem)
            {
                this.setViewMode(ViewTimeScaleType.HalfYears);
            }
        }

        /// <summary>
        /// Handles the Click event of the refreshMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void refreshMenuItem_Click(object sender, EventArgs e)
        {
            // Re-runs the whole load chain: users if needed, the main list, each additional
            // source, then grouping. processTaskItems replaces OriginalTasks instead of adding to
            // it.
            this.ActivateAsync();
        }

        /// <summary>
        /// Handles the Click event of the addMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void addMenuItem_Click(object sender, EventArgs e)
        {
            createNewTask();
        }

        /// <summary>
        /// Creates the new task.
        /// </summary>
        private void createNewTask()
        {
            // The default path: no owner data source and no extra values, so the item goes to the
            // main list with only the computed defaults.
            this.createNewTask(-1);
        }

        /// <summary>
        /// Creates the new task.
        /// </summary>
        /// <param name="ID">The ID.</param>
        private void createNewTask(int ID)
        {
            this.createNewTask(ID, null, null);
        }

        /// <summary>
        /// Creates the new task.
        /// </summary>
        /// <param name="ID">The ID.</param>
        /// <param name="amd">The data source.</param>
        /// <param name="initialValues">The initial values.</param>
        private void createNewTask(int ID, AdditionalDataSource amd, Dictionary<string, object> initialValues)
        {
            // The folder stays empty on this path. Only the internal dialog supplies a folder,
            // which newTaskWnd_Closed passes on as RootFolder.
            string folder = string.Empty;
            Dictionary<string, object> valuesDictionary = new Dictionary<string, object>();

            // Values are layered and later writes win: name, start and end first, then the
            // DefaultValues template and "vti_" query-string values, then the caller's
            // initialValues. For example, a chart drag proposing 09:00 to 11:00 replaces the
            // "now"-based dates.
            if (!string.IsNullOrEmpty(this.DataSourceConfig.TaskNameFieldName))
            {
                valuesDictionary[this.DataSourceConfig.TaskNameFieldName] =
                    "New Task";
            }

            if (!string.IsNullOrEmpty(this.DataSourceConfig.StartDateFieldName))
            {
                // Start is the current time rounded by the chart's RoundTime. End is the current
                // time plus DefaultTaskDuration hours, also rounded. With a duration of 8 and a
                // current time of 10:07 rounded to 10:00, the end is 18:00. Both are written as
                // Zulu time strings.
                valuesDictionary[this.DataSourceConfig.StartDateFieldName] =
                    SharePointConvert.DateToZuluTimeString(ganttControl.RoundTime(DateTime.Now));
            }

            if (!string.IsNullOrEmpty(this.DataSourceConfig.EndDateFieldName))
            {
                valuesDictionary[this.DataSourceConfig.EndDateFieldName] =
                    SharePointConvert.DateToZuluTimeString(ganttControl.RoundTime(DateTime.Now.AddHours(this.DataSourceConfig.DefaultTaskDuration)));
            }

            // Evaluate the default values
            this.evaluateAndAddVariables(this.DataSourceConfig.DefaultValues, valuesDictionary);

            if (initialValues != null)
            {
                foreach (string key in initialValues.Keys)
                {
                    valuesDictionary[key] = initialValues[key];
                }
            }

            // Internal mode shows NewTaskWindow and continues in newTaskWnd_Closed. ClientScript
            // sends the New method at once. Browser opens the list's new-item form. Any other
            // mode, including ReadOnly, does nothing.
            switch (this.DataSourceConfig.NewFormMode)
            {
                case NewFormModes.Internal:
                    // Show dialog
                    NewTaskWindow newTaskWnd = new NewTaskWindow(this.SiteUrl, this.ListId);
                    // The Closed handler is attached before Show, so the values the user confirms
                    // reach createNewTask.
                    newTaskWnd.Closed += new EventHandler(this.newTaskWnd_Closed);
                    // The dialog is 30 pixels shorter than the page so it fits inside the control.
                    newTaskWnd.Height = this.ActualHeight - 30;

                    // Set data source for new task
                    newTaskWnd.SelectedDataSource = amd;
                    // The window receives the form schema, the additional sources the user may
                    // pick from, and the merged default values.
                    newTaskWnd.Show(
                        this.DataSourceConfig.NewFormSchema,
                        this.DataSourceConfig.AdditionalTasks,
                        valuesDictionary,
                        folder);
                    break;
                case NewFormModes.ClientScript:
                    // Start the script procedure
                    this.ShowBusyIndicator(TextResources.main_Creating);
                    // The busy indicator shown just before this call is hidden in
                    // listsClient_CreateTaskItemCompleted.
                    this.createNewTask(amd, valuesDictionary, folder);
                    break;
                case NewFormModes.Browser:
                    // Open external browser window
                    string newFormUrl = this.DataSourceConfig.NewFormUrl;
                    // A task owned by an additional data source opens that source's own new-item
                    // form instead of the main list's form.
                    if (amd != null)
                    {
                        newFormUrl = amd.NewFormUrl;
                    }

                    TaskNavigator.RequestTaskAdd(newFormUrl, null, null);
                    break;
            }
        }

        /// <summary>
        /// Handles the Closed event of the newTaskWnd control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void newTaskWnd_Closed(object sender, EventArgs e)
        {
            NewTaskWindow newTaskWnd = (NewTaskWindow)sender;
            // A null DialogResult or false (the dialog was cancelled or closed) creates nothing.
            // Only a confirmed dialog continues.
            if (newTaskWnd.DialogResult != null)
            {
                if (newTaskWnd.DialogResult.Value)
                { 
                    // Start the script creation procedure
                    this.ShowBusyIndicator(TextResources.main_Creating);
                    // A missing start or end is filled with the same "now"-based defaults as
                    // createNewTask. ExtractTask rejects a returned row that has neither date, and
                    // such a row would never appear in the chart.
                    if (!string.IsNullOrEmpty(this.DataSourceConfig.StartDateFieldName))
                    {
                        if (!newTaskWnd.OriginalProperties.ContainsKey(this.DataSourceConfig.StartDateFieldName))
                        {
                            newTaskWnd.OriginalProperties.Add(
                                this.DataSourceConfig.StartDateFieldName,
                                SharePointConvert.DateToZuluTimeString(ganttControl.RoundTime(DateTime.Now)));
                        }
                    }

                    if (!string.IsNullOrEmpty(this.DataSourceConfig.EndDateFieldName))
                    {
                        if (!newTaskWnd.OriginalProperties.ContainsKey(this.DataSourceConfig.EndDateFieldName))
                        {
                            newTaskWnd.OriginalProperties.Add(
                                this.DataSourceConfig.EndDateFieldName,
                                SharePointConvert.DateToZuluTimeString(ganttControl.RoundTime(DateTime.Now.AddHours(this.DataSourceConfig.DefaultTaskDuration))));
                        }
                    }

                    // Sends the item to the data source, with the values and folder chosen in the
                    // dialog.
                    this.createNewTask(
                        newTaskWnd.SelectedDataSource,
                        newTaskWnd.OriginalProperties,
                        newTaskWnd.RootFolder);
                }
            }
        }

        /// <summary>
        /// Evaluates the variables.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="toFill">To fill.</param>
        private void evaluateAndAddVariables(string template, Dictionary<string, object> toFill)
        {
            // The template holds one "key=value" per line, split on CR or LF with blank lines
            // dropped. Each line is split at its first '=', so "Status=a=b" gives key "Status" and
            // value "a=b". Lines without '=' are ignored, and a later line replaces an earlier one
            // with the same key.
            if (!string.IsNullOrEmpty(template))
            {
                string[] pairs = template.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string pair in pairs)
                {
                    int index = pair.IndexOf('=');
                    if (index != -1)
                    {
                        string key = pair.Substring(0, index);
                        string value = pair.Substring(index + 1);
                        toFill[key] = value;
                    }
                }
            }

            // Query-string values are applied after the template and replace its entries.
            // "vti_title" keeps its full key, and any other key starting with "vti_" (in any case)
            // loses the prefix, so "vti_Priority=High" sets "Priority" to "High".
            if (HtmlPage.Document != null)
            {
                foreach (var k in HtmlPage.Document.QueryString.Keys)
                {
                    if (string.Equals(k, "vti_title", StringComparison.OrdinalIgnoreCase))
                    {
                        var key = k;
                        var value = HtmlPage.Document.QueryString[k];
                        toFill[key] = value;
                    }
                    else if (k.StartsWith("vti_", StringComparison.OrdinalIgnoreCase))
                    {
                        var key = k.Substring(4);
                        var value = HtmlPage.Document.QueryString[k];
                        toFill[key] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the new task.
        /// </summary>
        /// <param name="amd">The data source.</param>
        /// <param name="valuesDictionary">The values dictionary.</param>
        /// <param name="folder">The folder.</param>
        private void createNewTask(AdditionalDataSource amd, Dictionary<string, object> valuesDictionary, string folder)
        {
            // Builds one New method and queues it. A null amd means the main list's ListId. The
            // queue later hands the shared response to listsClient_CreateTaskItemCompleted through
            // cmd.Completed.
            var newTaskXml = this.getNewTaskXml(valuesDictionary);
            var cmd = new UpdateCommand();
            cmd.DataSource = amd;
            cmd.ListId = amd == null ? this.ListId : amd.ListId;
            cmd.Method = newTaskXml;
            cmd.Completed = new EventHandler<UpdateListItemsCompletedEventArgs>(this.listsClient_CreateTaskItemCompleted);
            cmd.RootFolder = folder;
            this.EnqueueCommand(cmd);
        }

        /// <summary>
        /// Gets the new task XML.
        /// </summary>
        /// <param name="values">The field values.</param>
        /// <returns></returns>
        private XElement getNewTaskXml(Dictionary<string, object> values)
        {
            // The method ID from UpdateCommand.NextMethodId is distinct for each method, so a
            // batch holding several methods still lets each completion handler find its own
            // "ID,New" result.
            var newTaskXML = new XElement(
                "Method",
                new XAttribute("ID", UpdateCommand.NextMethodId()),
                new XAttribute("Cmd", "New"));

            foreach (string key in values.Keys)
            {
                object value = values[key];
                // Null values are left out of the method entirely instead of being sent as empty
                // fields.
                if (value != null)
                {
                    Guid fieldId;
                    // A key that parses as a GUID is sent as a field ID, and any other key as a
                    // field name. So "Title" becomes <Field Name="Title">, while a field GUID
                    // becomes <Field ID="...">.
                    if (Guid.TryParse(key, out fieldId))
                    {
                        newTaskXML.Add(new XElement("Field", new XAttribute("ID", fieldId), value.ToString()));
                    }
                    else
                    {
                        newTaskXML.Add(new XElement("Field", new XAttribute("Name", key), value.ToString()));
                    }
                }
            }

            return newTaskXML;
        }

        /// <summary>
        /// Handles the completion of the new task creation.
        /// </summary>
        /// <param name="sender">The update command.</param>
        /// <param name="e">The <see cref="UpdateListItemsCompletedEventArgs"/> instance containing the event data.</param>
        private void listsClient_CreateTaskItemCompleted(object sender, UpdateListItemsCompletedEventArgs e)
        {
            // The busy indicator is hidden before the checks below, so it clears on cancellation
            // and on error too.
            var cmd = (UpdateCommand)sender;
            this.HideBusyIndicator();

            if (e.Cancelled)
            {
                return;
            }

            if (e.Error != null)
            {
                // A transport or service error is rethrown on the callback. Nothing is retried,
                // and the new item is not added locally.
                throw new Exception("Error Result", e.Error);
            }

            XNode xml = e.Result;

            // Prefixes for the UpdateListItems response: "s" for the result elements and "z" for
            // the returned row. The XPath expressions below depend on them.
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            namespaceManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            namespaceManager.AddNamespace("z", "#RowsetSchema");

            // Results in a batch are keyed "MethodId,Cmd". For method 7 this selects Result
            // ID='7,New', which picks out this command's result from a response that may hold
            // several methods.
            XElement resultElement = xml.XPathSelectElement("s:Result[@ID='" + cmd.MethodId + ",New']", namespaceManager);
            XElement errorCodeElement = resultElement.XPathSelectElement("s:ErrorCode", namespaceManager);
            long errorCode;
            string errorInfo = string.Empty;

            // When ErrorCode is missing or cannot be parsed, nothing happens: no row is added and
            // no exception is raised.
            if (errorCodeElement != null && ListRowReader.TryParseReferenceValue(errorCodeElement.Value, out errorCode))
            {
                // Zero means success, and the z:row that comes back holds the created item's
                // fields as the server stored them.
                if (errorCode == 0x00000000)
                {
                    // Write operation completed successfully
                    var rowElement = resultElement.XPathSelectElement("z:row", namespaceManager);

                    TaskInfo newTask;
                    // ExtractTask rejects a row that has neither a start nor an end date, in which
                    // case the new item is not shown.
                    if (this.ExtractTask(cmd.DataSource, rowElement, out newTask))
                    {
                        // Adding the task to OriginalTasks as well lets later filter runs find it.
                        OriginalTasks.Add(newTask);

                        // FindGroupNodeIndex looks for the header whose caption starts with the
                        // task's GroupBy1 value followed by " (". Its index is then handed to
                        // InsertTask.
                        string groupKey = GetGroupKey(newTask, DataSourceConfig.GroupBy1);
                        var groupNodeIndex = this.FindGroupNodeIndex(string.Empty, groupKey);

                        // With a second grouping level, the subgroup header, whose caption starts
                        // with "GroupBy2 name: value (", is searched first.
                        if (DataSourceConfig.GroupBy2.ID != Guid.Empty)
                        {
                            string subGroupKey = GetGroupKey(newTask, DataSourceConfig.GroupBy2);

                            var subGroupNodeIndex = this.FindGroupNodeIndex(DataSourceConfig.GroupBy2.DisplayName, subGroupKey);
                            if (subGroupNodeIndex != -1)
                            {
                                ganttControl.InsertTask(newTask, subGroupNodeIndex);
                            }
                            else
                            {
                                if (groupNodeIndex != -1)
                                {
                                    ganttControl.AddTask(newTask);
                                }
                                else
                                {
                                    ganttControl.AddTask(newTask);
                                }
                            }
                        }
                        else
                        {
                            if (groupNodeIndex != -1)
                            {
                                ganttControl.InsertTask(newTask, groupNodeIndex);
                            }
                            else
                            {
                                ganttControl.AddTask(newTask);
                            }
                        }
                    }
                }
                else
                {
                    var errorTextElement = resultElement.XPathSelectElement("s:ErrorText", namespaceManager);
                    if (errorTextElement != null)
                    {
                        errorInfo = errorTextElement.Value;
                    }

                    // A non-zero code becomes an exception carrying the server text, with the code
                    // in hex; for example, code 255 is shown as "Code: 0xFF".
                    throw new Exception(string.Format("Server error:\r\n{0}\r\n\r\nCode: 0x{1:X}", errorInfo, errorCode));
                }
            }
        }

        /// <summary>
        /// Finds the index of the group node with the given caption.
        /// </summary>
        /// <param name="GroupName">The group name.</param>
        /// <param name="fieldKey">The group value.</param>
        /// <returns>The index of the group node; -1 if not found.</returns>
        private int FindGroupNodeIndex(string GroupName, string fieldKey)
        {
            // Builds the caption prefix AddGroupNode produces. A top-level group "Ann" gives "Ann
            // (", and a subgroup "Status"/"Open" gives "Status: Open (". The " (" prevents "Ann"
            // from matching a header for "Anna". Only negative-ID rows are compared, and the first
            // match wins.
            string findKey = String.Format("{0}{1} (", (String.IsNullOrEmpty(GroupName)) ? (string.Empty) : (GroupName + ": "), fieldKey);

            for (int i = 0; i < Tasks.Count; i++)
            {
                var t = Tasks[i];
                if (t.ID < 0 && t.Name.StartsWith(findKey))
                {
                    return i;
                }
            }

            return - 1;
        }

        /// <summary>
        /// Handles the Click event of the deleteMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            this.deleteMenuItem_Click();
        }

        /// <summary>
        /// Deletes the selected tasks.
        /// </summary>
        private void deleteMenuItem_Click()
        {
            List<TaskInfo> tasksToDelete = new List<TaskInfo>();

            // Order tasks by descending indent level 
            var orderedTasks = ganttControl.SelectedTasks.OrderByDescending(p => p.IndentLevel);
            // Deepest rows come first, so subtasks are queued before their parents.
            foreach (var task in orderedTasks)
            {
                // Group headers, whose IDs are 0 or less, are skipped. If only headers are
                // selected, there is nothing to delete and no prompt is shown.
                if (task.ID > 0)
                {
                    tasksToDelete.Add(task.DataSource as TaskInfo);
                }
            }

            // The confirmation box appears only when at least one real task is selected. Cancel
            // leaves everything as it is.
            if (tasksToDelete.Count > 0
                && MessageBox.Show(
                    TextResources.DeleteTaskWarning_Text,
                    "Prirador Resource Utilization",
                    MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // The busy indicator is hidden by listsClient_DeleteTaskItemCompleted. All deletes
                // are queued inside one nested scope and sent in batches per data source.
                this.ShowBusyIndicator(TextResources.main_Deleting);

                // Delete task
                this.DeleteTaskItemAsync(tasksToDelete.ToArray());
            }
        }

        /// <summary>
        /// Handles the BeforePopup event of the actionsMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DevExpress.AgMenu.AgMenuItemBeforePopupEventArgs"/> instance containing the event data.</param>
        private void actionsMenuItem_BeforePopup(object sender, AgMenuItemBeforePopupEventArgs e)
        {
            // True when the selection is a group header (negative ID). Delete and Edit need a real
            // task in a writable list. "Go to" needs any selection, and View needs a real task.
            bool inputAgPointNotExist = ganttControl.SelectedTask != null && ganttControl.SelectedTask.ID < 0;
            bool selectedTask = ganttControl.SelectedTask != null;

            bool activePointExist = selectedTask && !this.DataSourceConfig.IsReadOnly && !inputAgPointNotExist;

            this.deleteMenuItem.IsEnabled = activePointExist;
            this.editTaskActionMenuItem.IsEnabled = activePointExist;

            this.gotoTaskActionMenuItem.IsEnabled = selectedTask;

            this.viewTaskActionMenuItem.IsEnabled = selectedTask && !inputAgPointNotExist;

            outlineTaskActionMenuItem.IsEnabled = true;
        }

        /// <summary>
        /// Handles the Click event of the printViewMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void printViewMenuItem_Click(object sender, EventArgs e)
        {
            // Each print entry maps to one PrintOptions value. PrintGantt shows the busy
            // indicator, and ganttControl_AfterPrint hides it.
            this.PrintGantt(PrintOptions.WYSIWYG);
        }

        /// <summary>
        /// Handles the Click event of the printChartMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void printChartMenuItem_Click(object sender, EventArgs e)
        {
            this.PrintGantt(PrintOptions.Chart);
        }

        /// <summary>
        /// Handles the Click event of the printTableMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void printTableMenuItem_Click(object sender, EventArgs e)
        {
            this.PrintGantt(PrintOptions.Grid);
        }

        /// <summary>
        /// Handles the Click event of the printAllMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void printAllMenuItem_Click(object sender, EventArgs e)
        {
            this.PrintGantt(PrintOptions.Full);
        }

        /// <summary>
        /// Handles the AfterPrint event of the ganttControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ganttControl_AfterPrint(object sender, EventArgs e)
        {
            // Printing ends here, so the indicator PrintGantt showed is cleared.
            this.HideBusyIndicator();
        }

        /// <summary>
        /// Handles the CollectionChanged event of the Tasks control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        void Tasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The handler is attached on add and detached on remove. Tasks.Clear raises a Reset
            // whose OldItems is null, so the detach branch runs only for single removals, such as
            // those in the delete completion handler.
            if (e.NewItems != null)
            {
                foreach(TaskInfo ti in e.NewItems)
                {
                    ti.PropertyChanged += this.ti_PropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (TaskInfo ti in e.OldItems)
                {
                    ti.PropertyChanged -= this.ti_PropertyChanged;
                }
            }
        }

        void ti_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            TaskInfo ti = (TaskInfo)sender;

            // Group headers (negative ID) have no list item behind them and are never written
            // back.
            if (ti == null || ti.ID < 0)
            {
                return;
            }

            // Changes made by code, while some registration scope is active or when this task's ID
            // was registered with one, are not sent. This stops a server refresh from echoing back
            // as a new Update. Only the percent column is kept in step with the bar.
            if (IdRegistrationScope.IsActive || IdRegistrationScope.IsKeyRegistered(ti.ID))
            {
                if (!string.IsNullOrEmpty(this.DataSourceConfig.PercentCompletedFieldName)
                       && e.PropertyName == "ProgressPercent"
                       && ti.CustomFields.ContainsKey(this.DataSourceConfig.PercentCompletedFieldName))
                {
                    // Keeps the percent column cell equal to the bar's value when the change came
                    // from code rather than from the user.
                    ti.CustomFields[this.DataSourceConfig.PercentCompletedFieldName] = ti.ProgressPercent;
                }

                return;
            }

            // Maps SharePoint field names to wire text. If it stays empty, no request is sent.
            Dictionary<string, string> modified = new Dictionary<string, string>();

            if (e.PropertyName == "StartTime")
            {
                // Moving the start also moves the end, since end = StartTime + Effort. A two-day
                // task dragged from Monday 09:00 to Tuesday 09:00 sends a start of Tuesday 09:00
                // and an end of Thursday 09:00. Without an end field, only the start is sent.
                modified.Add(this.DataSourceConfig.StartDateFieldName, SharePointConvert.DateToZuluTimeString(ti.StartTime));

                if (!string.IsNullOrEmpty(this.DataSourceConfig.EndDateFieldName))
                {
                    modified.Add(this.DataSourceConfig.EndDateFieldName, SharePointConvert.DateToZuluTimeString(ti.StartTime + ti.Effort));
                }
            }
            else if (e.PropertyName == "Effort")
            {
                // Resizing a bar changes Effort, and only the end is written. A task starting at
                // 09:00 with 8 hours of effort sends an end of 17:00.
                if (!string.IsNullOrEmpty(this.DataSourceConfig.EndDateFieldName))
                {
                    modified.Add(this.DataSourceConfig.EndDateFieldName, SharePointConvert.DateToZuluTimeString(ti.StartTime + ti.Effort));
                }
            }
            else if (e.PropertyName == "ProgressPercent")
            {
                if (!string.IsNullOrEmpty(this.DataSourceConfig.PercentCompletedFieldName))
                {
                    // The bar holds 0 to 100 and SharePoint stores 0 to 1, so 45 is sent as
                    // "0.45". The invariant culture keeps the decimal point a dot.
                    modified.Add(
                        this.DataSourceConfig.PercentCompletedFieldName,
                        (ti.ProgressPercent / 100).ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (e.PropertyName == "Name")
            {
                // A name change is written to TaskNameFieldName unconditionally, unlike the
                // optional fields above.
                modified.Add(this.DataSourceConfig.TaskNameFieldName, ti.Name);
            }
            else if (e.PropertyName == "Description")
            {
                if (!string.IsNullOrEmpty(this.DataSourceConfig.TaksDescriptionFieldName))
                {
                    modified.Add(this.DataSourceConfig.TaksDescriptionFieldName, ti.Description);
                }
            }
            else if (e.PropertyName == "PredecessorIndices")
            {
            }
            else if (e.PropertyName == "IndentLevel")
            {
                // Indent changes are not written to the list. The level is set back to 0 inside a
                // scope, so the PropertyChanged raised by that reset returns early instead of
                // looping.
                using (new IdRegistrationScope())
                {
                    ti.IndentLevel = 0;
                }
            }
            else if (e.PropertyName == "SortOrder")
            {
            }
            else if (e.PropertyName.StartsWith("Item["))
            {
                // Changes to a custom column arrive as "Item[key]"; the key is cut out, e.g.
                // "Item[Priority]" gives "Priority".
                string customFieldKey = e.PropertyName.Substring("Item[".Length, e.PropertyName.Length - "Item[".Length - 1);

                object customValue = ti.CustomFields[customFieldKey];
                // DateTime.MinValue means the date was cleared. The local value is replaced by an
                // empty string inside a scope for this ID, so that replacement is not sent again,
                // and an empty field is sent. Other dates go out as Zulu strings.
                if (customValue is DateTime)
                {
                    if (DateTime.MinValue == (DateTime)customValue)
                    { 
                        using (new IdRegistrationScope(ti.ID))
                        {
                            ti.CustomFields[customFieldKey] = string.Empty;
                        }

                        modified.Add(customFieldKey, string.Empty);
                    }
                    else
                    {
                        modified.Add(customFieldKey, SharePointConvert.DateToZuluTimeString((DateTime)customValue));    
                    }
                }
                else if (customValue is double)
                {
                    // Percent columns are held as 0 to 100 and sent as a fraction, e.g. 75 becomes
                    // "0.75". Other numbers are sent unchanged in the invariant culture. First
                    // throws if the key is not among SelectedColumns.
                    var colinfo = DataSourceConfig.SelectedColumns.First(p=> p.InternalName == customFieldKey);
                    if (colinfo.Type == "Percent")
                    {
                        modified.Add(customFieldKey, ((double)customValue / 100).ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        modified.Add(customFieldKey, ((double) customValue).ToString(CultureInfo.InvariantCulture));
                    }
                }
                else if (customValue is ResourceInfo)
                {
                    // A user picked by name may have no ID yet. It is looked up in Users, which
                    // LoadResourceAsync fills. A known user is sent as its SharePointValue, and an
                    // unknown one (-1) or ID 0 is sent empty, which clears the field.
                    var resource = (ResourceInfo)customValue;

                    if (resource.ID < 0)
                    {
                        resource.ID = this.FindUserId(resource.Name);
                    }

                    if (resource.ID > 0)
                    {
                        modified.Add(customFieldKey, resource.SharePointValue);
                    }
                    else
                    {
                        modified.Add(customFieldKey, string.Empty);
                    }
                }
                else if (customValue == null)
                {
                    modified.Add(customFieldKey, string.Empty);
                }
                else
                {
                    modified.Add(customFieldKey, customValue.ToString());
                }
            }

            if (modified.Keys.Count > 0)
            {
                // The Update goes to the task's own data source and is keyed by SharePointID, the
                // list item ID, not by the local ID.
                var amd = ti.DataSource;

                //update
                this.UpdateTaskItemAsync(amd, ti.SharePointID, modified);
            }
        }

        /// <summary>
        /// Finds the user identifier by the user name.
        /// </summary>
        /// <param name="Name">The user name.</param>
        /// <returns>The user identifier; -1 if not found.</returns>
        private int FindUserId(string Name)
        {
            // A linear, case-sensitive exact match, and the first match wins. The "not set" entry
            // that LoadResourceAsync adds first has ID -1, so matching it also returns -1.
            foreach (var u in Users)
            {
                if (Name == u.Name)
                {
                    return u.ID;
                }
            }

            return -1;
        }

        /// <summary>
        /// Updates the task item.
        /// </summary>
        /// <param name="dataSource">The data source of the task.</param>
        /// <param name="ID">The certain task item ID.</param>
        /// <param name="items">The modified data.</param>
        public void UpdateTaskItemAsync(AdditionalDataSource dataSource, int ID, Dictionary<string, string> items)
        {
            // Builds one Update method and queues it. Its completion reloads the row from the
            // server's answer.
            var editTaskXml = this.getEditTaskXml(ID, items);

            var cmd = new UpdateCommand();
            cmd.DataSource = dataSource;
            cmd.ListId = dataSource == null ? this.ListId : dataSource.ListId;
            cmd.Method = editTaskXml;
            cmd.Completed = new EventHandler<UpdateListItemsCompletedEventArgs>(this.listsClient_UpdateTaskItemCompleted);
            this.EnqueueCommand(cmd);
        }

        /// <summary>
        /// Gets the edit task XML.
        /// </summary>
        /// <param name="ID">The ID.</param>
        /// <param name="items">The items.</param>
        /// <returns></returns>
        private XElement getEditTaskXml(int ID, Dictionary<string, string> items)
        {
            // An Update must name the item through a Field called ID, placed first. The changed
            // fields follow by name, already converted to text by ti_PropertyChanged.
            var editTaskXML = new XElement(
                "Method",
                new XAttribute("ID", UpdateCommand.NextMethodId()),
                new XAttribute("Cmd", "Update"),
                new XElement(
                    "Field",
                    new XAttribute("Name", "ID"),
                    ID));

            foreach (string k in items.Keys)
            {
                editTaskXML.Add(new XElement("Field", new XAttribute("Name", k), items[k]));
            }

            return editTaskXML;
        }

        /// <summary>
        /// Handles the completion of the task update.
        /// </summary>
        /// <param name="sender">The update command.</param>
        /// <param name="e">The <see cref="Prirador.SharePoint.ResourceUtilizationView.Services.Lists.UpdateListItemsCompletedEventArgs"/> instance containing the event data.</param>
        private void listsClient_UpdateTaskItemCompleted(object sender, UpdateListItemsCompletedEventArgs e)
        { 
            // Unlike create and delete, no busy indicator is involved. The separate
            // update-progress mark is handled by ProcessUpdateQueue.
            var cmd = (UpdateCommand)sender;

            if (e.Cancelled)
            {
                return;
            }

            if (e.Error != null)
            {
                throw new Exception("Error Result", e.Error);
            }

            XNode xml = e.Result;

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            namespaceManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            namespaceManager.AddNamespace("z", "#RowsetSchema");

            // Picks this command's own "MethodId,Update" result out of the batch response.
            XElement resultElement = xml.XPathSelectElement("s:Result[@ID='" + cmd.MethodId + ",Update']", namespaceManager);
            XElement errorCodeElement = resultElement.XPathSelectElement("s:ErrorCode", namespaceManager);
            long errorCode;
            string errorInfo = string.Empty;

            if (errorCodeElement != null && ListRowReader.TryParseReferenceValue(errorCodeElement.Value, out errorCode))
            {
                if (errorCode == 0x00000000)
                {
                    // write operation completed successfully
                    var rowElement = resultElement.XPathSelectElement("z:row", namespaceManager);
                    TaskInfo ti;
                    // On success the server's returned row is read back, so values the server
                    // changed, such as rounded or calculated fields, are shown as stored.
                    if (this.ExtractTask(cmd.DataSource, rowElement, out ti))
                    {
                        // Matched by SharePoint ID and the same data source object, since item IDs
                        // repeat across lists. First throws if no such row remains.
                        var oldTI = Tasks.First(p => p.SharePointID == ti.SharePointID && p.DataSource == cmd.DataSource);
                        // Registering the row's local ID makes every assignment below return early
                        // in ti_PropertyChanged, so refreshing from the server does not start
                        // another Update.
                        using (new IdRegistrationScope(oldTI.ID))
                        {
                            oldTI.Name = ti.Name;
                            oldTI.StartTime = ti.StartTime;
                            oldTI.Effort = ti.Effort;
                            oldTI.Description = ti.Description;
                            oldTI.ProgressPercent = ti.ProgressPercent;
                            oldTI.PredecessorIndices = ti.PredecessorIndices;
                            oldTI.IndentLevel = ti.IndentLevel;
                            oldTI.SortOrder = ti.SortOrder;
                            oldTI.Resources = ti.Resources;

                            foreach (var cf in ti.CustomFields.Keys)
                            {
                                oldTI[cf] = ti[cf];
                            }

                            oldTI.DataSource = cmd.DataSource;

                            // Dates may have moved, so the today, project-start and project-end
                            // lines are rebuilt.
                            this.UpdateSpecialLines();
                        }
                    }
                }
                else
                {
                    var errorTextElement = resultElement.XPathSelectElement("s:ErrorText", namespaceManager);
                    if (errorTextElement != null)
                    {
                        errorInfo = errorTextElement.Value;
                    }

                    throw new Exception(string.Format("Server error:\r\n{0}\r\n\r\nCode: 0x{1:X}", errorInfo, errorCode));
                }
            }
        }

        /// <summary>
        /// Handles the TemplateApplied event of the gantt table.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ganttControl_Table_TemplateApplied(object sender, EventArgs e)
        {
            // Runs once the table template exists, so GanttTable columns and handlers can be set
            // up.
            this.ConfigureGanttChart();
        }

        #region Active

        /// <summary>
        /// Activates this instance asynchronous.
        /// </summary>
        public void ActivateAsync()
        {
            // With any User or Users column, the site users are loaded first, and their completion
            // calls ProceedActivateAsync. FindUserId can then resolve names when user fields are
            // edited.
            if (this.HasUserDependentColumns())
            {
                // if user task columns exist then get user list first
                this.LoadResourceAsync();
            }
            else
            {
                this.ProceedActivateAsync();
            }
        }

        /// <summary>
        /// Determines whether task columns has user dependent columns.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if has user dependent columns; otherwise, <c>false</c>.
        /// </returns>
        private bool HasUserDependentColumns()
        {
            foreach (TaskColumnInfo tci in this.DataSourceConfig.SelectedColumns)
            {
                if (tci.Type == "User" || tci.Type == "Users")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Proceed the activation.
        /// </summary>
        private void ProceedActivateAsync()
        {
            // Hidden in listsClient_GetTaskItemsCompleted once the main list's rows arrive.
            this.ShowBusyIndicator(TextResources.main_Loading);

            var listsClient = this.CreateListsClient();
            listsClient.GetListItemsCompleted += listsClient_GetTaskItemsCompleted;

            string viewName = null;
            // A ViewId equal to the empty GUID's text stands for "All Items" and is sent as a null
            // view name, so the service uses the list's default view.
            if (!string.IsNullOrEmpty(this.DataSourceConfig.ViewId))
            {
                if (this.DataSourceConfig.ViewId != Guid.Empty.ToString())
                {
                    viewName = this.DataSourceConfig.ViewId;
                }
            }

            // get all items that satisfy filters
            XElement query = new XElement("Query");
            // Combines the Filters property with the chosen view's Where and OrderBy. A null
            // result leaves the Query element empty.
            XElement[] queryOptions = this.ValidateFilters(viewName);
            if (queryOptions != null)
            {
                query.Add((object[])queryOptions);
            }

            var viewScope = ViewScope.Recursive;
            var viewFields = this.BuildViewFields();

            // The row limit is int.MaxValue as text, so every matching row is fetched. DateInUtc
            // FALSE returns local times, Scope Recursive includes items in subfolders, and
            // IncludeMandatoryColumns FALSE limits the result to the ViewFields listed.
            listsClient.GetListItemsAsync(
                ListId,
                viewName,
                query,
                new XElement("ViewFields", BuildViewFieldsXml(viewFields)),
                int.MaxValue.ToString(),
                new XElement(
                    "QueryOptions",
                    XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                    XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                    XElement.Parse("<ViewAttributes Scope='" + viewScope + "' ModerationType='Moderator' />")),
                null);
        }

        /// <summary>
        /// Validates filter options
        /// </summary>
        /// <param name="viewName">Name of the view.</param>
        /// <returns>A array of filter xml options;
        /// <code>null</code> if <code>Filters</code> is empty. </returns>
        private XElement[] ValidateFilters(string viewName)
        {
            // Filters is a CAML fragment placed inside Where. When it is empty, no query options
            // are added.
            if (string.IsNullOrEmpty(Filters))
            {
                return null;
            }

            // Without a view, or without a view list, the filters are used alone.
            if (string.IsNullOrEmpty(viewName) || DataSourceConfig.Views == null)
            {
                // viewName is null or empty string
                return new[] { XElement.Parse("<Where>" + Filters + "</Where>") };
            }

            foreach (var view in DataSourceConfig.Views)
            {
                if (view != null)
                {
                    // The view's Where is combined with Filters through And, and its OrderBy is
                    // kept. CAML And takes exactly two children, so Filters must be a single
                    // condition element: view <Eq>A</Eq> plus filter <Eq>B</Eq> gives
                    // <Where><And><Eq>A</Eq><Eq>B</Eq></And></Where>.
                    if (view.ID.ToString() == viewName)
                    {
                        string viewQuery, viewOrderQuery;
                        ValidateViewFilter(view.Query, out viewQuery, out viewOrderQuery);
                        if (!string.IsNullOrEmpty(viewOrderQuery))
                        {
                            if (!string.IsNullOrEmpty(viewQuery))
                            {
                                return new[] { XElement.Parse("<Where><And>" + viewQuery + Filters + "</And></Where>"), 
                                               XElement.Parse("<OrderBy>" + viewOrderQuery + "</OrderBy>") };
                            }

                            return new[] { XElement.Parse("<Where>" + Filters + "</Where>"), 
                                           XElement.Parse("<OrderBy>" + viewOrderQuery + "</OrderBy>") };
                        }

                        // A view with neither a Where nor an OrderBy falls through the loop to the
                        // filters-only result at the end.
                        if (!string.IsNullOrEmpty(viewQuery))
                        { 
                            return new[] { XElement.Parse("<Where><And>" + viewQuery + Filters + "</And></Where>") };
                        }
                    }
                }
            }

            // viewName not found in Views dictionary
            return new[] { XElement.Parse("<Where>" + Filters + "</Where>") };
        }

        /// <summary>
        /// Validates the filter expression from view, split Where close and other elements
        /// </summary>
        /// <param name="rawQuery">The raw query.</param>
        /// <param name="query">The query.</param>
        /// <param name="orderQuery">The order query.</param>
        private static void ValidateViewFilter(string rawQuery, out string query, out string orderQuery)
        {
            // Both outputs start as null, so an empty query, a query without Where or OrderBy, or
            // malformed XML leaves them null.
            query = null;
            orderQuery = null;
            if (string.IsNullOrEmpty(rawQuery))
            {
                return;
            }

            try
            { 
                // Wrapped in a root element because a view query usually holds Where and OrderBy
                // as siblings, which on their own are not a single XML document.
                var viewQueryRoot = XDocument.Parse("<root>" + rawQuery + "</root>");
                var viewQueryNode = viewQueryRoot.XPathSelectElement("//Where");
                if (viewQueryNode != null)
                {
                    var viewQueryReader = viewQueryNode.CreateReader();
                    viewQueryReader.MoveToContent();

                    // ReadInnerXml keeps only the children, e.g. "<Where><Eq>...</Eq></Where>"
                    // gives "<Eq>...</Eq>", ready to be wrapped again by ValidateFilters.
                    query = viewQueryReader.ReadInnerXml(); 
                }

                var viewOrderQueryNode = viewQueryRoot.XPathSelectElement("//OrderBy");
                if (viewOrderQueryNode != null)
                {
                    var oderQueryReader = viewOrderQueryNode.CreateReader();
                    oderQueryReader.MoveToContent();
                    orderQuery = oderQueryReader.ReadInnerXml();
                }
            }
            catch (Exception)
            {
                // Doesn't matter
            }
        }

        /// <summary>
        /// Proceed the activation for data source.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        private void ProceedActivateAsync(AdditionalDataSource dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            // The busy text names the source being loaded, e.g. "Projects Loading...".
            this.ShowBusyIndicator(dataSource.Name + " " + TextResources.main_Loading);

            var listsClient = this.CreateListsClient(dataSource);
            // The data source is passed as the user state (the last argument below), and the
            // completion handler reads it back from e.UserState to know which source the rows
            // belong to.
            listsClient.GetListItemsCompleted += listsClient_GetTaskItemsCompleted_AdditionalTasks;

            string viewName = null;
            if (!string.IsNullOrEmpty(dataSource.ViewId))
            {
                viewName = dataSource.ViewId;
            }

            // Additional sources get an empty Query. The Filters property is not applied to them,
            // so only their own view's query limits the rows.
            XElement query = new XElement("Query");
            var viewScope = ViewScope.Recursive;
            var viewFields = this.BuildViewFields();
            listsClient.GetListItemsAsync(
                dataSource.ListId,
                viewName,
                query,
                new XElement("ViewFields", BuildViewFieldsXml(viewFields)),
                int.MaxValue.ToString(),
                new XElement(
                    "QueryOptions",
                    XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                    XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                    XElement.Parse("<ViewAttributes Scope='" + viewScope + "' ModerationType='Moderator' />")),
                null,
                dataSource);
        }

        /// <summary>
        /// Shows the busy indicator.
        /// </summary>
        /// <param name="type">The message.</param>
        private void ShowBusyIndicator(string type)
        {
            busyIndicator.IsBusy = true;
            busyIndicator.BusyContent = type;
        }

        /// <summary>
        /// Hides the busy indicator.
        /// </summary>
        private void HideBusyIndicator()
        {
            this.busyIndicator.IsBusy = false;
        }

        /// <summary>
        /// Shows the update progress.
        /// </summary>
        private void ShowUpdateProgress()
        {
            // The update-progress mark is separate from the busy indicator and stays visible while
            // update batches are in flight.
            this.updateProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the update progress.
        /// </summary>
        private void HideUpdateProgress()
        {
            this.updateProgress.Visibility = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Builds the list of fields name in <code>HashSet</code> used in request.
        /// </summary>
        /// <returns>
        /// <see cref="HashSet{T}"/> of fields
        /// </returns>
        private HashSet<string> BuildViewFields()
        {
            // A set, so a field that is both a special field and a selected column is requested
            // only once. Empty names are dropped later, in BuildViewFieldsXml.
            var collection = new HashSet<string> { this.DataSourceConfig.TaskNameFieldName };

            if (!string.IsNullOrEmpty(this.DataSourceConfig.TaksDescriptionFieldName))
            {
                collection.Add(this.DataSourceConfig.TaksDescriptionFieldName);
            }

            collection.Add(this.DataSourceConfig.StartDateFieldName);
            if (!string.IsNullOrEmpty(this.DataSourceConfig.EndDateFieldName))
            {
                collection.Add(this.DataSourceConfig.EndDateFieldName);
            }

            if (!string.IsNullOrEmpty(this.DataSourceConfig.PercentCompletedFieldName))
            {
                collection.Add(this.DataSourceConfig.PercentCompletedFieldName);
            }

            if (!string.IsNullOrEmpty(this.DataSourceConfig.ResourceFieldName))
            {
                collection.Add(this.DataSourceConfig.ResourceFieldName);
            }

            // Group fields are requested by internal name. ExtractTask reads them back and stores
            // them under their display names.
            if (this.DataSourceConfig.GroupBy1.ID != Guid.Empty)
            {
                collection.Add(this.DataSourceConfig.GroupBy1.InternalName);
                if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
                {
                    collection.Add(this.DataSourceConfig.GroupBy2.InternalName);
                }
            }
            else if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
            {
                collection.Add(this.DataSourceConfig.GroupBy2.InternalName);
            }

            // The outline fields of the Prirador task list. ExtractTask reads OutlineLevel for
            // indentation and TaskIndex for order.
            if (IsPriradorTaskList)
            { 
                collection.Add("WBS");
                collection.Add("OutlineNumber");
                collection.Add("OutlineLevel");
                collection.Add("TaskIndex");
            }

            // Columns
            foreach (var tci in DataSourceConfig.SelectedColumns)
            {
                // "[Task.Duration]" is a computed column with no list field behind it, so it is
                // never requested or read.
                if (tci.InternalName != "[Task.Duration]")
                {
                    collection.Add(tci.InternalName);
                }
            }

            // Attachments
            collection.Add("Attachments");

            // Columns that contain in task title
            foreach (var tci in this.GetTitleColumns())
            {
                // Columns used only in the title format must be fetched too, or FormatTitle would
                // find them empty.
                collection.Add(tci.InternalName);
            }

            return collection;
        }

        /// <summary>
        /// Replace field expressions in a <paramref name="task"/> items. 
        /// </summary>
        /// <param name="task">A certain task.</param>
        /// <returns></returns>
        private string FormatTitle(TaskInfo task)
        {
            // Replaces each "[%Field;#Type%]" with the task's value for Field. With the format
            // "[%Title;#Text%] - [%Status;#Choice%]", Title "Plan" and Status "Open" give "Plan -
            // Open". A missing or null value becomes an empty string.
            string replacedView = Regex.Replace(
                this.DataSourceConfig.TitleDisplayFormat,
                @"\[%(?<fieldName>[^;]+);#(?<fieldType>[^%]+)%]",
                delegate(Match match)
                {
                    object value = task[match.Groups["fieldName"].Value];
                    if (value != null)
                    {
                        return value.ToString();
                    }

                    return string.Empty;
                });

            return replacedView;
        }

        /// <summary>
        /// Parse title display format and gather all columns mentioned there. 
        /// </summary>
        /// <returns></returns>
        private TaskColumnInfo[] GetTitleColumns()
        {
            List<TaskColumnInfo> collection = new List<TaskColumnInfo>();

            if (!string.IsNullOrEmpty(this.DataSourceConfig.TitleDisplayFormat))
            {
                // Uses the same pattern as FormatTitle: the field name is the text before ";#",
                // and the type runs up to the closing "%". The type lets ExtractTask parse the
                // value with ParseFieldValue.
                var matches = Regex.Matches(this.DataSourceConfig.TitleDisplayFormat, @"\[%(?<fieldName>[^;]+);#(?<fieldType>[^%]+)%]");

                foreach (Match match in matches)
                {
                    string fieldName = match.Groups["fieldName"].Value;
                    string fieldType = match.Groups["fieldType"].Value;
                    if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(fieldType))
                    {
                        collection.Add(new TaskColumnInfo { InternalName = fieldName, Type = fieldType });
                    }
                }
            }

            return collection.ToArray();
        }

        /// <summary>
        /// Creates the XML representation of view fields.
        /// </summary>
        /// <param name="viewFields">The view fields.</param>
        /// <returns>XML representation of view fields.</returns>
        private static XElement[] BuildViewFieldsXml(HashSet<string> viewFields)
        {
            if (viewFields == null)
            {
                return new XElement[0];
            }

            List<XElement> fields = new List<XElement>();
            foreach (string s in viewFields)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    // Each field is requested with Nullable TRUE.
                    fields.Add(new XElement("FieldRef", new XAttribute("Name", s), new XAttribute("Nullable", "TRUE")));
                }
            }

            return fields.ToArray();
        }

        #region SharePoint service event handlers

        /// <summary>
        /// Handles the GetTaskItemsCompleted event of the listsClient control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Prirador.SharePoint.ResourceUtilizationView.Services.Lists.GetListItemsCompletedEventArgs"/> instance containing the event data.</param>
        void listsClient_GetTaskItemsCompleted(object sender, GetListItemsCompletedEventArgs e)
        {
            this.HideBusyIndicator();

            ListsSoapClient listsClient = (ListsSoapClient)sender;

            // The main list's rows go on to processTaskItems, which continues the load chain.
            var list = e.Result;

            this.processTaskItems(list);
        }

        /// <summary>
        /// Handles the GetTaskItemsCompleted event of the listsClient control for the additional data sources.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Prirador.SharePoint.ResourceUtilizationView.Services.Lists.GetListItemsCompletedEventArgs"/> instance containing the event data.</param>
        void listsClient_GetTaskItemsCompleted_AdditionalTasks(object sender, GetListItemsCompletedEventArgs e)
        {
            this.HideBusyIndicator();

            ListsSoapClient listsClient = (ListsSoapClient)sender;

            // The AdditionalDataSource handed in as user state tells which source these rows
            // belong to.
            var list = e.Result;
            var ds = e.UserState as AdditionalDataSource;

            this.processAdditionalTaskItems(ds, list);
        }

        /// <summary>
        /// Processes the task items of the main list.
        /// </summary>
        /// <param name="list">The list.</param>
        private void processTaskItems(XElement list)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            namespaceManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            namespaceManager.AddNamespace("z", "#RowsetSchema");

            // SortOrder is renumbered from 0 in response order, replacing the TaskIndex value
            // ExtractTask set. Ties within a group therefore keep the server's order, which
            // follows the view's OrderBy.
            var tasks = new List<TaskInfo>();
            int sortCounter = 0;
            foreach (var row in list.XPathSelectElements("//z:row", namespaceManager))
            {
                TaskInfo ti;
                if (this.ExtractTask(null, row, out ti))
                {
                    ti.SortOrder = sortCounter++;
                    tasks.Add(ti);
                }
            }

            // Replaces rather than appends, so a refresh drops the previous rows. Rows of
            // additional sources are appended after this point.
            this.OriginalTasks.Clear();
            this.OriginalTasks.AddRange(tasks);

            // Additional sources load one after another: the first starts here, each completion
            // starts the next, and the last one calls FinalTasksActivate.
            if (this.DataSourceConfig.AdditionalTasks != null && this.DataSourceConfig.AdditionalTasks.Count > 0)
            {
                this.ProceedActivateAsync(this.DataSourceConfig.AdditionalTasks[0]);
            }
            else
            {
                this.FinalTasksActivate();
            }
        }

        /// <summary>
        /// Processes the task items of an additional data source.
        /// </summary>
        /// <param name="dataSource">The current additional data source.</param>
        /// <param name="list">The list.</param>
        private void processAdditionalTaskItems(AdditionalDataSource dataSource, XElement list)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            namespaceManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            namespaceManager.AddNamespace("z", "#RowsetSchema");

            var tasks = new List<TaskInfo>();
            int sortCounter = 0;
            foreach (var row in list.XPathSelectElements("//z:row", namespaceManager))
            {
                TaskInfo ti;
                if (this.ExtractTask(dataSource, row, out ti))
                {
                    // Numbering restarts at 0 for each source.
                    ti.SortOrder = sortCounter++;
                    tasks.Add(ti);
                }
            }

            OriginalTasks.AddRange(tasks);

            // Index of the next source. With three sources, finishing the one at index 0 gives 1
            // and starts it, and finishing index 2 gives 3, which equals Count and finishes the
            // chain.
            var currentAdditionalTaskIndex = this.DataSourceConfig.AdditionalTasks.IndexOf(dataSource) + 1;

            if (this.DataSourceConfig.AdditionalTasks.Count == currentAdditionalTaskIndex)
            {
                this.FinalTasksActivate();
            }
            else
            {
                this.ProceedActivateAsync(this.DataSourceConfig.AdditionalTasks[currentAdditionalTaskIndex]);
            }
        }

        private void FinalTasksActivate()
        {
            // save the tasks collection
            Tasks.Clear();

            // Tasks is rebuilt from OriginalTasks. Each add passes through
            // Tasks_CollectionChanged, which attaches the write-back handler.
            foreach (var tmp in OriginalTasks)
            {
                Tasks.Add(tmp);
            }

            // Grouping raises IndentLevel on real tasks, and rebinding touches many properties.
            // Inside this scope none of these changes reach the server.
            using (new IdRegistrationScope())
            {
                this.GroupTasks();

                // Collects distinct trimmed names from the comma-separated Resources strings,
                // case-sensitive and in first-seen order. "Ann, Bob" followed by "Bob" gives
                // ["Ann", "Bob"].
                var resources = new List<string>();
                foreach (var task in Tasks.Where(p => !String.IsNullOrEmpty(p.Resources)))
                {
                    var users = task.Resources.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var u in users)
                    {
                        var userName = u.Trim();
                        if (!string.IsNullOrEmpty(userName) && !resources.Contains(userName))
                        {
                            resources.Add(userName);
                        }
                    }
                }

                // Set to null first, so that assigning the new list always counts as a change of
                // source.
                ganttControl.ResourceItemsSource = null;
                ganttControl.ResourceItemsSource = resources;

                ganttControl.ItemsSource = null; // forces update ganttControl
                ganttControl.ItemsSource = Tasks;
            }

            // Runs after binding so the lines cover the new rows. Filters are then applied again
            // to the freshly created TaskViews.
            this.UpdateSpecialLines();

            this.applyFilters();
        }

        /// <summary>
        /// Sorts the tasks and adds the group nodes.
        /// </summary>
        private void GroupTasks()
        {
            // Depth 0 sorts by the group keys first and then by SortOrder. The caption is always
            // empty.
            var groupByCaption = this.GetGroupByCaption();

            List<TaskInfo> tmp = this.SortTasks(Tasks, 0, groupByCaption, 0);
            this.AddGroupNodes(tmp);

            // Tasks is refilled in grouped order with the header rows in place. Each header also
            // gets a write-back handler, which ignores it because its ID is negative.
            Tasks.Clear();
            foreach (var t in tmp)
            {
                Tasks.Add(t);
            }
        }

        private string GetGroupByCaption()
        {
            return string.Empty;
        }

        /// <summary>
        /// Inserts the group nodes into the sorted collection of tasks.
        /// </summary>
        /// <param name="tmp">The sorted collection of tasks.</param>
        private void AddGroupNodes(List<TaskInfo> tmp)
        {
            // With no rows there is nothing to group. Without this check, a header would still be
            // added for a null group value.
            if (tmp.Count == 0)
            {
                return;
            }

            // Header IDs start at -100 and go down by one per header, so they never clash with the
            // positive local IDs of real tasks.
            int recordIndex = -100;
            string currentSubGroup = null;
            string currentTask = null;
            int currentGroupCount = -1;
            int curSubGroupCount = -1;
            bool first = false;
            int rowPlus = 0;

            // Walks backwards, so inserting a header at record + 1 shifts only rows that have
            // already been handled, and the indexes of the rows still to visit stay valid.
            for (int record = tmp.Count - 1; record >= 0; record--)
            {
                TaskInfo ti = tmp[record];

                /// <summary>
                /// Rows with IndentLevel above 0 are subtasks. They are counted in rowPlus so the
                /// next header lands after them, below their parent. They never start a group
                /// themselves, because their parent's key decides.
                /// </summary>
                if (ti.IndentLevel > 0)
                { 
                    rowPlus++;
                    continue;
                }

                var task = GetGroupKey(ti, DataSourceConfig.GroupBy1);
                string subGroup = null;
                if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
                {
                    subGroup = GetGroupKey(ti, DataSourceConfig.GroupBy2);
                }

                /// <summary>
                /// The first top-level row met, which is the last one in the list, opens the first
                /// block.
                /// </summary>
                if (first == false)
                {
                    first = true;
                    currentTask = task;
                    currentSubGroup = subGroup;
                    // Both counts are the exclusive end index of the block being collected. They
                    // start at tmp.Count because the last block ends the list.
                    currentGroupCount = tmp.Count;
                    curSubGroupCount = tmp.Count;
                }
                else
                {
                    if (currentTask != task)
                    {
                        if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
                        {
                            // When the top-level key changes, the open subgroup closes first: its
                            // header goes in at record + rowPlus + 1. currentGroupCount grows by
                            // one because that header now sits inside the enclosing group's range.
                            this.AddGroupNode(
                                tmp,
                                DataSourceConfig.GroupBy2.DisplayName,
                                currentSubGroup,
                                recordIndex--,
                                record + rowPlus,
                                curSubGroupCount);
                            currentSubGroup = subGroup;
                            curSubGroupCount = record + 1 + rowPlus;
                            currentGroupCount++;
                        }

                        // The group header goes in at the same index, ahead of the subgroup
                        // header, so its range covers the subgroup header and all its rows.
                        this.AddGroupNode(
                            tmp,
                            string.Empty,
                            currentTask,
                            recordIndex--,
                            record + rowPlus,
                            currentGroupCount);
                        currentTask = task;
                        // The new block ends just after this row and its subtasks.
                        currentGroupCount = record + 1 + rowPlus;
                    }
                    else if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty && currentSubGroup != subGroup)
                    {
                        // Same key but a different subgroup: only the subgroup closes, and the
                        // enclosing group's end moves up by one for the inserted header.
                        this.AddGroupNode(
                            tmp, 
                            DataSourceConfig.GroupBy2.DisplayName, 
                            currentSubGroup, 
                            recordIndex--,
                            record + rowPlus, 
                            curSubGroupCount);
                        currentSubGroup = subGroup;
                        curSubGroupCount = record + 1 + rowPlus;
                        currentGroupCount++;
                    }
                }

                /// <summary>
                /// rowPlus counts only the subtasks directly below the top-level row just handled.
                /// </summary>
                rowPlus = 0;
            }

            // After the loop, the first block runs from index 0. Passing record -1 inserts its
            // headers at index 0.
            if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
            {
                this.AddGroupNode(
                    tmp, 
                    this.DataSourceConfig.GroupBy2.DisplayName, 
                    currentSubGroup, 
                    recordIndex--,
                    -1, 
                    curSubGroupCount);
                currentGroupCount++;
            }

            // Example: [A1, A2, B1] with one level. Visiting A2 closes B, inserting "B (1)" at
            // index 2 over rows 2 to 2. The final call inserts "A (2)" at index 0 over rows 0 to
            // 1. The result is [A (2), A1, A2, B (1), B1], with the tasks indented by 1.
            this.AddGroupNode(tmp, string.Empty, currentTask, recordIndex--, -1, currentGroupCount);
        }

        private void AddGroupNode(List<TaskInfo> tmp, string capionName, string capionValue, int ID, int record, int grouopCount)
        {
            // A header is a bare TaskInfo with a negative ID. Its caption is "Name: value (n)" for
            // a subgroup or "value (n)" for a top-level group, where n = grouopCount - record - 1
            // counts the rows below it, including subtasks and subgroup headers. For example,
            // record 1 and count 3 give "(1)".
            TaskInfo header = new TaskInfo();
            header.ID = ID;
            header.Name = string.Format(
                            "{0}{1} ({2})", 
                            (string.IsNullOrEmpty(capionName))
                                ? (string.Empty)
                                : (capionName + ": "),
                            capionValue,
                            grouopCount - record - 1);

            header.IndentLevel = 0;
            
            var newTask = header;

            // Every row in range is indented one level further. Rows under both a group and a
            // subgroup are passed twice and end up two levels deeper.
            for (int r = record + 1; r < grouopCount; r++)
            {
                tmp[r].IndentLevel += 1;

                if (!string.IsNullOrEmpty(this.DataSourceConfig.ResourceFieldName))
                {
                    // With a resource field set, the header carries the GroupBy1 value of its
                    // rows. The last row in range sets it.
                    newTask[DataSourceConfig.GroupBy1.DisplayName] = tmp[r][DataSourceConfig.GroupBy1.DisplayName];
                }
            }

            // Inserted just before the first row of its range, so the header sits directly above
            // its members.
            tmp.Insert(record + 1, newTask);
        }

        /// <summary>
        /// Checks the special chart lines.
        /// </summary>
        private void UpdateSpecialLines()
        {
            // Only real tasks (ID > 0) count. The MaxValue and MinValue sentinels remain when
            // there are none, and the start and finish lines are then skipped.
            DateTime minTaskDate = DateTime.MaxValue;
            DateTime maxTaskDate = DateTime.MinValue;

            foreach (TaskInfo ti in Tasks)
            {
                if (ti.ID > 0)
                {
                    if (ti.StartTime < minTaskDate)
                    {
                        minTaskDate = ti.StartTime;
                    }

                    if (ti.StartTime + ti.Effort > maxTaskDate)
                    {
                        maxTaskDate = ti.StartTime + ti.Effort;
                    } 
                }
            }

            // Rebuilt from scratch on each call. The today line is always present. The start line
            // sits at midnight of the earliest start, and the finish line at 23:59:59 of the
            // latest end's day. Tasks from Monday 10:00 to Wednesday 12:00 give lines at Monday
            // 00:00 and Wednesday 23:59:59.
            this.ganttControl.SpecialLineInfos.Clear(); 
            SpecialLineInfo todaySpecial = new SpecialLineInfo();
            todaySpecial.LineDateTime = DateTime.Today;
            todaySpecial.LineBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0xF5, 0x9D, 0x56));
            todaySpecial.ToolTipText = TextResources.TodayString;
            this.ganttControl.SpecialLineInfos.Add(todaySpecial);

            if (minTaskDate != DateTime.MaxValue)
            {
                SpecialLineInfo information = new SpecialLineInfo();
                information.LineDateTime = new DateTime(minTaskDate.Year, minTaskDate.Month, minTaskDate.Day);

                ImageBrush ib = new ImageBrush();
                ib.Stretch = Stretch.None;
                ib.ImageSource = new BitmapImage(new Uri("/Images/dots.png", UriKind.RelativeOrAbsolute));
                information.LineBrush = ib;

                information.LineBrush = new SolidColorBrush(Color.FromArgb(0x80, 0xD0, 0x23, 0x2A));
                this.ganttControl.SpecialLineInfos.Add(information);
            }

            if (maxTaskDate != DateTime.MinValue)
            {
                SpecialLineInfo specialLine = new SpecialLineInfo();
                specialLine.LineDateTime = new DateTime(maxTaskDate.Year, maxTaskDate.Month, maxTaskDate.Day, 23, 59, 59);
                specialLine.LineBrush = new SolidColorBrush(Color.FromArgb(0x80, 0xD0, 0x23, 0x2A));
                specialLine.ToolTipText = "]";
                this.ganttControl.SpecialLineInfos.Add(specialLine);
            }
        }

        /// <summary>
        /// Sorts the tasks by certain rules.
        /// </summary>
        /// <param name="tasks">The collection of tasks.</param>
        /// <param name="depth">The depth - how many levels is used for grouping tasks</param>
        /// <param name="groupByCaption">The group by caption.</param>
        /// <param name="headerNodesMode">The header nodes mode.</param>
        /// <returns></returns>
        private List<TaskInfo> SortTasks(IEnumerable<TaskInfo> tasks, int depth, string groupByCaption, int headerNodesMode)
        {
            var resultTasks = new List<TaskInfo>();

            resultTasks.AddRange(tasks);

            // Depth 0 compares the GroupBy1 key, then the GroupBy2 key when it is set, then
            // SortOrder. Asc false reverses only the key comparison. Keys are strings, so "10"
            // sorts before "9".
            if (depth == 0)
            {
                resultTasks.Sort(delegate(TaskInfo t1, TaskInfo t2)
                {
                    int r;
                    r = CompareGroupValues(t1, t2, this.DataSourceConfig.GroupBy1);
                    if (r != 0)
                    {
                        return r * (DataSourceConfig.GroupBy1.Asc ? 1 : -1);
                    }

                    if (DataSourceConfig.GroupBy2.ID != Guid.Empty)
                    {
                        r = CompareGroupValues(t1, t2, DataSourceConfig.GroupBy2);
                        if (r != 0)
                        {
                            return r * (DataSourceConfig.GroupBy2.Asc ? 1 : -1);
                        }
                    }

                    return t1.SortOrder.CompareTo(t2.SortOrder);
                });
            }
            else
            {
                // At any other depth only the original SortOrder counts.
                resultTasks.Sort(delegate(TaskInfo t1, TaskInfo t2)
                {
                    return t1.SortOrder.CompareTo(t2.SortOrder);
                });
            }

            return resultTasks;
        }

        private static int CompareGroupValues(TaskInfo task1, TaskInfo task2, GroupColumnInfo column)
        {
            var value1 = GetGroupKey(task1, column);
            var value2 = GetGroupKey(task2, column);
            // Culture-sensitive string comparison, so in ascending order the empty key (no value)
            // sorts first and those tasks form the first group.
            return value1.CompareTo(value2);
        }

        private static string GetGroupKey(TaskInfo task, GroupColumnInfo column)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            object fieldValue;
            // Looked up by display name, the key ExtractTask stores group values under. A missing
            // or null value gives "", so such tasks share one group with an empty caption.
            if (!task.CustomFields.TryGetValue(column.DisplayName, out fieldValue) || fieldValue == null)
            {
                return string.Empty;
            }

            if (column.Type == "Date" && fieldValue is DateTime)
            {
                // Dates become current-culture short date text, so tasks on the same day share a
                // group whatever their time of day.
                return ((DateTime)fieldValue).ToString("d");
            }
            else
            {
                return fieldValue.ToString();
            }
        }

        /// <summary>
        /// Sets the gantt chart configuration.
        /// </summary>
        private void ConfigureGanttChart()
        {
            // Set time scale
            setViewMode((ViewTimeScaleType)this.ViewConfig.DefaultTimeScale);

            // DefaultTimeScale serves both as a ViewTimeScaleType value and as the index of the
            // matching timescale menu item, so the enum and the menu must keep the same order.
            AgMenuItem timeScaleAgMenu = (AgMenuItem)this.timescaleMenuItem.Items[this.ViewConfig.DefaultTimeScale];
            timeScaleAgMenu.IsChecked = true;

            // A read-only list locks chart editing and disables Add and Delete. Later checks on
            // permissions and NewFormMode may disable Add as well.
            if (this.DataSourceConfig.IsReadOnly)
            {
                ganttControl.IsReadOnly = true;
                addMenuItem.IsEnabled = false;
                deleteMenuItem.IsEnabled = false;
            }

            ganttControl.WorkTimeSchedule = null;

            // Gantt table
            ganttControl.GanttTable.Columns.Clear();
            // Columns are rebuilt from SelectedColumns each time the table template is applied. A
            // width of 0 or less keeps the column's default width.
            foreach (var column in this.DataSourceConfig.SelectedColumns)
            {
                var dgColumn = GridColumnFactory.CreateTemplateColumn(column, this.DataSourceConfig.TaskNameFieldName);
                dgColumn.Header = column.DisplayName;

                if (column.Width > 0)
                {
                    dgColumn.Width = new DataGridLength(column.Width);
                }

                ganttControl.GanttTable.Columns.Add(dgColumn);
            }

            // BeginningEdit cancels editing on group header rows.
            ganttControl.GanttTable.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(ganttTable_BeginningEdit);

            // Frozen columns
            ganttControl.GanttTable.FrozenColumnCount = this.DataSourceConfig.FrozenColumnCount;

            // Auto calculate summary
            if (string.IsNullOrEmpty(this.DataSourceConfig.PercentCompletedFieldName))
            {
                // Without a percent field, progress cannot be saved, so it is read-only and
                // summary progress is not calculated. ExtractTask checks
                // AutoCalculateSummaryTaskProgress to fill an empty percent column.
                ganttControl.IsProgressPercentReadOnly = true;
                ganttControl.AutoCalculateSummaryTaskProgress = false;
            }
            else
            {
                ganttControl.AutoCalculateSummaryTaskProgress = true;
            }

            // Without an end field a changed duration cannot be saved, since ti_PropertyChanged
            // writes Effort only through the end field, so effort is made read-only.
            if (string.IsNullOrEmpty(this.DataSourceConfig.EndDateFieldName))
            {
                ganttControl.IsEffortReadOnly = true;
            }

            // Row reordering is allowed only for the Prirador task list, whose TaskIndex field
            // holds the order.
            ganttControl.IsDepLinesReadOnly = true;
            ganttControl.CanUserReorderRows = this.IsPriradorTaskList;

            // Split panel
            int splitterPos = this.ViewConfig.SplitterPosition;
            // A splitter position saved in AppSettings replaces the configured one.
            if (AppSettings.Current != null)
            {
                int? formatSplitterPosition = AppSettings.Current.GetSplitterPosition();
                if (formatSplitterPosition != null)
                {
                    splitterPos = formatSplitterPosition.Value;
                }
            }

            // Values from 1 to 99 become star widths: 30 gives the table 30* and the chart 70*. A
            // value of 0 or anything from 100 up leaves the layout as it is.
            if (splitterPos > 0 && splitterPos < 100)
            {
                ganttControl.TopGridContainer.ColumnDefinitions[0].Width = new GridLength(splitterPos, GridUnitType.Star);
                ganttControl.TopGridContainer.ColumnDefinitions[1].Width = new GridLength(100 - splitterPos, GridUnitType.Star);
            }
                    
            // Each table resize saves the new split percentage, which this method restores next
            // time.
            ganttControl.GanttTable.SizeChanged += ganttControl_SizeChanged;

            // Colors
            var taskColor = ColorHelper.FromRgb(this.ViewConfig.TaskColor);
            // Task bars use the configured color, either as a gradient built from it or as a solid
            // fill.
            if (this.ViewConfig.Gradient)
            {
                ganttControl.TaskItemBarFill = ColorHelper.CreateGradient(taskColor);
            }
            else
            {
                ganttControl.TaskItemBarFill = new SolidColorBrush(taskColor);
            }

            // Colors
            var taskProcessColor = ColorHelper.FromRgb(this.ViewConfig.ProgressBarColor);
            ganttControl.TaskItemProgressFill = new SolidColorBrush(taskProcessColor);

            // Summary bars get a vertical gradient: 10% brighter at the top, the base color at 20%
            // height, and nearly the base color at the bottom. Milestones below use the same
            // scheme.
            var summaryColor = ColorHelper.FromRgb(this.ViewConfig.SummaryColor);
            var summaryColorStart = ColorHelper.Brighter(summaryColor, 0.1f);
            var summaryColorEnd = ColorHelper.Brighter(summaryColor, 0.001f);
            GradientStopCollection summaryFillBrushGradentColors = new GradientStopCollection();
            summaryFillBrushGradentColors.Add(new GradientStop { Color = summaryColorStart, Offset = 0 });
            summaryFillBrushGradentColors.Add(new GradientStop { Color = summaryColor, Offset = 0.2 });
            summaryFillBrushGradentColors.Add(new GradientStop { Color = summaryColorEnd, Offset = 1 });
            ganttControl.SummaryItemBarFill = new LinearGradientBrush
            {
                GradientStops = summaryFillBrushGradentColors,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };

            var milestoneColor = ColorHelper.FromRgb(this.ViewConfig.MilestoneColor);
            var milestoneColorStart = ColorHelper.Brighter(milestoneColor, 0.1f);
            var milestoneColorEnd = ColorHelper.Brighter(milestoneColor, 0.001f);
            GradientStopCollection milestoneFillBrushGradentColors = new GradientStopCollection();
            milestoneFillBrushGradentColors.Add(new GradientStop { Color = milestoneColorStart, Offset = 0 });
            milestoneFillBrushGradentColors.Add(new GradientStop { Color = milestoneColor, Offset = 0.2 });
            milestoneFillBrushGradentColors.Add(new GradientStop { Color = milestoneColorEnd, Offset = 1 });
            ganttControl.MilestoneBarFill = new LinearGradientBrush
            {
                GradientStops = milestoneFillBrushGradentColors,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            ganttControl.StopExpandLevel = this.ViewConfig.StopExpandLevel;

            // There is no one is allowed to create a new task, so block the new task function.
            if ((this.DataSourceConfig.Permissions & DataSourcePermissions.Add) != DataSourcePermissions.Add)
            {
                // Add is disabled when the Permissions flags lack the Add bit.
                this.addMenuItem.IsEnabled = false;
            }

            // Configure filter panel / Finder
            TypePropertyCollection<ResourceInfo>.GlobalProperties = new List<PropertyData>();
            // The static GlobalProperties list, shared by all ResourceInfo property collections,
            // is replaced with one entry per selected column except the Duration pseudo-column.
            // The filter and find panel offers these properties.
            foreach (var column in this.DataSourceConfig.SelectedColumns)
            {
                if (column.InternalName != "[Task.Duration]")
                {
                    TypePropertyCollection<ResourceInfo>.GlobalProperties.Add(new PropertyData
                    {
                        PropertyName = column.InternalName,
                        Description = column.DisplayName,
                        ColumnInfo = column
                    });
                }
            }

            TypePropertyCollection<ResourceInfo>.GlobalProperties.Sort();

            if (!this.ViewConfig.ShowFindAndFilterPanel)
            {
                ganttControl.FilterPanel.Visibility = Visibility.Collapsed;
                ganttControl.NavigationPanel.Visibility = Visibility.Collapsed;
            }

            // Process the URL switches
            if (HtmlPage.Document.QueryString.ContainsKey("vtg_Find"))
            {
                // A "vtg_Find" query parameter switches the filter panel to simple mode and fills
                // in its search text.
                ganttControl.FilterPanel.IsAdvancedFilter = false;
                ganttControl.FilterPanel.FilterText.Text = HtmlPage.Document.QueryString["vtg_Find"];
            }

            // In ReadOnly new-form mode new items cannot be created, so Add is disabled.
            if (this.DataSourceConfig.NewFormMode == NewFormModes.ReadOnly)
            {
                this.addMenuItem.IsEnabled = false;
            }

            // Thresholds
            ganttControl.YellowThreshold = this.ViewConfig.YellowThreshold;
            // The resource histogram's green, yellow and red fills are light-to-dark vertical
            // gradients. Which one applies depends on the two thresholds.
            ganttControl.RedThreshold = this.ViewConfig.RedThreshold;
            ganttControl.GreenThresholdFill = createHistogramBrush(
                Color.FromArgb(255, 185, 219, 171),
                Color.FromArgb(255, 108, 177, 80),
                Color.FromArgb(255, 92, 175, 54));
            ganttControl.YellowThresholdFill = createHistogramBrush(
                Color.FromArgb(255, 254, 238, 188),
                Color.FromArgb(255, 255, 216, 94),
                Color.FromArgb(255, 255, 201, 17));
            ganttControl.RedThresholdFill = createHistogramBrush(
                Color.FromArgb(255, 249, 130, 130),
                Color.FromArgb(255, 255, 94, 94),
                Color.FromArgb(255, 255, 17, 17));

            // Colors
            if (this.DataSourceConfig.AdditionalTasks != null && this.DataSourceConfig.AdditionalTasks.Count > 0)
            {
                // With additional sources, bar colors bind to the task's AdditionalDataSource
                // through the color-coding converter. The legend lists the main source (its
                // configured name or the default caption) first, then each additional source. The
                // legend list stays empty when ShowLegend is off.
                ganttControl.TaskColorsBinding = new Binding("DataSource.DataSource")
                {
                    Converter = new TaskColorCodingValueConverter()
                };

                List<LegendItem> legendItems = new List<LegendItem>();

                if (this.ViewConfig.ShowLegend)
                {
                    legendItems.Add(new LegendItem
                                    {
                                        Name = string.IsNullOrEmpty(this.DataSourceConfig.Name) ? TextResources.DataSourceEditor_DefaultDataSourceName : this.DataSourceConfig.Name,
                                        TaskColor = this.ViewConfig.TaskColor
                                    });

                    foreach (AdditionalDataSource ds in DataSourceConfig.AdditionalTasks)
                    {
                        legendItems.Add(new LegendItem { Name = ds.Name, TaskColor = ds.TaskColor });
                    }
                }

                this.colorLegend.ItemsSource = legendItems;
            }

            if (!this.ViewConfig.ShowPrintButton)
            {
                // Without the print button the whole print menu is hidden.
                printMenuItem.Visibility = Visibility.Collapsed; 
            }

            // Filters
            ganttControl.FilterPanel.FilterModified += new EventHandler(ganttControl_FilterPanel_FilterModified);

            // Navigate panel init
            ganttControl.NavigationPanel.UpdateTimescaleCaption();

            // Force to fit date in view
            if (ganttControl.GanttChart.ViewWidth != this.ViewConfig.ViewWidth
                && this.ViewConfig.ViewWidth >= 1024 && this.ViewConfig.ViewWidth <= 5120)
            {
                // A configured chart width is applied only when it differs from the current width
                // and lies between 1024 and 5120.
                ganttControl.GanttChart.ViewWidth = this.ViewConfig.ViewWidth;
            }

            // Values 0 to 5 are cast to RoundToOptions. Any other value keeps the control's
            // rounding, which RoundTime in createNewTask also follows.
            if (this.ViewConfig.FitDateInterval >= 0 && this.ViewConfig.FitDateInterval <= 5)
            {
                ganttControl.RoundTimeEditsTo = (RoundToOptions)this.ViewConfig.FitDateInterval;
            }

            // Anchor point
            var anchorPoint = AppSettings.Current.GetAnchorTime();
            // A saved anchor time restores the last scroll position, and the caption is refreshed
            // to match.
            if (anchorPoint != null)
            {
                ganttControl.GanttChart.AnchorTime = (DateTime)anchorPoint;
                ganttControl.NavigationPanel.UpdateTimescaleCaption();
            }
        }

        #region Gantt Control Events
        /// <summary>
        /// Handles the SizeChanged event of the ganttControl_Table control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs"/> instance containing the event data.</param>
        private void ganttControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stores the table's share of the width as a whole percentage: a table 300 wide beside
            // a chart 700 wide saves 30. ConfigureGanttChart reads it back on the next load.
            var wTable = this.ganttControl.TopGridContainer.ColumnDefinitions[0].ActualWidth;
            var wGantt = this.ganttControl.TopGridContainer.ColumnDefinitions[1].ActualWidth;

            if (AppSettings.Current != null)
            {
                int pos = (int)(wTable * 100 / (wTable + wGantt));
                AppSettings.Current.SetSplitterPosition(pos);
            }
        }

        /// <summary>
        /// Creates the vertical gradient brush of the histogram.
        /// </summary>
        /// <param name="startColor">Color of the start segment.</param>
        /// <param name="middleColor">Color of the middle segment.</param>
        /// <param name="endColor">Color of the end segment.</param>
        private static LinearGradientBrush createHistogramBrush(Color startColor, Color middleColor, Color endColor)
        {
            // Three stops from top to bottom at offsets 0, 0.5 and 1.
            GradientStopCollection gsColors = new GradientStopCollection();
            gsColors.Add(new GradientStop { Color = startColor, Offset = 0 });
            gsColors.Add(new GradientStop { Color = middleColor, Offset = 0.5 });
            gsColors.Add(new GradientStop { Color = endColor, Offset = 1 });

            LinearGradientBrush result = new LinearGradientBrush
            {
                GradientStops = gsColors,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };

            return result;
        }

        #endregion Event Handlers


        /// <summary>
        /// Handles the BeginningEdit event of the ganttControl_Table control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.DataGridBeginningEditEventArgs"/> instance containing the event data.</param>
        void ganttTable_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Group header rows (negative ID) have no list item behind them, so their cells cannot
            // be edited.
            if (((GanttTaskView)(e.Row).DataContext).Task.ID < 0)
            {
                e.Cancel = true;
            }
        }
        #endregion Gantt Control

        /// <summary>
        /// Extracts tasks from current line of XML according data source configuration.
        /// </summary>
        /// <param name="dataSource">Additional data source or <c>null</c> if from default</param>
        /// <param name="element">The element.</param>
        /// <param name="task">The task.</param>
        /// <returns>
        ///     <c>true</c> if successful; <c>false</c> otherwise.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// element
        /// </exception>
        private bool ExtractTask(AdditionalDataSource dataSource, XElement element, out TaskInfo task)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // Lists service rows carry fields as attributes prefixed "ows_". A missing date is
            // treated as DateTime.MinValue.
            DateTime startTime = ListRowReader.GetDate(element, "ows_" + this.DataSourceConfig.StartDateFieldName);
            DateTime endTime = ListRowReader.GetDate(element, "ows_" + this.DataSourceConfig.EndDateFieldName);
            TimeSpan effort = TimeSpan.Zero;
            task = null;

            // A row with neither a start nor an end date cannot be placed on the chart, and the
            // caller skips it.
            if (startTime == DateTime.MinValue && endTime == startTime)
            {
                // there isn't necessary attributes to add it to Tasks
                return false;
            }

            if (endTime != DateTime.MinValue && (endTime < startTime || startTime == DateTime.MinValue))
            {
                startTime = endTime;
                endTime = startTime;
            }

            // The effort is the distance from start to end: Monday 09:00 to Wednesday 09:00 gives
            // two days. Without an end date the effort stays zero.
            if (endTime != DateTime.MinValue)
            {
                effort = endTime - startTime;
            }

            // SharePoint stores 0 to 1, scaled here to 0 to 100 and clamped: 0.45 gives 45, 1.2
            // gives 100, and -0.1 gives 0.
            double progressPercent = ListRowReader.GetDouble(element, "ows_" + this.DataSourceConfig.PercentCompletedFieldName) * 100;
            if (progressPercent < 0)
            {
                progressPercent = 0;
            }
            else if (progressPercent > 100)
            {
                progressPercent = 100;
            }

            string resources = string.Empty;
            // With a resource field, the names are normalized through ResourceInfoCollection.
            // Without one, Resources holds the data source's name (the configured Name for the
            // main list), so the histogram shows data sources.
            if (!string.IsNullOrEmpty(this.DataSourceConfig.ResourceFieldName))
            {
                resources = ListRowReader.GetString(element, "ows_" + this.DataSourceConfig.ResourceFieldName);
                var rs = ResourceInfoCollection.Parse(resources);
                if (rs.Count > 0)
                {
                    resources = rs.ToString();
                }
            }
            else
            {
                resources = dataSource == null ? DataSourceConfig.Name: dataSource.Name;
            }

            // OutlineLevel is 1-based and defaults to 1, so lists without it get IndentLevel 0. A
            // level of 3 gives 2.
            int indentLevel = (int)(ListRowReader.GetDouble(element, "ows_OutlineLevel", 1) - 1);

            // TaskIndex is 1-based, so 5 becomes 4, while a missing value stays 0.
            // processTaskItems then renumbers by response position.
            int sortOrder = (int)ListRowReader.GetDouble(element, "ows_TaskIndex", 0);
            if (sortOrder > 0)
            {
                // sharepoint start with 1
                sortOrder--;
            }

            // ID is the positive local ID from NextLocalId, and SharePointID is the list item ID.
            // int.Parse throws when the row has no ows_ID.
            TaskInfo newTask = new TaskInfo
                {
                    Name = ListRowReader.GetString(element, "ows_" + this.DataSourceConfig.TaskNameFieldName),
                    ID = this.NextLocalId(),
                    SharePointID = int.Parse(ListRowReader.GetString(element, "ows_ID")),
                    StartTime = startTime,
                    PreferredStartTime = startTime,
                    Effort = effort,
                    Description = ListRowReader.GetString(element, "ows_" + this.DataSourceConfig.TaksDescriptionFieldName),
                    ProgressPercent = progressPercent,
                    Resources = resources,
                    IndentLevel = indentLevel,
                    SortOrder = sortOrder
                };

            newTask.DataSource = dataSource;

            task = newTask;
            task["__RootVisual"] = this;

            // Extract task columns
            foreach (var tci in this.DataSourceConfig.SelectedColumns)
            {
                // Each selected column except Duration is parsed by its type and stored under its
                // internal name. A Percent column with "0.3" becomes 30.
                if (tci.InternalName != "[Task.Duration]")
                {
                    string val = ListRowReader.GetString(element, "ows_" + tci.InternalName);

                    object value = ParseFieldValue(tci.Type, val);

                    // When summary progress is calculated and this column is the percent field, an
                    // empty cell takes the clamped progress, so the column and the bar agree.
                    if (this.ganttControl.AutoCalculateSummaryTaskProgress
                        && this.DataSourceConfig.PercentCompletedFieldName == tci.InternalName)
                    {
                        if (object.Equals(value, String.Empty))
                        {
                            value = progressPercent;
                        }
                    }

                    task[tci.InternalName] = value;
                }
            }

            // Extract resource
            if (this.DataSourceConfig.GroupBy1.ID != Guid.Empty)
            {
                // Group values are stored under the display name that GetGroupKey reads. When
                // GroupBy1 is unset, its display-name key gets the resources text instead, so
                // tasks group by resource. GroupBy2 is read in either case.
                string s = ListRowReader.GetString(element, "ows_" + this.DataSourceConfig.GroupBy1.InternalName);
                task[this.DataSourceConfig.GroupBy1.DisplayName] = ParseFieldValue(this.DataSourceConfig.GroupBy1.Type, s);

                if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
                {
                    s = ListRowReader.GetString(element, "ows_" + this.DataSourceConfig.GroupBy2.InternalName);
                    task[this.DataSourceConfig.GroupBy2.DisplayName] = ParseFieldValue(this.DataSourceConfig.GroupBy2.Type, s);
                }
            }
            else
            {
                task[this.DataSourceConfig.GroupBy1.DisplayName] = resources;

                if (this.DataSourceConfig.GroupBy2.ID != Guid.Empty)
                {
                    string s = ListRowReader.GetString(element, "ows_" + this.DataSourceConfig.GroupBy2.InternalName);
                    task[this.DataSourceConfig.GroupBy2.DisplayName] = ParseFieldValue(this.DataSourceConfig.GroupBy2.Type, s);
                }
            }

            // Extract task attachments
            if (!string.IsNullOrEmpty(this.DataSourceConfig.AttachmentsFieldName))
            {
                // The attachment count, with 0 when the attribute is missing.
                int attachments = ListRowReader.GetInt(element, "ows_" + this.DataSourceConfig.AttachmentsFieldName, 0);
                task.Attachments = attachments;
            }

            // Extract title display columns
            if (!string.IsNullOrEmpty(this.DataSourceConfig.TitleDisplayFormat))
            {
                // Title-only columns not already loaded as selected columns are parsed too. The
                // formatted title then replaces the name read from the task-name field.
                foreach (TaskColumnInfo tci in this.GetTitleColumns())
                {
                    string val = ListRowReader.GetString(element, "ows_" + tci.InternalName);

                    object value = ParseFieldValue(tci.Type, val);

                    if (!task.ContainsCustomFields(tci.InternalName))
                    {
                        task[tci.InternalName] = value;
                    }
                }

                task.Name = this.FormatTitle(task);
            }

            return true;
        }

        /// <summary>
        /// Gets the value of custom parameter type from its string representation.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private static object ParseFieldValue(string type, string value)
        {
            // An empty or null input always gives string.Empty, never null, which is why callers
            // compare results with String.Empty.
            object result = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                if (type == "DateTime" || type == "Date")
                {
                    result = SharePointConvert.ZuluTimeStringToDate(value);
                }
                else if (type == "Number")
                { 
                    result = SharePointConvert.UnformatDouble(value);
                }
                else if (type == "Percent")
                {
                    // Percent text is a fraction in the invariant culture: "0.25" gives 25. Text
                    // that is not a number makes double.Parse throw.
                    result = double.Parse(value, CultureInfo.InvariantCulture) * 100;
                }
                else if (type == "Users")
                {
                    result = ResourceInfoCollection.Parse(value);
                }
                else if (type == "User")
                {
                    result = ResourceInfo.Parse(value);
                }
                else if (type == "Lookups")
                {
                    result = ResourceInfoCollection.Parse(value);
                }
                else if (type == "Lookup")
                {
                    result = ResourceInfo.Parse(value);
                }
                else if (type == "Hiperlink" || type == "Image")
                {
                    result = new SPFieldUrlValue(value);
                }
                else if (type == "Note")
                {
                    result = value;
                }
                else if (type == "Html")
                {
                    result = value;
                }
                else if (type == "PriradorLookupSelector")
                {
                    result = ResourceInfo.Parse(value);
                }
                else if (type == "PriradorLookupSelectorMulti")
                {
                    result = ResourceInfoCollection.Parse(value);
                }
                else if (type.StartsWith("DLookup:"))
                {
                    // "DLookup:SubType" parses each looked-up item's Name as SubType and joins the
                    // results with "; ".
                    string subFieldType = type.Substring("DLookup:".Length);
                    var subValue = new StringBuilder();
                    var srcItems = ResourceInfoCollection.Parse(value);

                    foreach (var dlu in srcItems)
                    {
                        var evaluatedSubField = ParseFieldValue(subFieldType, dlu.Name);
                        if (evaluatedSubField != null)
                        {
                            if (subValue.Length > 0)
                            {
                                subValue.Append("; ");
                            }

                            subValue.Append(evaluatedSubField);
                        }
                    }

                    result = subValue.ToString();
                }
                else if (type == "MultiChoice")
                {
                    // Choices arrive as ";#A;#B;#" and become "A, B".
                    string[] choicies = value.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                    result = string.Join(", ", choicies);
                }
                else if (type == "Currency")
                {
                    result = double.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (type.StartsWith("Calculated:"))
                {
                    string newType = type.Substring("Calculated:".Length);

                    // Calculated values arrive as "prefix;#value". The part after ";#" is parsed
                    // as the declared result type. Currency is then formatted as current-culture
                    // currency, and Date as a short date.
                    int offset = value.IndexOf(";#");
                    if (offset != -1)
                    {
                        try
                        {
                            result = ParseFieldValue(newType, value.Substring(offset + 2));

                            if (result is double && newType == "Currency")
                            {
                                result = ((double)result).ToString("C");
                            }
                            else if (result is DateTime && newType == "Date")
                            {
                                result = ((DateTime)result).ToString("d");
                            }
                        }
                        catch (Exception)
                        {
                            // If parsing the inner value throws, the raw text, prefix included, is
                            // kept.
                            result = value;
                        }
                    }
                    else
                    {
                        result = value;
                    }
                }
                else if (type == "AverageRating")
                {
                    // Ratings are truncated, not rounded: "3.7" gives 3.
                    result = (int)double.Parse(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Unknown types keep the raw text.
                    result = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the string for modification process.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private static string ToModificationString(object value)
        {
            // null gives "", a ResourceInfo its SharePointValue, a bool "1" or "0", and a DateTime
            // goes through DateTimePropertyControl.FormatDateTime. Anything else uses ToString.
            if (value == null)
            {
                return string.Empty;
            }

            if (value is ResourceInfo)
            {
                return ((ResourceInfo)value).SharePointValue;
            }

            if (value is bool)
            {
                return !((bool)value) ? "0" : "1";
            }

            if (value is DateTime)
            {
                return DateTimePropertyControl.FormatDateTime((DateTime)value);
            }

            return value.ToString();
        }

        /// <summary>
        /// Determines whether the specified URL is a secure protocol.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>
        ///   <c>true</c> if the specified URL is a secure; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsSecureUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // Only a case-insensitive "https" prefix counts, and an empty URL is not secure.
            return url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Creates service on the default SharePoint site.
        /// </summary>
        /// <returns></returns>
        private ListsSoapClient CreateListsClient()
        {
            // HTTPS sites get transport security. The 104857600-byte limit (100 MB) leaves room
            // for whole lists fetched with an unlimited row count. The endpoint is the site URL
            // plus "/_vti_bin/Lists.asmx".
            BasicHttpBinding binding = new BasicHttpBinding();
            if (IsSecureUrl(this.SiteUrl))
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            binding.MaxReceivedMessageSize = 104857600;

            EndpointAddress address = new EndpointAddress(this.SiteUrl + "/_vti_bin/Lists.asmx");
            ListsSoapClient serviceClient = new ListsSoapClient(binding, address);
            return serviceClient;
        }

        /// <summary>
        /// Creates service on the necessary SharePoint site.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        /// <returns></returns>
        private ListsSoapClient CreateListsClient(AdditionalDataSource dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            // Same setup as the main client, but against the data source's own site, which may
            // differ from SiteUrl.
            BasicHttpBinding binding = new BasicHttpBinding();
            if (IsSecureUrl(dataSource.SiteUrl))
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            binding.MaxReceivedMessageSize = 104857600;

            EndpointAddress address = new EndpointAddress(dataSource.SiteUrl + "/_vti_bin/Lists.asmx");
            ListsSoapClient serviceClient = new ListsSoapClient(binding, address);
            return serviceClient;
        }

        /// <summary>
        /// Creates the UserGroup service client on the default SharePoint site.
        /// </summary>
        /// <returns></returns>
        private UserGroupSoapClient CreateUserGroupClient()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            if (IsSecureUrl(this.SiteUrl))
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            binding.MaxReceivedMessageSize = 104857600;

            // The UserGroup service of the main site supplies the user list for LoadResourceAsync.
            EndpointAddress address = new EndpointAddress(this.SiteUrl + "/_vti_bin/UserGroup.asmx");
            UserGroupSoapClient userGroupClient = new UserGroupSoapClient(binding, address);
            return userGroupClient;
        }

        /// <summary>
        /// Shows the busy indicator and prints the gantt control.
        /// </summary>
        /// <param name="printOption">The print option.</param>
        private void PrintGantt(PrintOptions printOption)
        {
            // ganttControl_AfterPrint hides the indicator once printing ends.
            this.ShowBusyIndicator(TextResources.main_Printing);
            this.ganttControl.BeginPrint(printOption);
        }

        public void DeleteTaskItemAsync(params TaskInfo[] tasks)
        {
            // All Delete methods pile up while the scope is active. ProcessUpdateQueue then sends
            // them in batches, one batch per data source.
            using (new NestedCallScope(new EmptyEventHandler(this.ProcessUpdateQueue)))
            {
                foreach (var task in tasks)
                {
                    AdditionalDataSource amd = task.DataSource;
                    var deleteTaskXml = this.getDeleteTaskXml(task.SharePointID);

                    var cmd = new UpdateCommand();
                    cmd.DataSource = amd;
                    cmd.ListId = amd == null ? this.ListId : amd.ListId;
                    cmd.Method = deleteTaskXml;
                    cmd.Completed = new EventHandler<UpdateListItemsCompletedEventArgs>(this.listsClient_DeleteTaskItemCompleted);
                    this.EnqueueCommand(cmd);
                }
            }
        }

        private XElement getDeleteTaskXml(int ID)
        {
            // A Delete needs only the item ID field.
            var editTaskXML = new XElement(
                "Method",
                new XAttribute("ID", UpdateCommand.NextMethodId()),
                new XAttribute("Cmd", "Delete"),
                new XElement(
                    "Field",
                    new XAttribute("Name", "ID"),
                    ID));
            return editTaskXML;
        }

        private void listsClient_DeleteTaskItemCompleted(object sender, UpdateListItemsCompletedEventArgs e)
        {
            var cmd = (UpdateCommand)sender;
            // Each delete's completion hides the busy indicator, so it clears after the first
            // batch returns.
            this.HideBusyIndicator();

            if (e.Cancelled)
            {
                return;
            }

            if (e.Error != null)
            {
                throw new Exception("Error Result", e.Error);
            }

            XNode xml = e.Result;

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            namespaceManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            namespaceManager.AddNamespace("z", "#RowsetSchema");

            // Picks this command's "MethodId,Delete" result out of the batch response.
            XElement resultElement = xml.XPathSelectElement("s:Result[@ID='" + cmd.MethodId + ",Delete']", namespaceManager);
            XElement errorCodeElement = resultElement.XPathSelectElement("s:ErrorCode", namespaceManager);
            long errorCode;

            if (errorCodeElement != null && ListRowReader.TryParseReferenceValue(errorCodeElement.Value, out errorCode))
            {
                if (errorCode == 0x00000000)
                {
                    // write operation completed successfully
                    var sharePointId = int.Parse(cmd.Method.XPathSelectElement("Field[@Name='ID']").Value);
                    // Matched by SharePoint ID and the same data source object, since item IDs
                    // repeat across lists.
                    var oldTI = OriginalTasks.FirstOrDefault(
                        p => p.SharePointID == sharePointId && cmd.DataSource == p.DataSource);

                    // The task and its subtasks leave both collections. Removing them from Tasks
                    // takes their rows off the chart and detaches their write-back handlers.
                    var ownTaskes = ganttControl.GetTaskWithSubtasks(oldTI.ID);
                    foreach (var st in ownTaskes)
                    {
                        OriginalTasks.Remove(st.DataSource as TaskInfo);
                        Tasks.Remove(st.DataSource as TaskInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the timescale headers and the zoom range for the view mode.
        /// </summary>
        /// <param name="viewType">The view time scale type.</param>
        private void setViewMode(ViewTimeScaleType viewType)
        {
            // Each mode clears the headers and adds an upper and a lower header row. It then sets
            // the zoom range (minimum, starting and maximum band width) and shows the mode's name
            // in the timescale menu caption.
            var headers = ganttControl.TimeScaleHeaders;
            headers.Clear();

            switch (viewType)
            {
                case ViewTimeScaleType.Hours:
                    headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Days, TextFormat = "D", HeaderHeight = 15 });
                    headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Hours, HeaderHeight = 15, TextFormat = "%H" });
                    // Hours: long dates above ("D") and hour numbers below. "%H" is the single
                    // custom hour specifier.
                    this.setZoomRange(15, 25, 45);
                    timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.hoursViewMenuItem_Header;
                    break;
                case ViewTimeScaleType.QuarterDays:
                    {
                        // QuarterDays: days above, and below a custom row ticking every 6 hours
                        // through quarterDays_ProvideCustomTimeIntervals.
                        headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Days, TextFormat = "ddd dd MMM", HeaderHeight = 15 });
                        var quarterDays = new TimeScaleHeaderDefinition
                        {
                            Type = TimeScaleType.Custom,
                            HeaderHeight = 15,
                            TextFormat = "%H",
                            CustomTimeScaleTypeHint = new CustomTimeScaleTypeHint(6, TimeScaleType.Hours)
                        };
                        quarterDays.ProvideCustomTimeIntervals += new CustomTimeIntervalsHandler(this.quarterDays_ProvideCustomTimeIntervals);
                        headers.Add(quarterDays);
                        this.setZoomRange(3, 5, 10);
                        timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.quarterDaysMenuItem_Header;
                        break;
                    }
                case ViewTimeScaleType.Days:
                    // Days: weeks above, days below.
                    headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Weeks, HeaderHeight = 15 });
                    headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Days, HeaderHeight = 15 });
                    this.setZoomRange(15, 25, 45);
                    timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.daysViewMenuItem_Header;
                    break;
                case ViewTimeScaleType.Weeks:
                    headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Months, HeaderHeight = 15 });
                    headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Weeks, HeaderHeight = 15, TextFormat = "dd MMM" });
                    // With week numbers on, the lower row shows them. CalendarWeekRule 1 is
                    // FirstFullWeek. For any other rule the ticks become custom, so the first week
                    // of a new year can start on 1 January.
                    if (this.ViewConfig.ShowWeekNumbers)
                    {
                        headers[1].ProvideCustomHeaderText += new CustomHeaderTextHandler(this.weeks_ProvideCustomHeaderText);
                        if (this.ViewConfig.FirstWeekOfYear != 1)
                        {
                            headers[1].Type = TimeScaleType.Custom;
                            headers[1].CustomTimeScaleTypeHint = new CustomTimeScaleTypeHint(7, TimeScaleType.Days);
                            headers[1].ProvideCustomTimeIntervals += new CustomTimeIntervalsHandler(this.weeks_ProvideCustomTimeIntervals);
                        }
                    }

                    this.setZoomRange(5, 9, 14);
                    timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.weeksViewMenuItem_Header;
                    break;
                case ViewTimeScaleType.ThirdsOfMonth:
                    {
                        // ThirdsOfMonth: months above, and below custom ticks on the 1st, 11th and
                        // 21st.
                        headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Months, HeaderHeight = 15 });
                        var thirds = new TimeScaleHeaderDefinition
                        {
                            Type = TimeScaleType.Custom,
                            HeaderHeight = 15,
                            CustomTimeScaleTypeHint = new CustomTimeScaleTypeHint(10, TimeScaleType.Days)
                        };
                        thirds.ProvideCustomTimeIntervals += new CustomTimeIntervalsHandler(this.thirdsOfMonth_ProvideCustomTimeIntervals);
                        thirds.ProvideCustomHeaderText += new CustomHeaderTextHandler(this.thirdsOfMonth_ProvideCustomHeaderText);
                        headers.Add(thirds);
                        this.setZoomRange(3, 5, 10);
                        timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.thirdsOfMonthsMenuItem_Header;
                        break;
                    }
                case ViewTimeScaleType.Months:
                    {
                        // Months: quarters above through the quarter handlers, month names below.
                        var quarters = new TimeScaleHeaderDefinition
                        {
                            Type = TimeScaleType.Custom,
                            HeaderHeight = 15,
                            CustomTimeScaleTypeHint = new CustomTimeScaleTypeHint(3, TimeScaleType.Months)
                        };
                        quarters.ProvideCustomTimeIntervals += new CustomTimeIntervalsHandler(this.quarters_ProvideCustomTimeIntervals);
                        quarters.ProvideCustomHeaderText += new CustomHeaderTextHandler(this.quarters_ProvideCustomHeaderText);
                        headers.Add(quarters);
                        headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Months, HeaderHeight = 15, TextFormat = "MMM" });
                        this.setZoomRange(0.6, 1.5, 2.5);
                        timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.monthsViewMenuItem_Header;
                        break;
                    }
                case ViewTimeScaleType.Quarters:
                    {
                        // Quarters: years above, quarters below.
                        headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Years, HeaderHeight = 15 });
                        var quarters = new TimeScaleHeaderDefinition
                        {
                            Type = TimeScaleType.Custom,
                            HeaderHeight = 15,
                            CustomTimeScaleTypeHint = new CustomTimeScaleTypeHint(3, TimeScaleType.Months)
                        };
                        quarters.ProvideCustomTimeIntervals += new CustomTimeIntervalsHandler(this.quarters_ProvideCustomTimeIntervals);
                        quarters.ProvideCustomHeaderText += new CustomHeaderTextHandler(this.quarters_ProvideCustomHeaderText);
                        headers.Add(quarters);
                        this.setZoomRange(0.22, 0.45, 0.7);
                        timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.quartersViewMenuItem_Header;
                        break;
                    }
                case ViewTimeScaleType.HalfYears:
                    {
                        // HalfYears: years above, half-years below.
                        headers.Add(new TimeScaleHeaderDefinition { Type = TimeScaleType.Years, HeaderHeight = 15 });
                        var halfYears = new TimeScaleHeaderDefinition
                        {
                            Type = TimeScaleType.Custom,
                            HeaderHeight = 15,
                            CustomTimeScaleTypeHint = new CustomTimeScaleTypeHint(6, TimeScaleType.Months)
                        };
                        halfYears.ProvideCustomTimeIntervals += new CustomTimeIntervalsHandler(this.halfYears_ProvideCustomTimeIntervals);
                        halfYears.ProvideCustomHeaderText += new CustomHeaderTextHandler(this.halfYears_ProvideCustomHeaderText);
                        headers.Add(halfYears);
                        this.setZoomRange(0.09, 0.14, 0.2);
                        timescaleMenuItem.Header = TextResources.timescaleMenuItem_Header + ": " + TextResources.halfYearsViewMenuItem_Header;
                        break;
                    }
            }
        }

        /// <summary>
        /// Provides the week intervals that honour the first week of the year rule.
        /// </summary>
        private void weeks_ProvideCustomTimeIntervals(object sender, ViewRangeEventArgs e)
        {
            // The ticks start one week after the week start that holds the view start and step 7
            // days. When a tick crosses into a new year and 1 January falls in week 1 under the
            // configured rule, 1 January is added as an extra tick, so the header splits at the
            // year boundary.
            int year = e.ViewStartTime.Year;
            DateTime time = TimeScaleCalculator.GetWeekStart(e.ViewStartTime);
            time = time.AddDays(7);
            for (; time <= e.ViewEndTime; time = time.AddDays(7))
            {
                if (time.Year > year)
                {
                    year = time.Year;
                    DateTime newYear = new DateTime(time.Year, 1, 1);
                    if (TimeScaleCalculator.GetWeekNumber(newYear, (CalendarWeekRule)this.ViewConfig.FirstWeekOfYear, (DayOfWeek)this.ViewConfig.FirstDayOfWeek) == 1)
                    {
                        e.VisibleTimes.Add(newYear);
                    }
                }

                e.VisibleTimes.Add(time);
            }

            // One more tick past the last one, so the last interval has an end.
            e.VisibleTimes.Add(time.AddDays(7));
        }

        /// <summary>
        /// Provides the week number header text.
        /// </summary>
        private void weeks_ProvideCustomHeaderText(object sender, TimeLabelEventArgs e)
        {
            // The text is the week prefix plus the number, e.g. "W12", and the tooltip shows the
            // week's start date.
            e.Text = TextResources.weeks_Char + TimeScaleCalculator.GetWeekNumber(e.Time, (CalendarWeekRule)this.ViewConfig.FirstWeekOfYear, (DayOfWeek)this.ViewConfig.FirstDayOfWeek).ToString();
            e.Label = TextResources.weeksTimescale_ToolTip + " " + e.Time.ToShortDateString();
        }

        /// <summary>
        /// Sets the time band width range of the gantt control and the zoom slider.
        /// </summary>
        /// <param name="minimum">The minimum width.</param>
        /// <param name="value">The current width.</param>
        /// <param name="maximum">The maximum width.</param>
        private void setZoomRange(double minimum, double value, double maximum)
        {
            // The slider mirrors the control's limits. Minimum and maximum are set before the
            // value so it lands inside them. The step is one twentieth of the range: Weeks (5 to
            // 14) give 0.45.
            ganttControl.TimeBandWidthMinimum = minimum;
            ganttControl.TimeBandWidthMaximum = maximum;
            zoomSlider.Minimum = minimum;
            zoomSlider.Maximum = maximum;
            ganttControl.TimeBandWidth = value;
            zoomSlider.Step = (maximum - minimum) / 20;
        }

        private void halfYears_ProvideCustomHeaderText(object sender, TimeLabelEventArgs e)
        {
            // Months 1 to 6 are the first half and 7 to 12 the second. The label shows the year.
            e.Label = e.Time.Year.ToString();
            if (e.Time.Month < 7)
            {
                e.Text = TextResources.halfYears_H1Char;
                return;
            }

            e.Text = TextResources.halfYears_H2Char;
        }

        private void halfYears_ProvideCustomTimeIntervals(object sender, ViewRangeEventArgs e)
        {
            DateTime time;
            // The first tick is the next half-year start after the view start: 1 July for a view
            // starting in March, 1 January of the next year for one starting in September. Ticks
            // follow every six months, plus one beyond the end.
            if (e.ViewStartTime.Month < 7)
            {
                time = new DateTime(e.ViewStartTime.Year, 7, 1);
            }
            else
            {
                time = new DateTime(e.ViewStartTime.Year + 1, 1, 1);
            }

            while (time <= e.ViewEndTime)
            {
                e.VisibleTimes.Add(time);
                time = time.AddMonths(6);
            }

            e.VisibleTimes.Add(time.AddMonths(6));
        }

        private void quarters_ProvideCustomHeaderText(object sender, TimeLabelEventArgs e)
        {
            e.Label = e.Time.Year.ToString();
            // (month - 1) / 3 + 1 gives the quarter: May is (5 - 1) / 3 + 1 = 2.
            int quarter = (e.Time.Month - 1) / 3 + 1;
            e.Text = TextResources.quaters_Char + quarter.ToString();
        }

        private void quarters_ProvideCustomTimeIntervals(object sender, ViewRangeEventArgs e)
        {
            DateTime time;
            // The first tick is the next quarter start after the view start's month: February
            // gives 1 April, and November gives 1 January of the next year. Ticks then follow
            // every three months, plus one beyond the end.
            if (e.ViewStartTime.Month < 4)
            {
                time = new DateTime(e.ViewStartTime.Year, 4, 1);
            }
            else if (e.ViewStartTime.Month < 7)
            {
                time = new DateTime(e.ViewStartTime.Year, 7, 1);
            }
            else if (e.ViewStartTime.Month < 10)
            {
                time = new DateTime(e.ViewStartTime.Year, 10, 1);
            }
            else
            {
                time = new DateTime(e.ViewStartTime.Year + 1, 1, 1);
            }

            while (time <= e.ViewEndTime)
            {
                e.VisibleTimes.Add(time);
                time = time.AddMonths(3);
            }

            e.VisibleTimes.Add(time.AddMonths(3));
        }

        private void thirdsOfMonth_ProvideCustomHeaderText(object sender, TimeLabelEventArgs e)
        {
            // Days 1 to 10, 11 to 20 and 21 onward get the begin, middle and end marks, matching
            // the ticks on the 1st, 11th and 21st.
            if (e.Time.Day >= 1 && e.Time.Day < 11)
            {
                e.Text = TextResources.thirdsOfMonth_BeginChar;
                return;
            }

            if (e.Time.Day >= 11 && e.Time.Day < 21)
            {
                e.Text = TextResources.thirdsOfMonth_MiddleChar;
                return;
            }

            if (e.Time.Day >= 21)
            {
                e.Text = TextResources.thirdsOfMonth_EndChar;
            }
        }

        private void thirdsOfMonth_ProvideCustomTimeIntervals(object sender, ViewRangeEventArgs e)
        {
            // For each month from the view start's month on, the 1st, 11th and 21st are added when
            // they fall after the view start.
            DateTime monthStart = new DateTime(e.ViewStartTime.Year, e.ViewStartTime.Month, 1);
            for (DateTime month = monthStart; month <= e.ViewEndTime; month = month.AddMonths(1))
            {
                if (month > e.ViewStartTime)
                {
                    e.VisibleTimes.Add(month);
                }

                DateTime middle = month.AddDays(10);
                if (middle > e.ViewStartTime)
                {
                    e.VisibleTimes.Add(middle);
                }

                DateTime end = month.AddDays(20);
                if (end > e.ViewStartTime)
                {
                    e.VisibleTimes.Add(end);
                }
            }
        }

        private void quarterDays_ProvideCustomTimeIntervals(object sender, ViewRangeEventArgs e)
        {
            // The hour is rounded down to a multiple of 6, so 14:30 gives 12:00. Since that is
            // before the view start, the first tick moves to 18:00. Ticks then follow every 6
            // hours through the view end.
            DateTime start = new DateTime(e.ViewStartTime.Year, e.ViewStartTime.Month, e.ViewStartTime.Day, 6 * (e.ViewStartTime.Hour / 6), 0, 0);
            if (start < e.ViewStartTime)
            {
                start = start.AddHours(6);
            }

            for (DateTime time = start; time <= e.ViewEndTime; time = time.AddHours(6))
            {
                e.VisibleTimes.Add(time);
            }
        }

        /// <summary>
        /// Loads the users of the site asynchronously.
        /// </summary>
        public void LoadResourceAsync()
        {
            // The completion handler always continues to ProceedActivateAsync, so loading goes on
            // even if no users arrive.
            this.ShowBusyIndicator(TextResources.main_LoadingResources);
            var userGroupClient = this.CreateUserGroupClient();
            userGroupClient.GetUserCollectionFromSiteCompleted += new EventHandler<GetUserCollectionFromSiteCompletedEventArgs>(this.userGroupClient_GetUserCollectionFromSiteCompleted);
            userGroupClient.GetUserCollectionFromSiteAsync();
        }

        private void userGroupClient_GetUserCollectionFromSiteCompleted(object sender, GetUserCollectionFromSiteCompletedEventArgs e)
        {
            this.HideBusyIndicator();

            // The list is rebuilt with a "not set" entry with ID -1 at the top.
            Users.Clear();
            Users.Add(new ResourceInfo { ID = -1, Name = TextResources.NotSetValue });

            // Any failure reading or parsing the response is swallowed. Users may then hold only
            // the "not set" entry, and user-field edits are sent empty.
            try
            {
                UserGroupSoapClient userGroupClient = (UserGroupSoapClient)sender;
                XElement result = e.Result;

                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());
                // The UserGroup response uses the directory namespace, not the Lists one.
                namespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");

                foreach (var userElement in result.XPathSelectElements("//s:User", namespaceManager))
                {
                    ResourceInfo user = null;
                    if (SharePointConvert.ParseMSPResource(userElement, out user))
                    {
                        Users.Add(user);
                    }
                }
            }
            catch (Exception)
            {
            }

            this.ProceedActivateAsync();
        }

        /// <summary>
        /// Adds the command to the pending queue and processes the queue.
        /// </summary>
        /// <param name="cmd">The command.</param>
        private void EnqueueCommand(UpdateCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("cmd");
            }

            // Queues the command and tries to send at once. Monitor locks are re-entrant, so the
            // nested ProcessUpdateQueue call can take the same lock.
            lock (typeof(MainPage))
            {
                PendingUpdateTaskRequests.Add(cmd);
                ProcessUpdateQueue();
            }
        }

        /// <summary>
        /// Releases the proceeded batch and processes the rest of the queue.
        /// </summary>
        private void CompleteBatch()
        {
            lock (typeof(MainPage))
            {
                // Clears the in-flight batch and sends whatever is pending next.
                ProceedingUpdateTaskRequests.Clear();
                ProcessUpdateQueue();
            }
        }

        /// <summary>
        /// Sends the pending commands of one data source as a batch.
        /// </summary>
        private void ProcessUpdateQueue()
        {
            lock (typeof(MainPage))
            {
                // While a NestedCallScope is active, commands only collect, so a multi-row
                // operation goes out as one batch.
                if (NestedCallScope.IsScopeActive)
                {
                    return;
                }

                if (PendingUpdateTaskRequests.Count > 0)
                {
                    // Only one batch is in flight at a time. If one is running, the pending
                    // commands wait for CompleteBatch.
                    if (ProceedingUpdateTaskRequests.Count == 0)
                    {
                        this.ShowUpdateProgress();
                        try
                        {
                            // OnError Continue lets the remaining methods run when one fails. Each
                            // completion handler checks its own result.
                            var batch = new XElement("Batch", new XAttribute("OnError", "Continue"));
                            AdditionalDataSource dataSource = null;
                            foreach (UpdateCommand cmd in PendingUpdateTaskRequests)
                            {
                                // Takes the leading run of commands sharing one data source
                                // object. Pending [main, main, A, main] sends the two main
                                // commands first, then A, then the last main one.
                                if (ProceedingUpdateTaskRequests.Count > 0 && (object)dataSource != cmd.DataSource)
                                {
                                    break;
                                }

                                dataSource = cmd.DataSource;
                                batch.Add(cmd.Method);
                                cmd.Dispatcher = this.Dispatcher;
                                ProceedingUpdateTaskRequests.Add(cmd);
                            }

                            // Sent commands leave the pending queue only after the loop, since a
                            // collection cannot change while it is being enumerated.
                            foreach (UpdateCommand cmd in ProceedingUpdateTaskRequests)
                            {
                                PendingUpdateTaskRequests.Remove(cmd);
                            }

                            ListsSoapClient listsClient;
                            if (dataSource == null)
                            {
                                listsClient = this.CreateListsClient();
                            }
                            else
                            {
                                listsClient = this.CreateListsClient(dataSource);
                            }

                            listsClient.UpdateListItemsCompleted += new EventHandler<UpdateListItemsCompletedEventArgs>(this.listsClient_UpdateListItemsCompleted);
                            // The batch goes to the data source's own list, or to the main ListId
                            // for null.
                            listsClient.UpdateListItemsAsync(dataSource == null ? ListId : dataSource.ListId, batch, dataSource);
                        }
                        catch (Exception)
                        {
                            // If building or sending fails, the in-flight list is cleared so the
                            // queue is not blocked, the queue is tried again, and the error is
                            // rethrown.
                            ProceedingUpdateTaskRequests.Clear();
                            ProcessUpdateQueue();
                            throw;
                        }
                    }
                }
                else
                {
                    // The update-progress mark is hidden only when no commands are pending.
                    this.HideUpdateProgress();
                }
            }
        }

        private void listsClient_UpdateListItemsCompleted(object sender, UpdateListItemsCompletedEventArgs e)
        {
            try
            {
                // Every command in the batch gets the same response, and each handler finds its
                // own result by method ID. finally ensures the queue moves on even when a handler
                // throws.
                foreach (UpdateCommand cmd in ProceedingUpdateTaskRequests)
                {
                    cmd.RaiseCompleted(sender, e);
                }
            }
            finally
            {
                CompleteBatch();
            }
        }

        /// <summary>
        /// Builds the view menu.
        /// </summary>
        internal void BuildViewMenu()
        {
            // One radio item per view, named "vm_" plus the view GUID in 32-digit form. The
            // empty-GUID view is captioned "All Items" and followed by a separator. Without view
            // switching or views, the View menu is hidden.
            if (this.DataSourceConfig.UserCanChangeView && this.DataSourceConfig.Views != null)
            {
                foreach (ViewInfo view in this.DataSourceConfig.Views)
                {
                    var viewAgMenu = new AgMenuItemNormal();
                    viewAgMenu.Name = "vm_" + view.ID.ToString("N");
                    viewAgMenu.Header = view.Name;
                    viewAgMenu.IsCheckable = true;
                    viewAgMenu.IsRadioItem = true;
                    viewAgMenu.Checked += new EventHandler(this.viewAgMenu_Checked);
                    if (view.ID == Guid.Empty)
                    {
                        viewAgMenu.Header = TextResources.viewMenuItem_AllItems;
                    }

                    viewAgMenu.Tag = view;
                    viewMenuItem.Items.Add(viewAgMenu);
                    if (view.ID == Guid.Empty)
                    {
                        viewMenuItem.Items.Add(new AgMenuSeparator());
                    }
                }

                bool viewSelected = false;
                // A view saved in AppSettings takes priority, and the configured view is used only
                // if the saved one is not found.
                if (this.DataSourceConfig.UserCanChangeView && AppSettings.Current != null && AppSettings.Current.ViewId != null)
                {
                    viewSelected = this.SelectSavedView();
                }

                if (!viewSelected)
                {
                    this.SelectConfiguredView();
                }
            }
            else
            {
                viewMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Checks the view menu item of the configured view.
        /// </summary>
        /// <returns><c>true</c> if the view was found; otherwise, <c>false</c>.</returns>
        private bool SelectConfiguredView()
        {
            bool result = false;
            try
            {
                // An empty ViewId stands for "All Items" (the empty GUID). A ViewId that is not a
                // GUID throws, is caught, and selects nothing.
                Guid viewId = string.IsNullOrEmpty(this.DataSourceConfig.ViewId) ? Guid.Empty : new Guid(this.DataSourceConfig.ViewId);
                foreach (object item in viewMenuItem.Items)
                {
                    var viewAgMenu = item as AgMenuItemNormal;
                    if (viewAgMenu != null)
                    {
                        var viewInfo = (ViewInfo)viewAgMenu.Tag;
                        if (viewInfo.ID == viewId)
                        {
                            viewAgMenu.IsChecked = true;
                            this.ApplyView(viewAgMenu, viewInfo);
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Checks the view menu item of the view saved in the settings.
        /// </summary>
        /// <returns><c>true</c> if the view was found; otherwise, <c>false</c>.</returns>
        private bool SelectSavedView()
        {
            bool result = false;
            try
            {
                // Validates the saved ID. When it is not a GUID, new Guid throws, the catch
                // returns false, and the configured view is used instead.
                new Guid(AppSettings.Current.ViewId);
                foreach (object item in viewMenuItem.Items)
                {
                    var viewAgMenu = item as AgMenuItemNormal;
                    if (viewAgMenu != null)
                    {
                        var viewInfo = (ViewInfo)viewAgMenu.Tag;
                        if ((AppSettings.Current.ViewId == string.Empty && viewInfo.ID == Guid.Empty)
                            || viewInfo.ID.ToString() == AppSettings.Current.ViewId)
                        {
                            viewAgMenu.IsChecked = true;
                            this.ApplyView(viewAgMenu, viewInfo);
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        private void viewAgMenu_Checked(object sender, EventArgs e)
        {
            // Applies the view, saves its ID for the next session, and reloads the data under it.
            var viewAgMenu = (AgMenuItemNormal)sender;
            var viewInfo = (ViewInfo)viewAgMenu.Tag;
            this.ApplyView(viewAgMenu, viewInfo);
            if (AppSettings.Current != null)
            {
                AppSettings.Current.ViewId = this.DataSourceConfig.ViewId;
                AppSettings.Current.Save();
            }

            ActivateAsync();
        }

        /// <summary>
        /// Shows the view in the menu header and stores it in the data source configuration.
        /// </summary>
        /// <param name="viewAgMenu">The view menu item.</param>
        /// <param name="viewInfo">The view.</param>
        private void ApplyView(AgMenuItemNormal viewAgMenu, ViewInfo viewInfo)
        {
            if (viewAgMenu == null)
            {
                throw new ArgumentNullException("viewAgMenu");
            }

            if (viewInfo == null)
            {
                throw new ArgumentNullException("viewInfo");
            }

            // The menu caption shows the view name. "All Items" is stored as an empty ViewId,
            // which ProceedActivateAsync sends as no view.
            viewMenuItem.Header = TextResources.viewMenuItem_Header + ": " + viewAgMenu.Header;
            if (viewInfo.ID == Guid.Empty)
            {
                this.DataSourceConfig.ViewId = string.Empty;
                return;
            }

            this.DataSourceConfig.ViewId = viewInfo.ID.ToString();
        }
    }
}
