/*
 * Builds the text of a SQL WHERE clause from a tree of filter elements by appending to a single
 * StringBuilder. ConvertNodeToElement maps filter expression node trees to elements.
 * WriteWhereElement then writes "WHERE " and the top-level filters joined by AND, and
 * WriteFilterElement recurses through AND and OR blocks down to single comparisons, whose values
 * WriteFilterElementValue formats as SQL literals. The builder is never cleared, so each write
 * appends to whatever earlier writes left.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Text;

namespace Prirador.SharePoint.FilterExpression
{
	public class WhereSqlBuilder
	{
		#region Private members
		/// <summary>
		/// Boolean_ isTrue
		/// </summary>
		protected const string Boolean_IsTrue = "IsTrue";
		/// <summary>
		/// Boolean_ isFalse
		/// </summary>
		protected const string Boolean_IsFalse = "IsFalse";
		/// <summary>
		/// DateTime_ today
		/// </summary>
		protected const string DateTime_Today = "Today";
		/// <summary>
		/// DateTime_ yesterday
		/// </summary>
		protected const string DateTime_Yesterday = "Yesterday";
		/// <summary>
		/// DateTime_ this week
		/// </summary>
		protected const string DateTime_ThisWeek = "ThisWeek";
		/// <summary>
		/// DateTime_ last week
		/// </summary>
		protected const string DateTime_LastWeek = "LastWeek";
		/// <summary>
		/// DateTime_ this month
		/// </summary>
		protected const string DateTime_ThisMonth = "ThisMonth";
		/// <summary>
		/// DateTime_ last month
		/// </summary>
		protected const string DateTime_LastMonth = "LastMonth";
		/// <summary>
		/// DateTime_ this year
		/// </summary>
		protected const string DateTime_ThisYear = "ThisYear";
		/// <summary>
		/// DateTime_ last year
		/// </summary>
		protected const string DateTime_LastYear = "LastYear";

		private FilterElementCollection _filters;
		private StringBuilder innerBuilder = new StringBuilder();
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="WhereSqlBuilder"/> class.
		/// </summary>
		/// <param name="filters">The filters.</param>
		public WhereSqlBuilder(FilterElementCollection filters)
		{
			this._filters = filters;
		}

		/// <summary>
		/// Converts the node to element.
		/// </summary>
		/// <param name="nodes">The nodes.</param>
		/// <returns></returns>
		protected virtual FilterElementCollection ConvertNodeToElement(FilterExpressionNodeCollection nodes)
		{
			FilterElementCollection retVal = new FilterElementCollection();

			foreach (FilterExpressionNode node in nodes)
				retVal.Add(ConvertNodeToElement(node));

			return retVal;
		}

		/// <summary>
		/// Converts the node to element.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		protected virtual FilterElement ConvertNodeToElement(FilterExpressionNode node)
		{
			FilterElement retVal = null;

			// Blocks become block elements, with their child nodes converted recursively. Every
			// other node is mapped by its condition key.
			switch (node.NodeType)
			{
				case FilterExpressionNodeType.AndBlock:
					retVal = new AndBlockFilterElement();
					if (node.HasChildNodes)
						retVal.ChildElements.AddRange(ConvertNodeToElement(node.ChildNodes));
					break;
				case FilterExpressionNodeType.OrBlock:
					retVal = new OrBlockFilterElement();
					if (node.HasChildNodes)
						retVal.ChildElements.AddRange(ConvertNodeToElement(node.ChildNodes));
					break;
				default:
					// For example, a node keyed "Active" with condition IsTrue becomes an Equal
					// filter on Active with value true, which is later written as ([Active]=1).
					if (node.Condition.Key == Boolean_IsTrue)
					{
						retVal = new FilterElement(node.Key, FilterElementType.Equal, true);
					}
					else if (node.Condition.Key == Boolean_IsFalse)
					{
						retVal = new FilterElement(node.Key, FilterElementType.Equal, false);
					}
					else if (node.Condition.Key == DateTime_Today ||
						node.Condition.Key == DateTime_Yesterday ||
						node.Condition.Key == DateTime_ThisWeek ||
						node.Condition.Key == DateTime_LastWeek ||
						node.Condition.Key == DateTime_ThisMonth ||
						node.Condition.Key == DateTime_LastMonth ||
						node.Condition.Key == DateTime_ThisYear ||
						node.Condition.Key == DateTime_LastYear)
					{
						// For condition Today on Created, this gives an interval with values
						// {DateTime:TodayStart} and {DateTime:TodayEnd}; the doubled braces in the
						// format yield single braces. ValueIsTemplate makes the Between branch of
						// WriteFilterElement write these values as they stand, without quoting.
						retVal = new IntervalFilterElement(node.Key,
							string.Format("{{DateTime:{0}Start}}", node.Condition.Key),
							string.Format("{{DateTime:{0}End}}", node.Condition.Key));
						((IntervalFilterElement)retVal).ValueIsTemplate = true;
					}
					else if (node.Condition.Key == FilterElementType.Between.ToString())
					{
						// node.Value must be a collection of at least two items. The first is the
						// lower bound and the second the upper bound; any further items are
						// ignored.
						ArrayList list = new ArrayList((ICollection)node.Value);
						retVal = new IntervalFilterElement(node.Key, list[0], list[1]);
					}
					else
					{
						// Any other condition key is parsed case-insensitively as a
						// FilterElementType name, so "equal" gives Equal. A key that names no
						// member makes Enum.Parse throw ArgumentException.
						retVal = new FilterElement(node.Key, (FilterElementType)System.Enum.Parse(typeof(FilterElementType), node.Condition.Key, true), node.Value);
					}
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Gets the inner builder.
		/// </summary>
		/// <value></value>
		public StringBuilder InnerBuilder
		{
			get { return innerBuilder; }
		}

		/// <summary>
		/// Writes the where element.
		/// </summary>
		protected virtual void WriteWhereElement()
		{
			// For example, filters [Title equals "O'Hare", an OR block of Price greater than 5 and
			// Price is null] produce WHERE ([Title]=N'O''Hare') AND (([Price]>5) OR ([Price] IS
			// NULL)) followed by a line break.
			InnerBuilder.Append("WHERE ");
			WriteFilterElementCollection(this._filters, " AND ");
			InnerBuilder.AppendLine();
		}

		/// <summary>
		/// Writes the filter element collection.
		/// </summary>
		/// <param name="filters">The filters.</param>
		/// <param name="separator">The separator.</param>
		protected virtual void WriteFilterElementCollection(FilterElementCollection filters, string separator)
		{
			bool first = true;

			foreach (FilterElement filter in filters)
			{
				// The separator goes only between elements, so a single element gets none and an
				// empty collection writes nothing.
				if (!first)
					InnerBuilder.Append(separator);
				else
					first = false;

				WriteFilterElement(filter);
			}
		}

		/// <summary>
		/// Writes the value of the filter element.
		/// </summary>
		/// <param name="element">The element.</param>
		protected virtual void WriteFilterElementValue(FilterElement element)
		{
			object value = element.Value;

			// A string first gets LIKE wildcards according to the element type and is then written
			// as a Unicode literal with its single quotes doubled; under Contains, "ab'c" becomes
			// N'%ab''c%'.
			if (value is string)
			{
				if ((element.Type == FilterElementType.Contains) ||
					(element.Type == FilterElementType.NotContains))
				{
					value = string.Format("%{0}%", value);
				}
				else if ((element.Type == FilterElementType.StartsWith) ||
					(element.Type == FilterElementType.NotStartsWith))
				{
					value = string.Format("{0}%", value);
				}
				else if ((element.Type == FilterElementType.EndsWith) ||
					(element.Type == FilterElementType.NotEndsWith))
				{
					value = string.Format("%{0}", value);
				}

				InnerBuilder.AppendFormat("N'{0}'", ((string)value).Replace("'", "''"));
				return;
			}

			if (value is Guid)
			{
				InnerBuilder.AppendFormat("'{0:D}'", value);
				return;
			}

			if (value is System.DateTime)
			{
				// The invariant culture keeps the digits and separators fixed whatever the thread
				// culture. Fractions of a second are dropped.
				InnerBuilder.AppendFormat(CultureInfo.InvariantCulture, "'{0:yyyy-MM-dd HH:mm:ss}'", value);
				return;
			}

			if (value is bool)
			{
				InnerBuilder.Append((bool)value ? "1" : "0");
				return;
			}

			// Anything else, such as a number, is written with invariant formatting, so 1.5 stays
			// "1.5" even under a culture that uses a decimal comma.
			InnerBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0}", value);
		}

		/// <summary>
		/// Writes the filter element.
		/// </summary>
		/// <param name="element">The element.</param>
		protected virtual void WriteFilterElement(FilterElement element)
		{
			if (element == FilterElement.Empty)
			{
				// The always-true (1 = 1) keeps the joined clause valid where an element adds no
				// condition, as empty blocks below also do.
				InnerBuilder.Append("(1 = 1)");
				return;
			}

			if (element.Type == FilterElementType.AndBlock)
			{
				// An AND block's children are written without parentheses. Inside an enclosing OR
				// block they still group correctly, because AND binds tighter than OR in SQL.
				if (element.HasChildElements)
					WriteFilterElementCollection(element.ChildElements, " AND ");
				else
					InnerBuilder.Append("(1 = 1)");

				return;
			}

			if (element.Type == FilterElementType.OrBlock)
			{
				if (element.HasChildElements)
				{
					// OR children are wrapped in parentheses so that surrounding AND joins cannot
					// split them.
					InnerBuilder.Append('(');
					WriteFilterElementCollection(element.ChildElements, " OR ");
					InnerBuilder.Append(')');
				}
				else
					InnerBuilder.Append("(1 = 1)");

				return;
			}

			if ((element.Type == FilterElementType.Exists) ||
				(element.Type == FilterElementType.NotExists))
			{
				if (element.Type == FilterElementType.NotExists)
					InnerBuilder.Append("NOT ");

				InnerBuilder.Append("EXISTS (");
				// The value is written verbatim inside EXISTS (...), without quoting.
				InnerBuilder.Append(element.Value);
				InnerBuilder.Append(")");

				return;
			}

			if (element.Type == FilterElementType.Custom)
			{
				InnerBuilder.Append(element.Value);
				return;
			}

			InnerBuilder.Append('(');
			InnerBuilder.Append('[');
			// The column name goes in square brackets with any ] doubled, so a source of "a]b" is
			// written as [a]]b].
			InnerBuilder.Append(element.Source.Replace("]", "]]"));
			InnerBuilder.Append(']');

			switch (element.Type)
			{
				case FilterElementType.Equal:
					// A null value writes IS NULL instead of = NULL, since = NULL matches no rows
					// in SQL. No space is written before IS here, which gives ([Col]IS NULL).
					if (element.Value != null)
						InnerBuilder.Append('=');
					else
					{
						InnerBuilder.Append("IS NULL)");
						return;
					}
					break;
				case FilterElementType.NotEqual:
					InnerBuilder.Append("<>");
					break;
				case FilterElementType.Less:
					InnerBuilder.Append('<');
					break;
				case FilterElementType.LessOrEqual:
					InnerBuilder.Append("<=");
					break;
				case FilterElementType.Greater:
					InnerBuilder.Append('>');
					break;
				case FilterElementType.GreaterOrEqual:
					InnerBuilder.Append(">=");
					break;
				case FilterElementType.IsNull:
					InnerBuilder.Append(" IS NULL)");
					return;
				case FilterElementType.IsNotNull:
					InnerBuilder.Append(" IS NOT NULL)");
					return;

				case FilterElementType.In:
				case FilterElementType.NotIn:
					if (element.Type == FilterElementType.NotIn)
						InnerBuilder.Append(" NOT ");

					InnerBuilder.Append(" IN (");
					// A string is also enumerable, so it is excluded here and handled in the else
					// branch, where it is written verbatim.
					if (!(element.Value is string) && (element.Value is IEnumerable))
					{
						// For example, an In filter on Id with values 1 and 2 writes ([Id] IN (1,
						// 2)). Items are formatted like single values, with strings written as
						// N'...' and their quotes doubled.
						StringBuilder values = new StringBuilder(255);
						bool first = true;
						foreach (object item in (IEnumerable)element.Value)
						{
							if (first)
								first = false;
							else
								values.Append(", ");

							if (item is Guid)
								values.AppendFormat("'{0:D}'", item);
							else if ((item is string) || (item is string))
								values.AppendFormat("N'{0}'", ((string)item).Replace("'", "''"));
							else if (item is System.DateTime)
								values.AppendFormat(CultureInfo.InvariantCulture, "'{0:yyyy-MM-dd HH:mm:ss}'", item);
							else
								values.AppendFormat(CultureInfo.InvariantCulture, "{0}", item);
						}
						// An empty list writes NULL, giving IN (NULL), which is valid syntax but a
						// condition that is never true.
						if (values.Length == 0)
							values.Append("NULL");

						InnerBuilder.Append(values.ToString());
					}
					else
					{
						if (element.Value is string)
							InnerBuilder.Append(element.Value);
						else
							WriteFilterElementValue(element);
					}
					InnerBuilder.Append(')');
					InnerBuilder.Append(')');
					return;

				case FilterElementType.Like:
				case FilterElementType.Contains:
				case FilterElementType.StartsWith:
				case FilterElementType.EndsWith:
					// WriteFilterElementValue adds the pattern wildcards later, based on the
					// element type, so a Like element uses its value as given.
					InnerBuilder.Append(" LIKE ");
					break;
				case FilterElementType.NotLike:
				case FilterElementType.NotContains:
				case FilterElementType.NotStartsWith:
				case FilterElementType.NotEndsWith:
					InnerBuilder.Append(" NOT LIKE ");
					break;

				case FilterElementType.Between:
					InnerBuilder.Append(" BETWEEN ");
					// The bounds come from the first two ChildElements. Template bounds are
					// written raw, and other bounds are formatted as literals.
					if ((element is IntervalFilterElement) && ((IntervalFilterElement)element).ValueIsTemplate)
					{
						InnerBuilder.Append(element.ChildElements[0].Value);
						InnerBuilder.Append(" AND ");
						InnerBuilder.Append(element.ChildElements[1].Value);
					}
					else
					{
						WriteFilterElementValue(element.ChildElements[0]);
						InnerBuilder.Append(" AND ");
						WriteFilterElementValue(element.ChildElements[1]);
					}
					InnerBuilder.Append(')');
					return;
			}

			// The plain comparison cases break out of the switch to here, which writes the value
			// and closes the parenthesis opened before the column.
			WriteFilterElementValue(element);
			InnerBuilder.Append(')');
		}
	}
}
