/*
 * Shows a SharePoint task list as an editable Gantt chart and writes every edit back to the list.
 * Loading runs from ActivateAsync through GetListItems to ProcessTaskItems, which turns each row
 * into a TaskInfo through MainPageRequests.ReadTask and binds the shared task collection to the
 * Gantt control. Each bound task's PropertyChanged then becomes one UpdateListItems batch, unless
 * the loading flag is set. SetToolTipTask must run after DataSourceConfig and ViewConfig are set.
 * Its time-scale selection sets the headers and zoom range that the slider is bound to, and the
 * filter panel collapses rows against the unfiltered task list.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("056_PriradorSharePointGanttView.Tests")]

namespace Prirador.SharePoint.GanttView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Xml.Linq;
    using Prirador.SharePoint.GanttView.Controls;
    using Prirador.SharePoint.GanttView.Controls.Gantt;
    using Prirador.SharePoint.ResourceUtilization;
    using Prirador.SharePoint.GanttView.ViewModels;

    /// <summary>
    /// Written from its callers (App: the initParams 058 writes; AppCore: the task forms) over the present
    /// controls: the Gantt control built in 042 (grid with the configured columns, bars, dependencies, time scale, filter panel, printing),
    /// 042's NewTaskWindow, the zoom slider and colour legend. Tasks load by Lists.asmx GetListItems and every
    /// edit is saved by UpdateListItems (MainPageRequests, below, builds both).
    /// </summary>
    public partial class MainPage : UserControl
    {
        public string SiteUrl { get; set; }
        public string ListUrl { get; set; }
        public string ListId { get; set; }
        public bool IsPriradorTaskList { get; set; }
        public DataSourceConfig DataSourceConfig { get; set; }
        public ViewConfig ViewConfig { get; set; }
        public string Filters { get; set; }

        /// <summary>
        /// Every task read in the last load, in list order, kept apart from the bound collection so
        /// that filtering always starts from the full set.
        /// </summary>
        private readonly List<TaskInfo> originalTasks = new List<TaskInfo>();
        private readonly ObservableCollection<TaskInfo> tasks = new ObservableCollection<TaskInfo>();
        /// <summary>
        /// Set only while ProcessTaskItems fills the collections, so Task_PropertyChanged ignores
        /// changes made during setup instead of sending them back to the list.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Never reset, so each load hands out fresh IDs: two loads of three rows give IDs 1-3 and
        /// then 4-6.
        /// </summary>
        private int localId = 1;

        public MainPage()
        {
            InitializeComponent();
            // Only newly added tasks get the save handler; every task added to the bound
            // collection will send its later edits to the list.
            tasks.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (TaskInfo task in e.NewItems) task.PropertyChanged += Task_PropertyChanged;
            };
            // The filter panel exists only once the control's template is applied, so its event is
            // hooked from inside that callback.
            ganttControl.TemplateApplied += (s, e) => ganttControl.FilterPanel.FilterModified += (s2, e2) => ApplyFilters();
            // The table exists once the control's template is applied; its columns once its own is (as in 042's page).
            ganttControl.TemplateApplied += (s, e) => ganttControl.GanttTable.TemplateApplied += (s2, e2) => AddColumns();
            ganttControl.AfterPrint += (s, e) => busyIndicator.IsBusy = false;
            ganttControl.CreateNewTask += (s, e) => CreateTask(e.ProposedStart, e.ProposedEnd);
            // The default span runs from now, rounded by the control, to DefaultTaskDuration hours
            // later, also rounded.
            newTaskButton.Click += (s, e) => CreateTask(ganttControl.RoundTime(DateTime.Now), ganttControl.RoundTime(DateTime.Now.AddHours(DataSourceConfig.DefaultTaskDuration)));
            refreshButton.Click += (s, e) => ActivateAsync();
            printButton.Click += (s, e) => { busyIndicator.IsBusy = true; ganttControl.BeginPrint(PrintOptions.Full); };
            timeScaleBox.ItemsSource = Enum.GetValues(typeof(ViewTimeScaleType));
            // Choosing a scale rebuilds the headers and zoom range, so setting SelectedIndex in
            // SetToolTipTask fires this as well.
            timeScaleBox.SelectionChanged += (s, e) => SetTimeScale((ViewTimeScaleType)timeScaleBox.SelectedItem);
            // Two-way, so the slider and the chart's band width follow each other, including the
            // mid-range width SetTimeScale sets.
            zoomSlider.SetBinding(ZoomSlider.ValueProperty, new Binding("TimeBandWidth") { Source = ganttControl, Mode = BindingMode.TwoWay });
        }

        /// <summary>The look of the task bars and their tooltips from the view settings (colours, read-only, expand level, legend).</summary>
        public void SetToolTipTask()
        {
            ganttControl.TaskItemBarFill = Brush(ViewConfig.TaskColor);
            ganttControl.TaskItemProgressFill = Brush(ViewConfig.ProgressBarColor);
            ganttControl.SummaryItemBarFill = Brush(ViewConfig.SummaryColor);
            ganttControl.MilestoneBarFill = Brush(ViewConfig.MilestoneColor);
            ganttControl.StopExpandLevel = ViewConfig.StopExpandLevel;
            // Editing is off when the source is read-only or when bit 2 of Permissions is clear;
            // bit 1 alone decides whether the new-task button shows.
            ganttControl.IsReadOnly = DataSourceConfig.IsReadOnly || (DataSourceConfig.Permissions & 2) == 0;
            ganttControl.AutoCalculateSummaryTaskProgress = DataSourceConfig.AutoCalculateSummaryTaskProgress;
            printButton.Visibility = ViewConfig.ShowPrintButton ? Visibility.Visible : Visibility.Collapsed;
            newTaskButton.Visibility = (DataSourceConfig.Permissions & 1) != 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var coding in DataSourceConfig.ColorCodings)
            {
                var legend = new ColorLegendControl();
                // A coding without its own colour falls back to the view's task colour.
                legend.legendTaskColor.Fill = Brush(coding.TaskColor ?? ViewConfig.TaskColor);
                legend.legendText.Text = coding.Name;
                colorLegend.Children.Add(legend);
            }
            // Clamped to the last enum entry, so an out-of-range configured index still picks a
            // valid scale.
            timeScaleBox.SelectedIndex = Math.Min(ViewConfig.DefaultTimeScale, timeScaleBox.Items.Count - 1);
        }

        /// <summary>The table's columns: the configured ones, each built by TaskColumnFactory, and the frozen count.</summary>
        private void AddColumns()
        {
            var table = ganttControl.GanttTable;
            // Cleared first, so a second template application does not duplicate columns.
            table.Columns.Clear();
            foreach (var column in DataSourceConfig.SelectedColumns)
            {
                var gridColumn = TaskColumnFactory.CreateColumn(column, DataSourceConfig.TaskNameFieldName);
                gridColumn.Header = column.DisplayName;
                // A width of zero or less leaves the column's default width.
                if (column.Width > 0)
                    gridColumn.Width = new DataGridLength(column.Width);
                table.Columns.Add(gridColumn);
            }
            table.FrozenColumnCount = DataSourceConfig.FrozenColumnCount;
        }

        /// <summary>Loads the list's tasks (the view, the filters the web part received) into the Gantt control.</summary>
        public void ActivateAsync()
        {
            busyIndicator.IsBusy = true;
            busyIndicator.BusyContent = TextResources.main_Loading;
            var client = CreateListsClient();
            // A new client per call, so each reload has exactly one completion handler.
            client.GetListItemsCompleted += (s, e) =>
            {
                busyIndicator.IsBusy = false;
                // The busy indicator is hidden before this check, so a failed load does not leave
                // the page blocked.
                if (e.Error != null)
                    throw new Exception("Error Result", e.Error);
                ProcessTaskItems(e.Result);
            };
            // An empty view ID is sent as null, and the row limit is int.MaxValue, so no paging
            // applies.
            client.GetListItemsAsync(ListId, string.IsNullOrEmpty(DataSourceConfig.ViewId) ? null : DataSourceConfig.ViewId,
                MainPageRequests.Query(Filters), MainPageRequests.ViewFields(DataSourceConfig), int.MaxValue.ToString(),
                MainPageRequests.QueryOptions(), null);
        }

        private void ProcessTaskItems(XElement result)
        {
            loading = true;
            originalTasks.Clear();
            tasks.Clear();
            int sortOrder = 0;
            foreach (var row in result.Descendants(XName.Get("row", "#RowsetSchema")))
            {
                var task = MainPageRequests.ReadTask(DataSourceConfig, row, localId++);
                if (task == null)
                    continue;
                task.SortOrder = sortOrder++;
                // The page is stored on each task under this key.
                task["__RootVisual"] = this;
                originalTasks.Add(task);
                tasks.Add(task);
            }
            // Reset to null first because the same collection instance is assigned again, which
            // makes the control rebind the reloaded tasks.
            ganttControl.ItemsSource = null;
            ganttControl.ItemsSource = tasks;
            loading = false;
            // Runs after loading is cleared so that reloaded tasks keep the filters currently set
            // in the panel.
            ApplyFilters();
        }

        /// <summary>The filter panel's filters pick the tasks shown; the others' rows collapse.</summary>
        private void ApplyFilters()
        {
            // Both exist only after the template is applied; before then the method does nothing.
            if (ganttControl.TaskViews == null || ganttControl.FilterPanel == null)
                return;
            var filters = ganttControl.FilterPanel.GetFilters();
            // With no filters every loaded task's ID is kept, so every row follows its parent's
            // visibility.
            var shown = new HashSet<int>(filters.Count > 0 ? filters.GetFilteredData(originalTasks).Select(t => t.ID) : originalTasks.Select(t => t.ID));
            foreach (var view in ganttControl.TaskViews)
            {
                if (shown.Contains(view.Task.ID))
                    view.BindVisibilityToParent();
                else
                    view.CollapseRow();
            }
        }

        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (loading)
                return;
            var task = (TaskInfo)sender;
            // Property names that Changes does not map give an empty set and no request, so only
            // list-backed edits reach the server.
            var fields = MainPageRequests.Changes(DataSourceConfig, task, e.PropertyName);
            if (fields.Count == 0)
                return;
            // One batch per property change: moving a task sends one Update holding both its start
            // and end fields.
            var update = MainPageRequests.Edit(task.SharePointID, fields);
            update.UpdateItemDispatcher = Dispatcher;
            update.ListSourceUpdateItemCompleted = (s, args) =>
            {
                // Failed saves only show a window; the task keeps its edited value locally.
                if (args.Error != null)
                    new ExceptionWindow { ErrorMessage = args.Error.Message, DetailedInformation = args.Error.ToString() }.Show();
            };
            var client = CreateListsClient();
            client.UpdateListItemsCompleted += update._listSourceUpdateItemCompleted_UpdateItemCompleted;
            client.UpdateListItemsAsync(ListId, MainPageRequests.Batch(update));
        }

        /// <summary>A new task: SharePoint's new form (NewFormMode 0), else the part's own form over the schema 058 sends.</summary>
        private void CreateTask(DateTime start, DateTime end)
        {
            // Mode 0 hands the request to SharePoint's form and skips the prefill and batch below.
            if (DataSourceConfig.NewFormMode == 0)
            {
                AppCore.RequestTaskAdd(DataSourceConfig.NewFormUrl, null, null);
                return;
            }
            // The prefill holds the name and, when those fields are configured, the proposed dates
            // as Zulu strings.
            var values = new Dictionary<string, object> { { DataSourceConfig.TaskNameFieldName, "New Task" } };
            if (!string.IsNullOrEmpty(DataSourceConfig.StartDateFieldName))
                values[DataSourceConfig.StartDateFieldName] = SPSerializationHelpers.DateToZuluTimeString(start);
            if (!string.IsNullOrEmpty(DataSourceConfig.EndDateFieldName))
                values[DataSourceConfig.EndDateFieldName] = SPSerializationHelpers.DateToZuluTimeString(end);
            var window = new NewTaskWindow(SiteUrl, ListId);
            window.Closed += (s, e) =>
            {
                if (window.DialogResult != true)
                    return;
                // The batch is built from the window's OriginalProperties, each value converted
                // with the invariant culture so numbers and dates do not depend on the user's
                // locale.
                var update = new TaskViewModel { TaskElement = MainPageRequests.Method("New", window.OriginalProperties.ToDictionary(p => p.Key, p => Convert.ToString(p.Value, CultureInfo.InvariantCulture))) };
                var client = CreateListsClient();
                // Reloads the whole list once the insert completes, even when it fails.
                client.UpdateListItemsCompleted += (s2, e2) => ActivateAsync();
                client.UpdateListItemsAsync(ListId, MainPageRequests.Batch(update));
            };
            window.Show(DataSourceConfig.NewFormSchema, new List<AdditionalDataSource>(), values, window.RootFolder);
        }

        /// <summary>The time scale's two header rows and zoom range (the bands of 042's control).</summary>
        private void SetTimeScale(ViewTimeScaleType type)
        {
            var headers = ganttControl.TimeScaleHeaders;
            headers.Clear();
            // These defaults, days under weeks with widths 15 to 45, apply to any scale not listed
            // below.
            TimeScaleType top = TimeScaleType.Weeks, bottom = TimeScaleType.Days;
            double minimum = 15, maximum = 45;
            switch (type)
            {
                case ViewTimeScaleType.Hours: case ViewTimeScaleType.QuarterDays: top = TimeScaleType.Days; bottom = TimeScaleType.Hours; break;
                // Example: Weeks gives a zoom of 5 to 14, steps of (14-5)/20 = 0.45 and a starting
                // width of 9.5.
                case ViewTimeScaleType.Weeks: case ViewTimeScaleType.ThirdsOfMonth: top = TimeScaleType.Months; bottom = TimeScaleType.Weeks; minimum = 5; maximum = 14; break;
                case ViewTimeScaleType.Months: case ViewTimeScaleType.Quarters: case ViewTimeScaleType.HalfYears: top = TimeScaleType.Years; bottom = TimeScaleType.Months; minimum = 0.6; maximum = 2.5; break;
            }
            headers.Add(new TimeScaleHeaderDefinition { Type = top, HeaderHeight = 15 });
            headers.Add(new TimeScaleHeaderDefinition { Type = bottom, HeaderHeight = 15 });
            // The chart's limits and the slider's limits are set together so the bound slider
            // cannot leave the chart's range.
            ganttControl.TimeBandWidthMinimum = zoomSlider.Minimum = minimum;
            ganttControl.TimeBandWidthMaximum = zoomSlider.Maximum = maximum;
            zoomSlider.Step = (maximum - minimum) / 20;
            ganttControl.TimeBandWidth = (minimum + maximum) / 2;
        }

        private ListsSoapClient CreateListsClient()
        {
            // The receive limit is raised above the binding's default so large lists fit in one
            // response.
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = 104857600 };
            // Transport security is used only for https site URLs, matched without regard to case.
            if (SiteUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            return new ListsSoapClient(binding, new EndpointAddress(SiteUrl + "/_vti_bin/Lists.asmx"));
        }

        private static SolidColorBrush Brush(int rgb)
        {
            // The top byte is ignored and alpha is always opaque: 0x336699 gives R 0x33, G 0x66, B
            // 0x99.
            return new SolidColorBrush(Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        }
    }

    /// <summary>The Lists.asmx requests of MainPage and its list rows read into tasks (no UI type here).</summary>
    internal static class MainPageRequests
    {
        /// <summary>The GetListItems query: the CAML filter 058 builds from the connected filters, if any.</summary>
        public static XElement Query(string filters)
        {
            // The filter string must be well-formed XML; it is parsed and placed under a Where
            // element, and an empty string gives an unfiltered query.
            return string.IsNullOrEmpty(filters) ? new XElement("Query") : new XElement("Query", new XElement("Where", XElement.Parse(filters)));
        }

        public static XElement ViewFields(DataSourceConfig config)
        {
            // Unset field names are dropped below, and duplicates are sent once.
            var names = new[] { "ID", config.TaskNameFieldName, config.StartDateFieldName, config.EndDateFieldName, config.PercentCompletedFieldName,
                config.TaksDescriptionFieldName, config.ResourceFieldName, config.TaskIndexFieldName, PriradorTaskFields.OutlineLevelFieldName }
                .Concat(config.SelectedColumns.Select(c => c.InternalName).Where(n => !n.StartsWith("[")));
            return new XElement("ViewFields", names.Where(n => !string.IsNullOrEmpty(n)).Distinct().Select(n => new XElement("FieldRef", new XAttribute("Name", n))));
        }

        public static XElement QueryOptions()
        {
            // Recursive scope also returns items inside folders, and DateInUtc FALSE returns dates
            // in local time.
            return new XElement("QueryOptions", new XElement("IncludeMandatoryColumns", "FALSE"), new XElement("DateInUtc", "FALSE"),
                new XElement("ViewAttributes", new XAttribute("Scope", ViewScope.Recursive.ToString())));
        }

        /// <summary>A list row as a task; a row without dates is not drawn (null).</summary>
        public static TaskInfo ReadTask(DataSourceConfig config, XElement row, int id)
        {
            DateTime start = XmlUtils.GetDate(row, "ows_" + config.StartDateFieldName), end = XmlUtils.GetDate(row, "ows_" + config.EndDateFieldName);
            // A row with neither date gives null, and ProcessTaskItems skips it without giving it
            // a sort position.
            if (start == DateTime.MinValue && end == DateTime.MinValue)
                return null;
            // A missing start takes the end, while a missing or earlier end takes the start. Start
            // 5 May with end 3 May becomes a zero-length task on 5 May.
            if (start == DateTime.MinValue || end < start)
                start = end = start == DateTime.MinValue ? end : start;
            var task = new TaskInfo
            {
                ID = id,
                SharePointID = XmlUtils.GetInt(row, "ows_ID"),
                Name = XmlUtils.GetString(row, "ows_" + config.TaskNameFieldName),
                Description = XmlUtils.GetString(row, "ows_" + config.TaksDescriptionFieldName),
                StartTime = start,
                PreferredStartTime = start,
                Effort = end == DateTime.MinValue ? TimeSpan.Zero : end - start,
                ProgressPercent = Math.Max(0, Math.Min(100, XmlUtils.GetDouble(row, "ows_" + config.PercentCompletedFieldName, 0) * 100)),
                Resources = string.IsNullOrEmpty(config.ResourceFieldName) ? string.Empty : XmlUtils.GetString(row, "ows_" + config.ResourceFieldName),
                IndentLevel = (int)XmlUtils.GetDouble(row, "ows_" + PriradorTaskFields.OutlineLevelFieldName, 1) - 1
            };
            // Each selected column's raw string is stored on the task under its internal name.
            foreach (var column in config.SelectedColumns.Where(c => !c.InternalName.StartsWith("[")))
                task[column.InternalName] = XmlUtils.GetString(row, "ows_" + column.InternalName);
            return task;
        }

        /// <summary>The list fields an edit of a task's property changes (SharePoint keeps the end date and progress as 0-1).</summary>
        public static Dictionary<string, string> Changes(DataSourceConfig config, TaskInfo task, string propertyName)
        {
            var fields = new Dictionary<string, string>();
            // The end is always derived as start plus effort, never read from the task.
            string end = SPSerializationHelpers.DateToZuluTimeString(task.StartTime + task.Effort);
            switch (propertyName)
            {
                // Moving a task shifts its end as well, so both fields are written; the start
                // field name is not checked here.
                case "StartTime":
                    fields[config.StartDateFieldName] = SPSerializationHelpers.DateToZuluTimeString(task.StartTime);
                    if (!string.IsNullOrEmpty(config.EndDateFieldName)) fields[config.EndDateFieldName] = end;
                    break;
                case "Effort":
                    if (!string.IsNullOrEmpty(config.EndDateFieldName)) fields[config.EndDateFieldName] = end;
                    break;
                case "ProgressPercent":
                    // Converted back to the list's scale with the invariant culture: 45 becomes
                    // "0.45".
                    if (!string.IsNullOrEmpty(config.PercentCompletedFieldName)) fields[config.PercentCompletedFieldName] = (task.ProgressPercent / 100).ToString(CultureInfo.InvariantCulture);
                    break;
                case "Name":
                    fields[config.TaskNameFieldName] = task.Name;
                    break;
                case "Description":
                    if (!string.IsNullOrEmpty(config.TaksDescriptionFieldName)) fields[config.TaksDescriptionFieldName] = task.Description;
                    break;
            }
            return fields;
        }

        /// <summary>The update of one list item, as the view model whose completion MainPage hears.</summary>
        public static TaskViewModel Edit(int sharePointId, IDictionary<string, string> fields)
        {
            // ID is added first so the list knows which item to update; a field also named ID
            // replaces it.
            var all = new Dictionary<string, string> { { "ID", sharePointId.ToString(CultureInfo.InvariantCulture) } };
            foreach (var field in fields)
                all[field.Key] = field.Value;
            return new TaskViewModel { TaskId = sharePointId.ToString(CultureInfo.InvariantCulture), TaskElement = Method("Update", all) };
        }

        public static XElement Method(string command, IDictionary<string, string> fields)
        {
            // Each Method takes the next converter ID as its own ID, and every field becomes a
            // Field element holding its string value.
            return new XElement("Method", new XAttribute("ID", TaskViewModel.GetNextUpdateItemConverterId()), new XAttribute("Cmd", command),
                fields.Select(f => new XElement("Field", new XAttribute("Name", f.Key), f.Value)));
        }

        public static XElement Batch(TaskViewModel update)
        {
            // OnError Continue lets the list keep processing the batch's methods after one of them
            // fails.
            return new XElement("Batch", new XAttribute("OnError", "Continue"), update.TaskElement);
        }
    }
}
