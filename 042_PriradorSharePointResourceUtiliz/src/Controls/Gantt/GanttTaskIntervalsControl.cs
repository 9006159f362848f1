/*
 * Hosts the interval bars of one Gantt task row. Each item becomes a GanttTaskIntervalBar built
 * with a reference to this control, unless the item already is such a bar. The control walks up
 * the visual tree to find its GanttChart and GanttTaskItemBar. Once loaded, it binds its own
 * ViewWidth to the chart's ViewWidth, so the chart's width can be read here.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Effects;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	public class GanttTaskIntervalsControl : BaseGanttItemsControl
	{

        /// <summary>
        /// The lookup result is cached only when found; while the control is not yet under a chart
        /// the lookup returns null and is retried on the next read.
        /// </summary>
        protected internal GanttChart GanttChart
		{
			get
			{
				if (_ganttChart == null) _ganttChart = VisualTreeHelpers.FindParentElement<GanttChart>(this);
				return _ganttChart;
			}
		}

        #region Dependency Properties
		/// <summary>
		/// Stays at the default 0 until the Loaded handler binds it to the chart's value.
		/// </summary>
		public static readonly DependencyProperty ViewWidthProperty =
			DependencyProperty.Register("ViewWidth", typeof(double), typeof(GanttTaskIntervalsControl), new PropertyMetadata(0d));
		public double ViewWidth
		{
			get { return (double)GetValue(ViewWidthProperty); }
			set { SetValue(ViewWidthProperty, value); }
		}

        public static readonly DependencyProperty HighlightEffectProperty =
            DependencyProperty.Register("HighlightEffect", typeof(Effect), typeof(GanttTaskIntervalsControl), new PropertyMetadata(null));
        public Effect HighlightEffect
        {
            get { return (Effect)GetValue(HighlightEffectProperty); }
            set { SetValue(HighlightEffectProperty, value); }
        }
        #endregion

        public GanttTaskIntervalsControl()
            : base()
        {
            // Makes the theme style keyed on this type apply instead of the base control's style.
            DefaultStyleKey = typeof(GanttTaskIntervalsControl);
            // The binding source is resolved once the control is loaded and placed under the
            // chart, so the GanttChart lookup can find it.
            Loaded += (sender, e) => SetBinding(ViewWidthProperty, new Binding("ViewWidth") { Source = this.GanttChart });
        }

		protected override void ClearContainerForItemOverride(DependencyObject element, object item)
		{
			base.ClearContainerForItemOverride(element, item);
		}

		protected override DependencyObject GetContainerForItemOverride()
		{
			// The bar receives its owning control so it can reach it without another tree search.
			return new GanttTaskIntervalBar(this);
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			// Items that are already bars are shown directly rather than being wrapped in a new
			// bar.
			return item is GanttTaskIntervalBar;
		}

		GanttChart _ganttChart;
        /// <summary>
        /// Same lazy, cache-on-success lookup as GanttChart, but for the enclosing task item bar.
        /// </summary>
        internal GanttTaskItemBar TaskItemBar
        {
            get
            {
                if (_itemBar == null) _itemBar = VisualTreeHelpers.FindParentElement<GanttTaskItemBar>(this);
                return _itemBar;
            }
        }

        GanttTaskItemBar _itemBar;
    }
}
