/*
 * A typed, XML-serializable list of filter elements that can also search nested trees. Removal by
 * Uid, lookup by Uid and case-insensitive lookup by source all recurse into each element's
 * ChildElements. The same type holds the children of block elements and the top-level list that
 * WhereSqlBuilder turns into SQL. Elements are stored in CollectionBase's inner list, so every add
 * goes through its validation hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Web;
using System.Web.Security;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Security.Policy;
using System.Runtime.InteropServices;
using System.Linq;
using Prirador.SharePoint.FilterExpression.Configuration;
using VCollection = Prirador.SharePoint.FilterExpression.FilterExpressionNodeCollection;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// The XmlInclude attributes let XmlSerializer write and read the listed element subclasses
	/// when they appear in this collection.
	/// </summary>
	[Serializable]
	[XmlInclude(typeof(IntervalFilterElement))]
	[XmlInclude(typeof(AndBlockFilterElement))]
	[XmlInclude(typeof(OrBlockFilterElement))]
	[XmlInclude(typeof(FilterElement))]
	public class FilterElementCollection : System.Collections.CollectionBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterElementCollection"/> class.
		/// </summary>
		public FilterElementCollection() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="FilterElementCollection"/> class.
		/// </summary>
		/// <param name="c">The filters.</param>
		public FilterElementCollection(params FilterElement[] c)
		{
			AddRange(c);
		}

		/// <summary>
		/// Adds the specified filter.
		/// </summary>
		/// <param name="filter">The filter.</param>
		/// <returns></returns>
		public int Add(FilterElement filter)
		{
			// Returns the index the element was stored at. CollectionBase rejects a null element
			// with ArgumentNullException through its OnValidate hook.
			return List.Add(filter);
		}

		/// <summary>
		/// Adds the range.
		/// </summary>
		/// <param name="filters">The filters.</param>
		public void AddRange(FilterElementCollection filters)
		{
			foreach (FilterElement fe in filters)
			{
				Add(fe);
			}
		}

		/// <summary>
		/// Inserts the specified index.
		/// </summary>
		/// <param name="Index">The index.</param>
		/// <param name="Filter">The filter.</param>
		public void Insert(int Index, FilterElement Filter)
		{
			List.Insert(Index, Filter);
		}

		/// <summary>
		/// Removes the specified filter.
		/// </summary>
		/// <param name="filter">The filter.</param>
		public void Remove(FilterElement filter)
		{
			List.Remove(filter);
		}

		/// <summary>
		/// Removes the specified uid.
		/// </summary>
		/// <param name="Uid">The uid.</param>
		public void Remove(Guid Uid)
		{
			// Searches nested blocks too, so a Uid anywhere in the tree is found.
			Remove(Uid, true);
		}

		/// <summary>
		/// Removes the specified uid.
		/// </summary>
		/// <param name="Uid">The uid.</param>
		/// <param name="Deep">if set to <c>true</c> [deep].</param>
		public void Remove(Guid Uid, bool Deep)
		{
			// Walks the top-level elements in order and removes the first one at this level that
			// matches. Elements before it that have children are searched recursively. For
			// example, for [A, B with child C], removing C's Uid checks A and then removes C from
			// B's children.
			foreach (FilterElement element in this)
			{
				if (Uid == element.Uid)
				{
					Remove(element);
					// The loop must end right after the removal, because the list's enumerator
					// fails on its next step once the list has changed.
					break;
				}
				else if (Deep && element.HasChildElements)
				{
					element.ChildElements.Remove(Uid);
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="Prirador.SharePoint.FilterExpression.FilterElement"/> at the specified index.
		/// </summary>
		/// <value></value>
		public FilterElement this[int index]
		{
			get { return (FilterElement)List[index]; }
		}

		/// <summary>
		/// Indexes the of.
		/// </summary>
		/// <param name="filter">The filter.</param>
		/// <returns></returns>
		public int IndexOf(FilterElement filter)
		{
			return List.IndexOf(filter);
		}

		/// <summary>
		/// Determines whether the specified filter contains filter.
		/// </summary>
		/// <param name="filter">The filter.</param>
		/// <returns>
		/// 	<c>true</c> if the specified filter contains filter; otherwise, <c>false</c>.
		/// </returns>
		public bool Contains(FilterElement filter)
		{
			return List.Contains(filter);
		}

		/// <summary>
		/// Adds the range.
		/// </summary>
		/// <param name="filters">The filters.</param>
		public void AddRange(params FilterElement[] filters)
		{
			foreach (FilterElement fe in filters)
			{
				List.Add(fe);
			}
		}

		/// <summary>
		/// Converts to array.
		/// </summary>
		/// <returns></returns>
		public FilterElement[] ToArray()
		{
			FilterElement[] array = new FilterElement[this.Count];
			for (int i = 0; i < this.Count; i++)
			{
				array[i] = this[i];
			}
			return array;
		}

		/// <summary>
		/// Finds the specified uid.
		/// </summary>
		/// <param name="Uid">The uid.</param>
		/// <returns></returns>
		public FilterElement Find(Guid Uid)
		{
			FilterElement result = null;

			foreach (FilterElement item in this)
			{
				// Each top-level element's own Find decides whether it or one of its descendants
				// matches. The first non-null result wins, and null is returned when nothing
				// matches or the collection is empty.
				result = item.Find(Uid);
				if (result != null)
					return result;
			}

			return result;
		}

		/// <summary>
		/// Gets the by source.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public FilterElement GetBySource(string source)
		{
			// Both sides are lowered with the invariant culture, which makes the match
			// case-insensitive; for example, "Title" matches a source of "TITLE".
			source = source.ToLowerInvariant();
			FilterElement retVal = null;

			foreach (FilterElement item in this)
			{
				// A matching element is returned without looking at its children. Otherwise its
				// subtree is searched depth-first, and the loop stops at the first hit.
				if (item.Source.ToLowerInvariant() == source)
					retVal = item;
				else if (item.HasChildElements)
					retVal = item.ChildElements.GetBySource(source);

				if (retVal != null)
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Gets the list by source.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public FilterElement[] GetListBySource(string source)
		{
			source = source.ToLowerInvariant();
			List<FilterElement> retVal = new List<FilterElement>();

			foreach (FilterElement item in this)
			{
				// Collects every match depth-first. Like GetBySource, it does not look inside an
				// element that itself matches.
				if (item.Source.ToLowerInvariant() == source)
					retVal.Add(item);
				else if (item.HasChildElements)
					retVal.AddRange(item.ChildElements.GetListBySource(source));
			}

			return retVal.ToArray();
		}

		/// <summary>
		/// Clones this instance.
		/// </summary>
		/// <returns></returns>
		public FilterElementCollection Clone()
		{
			// Each element is copied with its own Clone, so the new collection does not share its
			// list with this one.
			FilterElementCollection retVal = new FilterElementCollection();

			foreach (FilterElement item in this)
				retVal.Add(item.Clone());

			return retVal;
		}
	}
}
