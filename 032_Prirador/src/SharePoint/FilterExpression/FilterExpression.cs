/*
 * Keeps one process-wide set of filter expression providers and a current provider, both built
 * lazily from the configuration section. Reading Providers, or reading Provider while it is null,
 * runs Initialize. Initialize copies every configured provider into a new collection under a lock
 * and picks the default by its configured name. Assigning Provider replaces the current one
 * without touching the collection.
 */
using System;
using Prirador.SharePoint.FilterExpression.Configuration;

namespace Prirador.SharePoint.FilterExpression
{
    #region Класс FilterExpression

    /// <summary>
    /// Класс FilterExpression
    /// </summary>
    public static class FilterExpression
    {
        #region Variables

        /// <summary>
        /// Current provider. It stays null when the configuration is missing or names no default,
        /// and the getter then returns null.
        /// </summary>
        private static FilterExpressionProvider _provider;
        private static FilterExpressionProviderCollection _providers;

        #endregion

        #region Constructors

        /// <summary>
        /// _providers is left unset here, so Initialize reads the configuration on first use.
        /// </summary>
        static FilterExpression()
        {
            _providers = null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the provider.
        /// </summary>
        /// <value>The provider.</value>
        public static FilterExpressionProvider Provider
        {
            get 
            {
                if (_provider == null)
                    Initialize();
               return _provider; 
            }
            set { _provider = value; }
        }

        /// <summary>
        /// Gets the providers.
        /// </summary>
        /// <value>The providers.</value>
        public static FilterExpressionProviderCollection Providers
        {
            get { Initialize();  return _providers; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private static void Initialize()
        {
            if (_providers == null)
            {
                // Double-checked locking: the outer test skips the lock once loading is done, and
                // the inner test stops a thread that waited on the lock from building the
                // collection a second time.
                lock (typeof(FilterExpression))
                {
                    if (_providers == null)
                    {
                        FilterExpressionSection configuration = FilterExpressionSection.GetSection();

                        FilterExpressionProviderCollection providerCollection = new FilterExpressionProviderCollection();
                        if (configuration != null)
                        {
                            foreach (FilterExpressionProvider provider in configuration.ProviderCollection)
                            {
                                providerCollection.Add(provider);
                            }
                            if (!String.IsNullOrEmpty(configuration.DefaultProvider))
                                _provider = providerCollection[configuration.DefaultProvider];
                        }
                        // Assigned even when the section is absent, so an empty collection still
                        // marks loading as done and the section is read only once.
                        _providers = providerCollection;
                     }
                }
            }
        }

        #endregion
    }

    #endregion

}
