namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Prirador.ResourceUtilization.View.Controls.Utils;

    /// <summary>
    ///     GanttDependenciesControl is a specialized ItemsControl that displays dependencies between
    ///     tasks.
    /// </summary>
    public class GanttDependenciesControl : BaseGanttItemsControl
    {
        private GanttControl ganttControl;

        private GanttDependencyLine underCursorGanttDependencyLine;

        /// <summary>
        /// Gets or sets the context menu.
        /// </summary>
        /// <value>
        /// The context menu.
        /// </value>
        internal ContextMenu ContextMenuPopup { get; set; }

        /// <summary>
        ///     Gets the gantt control that hosts this control.
        /// </summary>
        /// <value>
        ///     The gantt control.
        /// </value>
        private GanttControl GanttControl
        {
            get
            {
                // The ancestor is looked up lazily on first use and cached; before the control is
                // in the visual tree the lookup can return null.
                return this.ganttControl ??
                       (this.ganttControl = VisualTreeUtils.FindAncestor<GanttControl>(this));
            }
        }

        /// <summary>
        ///     Initializes a new instance of the GanttDependenciesControl class.
        /// </summary>
        public GanttDependenciesControl()
        {
            DefaultStyleKey = typeof(GanttDependenciesControl);

            // One menu instance is shared by every line in this control; the target line is
            // supplied per request in ShowLineContextMenu.
            this.ContextMenuPopup = this.CreateContextMenu();
        }

        /// <summary>
        /// Creates the context menu.
        /// </summary>
        /// <returns></returns>
        private ContextMenu CreateContextMenu()
        {
            var contextMenu = new ContextMenu();

            var deleteContextMenuItem = new MenuItem()
            {
                Header = "Delete"
            };

            contextMenu.Items.Add(deleteContextMenuItem);

            deleteContextMenuItem.Click += this.DeleteContextMenuItem_Click;

            return contextMenu;
        }

        /// <summary>
        /// Shows the context menu for the specified dependency line.
        /// </summary>
        /// <param name="ganttDependencyLine">The gantt dependency line.</param>
        internal void ShowLineContextMenu(GanttDependencyLine ganttDependencyLine)
        {
            var contextMenuRequestEventArgs =
                new ContextMenuRequestEventArgs(this.ContextMenuPopup, ContextMenuTarget.DependencyLine, ganttDependencyLine);

            this.GanttControl.OnContextMenuRequested(contextMenuRequestEventArgs);

            // The menu opens only when no handler cancelled the request and at least one entry is
            // still visible, so handlers can hide or cancel entries; the line is remembered only
            // when the menu actually opens.
            if (!contextMenuRequestEventArgs.Cancel && VisualTreeUtils.HasVisibleItems(this.ContextMenuPopup))
            {
                // Delete reads this field, so it must be set before the menu opens and is the only
                // link between the menu and the clicked line.
                this.underCursorGanttDependencyLine = ganttDependencyLine;
                this.ContextMenuPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// When implemented in a derived class, undoes the effects of
        /// the <see cref="M:System.Windows.Controls.ItemsControl.PrepareContainerForItemOverride(System.Windows.DependencyObject,System.Object)"/> method.
        /// </summary>
        /// <param name="element">The container element.</param>
        /// <param name="item">The item.</param>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            // Listeners are told about the clearing before the line drops its bindings, so they
            // still see it in its bound state.
            this.GanttControl.OnDependencyLineCleared(new DependencyLineEventArgs((GanttDependencyLine)element));
            ((GanttDependencyLine)element).ClearBindings();
        }

        /// <summary>
        ///     Handles the Click event of the DeleteContextMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.underCursorGanttDependencyLine != null)
            {
                var dependencyView =
                    this.underCursorGanttDependencyLine.DataContext as GanttDependencyView;
                // Removing the dependency from the model is what takes the line away; the
                // container is then cleared through ClearContainerForItemOverride.
                this.GanttControl.Model.Dependencies.Remove(dependencyView.Dependency);
            }

            // Cleared on every click so a later Delete cannot act on a line from an earlier menu.
            this.underCursorGanttDependencyLine = null;
        }

        /// <summary>
        /// When implemented in a derived class, returns class-specific container object.
        /// </summary>
        /// <returns>
        /// An empty <see cref="T:System.Windows.Controls.ItemsControl"/> object.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            var ganttDependencyLine = new GanttDependencyLine(this);
            // Listeners get the new line before the items control prepares it for its item, so its
            // content and DependencyView are not yet set.
            this.GanttControl.OnDependencyLineCreated(new DependencyLineEventArgs(ganttDependencyLine));
            return ganttDependencyLine;
        }

        /// <summary>
        /// When implemented in a derived class, determines if the specified item is (or is eligible to be) its own container.
        /// </summary>
        /// <param name="item">The object that is the potential item.</param>
        /// <returns>
        /// true if the object is its own container; otherwise, false.
        /// </returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // A line passed in directly is used as its own container and gets no creation
            // notification.
            return item is GanttDependencyLine;
        }
    }
}
