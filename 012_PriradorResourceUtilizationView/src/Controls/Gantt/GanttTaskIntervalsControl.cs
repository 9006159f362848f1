/*
 * Lists task intervals for a Gantt row and wraps each item in a GanttTaskIntervalBar, passing
 * itself as the owner so the bar can bind to its height, background and highlight effect. Items
 * that already are bars are used as they are. The chart and the row's task item bar are found by
 * ancestor search and cached. ViewWidth is bound to the chart only once the control has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Effects;

namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    public class GanttTaskIntervalsControl : BaseGanttItemsControl {

        public static readonly DependencyProperty ViewWidthProperty =
           DependencyProperty.Register("ViewWidth", typeof(double), typeof(GanttTaskIntervalsControl), new PropertyMetadata(0.0));

        public double ViewWidth {
            get { return (double)GetValue(ViewWidthProperty); }
            set { SetValue(ViewWidthProperty, value); }
        }

        public static readonly DependencyProperty HighlightEffectProperty =
            DependencyProperty.Register("HighlightEffect", typeof(Effect), typeof(GanttTaskIntervalsControl), new PropertyMetadata(null));

        public Effect HighlightEffect {
            get { return (Effect)GetValue(HighlightEffectProperty); }
            set { SetValue(HighlightEffectProperty, value); }
        }
        #region Конструктовры и переопределения
        /// <summary>
        /// Only a non-null result is cached, so a search that fails is repeated on the next access.
        /// </summary>
        private GanttChart _ganttChart;
        protected internal GanttChart GanttChart {
            get {
                if(_ganttChart == null) {
                    _ganttChart = AncestorLocator.FindAncestor<GanttChart>(this);
                }
                return _ganttChart;
            }            
        }

        public GanttTaskIntervalsControl()
        {
            DefaultStyleKey = typeof(GanttTaskIntervalsControl);

            // Binding here instead of in the constructor lets the ancestor search run after the
            // control has joined the visual tree.
            Loaded += (sender, e) => {
                var viewWidthBinding = new System.Windows.Data.Binding("ViewWidth");
                // The source is read once the control is loaded and placed under its parent, so
                // the ancestor search can find the chart.
                viewWidthBinding.Source = GanttChart;

                SetBinding(ViewWidthProperty, viewWidthBinding);
            };
        }

        /// <summary>
        /// Only calls the base class; no bar-specific cleanup is done when a container is released.
        /// </summary>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item) {
            base.ClearContainerForItemOverride(element, item);            
        }

        protected override DependencyObject GetContainerForItemOverride() {            
          // Each generated bar receives this control as its owner, so it can bind to its
          // properties and reach TaskItemBar.
          return new GanttTaskIntervalBar(this);
        }

        protected override bool IsItemItsOwnContainerOverride(object item) {            
            return item is GanttTaskIntervalBar; 
        }
        #endregion

        /// <summary>
        /// Used by a bar's click handler to reach the row's task view; like the chart, it is cached
        /// only once found.
        /// </summary>
        private GanttTaskItemBar _taskItemBar;
        internal GanttTaskItemBar TaskItemBar {
            get {
                if(_taskItemBar == null) {
                    _taskItemBar = AncestorLocator.FindAncestor<GanttTaskItemBar>(this);
                }
                return _taskItemBar;
            }
        }

    }
}
