using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Holds FilterExpressionProvider instances keyed by name, rejecting any other provider type.
    /// </summary>
    public class FilterExpressionProviderCollection : ProviderCollection 
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public FilterExpressionProviderCollection()
        {
        }

        /// <summary>
        /// Searches for and returns a filter expression provider based on the name parameter.
        /// </summary>
        public new FilterExpressionProvider this[string name]
        {
            // A missing name returns null rather than throwing.
            get { return (FilterExpressionProvider)base[name]; }
        }

        /// <summary>
        /// Adds a provider to the collection.
        /// </summary>
        /// <param Name="provider">The provider to be added. </param>
        public override void Add(ProviderBase provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            // This blocks base-class providers from being stored, so the typed indexer's cast
            // cannot fail.
            if (!(provider is FilterExpressionProvider))
                throw new ArgumentException("Provider must be inherited from FilterExpressionProvider class.");

            Add((FilterExpressionProvider)provider);
        }

        /// <summary>
        /// Adds a provider to the collection.
        /// </summary>
        /// <param Name="provider">The provider to be added. </param>
        public void Add(FilterExpressionProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");
            base.Add(provider);
        }

        /// <summary>
        /// A helper function that accepts an array of providers 
        /// Add them to the collection
        /// </summary>
        /// <param Name="providerArray">The array of providers to be Added to the collection.</param>
        public void AddArray(FilterExpressionProvider[] providerArray)
        {
            if (providerArray == null)
                throw new ArgumentNullException("providerArray");

            // The duplicate check happens before each Add, so providers before the duplicate are
            // already added when it throws. A null element throws NullReferenceException on its
            // Name.
            foreach (FilterExpressionProvider provider in providerArray)
            {
                if (this[provider.Name] != null)
                    throw new ArgumentException
                        ("Multiple providers with same name '" + provider.Name + "'.");

                Add(provider);
            }
        }
    }
}
