/*
 * Keeps the process-wide filter expression providers in static fields. The first read of Provider
 * or Providers copies the configured providers into a collection once, under a lock, and picks the
 * default one by name. A provider assigned through the setter is kept, and Provider then no longer
 * triggers the load.
 */
using Prirador.SharePoint.FilterExpression.Configuration;

namespace Prirador.SharePoint.FilterExpression
{
  public static class FilterExpression
  {
    private static FilterExpressionProvider _provider;
    private static FilterExpressionProviderCollection _providers;

    static FilterExpression()
    {
      _providers = null;
    }

    public static FilterExpressionProvider Provider
    {
      get
      {
        // Loading is skipped once a provider is set. If the section names no default, this stays
        // null even after loading.
        if (_provider == null)
        {
          LoadProviders();
        }
        return _provider;
      }
      set { _provider = value; }
    }

    public static FilterExpressionProviderCollection Providers
    {
      get
      {
        LoadProviders();
        return _providers;
      }
    }

    private static void LoadProviders()
    {
      // Avoid claiming lock if providers are already loaded
      if (_providers == null)
      {
        lock (typeof(FilterExpression))
        {
          // Checked again inside the lock, so a thread that waited does not rebuild a collection
          // another thread has just filled.
          if (_providers == null)
          {
            // Get a reference to the filter expression configuration section
            FilterExpressionSection section = FilterExpressionSection.GetSection();

            // Load registered providers and point _provider
            // to the default provider
            FilterExpressionProviderCollection col = new FilterExpressionProviderCollection();

            if (section != null)
            {
              foreach (FilterExpressionProvider provider in section.ProviderCollection)
              {
                col.Add(provider);
              }

              if (!string.IsNullOrEmpty(section.DefaultProvider))
              {
                // The default is looked up by name in the collection just built.
                _provider = col[section.DefaultProvider];
              }
            }

            // Assigned only after the collection is filled and the default is picked. A missing
            // section leaves an empty collection.
            _providers = col;
          }
        }
      }
    }
  }
}
