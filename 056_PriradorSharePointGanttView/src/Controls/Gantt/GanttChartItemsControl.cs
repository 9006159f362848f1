/*
 * Hosts the rows of the Gantt chart and acts as the shared source of timing values that each row
 * item binds to. GanttChartRows holds the visible range, time scale, band width, row height and
 * work schedule. It also owns a one-entry context menu that switches a task bar between milestone
 * and normal task, and it redirects mouse-wheel input to vertical scrolling of the GanttTable.
 * BaseGanttItemsControl adds the bar stroke, completing the set of property names that
 * BaseGanttCharItem binds to by name. Renaming any of them here breaks those bindings without an
 * exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prirador.SharePoint.GanttView.Controls.Utils;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// The menu, the click handling and the wheel redirection all go through the GanttControl
    /// property, so they need a GanttControl ancestor in the visual tree.
    /// </summary>
    public class GanttChartRows : ItemsControl
    {
        public static readonly DependencyProperty TimeScaleTypeProperty =
            DependencyProperty.Register(
                "TimeScaleType",
                typeof(TimeScaleType),
                typeof(GanttChartRows),
                new PropertyMetadata(TimeScaleType.Hours, OnBoundPropertyChanged));

        public static readonly DependencyProperty TimeBandWidthProperty =
            DependencyProperty.Register(
                "TimeBandWidth",
                typeof(double),
                typeof(GanttChartRows),
                new PropertyMetadata(25.0, OnBoundPropertyChanged));

        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register(
                "EndTime",
                typeof(DateTime),
                typeof(GanttChartRows),
                new PropertyMetadata(DateTime.Now, OnBoundPropertyChanged));

        /// <summary>
        /// No change callback: the row height reaches items only through their Height bindings.
        /// </summary>
        public static readonly DependencyProperty RowHeightProperty =
            DependencyProperty.Register(
                "RowHeight",
                typeof(double),
                typeof(GanttChartRows),
                new PropertyMetadata(20.0, null));

        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register(
                "StartTime",
                typeof(DateTime),
                typeof(GanttChartRows),
                new PropertyMetadata(DateTime.Now, OnBoundPropertyChanged));

        /// <summary>
        /// No change callback here either; items observe it through their own binding.
        /// </summary>
        public static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register(
                "WorkTimeSchedule",
                typeof(WorkTimeSchedule),
                typeof(GanttChartRows),
                new PropertyMetadata(null));

        private GanttControl m_ganttControl;

        /// <summary>
        /// The single menu entry, reused for both conversion directions; OpenMenu resets its header
        /// and visibility each time.
        /// </summary>
        private MenuItem m_GanttMilestoneTaskItem;

        /// <summary>
        /// The bar the menu was last opened for. It is set only when the menu actually opens, and
        /// the click handler reads it.
        /// </summary>
        private GanttTaskItemBar m_GanttTaskItemBar;

        private ContextMenu m_Menu;

        public GanttChartRows()
        {
            // Built once per instance; the same ContextMenu is reused for every bar.
            this.Menu = this.InitializeMenu();
        }

        private ContextMenu InitializeMenu()
        {
            ContextMenu menu = new ContextMenu();
            MenuItem m1 = new MenuItem();
            // Header taken from the text resources. OpenMenu overwrites it before every opening.
            m1.Header = TextResources.ResourceManager.GetString("ConvertToMilestoneString");
            this.m_GanttMilestoneTaskItem = m1;
            menu.Items.Add(this.m_GanttMilestoneTaskItem);
            this.m_GanttMilestoneTaskItem.Click += new RoutedEventHandler(this.m_GanttMilestoneTaskItem_Click);
            return menu;
        }

        /// <summary>
        /// Prepares the shared entry for this bar, then lets GanttControl subscribers inspect the
        /// menu or cancel through ItemMenuOpenedEventArgs before it opens. A parent bar gets the
        /// entry collapsed, and a milestone bar gets the convert-to-normal text. If a handler sets
        /// Cancel, or CanBeOpened returns false, the menu stays closed and the previously stored
        /// bar is kept.
        /// </summary>
        internal void OpenMenu(GanttTaskItemBar ganttTaskItemBar)
        {
            if (ganttTaskItemBar.IsParent)
            {
                this.m_GanttMilestoneTaskItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.m_GanttMilestoneTaskItem.Visibility = Visibility.Visible;
            }
            if (ganttTaskItemBar.IsMilestone)
            {
                this.m_GanttMilestoneTaskItem.Header = TextResources.ResourceManager.GetString("ConvertToNormalTaskString");
            }
            else
            {
                this.m_GanttMilestoneTaskItem.Header = TextResources.ResourceManager.GetString("ConvertToMilestoneString");
            }
            ItemMenuOpenedEventArgs e = new ItemMenuOpenedEventArgs(this.Menu, ItemType.Task, ganttTaskItemBar);
            this.GanttControl.OnItemMenuOpenedEventHandler(e);
            if (!e.Cancel && this.Menu.CanBeOpened())
            {
                this.m_GanttTaskItemBar = ganttTaskItemBar;
                this.Menu.IsOpen = true;
            }
        }

        private static void OnBoundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttChartRows)d).OnBoundPropertyChanged();
        }

        private void OnBoundPropertyChanged()
        {
            TimeSpan span = this.EndTime - this.StartTime;
        }

        /// <summary>
        /// Acts on the bar stored by OpenMenu, so it relies on the menu having been opened through
        /// that method. Converting back to a normal task also passes GanttControl; converting to a
        /// milestone needs only the task.
        /// </summary>
        private void m_GanttMilestoneTaskItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.m_GanttTaskItemBar.IsMilestone)
            {
                GanttTaskView.HandleConvertToNormalTask(this.m_GanttTaskItemBar.TaskView.Task, this.GanttControl);
            }
            else
            {
                GanttTaskView.HandleConvertToMilestone(this.m_GanttTaskItemBar.TaskView.Task);
            }
        }

        public TimeScaleType TimeScaleType
        {
            get
            {
                return (TimeScaleType)base.GetValue(GanttChartRows.TimeScaleTypeProperty);
            }
            // Internal setter. BaseGanttCharItem instances follow this value through their
            // constructor bindings.
            internal set
            {
                base.SetValue(GanttChartRows.TimeScaleTypeProperty, value);
            }
        }

        public double TimeBandWidth
        {
            get
            {
                return (double)base.GetValue(GanttChartRows.TimeBandWidthProperty);
            }
            set
            {
                base.SetValue(GanttChartRows.TimeBandWidthProperty, value);
            }
        }

        public DateTime EndTime
        {
            get
            {
                return (DateTime)base.GetValue(GanttChartRows.EndTimeProperty);
            }
            set
            {
                base.SetValue(GanttChartRows.EndTimeProperty, value);
            }
        }

        /// <summary>
        /// Found by a visual-tree search from this control on first use and then cached. While no
        /// ancestor is found, the search runs again on every access.
        /// </summary>
        public GanttControl GanttControl
        {
            get
            {
                if (this.m_ganttControl == null)
                {
                    this.m_ganttControl = this.FindVisualParentInTreeHierarchy<GanttControl>();
                }
                return this.m_ganttControl;
            }
        }

        public double RowHeight
        {
            get
            {
                return (double)base.GetValue(GanttChartRows.RowHeightProperty);
            }
            set
            {
                base.SetValue(GanttChartRows.RowHeightProperty, value);
            }
        }

        public DateTime StartTime
        {
            get
            {
                return (DateTime)base.GetValue(GanttChartRows.StartTimeProperty);
            }
            set
            {
                base.SetValue(GanttChartRows.StartTimeProperty, value);
            }
        }

        /// <summary>
        /// Plain field-backed property, not a dependency property. OpenMenu configures
        /// m_GanttMilestoneTaskItem, which belongs to the menu built in the constructor.
        /// </summary>
        internal ContextMenu Menu
        {
            get
            {
                return this.m_Menu;
            }
            set
            {
                this.m_Menu = value;
            }
        }

        public WorkTimeSchedule WorkTimeSchedule
        {
            get
            {
                return (WorkTimeSchedule)base.GetValue(GanttChartRows.WorkTimeScheduleProperty);
            }
            set
            {
                base.SetValue(GanttChartRows.WorkTimeScheduleProperty, value);
            }
        }

        /// <summary>
        /// Forwards the wheel to the GanttTable's automation scroll provider, one small vertical
        /// step per event whatever the delta's size. Delta +120 (wheel away from the user) gives
        /// SmallDecrement, which scrolls up. −120 gives SmallIncrement, and a delta of 0 also
        /// counts as downward. If the peer has no IScrollProvider or cannot scroll vertically,
        /// nothing scrolls.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            IScrollProvider scrollProvider = FrameworkElementAutomationPeer.CreatePeerForElement(this.GanttControl.GanttTable) as IScrollProvider;
            if (scrollProvider != null && scrollProvider.VerticallyScrollable)
            {
                if (e.Delta > 0)
                {
                    scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
                }
                else
                {
                    scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
                }
            }
            // Marked handled even when the table cannot scroll, so ordinary handlers further along
            // the route ignore this wheel event.
            e.Handled = true;
            base.OnMouseWheel(e);
        }
    }

    /// <summary>
    /// Adds TaskItemBarStroke, which BaseGanttCharItem binds to and routes into UpdateColors.
    /// </summary>
    public class BaseGanttItemsControl : GanttChartRows
    {
        /// <summary>
        /// No change callback here; the effect happens in each item through its bound
        /// TaskItemBarStroke.
        /// </summary>
        public static readonly DependencyProperty TaskItemBarStrokeProperty =
            DependencyProperty.Register(
                "TaskItemBarStroke",
                typeof(Brush),
                typeof(BaseGanttItemsControl),
                new PropertyMetadata(null));

        public Brush TaskItemBarStroke
        {
            get
            {
                return (Brush)base.GetValue(BaseGanttItemsControl.TaskItemBarStrokeProperty);
            }
            set
            {
                base.SetValue(BaseGanttItemsControl.TaskItemBarStrokeProperty, value);
            }
        }

        public BaseGanttItemsControl() { }

    }
}
