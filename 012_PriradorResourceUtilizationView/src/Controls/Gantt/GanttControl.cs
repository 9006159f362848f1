/*
 * Hosts a task grid (GanttTable) beside a time chart (GanttChart) and keeps the two in step. Table
 * scrolling is mirrored to the chart and re-aligned after a short debounce, and hovering a row in
 * either part tints the matching chart row. The time-scale headers and TimeBandWidth together
 * decide which two headers the ruler shows and which TimeScaleType drives rounding of edited
 * times. Outline edits (drag-and-drop, indent, outdent, delete) move Task objects between
 * Model.Tasks and ChildTasks lists through MoveGanttTaskIntoAnother, then re-point each
 * GanttTaskView's parent view. Printing snapshots the table or chart into a print canvas as a
 * bitmap, records the prior layout in a GridLayoutState and passes LargerY to the pager as its end
 * handler, while the constructor binds ItemsSource to Model and Model to TaskViews,
 * DependencyViews, GanttResources and WorkTimeSchedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Printing;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;


namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{

	/// <summary>
	/// Control for displaying tasks similar to MPP 
	/// </summary>
	/// <remarks />
	/// <![CDATA[
	/// <Controls:GanttControl ItemsSource="{Binding}"  />
	/// ]]>
	public sealed partial class GanttControl : ItemsControl
    {
	    /// <summary>
	    /// Raised by OnAfterPrint, which InvokeAfterPrintEvent calls after running its optional
	    /// callback.
	    /// </summary>
	    public event System.EventHandler AfterPrint;
	    /// <summary>
	    /// Raised through OnBeforeContextMenu, which copies the delegate to a local before the null
	    /// check so a handler removed between the check and the call cannot cause a null
	    /// invocation.
	    /// </summary>
	    internal event EventHandler<GanttContextMenuEventArgs> BeforeContextMenu;

        /// <summary>
        /// Callback type stored by the print pager as EndPrintHandler; LargerY matches it and
        /// receives the GridLayoutState passed as the tag.
        /// </summary>
        internal delegate void OnPrintEndHanlder(object tag);

        /// <summary>
        /// One-shot timer for the scroll re-alignment. PokeDelayedScroll replaces it on each table
        /// scroll and DoDelayedScroll clears it, both under lock(this), because the timer callback
        /// runs on a thread-pool thread rather than the UI thread.
        /// </summary>
        Timer delayedScrollTimer;
        /// <summary>
        /// Tasks currently selected in the table, kept in step by GanttTable_SelectedItemsChanged;
        /// its CollectionChanged handler pushes IsSelected onto the matching task views.
        /// </summary>
        ObservableCollection<Task> mySelectedTasks;
        /// <summary>
        /// Read-only wrapper over mySelectedTasks handed out by SelectedTasks, so callers see
        /// changes live but cannot edit the list.
        /// </summary>
        ReadOnlyObservableCollection<Task> myReadOnlySelectedTasks;
        /// <summary>
        /// Held here so a mode set before the template exists can be applied to the table later by
        /// SetupGanttTable.
        /// </summary>
        DataGridSelectionMode mySelectionMode;
        /// <summary>
        /// Found lazily by SetRowColor on first use as the first GanttTaskItemsControl below the
        /// chart, then reused.
        /// </summary>
        GanttTaskItemsControl taskItemsControl;
        GanttChart myGanttChart;
        GridSplitter myGanttSplitter;
        Canvas myPrintCanvas1;
        Canvas myPrintCanvas2;
        bool mySyncRowBackgrounds;
        TimeSpanHeaders myTimeSpanHeaders;
        Grid myTopGridContainer;
        /// <summary>
        /// Table row index currently tinted by the hover handlers, or -1 when none is; accessed
        /// through _lastMouseOverIndex.
        /// </summary>
        int myLastMouseOverIndex;
        /// <summary>
        /// DataGridRow last put into the MouseOver visual state by OnGanttChartMouseMove, so the
        /// next move can re-apply its template.
        /// </summary>
        DataGridRow myMouseOverRow;
        /// <summary>
        /// The Binding fields below are given item property paths in the constructor, such as "ID",
        /// "Name" and "StartTime"; IsTaskReadOnlyBinding starts as null.
        /// </summary>
        Binding myAssignedResourcesBinding;
        bool myAutoCalculateSummaryTaskTimes;
        bool myAutoCalculateSummaryTaskProgress;
        bool myCanShiftInProgressTasks;
        Binding myDependencyLineVisibilityBinding;
        Binding myDescriptionBinding;
        Binding myEffortBinding;
        FilterPanel myFilterPanel;
        NavigationPanel myNavigationPanel;
        GanttTable myGanttTable;
        Binding myIDBinding;
        Binding myIndentLevelBinding;
        Binding myIsTaskReadOnlyBinding;
        Binding myNameBinding;
        Binding myPredecessorIndicesBinding;
        Binding myPreferredStartTimeBinding;
        Binding myProgressPercentBinding;
        IEnumerable myResourceItemsSource;
        Binding myResourceNameBinding;
        Binding mySortOrderBinding;
        Binding myStartTimeBinding;
        Binding myToolTipContentBinding;

        /// <summary>
        /// Prepares the DataGrid column and row sizes for printing.
        /// </summary>
        void PrintFix(GanttTable dg)
        {
            // Auto (NaN) sizes are replaced with fixed values so the table has definite dimensions
            // when it is snapshotted; sizes that were already set explicitly are kept.
            if (double.IsNaN(dg.RowHeaderWidth))
            {
                dg.RowHeaderWidth = 20d;
            }
            foreach (var col in dg.Columns)
            {
                // Each column takes its DataGridColumnPrintWidth attached value, 100 unless
                // changed with SetDataGridColumnPrintWidth; LargerY later restores the widths
                // captured by CaptureLayoutState.
                col.Width = GetDataGridColumnPrintWidth(col);
            }
            if (double.IsNaN(dg.ColumnHeaderHeight))
            {
                dg.ColumnHeaderHeight = 30d;
            }
            if (double.IsNaN(dg.RowHeight))
            {
                dg.RowHeight = 25d;
            }
            // Forces a synchronous layout pass so the new sizes are measured before the caller
            // resizes the container and reads column ActualWidth values.
            dg.UpdateLayout();
        }

        /// <summary>
        /// Maps a header to the short scale used for the bottom row: Hours stays Hours and every
        /// other type becomes Days. A Custom header first takes its hint's EquivalentType, or Days
        /// without a hint, and that result is mapped the same way. Example: Weeks gives Days; a
        /// Custom header hinted as Hours gives Hours; one hinted as Months gives Days.
        /// </summary>
        TimeScaleType GetDefaultShortTimeScale(TimeScaleHeaderDefinition h)
        {
            var result = h.Type;
            if (result == TimeScaleType.Custom)
            {
                result = TimeScaleType.Days;
                if (h.CustomTimeScaleTypeHint != null)
                {
                    result = h.CustomTimeScaleTypeHint.EquivalentType;
                }
            }

            if (result != TimeScaleType.Hours)
            {
                if (result != TimeScaleType.Days)
                {
                    result = TimeScaleType.Days;
                }
            }
            return result;
        }

        /// <summary>
        /// Timer callback from PokeDelayedScroll. It runs on a pool thread, so it clears the timer
        /// reference under the lock and hands the real work to DoScrollVertical on the UI thread
        /// through the Dispatcher.
        /// </summary>
        void DoDelayedScroll(object tag)
        {
            lock (this)
            {
                delayedScrollTimer = null;
            }
            Dispatcher.BeginInvoke(DoScrollVertical);
        }

        /// <summary>
        /// Counts task views whose IsVisible equals Visibility.Visible, leaving hidden rows out;
        /// GetTablePrintHeight sizes the printed table from this count.
        /// </summary>
        int GetVisibleRowCount()
        {
            var count = 0;
            foreach (var view in TaskViews)
            {
                if (view.IsVisible == Visibility.Visible)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts the grid's items, reading Count directly when the source is an IList and
        /// otherwise enumerating it once.
        /// </summary>
        int GetNumberOfRowsInDataGrid(DataGrid dg)
        {
            var itemsSource = dg.ItemsSource;
            if (itemsSource is IList)
            {
                return (itemsSource as IList).Count;
            }
            var count = 0;
            foreach (var obj in itemsSource)
            {
                count++;
            }
            return count;
        }
        /// <summary>
        /// Prints the whole control as one image: the control is rendered into a bitmap, placed as
        /// the only child of PrintCanvas1 and queued with the control's DesiredSize as its size. No
        /// end handler or state is passed, so no layout is restored afterwards.
        /// </summary>
        internal void InternalPrint(PrintDocument pd)
        {
            var writeableBitmap = SilverlightWriteableBitmap.Create(this, new TranslateTransform());
            var image = new Image
            {
                Source = writeableBitmap
            };
            (PrintCanvas1).Children.Clear();
            (PrintCanvas1).Children.Add(image);
            Print(pd, new[]{PrintCanvas1}, new[]{DesiredSize}, null, null);
        }

        internal void InvokeAfterPrintEvent(OnPrintEndHanlder cb, object tag)
        {
            // The caller's end-of-print callback runs before AfterPrint is raised, so any layout
            // it restores is already in place when AfterPrint handlers run.
            if (cb != null)
            {
                cb(tag);
            }
            OnAfterPrint(EventArgs.Empty);
        }

        /// <summary>
        /// Rounds a time upward to the next boundary of the chosen option; a time already on a
        /// boundary is kept. In the 15- and 30-minute cases seconds and smaller parts are dropped,
        /// and None, Auto or any unknown option returns the input unchanged.
        /// </summary>
        DateTime RoundTime(DateTime orig, RoundToOptions roundingMethod)
        {
            var hour = orig.Hour;
            if (roundingMethod != RoundToOptions.None)
            {
                int minute;
                switch (roundingMethod)
                {
                    // Minutes 1 to 15 go to 15, 16 to 30 to 30, 31 to 45 to 45, and 46 to 59 roll
                    // to the next hour. Example: 10:07 becomes 10:15, 10:50 becomes 11:00, and
                    // 10:15:40 becomes 10:15:00 because seconds are not considered.
                    case RoundToOptions.FifteenMinutes:
                        minute = orig.Minute;
                        if (minute != 0)
                        {
                            if (minute <= 15)
                            {
                                minute = 15;
                            }
                            else if (minute <= 30)
                            {
                                minute = 30;
                            }
                            else if (minute <= 45)
                            {
                                minute = 45;
                            }
                            else if (minute <= 59)
                            {
                                minute = 0;
                                hour++;
                            }
                        }
                        else
                        {
                            minute = 0;
                        }
                        // Rolling past hour 23 wraps the hour to 0 and moves the date forward a
                        // day; example: 23:50 becomes 00:00 on the following day, with month and
                        // year ends handled by the DateTime addition.
                        if (hour > 23)
                        {
                            hour = 0;
                            orig += TimeSpan.FromDays(1.0);
                        }
                        // This DateTime constructor yields DateTimeKind.Unspecified whatever the
                        // Kind of the input.
                        return new DateTime(orig.Year, orig.Month, orig.Day, hour, minute, 0);
                    // Same upward rule at half-hour steps: 10:01 to 10:30 become 10:30, 10:31 to
                    // 10:59 become 11:00, and 23:31 rolls to midnight of the next day.
                    case RoundToOptions.ThirtyMinutes:
                        {
                            var minute2 = orig.Minute;
                            if (minute2 != 0)
                            {
                                if (minute2 <= 30)
                                {
                                    minute2 = 30;
                                }
                                else if (minute2 <= 59)
                                {
                                    minute2 = 0;
                                    hour++;
                                }
                            }
                            else
                            {
                                minute2 = 0;
                            }
                            if (hour > 23)
                            {
                                hour = 0;
                                orig += TimeSpan.FromDays(1.0);
                            }
                            return new DateTime(orig.Year, orig.Month, orig.Day, hour, minute2, 0);
                        }
                    // Truncates to the hour and adds an hour only if that lost something: 10:00:00
                    // stays, 10:00:01 becomes 11:00. Adding the hour as a TimeSpan lets 23:xx
                    // cross into the next day.
                    case RoundToOptions.Hour:
                        {
                            var dateTime = new DateTime(orig.Year, orig.Month, orig.Day, hour, 0, 0);
                            if (dateTime >= orig)
                            {
                                return dateTime;
                            }
                            return dateTime + TimeSpan.FromHours(1.0);
                        }
                    case RoundToOptions.Day:
                        // orig.Date is not earlier than orig only at exact midnight, so any other
                        // time moves to the next midnight; example: 14:30 becomes 00:00 of the
                        // following day.
                        if (orig.Date >= orig)
                        {
                            return orig.Date;
                        }
                        return orig.Date + TimeSpan.FromDays(1.0);
                    default:
                        return orig;
                }
            }
            return orig;
        }
        /// <summary>
        /// Runs when definitions are added, removed or replaced in the current TimeScaleHeaders
        /// collection: the shown headers are recomputed first, then the schedule is re-applied so
        /// newly added definitions also receive WorkTimeSchedule.
        /// </summary>
        void TimeBandHeadersCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            HandleHeaderCollectionChange();
            ApplyWorkTimeScheduleToHeaders();
        }
	    internal void GanttTable_ScrollChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
	    {
	        // Handler for the table's vertical ScrollBar.ValueChanged, wired in
	        // GanttDGControlSwitchesToCollapsed. It trims the bar's range, copies the new offset
	        // straight to the chart's vertical ScrollViewer, then schedules a position re-check
	        // 100 ms later through PokeDelayedScroll.
	        if (GanttChart != null && GanttChart.VerticalScrollViewerElement != null)
	        {
	            GanttDGRowScrollChanged(sender as ScrollBar);
	            GanttChart.VerticalScrollViewerElement.ScrollToVerticalOffset(e.NewValue);
	            if (DataGridScrollPrepForDelay())
	            {
	                PokeDelayedScroll();
	            }
	        }
	    }
        /// <summary>
        /// Property-changed callback for TimeScaleHeaders: moves the CollectionChanged subscription
        /// from the old collection to the new one so edits to a replaced collection no longer reach
        /// this control, then recomputes the shown headers for the new set.
        /// </summary>
        static void TimeBandHeadersPropertyChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ganttControl = d as GanttControl;
            var timeScaleHeaderDefinitions = e.OldValue as TimeScaleHeaderDefinitions;
            if (timeScaleHeaderDefinitions != null)
            {
                timeScaleHeaderDefinitions.CollectionChanged -= ganttControl.TimeBandHeadersCollectionChanged;
            }
            timeScaleHeaderDefinitions = e.NewValue as TimeScaleHeaderDefinitions;
            if (timeScaleHeaderDefinitions != null)
            {
                timeScaleHeaderDefinitions.CollectionChanged += ganttControl.TimeBandHeadersCollectionChanged;
            }
            ganttControl.HandleHeaderCollectionChange();
        }
        /// <summary>
        /// First print stage for the table. It captures the current layout unless a state is passed
        /// in, marks it auto-sized so LargerY knows to restore it, enlarges the table and its
        /// container cell to fit every column and visible row, and snapshots the table into
        /// PrintCanvas2. Printing is queued only when resetTopGridContainer is true; either way the
        /// state is returned for a later stage.
        /// </summary>
        internal GridLayoutState LargerX(PrintDocument pd, bool resetTopGridContainer, GridLayoutState info)
        {
            var ganttTable = GanttTable;
            var layoutState = info;
            if(layoutState==null)
            {
                layoutState = CaptureLayoutState(ganttTable);
            }
            layoutState.SetAutoSized(true);
            PrintFix(ganttTable);
            // Row 1 and column 0 of TopGridContainer are sized from the table; this runs after
            // PrintFix so GetTablePrintWidth sums column ActualWidth values already laid out at
            // their print widths.
            TopGridContainer.RowDefinitions[1].Height = new GridLength(GetTablePrintHeight(ganttTable));
            TopGridContainer.ColumnDefinitions[0].Width = new GridLength(GetTablePrintWidth(ganttTable));
            // Layout is forced again so the bitmap below reflects the enlarged sizes rather than
            // the on-screen ones.
            TopGridContainer.UpdateLayout();
            var image = new Image
            {
                Source = SilverlightWriteableBitmap.Create(ganttTable, new TranslateTransform())
            };
            PrintCanvas2.Children.Clear();
            PrintCanvas2.Children.Add(image);
            if (resetTopGridContainer)
            {
	            // LargerY is passed as the end handler together with layoutState, so the container
	            // and table sizes captured earlier are put back after printing.
	            Print(pd, new[] {PrintCanvas2}, new[] {ganttTable.DesiredSize}, LargerY, layoutState);
            }
            return layoutState;
        }
        /// <summary>
        /// Debounces the scroll re-alignment: each call disposes any pending timer and starts a
        /// fresh one-shot of 100 ms (a period of -1 disables repeats), so DoDelayedScroll runs
        /// once, 100 ms after the last scroll in a burst. Nothing is scheduled while the table does
        /// not exist.
        /// </summary>
        void PokeDelayedScroll()
        {
            if (GetGanttDG() != null)
            {
                lock (this)
                {
                    // Any exception from disposing the old timer is swallowed so that the
                    // replacement timer is still created.
                    try
                    {
                        if (delayedScrollTimer != null)
                        {
                            delayedScrollTimer.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    delayedScrollTimer = new Timer(DoDelayedScroll, null, 100, -1);
                }
            }
        }

        /// <summary>
        /// Records the sizes the print stages change so LargerY can put them back: the container's
        /// row 1 height and column 0 width, the table's RowHeaderWidth, ColumnHeaderHeight and
        /// RowHeight (stored under the names RowOffset, ScrollOffset and ZoomFactor), and each
        /// column's Width in column order.
        /// </summary>
        GridLayoutState CaptureLayoutState(GanttTable table)
        {
            var layoutState = new GridLayoutState();
            layoutState.SetHeaderHeight(TopGridContainer.RowDefinitions[1].Height);
            layoutState.SetChartWidth(TopGridContainer.ColumnDefinitions[0].Width);
            layoutState.SetRowOffset(table.RowHeaderWidth);
            layoutState.SetScrollOffset(table.ColumnHeaderHeight);
            layoutState.SetZoomFactor(table.RowHeight);
            layoutState.SetColumnWidths(new List<DataGridLength>());
            // Widths are stored by position and LargerY restores them by the same index, so the
            // column set must not change between capture and restore.
            foreach (var column in table.Columns)
            {
                layoutState.GetColumnWidths().Add(column.Width);
            }
            return layoutState;
        }

        /// <summary>
        /// Sets TimeBandWidth after adjusting it. The first header's unit, converted into bands of
        /// the current TimeScaleType, must reach MinTimeBandWidthForHeaderVisibility, so the width
        /// is raised if needed; it is then clamped to TimeBandWidthMinimum and
        /// TimeBandWidthMaximum, so the maximum wins over header visibility and the TimeBandWidth
        /// callback does not throw.
        /// </summary>
        internal void SetTimeBandWidthWithinLimits(double timeBandWidth)
        {
            // First() throws InvalidOperationException on an empty TimeScaleHeaders, so at least
            // one definition is needed here.
            var firstHeader = TimeScaleHeaders.First();
            var type = firstHeader.Type;
            var units = 1;
            if (type == TimeScaleType.Custom)
            {
                // A Custom header needs its hint to convert units; without one the call fails with
                // ArgumentNullException before TimeBandWidth is touched.
                if (firstHeader.CustomTimeScaleTypeHint == null)
                {
                    throw new ArgumentNullException("TimeScaleHeaderDefinition.CustomTimeScaleTypeHint");
                }
                type = firstHeader.CustomTimeScaleTypeHint.EquivalentType;
                units = firstHeader.CustomTimeScaleTypeHint.EquivalentUnits;
            }
            var intervals = TimeScaleCalculator.ConvertYearMonthScaleUnits(this.TimeScaleType, type, units);
            // Example: if the conversion returns 7 and the requested width is 1, one header unit
            // would be 7 wide; with the default visibility minimum of 10 the width becomes 10 / 7
            // ≈ 1.43, which then passes the default 0.5 to 100 clamp unchanged.
            if (intervals * timeBandWidth < MinTimeBandWidthForHeaderVisibility)
            {
                timeBandWidth = MinTimeBandWidthForHeaderVisibility / intervals;
            }
            if (timeBandWidth < TimeBandWidthMinimum)
            {
                timeBandWidth = TimeBandWidthMinimum;
            }
            if (timeBandWidth > TimeBandWidthMaximum)
            {
                timeBandWidth = TimeBandWidthMaximum;
            }
            TimeBandWidth = timeBandWidth;
        }

        /// <summary>
        /// End handler for the print stages, called with the GridLayoutState they returned. A
        /// frozen state (from PrintGanttChart) makes the chart re-adjust its anchor time; an
        /// auto-sized state (from LargerX) restores the container row and column sizes, the table's
        /// header sizes and row height, and each column width captured by CaptureLayoutState.
        /// </summary>
        internal void LargerY(object tag)
        {
            var o = tag as GridLayoutState;
            if (o.IsFrozen())
            {
                GanttChart.AdjustAnchorTimeDueToWindowSizeChange();
            }
            if (o.IsAutoSized())
            {
                TopGridContainer.RowDefinitions[1].Height = o.GetHeaderHeight();
                TopGridContainer.ColumnDefinitions[0].Width = o.GetChartWidth();
                DataGrid ganttTable = GetGanttDG();
                ganttTable.RowHeaderWidth = o.GetRowOffset();
                for (var i = 0; i < ganttTable.Columns.Count; i++)
                {
                    // Captured widths are matched to columns by index, relying on the table having
                    // the same columns as when the state was taken.
                    ganttTable.Columns[i].Width = o.GetColumnWidths()[i];
                }
                ganttTable.ColumnHeaderHeight = o.GetScrollOffset();
                ganttTable.RowHeight = o.GetZoomFactor();
                // A final layout pass applies the restored sizes immediately instead of at the
                // next layout cycle.
                ganttTable.UpdateLayout();
            }
        }

	    /// <summary>
	    /// Print width of the table: a fixed 101 plus each column's laid-out ActualWidth. Example:
	    /// three columns at the default print width of 100 give 101 + 300 = 401.
	    /// </summary>
	    double GetTablePrintWidth(DataGrid table)
	    {
	        var width = 101.0;
	        foreach (var columnBase in table.Columns)
	        {
	            width += columnBase.ActualWidth;
	        }
	        return width;
	    }

        /// <summary>
        /// Static callback that forwards to the instance's OnWorkTimeScheduleChanged.
        /// </summary>
        static void OnWorkTimeSchedulePropertyChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
        {
            (d as GanttControl).OnWorkTimeScheduleChanged();
        }

        /// <summary>
        /// Print stage for the chart. It marks the state frozen so LargerY re-adjusts the chart's
        /// anchor time afterwards, stretches the chart's print content to its print height and
        /// snapshots it into PrintCanvas1. Like LargerX it queues printing only when asked, creates
        /// a new state when none is passed, and returns the state for the next stage.
        /// </summary>
        internal GridLayoutState PrintGanttChart(PrintDocument pd, bool print, GridLayoutState info)
        {
            UIElement chartContent = GanttChart.PrintContent;
            var layoutState = info;
            if (layoutState == null)
            {
                layoutState = new GridLayoutState();
            }
            layoutState.SetFrozen(true);
            // The height is set and layout forced before the bitmap is taken, so the snapshot
            // reflects GetPrintContentHeight rather than the current on-screen height.
            GanttChart.PrintContent.Height = GanttChart.GetPrintContentHeight();
            GanttChart.PrintContent.UpdateLayout();
            var image = new Image
            {
                Source = SilverlightWriteableBitmap.Create(chartContent, new TranslateTransform())
            };
            PrintCanvas1.Children.Clear();
            PrintCanvas1.Children.Add(image);
            if (print)
            {
                Print(pd, new[] {PrintCanvas1}, new[] {chartContent.DesiredSize}, LargerY, layoutState);
            }
            return layoutState;
        }

	    double GetTablePrintHeight(DataGrid table)
	    {
	        // Print height from the visible row count: 45 + rows × 19.5 + 30. Example: 10 visible
	        // rows give 45 + 195 + 30 = 270.
	        return 45.0 + (GetVisibleRowCount() * 19.5) + 30.0;
	    }
	    /// <summary>
	    /// Rejects values outside TimeBandWidthMinimum to TimeBandWidthMaximum by throwing, then
	    /// recomputes the shown headers, since header visibility depends on the band width. With
	    /// the default limits 0.4 or 120 throws and 25 recomputes; SetTimeBandWidthWithinLimits
	    /// clamps first to stay inside the range.
	    /// </summary>
	    static void TimeBandWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	    {
	        var ganttControl = d as GanttControl;
	        if ((double)e.NewValue < ganttControl.TimeBandWidthMinimum)
	        {
	            throw new Exception("GanttControl.TimeBandWidth cannot be less than " + ganttControl.TimeBandWidthMinimum.ToString() + ".");
	        }
	        if ((double)e.NewValue > ganttControl.TimeBandWidthMaximum)
	        {
	            throw new Exception("GanttControl.TimeBandWidth cannot be greater than " + ganttControl.TimeBandWidthMaximum.ToString() + ".");
	        }
	        ganttControl.HandleHeaderCollectionChange();
	    }
	    /// <summary>
	    /// Copies the control's WorkTimeSchedule onto every header definition through its
	    /// dependency property; called after schedule changes and after header collection edits.
	    /// </summary>
	    void ApplyWorkTimeScheduleToHeaders()
	    {
	        foreach (var timeScaleHeaderDefinition in TimeScaleHeaders)
	        {
	            timeScaleHeaderDefinition.SetValue(TimeScaleHeaderDefinition.WorkTimeScheduleProperty, WorkTimeSchedule);
	        }
	    }
        /// <summary>
        /// Returns RoundTimeEditsTo unless it is Auto; then the option follows TimeScaleType: Hours
        /// gives no rounding, Days gives 15 minutes, and Weeks, Months and Years give whole days.
        /// Any other scale falls through and returns Auto itself, which RoundTime treats as no
        /// rounding.
        /// </summary>
        internal RoundToOptions GetRoundToOptionsAfterPossibleAutoCalculate()
        {
            if (this.RoundTimeEditsTo != RoundToOptions.Auto)
            {
                return this.RoundTimeEditsTo;
            }
            var roundTimeEditsTo = this.RoundTimeEditsTo;
            switch (this.TimeScaleType)
            {
                case TimeScaleType.Hours:
                    return RoundToOptions.None;
                case TimeScaleType.Days:
                    return RoundToOptions.FifteenMinutes;
                case TimeScaleType.Weeks:
                    return RoundToOptions.Day;
                case TimeScaleType.Months:
                    return RoundToOptions.Day;
                case TimeScaleType.Years:
                    return RoundToOptions.Day;
            }
            return roundTimeEditsTo;
        }
        /// <summary>
        /// A header is shown when one of its units, measured in bands of enteringScale and
        /// multiplied by TimeBandWidth, is at least MinTimeBandWidthForHeaderVisibility wide.
        /// Example: with a band width of 25 and a unit of 1 band, 25 ≥ 10 shows the header; at a
        /// band width of 2 the unit must span at least 5 bands. Custom headers use their hint's
        /// type and unit count and throw without a hint.
        /// </summary>
        internal bool TimeScaleVisible(TimeScaleHeaderDefinition timeScaleHeaderDefintion, TimeScaleType enteringScale)
        {
            var type = timeScaleHeaderDefintion.Type;
            var units = 1;
            if (type == TimeScaleType.Custom)
            {
                if (timeScaleHeaderDefintion.CustomTimeScaleTypeHint == null)
                {
                    throw new ArgumentNullException("TimeScaleHeaderDefinition.CustomTimeScaleTypeHint");
                }
                type = timeScaleHeaderDefintion.CustomTimeScaleTypeHint.EquivalentType;
                units = timeScaleHeaderDefintion.CustomTimeScaleTypeHint.EquivalentUnits;
            }
            var bandWidth = TimeScaleCalculator.ConvertYearMonthScaleUnits(enteringScale, type, units) * TimeBandWidth;
            if (bandWidth < MinTimeBandWidthForHeaderVisibility)
            {
                return false;
            }
            return true;
        }
        void OnAfterPrint(EventArgs e)
        {
            if (this.AfterPrint != null)
            {
                this.AfterPrint(this, e);
            }
        }
	    internal void OnBeforeContextMenu(GanttContextMenuEventArgs e)
	    {
	        var eventHandler = BeforeContextMenu;
	        if (eventHandler != null)
	        {
	            eventHandler(this, e);
	        }
	    }

	    /// <summary>
	    /// Chooses which headers the time ruler shows and which scale drives the chart. The last
	    /// (bottom) definition fixes the short scale through GetDefaultShortTimeScale; headers are
	    /// then walked from bottom to top and the first two passing TimeScaleVisible are kept,
	    /// bottom one at index 0. With the constructor's Weeks/Days pair the scale is Days, Days is
	    /// kept, and Weeks is kept only if a week is wide enough at the current band width.
	    /// </summary>
	    void HandleHeaderCollectionChange()
        {
            var timeScaleHeaders = this.TimeScaleHeaders;
            TimeScaleHeaderDefinitions timeScaleHeaderDefinitions = new TimeScaleHeaderIndexedCollection();
            // With no definitions, BottomTwoHeaders is cleared and TimeScaleType keeps its
            // previous value.
            if (timeScaleHeaders.Count <= 0)
            {
                base.SetValue(BottomTwoHeadersProperty, null);
                return;
            }
            var lastIndex = timeScaleHeaders.Count - 1;
            var bottomScaleType = this.GetDefaultShortTimeScale(timeScaleHeaders[lastIndex]);
            if (timeScaleHeaders != null)
            {
                for (var i = lastIndex; i >= 0; i--)
                {
                    if (TimeScaleVisible(timeScaleHeaders[i], bottomScaleType))
                    {
                        timeScaleHeaderDefinitions.Add(timeScaleHeaders[i]);
                        if (timeScaleHeaderDefinitions.Count == 2)
                        {
                            break;
                        }
                    }
                }
            }
            // BottomTwoHeaders is replaced only when its contents differ, so a recomputation with
            // the same result raises no property change for bindings on it.
            if (!TimeScaleHeaderDefinitions.IsContentEqual((base.GetValue(BottomTwoHeadersProperty) as TimeScaleHeaderDefinitions), timeScaleHeaderDefinitions))
            {
                base.SetValue(BottomTwoHeadersProperty, timeScaleHeaderDefinitions);
            }
            // TimeScaleType is updated after BottomTwoHeaders, and every definition, shown or not,
            // is given the same scale.
            this.TimeScaleType = bottomScaleType;
            foreach (var timeScaleHeaderDefinition in timeScaleHeaders)
            {
                timeScaleHeaderDefinition.TimeScaleType = bottomScaleType;
            }
        }

        /// <summary>
        /// Raises TemplateApplied; OnApplyTemplate calls this last, after every template part has
        /// been fetched.
        /// </summary>
        void OnTemplateApplied()
        {
            if (this.TemplateApplied != null)
            {
                this.TemplateApplied(this, EventArgs.Empty);
            }
        }
        void StopPrintUIFromSettingItselfUnselectable(bool value)
        {
        }
	    /// <summary>
	    /// Starts a print job. A PrintController holds the options, this control and a new
	    /// PrintDocument, and a one-shot 2000 ms timer calls its OnTimerElapsed. The controller
	    /// handles the document's BeginPrint event, Print(string.Empty) starts the job with an
	    /// empty document name, and IsLayoutPending is raised after that call returns.
	    /// </summary>
	    internal void BeginPrint(PrintOptions options)
	    {
	        var controller = new PrintController
	        {
	            Options = options, 
                OwnerControl = this, 
                Document = new PrintDocument(),
                IsPrintStarted = false, 
                IsLayoutPending = false,
	            LayoutTimer = null
	        };
	        controller.LayoutTimer = new Timer(controller.OnTimerElapsed, null, 2000, -1);
	        controller.Document.BeginPrint += new EventHandler<BeginPrintEventArgs>(controller.OnBeginPrint);
	        controller.Document.Print(string.Empty);
	        controller.IsLayoutPending = true;
	    }

        /// <summary>
        /// Attaches a PrintPager to the document rather than printing directly: the pager starts on
        /// the first canvas with all offsets and page sizes at zero, and its PrintPage and EndPrint
        /// handlers do the work when the document raises those events, with cb and tag handed over
        /// as its end handler and state. The first canvas must have at least one child, since its
        /// first child is read here, and each call adds another pair of handlers to pd.
        /// </summary>
        internal void Print(PrintDocument pd, Canvas[] cs, Size[] cdss, OnPrintEndHanlder cb, object tag)
        {
            var pager = new PrintPager
            {
                PageCanvases = cs,
                PageSizes = cdss,
                EndPrintHandler = cb,
                PrintState = tag,
                OwnerControl = this,
                VerticalOffset = 0.0,
                PageHeight = 0.0,
                HorizontalOffset = 0.0,
                PageWidth = 0.0,
                PageIndex = 0
            };
            pager.CurrentVisual = pager.PageCanvases[pager.PageIndex].Children[0];
            pd.PrintPage += new EventHandler<PrintPageEventArgs>(pager.OnPrintPage);
            pd.EndPrint += new EventHandler<EndPrintEventArgs>(pager.OnEndPrint);
        }

        /// <summary>
        /// Rounds an edited time with the effective option from
        /// GetRoundToOptionsAfterPossibleAutoCalculate.
        /// </summary>
        internal DateTime RoundTime(DateTime orig)
        {
            return RoundTime(orig, GetRoundToOptionsAfterPossibleAutoCalculate());
        }
        /// <summary>
        /// Rounds a span by anchoring it at today's midnight, rounding that moment and subtracting
        /// midnight again. Example with 15-minute rounding: 1:07 becomes today 01:07, rounds to
        /// 01:15 and returns 1:15; 23:55 rounds into the next day and returns one day exactly.
        /// </summary>
        internal TimeSpan RoundTimeSpan(TimeSpan from0date)
        {
            var today = DateTime.Today;
            var dateTime = today + from0date;
            return RoundTime(dateTime, GetRoundToOptionsAfterPossibleAutoCalculate()) - today;
        }
        /// <summary>
        /// Aligns the chart with the table after scrolling: it takes the first visible table row
        /// and the chart bar bound to the same data item, compares their vertical positions
        /// relative to this control, and scrolls the chart by the difference. Example: a row at y =
        /// 120 and a bar at y = 132 add 12 to the chart's vertical offset; differences of 3 or less
        /// are ignored.
        /// </summary>
        void DoScrollVertical()
        {
            if (DataGridScrollPrepForDelay())
            {
                var dataGridRow = GetGanttDG().FirstVisibleRow;
                if (dataGridRow != null)
                {
                    var o = dataGridRow.TransformToVisual(this).Transform(new Point(0.0, 0.0));
                    var y = o.Y;
                    if (dataGridRow.DataContext != null)
                    {
                        var offset = Find(dataGridRow.DataContext).TransformToVisual(this).Transform(new Point(0.0, 0.0)).Y - y;
                        if (offset != 0.0 && Math.Abs(offset) > 3.0)
                        {
                            var scrollViewerElement = GanttChart.VerticalScrollViewerElement;
                            scrollViewerElement.ScrollToVerticalOffset(scrollViewerElement.VerticalOffset + offset);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keeps the table's scroll range in step with the chart. extraHeight is the chart's
        /// scrolling content height minus the table scrollbar's height; the bar's Maximum is raised
        /// to it when lower and pulled back to it when more than 5 above. Example: with extraHeight
        /// 400, a Maximum of 380 becomes 400, 403 stays, and 410 becomes 400.
        /// </summary>
        void GanttDGRowScrollChanged(ScrollBar verticalScrollBar)
        {
            if (GanttTable == null)
            {
                return;
            }
            var extraHeight = GanttChart.ScrollingContentControl.ActualHeight - GanttTable.VerticalScrollBar.ActualHeight;
            if (verticalScrollBar.Maximum < extraHeight)
            {
                verticalScrollBar.Maximum = extraHeight;
            }
            if (verticalScrollBar.Maximum > extraHeight + 5.0)
            {
                verticalScrollBar.Maximum = extraHeight;
            }
        }

        /// <summary>
        /// Gets the time scale type that corresponds to the closest time scale definition.
        /// </summary>
        public TimeScaleType TimeScaleType
        {
            get
            {
                // Set privately by HandleHeaderCollectionChange to the bottom header's short
                // scale; SetTimeBandWidthWithinLimits and
                // GetRoundToOptionsAfterPossibleAutoCalculate read it.
                return (TimeScaleType)base.GetValue(TimeScaleTypeProperty);
            }
            private set
            {
                base.SetValue(TimeScaleTypeProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets time band width of the GanttChart.  This defines the zoom level of the chart.
        /// </summary>
        public double TimeBandWidth
        {
            get
            {
                return (double)base.GetValue(TimeBandWidthProperty);
            }
            set
            {
                // The change runs inside an UpdateScope, as the outline edits do;
                // TimeBandWidthPropertyChanged then validates the value and recomputes the shown
                // headers.
                using (new UpdateScope())
                {
                    base.SetValue(TimeBandWidthProperty, value);
                }
            }
        }

        /// <summary>
        /// Starting limits for TimeBandWidth; the registered TimeBandWidth default of 25 lies
        /// between them.
        /// </summary>
        const double TimeBandWidthMinimum_Default = 0.5;
        const double TimeBandWidthMaximum_Default = 100;

        /// <summary>
        /// Gets or sets the maximum allowable TimeBandWidth.
        /// </summary>
        public double TimeBandWidthMaximum
        {
            get
            {
                return myTimeBandWidthMaximum;
            }
            set
            {
                // Setting the current value again does nothing; otherwise a value below
                // TimeBandWidthMinimum throws, so to set a maximum below the current minimum,
                // lower the minimum first.
                if (myTimeBandWidthMaximum != value)
                {
                    if (value < TimeBandWidthMinimum)
                    {
                        throw new Exception("GanttControl.TimeBandWidthMaximum cannot be less than the TimeBandWidthMinimum value.");
                    }
                    myTimeBandWidthMaximum = value;
                }
            }
        }
        /// <summary>
        /// Gets or sets the minimum allowable TimeBandWidth.
        /// </summary>
        public double TimeBandWidthMinimum
        {
            get
            {
                return myTimeBandWidthMinimum;
            }
            set
            {
                if (myTimeBandWidthMinimum != value)
                {
                    // Values below 0.05 throw; an unchanged value skips the check.
                    if (value < 0.05)
                    {
                        throw new Exception("GanttControl.TimeBandWidthMinimum cannot be less than 0.05.");
                    }
                    myTimeBandWidthMinimum = value;
                }
            }
        }

        double myTimeBandWidthMinimum = TimeBandWidthMinimum_Default;
        double myTimeBandWidthMaximum = TimeBandWidthMaximum_Default;

        /// <summary>
        /// Gets or sets the minimum allowable width in pixels of a time scale before its header is hidden.
        /// </summary>
        public double MinTimeBandWidthForHeaderVisibility
        {
            get
            {
                return myMinTimeBandWidthForHeaderVisibility;
            }
            set
            {
                // Values below 10 throw; TimeScaleVisible and SetTimeBandWidthWithinLimits read
                // this limit.
                if (value < 10.0)
                {
                    throw new Exception("MinTimeBandWidthForHeaderVisibility cannot be less than 10.");
                }
                myMinTimeBandWidthForHeaderVisibility = value;
            }
        }
        /// <summary>
        /// Gets the bottom two headers that will be used for the time ruler control of the GanttChart.
        /// The bottom two headers are calculated based on the TimeScaleHeaders property setting and the
        /// current value of the TimeBandWidth property.
        /// </summary>
        public TimeScaleHeaderDefinitions BottomTwoHeaders
        {
            get
            {
                // Filled by HandleHeaderCollectionChange with at most two definitions, the
                // bottom-most visible one at index 0, and set to null when TimeScaleHeaders is
                // empty.
                return base.GetValue(BottomTwoHeadersProperty) as TimeScaleHeaderDefinitions;
            }
        }
        /// <summary>
        /// Gets or sets the ControlTemplate for the chart’s items.
        /// </summary>
        public ControlTemplate ChartItemsContainerTemplate
        {
            get
            {
                return base.GetValue(ChartItemsContainerTemplateProperty) as ControlTemplate;
            }
            set
            {
                base.SetValue(ChartItemsContainerTemplateProperty, value);
            }
        }
        /// <summary>
        /// Gets the height of the grid header.
        /// </summary>
        public double ComputedGridHeaderHeight
        {
            get
            {
                return (double)base.GetValue(ComputedGridHeaderHeightProperty);
            }
            internal set
            {
                base.SetValue(ComputedGridHeaderHeightProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the DataGrid’s Background.
        /// </summary>
        public Brush DataGridBackground
        {
            get
            {
                return (Brush)base.GetValue(DataGridBackgroundProperty);
            }
            set
            {
                base.SetValue(DataGridBackgroundProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the Style that is applied to the visual DataGridColumnHeader for the DataGrid.
        /// </summary>
        public Style DataGridColumnHeaderStyle
        {
            get
            {
                return (Style)base.GetValue(DataGridColumnHeaderStyleProperty);
            }
            set
            {
                base.SetValue(DataGridColumnHeaderStyleProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the Style that is applied to the DataGrid.
        /// </summary>
        public Style DataGridStyle
        {
            get
            {
                return (Style)base.GetValue(DataGridStyleProperty);
            }
            set
            {
                base.SetValue(DataGridStyleProperty, value);
            }
        }
        /// <summary>
        /// Gets the internal GanttChart element.
        /// </summary>
        /// <remarks>
        /// You should not need to set the properties or call the methods of the internal GanttChart element directly.
        /// Doing so may cause unnecessary layout refreshes for the parent GanttControl.
        /// </remarks>
        public GanttChart GanttChart
        {
            get
            {
                // Set from the "GanttChart" template part in OnApplyTemplate; the print, scroll
                // and hover methods use it, so they need the template applied first.
                return myGanttChart;
            }
            private set
            {
                myGanttChart = value;
            }
        }
        /// <summary>
        /// Gets or sets the background color of the time axis (time ruler).
        /// </summary>
        public Brush GanttChartHeaderBackground
        {
            get
            {
                return (Brush)base.GetValue(GanttChartHeaderBackgroundProperty);
            }
            set
            {
                base.SetValue(GanttChartHeaderBackgroundProperty, value);
            }
        }
        /// <summary>
        /// Gets the GridSplitter control that can be used to resize the DataGrid and GanttChart portions of the GanttControl.
        /// </summary>
        public GridSplitter GanttSplitter
        {
            get
            {
                // Set from the "GanttSplitter" template part in OnApplyTemplate; null before the
                // template is applied.
                return myGanttSplitter;
            }
            private set
            {
                myGanttSplitter = value;
            }
        }
        /// <summary>
        /// Gets or sets whether the Effort column in the task grid is read only.  This overrides the IsReadOnly setting.
        /// </summary>
        public bool IsEffortReadOnly
        {
            get
            {
                return (bool)base.GetValue(IsEffortReadOnlyProperty);
            }
            set
            {
                base.SetValue(IsEffortReadOnlyProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets whether the ProgressPercent column in the task grid is read only.  This overrides the IsReadOnly setting.
        /// </summary>
        public bool IsProgressPercentReadOnly
        {
            get
            {
                return (bool)base.GetValue(IsProgressPercentReadOnlyProperty);
            }
            set
            {
                base.SetValue(IsProgressPercentReadOnlyProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets whether or not the task grid is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return (bool)base.GetValue(IsReadOnlyProperty);
            }
            set
            {
                base.SetValue(IsReadOnlyProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets whether the StartTime and EndTime columns in the task grid are read only.  This overrides the IsReadOnly setting.
        /// </summary>
        public bool IsStartTimesReadOnly
        {
            get
            {
                return (bool)base.GetValue(IsStartTimesReadOnlyProperty);
            }
            set
            {
                base.SetValue(IsStartTimesReadOnlyProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets a Brush that will be applied as the background of the control. 
        /// </summary>
        public Brush NonWorkingTimeBackground
        {
            get
            {
                return (Brush)base.GetValue(NonWorkingTimeBackgroundProperty);
            }
            set
            {
                base.SetValue(NonWorkingTimeBackgroundProperty, value);
            }
        }

        internal Canvas PrintCanvas1
        {
            get
            {
                // Holds the bitmaps placed by InternalPrint and PrintGanttChart; set from the
                // "printCanvas1" template part.
                return myPrintCanvas1;
            }
            set
            {
                myPrintCanvas1 = value;
            }
        }

        internal Canvas PrintCanvas2
        {
            get
            {
                // Holds the table bitmap placed by LargerX; set from the "printCanvas2" template
                // part.
                return myPrintCanvas2;
            }
            set
            {
                myPrintCanvas2 = value;
            }
        }
        /// <summary>
        /// Gets or sets the rounding setting to use when a scheduled item time is edited by a user.
        /// </summary>
        public RoundToOptions RoundTimeEditsTo
        {
            get
            {
                // Auto, the registered default, defers to
                // GetRoundToOptionsAfterPossibleAutoCalculate, which picks rounding from
                // TimeScaleType.
                return (RoundToOptions)base.GetValue(RoundTimeEditsToProperty);
            }
            set
            {
                base.SetValue(RoundTimeEditsToProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the height of the rows of the GanttControl.
        /// </summary>
        public double RowHeight
        {
            get
            {
                return (double)base.GetValue(RowHeightProperty);
            }
            set
            {
                base.SetValue(RowHeightProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the Style that is applied to the ScrollBars used in the GanttControl.
        /// </summary>
        public Style ScrollBarStyle
        {
            get
            {
                return (Style)base.GetValue(ScrollBarStyleProperty);
            }
            set
            {
                base.SetValue(ScrollBarStyleProperty, value);
            }
        }
        /// <summary>
        /// Gets a collection of visual display settings for arbitrary points in time. 
        /// </summary>
        public ObservableCollection<SpecialLineInfo> SpecialLineInfos
        {
            get
            {
                // The constructor assigns an empty collection and the setter is internal, so
                // outside code edits the collection instead of replacing it.
                return (ObservableCollection<SpecialLineInfo>)base.GetValue(SpecialLineInfosProperty);
            }
            internal set
            {
                base.SetValue(SpecialLineInfosProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets whether or not the LastRowBackground from the bottom TimeScaleHeader should be applied as the row background of the DataGrid.
        /// </summary>
        public bool SyncRowBackgrounds
        {
            get
            {
                return mySyncRowBackgrounds;
            }
            set
            {
                mySyncRowBackgrounds = value;
            }
        }
        /// <summary>
        /// Gets or sets a collection of definitions for the time scale headers displayed in the ruler (HeaderPresenter) of the GanttChart.
        /// </summary>
        public TimeScaleHeaderDefinitions TimeScaleHeaders
        {
            get
            {
                // Assigning a new collection fires TimeBandHeadersPropertyChanged, which moves the
                // CollectionChanged subscription and recomputes the shown headers.
                return base.GetValue(TimeScaleHeadersProperty) as TimeScaleHeaderDefinitions;
            }
            set
            {
                base.SetValue(TimeScaleHeadersProperty, value);
            }
        }
        TimeSpanHeaders SpanHeaders
        {
            get
            {
                return myTimeSpanHeaders;
            }
            set
            {
                myTimeSpanHeaders = value;
            }
        }
        /// <summary>
        /// Gets or sets the Grid used to contain the DataGrid and GanttChart.
        /// </summary>
        public Grid TopGridContainer
        {
            get
            {
                // Set from the "TopGridContainer" template part; the print stages resize its row 1
                // and column 0, and LargerY restores them.
                return myTopGridContainer;
            }
            set
            {
                myTopGridContainer = value;
            }
        }
        /// <summary>
        /// Gets or sets a Brush that will be applied to background areas of the GanttChart that represent working time. 
        /// </summary>
        public Brush WorkingTimeBackground
        {
            get
            {
                return (Brush)base.GetValue(WorkingTimeBackgroundProperty);
            }
            set
            {
                base.SetValue(WorkingTimeBackgroundProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets when working time is considered to start and end.
        /// </summary>
        public WorkTimeSchedule WorkTimeSchedule
        {
            get
            {
                // Bound in the constructor to Model.WorkTimeSchedule, so a new Model updates it;
                // setting a local value replaces that binding, as it does for any bound dependency
                // property.
                return (WorkTimeSchedule)base.GetValue(WorkTimeScheduleProperty);
            }
            set
            {
                base.SetValue(WorkTimeScheduleProperty, value);
            }
        }
        /// <summary>
        /// Raised by OnDependencyLineAdded; DependencyLineRemoved below is raised by
        /// OnDependencyLineRemoved.
        /// </summary>
        internal event EventHandler<DependencyLineEventArgs> DependencyLineAdded;

        internal event EventHandler<DependencyLineEventArgs> DependencyLineRemoved;

        /// <summary>
        /// Handler for the task view collection's RowVisiblityChanged event; asks the table to
        /// refresh which rows are shown once the table exists.
        /// </summary>
        void OnTaskViewsChanged(object sender, EventArgs e)
        {
            if (this.GanttTable != null)
            {
                this.GanttTable.RefreshRowVisibility();
            }
        }
		/// <summary>
		///Handle row selection change.
		/// </summary>
		void GanttTable_SelectedItemsChanged(object sender, SelectionChangedEventArgs e)
		{
			// Mirrors the table selection into mySelectedTasks: removed views drop their Task and
			// added views add theirs, and that collection's change handler then sets IsSelected on
			// the views. Items are cast to GanttTaskView, so the table must hold only task views;
			// SelectionChanged is raised last, after SelectedTasks is current.
			if (e.RemovedItems != null)
			{
				foreach (GanttTaskView v in e.RemovedItems)
				{
					this.mySelectedTasks.Remove(v.Task);
				}
			}
			if (e.AddedItems != null)
			{
				foreach (GanttTaskView v2 in e.AddedItems)
				{
					this.mySelectedTasks.Add(v2.Task);
				}
			}
			this.OnSelectionChanged(e);
		}
        /// <summary>
        /// Moves the RowVisiblityChanged subscription from the old task-view collection to the new
        /// one, so when the Model binding produces new views only the current collection drives row
        /// refreshes.
        /// </summary>
        static void OnTaskViewsPropertyChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ganttControl = d as GanttControl;
            if (e.OldValue != null)
            {
                var oldViews = e.OldValue as GanttTaskViewCollection;
                oldViews.RowVisiblityChanged -= ganttControl.OnTaskViewsChanged;
            }
            if (e.NewValue != null)
            {
                var task = e.NewValue as GanttTaskViewCollection;
                task.RowVisiblityChanged += ganttControl.OnTaskViewsChanged;
            }
        }
	    /// <summary>
	    /// Moves one task in the model: it is removed from its parent's ChildTasks, or from
	    /// Model.Tasks when it is a root, its start is reset to its PreferredStartTime, and it is
	    /// inserted under newParentView or at root level when that is null. A negative
	    /// insertionIndex appends. Returns the index just past the inserted task, so callers moving
	    /// several tasks can pass it back in to keep them in order.
	    /// </summary>
	    int MoveGanttTaskIntoAnother(GanttTaskView v, GanttTaskView newParentView, int insertionIndex)
	    {
	        var indexOrigInCollection = -1;
	        if (v.ParentTask != null)
	        {
	            indexOrigInCollection = v.ParentTask.ChildTasks.IndexOf(v.Task);
	            v.ParentTask.ChildTasks.Remove(v.Task);
	        }
	        else
	        {
	            indexOrigInCollection = Model.Tasks.IndexOf(v.Task);
	            Model.Tasks.Remove(v.Task);
	        }
	        Model.SetTaskStartTime(v.Task, v.Task.PreferredStartTime);
	        // Removing the task shifts later siblings up by one, so a target after the old
	        // position in the same parent is reduced by one. Example: children A, B, C, D; moving
	        // A to index 3 leaves B, C, D, uses index 2, gives B, C, A, D and returns 3. Two null
	        // parent views compare equal, so moves among roots are adjusted the same way.
	        if (newParentView == v.ParentView && insertionIndex > indexOrigInCollection)
	        {
	            insertionIndex--;
	        }
	        if (newParentView != null)
	        {
	            if (insertionIndex < 0)
	            {
	                newParentView.Task.ChildTasks.Add(v.Task);
	                // After an append, the returned Count equals the index just past the new last
	                // child.
	                return newParentView.Task.ChildTasks.Count;
	            }
	            newParentView.Task.ChildTasks.Insert(insertionIndex, v.Task);
	            return insertionIndex + 1;
	        }
	        else
	        {
	            if (insertionIndex < 0)
	            {
	                Model.Tasks.Add(v.Task);
	                return Model.Tasks.Count;
	            }
	            Model.Tasks.Insert(insertionIndex, v.Task);
	            return insertionIndex + 1;
	        }
	    }

        /// <summary>
        /// Scans TaskViews from indexOfRowView, inclusive, downward or upward for the first row at
        /// parentLevel and returns its index, or -1. Unlike FindNewParentView it does not stop at
        /// shallower rows, so an upward search can run into another branch.
        /// </summary>
        int FindParentIndex(int parentLevel, int indexOfRowView, bool downward)
        {
            if (downward)
            {
                for (var i = indexOfRowView; i < this.TaskViews.Count; i++)
                {
                    if (this.TaskViews[i].IndentLevel == parentLevel)
                    {
                        return i;
                    }
                }
            }
            else
            {
                for (var j = indexOfRowView; j >= 0; j--)
                {
                    if (this.TaskViews[j].IndentLevel == parentLevel)
                    {
                        return j;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Moves dragged rows to a drop position and returns how many rows moved, descendants
        /// included; zero when dropped on itself. A drop on an expanded parent makes the rows its
        /// first children; otherwise they follow the target as its siblings, or are appended at
        /// root level when targetDropIndex is -1. For a collapsed parent target,
        /// finalTargetDropIndex is advanced past that parent's descendants.
        /// </summary>
        internal int DragNDropRow(int draggedIndex, int numRows, int targetDropIndex, out int count, out int finalTargetDropIndex)
        {
            count = 0;
            finalTargetDropIndex = targetDropIndex;
            if(draggedIndex == targetDropIndex)
            {
                return 0;
            }
            using (new UpdateScope())
            {
                GanttTaskView targetView = null;
                if (targetDropIndex > -1)
                {
                    targetView = TaskViews[targetDropIndex];
                }
                GanttTaskView newParentView = null;
                var insertionIndex = -1;
                if (targetView != null)
                {
                    // Example: a drop on an expanded parent gives insertion index 0 under it; a
                    // drop on a leaf that is its parent's third child gives index 2 + 1 = 3 in
                    // that parent's ChildTasks.
                    if (targetView.IsParent && targetView.IsExpanded)
                    {
                        newParentView = targetView;
                        insertionIndex = 0;
                    }
                    else
                    {
                        newParentView = targetView.ParentView;
                        if (newParentView != null)
                        {
                            insertionIndex = newParentView.Task.ChildTasks.IndexOf(targetView.Task) + 1;
                        }
                        else
                        {
                            insertionIndex = Model.Tasks.IndexOf(targetView.Task) + 1;
                        }
                        if (targetView.IsParent && !targetView.IsExpanded)
                        {
                            finalTargetDropIndex += CountDescendants(targetView.Task);
                        }
                    }
                }

                // Only rows at or above the first dragged row's indent level are moved; deeper
                // rows travel with their parents. Example: rows 3 (level 1, one child), 4 (level
                // 2) and 5 (level 1, no children) move rows 3 and 5 with a count of 1 + 1 + 1 + 0
                // = 3.
                var namedict = new List<GanttTaskView>();
                var level = TaskViews[draggedIndex].IndentLevel;
                for (var count2 = 0; count2 < numRows; count2++)
                {  
                    var curView = TaskViews[draggedIndex + count2];
                    if (curView.IndentLevel <= level)
                    {
                        namedict.Add(curView);
                        count++;
                        count += CountDescendants(curView.Task);
                        // A row shallower than the first dragged row also skips its descendants
                        // inside the dragged range, so they are not picked up as separate moves.
                        if (curView.IndentLevel < level)
                        {
                            count2 += CountDescendants(curView.Task);
                        }
                    }
                }
                // Under a new parent, dependencies are merged first when a task changes parent,
                // then each row is moved in order, threading the returned index so the rows stay
                // in sequence; the whole move runs in one UpdateScope.
                if (newParentView != null)
                {
                    foreach (var curView2 in namedict)
                    {
                        if (curView2.ParentView != newParentView)
                        {
                            Model.MergeTaskDependencies(newParentView.Task, curView2.Task);
                        }
                        insertionIndex = MoveGanttTaskIntoAnother(curView2, newParentView, insertionIndex);
                        curView2.SetParentView(newParentView);
                    }
                    return count;
                }
                // With no new parent the rows become root tasks, inserted after the target or
                // appended when insertionIndex is still -1.
                foreach (var curView3 in namedict)
                {
                    insertionIndex = MoveGanttTaskIntoAnother(curView3, null, insertionIndex);
                    curView3.SetParentView(null);
                }
            }
            return count;
        }
        internal Task CreateNewTaskInFrontOfADraggedTask(object draggedData)
        {
            // Delegates to Model.CreateNewTask with allowSelfReference set to true.
            return Model.CreateNewTask(draggedData, true);
        }
        internal Task CreateNewTaskInFrontOfADraggedTask(object draggedData, bool allowSelfReference)
        {
            return Model.CreateNewTask(draggedData, allowSelfReference);
        }
        /// <summary>
        /// Wires the table-to-chart scroll mirroring and the hover handlers on both parts; the
        /// table and chart must already exist, and calling it again adds duplicate subscriptions.
        /// </summary>
        internal void GanttDGControlSwitchesToCollapsed()
        {
            if (GanttChart != null && GanttTable != null && GanttTable.VerticalScrollBar != null)
            {
                GanttTable.VerticalScrollBar.ValueChanged += new RoutedPropertyChangedEventHandler<double>(GanttTable_ScrollChanged);
            }
            this.GanttTable.MouseMove += OnDataGridMouseMove;
            this.GanttTable.MouseLeave += OnDataGridMouseLeave;
            GanttChart.MouseMove += OnGanttChartMouseMove;
            GanttChart.MouseLeave += OnGanttChartMouseLeave;
        }
		void OnGanttChartMouseLeave(object sender, MouseEventArgs e)
		{
			// Clears the chart-row tint when the pointer leaves the chart and forgets the hovered
			// row, so the next move starts from no highlight.
			if (_lastMouseOverIndex >= 0)
			{
				SetRowColor(_lastMouseOverIndex, Colors.Transparent);
			}
			_lastMouseOverIndex = -1;
			mouseOverRow = null;
		}
        void OnGanttChartMouseMove(object sender, MouseEventArgs e)
		{
			// The pointer's y is kept and x set to 6 for the hit test against the table, so the
			// table row level with the pointer is found while the pointer is over the chart.
			var p = e.GetPosition(null);
			var pDG = new Point(6, p.Y);
			var index = GetDataGridIndexFromReal(pDG);
			var dataGridRow = GetDataGridRowFromReal(pDG);
			// The previously tinted row is cleared and its table row has its template re-applied
			// before the new row is tinted and moved into the MouseOver visual state.
			if (_lastMouseOverIndex >= 0)
			{
				SetRowColor(_lastMouseOverIndex, Colors.Transparent);
				if (mouseOverRow != null)
				{
					mouseOverRow.OnApplyTemplate();
				}
			}
			if (index >= 0)
			{
				// Hover tint with alpha 0xAA; OnDataGridMouseMove uses the same value.
				SetRowColor(index, Color.FromArgb(0xAA, 0xD5, 0xEA, 0xF1));
				VisualStateManager.GoToState(dataGridRow, "MouseOver", true);
			}
			_lastMouseOverIndex = index;
			mouseOverRow = dataGridRow;
		}
        int _lastMouseOverIndex
        {
            get
            {
                return myLastMouseOverIndex;
            }
            set
            {
                myLastMouseOverIndex = value;
            }
        }
        DataGridRow mouseOverRow
        {
            get
            {
                return myMouseOverRow;
            }
            set
            {
                myMouseOverRow = value;
            }
        }
        void OnDataGridMouseMove(object sender, MouseEventArgs e)
		{
			// Hover within the table: the index of the table row under the pointer picks which
			// chart row to tint.
			var index = GetDataGridIndexFromReal(e.GetPosition(null));
			if (_lastMouseOverIndex >= 0)
			{
				SetRowColor(_lastMouseOverIndex, Colors.Transparent);
			}
			if (index >= 0)
			{
				SetRowColor(index, Color.FromArgb(0xAA, 0xD5, 0xEA, 0xF1));
			}
			_lastMouseOverIndex = index;
        }
        void OnDataGridMouseLeave(object sender, MouseEventArgs e) {
			// Clears the tint when the pointer leaves the table and resets the index to -1.
			if (_lastMouseOverIndex >= 0)
			{
				SetRowColor(_lastMouseOverIndex, Colors.Transparent);
			}
			_lastMouseOverIndex = -1;
        }
        /// <summary>
        /// Tints the chart row at a table row index by setting that GanttTaskView's Background;
        /// Transparent clears it to null rather than setting a transparent brush. The chart's items
        /// are indexed with the table row index, so both must list rows in the same order; an index
        /// outside the items is ignored.
        /// </summary>
        void SetRowColor(int index, Color color)
        {
            if (taskItemsControl == null)
            {
                taskItemsControl = VisualTreeHelpers.FindFirstDescendant<GanttTaskItemsControl>(GanttChart, false);
            }
            if (taskItemsControl != null && index >= 0 && index < taskItemsControl.Items.Count)
            {
                var ganttTaskView = taskItemsControl.Items[index] as GanttTaskView;
                if (color != Colors.Transparent)
                {
                    ganttTaskView.Background = new SolidColorBrush(color);
                    return;
                }
                ganttTaskView.Background = null;
            }
        }
	    /// <summary>
	    /// Hit-tests the table at a point in host coordinates and returns the index of the first
	    /// DataGridRow in the list of hit elements, or -1 when no row is hit.
	    /// </summary>
	    int GetDataGridIndexFromReal(Point p)
	    {
	        var enumerable = VisualTreeHelper.FindElementsInHostCoordinates(p, GanttTable);
	        foreach (var obj in enumerable)
	        {
	            var dataGridRow = obj as DataGridRow;
	            if (dataGridRow != null)
	            {
	                return dataGridRow.GetIndex();
	            }
	        }
	        return -1;
	    }

	    /// <summary>
	    /// Same hit test as GetDataGridIndexFromReal, returning the row element itself or null.
	    /// </summary>
	    DataGridRow GetDataGridRowFromReal(Point p)
	    {
	        var enumerable = VisualTreeHelper.FindElementsInHostCoordinates(p, GanttTable);
	        foreach (var obj in enumerable)
	        {
	            var dataGridRow = obj as DataGridRow;
	            if (dataGridRow != null)
	            {
	                return dataGridRow;
	            }
	        }
	        return null;
	    }
        /// <summary>
        /// Collects the indices of rows at childLevel from firstChildIndex on, stopping at the
        /// first shallower row; deeper rows are skipped. Example: levels 2, 3, 2, 1 starting at row
        /// 10 with childLevel 2 give rows 10 and 12.
        /// </summary>
        List<int> FindChildrenIndex(int firstChildIndex, int childLevel)
        {
            var list = new List<int>();
            for (var i = firstChildIndex; i < TaskViews.Count; i++)
            {
                if (this.TaskViews[i].IndentLevel < childLevel)
                {
                    return list;
                }
                if (this.TaskViews[i].IndentLevel == childLevel)
                {
                    list.Add(i);
                }
            }
            return list;
        }

        /// <summary>
        /// Brings a task's start into view when it lies outside the visible range: the chart's
        /// AnchorTime becomes the start, then the horizontal offset is set to half the scrollable
        /// width plus half the viewport minus 20. Example: ScrollableWidth 2000 and ActualWidth 800
        /// give 1000 + 400 − 20 = 1380. A null view or a start already visible does nothing.
        /// </summary>
        internal void NavigateToTask(GanttTaskView task)
        {
            if (task != null)
            {
                var startTime = task.Task.StartTime;
                if (startTime < GanttChart.VisibleStartTime || startTime > GanttChart.VisibleEndTime)
                {
                    GanttChart.AnchorTime = startTime;
                    var scrollViewerElement = GanttChart.ScrollViewerElement;
                    scrollViewerElement.ScrollToHorizontalOffset(scrollViewerElement.ScrollableWidth / 2.0 + scrollViewerElement.ActualWidth / 2.0 - 20.0);
                }
            }
        }

        /// <summary>
        /// Adds to the table selection each row after the block itemIndex to itemIndex + numItems −
        /// 1 that is deeper than the block's shallowest row, stopping at the first row at or above
        /// that level. Example: block rows 5 and 6 at levels 2 and 3, then rows 7 and 8 at levels 3
        /// and 2: row 7 is added and the scan stops at row 8.
        /// </summary>
        internal void SelectAllDescendants(int itemIndex, int numItems)
	    {
	        var value = int.MaxValue;
	        for (var i = 0; i < numItems; i++)
	        {
	            if (TaskViews[itemIndex + i].IndentLevel < value)
	            {
	                value = TaskViews[itemIndex + i].IndentLevel;
	            }
	        }
	        for (var j = itemIndex + numItems; j < TaskViews.Count; j++)
	        {
	            var v = TaskViews[j];
	            if (v.IndentLevel <= value)
	            {
	                break;
	            }
	            GanttTable.SelectedItems.Add(v);
	        }
	    }

	    internal void CollapseAll()
        {
            // Collapses every parent view; ExpandAll below does the reverse.
            foreach (var ganttTaskView in TaskViews)
            {
                if (ganttTaskView.IsParent)
                {
                    ganttTaskView.IsExpanded = false;
                }
            }
        }

	    internal void AdjustTimesToWithinBoundsOfModel(DateTime start, TimeSpan dur, ref DateTime newStart, ref DateTime newEnd)
	    {
	        // Delegates to Model.ComputeStartAndFinish; without a Model the start is kept and the
	        // end is start plus dur.
	        if (Model != null)
	        {
	            Model.ComputeStartAndFinish(start, dur, ref newStart, ref newEnd);
	            return;
	        }
	        newStart = start;
	        newEnd = newStart + dur;
	    }

	    internal void ExpandAll()
        {
            foreach (var ganttTaskView in TaskViews)
            {
                if (ganttTaskView.IsParent)
                {
                    ganttTaskView.IsExpanded = true;
                }
            }
        }

        internal List<Task> ShiftTasks(TimeSpan dur)
        {
            // Returns Model.GetTasksEndingAt(dur), or an empty list when there is no Model.
            if (Model != null)
            {
                return Model.GetTasksEndingAt(dur);
            }
            return new List<Task>();
        }

        /// <summary>
        /// Reads the DataGridColumnPrintWidth attached value, 100 by default, which PrintFix
        /// applies to each column.
        /// </summary>
        internal static DataGridLength GetDataGridColumnPrintWidth(DependencyObject obj)
        {
            return (DataGridLength)obj.GetValue(DataGridColumnPrintWidthProperty);
        }
        internal GanttTable GetGanttDG()
        {
            return GanttTable;
        }
		/// <summary>
		/// Returns the index of the last row in gtv's subtree by following last children down: a
		/// leaf gives its own index and a parent gives its last descendant's. Example: A with
		/// children B and C, where C has child D, gives D's index.
		/// </summary>
		internal int FindIndex(GanttTaskView gtv)
		{
			if (gtv.Task.ChildTasks.Count <= 0)
			{
				return TaskViews.IndexOf(gtv);
			}
			var lastChildTask = gtv.Task.ChildTasks.Last<Task>();
			var lastChildView = TaskViews[lastChildTask];
			var index = FindIndex(lastChildView);
			// -1 means the deeper view was not found in TaskViews; the last child's own index is
			// used instead.
			if (index != -1)
			{
				return index;
			}
			return TaskViews.IndexOf(lastChildView);
		}
		UIElement Find(object obj)
		{
			// Finds the chart bar whose DataContext is obj among the chart's descendants;
			// DoScrollVertical uses it to locate the bar level with a table row.
			return VisualTreeHelpers.FindDescendantByDataContext<GanttTaskItemBar>(this.GanttChart, obj);
		}
        /// <summary>
        /// Nests gtv under the nearest row above it at the same indent level, making it that row's
        /// child. The upward search stops at a shallower row, so row 0 and the first child of a
        /// parent stay where they are. A new parent whose finish depends on another task is refused
        /// with a message.
        /// </summary>
        internal void TaskOutdent(GanttTaskView gtv)
        {
            var indexOfTaskView = TaskViews.IndexOf(gtv);
            if (indexOfTaskView > 0)
            {
                var ganttTaskView = FindNewParentView(indexOfTaskView - 1, gtv.IndentLevel);
                if (ganttTaskView != null)
                {
                    using (new UpdateScope())
                    {
                        Model.MergeTaskDependencies(ganttTaskView.Task, gtv.Task);
                        var dependencies = this.Model.Dependencies;
                        if (dependencies != null && dependencies.IsTaskFinishDependentOnAnother(ganttTaskView.Task))
                        {
                            MessageBox.Show("New parent cannot have a FinishToFinish or StartToFinish dependency.");
                        }
                        else
                        {
                            // The insertion point follows the new parent's last existing child,
                            // found as the nearest row above at one level deeper. Example: parent
                            // P with children X and Y above gtv inserts after Y, at index 1 + 1 =
                            // 2; if the row found belongs to another parent, IndexOf gives -1 and
                            // the task goes first.
                            var indexOfRowView = FindParentIndex(gtv.IndentLevel + 1, indexOfTaskView - 1, false);
                            var insertionIndex = 0;
                            if (indexOfRowView != -1)
                            {
                                insertionIndex = ganttTaskView.Task.ChildTasks.IndexOf(TaskViews[indexOfRowView].Task) + 1;
                            }
                            MoveGanttTaskIntoAnother(gtv, ganttTaskView, insertionIndex);
                            gtv.SetParentView(ganttTaskView);
                        }
                    }
                }
            }
        }
        internal Task CreateNewTaskFollowingDraggedTask(object draggedData, int targetDropIndex)
        {
            // Uses allowSelfReference true.
            return CreateNewTaskFollowingDraggedTask(draggedData, targetDropIndex, true);
        }

        /// <summary>
        /// Creates the task through the Model, then reports one row inserted after the drop target,
        /// at the last TaskViews position, to the table's virtualization interface; the returned
        /// value is the new Task.
        /// </summary>
        internal Task CreateNewTaskFollowingDraggedTask(object draggedData, int targetDropIndex, bool allowSelfReference)
        {
            var numRows = CreateNewTaskInFrontOfADraggedTask(draggedData, allowSelfReference);
            ((IGanttDataGridVirtualizationReporting)this.GanttTable).OnRowsInsertedAfter(this.TaskViews.Count - 1, 1, targetDropIndex);
            return numRows;
        }
        internal Task CreateNewTaskBeforeDraggedTask(object draggedData, int targetDropIndex)
        {
            return CreateNewTaskBeforeDraggedTask(draggedData, targetDropIndex, true);
        }
        /// <summary>
        /// Like the following variant but reports the row as inserted before the target. The target
        /// row is collapsed while the insertion is reported and its expansion state restored
        /// afterwards; -1 means no target row.
        /// </summary>
        internal Task CreateNewTaskBeforeDraggedTask(object draggedData, int targetDropIndex, bool allowSelfReference)
        {
            var newTask = CreateNewTaskInFrontOfADraggedTask(draggedData, allowSelfReference);
            GanttTaskView ganttTaskView = null;
            var isExpanded = true;
            if (targetDropIndex != -1)
            {
                ganttTaskView = this.TaskViews[targetDropIndex];
                isExpanded = ganttTaskView.IsExpanded;
                ganttTaskView.IsExpanded = false;
            }
            ((IGanttDataGridVirtualizationReporting)this.GanttTable).OnRowsInsertedBefore(TaskViews.Count - 1, 1, targetDropIndex);
            if (ganttTaskView != null)
            {
                ganttTaskView.IsExpanded = isExpanded;
            }
            return newTask;
        }

        internal void LevelResources(bool schedule, DateTime limit)
        {
            // Delegates resource leveling to the Model when one exists.
            if (Model != null)
            {
                Model.LevelResources(schedule, limit);
            }
        }

        /// <summary>
        /// Applies the ControlTemplate.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Fetches the named template parts; a part missing from the template leaves its
            // property null. The table is set up as soon as it is found, so its SelectionMode and
            // selection handler are in place before the other parts are read.
            this.FilterPanel = base.GetTemplateChild("FilterPanel") as FilterPanel;
            this.NavigationPanel = base.GetTemplateChild("NavigationPanel") as NavigationPanel;
            this.GanttTable = base.GetTemplateChild("GanttTableGrid") as GanttTable;
            this.SetupGanttTable();
            PrintCanvas1 = base.GetTemplateChild("printCanvas1") as Canvas;
            PrintCanvas2 = base.GetTemplateChild("printCanvas2") as Canvas;
            this.GanttChart = base.GetTemplateChild("GanttChart") as GanttChart;
            GanttSplitter = base.GetTemplateChild("GanttSplitter") as GridSplitter;
            TopGridContainer = base.GetTemplateChild("TopGridContainer") as Grid;
            base.OnApplyTemplate();
            // TemplateApplied fires only after base.OnApplyTemplate, so handlers see every part
            // assigned.
            this.OnTemplateApplied();
        }

        internal void OnDependencyLineAdded(DependencyLineEventArgs e)
        {
            // Raises DependencyLineAdded if anyone has subscribed.
            if (DependencyLineAdded != null)
            {
                DependencyLineAdded(this, e);
            }
        }
        internal void OnDependencyLineRemoved(DependencyLineEventArgs e)
        {
            if (DependencyLineRemoved != null)
            {
                DependencyLineRemoved(this, e);
            }
        }
	    void OnSelectionChanged(SelectionChangedEventArgs e) {
	        // Copies the delegate to a local so the null check and the call see the same handler
	        // list.
	        var handler = SelectionChanged;
	        if (handler != null)
	        {
	            handler(this, e);
	        }
	    }

        /// <summary>
        /// Pushes the schedule to each header and, when present, to the Model; since this property
        /// is bound from Model.WorkTimeSchedule, a schedule change on a new Model also arrives
        /// here.
        /// </summary>
        void OnWorkTimeScheduleChanged()
        {
            ApplyWorkTimeScheduleToHeaders();
            if (Model != null)
            {
                Model.WorkTimeSchedule = this.WorkTimeSchedule;
            }
        }

        /// <summary>
        /// Moves gtv one level toward the root. A row at level 2 or more becomes a child of its
        /// grandparent, placed right after its old parent; a level-1 row becomes a root placed
        /// after the nearest preceding root row. Siblings that followed it under the old parent
        /// become its children, appended in order. Row 0 and root rows only have their start time
        /// reset.
        /// </summary>
        internal void TaskIndent(GanttTaskView ganttTaskView)
        {
            using (new UpdateScope())
            {
                var index = TaskViews.IndexOf(ganttTaskView);
                var indentLevel = ganttTaskView.IndentLevel;
                if (index > 0 && indentLevel > 0)
                {
                    if (indentLevel > 1)
                    {
                        // Example: gtv at level 2 under P (level 1) under G (level 0): the upward
                        // search for level 0 finds G and gtv goes just after P in G's ChildTasks;
                        // if P is not found there the index stays -1 and gtv is appended.
                        var grandparentView = FindNewParentView(index - 1, indentLevel - 2);
                        if (grandparentView != null)
                        {
                            var insertIndex = grandparentView.Task.ChildTasks.IndexOf(ganttTaskView.ParentTask);
                            if (insertIndex != -1)
                            {
                                insertIndex++;
                            }
                            MoveGanttTaskIntoAnother(ganttTaskView, grandparentView, insertIndex);
                            ganttTaskView.SetParentView(grandparentView);
                        }
                    }
                    else if (indentLevel == 1)
                    {
                        var indexOfRowView = FindParentIndex(0, index - 1, false);
                        var insertionIndex = this.Model.Tasks.IndexOf(this.TaskViews[indexOfRowView].Task) + 1;
                        MoveGanttTaskIntoAnother(ganttTaskView, null, insertionIndex);
                        ganttTaskView.SetParentView(null);
                    }
                    // Rows after gtv at its old level, up to the first shallower row, are its
                    // later siblings; they are moved under gtv using indices computed before any
                    // of these moves.
                    foreach (var childIndex in this.FindChildrenIndex(index + 1, indentLevel))
                    {
                        MoveGanttTaskIntoAnother(TaskViews[childIndex], ganttTaskView, -1);
                        this.TaskViews[childIndex].SetParentView(ganttTaskView);
                    }
                }
                // The start time is reset from PreferredStartTime in every case, including when no
                // move happened.
                Model.SetTaskStartTime(ganttTaskView.Task, ganttTaskView.Task.PreferredStartTime);
            }
        }
        /// <summary>
        /// Deletes a task by ID with its subtree: the task and its descendants are listed
        /// depth-first before anything changes, the task is removed from the Model under its
        /// parent, then each view in the subtree is detached and removed, children before parents.
        /// An unknown ID throws before any change.
        /// </summary>
        internal List<Task> DeleteTask(int ID)
        {
            var task = this.Model[ID];
            if (task == null)
            {
                throw new Exception(string.Format("An task corresponding to the specified id: {0}, could not be found", ID));
            }
            var ganttTaskView = TaskViews[task];
            var list = new List<Task>();
            this.CollectTaskAndDescendants(ganttTaskView.Task, list);
            Model.RemoveTask(ganttTaskView.ParentTask, ganttTaskView.Task);
            this.RemoveTaskViewRecursive(ganttTaskView);
            return list;
        }
        public static void SetDataGridColumnPrintWidth(DependencyObject obj, DataGridLength value)
	    {
	        // Writes the DataGridColumnPrintWidth attached value that PrintFix reads when
	        // preparing columns for printing.
	        obj.SetValue(DataGridColumnPrintWidthProperty, value);
	    }
        bool DataGridScrollPrepForDelay()
        {
            return true;
        }
		/// <summary>
		/// Identifies the TimeScaleType dependency property.
		/// </summary>
		public static readonly DependencyProperty TimeScaleTypeProperty = DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), typeof(GanttControl), new PropertyMetadata(TimeScaleType.Hours));

		/// <summary>
		/// Identifies the TimeBandWidth dependency property.
		/// </summary>
		public static readonly DependencyProperty TimeBandWidthProperty = DependencyProperty.Register("TimeBandWidth", typeof(double), typeof(GanttControl), new PropertyMetadata(25.0, TimeBandWidthPropertyChanged));

		/// <summary>
		/// Identifies the BottomTwoHeaders dependency property.
		/// </summary>
		public static readonly DependencyProperty BottomTwoHeadersProperty = DependencyProperty.Register("BottomTwoHeaders", typeof(TimeScaleHeaderDefinitions), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the ChartItemsContainerTemplate dependency property.
		/// </summary>
		public static readonly DependencyProperty ChartItemsContainerTemplateProperty = DependencyProperty.Register("ChartItemsContainerTemplate", typeof(ControlTemplate), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the ComputedGridHeaderHeight dependency property.
		/// </summary>
		public static readonly DependencyProperty ComputedGridHeaderHeightProperty = DependencyProperty.Register("ComputedGridHeaderHeight", typeof(double), typeof(GanttControl), new PropertyMetadata((double)DataGrid.ColumnHeaderHeightProperty.GetMetadata(typeof(DataGrid)).DefaultValue));

		/// <summary>
		/// Identifies the DataGridBackground dependency property.
		/// </summary>
		public static readonly DependencyProperty DataGridBackgroundProperty = DependencyProperty.Register("DataGridBackground", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the DataGridColumnHeaderStyle dependency property.
		/// </summary>
		public static readonly DependencyProperty DataGridColumnHeaderStyleProperty = DependencyProperty.Register("DataGridColumnHeaderStyle", typeof(Style), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the DataGridStyle dependency property.
		/// </summary>
		public static readonly DependencyProperty DataGridStyleProperty = DependencyProperty.Register("DataGridStyle", typeof(Style), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the DataGridColumnPrintWidth attached property.
		/// </summary>
		public static readonly DependencyProperty DataGridColumnPrintWidthProperty = DependencyProperty.RegisterAttached("DataGridColumnPrintWidth", typeof(DataGridLength), typeof(GanttControl), new PropertyMetadata(new DataGridLength(100.0)));

		/// <summary>
		/// Identifies the GanttChartHeaderBackgroundProperty dependency property.
		/// </summary>
		public static readonly DependencyProperty GanttChartHeaderBackgroundProperty = DependencyProperty.Register("GanttChartHeaderBackground", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the IsEffortReadOnly dependency property.
		/// </summary>
		public static readonly DependencyProperty IsEffortReadOnlyProperty = DependencyProperty.Register("IsEffortReadOnly", typeof(bool), typeof(GanttControl), new PropertyMetadata(false));

		/// <summary>
		/// Identifies the IsProgressPercentReadOnly dependency property.
		/// </summary>
		public static readonly DependencyProperty IsProgressPercentReadOnlyProperty = DependencyProperty.Register("IsProgressPercentReadOnly", typeof(bool), typeof(GanttControl), new PropertyMetadata(false));

		/// <summary>
		/// Identifies the IsReadOnly dependency property.
		/// </summary>
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(GanttControl), new PropertyMetadata(false));

		/// <summary>
		/// Identifies the IsStartTimesReadOnly dependency property.
		/// </summary>
		public static readonly DependencyProperty IsStartTimesReadOnlyProperty = DependencyProperty.Register("IsStartTimesReadOnly", typeof(bool), typeof(GanttControl), new PropertyMetadata(false));

		/// <summary>
		/// Identifies the NonWorkingTimeBackground dependency property.
		/// </summary>
		public static readonly DependencyProperty NonWorkingTimeBackgroundProperty = DependencyProperty.Register("NonWorkingTimeBackground", typeof(Brush), typeof(GanttControl), new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));

		/// <summary>
		/// Identifies the RoundTimeEditsTo dependency property.
		/// </summary>
		public static readonly DependencyProperty RoundTimeEditsToProperty = DependencyProperty.Register("RoundTimeEditsTo", typeof(RoundToOptions), typeof(GanttControl), new PropertyMetadata(RoundToOptions.Auto));

		/// <summary>
		/// Identifies the RowHeight dependency property.
		/// </summary>
		public static readonly DependencyProperty RowHeightProperty = DependencyProperty.Register("RowHeight", typeof(double), typeof(GanttControl), new PropertyMetadata(20.0));

		/// <summary>
		/// Identifies the ScrollBarStyle dependency property.
		/// </summary>
		public static readonly DependencyProperty ScrollBarStyleProperty = DependencyProperty.Register("ScrollBarStyle", typeof(Style), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the SpecialLineInfos dependency property.
		/// </summary>
		public static readonly DependencyProperty SpecialLineInfosProperty = DependencyProperty.Register("SpecialLineInfos", typeof(ObservableCollection<SpecialLineInfo>), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the TimeScaleHeaders dependency property.
		/// </summary>
		public static readonly DependencyProperty TimeScaleHeadersProperty = DependencyProperty.Register("TimeScaleHeaders", typeof(TimeScaleHeaderDefinitions), typeof(GanttControl), new PropertyMetadata(null, TimeBandHeadersPropertyChanged));

		/// <summary>
		/// Identifies the WorkingTimeBackground dependency property.
		/// </summary>
		public static readonly DependencyProperty WorkingTimeBackgroundProperty = DependencyProperty.Register("WorkingTimeBackground", typeof(Brush), typeof(GanttControl), new PropertyMetadata(new SolidColorBrush(Colors.White)));

		/// <summary>
		/// Identifies the WorkTimeSchedule dependency property.
		/// </summary>
		public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttControl), new PropertyMetadata(WorkTimeSchedule.Schedule8X5, OnWorkTimeSchedulePropertyChanged));

		/// <summary>
		/// Identifies the TaskViewsProperty dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskViewsProperty = DependencyProperty.Register("TaskViews", typeof(GanttTaskViewCollection), typeof(GanttControl), new PropertyMetadata(null, OnTaskViewsPropertyChanged));
		/// <summary>
		/// Identifies the ReorderRowsDependencyProperty dependency property.
		/// </summary>
		public static readonly DependencyProperty CanUserReorderRowsProperty = DependencyProperty.Register("CanUserReorderRows", typeof(bool), typeof(GanttControl), new PropertyMetadata(true));
		/// <summary>
		/// Identifies the DependencyLookBinding dependency property.
		/// </summary>
		public static readonly DependencyProperty DependencyLookBindingProperty = DependencyProperty.Register("DependencyLookBinding", typeof(Binding), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the DependencyViews dependency property.
		/// </summary>
		public static readonly DependencyProperty DependencyViewsProperty = DependencyProperty.Register("DependencyViews", typeof(GanttDependencyViewCollection), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the GanttResources dependency property.
		/// </summary>
		internal static readonly DependencyProperty GanttResourcesProperty = DependencyProperty.Register("GanttResources", typeof(GanttResourcesCollection), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the IsDepLinesReadOnly dependency property.
		/// </summary>
		public static readonly DependencyProperty IsDepLinesReadOnlyProperty = DependencyProperty.Register("IsDepLinesReadOnly", typeof(bool), typeof(GanttControl), new PropertyMetadata(false));

		/// <summary>
		/// Identifies the Model dependency property.
		/// </summary>
		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(GanttModel), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the SummaryItemBarFill dependency property.
		/// </summary>
		public static readonly DependencyProperty SummaryItemBarFillProperty = DependencyProperty.Register("SummaryItemBarFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the MilestoneBarFill dependency property.
		/// </summary>
		public static readonly DependencyProperty MilestoneBarFillProperty = DependencyProperty.Register("MilestoneBarFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the TaskBarAdornerTemplate dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskBarAdornerTemplateProperty = DependencyProperty.Register("TaskBarAdornerTemplate", typeof(ControlTemplate), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the TaskColorsBinding dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskColorsBindingProperty = DependencyProperty.Register("TaskColorsBinding", typeof(Binding), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the TaskItemBarFill dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskItemBarFillProperty = DependencyProperty.Register("TaskItemBarFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the TaskItemBarStroke dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskItemBarStrokeProperty = DependencyProperty.Register("TaskItemBarStroke", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the TaskItemProgressFill dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskItemProgressFillProperty = DependencyProperty.Register("TaskItemProgressFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the StopExpandLevel dependency property.
		/// </summary>
		public static readonly DependencyProperty StopExpandLevelProperty = DependencyProperty.Register("StopExpandLevel", typeof(int), typeof(GanttControl), new PropertyMetadata(-1));

		/// <summary>
		/// Identifies the RedThreshold dependency property.
		/// </summary>
		public static readonly DependencyProperty RedThresholdProperty = DependencyProperty.Register("RedThreshold", typeof(int), typeof(GanttControl), new PropertyMetadata(2));

		/// <summary>
		/// Identifies the YellowThreshold dependency property.
		/// </summary>
		public static readonly DependencyProperty YellowThresholdProperty = DependencyProperty.Register("YellowThreshold", typeof(int), typeof(GanttControl), new PropertyMetadata(1));

       /// <summary>
		/// Identifies the GreenThresholdFill dependency property.
		/// </summary>
		public static readonly DependencyProperty GreenThresholdFillProperty = DependencyProperty.Register("GreenThresholdFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));
		
        /// <summary>
		/// Identifies the YellowThresholdFill dependency property.
		/// </summary>
		public static readonly DependencyProperty YellowThresholdFillProperty = DependencyProperty.Register("YellowThresholdFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));

		/// <summary>
		/// Identifies the RedThresholdFill dependency property.
		/// </summary>
		public static readonly DependencyProperty RedThresholdFillProperty = DependencyProperty.Register("RedThresholdFill", typeof(Brush), typeof(GanttControl), new PropertyMetadata(null));
        /// <summary>
        /// Starting header-visibility minimum; it sits at the floor that
        /// MinTimeBandWidthForHeaderVisibility's setter enforces.
        /// </summary>
        double myMinTimeBandWidthForHeaderVisibility = 10.0;
        public GanttTaskViewCollection TaskViews
        {
            get
            {
                // Produced by binding Model through GanttTaskViewsConverter in the constructor;
                // OnTaskViewsPropertyChanged moves the row-visibility subscription when it
                // changes.
                return (GanttTaskViewCollection)base.GetValue(TaskViewsProperty);
            }
            set
            {
                base.SetValue(TaskViewsProperty, value);
            }
        }
        public Binding AssignedResourcesBinding
        {
            get
            {
                return myAssignedResourcesBinding;
            }
            set
            {
                myAssignedResourcesBinding = value;
            }
        }
        public bool AutoCalculateSummaryTaskTimes
        {
            get
            {
                return myAutoCalculateSummaryTaskTimes;
            }
            set
            {
                myAutoCalculateSummaryTaskTimes = value;
            }
        }
        public bool AutoCalculateSummaryTaskProgress
        {
            get
            {
                return myAutoCalculateSummaryTaskProgress;
            }
            set
            {
                myAutoCalculateSummaryTaskProgress = value;
            }
        }
        public bool CanShiftInProgressTasks
        {
            get
            {
                return myCanShiftInProgressTasks;
            }
            set
            {
                myCanShiftInProgressTasks = value;
            }
        }
        public bool CanUserReorderRows
        {
            get
            {
                return (bool)base.GetValue(CanUserReorderRowsProperty);
            }
            set
            {
                base.SetValue(CanUserReorderRowsProperty, value);
            }
        }
        public Binding DependencyLineVisibilityBinding
        {
            get
            {
                return myDependencyLineVisibilityBinding;
            }
            set
            {
                myDependencyLineVisibilityBinding = value;
            }
        }
        public Binding DependencyLookBinding
        {
            get
            {
                return (Binding)base.GetValue(DependencyLookBindingProperty);
            }
            set
            {
                base.SetValue(DependencyLookBindingProperty, value);
            }
        }
        public GanttDependencyViewCollection DependencyViews
        {
            get
            {
                return (GanttDependencyViewCollection)base.GetValue(DependencyViewsProperty);
            }
            private set
            {
                base.SetValue(DependencyViewsProperty, value);
            }
        }
        public Binding DescriptionBinding
        {
            get
            {
                return myDescriptionBinding;
            }
            set
            {
                myDescriptionBinding = value;
            }
        }
        public Binding EffortBinding
        {
            get
            {
                return myEffortBinding;
            }
            set
            {
                myEffortBinding = value;
            }
        }
        public bool EnforceDependencyConstraints
        {
            get
            {
                return this.myEnforceDependencyConstraints;
            }
            set
            {
                // An unchanged value does nothing; a change is pushed to the current Model when
                // one exists.
                if (this.myEnforceDependencyConstraints != value)
                {
                    this.myEnforceDependencyConstraints = value;
                    if (this.Model != null)
                    {
                        this.Model.EnforceDependencyConstraints = value;
                    }
                }
            }
        }
        public GanttResourcesCollection GanttResources
        {
            get
            {
                return (GanttResourcesCollection)GetValue(GanttResourcesProperty);
            }
            set
            {
                SetValue(GanttResourcesProperty, value);
            }
        }
        public FilterPanel FilterPanel
        {
            get
            {
                return myFilterPanel;
            }
            set
            {
                myFilterPanel = value;
            }
        }
        public NavigationPanel NavigationPanel
        {
            get
            {
                return myNavigationPanel;
            }
            set
            {
                myNavigationPanel = value;
            }
        }
        public GanttTable GanttTable
        {
            get
            {
                return myGanttTable;
            }
            set
            {
                myGanttTable = value;
            }
        }
        public Binding IDBinding
        {
            get
            {
                return myIDBinding;
            }
            set
            {
                myIDBinding = value;
            }
        }
        public Binding IndentLevelBinding
        {
            get
            {
                return myIndentLevelBinding;
            }
            set
            {
                myIndentLevelBinding = value;
            }
        }
        public bool IsDepLinesReadOnly
        {
            get
            {
                return (bool)base.GetValue(IsDepLinesReadOnlyProperty);
            }
            set
            {
                base.SetValue(IsDepLinesReadOnlyProperty, value);
            }
        }
        public Binding IsTaskReadOnlyBinding
        {
            get
            {
                return myIsTaskReadOnlyBinding;
            }
            set
            {
                myIsTaskReadOnlyBinding = value;
            }
        }
        public GanttModel Model
        {
            get
            {
                // Bound in the constructor from ItemsSource through GanttModelConverter, so
                // changing ItemsSource replaces it; the setter is internal.
                return (GanttModel)base.GetValue(ModelProperty);
            }
            internal set
            {
                base.SetValue(ModelProperty, value);
            }
        }
        public Binding NameBinding
        {
            get
            {
                return myNameBinding;
            }
            set
            {
                myNameBinding = value;
            }
        }
        public Binding PredecessorIndicesBinding
        {
            get
            {
                return myPredecessorIndicesBinding;
            }
            set
            {
                myPredecessorIndicesBinding = value;
            }
        }
        public Binding PreferredStartTimeBinding
        {
            get
            {
                return myPreferredStartTimeBinding;
            }
            set
            {
                myPreferredStartTimeBinding = value;
            }
        }
        public Binding ProgressPercentBinding
        {
            get
            {
                return myProgressPercentBinding;
            }
            set
            {
                myProgressPercentBinding = value;
            }
        }
        public IEnumerable ResourceItemsSource
        {
            get
            {
                return myResourceItemsSource;
            }
            set
            {
                myResourceItemsSource = value;
            }
        }
        public Binding ResourceNameBinding
        {
            get
            {
                return myResourceNameBinding;
            }
            set
            {
                myResourceNameBinding = value;
            }
        }
        public ReadOnlyObservableCollection<Task> SelectedTasks
        {
            get
            {
                // Null until the template supplies the table, although the underlying collection
                // exists from construction.
                if (this.GanttTable != null)
                {
                    return this.myReadOnlySelectedTasks;
                }
                return null;
            }
        }
        public Task SelectedTask
        {
            get
            {
                // Maps the table's selected row back to its Task; null without a table or a
                // selection.
                if (GanttTable != null && GanttTable.SelectedItem != null)
                {
                    return (GanttTable.SelectedItem as GanttTaskView).Task;
                }
                return null;
            }
            set
            {
                // A Task selects its view through the TaskViews indexer and null clears the
                // selection; without a table the value is dropped.
                if (GanttTable != null)
                {
                    if (value != null)
                    {
                        GanttTable.SelectedItem = TaskViews[value];
                        return;
                    }
                    GanttTable.SelectedItem = null;
                }
            }
        }
        public DataGridSelectionMode SelectionMode
        {
            get
            {
                return this.mySelectionMode;
            }
            set
            {
                // An unchanged value does nothing; otherwise it is stored and applied to the table
                // if it exists, and SetupGanttTable applies it later otherwise.
                if (this.mySelectionMode != value)
                {
                    this.mySelectionMode = value;
                    if (GanttTable != null)
                    {
                        this.GanttTable.SelectionMode = value;
                    }
                }
            }
        }
        public Binding SortOrderBinding
        {
            get
            {
                return mySortOrderBinding;
            }
            set
            {
                mySortOrderBinding = value;
            }
        }
        public Binding StartTimeBinding
        {
            get
            {
                return myStartTimeBinding;
            }
            set
            {
                myStartTimeBinding = value;
            }
        }
        public Brush SummaryItemBarFill
        {
            get
            {
                return (Brush)base.GetValue(SummaryItemBarFillProperty);
            }
            set
            {
                base.SetValue(SummaryItemBarFillProperty, value);
            }
        }
        public Brush MilestoneBarFill
        {
            get
            {
                return (Brush)base.GetValue(MilestoneBarFillProperty);
            }
            set
            {
                base.SetValue(MilestoneBarFillProperty, value);
            }
        }
        public ControlTemplate TaskBarAdornerTemplate
        {
            get
            {
                return (ControlTemplate)base.GetValue(TaskBarAdornerTemplateProperty);
            }
            set
            {
                base.SetValue(TaskBarAdornerTemplateProperty, value);
            }
        }
        public Binding TaskColorsBinding
        {
            get
            {
                return (Binding)base.GetValue(TaskColorsBindingProperty);
            }
            set
            {
                base.SetValue(TaskColorsBindingProperty, value);
            }
        }
        public Brush TaskItemBarFill
        {
            get
            {
                return (Brush)base.GetValue(TaskItemBarFillProperty);
            }
            set
            {
                base.SetValue(TaskItemBarFillProperty, value);
            }
        }
        public Brush TaskItemBarStroke
        {
            get
            {
                return (Brush)base.GetValue(TaskItemBarStrokeProperty);
            }
            set
            {
                base.SetValue(TaskItemBarStrokeProperty, value);
            }
        }
        public Brush TaskItemProgressFill
        {
            get
            {
                return (Brush)base.GetValue(TaskItemProgressFillProperty);
            }
            set
            {
                base.SetValue(TaskItemProgressFillProperty, value);
            }
        }
        public Binding ToolTipContentBinding
        {
            get
            {
                return myToolTipContentBinding;
            }
            set
            {
                myToolTipContentBinding = value;
            }
        }
        public bool ValidateDependencySetting
        {
            get
            {
                return this.myValidateDependencySetting;
            }
            set
            {
                // An unchanged value does nothing; a change is pushed to the current Model when
                // one exists.
                if (this.myValidateDependencySetting != value)
                {
                    this.myValidateDependencySetting = value;
                    if (this.Model != null)
                    {
                        this.Model.ValidateDependencySetting = value;
                    }
                }
            }
        }

	    public int StopExpandLevel
	    {
	        get
	        {
	            return (int)base.GetValue(StopExpandLevelProperty);
	        }
	        set
	        {
	            base.SetValue(StopExpandLevelProperty, value);
	        }
	    }

	    public int RedThreshold
	    {
	        get
	        {
	            return (int)base.GetValue(RedThresholdProperty);
	        }
	        set
	        {
	            base.SetValue(RedThresholdProperty, value);
	        }
	    }

	    public int YellowThreshold
	    {
	        get
	        {
	            return (int)base.GetValue(YellowThresholdProperty);
	        }
	        set
	        {
	            base.SetValue(YellowThresholdProperty, value);
	        }
	    }
	    public Brush GreenThresholdFill
	    {
	        get
	        {
	            return (Brush)base.GetValue(GreenThresholdFillProperty);
	        }
	        set
	        {
	            base.SetValue(GreenThresholdFillProperty, value);
	        }
	    }

	    public Brush YellowThresholdFill
	    {
	        get
	        {
	            return (Brush)base.GetValue(YellowThresholdFillProperty);
	        }
	        set
	        {
	            base.SetValue(YellowThresholdFillProperty, value);
	        }
	    }

	    public Brush RedThresholdFill
	    {
	        get
	        {
	            return (Brush)base.GetValue(RedThresholdFillProperty);
	        }
	        set
	        {
	            base.SetValue(RedThresholdFillProperty, value);
	        }
	    }

		/// <summary>
		/// Occurs when the selection of the Tasks has changed.
		/// </summary>
		public event SelectionChangedEventHandler SelectionChanged;
		/// <summary>
		/// Occurs after final steps have been taken to set up the control template.
		/// </summary>
		public event EventHandler TemplateApplied;
		/// <summary>
		/// Occurs when a new task is created.
		/// </summary>
		public event EventHandler<CreateNewTaskEventArgs> CreateNewTask;
        /// <summary>
        /// Both start true, so the matching constructor assignments leave them unchanged and push
        /// nothing to a Model.
        /// </summary>
        bool myValidateDependencySetting = true;
        bool myEnforceDependencyConstraints = true;

        /// <summary>
        /// Sets up defaults and the binding chain: ItemsSource becomes Model through
        /// GanttModelConverter, Model in turn produces TaskViews, DependencyViews and
        /// GanttResources through their converters, and WorkTimeSchedule follows
        /// Model.WorkTimeSchedule. Each binding uses RelativeSourceMode.Self, so it reads
        /// properties of this control.
        /// </summary>
        public GanttControl()
        {
            var specialLineInfos = new ObservableCollection<SpecialLineInfo>();
            SpecialLineInfos = specialLineInfos;
            // Two default header rows, Weeks above Days, each 15 high;
            // HandleHeaderCollectionChange then picks Days as the scale.
            TimeScaleHeaders = new TimeScaleHeaderDefinitions(new[] 
            { 
                new TimeScaleHeaderDefinition
                {
                    Type = TimeScaleType.Weeks,
                    HeaderHeight = 15.0
                }, 
                new TimeScaleHeaderDefinition
                {
                    Type = TimeScaleType.Days,
                    HeaderHeight = 15.0
                }
            });
            TimeScaleHeaders.CollectionChanged += TimeBandHeadersCollectionChanged;
            HandleHeaderCollectionChange();
            ApplyWorkTimeScheduleToHeaders();
            DefaultStyleKey = typeof(GanttControl);
            ValidateDependencySetting = true;
            EnforceDependencyConstraints = true;
            AutoCalculateSummaryTaskTimes = true;
            AutoCalculateSummaryTaskProgress = true;
            IsTaskReadOnlyBinding = null;
            CanShiftInProgressTasks = true;
            // Default bindings name properties of the bound task items; these are plain fields, so
            // they are read wherever the rest of the control uses them.
            AssignedResourcesBinding = new System.Windows.Data.Binding("Resources");
            IDBinding = new System.Windows.Data.Binding("ID");
            NameBinding = new System.Windows.Data.Binding("Name");
            SortOrderBinding = new System.Windows.Data.Binding("SortOrder");
            IndentLevelBinding = new System.Windows.Data.Binding("IndentLevel");
            StartTimeBinding = new System.Windows.Data.Binding("StartTime");
            PreferredStartTimeBinding = new System.Windows.Data.Binding("PreferredStartTime");
            EffortBinding = new System.Windows.Data.Binding("Effort");
            PredecessorIndicesBinding = new System.Windows.Data.Binding("PredecessorIndices");
            ProgressPercentBinding = new System.Windows.Data.Binding("ProgressPercent");
            DescriptionBinding = new System.Windows.Data.Binding("Description");
            // The selected-tasks list is created and hooked before any table exists, and the
            // read-only wrapper follows it live.
            this.mySelectedTasks = new System.Collections.ObjectModel.ObservableCollection<Task>();
            this.mySelectedTasks.CollectionChanged += GanttTable_CollectionChangedOnItemSourceCollection;
            this.myReadOnlySelectedTasks = new System.Collections.ObjectModel.ReadOnlyObservableCollection<Task>(this.mySelectedTasks);
            var binding = new System.Windows.Data.Binding("ItemsSource");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            binding.Converter = new GanttModelConverter(this);
            binding.ConverterParameter = this;
            this.SetBinding(ModelProperty, binding);
            binding = new System.Windows.Data.Binding("Model");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            binding.Converter = new GanttTaskViewsConverter(this);
            this.SetBinding(TaskViewsProperty, binding);
            binding = new System.Windows.Data.Binding("Model");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            binding.Converter = new GanttDependencyViewsConverter(this);
            this.SetBinding(DependencyViewsProperty, binding);
            binding = new System.Windows.Data.Binding("Model.WorkTimeSchedule");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            base.SetBinding(WorkTimeScheduleProperty, binding);
            binding = new System.Windows.Data.Binding("Model");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            binding.Converter = new GanttResourcesConverter();
            this.SetBinding(GanttResourcesProperty, binding);
            // -1 means no row is currently tinted by the hover handlers.
            this._lastMouseOverIndex = -1;
        }

        /// <summary>
        /// Called from OnApplyTemplate: applies the stored SelectionMode to the new table and
        /// subscribes to its selection changes.
        /// </summary>
        void SetupGanttTable()
        {
            if (GanttTable != null)
            {
                GanttTable.SelectionMode = this.SelectionMode;
                this.GanttTable.SelectionChanged += GanttTable_SelectedItemsChanged;
            }
        }
	    /// <summary>
	    /// Counts every task below task, recursively. Example: two children, one of which has three
	    /// children, give 2 + 3 = 5.
	    /// </summary>
	    int CountDescendants(Task task)
	    {
	        var count = 0;
	        foreach (var child in task.ChildTasks)
	        {
	            count++;
	            count += CountDescendants(child);
	        }
	        return count;
	    }
        /// <summary>
        /// Removes a view subtree bottom-up: children first, then the view is detached from its
        /// parent view and removed from TaskViews.
        /// </summary>
        void RemoveTaskViewRecursive(GanttTaskView taskView)
        {
            foreach (var task in taskView.Task.ChildTasks)
            {
                var view = TaskViews[task];
                RemoveTaskViewRecursive(view);
            }
            taskView.SetParentView(null);
            TaskViews.Remove(taskView);
        }
        internal void SelectItem(object item)
        {
            // Sets the table's selected item when the table exists; otherwise the call does
            // nothing.
            if (this.GanttTable != null)
            {
                this.GanttTable.SelectedItem = item;
            }
        }
		/// <summary>
		/// Pre-order: each task precedes its descendants, and siblings keep their ChildTasks order.
		/// </summary>
		void CollectTaskAndDescendants(Task task, List<Task> list)
		{
			list.Add(task);
			foreach (var child in task.ChildTasks)
			{
				CollectTaskAndDescendants(child, list);
			}
		}
        /// <summary>
        /// Walks up from row for the nearest row at parentLevel, giving up at the first shallower
        /// row so the result stays in the same branch; null if none is found.
        /// </summary>
        GanttTaskView FindNewParentView(int row, int parentLevel)
        {
            for (var i = row; i >= 0; i--)
            {
                if (this.TaskViews[i].IndentLevel == parentLevel)
                {
                    return this.TaskViews[i];
                }
                if (this.TaskViews[i].IndentLevel < parentLevel)
                {
                    break;
                }
            }
            return null;
        }
		/// <summary>
		/// Turns mySelectedTasks changes into IsSelected on views: removed tasks are looked up only
		/// if TaskViews still contains them, and added tasks have their views selected.
		/// </summary>
		void GanttTable_CollectionChangedOnItemSourceCollection(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (Task item in e.OldItems)
				{
					if (TaskViews.Contains(item))
					{
						var view = TaskViews[item];
						if (view != null)
						{
							view.IsSelected = false;
						}
					}
				}
			}
			if (e.NewItems != null)
			{
				foreach (Task item2 in e.NewItems)
				{
					var view2 = TaskViews[item2];
					if (view2 != null)
					{
						view2.IsSelected = true;
					}
				}
			}
		}

	    /// <summary>
	    /// Raises CreateNewTask with the task and its start and end, copying the delegate to a
	    /// local before the null check.
	    /// </summary>
	    internal void OnCreateNewTask(Task task, DateTime start, DateTime end)
	    {
	        var handler = CreateNewTask;
	        if (handler != null)
	        {
	            handler(this, new CreateNewTaskEventArgs(task, start, end));
	        }
	    }
    }
}
