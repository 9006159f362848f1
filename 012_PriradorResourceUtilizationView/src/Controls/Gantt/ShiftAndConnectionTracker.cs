/*
 * Tracks one mouse drag at a time on a Gantt task bar and turns it into either a shift of the
 * task's start time or a new dependency between two tasks. StartTracking records the pressed bar,
 * its ancestor controls and its original times; MouseMovedTo then picks a mode from the drag
 * deltas, and on each later move either updates proposed times and the shift popup or hit-tests
 * for a drop target bar. EndTracking commits or discards the result and clears the per-drag state.
 * All of this state sits on the one shared instance exposed by Global, so StartTracking must run
 * before MouseMovedTo and EndTracking. Property change notifications feed the popups, which get
 * this instance as their DataContext.
 */
using Prirador.ResourceUtilization.View.Controls.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    /// <summary>
    /// Keeps track of shift and connect mouse operations on GanttTaskItemBar items
    /// </summary>
    public class ShiftAndConnectionTracker : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for the name of the target task; it is set and cleared only through the
        /// CurrentDropTarget setter.
        /// </summary>
        private string _ConnectingInfoToTaskText;
        private GanttChart _GanttChart;
        private GanttControl _GanttControl;
        /// <summary>
        /// The single shared instance, created lazily on first access to Global.
        /// </summary>
        private static ShiftAndConnectionTracker _Global;
        private GanttTaskItemBar _Owner;
        private GanttTaskItemsControl _TaskItemsControl;
        private GanttTaskItemBar _CurrentDropTarget;
        /// <summary>
        /// Pointer y at StartTracking, in the coordinates of the pressed bar's caller; it is
        /// combined with _CurTaskYOffset to place the pointer inside the task items control during
        /// hit testing.
        /// </summary>
        private double _CurTaskRowTop;
        private double _CurTaskYOffset;
        /// <summary>
        /// Pointer x at StartTracking; in connect mode xDelta is added to it to find the current
        /// pointer position.
        /// </summary>
        private double _CurXOffset;
        /// <summary>
        /// Horizontal offset used for the current shift; it is reset to zero in EndTracking.
        /// </summary>
        private double _CurXTotalOffset;
        private bool _IsConnecting;
        private bool _IsShifting;
        private DateTime _OriginalStartTime;
        private DateTime _OriginalEndTime;
        /// <summary>
        /// Cue border position at StartTracking; during a shift the border is moved relative to
        /// this value, not to its previous position.
        /// </summary>
        private double _OriginalCueBorderLeft;
        /// <summary>
        /// Counts MouseMovedTo calls since StartTracking, so the first few moves after a press
        /// never start a shift or connect.
        /// </summary>
        private int _mouseMoveCounter;
        private GanttControl _ownerGanttControl;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets string for detailing what task being connected
        /// </summary>
        public string ConnectingInfoFromTaskText
        {
            get;
            set;
        }

        /// <summary>
        /// Gets string for detailing what task being connected to
        /// </summary>
        public string ConnectingInfoToTaskText
        {
            get
            {
                return _ConnectingInfoToTaskText;
            }
            set
            {
                if (_ConnectingInfoToTaskText != value)
                {
                    _ConnectingInfoToTaskText = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ConnectingInfoToTaskText"));
                }
            }
        }

        /// <summary>
        /// Gets the target item of the connecting operation
        /// </summary>
        public GanttTaskItemBar CurrentDropTarget
        {
            get
            {
                return _CurrentDropTarget;
            }
            set
            {
                // Only a real change of target updates the cue borders and text, so repeated hits
                // on the same bar during a drag cause no redundant work or notifications.
                if (_CurrentDropTarget != value)
                {
                    // The old target's cue border is hidden and the target text cleared before the
                    // new target is stored, so at most one bar shows the connector cue border;
                    // assigning null just clears the old one.
                    if (_CurrentDropTarget != null)
                    {
                        _CurrentDropTarget.ConnectorCueBorderVisibility = Visibility.Collapsed;
                        ConnectingInfoToTaskText = string.Empty;
                    }

                    _CurrentDropTarget = value;
                    if (_CurrentDropTarget != null)
                    {
                        _CurrentDropTarget.ConnectorCueBorderVisibility = Visibility.Visible;
                        ConnectingInfoToTaskText = _CurrentDropTarget.TaskView.Task.TaskName;
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs("CurrentDropTarget"));
                }
            }
        }

        /// <summary>
        /// Lazily finds the GanttControl above the task items control and caches it. StartTracking
        /// resets the cache, so each drag looks it up again from that drag's own task items
        /// control.
        /// </summary>
        private GanttControl _ownerGanttControl2
        {
            get
            {
                if (_ownerGanttControl == null)
                {
                    _ownerGanttControl = VisualTreeUtils.FindLogicalParentOfType<GanttControl>(_TaskItemsControl);
                }

                return _ownerGanttControl;
            }
        }

        /// <summary>
        /// Gets or sets a flag if a connection operation is underway
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                return _IsConnecting;
            }
            set
            {
                // The setter dereferences _Owner, so it may only be changed while a drag is being
                // tracked; EndTracking sets it to false before clearing _Owner for this reason.
                if (_IsConnecting != value)
                {
                    _IsConnecting = value;
                    if (value)
                    {
                        _Owner.ConnectorCueVisibility = Visibility.Visible;
                    }
                    else
                    {
                        _Owner.ConnectorCueVisibility = Visibility.Collapsed;
                    }

                    ConnectingInfoProperties();
                }
            }
        }

        /// <summary>
        /// Gets the global shift and connect manager
        /// </summary>
        public static ShiftAndConnectionTracker Global
        {
            get
            {
                if (_Global == null)
                {
                    _Global = new ShiftAndConnectionTracker();
                }

                return _Global;
            }
        }

        public bool HasChanged
        {
            get
            {
                // Only the start time is compared, so a proposal that changes just the end time
                // still reports no change.
                return _OriginalStartTime != ProposedStartTime;
            }
        }

        /// <summary>
        /// Gets or sets a flag if a shift operation is in progress
        /// </summary>
        public bool IsShifting
        {
            get
            {
                return _IsShifting;
            }
            set
            {
                if (_IsShifting != value)
                {
                    _IsShifting = value;
                }
            }
        }

        /// <summary>
        /// Gets if a shift or connect is in progress
        /// </summary>
        public bool IsTracking
        {
            get
            {
                return IsConnecting || IsShifting;
            }
        }

        /// <summary>
        /// Gets or sets the proposed end time of a shift operation in progress
        /// </summary>
        public DateTime ProposedEndTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the proposed start time of a shift operation in progress
        /// </summary>
        public DateTime ProposedStartTime
        {
            get;
            set;
        }

        /// <summary>
        /// Flags the end of a tracking operation (connect or shift)
        /// </summary>
        /// <param name="cancel">A value indicating if escape was pressed - cancelling any changes</param>
        public void EndTracking(bool cancel)
        {
            // Connect takes precedence over shift here, matching MouseMovedTo, which never turns
            // both flags on.
            if (IsConnecting)
            {
                //Create dependencyTask and save it
                if (!cancel && CurrentDropTarget != null)
                {
                    var sourceTask = _Owner.TaskView.Task;
                    var destinationTask = _CurrentDropTarget.TaskView.Task;

                    if (_ownerGanttControl2.Model.IfWeCanCreateDependency(sourceTask, destinationTask))
                    {
                        _ownerGanttControl2.Model.TryCreatDependency(sourceTask, destinationTask);
                    }
                    
                }
                
                if (_Owner.depLinesPopup != null)
                {
                    _Owner.depLinesPopup.IsOpen = false;
                }
            }
            else if (IsShifting)
            {
                //Change task start time and save it
                if (!cancel)
                {
                    // ProposedStartTime is passed through GetDateTimeFromBarLeft before it is
                    // written to both the preferred and the actual start time of the task.
                    DateTime newStartTime = _GanttControl.GetDateTimeFromBarLeft(this.ProposedStartTime);
                    _Owner.TaskView.Task.PreferredStartTime = newStartTime;
                    _Owner.TaskView.Task.StartTime = newStartTime;
                }

                if (_Owner.lblShifting != null)
                {
                    _Owner.lblShifting.IsOpen = false;
                }

                _Owner.OnEndTaskShifting();
            }

            // The cleanup runs for cancelled and completed drags alike. The flags are reset before
            // _Owner is cleared because the IsConnecting setter and the cue visibility lines still
            // need the owner bar.
            this._GanttControl = null;
            this._GanttChart = null;

            _CurXTotalOffset = 0d;
            IsConnecting = false;
            IsShifting = false;
            _Owner.ConnectorCueVisibility = Visibility.Collapsed;
            _Owner.ConnectorCueBorderVisibility = Visibility.Collapsed;

            // Clearing the drop target hides its cue border and empties the target text through
            // the property setter.
            CurrentDropTarget = null;
            _Owner = null;
            _TaskItemsControl = null;
        }

        /// <summary>
        /// Mouse was moved and offsets have been calculated
        /// </summary>
        /// <param name="xDelta">x position change since last move</param>
        /// <param name="yDelta">y position change since last move</param>
        public void MouseMovedTo(double xDelta, double yDelta)
        {
            // Worked example: after StartTracking the counter is 0, so moves one to five only
            // count, and the sixth and every later move are processed.
            _mouseMoveCounter++;
            if (_mouseMoveCounter >= 6)
            {
                if (IsConnecting == false && IsShifting == false)
                {
                    // The mode is chosen once per drag. A vertical move over 4 pixels starts a
                    // connect if dependency lines are editable; otherwise a horizontal move over 4
                    // pixels starts a shift, but only for non-parent bars or when summary times
                    // are not auto-calculated, and only if start times are editable. Once a mode
                    // is set, this block is skipped for the rest of the drag.
                    if (Math.Abs(yDelta) > 4 && _TaskItemsControl.IsDepLinesReadOnly == false)
                    {
                        IsConnecting = true;
                    }
                    else if (_Owner.IsParent == false || _ownerGanttControl2.AutoCalculateSummaryTaskTimes == false)
                    {
                        if (Math.Abs(xDelta) > 4)
                        {
                            if (_TaskItemsControl.IsStartTimesReadOnly == false)
                            {
                                IsShifting = true;
                            }
                        }
                    }
                }

                if (IsConnecting == false)
                {
                    if (IsShifting)
                    {
                        #region Shift bar code

                        //Shift bar code
                        if (_Owner.lblShifting != null)
                        {
                            // The shifting label is placed at the bar's left edge and 10 units
                            // below its bottom, with the vertical position converted into
                            // GanttChart coordinates.
                            double x = _Owner.CanvasLeft;
                            double y = _Owner.Height + 10;

                            var newPoint = _Owner.TransformToVisual(_Owner.GanttChart).Transform(new Point(x, y));

                            _Owner.lblShifting.HorizontalOffset = x;
                            _Owner.lblShifting.VerticalOffset = newPoint.Y;
                            _Owner.lblShifting.DataContext = this;
                            _Owner.lblShifting.IsOpen = true;
                        }

                        // xDelta is applied to the original cue border position and stored as the
                        // total offset, so it is treated as the distance from where the drag
                        // began, not as a step since the last move.
                        _Owner.CueBorderCanvasLeft = _OriginalCueBorderLeft + xDelta;
                        _CurXTotalOffset = xDelta;

                        // The bar's left edge before and after the offset, each divided by
                        // TimeBandWidth, give start and end positions in time bands. AddWorkUnits
                        // moves the bar's start time between them under the bar's scale type and
                        // work time schedule.
                        DateTime newStart = TimeScaleCalculator.AddWorkUnits(_Owner.TimeScaleType, _Owner.StartTime, _Owner.GetCanvasLeft() / _ownerGanttControl2.TimeBandWidth, (_Owner.GetCanvasLeft() + _CurXTotalOffset) / _ownerGanttControl2.TimeBandWidth, _Owner.WorkTimeSchedule);
                        DateTime endTime = DateTime.MaxValue;
                        // calcualateNewTime receives the shifted start and the task effort and
                        // writes the resulting start and end back through the ref arguments; the
                        // end starts as DateTime.MaxValue before this call.
                        this._GanttControl.calcualateNewTime(newStart, _Owner.TaskView.Task.Effort, ref newStart, ref endTime);

                        ProposedStartTime = this._GanttControl.GetDateTimeFromBarLeft(newStart);
                        ProposedEndTime = this._GanttControl.GetDateTimeFromBarLeft(endTime);

                        // These notifications refresh the shifting label, whose DataContext is
                        // this instance.
                        this.OnPropertyChanged(new PropertyChangedEventArgs("ProposedStartTime"));
                        this.OnPropertyChanged(new PropertyChangedEventArgs("ProposedEndTime"));
                        this.OnPropertyChanged(new PropertyChangedEventArgs("HasChanged"));

                        #endregion
                    }
                }
                else
                {
                    #region Connect Code

                    if (_Owner.depLinesPopup != null)
                    {
                        Popup depLinesPopup = _Owner.depLinesPopup;

                        // The popup is placed 100 units above the bar's bottom edge, e.g. a bar 24
                        // high gives -76, and the converted position is clamped to 0 so the popup
                        // never opens above the top of the chart.
                        double y = _Owner.Height - 100;

                        y = _Owner.TransformToVisual(_Owner.GanttChart).Transform(new Point(0, y)).Y;
                        if (y < 0)
                        {
                            y = 0;
                        }

                        // Horizontally the popup opens 250 units to the left of the bar.
                        depLinesPopup.HorizontalOffset = _Owner.CanvasLeft - 250;
                        depLinesPopup.VerticalOffset = y;
                        depLinesPopup.DataContext = this;
                        depLinesPopup.IsOpen = true;
                    }

                    // The pointer position inside the task items control is the start point plus
                    // the deltas; the y part adds the owner's row offset computed in
                    // StartTracking.
                    Point point = new Point(this._CurXOffset + xDelta, this._CurTaskRowTop + this._CurTaskYOffset + yDelta);

                    // FindElementsInHostCoordinates expects a point relative to the application's
                    // root visual, so the point is transformed there first.
                    var newpoint = this._TaskItemsControl.TransformToVisual(Application.Current.RootVisual).Transform(point);

                    IEnumerable<UIElement> elements = VisualTreeHelper.FindElementsInHostCoordinates(newpoint, this._TaskItemsControl);

                    GanttTaskItemBar dropTarget = null;
                    GanttTaskItemBar taskItemBar;
                    foreach (UIElement element in elements)
                    {
                        taskItemBar = null;

                        // Only the shapes named BarRectangle or BarPolygon count as hits; every
                        // other element under the pointer is ignored.
                        if ((element is Rectangle && ((Rectangle)element).Name == "BarRectangle")
                            || (element is Polygon && ((Polygon)element).Name == "BarPolygon"))
                        {
                            taskItemBar = VisualTreeUtils.FindLogicalParentOfType<GanttTaskItemBar>(element);
                        }

                        // The first hit bar that is not the dragged bar and is not read-only wins;
                        // later elements are not examined.
                        if (taskItemBar != null && taskItemBar != this._Owner
                            && taskItemBar.IsTaskReadOnly == false)
                        {
                            dropTarget = taskItemBar;
                            break;
                        }
                    }


                    if (dropTarget != null)
                    {
                        var sourceTask = _Owner.TaskView.Task;
                        var destinationTask = dropTarget.TaskView.Task;
                        // A bar the model would reject is treated as no target, so the user never
                        // sees a cue for a dependency that EndTracking would refuse.
                        if (_ownerGanttControl2.Model.IfWeCanCreateDependency(sourceTask, destinationTask) == false)
                        {
                            dropTarget = null;
                        }
                    }

                    this.CurrentDropTarget = dropTarget;
                    #endregion
                }
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// Only the source text is set here; it is not cleared when connecting ends and raises no
        /// change notification.
        /// </summary>
        private void ConnectingInfoProperties()
        {
            if (IsConnecting)
            {
                ConnectingInfoFromTaskText = _Owner.TaskView.Task.TaskName;
            }
        }

        /// <summary>
        /// Start tracking mouse operations for shift or connect
        /// </summary>
        /// <param name="renderer">Clicked renderer</param>
        public void StartTracking(GanttTaskItemBar renderer, double x, double y)
        {
            _mouseMoveCounter = 0;
            // A drag still in progress is ended as cancelled before the new one starts, so its
            // popups close and its task is left unchanged.
            if (_Owner != null)
            {
                EndTracking(true);
            }

            this._GanttControl = VisualTreeUtils.FindLogicalParentOfType<GanttControl>(renderer);
            this._GanttChart = VisualTreeUtils.FindLogicalParentOfType<GanttChart>(renderer);

            _CurXOffset = x;
            _CurTaskRowTop = y;

            _Owner = renderer;
            _TaskItemsControl = VisualTreeUtils.FindLogicalParentOfType<GanttTaskItemsControl>(renderer);
            _ownerGanttControl = null;
            // The original end time is stored but only the start time is used afterwards, by
            // HasChanged.
            _OriginalStartTime = _Owner.TaskView.Task.StartTime;
            _OriginalEndTime = _Owner.TaskView.Task.EndTime;
            _OriginalCueBorderLeft = _Owner.CueBorderCanvasLeft;

            // The drag line starts as a zero-length line at the press point.
            if (renderer.depDragLine != null)
            {
                renderer.depDragLine.X1 = x;
                renderer.depDragLine.Y1 = y;
                renderer.depDragLine.X2 = renderer.depDragLine.X1;
                renderer.depDragLine.Y2 = renderer.depDragLine.Y1;
            }

            // IsConnecting was reset by the previous EndTracking, so this assignment normally
            // changes nothing and the connector cue stays collapsed until a connect begins.
            IsConnecting = false;

            // The pressed bar shows its cue border from the moment of the press, before any mode
            // is chosen.
            renderer.ConnectorCueBorderVisibility = Visibility.Visible;

            var rendererList = new List<GanttTaskItemBar>();
            VisualTreeUtils.FindChildrenByType<GanttTaskItemBar>(_TaskItemsControl, ref rendererList, false, true);

            // The owner's row offset is its index among the bars found under the task items
            // control times the row height; e.g. index 3 with RowHeight 20 gives 60.
            _CurTaskYOffset = (rendererList.IndexOf(_Owner) * _TaskItemsControl.RowHeight);
        }
    }
}
