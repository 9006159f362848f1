using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// This is the internal element which lays out the task items that are associated with a range of time.
    /// This control itself has no concrete representation or drawing, however. Rather it lays them out by having
    /// a DisplayRange which indicates the range of time it is expected to be drawing for.
    /// </summary>
    public class GanttChartRows : ItemsControl
    {
        GanttControl gc;
        MenuItem miConvertToMilestone;
        GanttTaskItemBar selectedTaskItemBar;
        ContextMenu contextMenu;

        /// <summary>
        /// The row context menu is built once here and then updated for each bar before it opens.
        /// </summary>
        public GanttChartRows()
        {

            this.RowContextMenu = CreateContextMenu();

        }

        private ContextMenu CreateContextMenu()
        {
            ContextMenu cm = new ContextMenu();
            miConvertToMilestone = new MenuItem { Header = TextResources.ResourceManager.GetString("ConvertToMilestoneString") };
            cm.Items.Add(miConvertToMilestone);

            miConvertToMilestone.Click += OnMenuItemSelected;

            return cm;
        }

        /// <summary>
        /// Update the context menu for the parameter task and open it unless the selection change is cancelled.
        /// </summary>
        internal void UpdateContextMenu(GanttTaskItemBar t)
        {
            // Parent (summary) tasks cannot become milestones, so the menu item is hidden for
            // them.
            if (t.IsParent)
            {
                this.miConvertToMilestone.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.miConvertToMilestone.Visibility = Visibility.Visible;
            }

            // The same menu item toggles between the two states; only its text changes.
            if (t.IsMilestone)
            {
                this.miConvertToMilestone.Header = TextResources.ResourceManager.GetString("ConvertToNormalTaskString");
            }
            else
            {
                this.miConvertToMilestone.Header = TextResources.ResourceManager.GetString("ConvertToMilestoneString");
            }



            GanttContextMenuEventArgs args = new GanttContextMenuEventArgs(
                RowContextMenu, MenuTrigger.ContextMenu, t);

            // Listeners can cancel the menu, or change its items, before it opens.
            this.GanttControl.OnBeforeContextMenu(args);
            if (!args.Cancel && VisualTreeHelpers.HasEnabledMenuItem(RowContextMenu))
            {
                // The bar is remembered only when the menu actually opens, and OnMenuItemSelected
                // acts on it.
                this.selectedTaskItemBar = t;
                RowContextMenu.IsOpen = true;
            }
        }

        private static void DependencyPropertyChangedMethod(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttChartRows renderStack = (GanttChartRows)d;
            renderStack.RecalcWidth();
        }

        /// <summary>
        /// The span is computed but not used.
        /// </summary>
        private void RecalcWidth()
        {
            TimeSpan r = this.EndTime - this.StartTime;
        }

        private void OnMenuItemSelected(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.selectedTaskItemBar.IsMilestone == false)
            {
                GanttTaskView.MakeMilestone(this.selectedTaskItemBar.TaskView.Task);
            }
            else
            {
                GanttTaskView.SetDurationFromScale(this.selectedTaskItemBar.TaskView.Task, this.GanttControl);
            }

        }
        #region Instance properties

        /// <summary>
        /// The currently used time scale type (hour or day)
        /// </summary>
        public TimeScaleType TimeScaleType
        {
            get { return (TimeScaleType)GetValue(TimeScaleTypeProperty); }
            internal set { SetValue(TimeScaleTypeProperty, value); }
        }

        /// <summary>
        /// This is how many pixels one time increment takes (i.e. number of pixels in 1 hour)
        /// </summary>
        public double TimeBandWidth
        {
            get { return (double)GetValue(TimeBandWidthProperty); }
            set { SetValue(TimeBandWidthProperty, value); }
        }

        /// <summary>
        /// The end time this renderstack wants to display.
        /// </summary>
        public DateTime EndTime
        {
            get { return (DateTime)GetValue(EndTimeProperty); }
            set { SetValue(EndTimeProperty, value); }
        }

        public GanttControl GanttControl
        {
            get
            {
                if (this.gc == null)
                {
                    this.gc = this.FindAncestorElement<GanttControl>();
                }

                return this.gc;
            }
        }

        /// <summary>
        /// The height of each row.
        /// </summary>
        public double RowHeight
        {
            get { return (double)GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }

        /// <summary>
        /// The start time this renderstack wants to display. 
        /// </summary>
        public DateTime StartTime
        {
            get { return (DateTime)GetValue(StartTimeProperty); }
            set { SetValue(StartTimeProperty, value); }
        }

        internal System.Windows.Controls.ContextMenu RowContextMenu
        {
            get { return this.contextMenu; }
            set { this.contextMenu = value; }
        }

        public WorkTimeSchedule WorkTimeSchedule
        {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }
        #endregion

        #region UIElement overrides
        /// <summary>
        /// The wheel is passed to the table's scroll provider as one small step per event, so the
        /// rows and the table scroll together; the event is always marked handled.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {

            var provider = FrameworkElementAutomationPeer.CreatePeerForElement(
                this.GanttControl.GanttTable) as IScrollProvider;
            if (provider != null && provider.VerticallyScrollable == true)
            {
                if (e.Delta > 0)
                {
                    provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
                }
                else
                {
                    provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
                }
            }
            e.Handled = true;
            base.OnMouseWheel(e);
        }
        #endregion


        // Using a DependencyProperty as the backing store for TimeScaleType.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TimeScaleTypeProperty =
            DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), typeof(GanttChartRows),
                new PropertyMetadata(TimeScaleType.Hours,
                    new PropertyChangedCallback(DependencyPropertyChangedMethod)));



        // Using a DependencyProperty as the backing store for TimeBandWidth.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TimeBandWidthProperty =
            DependencyProperty.Register("TimeBandWidth", typeof(double), typeof(GanttChartRows),
                new PropertyMetadata(25.0, new PropertyChangedCallback(DependencyPropertyChangedMethod)));



        // Using a DependencyProperty as the backing store for EndTime.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(DateTime), typeof(GanttChartRows),
                new PropertyMetadata(DateTime.Now, new PropertyChangedCallback(DependencyPropertyChangedMethod)));



        // Using a DependencyProperty as the backing store for RowHeight.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RowHeightProperty =
            DependencyProperty.Register("RowHeight", typeof(double), typeof(GanttChartRows), new PropertyMetadata((double)20));



        // Using a DependencyProperty as the backing store for StartTime.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof(DateTime), typeof(GanttChartRows),
                new PropertyMetadata(DateTime.Now, new PropertyChangedCallback(DependencyPropertyChangedMethod)));
        // Using a DependencyProperty as the backing store for WorkTimeSchedule.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttChartRows), null);


    }
}
