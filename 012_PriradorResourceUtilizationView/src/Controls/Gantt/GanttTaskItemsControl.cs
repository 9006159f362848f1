using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// control containing GanttTaskItemBar containers to use in the concept of containers.
    /// - insert this concept in a GanttDataGrid for the task items rows
    /// </summary>
    public class GanttTaskItemsControl : BaseGanttItemsControl
    {
        /// <summary>
        /// IsDepLinesReadOnly property additional to BaseGanttItemsControl
        /// </summary>
        public static readonly DependencyProperty IsDepLinesReadOnlyProperty =
            DependencyProperty.Register(
            "IsDepLinesReadOnly",
            typeof(bool),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(false));

        /// <summary>
        /// IsEffortReadOnly property additional to BaseGanttItemsControl
        /// </summary>
        public static readonly DependencyProperty IsEffortReadOnlyProperty =
            DependencyProperty.Register(
            "IsEffortReadOnly",
            typeof(bool),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(false));

        /// <summary>
        /// IsProgressPercentReadOnly property additional to BaseGanttItemsControl
        /// </summary>
        public static readonly DependencyProperty IsProgressPercentReadOnlyProperty =
            DependencyProperty.Register(
            "IsProgressPercentReadOnly",
            typeof(bool),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(false));

        /// <summary>
        /// IsReadOnly property additional to BaseGanttItemsControl
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(
            "IsReadOnly",
            typeof(bool),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(false));

        /// <summary>
        /// IsStartTimesReadOnly property additional to BaseGanttItemsControl
        /// </summary>
        public static readonly DependencyProperty IsStartTimesReadOnlyProperty =
            DependencyProperty.Register(
            "IsStartTimesReadOnly",
            typeof(bool),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Background Fill for summary tasks        
        /// </summary>
        public static readonly DependencyProperty SummaryItemBarFillProperty =
            DependencyProperty.Register(
            "SummaryItemBarFill",
            typeof(Brush),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(null));

        /// <summary>
        /// Background Fill for milestone tasks
        /// </summary>
        public static readonly DependencyProperty MilestoneBarFillProperty =
            DependencyProperty.Register(
            "MilestoneBarFill",
            typeof(Brush),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(null));

        /// <summary>
        /// Background Fill for task bars
        /// </summary>
        public static readonly DependencyProperty TaskItemBarFillProperty =
            DependencyProperty.Register(
            "TaskItemBarFill",
            typeof(Brush),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(null));

        /// <summary>
        /// Foreground Fill for Progress in task bars
        /// </summary>
        public static readonly DependencyProperty TaskItemProgressFillProperty =
            DependencyProperty.Register(
            "TaskItemProgressFill",
            typeof(Brush),
            typeof(GanttTaskItemsControl),
            new PropertyMetadata(null));
        
        /// <summary>
        /// Referred GanttChart
        /// </summary>
        private GanttChart ganttChart;

        /// <summary>
        /// Initializes a new instance of the GanttTaskItemsControl class.
        /// </summary>
        public GanttTaskItemsControl()
        {
            this.DefaultStyleKey = typeof(GanttTaskItemsControl);
        }

        /// <summary>
        /// Release the element
        /// </summary>
        /// <param name="element">DependencyObject</param>
        /// <param name="item">object</param>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            // The base clearing runs first; the element is then treated as a GanttTaskItemBar,
            // which holds because GetContainerForItemOverride only creates that type and
            // IsItemItsOwnContainerOverride only accepts it.
            base.ClearContainerForItemOverride(element, item);

            GanttTaskItemBar ganttTaskItemBar = (GanttTaskItemBar)element;
            // Bindings are dropped before the chart is told, so a removed bar stops following its
            // task while the chart lets go of it.
            ganttTaskItemBar.ClearBindings();
            // This pairs with OnTaskItemBarAdded in GetContainerForItemOverride, so every bar the
            // chart was told about is also reported when it is released.
            this.GanttChart.OnTaskItemBarRemoved(new ValueEventArgs(ganttTaskItemBar));
        }

        /// <summary>
        /// When overridden in a derived class, returns a <see
        /// cref="T:System.Windows.DependencyObject"/> that is used to display the
        /// given item.
        /// </summary>
        /// <returns>
        /// Returns a <see cref="T:System.Windows.DependencyObject"/> that is used to
        /// display the given item.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Passing this control lets the bar read the read-only switches and bar brushes
            // defined here.
            GanttTaskItemBar ganttTaskItemBar = new GanttTaskItemBar(this);
            // The chart is found through the visual tree, so this needs the control to sit under a
            // GanttChart when containers are made; if none is found GanttChart is null and this
            // call throws.
            this.GanttChart.OnTaskItemBarAdded(new ValueEventArgs(ganttTaskItemBar));
            return ganttTaskItemBar;
        }

        /// <summary>
        /// Return the (topmost) GanttTaskItemBar that matches the ptInRootVisualCoOrds
        /// </summary>
        /// <param name="ptInRootVisualCoOrds">coordinates from the RootVisual</param>
        /// <param name="includeWholeRow">bool to indicate on what (parts) of the rows, the hittest must be done</param>
        /// <returns>GanttTaskItemBar or null</returns>
        public GanttTaskItemBar HitTest(Point ptInRootVisualCoOrds, bool includeWholeRow)
        {
            // FindElementsInHostCoordinates returns hits topmost first, so the first match found
            // is the bar drawn on top.
            foreach (UIElement element in VisualTreeHelper.FindElementsInHostCoordinates(ptInRootVisualCoOrds, this))
            {
                GanttTaskItemBar ganttTaskItemBar = null;

                // With includeWholeRow any point inside a bar's row counts; without it only the
                // drawn bar shape does.
                if (includeWholeRow && element is GanttTaskItemBar)
                {
                    ganttTaskItemBar = element as GanttTaskItemBar;
                }
                else if ((element is System.Windows.Shapes.Rectangle && ((System.Windows.Shapes.Rectangle)element).Name == "BarRectangle") ||
                    (element is System.Windows.Shapes.Polygon && ((System.Windows.Shapes.Polygon)element).Name == "BarPolygon"))
                {
                    // The shape sits inside the bar's template, so the owning bar is found by
                    // walking up the visual tree.
                    ganttTaskItemBar = VisualTreeHelpers.FindAncestor<GanttTaskItemBar>(element);
                }

                if (null != ganttTaskItemBar)
                {
                    return ganttTaskItemBar;
                }
            }

            // Null when nothing under the point is a bar shape, for example empty space between
            // bars.
            return null;
        }

        /// <summary>
        /// Return the (topmost) GanttTaskItemBar that matches the ptInRootVisualCoOrds
        /// </summary>
        /// <param name="ptInRootVisualCoOrds">coordinates from the RootVisual</param>
        /// <returns>GanttTaskItemBar or null</returns>
        public GanttTaskItemBar HitTestForRow(Point ptInRootVisualCoOrds)
        {
            // Despite its name this matches only bar shapes, never the whole row, like HitTest
            // with includeWholeRow false.
            foreach (UIElement element in VisualTreeHelper.FindElementsInHostCoordinates(ptInRootVisualCoOrds, this))
            {
                GanttTaskItemBar ganttTaskItemBar = null;

                if ((element is System.Windows.Shapes.Rectangle && ((System.Windows.Shapes.Rectangle)element).Name == "BarRectangle") ||
                    (element is System.Windows.Shapes.Polygon && ((System.Windows.Shapes.Polygon)element).Name == "BarPolygon"))
                {
                    ganttTaskItemBar = VisualTreeHelpers.FindAncestor<GanttTaskItemBar>(element);
                }

                if (null != ganttTaskItemBar)
                {
                    return ganttTaskItemBar;
                }
            }

            return null;
        }

        /// <summary>
        /// Determine whether the item is (or is eligible to be) its own container.
        /// This only gets called when the ItemsControl doesn't have an explicit 
        /// ItemTemplate, ItemTemplateSelector, or DisplayMemberPath.  Additionally, these checks
        /// will not be relevant if the user has modified IsItemItsOwnContainer, as it
        /// sets a flag to ignore all such checks.
        /// The default implementation is true for <seealso cref="System.Windows.ContentElement"/>,
        /// <seealso cref="System.Windows.Controls.UserControl"/>, and
        /// <seealso cref="System.Windows.Controls.ContentControl"/> whose ContentTemplate
        /// is null and whose Content is objectPassed in.
        /// </summary>
        /// <param name="item">The item in question</param>
        /// <returns>True if the item is its own container </returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // A GanttTaskItemBar placed directly in Items is used as is, without a new container.
            return item is GanttTaskItemBar;
        }
        
        /// <summary>
        /// Gets the GanttChart
        /// </summary>
        protected internal GanttChart GanttChart
        {
            get
            {
                // The lookup is cached only once it succeeds; while the control is not yet under a
                // GanttChart, each call searches again and returns null.
                return this.ganttChart ?? (this.ganttChart = VisualTreeHelpers.FindAncestor<GanttChart>(this));
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether dependencylines are readonly
        /// </summary>
        public bool IsDepLinesReadOnly
        {
            get { return (bool)GetValue(IsDepLinesReadOnlyProperty); }
            set { SetValue(IsDepLinesReadOnlyProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether effort is readonly
        /// </summary>
        public bool IsEffortReadOnly
        {
            get { return (bool)GetValue(IsEffortReadOnlyProperty); }
            set { SetValue(IsEffortReadOnlyProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether progresspercent is readonly
        /// </summary>
        public bool IsProgressPercentReadOnly
        {
            get { return (bool)GetValue(IsProgressPercentReadOnlyProperty); }
            set { SetValue(IsProgressPercentReadOnlyProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether taskname is readonly
        /// </summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether start and end are readonly
        /// </summary>
        public bool IsStartTimesReadOnly
        {
            get { return (bool)GetValue(IsStartTimesReadOnlyProperty); }
            set { SetValue(IsStartTimesReadOnlyProperty, value); }
        }

        /// <summary>
        /// Gets or sets a brush used to draw the Background of summary task bars
        /// </summary>
        public Brush SummaryItemBarFill
        {
            get { return (Brush)this.GetValue(GanttTaskItemsControl.SummaryItemBarFillProperty); }
            set { this.SetValue(GanttTaskItemsControl.SummaryItemBarFillProperty, value); }
        }

        /// <summary>
        /// Gets or sets a brush used to draw the Background of milestone task bars
        /// </summary>
        public Brush MilestoneBarFill
        {
            get { return (Brush)this.GetValue(GanttTaskItemsControl.MilestoneBarFillProperty); }
            set { this.SetValue(GanttTaskItemsControl.MilestoneBarFillProperty, value); }
        }

        /// <summary>
        /// Gets or sets a brush used to draw the Background of task bars
        /// </summary>
        public Brush TaskItemBarFill
        {
            get { return (Brush)this.GetValue(GanttTaskItemsControl.TaskItemBarFillProperty); }
            set { this.SetValue(GanttTaskItemsControl.TaskItemBarFillProperty, value); }
        }

        /// <summary>
        /// Gets or sets a brush used to draw the Foreground of task bars
        /// </summary>
        public Brush TaskItemProgressFill
        {
            get { return (Brush)this.GetValue(GanttTaskItemsControl.TaskItemProgressFillProperty); }
            set { this.SetValue(GanttTaskItemsControl.TaskItemProgressFillProperty, value); }
        }
    }
}
