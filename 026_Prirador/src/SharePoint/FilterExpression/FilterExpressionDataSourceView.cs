/*
 * Serves a fixed in-memory collection of filter expression nodes as a data source view of
 * FilterExpressionDataSource; selecting returns that collection unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
	internal class FilterExpressionDataSourceView : DataSourceView
	{
		#region Private variables
		private FilterExpressionNodeCollection _nodeCollection;
		private FilterExpressionDataSource _owner;
		#endregion

		#region ctor
		public FilterExpressionDataSourceView(FilterExpressionDataSource owner, string viewName, FilterExpressionNode rootNode)
			: base(owner, viewName)
		{
			_owner = owner;
			// A single root node is wrapped in a one-item collection.
			_nodeCollection = new FilterExpressionNodeCollection(new FilterExpressionNode[] { rootNode });
		}

		public FilterExpressionDataSourceView(FilterExpressionDataSource owner, string viewName, FilterExpressionNodeCollection nodes)
			: base(owner, viewName)
		{
			_owner = owner;
			_nodeCollection = nodes;
		}
		#endregion
		#region overrides
		protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
		{
			// Throws if the arguments ask for sorting, paging or a row count, since this view
			// declares no support for them; otherwise the stored collection is returned as it is.
			arguments.RaiseUnsupportedCapabilitiesError(this);
			return _nodeCollection;
		}

		protected override void OnDataSourceViewChanged(EventArgs e)
		{
			base.OnDataSourceViewChanged(e);
		}
		#endregion
		#region public methods
		/// <summary>
		/// Public entry to the protected ExecuteSelect, with the same argument check.
		/// </summary>
		public IEnumerable SelectNodes(DataSourceSelectArguments arguments)
		{
			return ExecuteSelect(arguments);
		}
		#endregion
	}
}
