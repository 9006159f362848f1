/*
 * Searches the visual tree upward for the nearest element of a type and downward for descendants
 * by type, visibility or data context. The downward searches are depth-first in child order,
 * checking each child before its own children, and recurse through VisualTreeHelper.
 * GetTopmostDataGridRow uses FindFirstDescendant to find the rows presenter, then picks the row
 * whose item comes first in the grid's ItemsSource. HasEnabledMenuItem checks a context menu's
 * items.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    internal static class VisualTreeHelpers
    {
        /// <summary>
        /// The walk starts at the given object itself, so an object that is already a T is
        /// returned. Null input, or reaching the root without a match, returns null.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject dependencyObject) where T : DependencyObject
        {
            while (dependencyObject != null)
            {
                T parent = dependencyObject as T;
                if (parent != null)
                {
                    return parent;
                }

                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }

            return null;
        }

        /// <summary>
        /// Extension form for UIElement, limited to UIElement result types.
        /// </summary>
        public static T FindAncestorElement<T>(this UIElement uIElement) where T : UIElement
        {
            return FindAncestor<T>(uIElement);
        }

        /// <summary>
        /// Same walk as FindAncestor, including the starting object itself.
        /// </summary>
        public static T FindParentOfType<T>(DependencyObject dependencyObject) where T : DependencyObject
        {
            while (dependencyObject != null)
            {
                T parent = dependencyObject as T;
                if (parent != null)
                {
                    return parent;
                }

                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }

            return null;
        }

        public static T FindParentElement<T>(this UIElement uIElement) where T : UIElement
        {
            return FindParentOfType<T>(uIElement);
        }



        /// <summary>
        /// Returns the first child of a DependencyObject that matches 
        /// the specified type argument.
        /// </summary>
        public static T FindFirstDescendant<T>(DependencyObject root, bool onlyVisible) where T : UIElement
        {
            // Returns the first match in depth-first order. Below a match nothing more is
            // searched, but its remaining siblings still are, so later matches are gathered and
            // then discarded.
            List<T> match = new List<T>();

            CollectDescendants<T>(root, ref match, false, onlyVisible);

            if (match.Count > 0)
            {
                return match[0];
            }

            return null;
        }



        /// <summary>
        /// The root itself is never tested. When findAllMatches is false, a matched element's
        /// subtree is skipped while its siblings are still searched. With onlyVisible, a T that is
        /// not Visible is left out, yet its children are still searched, and only each element's
        /// own Visibility is checked, not its ancestors'.
        /// </summary>
        public static void CollectDescendants<T>(DependencyObject root, ref List<T> match, bool findAllMatches, bool onlyVisible) where T : UIElement
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            if (count == 0)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                if (child is T)
                {
                    T targetChild = child as T;

                    if (onlyVisible)
                    {
                        if (targetChild.Visibility == Visibility.Visible)
                        {
                            match.Add(targetChild);

                            if (!findAllMatches)
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        match.Add(targetChild);

                        if (!findAllMatches)
                        {
                            continue;
                        }
                    }
                }

                CollectDescendants<T>(child, ref match, findAllMatches, onlyVisible);
            }
        }

        public static DataGridRow GetTopmostDataGridRow(DataGrid dataGrid)
        {
            // The result of this search is null before the template is applied.
            DataGridRowsPresenter presenter = FindFirstDescendant<DataGridRowsPresenter>(dataGrid, true);

            if (presenter != null && dataGrid.ItemsSource != null)
            {
                IEnumerable source = dataGrid.ItemsSource;

                int index = int.MaxValue;
                DataGridRow topmostRow = null;
                // Each row present under the presenter is looked up in ItemsSource, and the
                // smallest position wins: with rows for items at positions 7, 5 and 6, the row for
                // position 5 is returned. The source is rescanned for every row, so the cost grows
                // with rows times items.
                foreach (DataGridRow dataGridRow in presenter.Children)
                {
                    object dataContext = dataGridRow.DataContext;
                    int i = 0;
                    foreach (object item in source)
                    {
                        // == on object compares references, so an equal but distinct item does not
                        // match.
                        if (item == dataContext)
                        {
                            if (i < index)
                            {
                                index = i;
                                topmostRow = dataGridRow;
                            }
                            break;
                        }
                        i++;
                    }
                }

                // The row whose item has the lowest position in ItemsSource is returned. It stays
                // null when no row matched.
                if (topmostRow != null)
                {
                    return topmostRow;
                }
            }

            return null;
        }



        /// <summary>
        /// Depth-first, this returns the first T whose DataContext is the same reference as
        /// dataContext, and a T that does not match is still searched below. A null dataContext
        /// matches the first T whose DataContext is null.
        /// </summary>
        internal static T FindDescendantByDataContext<T>(DependencyObject o, object dataContext) where T : FrameworkElement
        {
            int count = VisualTreeHelper.GetChildrenCount(o);
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(o, i);

                    if (child is T)
                    {
                        T elementOfType = child as T;
                        if (elementOfType.DataContext == dataContext)
                        {
                            return elementOfType;
                        }
                    }

                    T returnElement = FindDescendantByDataContext<T>(child, dataContext);
                    if (returnElement != null)
                    {
                        return returnElement;
                    }
                }
            }

            return null;
        }

        public static bool HasEnabledMenuItem(ContextMenu contextMenu)
        {
            // Only IsEnabled is checked, so an enabled item that is collapsed still counts. Items
            // that are not MenuItem objects, such as separators, are skipped, and an empty menu
            // gives false.
            foreach (var visibleContextMenuItem in contextMenu.Items)
            {
                if (visibleContextMenuItem is MenuItem && ((MenuItem)visibleContextMenuItem).IsEnabled)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
