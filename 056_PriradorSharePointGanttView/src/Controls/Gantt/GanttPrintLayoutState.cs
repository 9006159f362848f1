/*
 * Holds layout values in plain fields, each behind a get/set property with no checks, so callers
 * may store and read them in any order. The values are whether the grid and chart panes are shown,
 * the widths of their two columns, the scroll offsets, the viewport width and one width per data
 * grid column.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Layout values kept aside while the gantt is prepared for printing
    /// </summary>
    internal class GanttPrintLayoutState
    {
        private bool m_showGrid;

        private bool m_showChart;

        /// <summary>
        /// GridLength keeps its unit (pixel, star or Auto) together with its value, so storing it
        /// whole lets the same kind of width be assigned again later.
        /// </summary>
        private GridLength m_gridColumnWidth;

        private GridLength m_chartColumnWidth;

        private double m_horizontalOffset;

        private double m_verticalOffset;

        private double m_viewportWidth;

        /// <summary>
        /// Null until a list is assigned; the setter stores the caller's list reference itself.
        /// </summary>
        private List<DataGridLength> m_columnWidths;

        public List<DataGridLength> ColumnWidths
        {
            get { return m_columnWidths; }
            set { m_columnWidths = value; }
        }

        public bool ShowChart
        {
            get { return m_showChart; }
            set { m_showChart = value; }
        }

        public bool ShowGrid
        {
            get { return m_showGrid; }
            set { m_showGrid = value; }
        }

        public GridLength GridColumnWidth
        {
            get { return m_gridColumnWidth; }
            set { m_gridColumnWidth = value; }
        }

        public GridLength ChartColumnWidth
        {
            get { return m_chartColumnWidth; }
            set { m_chartColumnWidth = value; }
        }

        public double HorizontalOffset
        {
            get { return m_horizontalOffset; }
            set { m_horizontalOffset = value; }
        }

        public double VerticalOffset
        {
            get { return m_verticalOffset; }
            set { m_verticalOffset = value; }
        }

        public double ViewportWidth
        {
            get { return m_viewportWidth; }
            set { m_viewportWidth = value; }
        }
    }
}
