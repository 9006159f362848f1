using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Collections;

namespace Prirador.SharePoint.GanttView
{
    /// <summary>
    /// Helpers that walk the visual tree, so they also reach elements created by control templates.
    /// </summary>
    internal static class ViewHelpers
    {
        /// <summary>
        /// Gets the parent rent object of the specified type.
        /// </summary>
        /// <typeparam name="T">Type of the parent element to look for.</typeparam>
        /// <param name="element">Element from which to find the parent.</param>
        /// <returns>The parent element or null if no suitable element exists.</returns>
        public static T GetParent<T>(DependencyObject element) where T : DependencyObject
        {
            // The element itself is tested first, so it is returned when it already is a T. The
            // walk ends at the root, where VisualTreeHelper.GetParent yields null.
            while (element != null)
            {
                T result = element as T;
                if (result != null)
                {
                    return result;
                }

                element = VisualTreeHelper.GetParent(element);
            }

            return null;
        }

        /// <summary>
        /// Gets the parent element of the specified type for this element.
        /// </summary>
        /// <typeparam name="T">Type of the parent element to look for.</typeparam>
        /// <param name="element">Element from which to find the parent.</param>
        /// <returns>The parent element or null if no suitable element exists.</returns>
        public static T Parent<T>(this UIElement element) where T : UIElement
        {
            // Inherits GetParent's rule that the starting element counts as a match.
            return GetParent<T>(element);
        }

        /// <summary>
        /// Gets the first child of the specified type of the specified element. 
        /// </summary>
        /// <typeparam name="T">Type of children.</typeparam>
        /// <param name="parent">Element to get the children from.</param>
        /// <param name="checkVisibility">if true, only show elements that are visible</param>
        /// <returns>The first child of the specified type or null.</returns>
        public static T GetFirstChild<T>(DependencyObject parent, bool checkVisibility) where T : UIElement
        {
            // The whole tree is collected before the first entry is taken. With topMost false, the
            // subtree under each match is skipped, which trims the walk.
            List<T> list = new List<T>();
            GetChildren(parent, ref list, false, checkVisibility);
            if (list.Count > 0)
            {
                return list[0];
            }
            return null;
        }



        /// <summary>
        /// Gets a list of all children of the specified element. 
        /// </summary>
        /// <typeparam name="T">Type of children.</typeparam>
        /// <param name="parent">Element to get the children from.</param>
        /// <param name="list">Reference to list.</param>
        /// <param name="topMost">If false, children of children of the specified type will not appear in the result list.</param>
        /// <param name="checkVisibility">if true, only show elements that are visible</param>
        public static void GetChildren<T>(DependencyObject parent, ref List<T> list, bool topMost, bool checkVisibility) where T : UIElement
        {
            // Depth-first pre-order, so the list follows the visual tree's order of appearance.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T)
                    {
                        var el = child as T;
                        // A T that fails the visibility check is not listed, but its children are
                        // still searched. A visible T inside a collapsed T can therefore be
                        // returned.
                        if (!checkVisibility || el.Visibility == Visibility.Visible)
                        {
                            list.Add(el);
                            // With topMost false, descent stops at a listed match, so Ts nested
                            // inside it are never listed.
                            if (!topMost)
                                continue;
                        }

                    }
                    GetChildren(child, ref list, topMost, checkVisibility);
                }
            }
        }


        /// <summary>
        /// Finds the DataGridROw of a DataGrid row from a collection item using the DataContext
        /// </summary>
        /// <remarks>
        /// This implementation provides some optimization when the row
        /// height is known. This version is useful if you run in a scroll
        /// viewer and the row you are trying to reference my be outside
        /// the view scope.
        /// </remarks>
        /// <param name="grid"></param>        
        /// <returns>returns a row or null if the item couldn't be found</returns>
        public static DataGridRow GetDataGridRowFromItemVirtualized(DataGrid grid)
        {

            // Only a visible rows presenter is considered.
            DataGridRowsPresenter presenter = GetFirstChild<DataGridRowsPresenter>(grid, true);

            if (presenter != null && grid.ItemsSource != null)
            {
                IEnumerable data = grid.ItemsSource;

                // Stays int.MaxValue when no realized row's item is found in ItemsSource. The
                // row test below then fails and null is returned.
                int lowestIndex = int.MaxValue;
                DataGridRow lowestRow = null;
                // special handling for Virtual Canvas
                foreach (DataGridRow row in presenter.Children)
                {
                    object item = row.DataContext;
                    int i = 0;
                    // ItemsSource is rescanned for every realized row, so cost grows with realized
                    // rows times items.
                    foreach (var dataItem in data)
                    {
                        // Reference comparison: an item equal in value but a different instance
                        // does not match.
                        if (dataItem == item)
                        {
                            if (i >= lowestIndex)
                                break;
                            lowestIndex = i;
                            lowestRow = row;
                            break;
                        }
                        i++;
                    }
                }
                if (lowestRow != null)
                {
                    return lowestRow;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first. Returns the first T whose DataContext is the same reference as dataContext,
        /// or null. The children of a non-matching T are searched too.
        /// </summary>
        internal static T FindForDataContext<T>(DependencyObject node, object dataContext) where T : FrameworkElement
        {

            int childCount = VisualTreeHelper.GetChildrenCount(node);
            if (childCount > 0)
            {
                for (int i = 0; i < childCount; i++)
                {
                    DependencyObject subNode = VisualTreeHelper.GetChild(node, i);
                    if (subNode is T)
                    {
                        T row = subNode as T;
                        if (row.DataContext == dataContext)
                        {
                            return row;
                        }
                    }

                    T td = FindForDataContext<T>(subNode, dataContext);
                    if (td != null)
                    {
                        return td;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if the item has at least one enabled Menu item
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static bool IsMenuEnabled(ContextMenu item)
        {
            // Only MenuItem entries count; any other object in Items is ignored. An empty menu
            // gives false.
            foreach (object current in item.Items)
            {
                if (current is MenuItem && ((MenuItem)current).IsEnabled)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
