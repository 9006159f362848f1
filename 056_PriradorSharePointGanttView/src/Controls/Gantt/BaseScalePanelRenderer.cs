/*
 * Keeps a set of time scale header definitions in step with the visible time range and band width.
 * Its items must be TimeScaleHeaderDefinition objects. When ViewStartTime, ViewEndTime or
 * TimeBandWidth changes, the new value is written into every item. When a container is prepared
 * for an item, the item is first given all three current values. Together the two paths mean an
 * item holds current values whether it was added before or after a change.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public class BaseScalePanelRenderer : ItemsControl
    {
        /// <summary>
        /// The default of 25.0 reaches items only through container preparation, because an
        /// unchanged default raises no change callback.
        /// </summary>
        public static readonly DependencyProperty TimeBandWidthProperty =
            DependencyProperty.Register(
                "TimeBandWidth",
                typeof(double),
                typeof(BaseScalePanelRenderer),
                new PropertyMetadata(25.0, OnUpdatedScaleTime));

        public static readonly DependencyProperty ViewEndTimeProperty =
            DependencyProperty.Register(
                "ViewEndTime",
                typeof(DateTime),
                typeof(BaseScalePanelRenderer),
                new PropertyMetadata(DateTime.Now, OnUpdatedScaleTime));

        public static readonly DependencyProperty ViewStartTimeProperty =
            DependencyProperty.Register(
                "ViewStartTime",
                typeof(DateTime),
                typeof(BaseScalePanelRenderer),
                new PropertyMetadata(DateTime.Now, OnUpdatedScaleTime));

        /// <summary>
        /// All three properties share this callback; the instance overload picks the target by
        /// comparing the property.
        /// </summary>
        internal static void OnUpdatedScaleTime(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BaseScalePanelRenderer).OnUpdatedScaleTime(e.Property, e.NewValue);
        }

        /// <summary>
        /// Writes to the items themselves, not to their containers, so every entry of Items is
        /// updated even if no container has been generated for it yet. Any other property is
        /// ignored. An item that is not a TimeScaleHeaderDefinition makes the foreach cast throw.
        /// </summary>
        public virtual void OnUpdatedScaleTime(DependencyProperty prop, object newValue)
        {
            if (prop == ViewStartTimeProperty)
            {
                foreach (TimeScaleHeaderDefinition headerDefinition in base.Items)
                {
                    headerDefinition.SetValue(TimeScaleHeaderDefinition.StartTimeProperty, newValue);
                }
            }
            else if (prop == ViewEndTimeProperty)
            {
                foreach (TimeScaleHeaderDefinition headerDefinition in base.Items)
                {
                    headerDefinition.SetValue(TimeScaleHeaderDefinition.EndTimeProperty, newValue);
                }
            }
            else if (prop == TimeBandWidthProperty)
            {
                foreach (TimeScaleHeaderDefinition headerDefinition in base.Items)
                {
                    headerDefinition.SetValue(TimeScaleHeaderDefinition.TimeBandWidthProperty, newValue);
                }
            }
        }

        /// <summary>
        /// Seeds the item after the base preparation. Values that change later arrive through
        /// OnUpdatedScaleTime instead.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((TimeScaleHeaderDefinition)item).SetValue(TimeScaleHeaderDefinition.StartTimeProperty, this.ViewStartTime);
            ((TimeScaleHeaderDefinition)item).SetValue(TimeScaleHeaderDefinition.EndTimeProperty, this.ViewEndTime);
            ((TimeScaleHeaderDefinition)item).SetValue(TimeScaleHeaderDefinition.TimeBandWidthProperty, this.TimeBandWidth);
        }

        public double TimeBandWidth
        {
            get
            {
                return (double)base.GetValue(BaseScalePanelRenderer.TimeBandWidthProperty);
            }
            set
            {
                base.SetValue(BaseScalePanelRenderer.TimeBandWidthProperty, value);
            }
        }

        public DateTime ViewEndTime
        {
            get
            {
                return (DateTime)base.GetValue(BaseScalePanelRenderer.ViewEndTimeProperty);
            }
            set
            {
                base.SetValue(BaseScalePanelRenderer.ViewEndTimeProperty, value);
            }
        }

        public DateTime ViewStartTime
        {
            get
            {
                return (DateTime)base.GetValue(BaseScalePanelRenderer.ViewStartTimeProperty);
            }
            set
            {
                base.SetValue(BaseScalePanelRenderer.ViewStartTimeProperty, value);
            }
        }
    }

}
