/*
 * Shows the dependency lines between task bars as an items control whose containers are
 * GanttDependencyLine objects. Each container it creates or clears is reported to the parent
 * GanttControl. That parent is found by walking up the visual tree. A single shared context menu
 * with one Delete item is opened for a line. The line is remembered until the item is clicked, and
 * the click then removes that line's dependency from the chart model.
 */
using System.Windows;
using System.Windows.Controls;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt {
  /// <summary>
  /// Displays dependencies between task bars.
  /// </summary>
  public class GanttDependenciesControl : BaseGanttItemsControl {
    /// Constructor
    public GanttDependenciesControl() {
      DefaultStyleKey = typeof(GanttDependenciesControl);
      // The menu is built once here and reused for every line. That is why the target line is kept
      // in a field and not in the menu.
      DependencyContextMenu = CreateMenuContextItem();
    }

    /// Create ContextMenu item
    private ContextMenu CreateMenuContextItem() {
      ContextMenu contextMenu = new ContextMenu();
      MenuItem menuItem = new MenuItem() {
        Header = "Delete"
      };
      contextMenu.Items.Add(menuItem);
      menuItem.Click += MenuItem_Click;
      return contextMenu;
    }

    internal void ShowContextMenu(GanttDependencyLine dependencyLine) {
      var callBack = new GanttContextMenuEventArgs(DependencyContextMenu, MenuTrigger.Dependency, dependencyLine);
      // Handlers get the menu and the line first and can cancel. The menu is also skipped when
      // none of its items is enabled.
      GanttChartControl.OnBeforeContextMenu(callBack);
      if (!callBack.Cancel && VisualTreeHelpers.HasEnabledMenuItem(DependencyContextMenu)) {
        _menuForLine = dependencyLine;
        DependencyContextMenu.IsOpen = true;
      }
    }

    /// <summary>
    /// Clean up the specified container and removes the data item from it.
    /// </summary>
    protected override void ClearContainerForItemOverride(DependencyObject element, object item) {
      base.ClearContainerForItemOverride(element, item);
      // The cast holds because every container comes from GetContainerForItemOverride or is
      // already a GanttDependencyLine. The removal is reported before the line's bindings are
      // cleared.
      GanttChartControl.OnDependencyLineRemoved(new DependencyLineEventArgs((GanttDependencyLine) element));
      ((GanttDependencyLine)element).ClearBindings();
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e) {
      if (_menuForLine != null) {
        var depView = _menuForLine.DataContext as GanttDependencyView;
        GanttChartControl.Model.Dependencies.Remove(depView.Dependency);
      }
      // The remembered line is cleared even when it was already null, so one menu opening can
      // delete at most one dependency.
      _menuForLine = null;
    }

    /// <summary>
    /// Creates a GanttDependencyLine container.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() {
      var line = new GanttDependencyLine(this);
      GanttChartControl.OnDependencyLineAdded(new DependencyLineEventArgs(line));
      return line;
    }

    /// Indicates whether container is an GanttDependencyLine
    protected override bool IsItemItsOwnContainerOverride(object item) {
      return item is GanttDependencyLine;
    }

    internal ContextMenu DependencyContextMenu {
      get { return _menuContextItem; }
      set { _menuContextItem = value; }
    }

    /// Returns ChartControl
    private GanttControl GanttChartControl {
      // The found GanttControl is cached. A null result is not stored, so the tree search repeats
      // until a parent is found.
      get { return _ganttChartControl ?? (_ganttChartControl = VisualTreeHelpers.FindParentOfType<GanttControl>(this)); }
    }

    private GanttControl _ganttChartControl;
    private GanttDependencyLine _menuForLine;
    private ContextMenu _menuContextItem;
  }
}
