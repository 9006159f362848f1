using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

    /// <summary>
    /// GanttTaskView
    /// </summary>
    public class GanttTaskView : FrameworkElement
    {
        /// <summary>
        /// Background property
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(
            "Background",
            typeof(Brush),
            typeof(GanttTaskView),
            new PropertyMetadata(null));

        /// <summary>
        /// ChildVisibility property
        /// </summary>
        public static readonly DependencyProperty ChildVisibilityProperty =
            DependencyProperty.Register(
            "ChildVisibility",
            typeof(Visibility),
            typeof(GanttTaskView),
            new PropertyMetadata(Visibility.Visible));
        
        /// <summary>
        /// IndentLevel property
        /// </summary>
        public static readonly DependencyProperty IndentLevelProperty =
            DependencyProperty.Register(
            "IndentLevel",
            typeof(int),
            typeof(GanttTaskView),
            new PropertyMetadata(0, IndentLevelPropertyChange));

        /// <summary>
        /// IndentWidth property
        /// </summary>
        public static readonly DependencyProperty IndentWidthProperty =
            DependencyProperty.Register(
            "IndentWidth",
            typeof(double),
            typeof(GanttTaskView),
            new PropertyMetadata(0.0));

        /// <summary>
        /// IsExpaned property
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(
            "IsExpanded",
            typeof(bool),
            typeof(GanttTaskView),
            new PropertyMetadata(true, IsExpandedPropertyChange));

        /// <summary>
        /// IsMilestone property
        /// </summary>
        public static readonly DependencyProperty IsMilestoneProperty =
            DependencyProperty.Register(
            "IsMilestone",
            typeof(bool),
            typeof(GanttTaskView),
            new PropertyMetadata(false));

        /// <summary>
        /// IsParent property
        /// </summary>
        public static readonly DependencyProperty IsParentProperty =
            DependencyProperty.Register(
            "IsParent",
            typeof(bool),
            typeof(GanttTaskView),
            new PropertyMetadata(false, IndentLevelPropertyChange));

        /// <summary>
        /// IsGroup property
        /// </summary>
        public static readonly DependencyProperty IsGroupProperty =
            DependencyProperty.Register(
            "IsGroup",
            typeof(bool),
            typeof(GanttTaskView),
            new PropertyMetadata(false));

        /// <summary>
        /// IsSelected property
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(
            "IsSelected",
            typeof(bool),
            typeof(GanttTaskView),
            new PropertyMetadata(false));

        /// <summary>
        /// IsTimesReadOnly property
        /// </summary>
        public static readonly DependencyProperty IsTimesReadOnlyProperty =
            DependencyProperty.Register(
            "IsTimesReadOnly",
            typeof(bool),
            typeof(GanttTaskView),
            new PropertyMetadata(false));
        
        /// <summary>
        /// IsVisible property
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(
            "IsVisible",
            typeof(Visibility),
            typeof(GanttTaskView),
            new PropertyMetadata(Visibility.Visible, IsVisibleChanged));

        /// <summary>
        /// ParentTask property
        /// </summary>
        public static readonly DependencyProperty ParentTaskProperty =
            DependencyProperty.Register(
            "ParentTask",
            typeof(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task),
            typeof(GanttTaskView),
            new PropertyMetadata(null));

        /// <summary>
        /// ParentView property
        /// </summary>
        public static readonly DependencyProperty ParentViewProperty =
            DependencyProperty.Register(
            "ParentView",
            typeof(GanttTaskView),
            typeof(GanttTaskView),
            new PropertyMetadata(null));

        /// <summary>
        /// PredecessorIndexString property
        /// </summary>
        public static readonly DependencyProperty PredecessorIndexStringProperty =
            DependencyProperty.Register(
            "PredecessorIndexString",
            typeof(string),
            typeof(GanttTaskView),
            new PropertyMetadata(string.Empty, PredecessorsChanged));

        /// <summary>
        /// SelectionFillOpacity Opacity property
        /// </summary>
        public static readonly DependencyProperty SelectionFillOpacityProperty =
            DependencyProperty.Register(
            "SelectionFillOpacity",
            typeof(double),
            typeof(GanttTaskView),
            new PropertyMetadata(1.0));

        /// <summary>
        /// SelectionFill Background property
        /// </summary>
        public static readonly DependencyProperty SelectionFillProperty =
            DependencyProperty.Register(
            "SelectionFill",
            typeof(Brush),
            typeof(GanttTaskView),
            new PropertyMetadata(null));
        
        /// <summary>
        /// taskitem for this view
        /// </summary>
        private Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task task;

        /// <summary>
        /// set factually in Task.PredecessorIndexString.. because of recursive loops that are difficult to solve
        /// </summary>
        private bool predIndexModified;

        /// <summary>
        /// GanttControl to whom this belongs
        /// </summary>
        private GanttControl ganttControl;

        /// <summary>
        /// model to which this task belongs
        /// </summary>
        private GanttModel ganttModel;

        /// <summary>
        /// Initializes a new instance of the GanttTaskView class.
        /// </summary>
        /// <param name="task">the task to which this depends</param>
        /// <param name="parentView">parent view</param>
        /// <param name="model">the model to which the task belongs</param>
        /// <param name="ganttControl">Gantt Control</param>
        public GanttTaskView(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task task, GanttTaskView parentView, GanttModel model, GanttControl ganttControl)
        {
            // The view subscribes to its task's events and never unsubscribes here, so the task
            // keeps this view alive as long as the task lives.
            this.task = task;
            this.task.ChildTasks.CollectionChanged += this.ThisChildTasksCollectionChanged;
            this.task.PropertyChanged += this.TaskTaskChanged;
            this.ParentView = parentView;
            this.Model = model;
            this.GanttControl = ganttControl;
            // IsParent must be set before the indent width is worked out at the end, since the
            // width depends on it.
            this.UpdateIsParent();
            this.UpdateIsMilestone();
            Binding b;
            // Visibility follows the parent's ChildVisibility, so collapsing or hiding a parent
            // hides all its descendants in turn; with no ParentView the binding does not resolve
            // and the default Visible stays.
            b = new Binding("ParentView.ChildVisibility") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) };
            this.SetBinding(IsVisibleProperty, b);

            b = new Binding("ParentView.Task") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) };
            this.SetBinding(ParentTaskProperty, b);

            // The indent level comes from the parent's level through IndentLevelConverter, so
            // depth follows the parent chain.
            b = new Binding("ParentView.IndentLevel") { RelativeSource = new RelativeSource(RelativeSourceMode.Self), Converter = new IndentLevelConverter() };
            this.SetBinding(IndentLevelProperty, b);

            // The path, converter and parameter of the control's binding are copied into a new
            // Binding against this view, so the path is resolved on the view itself.
            if (ganttControl.IsTaskReadOnlyBinding != null)
            {
                b = new Binding();
                b.Path = ganttControl.IsTaskReadOnlyBinding.Path;
                b.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
                b.Converter = ganttControl.IsTaskReadOnlyBinding.Converter;
                b.ConverterParameter = ganttControl.IsTaskReadOnlyBinding.ConverterParameter;
                this.SetBinding(IsTimesReadOnlyProperty, b);
            }

            // This copies the task's predecessor string in without rebuilding dependencies, since
            // the flag is set while the value is written.
            this.IsPredIndexModified(true);
            // Run last so the width uses the final IndentLevel and IsParent.
            this.ForceIndentWidthRecalculation();
        }

        /// <summary>
        /// ExpandedChanged event
        /// </summary>
        public event EventHandler ExpandedChanged;

        /// <summary>
        /// VerticalPositionChanged event
        /// </summary>
        public event EventHandler VerticalPositionChanged;

        /// <summary>
        /// Gets the task
        /// </summary>
        public Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task Task
        {
            get { return this.task; }
        }

        /// <summary>
        /// Gets or sets the background
        /// </summary>
        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ChildVisibility
        /// </summary>
        public Visibility ChildVisibility
        {
            get { return (Visibility)GetValue(ChildVisibilityProperty); }
            set { SetValue(ChildVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets the GanttControl
        /// </summary>
        private GanttControl GanttControl
        {
            get { return this.ganttControl; }
            set { this.ganttControl = value; }
        }

        /// <summary>
        /// Gets the indentlevel of the task in the tree
        /// </summary>
        public int IndentLevel
        {
            get { return (int)GetValue(IndentLevelProperty); }
            private set { SetValue(IndentLevelProperty, value); }
        }

        /// <summary>
        /// Gets or sets the IndentWidth
        /// </summary>
        public double IndentWidth
        {
            get { return (double)GetValue(IndentWidthProperty); }
            set { SetValue(IndentWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this task is expanded--i.e. its subtasks are displayed
        /// </summary>
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is a milestone
        /// </summary>
        public bool IsMilestone
        {
            get { return (bool)GetValue(IsMilestoneProperty); }
            set { SetValue(IsMilestoneProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is a summary
        /// </summary>
        public bool IsParent
        {
            get { return (bool)GetValue(IsParentProperty); }
            set { SetValue(IsParentProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is a group
        /// </summary>
        public bool IsGroup
        {
            get { return (bool)GetValue(IsGroupProperty); }
            set { SetValue(IsGroupProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether this is selected
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether only the dates are readonly
        /// </summary>
        public bool IsTimesReadOnly
        {
            get { return (bool)this.GetValue(IsTimesReadOnlyProperty); }
            set { this.SetValue(IsTimesReadOnlyProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not this task is visible--i.e. if all its ancestors are visible and expanded
        /// </summary>
        public Visibility IsVisible
        {
            get { return (Visibility)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        /// <summary>
        /// Gets the Model
        /// </summary>
        public GanttModel Model
        {
            get { return this.ganttModel; }
            private set { this.ganttModel = value; }
        }

        /// <summary>
        /// Gets or sets the ParentTask
        /// </summary>
        public Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task ParentTask
        {
            get { return (Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task)GetValue(ParentTaskProperty); }
            set { SetValue(ParentTaskProperty, value); }
        }

        /// <summary>
        /// Gets the parent view
        /// </summary>
        public GanttTaskView ParentView
        {
            get { return (GanttTaskView)GetValue(ParentViewProperty); }
            private set { SetValue(ParentViewProperty, value); }
        }

        /// <summary>
        /// Gets or sets the predecessorindex string
        /// </summary>
        public string PredecessorIndexString
        {
            get { return (string)GetValue(PredecessorIndexStringProperty); }
            set { SetValue(PredecessorIndexStringProperty, value); }
        }
        
        /// <summary>
        /// Gets the SelectionFill Brush
        /// </summary>
        public Brush SelectionFill
        {
            get { return (Brush)GetValue(SelectionFillProperty); }
        }

        /// <summary>
        /// Gets the Opacity to use for the SelectionFill rectangles
        /// </summary>
        public double SelectionFillOpacity
        {
            get { return (double)GetValue(SelectionFillOpacityProperty); }
        }

        /// <summary>
        /// Gets or sets the Self
        /// </summary>
        public GanttTaskView Self
        {
            // Returns this view for bindings that need the view itself; the setter ignores the
            // value.
            get { return this; }
            set { }
        }

        /// <summary>
        /// Collapse the row of this task
        /// </summary>
        internal void CollapseRow()
        {
            // Writing a local value replaces the binding to the parent, so BindVisibilityToParent
            // must be called to restore following the parent.
            this.IsVisible = System.Windows.Visibility.Collapsed;
        }
        
        /// <summary>
        /// Take ChildVisibility from the ParentView
        /// </summary>
        internal void BindVisibilityToParent()
        {
            Binding b = new Binding("ParentView.ChildVisibility") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) };
            this.SetBinding(IsVisibleProperty, b);
        }

        /// <summary>
        /// If true, change the predecessors into a dependency
        /// </summary>
        private void ChangeToDependency()
        {
            // Runs only for edits made on the view; when the string was copied from the task the
            // flag is set and nothing is rebuilt, which stops the view and task updating each
            // other forever.
            if (!this.predIndexModified)
            {
                int[] predIds;
                DependencyType[] dependencyTypes;
                TimeSpan[] lags;
                string errors;
                string pred = this.PredecessorIndexString;
                GanttModel ganttModel = this.Model;
                Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task task = this.Task;
                // Parse errors are ignored; any predecessors that do parse are still applied.
                GanttModel.ParsePredecessorString(pred, out predIds, out dependencyTypes, out lags, out errors);
                // All dependency changes happen inside one UpdateScope so they are handled as a
                // single update.
                using (new UpdateScope())
                {
                    // The task's existing dependencies are cleared first, so the string fully
                    // replaces them; an empty string leaves the task with none.
                    ganttModel.Dependencies.ClearDependencies(task);
                    for (int it = 0; it < predIds.Length; it++)
                    {
                        Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task t = ganttModel[predIds[it]];
                        // Unknown indices and links the model refuses are skipped without notice.
                        if (t != null && ganttModel.CanCreateDependency(t, task))
                        {
                            ganttModel.CreateNewDependency(t, task, dependencyTypes[it], lags[it]);
                        }
                    }
                }
                
                // The text is then read back from the task, so the view shows the model's form of
                // what was actually kept.
                this.IsPredIndexModified(true);
            }
        }

        /// <summary>
        /// Function to set the predindex modified flag
        /// </summary>
        /// <param name="value">indicate whether is was changed</param>
        private void IsPredIndexModified(bool value)
        {
            try
            {
                // The flag is only true while the string is written, so PredecessorsChanged sees
                // it during that write; finally resets it even if the write throws.
                this.predIndexModified = value;
                this.PredecessorIndexString = this.Task.PredecessorIndexString;
            }
            finally
            {
                this.predIndexModified = false;
            }
        }

        /// <summary>
        /// ChildTasks changed for the task
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">NotifyCollectionChangedEventArgs</param>
        private void ThisChildTasksCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateIsParent();
        }

        /// <summary>
        /// PropertyChanged event of the Task
        /// </summary>
        /// <param name="sender">task</param>
        /// <param name="e">event arguments</param>
        private void TaskTaskChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime" || e.PropertyName == "Assignments")
            {
                this.UpdateIsMilestone();
                return;
            }

            if (e.PropertyName == "PredecessorIndexString")
            {
                // The string is rebuilt only when the model is changing dependencies itself;
                // otherwise the flag is false and the new string flows back into the dependencies.
                this.IsPredIndexModified(this.Model.Dependencies.IsRaisingCollectionChanged);
            }
        }

        /// <summary>
        /// Predecessors have changed for this
        /// </summary>
        /// <param name="d">the view who changed it</param>
        /// <param name="e">the Event args</param>
        private static void PredecessorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttTaskView)d).ChangeToDependency();
        }

        /// <summary>
        /// Calculates whether the task is a parent and whether its a group
        /// </summary>
        private void UpdateIsParent()
        {
            this.IsParent = this.Task.ChildTasks.Count > 0;
            // A negative task ID marks a group row.
            this.IsGroup = this.Task.ID < 0;
        }
        
        /// <summary>
        /// Called when indentation level has changed: forces recalculation of IndentWidth
        /// </summary>
        /// <param name="d">DependencyObject on which this triggered</param>
        /// <param name="e">Event arguments</param>
        private static void IndentLevelPropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttTaskView)d).ForceIndentWidthRecalculation();
        }

        /// <summary>
        /// Calculates whether the task is a milestone
        /// </summary>
        private void UpdateIsMilestone()
        {            
            // A task with no length, where start equals end, counts as a milestone; MakeMilestone
            // sets this state.
            if (this.Task.StartTime == this.Task.EndTime)
            {
                this.IsMilestone = true;
                return;
            }

            this.IsMilestone = false;
        }
        
        /// <summary>
        /// expanded property has changed
        /// </summary>
        /// <param name="d">the GantTaskView who triggered the change</param>
        /// <param name="e">the event</param>
        private static void IsExpandedPropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttTaskView)d).ResetChildVisibility();
            ((GanttTaskView)d).OnExpandedChanged();
            // The expanded state is stored per task ID only when the app settings exist, for
            // example not at design time.
            if (AppSettings.Current != null)
            {
                AppSettings.Current.SetTaskIsExpanded(((GanttTaskView)d).Task.ID, ((GanttTaskView)d).IsExpanded);
            }
        }

        /// <summary>
        /// Gives the task a length of zero
        /// </summary>
        /// <param name="t">a task</param>
        internal static void MakeMilestone(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task t)
        {
            t.EndTime = t.StartTime;
        }

        /// <summary>
        /// Sets the length of the task to one unit of the first of the bottom headers
        /// </summary>
        /// <param name="t">a task</param>
        /// <param name="gC">a GanttControl</param>
        internal static void SetDurationFromScale(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task t, GanttControl gC)
        {
            TimeScaleHeaderDefinitions headers = gC.GetValue(GanttControl.BottomTwoHeadersProperty) as TimeScaleHeaderDefinitions;
            if (headers != null)
            {
                // Takes one unit of the first bottom header's scale, so with a day scale a task
                // starting at 09:00 would end 09:00 the next day; nothing changes if the headers
                // are missing.
                TimeSpan l = TimeScaleCalculator.ToTimeSpan(headers[0].TimeScaleType, 1d);
                t.EndTime = t.StartTime + l;
            }
        }

        /// <summary>
        /// Reset the ChildVisibility according to the IsVisible and IsExpanded Properties
        /// </summary>
        private void ResetChildVisibility()
        {
            // Children show only when this row is both visible and expanded, so a hidden ancestor
            // hides every level beneath it.
            if (this.IsVisible == Visibility.Visible && this.IsExpanded)
            {
                this.ChildVisibility = Visibility.Visible;
                return;
            }

            this.ChildVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Callback for IsVisibleProperty
        /// </summary>
        /// <param name="d">the DependencyObject on which the property was changed</param>
        /// <param name="e">the EventArgs</param>
        private static void IsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttTaskView)d).ResetChildVisibility();
        }

        /// <summary>
        /// Force recalculation of IndentWidth from IndentLevel and IsParent
        /// </summary>
        private void ForceIndentWidthRecalculation()
        {
            this.IndentWidth = GanttTable.CalculateIndentWidth(this.IndentLevel, this.IsParent);
        }

        /// <summary>
        /// Raises the ExpandedChanged event
        /// </summary>
        private void OnExpandedChanged()
        {
            if (this.ExpandedChanged != null)
            {
                this.ExpandedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the VerticalPositionChanged event
        /// </summary>
        internal void RaiseVerticalPositionChanged()
        {
            if (this.VerticalPositionChanged != null)
            {
                this.VerticalPositionChanged(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Set the parentview---SORT OF= CHILDVIEWS should be rebuild after this
        /// </summary>
        /// <param name="newParentView">the new parentview</param>
        internal void SetParentView(GanttTaskView newParentView)
        {
            // ParentView is replaced only if it changed, so the bindings on the parent do not
            // refresh needlessly; child views are not rebuilt here.
            if (newParentView != this.ParentView)
            {
                this.ParentView = newParentView;
            }
        }
        
        /// <summary>
        /// override the ToString
        /// </summary>
        /// <returns>modified tostring</returns>
        public override string ToString()
        {
            return string.Format("{0}, Parent: {1}, Indent:{2}, IsParent:{3}, IsVisible:{4}", this.Task.TaskName, this.ParentTask == null ? string.Empty : this.ParentTask.TaskName, this.IndentLevel, this.IsParent, this.IsVisible);
        }
    }
}
