/*
 * Keeps an attached Index on each header definition equal to its position in the collection.
 * Inserts and removals renumber every item, a removed item is reset to -1, and a replaced item
 * passes its index to its successor. Objects never added read the default of -1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DevExpress.AgMenu.Internal;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;
    using System.Windows;


    /// <summary>
    /// A collection of header definitions that records each definition's position in the attached Index property.
    /// </summary>
    internal class TimeScaleHeaderIndexedCollection : TimeScaleHeaderDefinitions
    {
        /// <summary>
        /// The default of -1 marks a definition that is not currently in a collection.
        /// </summary>
        public static readonly DependencyProperty IndexProperty =
                            DependencyProperty.RegisterAttached("Index", typeof(int), typeof(TimeScaleHeaderIndexedCollection), new PropertyMetadata(-1));

        public static int GetIndex(DependencyObject obj)
        {
            return (int)obj.GetValue(IndexProperty);
        }

        public static void SetIndex(DependencyObject obj, int value)
        {
            obj.SetValue(IndexProperty, value);
        }

        /// <summary>
        /// Renumbering is a full pass on each change. For example, removing B from [A, B, C] sets B
        /// to -1, then A to 0 and C to 1.
        /// </summary>
        protected virtual void RenumberItems()
        {
            int index = 0;
            for (int c = 0; c < this.Items.Count; c++)
            {
                SetIndex(this.Items[c], index++);
            }
        }

        protected override void InsertItem(int index, TimeScaleHeaderDefinition item)
        {
            base.InsertItem(index, item);
            RenumberItems();
        }

        protected override void RemoveItem(int index)
        {
            SetIndex(this[index], -1);
            base.RemoveItem(index);
            RenumberItems();
        }

        protected override void SetItem(int index, TimeScaleHeaderDefinition item)
        {
            // A replacement does not shift any positions, so the new item takes the old one's
            // index directly, and the old item is marked -1.
            var block = GetIndex(this[index]);
            SetIndex(this[index], -1);
            base.SetItem(index, item);
            SetIndex(item, block);
        }
    }

}
