/*
 * A provider collection that accepts only FilterExpressionProvider instances and returns them
 * typed by name; AddArray rejects a provider whose name is already present.
 */
using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionProviderCollection : ProviderCollection
    {
        public FilterExpressionProviderCollection()
            : base()
        {
        }

        public FilterExpressionProvider this[string name]
        {
            get
            {
                return (FilterExpressionProvider)base[name];
            }
        }

        public override void Add(System.Configuration.Provider.ProviderBase provider)
        {
            if (provider == null)
            {
                throw new System.ArgumentNullException("provider");
            }
            if (!(provider is FilterExpressionProvider))
            {
                throw new ArgumentException("Provider must be inherited from FilterExpressionProvider class.");
            }
            // The cast selects the typed overload; without it this call would recurse into this
            // override.
            this.Add((FilterExpressionProvider)provider);
        }

        public void Add(FilterExpressionProvider provider)
        {
            if (provider == null)
            {
                throw new System.ArgumentNullException("provider");
            }
            base.Add(provider);
        }

        public void AddArray(FilterExpressionProvider[] providerArray)
        {
            if (providerArray == null)
            {
                throw new ArgumentNullException("providerArray");
            }
            // Each provider is added before the next is checked, so duplicates within the array
            // are caught too; a throw leaves the earlier providers added.
            foreach (FilterExpressionProvider provider in providerArray)
            {
                if (this[provider.Name] != null)
                {
                    throw new ArgumentException("Multiple providers with same name '" + provider.Name + "'.");
                }
                this.Add(provider);
            }
        }
    }
}
