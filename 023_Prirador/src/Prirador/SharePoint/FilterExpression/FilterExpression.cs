/*
 * A static entry point that builds, once per application domain, the collection of
 * FilterExpressionProvider instances listed in FilterExpressionSection and picks the configured
 * default. Reading Providers always triggers the build. Reading Provider triggers it only while no
 * provider is set, and the setter can replace the default at any time. With no section or no
 * DefaultProvider, the collection may be empty and Provider stays null. Each later Provider read
 * then calls LoadProvider again, which returns at once because the collection exists.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using Prirador.SharePoint.FilterExpression.Configuration;
    using System.Web.Configuration;
    using System.Web.Compilation;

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
                if(_provider == null){
                    LoadProvider();
                }
                return _provider;
            }
            set
            {
                _provider = value;
            }
        }

        public static FilterExpressionProviderCollection Providers
        {
            get
            {
                LoadProvider();
                return _providers;
            }
        }

        /// <summary>
        /// Loads the FilterExpression Provider.
        /// </summary>
        private static void LoadProvider()
        {
            // If the provider collection is not built yet, build it.
            if (_providers == null)
            {

                // The outer null check avoids taking the lock once the collection is built. The
                // inner check stops two threads that both saw null from building it twice.
                // _providers is assigned last, after the default provider is chosen.
                lock (typeof(FilterExpression))
                {
                    // Read the provider configuration and create the collection.
                    if (_providers == null)
                    {
                        FilterExpressionSection baseConfig = FilterExpressionSection.GetSection();
                        FilterExpressionProviderCollection mp = new FilterExpressionProviderCollection();
                        if (baseConfig != null)
                        {
                            foreach (FilterExpressionProvider p in baseConfig.ProviderCollection)
                            {
                                mp.Add(p);
                            }

                            // An empty DefaultProvider leaves _provider untouched even when
                            // providers are configured.
                            if (!string.IsNullOrEmpty(baseConfig.DefaultProvider))
                            {
                                _provider = mp[baseConfig.DefaultProvider];
                            }
                            
                        }
                        _providers = mp;
                    }

                }
            }
        }
    }
}
