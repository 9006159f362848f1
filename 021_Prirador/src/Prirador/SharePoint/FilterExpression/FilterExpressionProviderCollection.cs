#region using

using System;
using System.Configuration.Provider;
#endregion

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Represents a strong-typed collection of <see cref="FilterExpressionProvider"/> objects.
	/// </summary>
	public class FilterExpressionProviderCollection : ProviderCollection
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionProviderCollection"/> class.
		/// </summary>
		public FilterExpressionProviderCollection()
		{
		}
		/// <summary>
		/// Gets the <see cref="FilterExpressionProvider"/> with the specified name.
		/// </summary>
		/// <value></value>
		public FilterExpressionProvider this[string name]
		{
			get
			{
				// Cast assumes only FilterExpressionProvider instances were stored, which both Add
				// overloads enforce; a missing name yields null.
				return (FilterExpressionProvider)base[name];
			}
		}

		/// <summary>
		/// Adds the specified provider to the collection.
		/// </summary>
		/// <param name="provider">The provider.</param>
		public override void Add(ProviderBase provider)
		{
			// Null check.
			if (provider == null)
			{
				throw new ArgumentNullException("provider");
			}
			// Type check - allow only filter expression providers.
			if (!(provider is FilterExpressionProvider))
			{
				// Rejects other ProviderBase types so the typed indexer cast cannot fail.
				throw new ArgumentException("Provider must be inherited from "
					+ "FilterExpressionProvider class.");
			}
			// Dispatches to the typed overload. Duplicate names are left to the base collection.
			Add((FilterExpressionProvider)provider);
		}
		/// <summary>
		/// Adds a new item to the collection.
		/// </summary>
		/// <param name="provider">The provider.</param>
		public void Add(FilterExpressionProvider provider)
		{
			// Null check.
			if (provider == null)
			{
				throw new ArgumentNullException("provider");
			}
			base.Add(provider);
		}
		
		/// <summary>
		/// Adds an array of items to the current collection.
		/// </summary>
		/// <param name="providerArray">The provider array.</param>
		public void AddArray(FilterExpressionProvider[] providerArray)
		{
			// Null check.
			if (providerArray == null)
			{
				throw new ArgumentNullException("providerArray");
			}
			// Iterate through the collection specified.
			foreach (FilterExpressionProvider provider in providerArray)
			{
				// Check for existing the same key.
				if (this[provider.Name] != null)
				{
					// Checked per item before adding, so a duplicate later in the array throws
					// after earlier items are already in.
					throw new ArgumentException("Multiple providers with same name '" +
						provider.Name + "'.");
				}
				Add(provider);
			}
		}
	}
}
