/*
 * A DataGrid that shows Gantt task views as rows and hands row reordering, context menus and cell
 * edits to the enclosing GanttControl. Once the grid has loaded and found its vertical scroll bar,
 * it creates a RowDrag helper if CanUserReorderRows is set. The IGanttTable methods are the entry
 * points for dragging and dropping rows. They raise SelectedTasksDrag or SelectedTasksDrop so a
 * handler can cancel, then call the control's DoMove or DoReparentDrop and reorder the task view
 * collection through MoveInternal. Each loaded row binds its visibility, font weight and colours
 * to its task view and can also push its own backgrounds back into that view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using Prirador.SharePoint.GanttView.Controls.Converters;
using Prirador.SharePoint.GanttView.Controls.Utils;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Data;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public class GanttTable : DataGrid, IGanttTable
    {
		/// <summary>
		/// Found in OnApplyTemplate; it stays null until then, and GetFirstVisibleRowContainer
		/// depends on it.
		/// </summary>
		private DataGridRowsPresenter rowsPresenter;
		private GanttControl _ganttControl;
        /// <summary>
        /// Cache behind CachedRowContainingCurrentMouseover; the getter refreshes it once the row
        /// is hidden or detached.
        /// </summary>
        private DataGridRow _cachedRowContainingCurrentMouseover;
        private DataGridRow _rightClickedRow;
        /// <summary>
        /// Set by every mouse move and cleared by every right-button press; it arms the right-click
        /// context menu.
        /// </summary>
        private bool _hasPendingMouseMove;
        private bool _isRightMouseButtonDown;
        /// <summary>
        /// Created and disposed only by ApplyRowReordererMonitor.
        /// </summary>
        private RowDrag _rowReorderer;
        /// <summary>
        /// Becomes true at the end of GetVerticalScrollBar, which runs on Loaded; until then no row
        /// reorderer is created.
        /// </summary>
        private bool _templateCompletelyApplied;
        private ContextMenu _ContextMenu;
        private ScrollBar _verticalScrollBar;
        private bool _enableDropAsChild = false;

        public event EventHandler TemplateApplied;

		/// <summary>
		/// Defaults to true; the change callback creates or disposes the row reorderer once the
		/// template is ready.
		/// </summary>
		public static readonly DependencyProperty CanUserReorderRowsProperty =
			DependencyProperty.Register("CanUserReorderRows", typeof(bool), typeof(GanttTable), new PropertyMetadata(true, HandleCanUserReorderRowsChanged));

        public static readonly DependencyProperty GanttResourcesProperty =
            DependencyProperty.Register("GanttResources", typeof(GanttResourcesCollection), typeof(GanttTable), null);

        public static readonly DependencyProperty IsStartTimesReadOnlyProperty =
            DependencyProperty.Register("IsStartTimesReadOnly", typeof(bool), typeof(GanttTable), new PropertyMetadata(false));

        public static readonly DependencyProperty IsEffortReadOnlyProperty =
            DependencyProperty.Register("IsEffortReadOnly", typeof(bool), typeof(GanttTable), new PropertyMetadata(false));

        public static readonly DependencyProperty IsProgressPercentReadOnlyProperty =
            DependencyProperty.Register("IsProgressPercentReadOnly", typeof(bool), typeof(GanttTable), new PropertyMetadata(false));

        public static readonly DependencyProperty IsDepLinesReadOnlyProperty =
            DependencyProperty.Register("IsDepLinesReadOnly", typeof(bool), typeof(GanttTable), new PropertyMetadata(false));

		/// <summary>
		/// Walks the rows presenter's children in order and returns the first row that is Visible,
		/// which skips rows collapsed through their IsVisible binding; returns null when none is
		/// visible.
		/// </summary>
		private DataGridRow GetFirstVisibleRowContainer()
		{
			DataGridRow row;
			foreach (var childElement in _DataGridRowsPresenter.Children)
			{
				row = childElement as DataGridRow;
				if (row.Visibility == Visibility.Visible)
				{
					return row;
				}
			}
			return null;
		}

        /// <summary>
        /// The scroll bar lookup waits for Loaded because it searches the grid's visual tree.
        /// </summary>
        private void GridRoot_Loaded(object sender, RoutedEventArgs e)
        {
            GetVerticalScrollBar();
        }

        /// <summary>
        /// Columns are not generated from the items, so they must be declared by the user of the
        /// grid; dropping as a child starts disabled.
        /// </summary>
        public GanttTable()
        {
            base.AutoGenerateColumns = false;
            base.HeadersVisibility = DataGridHeadersVisibility.All;
            base.Loaded += new RoutedEventHandler(GridRoot_Loaded);
            base.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            _ContextMenu = new ContextMenu();
            EnableDropAsChild = false;

        }

        /// <summary>
        /// Adds 12 per indent level, and 12 more unless this is the last row. Example: indent 2 and
        /// not last gives 24 + 12 = 36; indent 0 on the last row gives 0; a negative indent adds
        /// nothing.
        /// </summary>
        internal static double ComputeOffsetTop(int indentLevel, bool isLastRow)
        {
            double i = 0;
            if (indentLevel > 0) i += indentLevel * 12;
            if (!isLastRow)
                i += 12;
            return i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Marks that a move arrived; the next right-button press consumes this flag.
            _hasPendingMouseMove = true;
            base.OnMouseMove(e);
        }

        /// <summary>
        /// A right press arms the context menu only if a mouse move has arrived since the previous
        /// press. The finally block clears the move flag on every press, even if base throws.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                if (_hasPendingMouseMove)
                {
                    _isRightMouseButtonDown = true;
                }

                e.Handled = true;
                base.OnMouseRightButtonDown(e);
            }
            finally
            {
                _hasPendingMouseMove = false;
            }
        }

        /// <summary>
        /// Opens the menu only when the matching press was armed. The flag is cleared in finally,
        /// so each release needs a fresh armed press.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            try
            {

                if (_isRightMouseButtonDown)
                {
                    OnGanttContextMenu(e);
                }
                base.OnMouseRightButtonUp(e);
            }
            finally
            {
                _isRightMouseButtonDown = false;
            }
        }

        /// <summary>
        /// Raised from OnApplyTemplate after base.OnApplyTemplate has run.
        /// </summary>
        private void OnApplyTemplateCompleted()
        {
            if (this.TemplateApplied != null)
            {
                this.TemplateApplied(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// If the clicked row is not already selected, the selection is replaced by that row, while
        /// a multi-selection that already includes it is kept. GanttControl.OnRowContextMenuOpen
        /// gets the menu in Row state and may cancel it or add items. The menu opens only if it was
        /// not cancelled and has items.
        /// </summary>
        private void OnGanttContextMenu(MouseButtonEventArgs e)
        {
            FrameworkElement r = e.OriginalSource as FrameworkElement;
            if (r == null) return;
            DataGridRow row = DataGridRow.GetRowContainingElement((FrameworkElement)e.OriginalSource);

            if (row != null)
            {
                // Select the clicked row
                if (!this.SelectedItems.Contains(row.DataContext))
                {
                    this.SelectedItems.Clear();
                    this.SelectedItems.Add(row.DataContext);
                }

                GanttControl.GanttContextMenuEventArgs args = new GanttControl.GanttContextMenuEventArgs(ContextMenu, GanttControl.ContextMenuState.Row, row);
                this.GanttControl.OnRowContextMenuOpen(args);
                if (!args.Cancel && ContextMenu.HasItems())
                {
                    _rightClickedRow = row;
                    ContextMenu.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Switching to Hidden and then back to Auto gives two property changes even when the value
        /// was already Auto, so the grid re-evaluates its vertical scroll bar after column changes.
        /// </summary>
        internal void ApplyNewColumnSettings()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        /// <summary>
        /// Falls back to the first visible row when the cache is empty, the cached row is not
        /// Visible, or it has no Parent. In this code the cache is only ever filled by that
        /// fallback.
        /// </summary>
        internal DataGridRow CachedRowContainingCurrentMouseover
        {
            get
            {
                if (_cachedRowContainingCurrentMouseover == null || _cachedRowContainingCurrentMouseover.Visibility != Visibility.Visible || _cachedRowContainingCurrentMouseover.Parent == null)
                {
                    _cachedRowContainingCurrentMouseover = GetFirstVisibleRowContainer();
                }

                return _cachedRowContainingCurrentMouseover;
            }
        }

        internal ContextMenu ContextMenu
        {
            get
            {
                return _ContextMenu;
            }
            set
            {
                _ContextMenu = value;
            }
        }

		/// <summary>
		/// Null until OnApplyTemplate has run.
		/// </summary>
		internal DataGridRowsPresenter _DataGridRowsPresenter
		{
			get
			{
				return rowsPresenter;
			}
		}

        internal ScrollBar VerticalScrollBar
		{
			get { return _verticalScrollBar; }
			private set { _verticalScrollBar = value; }
		}

        internal event SelectedTasksDragEventHandler SelectedTasksDrag;

        internal event SelectedTasksDropEventHandler SelectedTasksDrop;

        /// <summary>
        /// Fills gaps so the selection becomes one contiguous block of task views. Example:
        /// selected indexes 2 and 5 give 2 selected items, fewer than the span of 4, so indexes 3
        /// and 4 are added. With no selection, minIndex stays above maxIndex and the loop does not
        /// run.
        /// </summary>
        private void ConstructSelectedIndexList()
        {
            int minIndex = int.MaxValue;
            int maxIndex = int.MinValue;
            GanttTaskViewCollection taskViews = this.ItemsSource as GanttTaskViewCollection;
            int indexOfTask;
            foreach (GanttTaskView taskView in SelectedItems)
            {
                indexOfTask = taskViews.IndexOf(taskView);
                if (indexOfTask < minIndex)
                {
                    minIndex = indexOfTask;
                }
                if (indexOfTask > maxIndex)
                {
                    maxIndex = indexOfTask;
                }
            }

            if (this.SelectedItems.Count < (maxIndex - minIndex + 1))
            {
                for (int i = minIndex; i <= maxIndex; i++)
                {
                    GanttTaskView taskView = taskViews[i];
                    if (!this.SelectedItems.Contains(taskView))
                    {
                        this.SelectedItems.Add(taskView);
                    }
                }
            }

        }

        /// <summary>
        /// Despite its name, this binds the task view's Background, SelectionFill and
        /// SelectionFillOpacity to the row's frozen grid background and to the fill and opacity of
        /// the first Rectangle inside that grid. Collapsed rows are skipped, and OnUnloadingRow
        /// clears these bindings.
        /// </summary>
        private void GanttTable_SelectedTasksDrag(DataGridRow firstTaskRow)
        {
            if (firstTaskRow.Visibility != Visibility.Collapsed)
            {
                GanttTaskView taskView = firstTaskRow.DataContext as GanttTaskView;
                DataGridFrozenGrid frozenGridArea = firstTaskRow.GetFirstDescendantByTypeWithName<DataGridFrozenGrid>(false);
                Rectangle selectionBackground = frozenGridArea.GetFirstDescendantByTypeWithName<Rectangle>(false);

                Binding backgroundBinding = new Binding("Background");
                backgroundBinding.Source = frozenGridArea;
                taskView.SetBinding(GanttTaskView.BackgroundProperty, backgroundBinding);

                Binding selectionBinding = new Binding("Fill");
                selectionBinding.Source = selectionBackground;
                taskView.SetBinding(GanttTaskView.SelectionFillProperty, selectionBinding);

                selectionBinding = new Binding("Opacity");
                selectionBinding.Source = selectionBackground;
                taskView.SetBinding(GanttTaskView.SelectionFillOpacityProperty, selectionBinding);
            }
        }

        private static void HandleCanUserReorderRowsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((GanttTable)sender).ApplyRowReordererMonitor();
        }
		
		/// <summary>
		/// When the scroll position is within two row heights of the bottom, it scrolls to the
		/// first item before moving. After the move it scrolls the last and then the first moved
		/// item into view. The target is shifted by one so the block lands after the given index.
		/// Example: RowHeight 20, Maximum 500 and Value 470 exceed 460, so the view is
		/// repositioned. Returns the index the collection's Move reports for the block.
		/// </summary>
		private int MoveInternal(int startIndex, int indexCount, int index)
		{
			GanttTaskViewCollection taskViews = this.ItemsSource as GanttTaskViewCollection;
			bool repositionView = false;
			if (VerticalScrollBar.Value > VerticalScrollBar.Maximum - (RowHeight * 2))
			{
				repositionView = true;
			}
			if (repositionView)
				base.ScrollIntoView(taskViews[0], null);

			index = index + 1;
			int actualTargetIndex = taskViews.Move(startIndex, indexCount, index);

			if (repositionView)
			{
				base.ScrollIntoView(taskViews[(actualTargetIndex + indexCount - 1)], null);
				base.ScrollIntoView(taskViews[actualTargetIndex], null);
			}

			return actualTargetIndex;
		}

		/// <summary>
		/// Does nothing until the template is completely applied. This runs both from the property
		/// callback and from GetVerticalScrollBar, so a value set before load takes effect on load.
		/// The reorderer is created at most once and is disposed when reordering is switched off.
		/// </summary>
		private void ApplyRowReordererMonitor()
		{
			if (_templateCompletelyApplied)
			{
				if (this.CanUserReorderRows)
				{
					if (this._rowReorderer == null)
					{
						this._rowReorderer = new RowDrag(this);
					}
				}
				else if (this._rowReorderer != null)
				{
					this._rowReorderer.Dispose();
					this._rowReorderer = null;
				}
			}
		}

        /// <summary>
        /// A SelectedTasksDrag handler can set Cancel; the result is true when the drag may go on,
        /// including when no handler is attached.
        /// </summary>
        bool IGanttTable.OnSelectedTasksDragRequest(int dragStart, bool needsConstructSelectedIndexList)
        {
            SelectedTasksDragArgs args = new SelectedTasksDragArgs(dragStart, needsConstructSelectedIndexList);
            if (SelectedTasksDrag != null)
            {
                SelectedTasksDrag(this, args);
            }
            return !args.Cancel;
        }

        private void GanttTable_SelectedTasksDragImpl(object sender, RoutedEventArgs e)
        {
            foreach (GanttTaskView taskView in SelectedItems)
            {
                GanttControl.PARENT_CALL_UpdateParentChild(taskView);
            }
        }

        /// <summary>
        /// All changes run inside one GlobalUpdateMonitor. When the task at the target index has
        /// children, it is used as a new parent only if it lies outside the dragged range
        /// [dragStart, dragStart + indexCount - 1]; otherwise nothing moves. Without children,
        /// DoMove runs, and its two out values are passed to MoveInternal as count and target.
        /// </summary>
        void IGanttTable.OnSelectedTasksDragCompleted(int dragStart, int indexCount, int index)
        {
            using (new GlobalUpdateMonitor())
            {
                int actualTargetIndex, trueNumberOfTaskMoved;
                GanttControl parentGanttControl = this.FindParentOfType<GanttControl>();
                GanttTaskView taskPressed = parentGanttControl.TaskViews[index] as GanttTaskView;
                if (taskPressed.Task.ChildTasks.Count > 0)
                {
                    int selectionIndex = parentGanttControl.GetTaskViewIndex(taskPressed);
                    if (selectionIndex< dragStart || selectionIndex > dragStart + indexCount - 1)
                    {
                        parentGanttControl.DoReparentDrop(taskPressed, dragStart, indexCount, selectionIndex, out actualTargetIndex, out trueNumberOfTaskMoved);
                        if (actualTargetIndex > 0)
                            MoveInternal(dragStart, actualTargetIndex, trueNumberOfTaskMoved);
                    }
                }
                else
                {
                    parentGanttControl.DoMove(dragStart, indexCount, index, out actualTargetIndex, out trueNumberOfTaskMoved);
                    if (actualTargetIndex > 0)
                    {
                        int movedFirstIndex = MoveInternal(dragStart, actualTargetIndex, trueNumberOfTaskMoved);
                        // Indent levels of the moved rows are captured before the update loop. A
                        // row whose indent changes while earlier rows are being updated is
                        // skipped.
                        int[] indentLevel = new int[actualTargetIndex];
                        for (int i = 0; i < actualTargetIndex; i++)
                        {
                            indentLevel[i] = parentGanttControl.TaskViews[i + movedFirstIndex].IndentLevel;
                        }
                        for (int i = movedFirstIndex; i < movedFirstIndex + actualTargetIndex; i++)
                        {
                            if (parentGanttControl.TaskViews[i].IndentLevel == indentLevel[i - movedFirstIndex])
                                parentGanttControl.PARENT_CALL_UpdateParentChild(parentGanttControl.TaskViews[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as a plain drag move, but the control's DoMove gets the drop range and index,
        /// and no parent update loop runs afterwards.
        /// </summary>
        void IGanttTable.OnSelectedTasksDropCompleted(int dropStart, int dropEnd, int dropIndex)
        {
            using (new GlobalUpdateMonitor())
            {
                int actualTargetIndex, trueNumberOfTaskMoved;
                this.FindParentOfType<GanttControl>().DoMove(dropStart, dropEnd, dropIndex, out actualTargetIndex, out trueNumberOfTaskMoved);
                if (actualTargetIndex > 0)
                    MoveInternal(dropStart, actualTargetIndex, trueNumberOfTaskMoved);
            }
        }

        /// <summary>
        /// The first column's header is replaced with a localized string, so at least one column
        /// must exist by then. The rows presenter is looked up before base.OnApplyTemplate.
        /// </summary>
        public override void OnApplyTemplate()
        {
			Columns[0].Header = TextResources.ResourceManager.GetString("IDString");

			rowsPresenter = this.GetFirstDescendantByTypeWithName<DataGridRowsPresenter>(false);

            base.OnApplyTemplate();

			OnApplyTemplateCompleted();
		}

        /// <summary>
        /// Makes the selection contiguous before telling the control that a drag begins, so the
        /// drag covers one block.
        /// </summary>
        void IGanttTable.OnSelectedTasksDragStarting(int dragStart, int indexCount)
        {
            ConstructSelectedIndexList();
            this.FindParentOfType<GanttControl>().BeginTasksDrag(dragStart, indexCount);
        }

        bool IGanttTable.OnSelectedTasksDropRequest(int dropStart, int dropEnd, int dropIndex, bool isCopy)
        {
            SelectedTasksDropArgs args = new SelectedTasksDropArgs(dropStart, dropEnd, dropIndex, isCopy);
            if (SelectedTasksDrop != null)
            {
                SelectedTasksDrop(this, args);
            }
            return !args.Cancel;
        }

        /// <summary>
        /// The CalendarPicker refreshes its value before base commits the edit. The start time
        /// column is recognized by its localized header text. A committed start time also becomes
        /// the task's PreferredStartTime, and an empty DatePicker falls back to today.
        /// </summary>
        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            if (e.EditingElement is CalendarPicker)
            {
                ((CalendarPicker)e.EditingElement).RefreshValue();
            }
            base.OnCellEditEnding(e);

            //set the PreferredTime for start time in advance
            if (e.EditAction == DataGridEditAction.Commit && e.Column.Header.ToString() == TextResources.ResourceManager.GetString("StartTimeString"))
            {
                Task taskElement = ((GanttTaskView)((FrameworkElement)e.Row).DataContext).Task;
                if (e.EditingElement is DateTimePicker)
                {
                    taskElement.PreferredStartTime = ((DateTimePicker)e.EditingElement).SelectedDateTime;
                }
                else if (e.EditingElement is System.Windows.Controls.DatePicker)
                {
                    taskElement.PreferredStartTime = ((System.Windows.Controls.DatePicker)e.EditingElement).SelectedDate.HasValue ?
                                                 ((System.Windows.Controls.DatePicker)e.EditingElement).SelectedDate.Value : DateTime.Today;
                }
            }
        }

        /// <summary>
        /// Keeps the first vertical scroll bar among the descendants, or the previous one if none
        /// is found. It then asks the parent control to run DeterminePerfInPane, marks the template
        /// as applied and sets up reordering.
        /// </summary>
        internal void GetVerticalScrollBar()
        {
            List<ScrollBar> scrollBarList = new List<ScrollBar>();

            this.FindAllDescendantsByTypeWithName<ScrollBar>(ref scrollBarList, false, false);

            ScrollBar verScrl = null;
            foreach (ScrollBar scrollbar in scrollBarList)
            {
                if (scrollbar.Orientation == Orientation.Vertical)
                {
                    verScrl = scrollbar;
                    break;
                }
            }
            if (verScrl != null)
            {
                VerticalScrollBar = verScrl;
            }

            GanttControl gttControl = this.FindParentOfType<GanttControl>();

            if (gttControl != null)
                gttControl.DeterminePerfInPane();

            this._templateCompletelyApplied = true;
            ApplyRowReordererMonitor();
        }

        /// <summary>
        /// All bindings resolve against the row's DataContext, the task view. Both colour
        /// converters get the item itself as their parameter. With SyncRowBackgrounds on, the
        /// background sync runs now if the frozen grid is already in the row's tree, and otherwise
        /// waits for the row's Loaded event.
        /// </summary>
        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            DataGridRow dataGridRow = e.Row;
            object item = dataGridRow.DataContext;
            //visibility binding
            Binding visibilityBinding = new Binding("IsVisible");
            visibilityBinding.Mode = BindingMode.OneWay;
            dataGridRow.SetBinding(DataGridRow.VisibilityProperty, visibilityBinding);
            //bold text binding
            Binding fontWeightBinding = new Binding("IsParent");
            fontWeightBinding.Converter = new BoolToBoldConverter();
            dataGridRow.SetBinding(DataGridRow.FontWeightProperty, fontWeightBinding);
            //colorcoding binding
            Binding colorCodingBinding = new Binding("Task.DataSource[__ColorSchema]");
            colorCodingBinding.ConverterParameter = item;
            colorCodingBinding.Converter = new RowBackgroundColorCodingValueConverter();
            dataGridRow.SetBinding(DataGridRow.BackgroundProperty, colorCodingBinding);
            colorCodingBinding = new Binding("Task.DataSource[__ColorSchema]");
            colorCodingBinding.ConverterParameter = item;
            colorCodingBinding.Converter = new RowForegroundColorCodingValueConverter();
            dataGridRow.SetBinding(DataGridRow.ForegroundProperty, colorCodingBinding);
            //sync background
            if (GanttControl.SyncRowBackgrounds)
            {
                if (dataGridRow.GetFirstDescendantByTypeWithName<DataGridFrozenGrid>(false) == null)
                {
                    dataGridRow.Loaded += new RoutedEventHandler(ConfigureRow);
                }
                else
                {
                    GanttTable_SelectedTasksDrag(dataGridRow);
                }
            }
            base.OnLoadingRow(e);
        }

        /// <summary>
        /// Undoes what OnLoadingRow attached. Removing a new delegate works because delegates to
        /// the same method on the same target compare equal.
        /// </summary>
        protected override void OnUnloadingRow(DataGridRowEventArgs e)
        {
            DataGridRow dataGridRow = e.Row;
            GanttTaskView taskview = dataGridRow.DataContext as GanttTaskView;

            taskview.ClearValue(GanttTaskView.BackgroundProperty);
            taskview.ClearValue(GanttTaskView.SelectionFillProperty);
            taskview.ClearValue(GanttTaskView.SelectionFillOpacityProperty);
            dataGridRow.Loaded -= new RoutedEventHandler(ConfigureRow);

            base.OnUnloadingRow(e);

        }

        private void GanttTable_SelectedTasksDropImpl(object sender, RoutedEventArgs e)
        {
            foreach (GanttTaskView taskView in SelectedItems)
            {
                GanttControl.OnGanttTableSelectedTasksDrop(taskView);
            }
        }

        /// <summary>
        /// Deferred form of the background sync for rows whose frozen grid did not exist yet during
        /// OnLoadingRow.
        /// </summary>
        private void ConfigureRow(object sender, RoutedEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            this.GanttTable_SelectedTasksDrag(row);
        }

        #region public properties
		public bool CanUserReorderRows
		{
			get { return (bool)this.GetValue(CanUserReorderRowsProperty); }
			set { this.SetValue(CanUserReorderRowsProperty, value); }
		}

        /// <summary>
        /// A plain field with no change callback.
        /// </summary>
        public bool EnableDropAsChild
        {
            get { return _enableDropAsChild; }
            set { _enableDropAsChild = value; }
        }

        /// <summary>
        /// Looked up in the visual tree on first use and cached. While no parent is found it stays
        /// null, and the lookup is retried on each access.
        /// </summary>
        protected GanttControl GanttControl
        {
            get
            {
                if (_ganttControl == null)
                {
                    _ganttControl = this.FindParentOfType<GanttControl>();
                }

                return _ganttControl;
            }
        }

        public GanttResourcesCollection GanttResources
        {
            get { return (GanttResourcesCollection)this.GetValue(GanttResourcesProperty); }
            set { this.SetValue(GanttResourcesProperty, value); }
        }

        public bool IsDepLinesReadOnly
        {
            get { return (bool)this.GetValue(IsDepLinesReadOnlyProperty); }
            set { this.SetValue(IsDepLinesReadOnlyProperty, value); }
        }

        public bool IsEffortReadOnly
        {
            get { return (bool)this.GetValue(IsEffortReadOnlyProperty); }
            set { this.SetValue(IsEffortReadOnlyProperty, value); }
        }

        public bool IsProgressPercentReadOnly
        {
            get { return (bool)this.GetValue(IsProgressPercentReadOnlyProperty); }
            set { this.SetValue(IsProgressPercentReadOnlyProperty, value); }
        }

        public bool IsStartTimesReadOnly
        {
            get { return (bool)this.GetValue(IsStartTimesReadOnlyProperty); }
            set { this.SetValue(IsStartTimesReadOnlyProperty, value); }
        }
        #endregion
    }
}
