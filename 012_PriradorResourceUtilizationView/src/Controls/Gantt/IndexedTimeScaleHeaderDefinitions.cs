/*
 * Keeps an attached Index on each TimeScaleHeaderDefinition equal to its position in the list by
 * hooking the Collection insert, remove and replace overrides. A definition that was never indexed
 * reads -1, the property's default, and removed or replaced items are set back to -1.
 */
namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    
    
    internal class IndexedTimeScaleHeaderDefinitions : TimeScaleHeaderDefinitions {
        
        /// <summary>
        /// The default -1 marks a definition that has not been indexed or has left the list.
        /// </summary>
        public static readonly System.Windows.DependencyProperty IndexAttachedProperty = System.Windows.DependencyProperty.RegisterAttached("Index", typeof(int), typeof(IndexedTimeScaleHeaderDefinitions), new System.Windows.PropertyMetadata(-1));

        /// <summary>
        /// Renumbers from 0 in list order, so after the loop each item's Index equals its position.
        /// </summary>
        protected virtual void ReindexItems() {
            int nextIndex = 0;
            for (int position = 0; (position < this.Items.Count); position = (position + 1)) {
                SetIndex(this.Items[position], nextIndex);
                nextIndex = (nextIndex + 1);
            }
        }

        public static int GetIndex(System.Windows.DependencyObject element) {
            return ((int)(element.GetValue(IndexedTimeScaleHeaderDefinitions.IndexAttachedProperty)));
        }

        protected override void InsertItem(int index, TimeScaleHeaderDefinition item) {
            base.InsertItem(index, item);
            this.ReindexItems();
        }

        /// <summary>
        /// Later items shift down on removal, so the whole list is renumbered afterwards.
        /// </summary>
        protected override void RemoveItem(int index) {
            // The removed item is reset to -1 before base removal, while this[index] still refers
            // to it.
            SetIndex(this[index], -1);
            base.RemoveItem(index);
            this.ReindexItems();
        }

        public static void SetIndex(System.Windows.DependencyObject element, int value) {
            element.SetValue(IndexedTimeScaleHeaderDefinitions.IndexAttachedProperty, value);
        }

        /// <summary>
        /// The replacement takes over the old item's index and the replaced item drops to -1. No
        /// renumbering is needed because no other item moves.
        /// </summary>
        protected override void SetItem(int index, TimeScaleHeaderDefinition item) {
            int previousIndex = GetIndex(this[index]);
            SetIndex(this[index], -1);
            base.SetItem(index, item);
            SetIndex(item, previousIndex);
        }
    }
}
