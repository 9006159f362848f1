/*
 * Holds FilterExpressionProvider instances by name, offers a typed indexer and refuses any other
 * provider type.
 */
using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression {
  public class FilterExpressionProviderCollection : ProviderCollection {
    public FilterExpressionProviderCollection() {

    }
    new public FilterExpressionProvider this[string name] {
      get {
        return (FilterExpressionProvider)base[name];
      }
    }

    /// <summary>
    /// Adds made through a ProviderBase reference come here; any provider not derived from
    /// FilterExpressionProvider is rejected before the typed overload stores it.
    /// </summary>
    public override void Add(ProviderBase provider) {
      if (provider == null)
        throw new ArgumentNullException("provider");

      if (provider is FilterExpressionProvider == false)
        throw new ArgumentException("Provider must be inherited from FilterExpressionProvider class.");

      Add((FilterExpressionProvider)provider);
    }

    public void Add(FilterExpressionProvider provider) {
      if (provider == null)
        throw new ArgumentNullException("provider");

      base.Add(provider);
    }

    public void AddArray(FilterExpressionProvider[] providerArray) {
      if (providerArray == null)
        throw new ArgumentNullException("providerArray");

      foreach (FilterExpressionProvider provider in providerArray) {
        // The indexer returns null for an unknown name, so this test also catches repeated names
        // within the array itself; providers added before a failing name remain in the collection.
        if (this[provider.Name] != null)
          throw new System.ArgumentException("Multiple providers with same name '" + provider.Name + "'.");
        else
          Add(provider);
      }
    }
  }

}
