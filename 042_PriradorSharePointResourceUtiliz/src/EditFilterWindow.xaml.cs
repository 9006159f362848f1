/*
 * A dialog for editing the list of filter expressions shown in a grid. Rows can be added or
 * removed, and OK validates every filter before closing. OK first discards rows with no property
 * chosen. It then builds each remaining filter's expression against a TaskInfo parameter, flagging
 * the rows whose build throws. The dialog closes with a true result only when no filter fails.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Linq.Expressions;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
using Prirador.SharePoint.ResourceUtilizationView.Filters;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    public partial class EditFilterWindow : ChildWindow
    {
        private FilterExpressionCollection _Filters;
        public FilterExpressionCollection Filters { get { return _Filters; } set { _Filters = value; } }

        /// <summary>
        /// This is activated when the layout root loads.
        /// </summary>
        private ChildWindowResizeActivator resizeActivator = new ChildWindowResizeActivator();


        public EditFilterWindow()
        {
            Filters = new FilterExpressionCollection();

            InitializeComponent();
            AddNewFilterButton.Click += new RoutedEventHandler(AddNewFilterButton_Click);
            OKButton.Click += new RoutedEventHandler(OKButton_Click);
            CancelButton.Click += new RoutedEventHandler(CancelButton_Click);
            this.Loaded += new RoutedEventHandler(EditFilterWindow_Loaded);
            LayoutRoot.Loaded += new RoutedEventHandler(LayoutRoot_Loaded);

            // Columns 1 to 4 get localised headers, while column 0 keeps the header set in the
            // markup.
            FilterGrid.Columns[1].Header = TextResources.filterDlg_PropertyHeader;
            FilterGrid.Columns[2].Header = TextResources.filterDlg_OperatorHeader;
            FilterGrid.Columns[3].Header = TextResources.filterDlg_ValueHeader;
            FilterGrid.Columns[4].Header = TextResources.filterDlg_RemoveHeader;
        }

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            resizeActivator.Activate(this);
        }


        void EditFilterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            
            // Binding at load time means a Filters collection assigned after construction is the
            // one the grid shows.
            FilterGrid.ItemsSource = Filters;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            int i;
            FilterExpression item;
            // Walking backwards keeps the remaining indices valid while items are removed.
            for (i = this.Filters.Count - 1; i >= 0; --i)
            {
                item = this.Filters[i];
                if (item.Property == null)
                {
                    this.Filters.RemoveAt(i);
                }
            }


            bool isError = false;

            // This single parameter is shared by every filter's expression build.
            var dataobj = System.Linq.Expressions.Expression.Parameter(typeof(TaskInfo), "dataobj");

            foreach (var fe in Filters)
            {
                // The flags are reset first so errors from an earlier attempt do not stay on
                // filters that are now valid.
                fe.IsValid = true;
                fe.ErrorMessage = string.Empty;
                try
                {
                    // The built expression is discarded; only whether building it throws matters
                    // here.
                    fe.GetExpression<TaskInfo>(dataobj);
                }
                catch (Exception ex)
                {
                    isError = true;
                    fe.IsValid = false;
                    fe.ErrorMessage = ex.Message;
                }
            }

            if (!isError)
            {
                // Setting DialogResult closes the window. On error, the window stays open with the
                // failing rows marked and their messages stored.
                DialogResult = true;
            }
            else
            {
                MessageBox.Show(TextResources.filterDlg_InvalidFilterMsg);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void AddNewFilterButton_Click(object sender, RoutedEventArgs e)
        {
            Filters.Add(new FilterExpression());
        }

        public void OnRemoveFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's remove button carries that row's FilterExpression in its Tag.
            Filters.Remove((FilterExpression)(sender as Button).Tag);
        }
    }
}
