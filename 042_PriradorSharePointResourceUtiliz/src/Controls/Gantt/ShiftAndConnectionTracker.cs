/*
 * Tracks a mouse drag on a Gantt task bar and turns it either into a shift of the task's start
 * time or into a new finish-to-start dependency on another bar. StartTracking records the bar, its
 * ancestor controls, its original times and its row offset. MouseMovedTo then receives the drag
 * offsets, picks a mode once enough moves have arrived, and updates the popups, the proposed times
 * or the drop target. EndTracking commits or cancels the result and clears the state. A single
 * shared instance is reached through Global, and the popups use it as their DataContext.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class ShiftAndConnectionTracker : INotifyPropertyChanged
    {
        #region Instance level fields.
        string connectingInfoToTaskText;
        string connectingInfoFromTaskText;
        GanttChart chart;
        GanttControl gc;
        /// <summary>
        /// Backs Global and is created on first access.
        /// </summary>
        static ShiftAndConnectionTracker instance;
        GanttTaskItemBar taskItemBarBeingShiftedOrConnected;
        /// <summary>
        /// The items control that holds the dragged bar; it supplies the read-only flags, the row
        /// height and the coordinate origin for hit testing.
        /// </summary>
        GanttTaskItemsControl elementBeingClickedOn;
        GanttTaskItemBar currentDropTarget;
        double myItemYClickedOn;
        double xOffsetForRectangleClickedOn;
        /// <summary>
        /// Vertical offset of the dragged bar's row inside the items control, set by StartTracking
        /// as row index times row height.
        /// </summary>
        double yOffsetForRectangleClickedOn;
        double xOffsetForItemClickedOn;
        bool isConnecting;
        bool isShifting;
        DateTime myOriginalStartTime, myOriginalEndTime;
        double myOriginalBandX;
        /// <summary>
        /// Counts MouseMovedTo calls since StartTracking; no mode is chosen before the sixth call.
        /// </summary>
        int shiftCount;
        /// <summary>
        /// Cache for the GanttControl property, found lazily from the items control; this is
        /// separate from gc, which StartTracking sets directly.
        /// </summary>
        GanttControl ganttControl;
       #endregion

        #region Implement INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Private methods.
        /// <summary>
        /// Copies the dragged task's name into the from-text only while connecting, and raises no
        /// PropertyChanged.
        /// </summary>
        void ConnectingInfoUpdate()
        {
            if (IsConnecting)
                ConnectingInfoFromTaskText = taskItemBarBeingShiftedOrConnected.TaskView.Task.TaskName;
        }

        #endregion

        #region Public methods
        /// <summary>
        /// If cancelling out just clear all the state.  Otherwise commit the shift or connection.
        /// </summary>
        public void EndTracking(bool cancel)
        {
            if (IsConnecting)
            {
                // A dependency is created only when tracking is not cancelled, a drop target
                // exists, and the model still allows a dependency between the two tasks.
                if (!cancel && this.CurrentDropTarget != null)
                {
                    Task fromTask = this.taskItemBarBeingShiftedOrConnected.TaskView.Task;
                    Task toTask = this.currentDropTarget.TaskView.Task;

                    if (this.GanttControl.Model.CanCreateDependency(fromTask, toTask))
                        this.GanttControl.Model.CreateFinishToStartDependency(fromTask, toTask);
                }

                if (this.taskItemBarBeingShiftedOrConnected.connectingInfoPopup != null)
                    this.taskItemBarBeingShiftedOrConnected.connectingInfoPopup.IsOpen = false;
            }
            else if (IsShifting)
            {
                if (!cancel)
                {
                    // The proposed start is snapped once more, then stored as both
                    // PreferredStartTime and StartTime.
                    DateTime proposedTime = gc.SnapTimeToTimeScaleWithWorktimeCheck(ProposedStartTime);

                    this.taskItemBarBeingShiftedOrConnected.TaskView.Task.PreferredStartTime = proposedTime;
                    this.taskItemBarBeingShiftedOrConnected.TaskView.Task.StartTime = proposedTime;
                }

                if (this.taskItemBarBeingShiftedOrConnected.shiftingInfoPopup != null)
                    taskItemBarBeingShiftedOrConnected.shiftingInfoPopup.IsOpen = false;

                // This runs whether or not the shift was cancelled.
                this.taskItemBarBeingShiftedOrConnected.HandlingShifting();
            }

            // The reset runs for both modes and for a click that never became a drag. It reads the
            // tracked bar below, so EndTracking must follow a StartTracking call.
            this.gc = null;
            this.chart = null;
            this.xOffsetForRectangleClickedOn = 0;
            this.IsConnecting = false;
            this.IsShifting = false;
            this.taskItemBarBeingShiftedOrConnected.ConnectorCueVisibility = Visibility.Collapsed;
            this.taskItemBarBeingShiftedOrConnected.ConnectorCueBorderVisibility = Visibility.Collapsed;
            this.CurrentDropTarget = null;
            this.taskItemBarBeingShiftedOrConnected = null;
            this.elementBeingClickedOn = null;

        }

        /// <summary>
        /// Update the ProposedStartTime/EndTime for shifting, and the DropTarget for connecting 
        /// </summary>
        public void MouseMovedTo(double xDelta, double yDelta)
        {
            shiftCount++;

            //This prevents us from shifting on a slight mouse down/mouse up movement.
            if (shiftCount >= 6)
            {

                // The mode is chosen once per drag. A vertical move of more than 4 pixels starts
                // connecting unless dependency lines are read-only. Otherwise, a horizontal move
                // of more than 4 pixels starts shifting when start times are editable, but a
                // parent bar may shift only when summary times are not calculated automatically.
                if (!IsConnecting && !IsShifting)
                {
                    if (Math.Abs(yDelta) > 4 && !this.elementBeingClickedOn.IsDepLinesReadOnly)
                    {
                        IsConnecting = true;
                    }
                    else if (!taskItemBarBeingShiftedOrConnected.IsParent ||
                        !GanttControl.AutoCalculateSummaryTaskTimes)
                    {
                        if (Math.Abs(xDelta) > 4 && elementBeingClickedOn.IsStartTimesReadOnly == false)
                        {
                            IsShifting = true;
                        }
                    }
                }

                if (!IsConnecting)
                {
                    if (IsShifting)
                    {
                        if (null != this.taskItemBarBeingShiftedOrConnected.shiftingInfoPopup)
                        {
                            Popup popup = this.taskItemBarBeingShiftedOrConnected.shiftingInfoPopup;
                            double xOffset = this.taskItemBarBeingShiftedOrConnected.CanvasLeft;
                            double yOffset = taskItemBarBeingShiftedOrConnected.Height + 10;
                            // Only the Y of the transformed point is kept, which places the popup
                            // 10 pixels below the bar in chart coordinates; its X stays the bar's
                            // raw CanvasLeft.
                            yOffset = this.taskItemBarBeingShiftedOrConnected.TransformToVisual(this.taskItemBarBeingShiftedOrConnected.GanttChart).Transform(new Point(xOffset, yOffset)).Y;
                            popup.HorizontalOffset = xOffset;
                            popup.VerticalOffset = yOffset;
                            popup.DataContext = this;
                            popup.IsOpen = true;
                        }

                        // The cue border follows the mouse, starting from where it was when the
                        // drag began.
                        this.taskItemBarBeingShiftedOrConnected.CueBorderCanvasLeft = myOriginalBandX + xDelta;
                        xOffsetForRectangleClickedOn = xDelta;

                        // Passes AddWorkUnits the cue's position and that position plus the drag,
                        // both converted to time bands and stepped from the bar's start time under
                        // its work schedule. Example: with a band width of 25, a 50-pixel drag
                        // puts the two positions 2 bands apart.
                        DateTime newSpot = TimeScaleCalculator.AddWorkUnits(this.taskItemBarBeingShiftedOrConnected.TimeScaleType,
                                                                this.taskItemBarBeingShiftedOrConnected.StartTime,
                                                                (this.taskItemBarBeingShiftedOrConnected.GetCueBorderCanvasLeft()) / GanttControl.TimeBandWidth,
                                                                (this.taskItemBarBeingShiftedOrConnected.GetCueBorderCanvasLeft() + xOffsetForRectangleClickedOn) / GanttControl.TimeBandWidth,
                                                                taskItemBarBeingShiftedOrConnected.WorkTimeSchedule);

                        DateTime swallowedEndTime = DateTime.MaxValue;
                        // Replaces newSpot with a work-time-capped start and fills the end time
                        // from the task's effort; both values are then snapped to the time scale.
                        gc.SnapAndCapDateToWorktime(newSpot,
                            taskItemBarBeingShiftedOrConnected.TaskView.Task.Effort,
                            out newSpot,
                            out swallowedEndTime);
                        ProposedStartTime = gc.SnapTimeToTimeScaleWithWorktimeCheck(newSpot);
                        ProposedEndTime = gc.SnapTimeToTimeScaleWithWorktimeCheck(swallowedEndTime);

                        // Raised by hand because the auto-properties and HasChanged do not notify
                        // on their own.
                        OnPropertyChanged(new PropertyChangedEventArgs("ProposedStartTime"));
                        OnPropertyChanged(new PropertyChangedEventArgs("ProposedEndTime"));
                        OnPropertyChanged(new PropertyChangedEventArgs("HasChanged"));
                    }

                    // Shifting, or a drag not yet classified, ends here; the code below handles
                    // connecting only.
                    return;
                }

                if (null != this.taskItemBarBeingShiftedOrConnected.connectingInfoPopup)
                {
                    Popup popup = this.taskItemBarBeingShiftedOrConnected.connectingInfoPopup;
                    // Places the connecting popup about 100 pixels above the bar, clamped at the
                    // chart's top edge and 250 pixels left of the bar.
                    double yOffset = taskItemBarBeingShiftedOrConnected.Height - 100;
                    yOffset = this.taskItemBarBeingShiftedOrConnected.TransformToVisual(this.taskItemBarBeingShiftedOrConnected.GanttChart).Transform(new Point(0, yOffset)).Y;
                    if (yOffset < 0) yOffset = 0;

                    popup.HorizontalOffset = this.taskItemBarBeingShiftedOrConnected.CanvasLeft - 250;
                    popup.VerticalOffset = yOffset;
                    popup.DataContext = this;
                    popup.IsOpen = true;
                }

                // The hit-test point is the click position plus the drag, with the row offset
                // added so the point is in the items control's coordinates.
                Point p = new Point(
                    xOffsetForItemClickedOn + xDelta,
                    yOffsetForRectangleClickedOn + myItemYClickedOn + yDelta);

                // FindElementsInHostCoordinates takes a point in root-visual coordinates, hence
                // the transform.
                var list = VisualTreeHelper.
                    FindElementsInHostCoordinates(this.elementBeingClickedOn.TransformToVisual(Application.Current.RootVisual).Transform(p),
                        elementBeingClickedOn);

                GanttTaskItemBar dms = null;
                foreach (var uielem in list)
                {
                    GanttTaskItemBar m = null;
                    // Only a bar's own BarRectangle or BarPolygon counts as a hit, and the first
                    // other bar that is not read-only wins.
                    if ((uielem is Rectangle && ((Rectangle)uielem).Name == "BarRectangle") ||
                        (uielem is Polygon && ((Polygon)uielem).Name == "BarPolygon"))
                    {
                        m = VisualTreeHelpers.FindAncestor<GanttTaskItemBar>(uielem);
                    }

                    if (m != null && m != taskItemBarBeingShiftedOrConnected && m.IsTaskReadOnly == false)
                    {
                        dms = m;
                        break;

                    }
                }

                // A target the model refuses is dropped, so the cue border and the to-text are
                // cleared.
                if (dms != null)
                {
                    Task from = this.taskItemBarBeingShiftedOrConnected.TaskView.Task;
                    Task to = dms.TaskView.Task;
                    if (this.GanttControl.Model.CanCreateDependency(from, to) == false)
                    {
                        dms = null;
                    }

                }
                CurrentDropTarget = dms;

            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        /// <summary>
        /// Call this from the mouse down event on a connector anchor or on the end or start of a task item bar
        /// to start interactive/premodal tracking or shift or connect activity.
        /// </summary>
        public void StartTracking(GanttTaskItemBar renderer, double x, double y)
        {
            // Resetting the count here makes every drag pass six moves again before a mode is
            // picked.
            shiftCount = 0;

            //This should never happen, but let's just turn off what's already on in case it does.
            if (this.taskItemBarBeingShiftedOrConnected != null)
            {
                // The shared tracker holds only one bar, so any tracking still open is ended as
                // cancelled.
                EndTracking(true);
            }

            //Initialize and set up state variables.
            this.gc = renderer.FindAncestorElement<GanttControl>();
            this.chart = renderer.FindAncestorElement<GanttChart>();

            this.xOffsetForItemClickedOn = x;
            this.myItemYClickedOn = y;
            this.taskItemBarBeingShiftedOrConnected = renderer;
            this.elementBeingClickedOn = renderer.FindAncestorElement<GanttTaskItemsControl>();
            // Clears the cached GanttControl so it is looked up again from the new items control.
            this.ganttControl = null;

            // The original start is what HasChanged compares against, and myOriginalBandX is the
            // base the cue border moves from.
            this.myOriginalStartTime = renderer.TaskView.Task.StartTime;
            myOriginalEndTime = renderer.TaskView.Task.EndTime;
            this.myOriginalBandX = renderer.CueBorderCanvasLeft;
            if (renderer.toBeShiftedRectangle != null)
            {
                // Collapses the line to a zero-length point at the click position.
                renderer.toBeShiftedRectangle.X1 = x;
                renderer.toBeShiftedRectangle.Y1 = y;
                renderer.toBeShiftedRectangle.X2 = renderer.toBeShiftedRectangle.X1;
                renderer.toBeShiftedRectangle.Y2 = renderer.toBeShiftedRectangle.Y1;
            }
           

            IsConnecting = false;
            renderer.ConnectorCueBorderVisibility = Visibility.Visible;

            //Figure out which row we should highlight the connection on.
            //We take the list of rows and find the index of the element we're dragging on.
            var x2 = new System.Collections.Generic.List<GanttTaskItemBar>();
            VisualTreeHelpers.CollectDescendants(elementBeingClickedOn, ref x2, false, true);
            // Row index times row height. A bar that is not found gives index -1 and so a negative
            // offset.
            yOffsetForRectangleClickedOn = x2.IndexOf(taskItemBarBeingShiftedOrConnected) * elementBeingClickedOn.RowHeight;
        }

        #endregion

        #region Instance properties.
        public string ConnectingInfoFromTaskText
        {
            get { return connectingInfoFromTaskText; }
            set { connectingInfoFromTaskText = value; }
        }
        /// <summary>
        /// Notifies only on an actual change, unlike ConnectingInfoFromTaskText, which never
        /// notifies.
        /// </summary>
        public string ConnectingInfoToTaskText
        {
            get
            {
                return this.connectingInfoToTaskText;
            }
            set
            {
                if (this.connectingInfoToTaskText != value)
                {
                    this.connectingInfoToTaskText = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ConnectingInfoToTaskText"));
                }
            }
        }
        public GanttTaskItemBar CurrentDropTarget
        {
            get
            {
                return this.currentDropTarget;
            }
            set
            {
                // Changing the target hides the old target's cue border and clears the to-text,
                // then shows the new target's cue border and task name; setting null only clears.
                if (this.currentDropTarget != value)
                {
                    if (this.currentDropTarget != null)
                    {
                        this.currentDropTarget.ConnectorCueBorderVisibility = Visibility.Collapsed;
                        this.ConnectingInfoToTaskText = String.Empty;
                    }
                    
                    this.currentDropTarget = value;
                    
                    if (this.currentDropTarget != null)
                    {
                        currentDropTarget.ConnectorCueBorderVisibility = Visibility.Visible;
                        this.ConnectingInfoToTaskText = currentDropTarget.TaskView.Task.TaskName;
                    }
                
                    OnPropertyChanged(new PropertyChangedEventArgs("CurrentDropTarget"));
                }
            }
        }
        /// <summary>
        /// The first read after StartTracking needs elementBeingClickedOn to be set, because the
        /// lookup starts there.
        /// </summary>
        GanttControl GanttControl
        {
            get
            {
                if (ganttControl == null)
                {
                    ganttControl = this.elementBeingClickedOn.FindAncestorElement<GanttControl>();
                }
                return ganttControl;
            }
        }
        /// <summary>
        /// One lazily created tracker is shared by all bars.
        /// </summary>
        public static ShiftAndConnectionTracker Global
        {
            get
            {
                if (instance == null)
                    instance = new ShiftAndConnectionTracker();

                return instance;
            }
        }
        public bool HasChanged
        {
            get
            {
                // True when the proposed start differs from the task's start as recorded by
                // StartTracking.
                return myOriginalStartTime != ProposedStartTime;
            }
        }
        public bool IsConnecting
        {
            get { return isConnecting; }
            // Toggling shows or hides the dragged bar's connector cue and refreshes the from-text,
            // so a bar must be tracked whenever this changes.
            set
            {
                if (isConnecting != value)
                {
                    isConnecting = value;
                    if (value)
                    {
                        taskItemBarBeingShiftedOrConnected.ConnectorCueVisibility = Visibility.Visible;
                    }
                    else
                    {
                        taskItemBarBeingShiftedOrConnected.ConnectorCueVisibility = Visibility.Collapsed;
                    }
                    this.ConnectingInfoUpdate();
                }
            }
        }
        public bool IsShifting
        {
            get
            {
                return isShifting;
            }
            set
            {
                if (isShifting != value)
                {
                    isShifting = value;
                }
            }
        }
        public bool IsTracking
        {
            get
            {
                // True once a drag has been classified as either mode.
                return this.IsConnecting || this.IsShifting;
            }
        }
        public DateTime ProposedEndTime { get; set; }
        public DateTime ProposedStartTime { get; set; }
        #endregion
    }
}
