/*
 * Stores the layout of a two-pane grid: each pane's collapsed flag, width and minimum width, the
 * splitter offset, and a list of column widths. Every member is a plain getter or setter over one
 * field, with no validation and no link between values, so collapsing a pane leaves its stored
 * width unchanged. Callers save a layout through the Set methods and read it back through the Get
 * and Is methods.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// Holds the pane, splitter and column layout of the grid.
    /// </summary>
    internal class GridColumnState
    {
        /// <summary>
        /// Both collapsed flags start false until they are set.
        /// </summary>
        private bool _leftPaneCollapsed;
        private bool _rightPaneCollapsed;
        private GridLength _leftPaneWidth;
        private GridLength _rightPaneWidth;
        /// <summary>
        /// Both minimum widths and the splitter offset start at 0, and negative values are
        /// accepted.
        /// </summary>
        private double _leftPaneMinWidth;
        private double _rightPaneMinWidth;
        private double _splitterOffset;
        /// <summary>
        /// Null until SetColumnWidths runs. The list is kept by reference, so later edits to it by
        /// the caller show up through GetColumnWidths.
        /// </summary>
        private List<DataGridLength> _columnWidths;

        public List<DataGridLength> GetColumnWidths()
        {
            return _columnWidths;
        }

        public void SetRightPaneCollapsed(bool value)
        {
            _rightPaneCollapsed = value;
        }

        public void SetColumnWidths(List<DataGridLength> value)
        {
            _columnWidths = value;
        }

        public void SetRightPaneMinWidth(double value)
        {
            _rightPaneMinWidth = value;
        }

        public void SetLeftPaneWidth(GridLength value)
        {
            _leftPaneWidth = value;
        }

        public double GetRightPaneMinWidth()
        {
            return _rightPaneMinWidth;
        }

        public void SetLeftPaneCollapsed(bool value)
        {
            _leftPaneCollapsed = value;
        }

        public void SetLeftPaneMinWidth(double value)
        {
            _leftPaneMinWidth = value;
        }

        public void SetRightPaneWidth(GridLength value)
        {
            _rightPaneWidth = value;
        }

        public GridLength GetRightPaneWidth()
        {
            return _rightPaneWidth;
        }

        public void SetSplitterOffset(double value)
        {
            _splitterOffset = value;
        }

        public GridLength GetLeftPaneWidth()
        {
            return _leftPaneWidth;
        }

        public double GetSplitterOffset()
        {
            return _splitterOffset;
        }

        /// <summary>
        /// Reports only the stored flag; it is not derived from the pane widths.
        /// </summary>
        public bool IsRightPaneCollapsed()
        {
            return _rightPaneCollapsed;
        }

        public bool IsLeftPaneCollapsed()
        {
            return _leftPaneCollapsed;
        }

        public double GetLeftPaneMinWidth()
        {
            return _leftPaneMinWidth;
        }
    }
}
