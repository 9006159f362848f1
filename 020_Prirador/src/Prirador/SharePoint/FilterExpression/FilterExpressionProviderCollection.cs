/*
 * A provider collection that accepts only FilterExpressionProvider instances and hands them back
 * typed by name.
 */
using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionProviderCollection : ProviderCollection
    {
        public FilterExpressionProviderCollection()
        {
        }

        public FilterExpressionProvider this[string name]
        {
            // Null when no provider has that name.
            get { return base[name] as FilterExpressionProvider; }
        }

        public override void Add(ProviderBase provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            if (!(provider is FilterExpressionProvider))
                throw new ArgumentException("Provider must be inherited from FilterExpressionProvider class.");

            // The cast selects the typed overload, so this method does not call itself.
            Add((FilterExpressionProvider)provider);
        }

        public void Add(FilterExpressionProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            base.Add(provider);
        }

        public void AddArray(FilterExpressionProvider[] providerArray)
        {
            if (providerArray == null)
                throw new ArgumentNullException("providerArray");

            foreach (FilterExpressionProvider provider in providerArray)
            {
                // Names are checked before each add, so a duplicate inside the array is caught
                // too; providers added before the duplicate stay in the collection.
                if (this[provider.Name] != null)
                    throw new ArgumentException("Multiple providers with same name '" + provider.Name + "'.");
                Add(provider);
            }
        }
    }
}
