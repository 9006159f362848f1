using System.Windows.Controls;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Event args for opening of a cell context menu.
    /// </summary>
    class CellContextMenuOpeningEventArgs : System.ComponentModel.CancelEventArgs
    {
        private object panel;
        private ContextMenu contextMenu;
        private CellAreaModifier anchor;

        /// <summary>
        /// Derives from CancelEventArgs so a handler can set Cancel to stop the menu from opening.
        /// </summary>
        public CellContextMenuOpeningEventArgs(ContextMenu m, CellAreaModifier a, object item)
            : base()
        {
            this.ContextMenu = m;
            this.CellAreaModifier = a;
            this.DataItem = item;
        }

        /// <summary>
        /// Gets the data item of the clicked cell.
        /// </summary>
        public object DataItem
        {
            get { return panel; }
            private set { panel = value; }
        }

        /// <summary>
        /// Gets the rendered ContextMenu.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get { return contextMenu; }
            private set { contextMenu = value; }
        }

        /// <summary>
        /// Gets the anchor of the current context menu.
        /// </summary>
        public CellAreaModifier CellAreaModifier
        {
            get { return anchor; }
            private set { anchor = value; }
        }
    }
}
