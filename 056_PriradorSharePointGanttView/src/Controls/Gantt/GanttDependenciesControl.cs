/*
 * Hosts the chart's dependency lines as an items control whose generated containers are
 * GanttDependencyLine elements, and reports each container's creation and clearing to the
 * enclosing GanttControl. It owns one shared context menu with a single Delete entry. A line calls
 * ShowDependenciesContextMenu on right-click, which remembers that line so the Delete handler can
 * remove its dependency from the GanttControl's model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public class GanttDependenciesControl : BaseGanttItemsControl
    {
        private GanttControl _ganttControl;
        private ContextMenu _dependenciesContextMenu;
        private GanttDependencyLine _itemRightClicked;


        public GanttDependenciesControl()
        {
            DefaultStyleKey = typeof(GanttDependenciesControl);

            // One menu is built per control and reused for every line, and it is handed to the
            // population event before each opening.
            DependenciesContextMenu = CreateDenpendenciesContextMenu();
        }


        private ContextMenu CreateDenpendenciesContextMenu()
        {
            var menu = new ContextMenu();

            MenuItem miDelete = new MenuItem() { Header = "Delete" };

            menu.Items.Add(miDelete);

            miDelete.Click += miDelete_Click;

            return menu;
        }

        internal void ShowDependenciesContextMenu(GanttDependencyLine item)
        {
            GanttDependencyContextMenuEventArgs args = new GanttDependencyContextMenuEventArgs(DependenciesContextMenu, DependencyContextMenuItemType.DependencyLine, item);

            // Listeners receive the shared menu in the event args and can set Cancel to stop it
            // opening.
            GanttControl.OnDenpendenyContextMenuPopulation(args);

            if (args.Cancel) return;


            // The clicked line is stored only when the menu really opens, so Delete acts on the
            // line that opened it.
            if (ControlsUtils.ObjectsHaveContent(DependenciesContextMenu))
            {
                _itemRightClicked = item;

                DependenciesContextMenu.IsOpen = true;
            }
        }


        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);

            // The container is cast to GanttDependencyLine, which matches what
            // GetContainerForItemOverride creates.
            GanttControl.OnDependencyLineConatinerCleared(new GanttDependencyLineEventArgs((GanttDependencyLine)element));

            ((GanttDependencyLine)element).ClearBindings();
        }


        void miDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_itemRightClicked != null)
            {
                var dependencyView = _itemRightClicked.DataContext as GanttDependencyView;

                GanttControl.Model.Dependencies.Remove(dependencyView.Dependency);
            }

            // Cleared after every click, so a later Delete without a fresh right-click removes
            // nothing.
            _itemRightClicked = null;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            GanttDependencyLine ganttDependencyLine = new GanttDependencyLine(this);

            GanttControl.OnDependencyLineContainerCreated(new GanttDependencyLineEventArgs(ganttDependencyLine));

            return ganttDependencyLine;
        }

        /// <summary>
        /// Items that already are lines serve as their own containers; any other item, such as a
        /// GanttDependencyView, gets a new line.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is GanttDependencyLine;
        }


        internal ContextMenu DependenciesContextMenu
        {
            get
            {
                return _dependenciesContextMenu;
            }
            set
            {
                _dependenciesContextMenu = value;
            }
        }

        private GanttControl GanttControl
        {
            get
            {
                // Looked up on first use and then cached, which needs the control to already sit
                // under a GanttControl in the visual tree.
                if (_ganttControl == null)
                    _ganttControl = ControlsUtils.FindParentOfType<GanttControl>(this);

                return _ganttControl;
            }
        }


    }
}
