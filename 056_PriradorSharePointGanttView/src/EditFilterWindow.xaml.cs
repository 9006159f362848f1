/*
 * Lets the user edit a list of filter expressions in a child window grid, and accepts the list
 * only when every row builds. The constructor creates an empty Filters collection and wires the
 * handlers. On Loaded the grid is bound to whatever Filters holds at that moment, so a caller
 * replacing Filters must do so before the window loads. OK drops rows with no property and builds
 * each remaining filter against a shared TaskInfo parameter. It closes with a true result only if
 * none of them failed.
 */
namespace Prirador.SharePoint.GanttView { using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Filters;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using System.Linq.Expressions;

    public partial class EditFilterWindow : ChildWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditFilterWindow"/> class.
        /// </summary>
        public EditFilterWindow()
        {
            Filters = new FilterExpressionCollection();
            // Required to initialize variables
            InitializeComponent();
            // Register Events
            AddNewFilterButton.Click += new RoutedEventHandler(AddNewFilterButton_Click);
            OKButton.Click += new RoutedEventHandler(OKButton_Click);
            CancelButton.Click += new RoutedEventHandler(CancelButton_Click);
            Loaded += new RoutedEventHandler(EditFilterWindow_Loaded);
            LayoutRoot.Loaded += new RoutedEventHandler(LayoutRoot_Loaded);

            // Locallization
            this.FilterGrid.Columns[1].Header = TextResources.filterDlg_PropertyHeader;
            this.FilterGrid.Columns[2].Header = TextResources.filterDlg_OperatorHeader;
            this.FilterGrid.Columns[3].Header = TextResources.filterDlg_ValueHeader;
            this.FilterGrid.Columns[4].Header = TextResources.filterDlg_RemoveHeader;
        }

        void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            resizeActivator.Activate(this);
        }

        void EditFilterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            FilterGrid.ItemsSource = this.Filters;
        }

        /// <summary>
        /// Gets or sets the filters.
        /// </summary>
        /// <value>The filters.</value>
        public FilterExpressionCollection Filters { get; set; }

        #region Events

        void OKButton_Click(object sender, RoutedEventArgs e)
        {
            int i;

            // Walks backwards so that RemoveAt does not shift rows still to be visited. For
            // example, with three rows where rows 0 and 1 lack a property, i = 2, 1, 0 removes
            // both without skipping either.
            for (i = this.Filters.Count - 1; i >= 0; i--)
            {
                FilterExpression filter = this.Filters[i];
                if (filter.Property == null)
                {
                    this.Filters.RemoveAt(i);
                }
            }

            // Validate Expressions

            bool invalidFilters = false;

            ParameterExpression paramExp = System.Linq.Expressions.Expression.Parameter(typeof(TaskInfo), "dataobj");
            foreach (var item in this.Filters)
            {
                // State is reset first so that a row fixed since the last attempt loses its old
                // error. Every row is checked rather than stopping at the first failure, so all
                // bad rows get marked together.
                item.IsValid = true;
                item.ErrorMessage = string.Empty;

                try
                {
                    item.GetExpression<TaskInfo>(paramExp);
                }
                catch (Exception ex)
                {
                    invalidFilters = true;

                    item.IsValid = false;
                    item.ErrorMessage = ex.Message;
                }
            }

            // A true DialogResult closes the window. On failure the window stays open with the bad
            // rows marked.
            if (!invalidFilters)
                this.DialogResult = true;
            else
                MessageBox.Show(TextResources.filterDlg_InvalidFilterMsg);
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        void AddNewFilterButton_Click(object sender, RoutedEventArgs e)
        {
            this.Filters.Add(new FilterExpression());
        }


        public void OnRemoveFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the row's FilterExpression, or the cast throws.
            this.Filters.Remove((FilterExpression)((Button)sender).Tag);
        }
        #endregion

        private ChildWindowResizeActivator resizeActivator = new ChildWindowResizeActivator();
    }
}
