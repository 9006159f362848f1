/*
 * Binds the filter-expression configuration section, which has a default provider name and a
 * providers list. GetSection is the entry point. On first use, ProviderCollection turns each
 * providers entry into a ProviderBase instance and caches the result on the section.
 */
using System.Configuration;

using System.Configuration.Provider;
using System.Web.Configuration;
using System.Web.Util;

namespace Prirador.SharePoint.FilterExpression.Configuration
{
	/// <summary>
	/// Config file section object for the filter expression
	/// </summary>
	public class FilterExpressionSection : ConfigurationSection
	{
		private ProviderCollection _providers;

		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionSection"/> class.
		/// </summary>
		public FilterExpressionSection()
		{

		}

		/// <summary>
		/// Gets the default provider.
		/// </summary>
		[ConfigurationProperty("defaultProvider")]
		public string DefaultProvider
		{
			get
			{
				return (string)base["defaultProvider"];
			}
		}

		/// <summary>
		/// Gets the providers.
		/// </summary>
		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get
			{
				return (ProviderSettingsCollection)base["providers"];
			}
		}

		/// <summary>
		/// Gets the provider collection.
		/// </summary>
		/// <value>The provider collection.</value>
		public ProviderCollection ProviderCollection
		{
			get
			{
				// The collection is created lazily with a double check. It is filled in a local
				// variable and assigned to the field only when complete, so a caller that passes
				// the outer check never sees a partly filled collection.
				if (_providers == null)
				{
					lock (this)
					{
						if (_providers == null)
						{
							ProviderCollection providers = new ProviderCollection();
							ProvidersHelper.InstantiateProviders(this.Providers, providers, typeof(ProviderBase));
							_providers = providers;
						}
					}
				}

				return _providers;
			}
		}

		/// <summary>
		/// Gets the section.
		/// </summary>
		/// <returns></returns>
		public static FilterExpressionSection GetSection()
		{
			// ConfigurationManager returns null when the section is not declared, so callers get
			// null here rather than an exception.
			return (FilterExpressionSection)ConfigurationManager.GetSection("mediachase.web/filterExpression");
		}
	}
}
