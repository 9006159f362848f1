/*
 * Combines the non-null filters of the list into one AND predicate and applies it as a Where over
 * the given list, through LINQ's in-memory queryable provider. An empty list, or one where no
 * filter yields an expression, returns the input list itself. Clone builds a new list of shallow
 * item copies.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace Prirador.SharePoint.GanttView.Filters
{
    public class FilterExpressionCollection : ObservableCollection<FilterExpression>
    {
        public IEnumerable<T> GetFilteredData<T>(List<T> collection)
        {
            if(Count == 0)
                return collection;

            Expression whereClause = null;

            // One parameter instance is shared by every filter's expression, because the final
            // lambda must bind the exact ParameterExpression that all of its parts refer to.
            ParameterExpression pe = Expression.Parameter(typeof(T), "dataobj");

            if (Count == 1)
            {
                whereClause = this[0] == null ? null : this[0].GetExpression<T>(pe);
            }
            else
            {
                IEnumerator<FilterExpression> gc = GetEnumerator();
                while (gc.MoveNext())
                {
                    if (gc.Current != null)
                    {
                        Expression whereExpression = gc.Current.GetExpression<T>(pe);

                        // For bool operands, Expression.And is a logical AND that evaluates both
                        // sides.
                        if (whereClause == null)
                        {
                            whereClause = whereExpression;
                        }
                        else
                            whereClause = Expression.And(whereClause, whereExpression);
                    }
                }
            }

            if (whereClause == null)
                return collection;

            // The query is deferred, so the list is read only when the result is enumerated.
            IQueryable<T> queryableData = collection.AsQueryable();

            MethodCallExpression whereCallExpression = Expression.Call(
               typeof(Queryable), "Where",
                new[] { queryableData.ElementType },
                queryableData.Expression,
                Expression.Lambda<System.Func<T, bool>>(whereClause, pe));

            // Create an executable query from the expression tree.
            IQueryable<T> results = queryableData.Provider.CreateQuery<T>(whereCallExpression);

            return results;
        }

        internal FilterExpressionCollection Clone()
        {
            FilterExpressionCollection collection = new FilterExpressionCollection();
            foreach (FilterExpression item in this)
            {
                collection.Add(item.Clone());
            }
            return collection;
        }

    }
}
