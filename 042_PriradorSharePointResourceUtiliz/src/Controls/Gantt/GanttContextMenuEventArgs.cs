/*
 * Carries a context menu, the MenuTrigger it is shown for and the data item behind it through an
 * event that can be cancelled. The constructor sets all three values once; private setters keep
 * them read-only for handlers.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;

    /// <summary>
    /// Handlers that set the inherited Cancel flag, which starts false, signal that the menu should
    /// not be shown.
    /// </summary>
    internal class GanttContextMenuEventArgs : CancelEventArgs
    {
        object dataItem;
        ContextMenu menu;
        MenuTrigger target;

        public GanttContextMenuEventArgs(ContextMenu menu, MenuTrigger target, object dataItem)
        {
            this.Menu = menu;
            this.Target = target;
            this.DataItem = dataItem;
        }
        public object DataItem
        {
            get { return dataItem; }
            private set { dataItem = value; }
        }
        public ContextMenu Menu
        {
            get { return menu; }
            private set { menu = value; }
        }
        public MenuTrigger Target
        {
            get { return target; }
            private set { target = value; }
        }
    }
}
