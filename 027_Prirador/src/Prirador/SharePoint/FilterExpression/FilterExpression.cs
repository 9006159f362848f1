/*
 * Lazily builds one process-wide set of filter-expression providers from a configuration section
 * and picks the default one named there. Both properties go through LoadProviders, which fills the
 * shared static fields once under a lock, so the section is read only on first use.
 */
using Prirador.SharePoint.FilterExpression.Configuration;

namespace Prirador.SharePoint.FilterExpression
{
    public static class FilterExpression
    {
        static FilterExpressionProvider provider = null;

        /// <summary>
        /// The getter loads only while provider is null. If the section is missing or names no
        /// default, provider stays null and every read returns null after a quick check.
        /// </summary>
        public static FilterExpressionProvider Provider
        {
            get
            {
                if (provider == null)
                {
                    LoadProviders();
                }
                return provider;
            }
            set
            {
                provider = value;
            }
        }

        private static FilterExpressionProviderCollection providers = null;

        public static FilterExpressionProviderCollection Providers
        {
            get
            {
                LoadProviders();
                return providers;
            }
        } 

        private static void LoadProviders()
        {
            // Avoid claiming lock if providers are already loaded
            if (providers == null)
            {
                lock (typeof(FilterExpression))
                {
                    if (providers == null) // recheck
                    {
                        // Load registered providers and point provider to the default provider
                        FilterExpressionSection section = FilterExpressionSection.GetSection();
                        FilterExpressionProviderCollection tempProviders = new FilterExpressionProviderCollection();

                        if(section != null)
                        {
                            foreach (FilterExpressionProvider item in section.ProviderCollection)
                            {
                                tempProviders.Add(item);
                            }

                            if (!string.IsNullOrEmpty(section.DefaultProvider))
                            {
                                // This replaces any value assigned through the setter before
                                // loading ran.
                                provider = tempProviders[section.DefaultProvider];
                            }
                        }

                        // Assigned last, so the unlocked outer check skips loading only once the
                        // collection is filled.
                        providers = tempProviders;
                    }
                }
            }
        }
    }
}
