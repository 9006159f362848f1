/*
 * Serves as a data source view over a fixed set of filter expression nodes, built from either a
 * single node or an existing collection. A select rejects any capability requested in the
 * arguments and otherwise returns the stored nodes unchanged. SelectNodes makes that protected
 * select callable from outside.
 */
using System.Collections;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
    internal class FilterExpressionDataSourceView : DataSourceView
    {
        private FilterExpressionNodeCollection nodes;
        private FilterExpressionDataSource owner;

        public FilterExpressionDataSourceView(FilterExpressionDataSource view, string viewName, FilterExpressionNode node)
            : base(view, viewName)
        {
            owner = view;
            // A single node is wrapped in a one-element collection so both constructors store the
            // same shape.
            nodes = new FilterExpressionNodeCollection(new[] {node});
        }

        public FilterExpressionDataSourceView(FilterExpressionDataSource view, string viewName, FilterExpressionNodeCollection nodeCollection)
            : base(view, viewName)
        {
            owner = view;
            nodes = nodeCollection;
        }


        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            // Throws if the arguments request sorting, paging or a row count, which this view does
            // not declare support for.
            arguments.RaiseUnsupportedCapabilitiesError(this);
            return nodes;
        }

        protected override void OnDataSourceViewChanged(System.EventArgs e)
        {
            base.OnDataSourceViewChanged(e);
        }


        public IEnumerable SelectNodes(DataSourceSelectArguments arguments)
        {
            return ExecuteSelect(arguments);
        }
    }
}
