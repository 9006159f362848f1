/*
 * Keeps an attached Index on each header definition that mirrors its position. Every insertion
 * renumbers all items from zero. A removed item is marked -1 before it leaves the list. A
 * replacement passes the old item's index to the new one and marks the old item -1.
 */
using System;
using System.Windows;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Time scale header definition collection class.
    /// </summary>
    class TimeScaleHeaderDefinitionCollection : TimeScaleHeaderDefinitions
    {
        /// <summary>
        /// Numbers the items 0..Count-1 in list order.
        /// </summary>
        protected virtual void update()
        {
            int i = 0;
            for (int j = 0; j < base.Items.Count; j++)
            {
                SetIndex(base.Items[j], i++);
            }
        }

        public static int GetIndex(DependencyObject s)
        {
            return (int)s.GetValue(IndexProperty);
        }

        protected override void InsertItem(int index, TimeScaleHeaderDefinition item)
        {
            base.InsertItem(index, item);
            update();
        }

        protected override void RemoveItem(int index)
        {
            SetIndex(this[index], -1);
            base.RemoveItem(index);
        }

        public static void SetIndex(DependencyObject s, int value)
        {
            s.SetValue(IndexProperty, value);
        }

        protected override void SetItem(int index, TimeScaleHeaderDefinition item)
        {
            // The replaced item's index is read first, so the newcomer takes over its slot number.
            int i = GetIndex(this[index]);
            SetIndex(this[index], -1);
            base.SetItem(index, item);
            SetIndex(item, i);
        }

        /// <summary>
        /// The default of -1 marks a definition that has no position in any such collection.
        /// </summary>
        public static readonly DependencyProperty IndexProperty = DependencyProperty.RegisterAttached("Index", typeof(int), typeof(TimeScaleHeaderDefinitionCollection), new PropertyMetadata(-1));

    }
}
