/*
 * Runs the Gantt control's print flow and defines the small data carriers that this flow and the
 * control's events use. PrintController waits for layout through a one-shot timer whose callback
 * is queued back to the UI thread. Once the print job's BeginPrint fires, Options decides which of
 * the owner control's print routines run. GridLayoutState is a plain holder for grid and chart
 * layout values passed between those routines. The event-argument classes take their inputs in the
 * constructor and expose only a few settable members that handlers can fill in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Printing;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// Shared between a timer and a PrintDocument, and its fields are set by the owner before
    /// printing. IsPrintStarted becomes true once BeginPrint fires, and from then on
    /// CheckLayoutReady does nothing.
    /// </summary>
    internal sealed class PrintController
    {
        public PrintDocument Document;
        public bool IsPrintStarted;
        public bool IsLayoutPending;
        public System.Threading.Timer LayoutTimer;
        public GanttControl OwnerControl;
        public PrintOptions Options;

        /// <summary>
        /// Runs on the UI thread. Before printing begins, it re-arms the timer for one shot after
        /// 2000 ms if no layout is pending and returns; Timeout.Infinite turns off repeats. If a
        /// layout is pending, it raises the owner's after-print event with no handler and no state.
        /// </summary>
        public void CheckLayoutReady()
        {
            if (!this.IsPrintStarted)
            {
                if (!this.IsLayoutPending)
                {
                    this.LayoutTimer.Change(2000, Timeout.Infinite);
                    return;
                }
                this.OwnerControl.InvokeAfterPrintEvent(null, null);
            }
        }

        /// <summary>
        /// Timer callbacks run on a thread-pool thread, so the check is queued onto the control's
        /// Dispatcher rather than touching UI state here.
        /// </summary>
        public void OnTimerElapsed(object state)
        {
            this.OwnerControl.Dispatcher.BeginInvoke(new Action(this.CheckLayoutReady));
        }

        public void OnBeginPrint(object sender, BeginPrintEventArgs e)
        {
            // Set first so a later CheckLayoutReady neither re-arms the timer nor raises the
            // after-print event.
            this.IsPrintStarted = true;
            switch (this.Options)
            {
                case PrintOptions.WYSIWYG:
                    this.OwnerControl.InternalPrint(this.Document);
                    break;
                case PrintOptions.Full:
                    // Full mode chains three steps. The layout state returned here goes to the
                    // chart print and to Print, with LargerY as the end-of-print callback, so all
                    // three share one state object.
                    GridLayoutState layoutState = this.OwnerControl.LargerX(this.Document, false, null);
                    this.OwnerControl.PrintGanttChart(this.Document, false, layoutState);
                    // Measured sizes of the chart panel and the grid, in the same order as the two
                    // print canvases passed next.
                    Size[] desiredSizes = new Size[] { this.OwnerControl.GanttChart.ChartPanel.DesiredSize, this.OwnerControl.GetGanttDG().DesiredSize };
                    this.OwnerControl.Print(this.Document, new Canvas[] { this.OwnerControl.PrintCanvas1, this.OwnerControl.PrintCanvas2 }, desiredSizes, new GanttControl.OnPrintEndHanlder(this.OwnerControl.LargerY), layoutState);
                    break;
                case PrintOptions.Grid:
                    this.OwnerControl.LargerX(this.Document, true, null);
                    break;
                case PrintOptions.Chart:
                    this.OwnerControl.PrintGanttChart(this.Document, true, null);
                    break;
                // Any other option value prints nothing.
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Stores values without validation. GetColumnWidths returns the same list instance that was
    /// stored, so a caller that changes it changes the saved state.
    /// </summary>
    internal class GridLayoutState
    {
        private bool _frozen;
        private bool _autoSized;
        private GridLength _headerHeight;
        private GridLength _chartWidth;
        private double _rowOffset;
        private double _scrollOffset;
        private double _zoomFactor;
        private List<DataGridLength> _columnWidths;

        public List<DataGridLength> GetColumnWidths()
        {
            return _columnWidths;
        }

        public void SetAutoSized(bool autoSized)
        {
            _autoSized = autoSized;
        }

        public void SetColumnWidths(List<DataGridLength> columnWidths)
        {
            _columnWidths = columnWidths;
        }

        public void SetScrollOffset(double scrollOffset)
        {
            _scrollOffset = scrollOffset;
        }

        public void SetHeaderHeight(GridLength headerHeight)
        {
            _headerHeight = headerHeight;
        }

        public double GetScrollOffset()
        {
            return _scrollOffset;
        }

        public void SetFrozen(bool frozen)
        {
            _frozen = frozen;
        }

        public void SetRowOffset(double rowOffset)
        {
            _rowOffset = rowOffset;
        }

        public void SetChartWidth(GridLength chartWidth)
        {
            _chartWidth = chartWidth;
        }

        public GridLength GetChartWidth()
        {
            return _chartWidth;
        }

        public void SetZoomFactor(double zoomFactor)
        {
            _zoomFactor = zoomFactor;
        }

        public GridLength GetHeaderHeight()
        {
            return _headerHeight;
        }

        public double GetZoomFactor()
        {
            return _zoomFactor;
        }

        public bool IsAutoSized()
        {
            return _autoSized;
        }

        public bool IsFrozen()
        {
            return _frozen;
        }

        public double GetRowOffset()
        {
            return _rowOffset;
        }
    }

    /// <summary>
    /// Time is fixed by the constructor; Text and Label start null for handlers to fill.
    /// </summary>
    internal class TimeLabelEventArgs : EventArgs
    {
        public TimeLabelEventArgs(DateTime time)
        {
            this.Time = time;
        }

        public DateTime Time { get; private set; }

        public string Text { get; set; }

        public string Label { get; set; }
    }

    /// <summary>
    /// VisibleTimes starts as an empty list. The property can't be replaced, but handlers can add
    /// times to it.
    /// </summary>
    internal class ViewRangeEventArgs : EventArgs
    {
        public ViewRangeEventArgs(DateTime viewStartTime, DateTime viewEndTime)
        {
            this.ViewStartTime = viewStartTime;
            this.ViewEndTime = viewEndTime;
            this.VisibleTimes = new List<DateTime>();
        }

        public IList<DateTime> VisibleTimes { get; private set; }

        public DateTime ViewEndTime { get; private set; }

        public DateTime ViewStartTime { get; private set; }
    }

    /// <summary>
    /// Cancel comes from CancelEventArgs and starts false; a handler sets it to veto the change at
    /// Index.
    /// </summary>
    internal class IndexCancelEventArgs : CancelEventArgs
    {
        public IndexCancelEventArgs(int index, bool isAdding)
        {
            this.Index = index;
            this.IsAdding = isAdding;
        }

        public int Index { get; private set; }

        public bool IsAdding { get; private set; }
    }

    /// <summary>
    /// Carries a move of Count rows from OldIndex to NewIndex; a handler sets Cancel to veto it.
    /// </summary>
    internal class RowMoveCancelEventArgs : CancelEventArgs
    {
        public RowMoveCancelEventArgs(int oldIndex, int newIndex, int count, bool isForced)
        {
            this.OldIndex = oldIndex;
            this.NewIndex = newIndex;
            this.Count = count;
            this.IsForced = isForced;
        }

        public int NewIndex { get; private set; }

        public int Count { get; private set; }

        public bool IsForced { get; private set; }

        public int OldIndex { get; private set; }
    }
}
