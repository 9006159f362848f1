/*
 * Exposes a fixed set of FilterExpressionNode objects to data-bound controls. One constructor
 * wraps a single node in a new collection; the other keeps the given collection. The public Select
 * returns the same collection on each call.
 */
using System;
using System.Collections;
using Microsoft.SharePoint;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
   internal class FilterExpressionDataSourceView : DataSourceView
   {
      private FilterExpressionNodeCollection _collection;
      private FilterExpressionDataSource _owner;

      public FilterExpressionDataSourceView(
            FilterExpressionDataSource owner
         , string name
         , FilterExpressionNode node
         )
         : base(owner, name)
      {
         _owner = owner;
         _collection = new FilterExpressionNodeCollection(new FilterExpressionNode[] { node });
      }

      public FilterExpressionDataSourceView(
            FilterExpressionDataSource owner
         , string name
         , FilterExpressionNodeCollection collection
         )
         : base(owner, name)
      {
         _owner = owner;
         _collection = collection;
      }

      protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
      {
         // The base view supports no sorting or paging, so arguments that ask for them throw
         // NotSupportedException rather than being ignored.
         arguments.RaiseUnsupportedCapabilitiesError(this);

         return _collection;
      }

      protected override void OnDataSourceViewChanged(EventArgs e)
      {
         base.OnDataSourceViewChanged(e);
      }

      public IEnumerable Select(DataSourceSelectArguments arguments)
      {
         return ExecuteSelect(arguments);
      }
   }
}
