#region Using

using System.Configuration;
using System.Configuration.Provider;
using System.Web.Configuration;

#endregion

namespace Prirador.SharePoint.FilterExpression.Configuration
{
	/// <summary>
	/// Filter Expression Provider section is used to configure filter expression providers.
	/// </summary>
	public class FilterExpressionSection : ConfigurationSection
	{
		private const string FILTER_EXPRESSION_CONFIG = "mediachase.web/filterExpression";

		private ProviderCollection _providers;

		#region	Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionSection"/> class.
		/// </summary>
		public FilterExpressionSection()
		{
		}
		#endregion

		#region	Public Properties
		/// <summary>
		/// Gets the default provider.
		/// </summary>
		/// <value>The default provider.</value>
		[ConfigurationProperty("defaultProvider")]
		public string DefaultProvider
		{
			get	{ return (string)this["defaultProvider"]; }
		}

		/// <summary>
		/// Gets the providers.
		/// </summary>
		/// <value>The providers.</value>
		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get	{ return (ProviderSettingsCollection)this["providers"]; }
		}

		/// <summary>
		/// Gets the provider instances.
		/// </summary>
		/// <value>The provider instances.</value>
		public ProviderCollection ProviderCollection
		{
			// Built once, with double-checked locking, so concurrent first reads make only one set
			// of provider instances.
			get
			{
				if (_providers == null)
				{
					lock (this)
					{
						if (_providers == null)
						{
							ProviderCollection providers = new ProviderCollection();
							ProvidersHelper.InstantiateProviders(Providers, providers, typeof(ProviderBase));
							_providers = providers;
						}
					}
				}

				return _providers;
			}
		}
		#endregion

		#region	Public Methods
		/// <summary>
		/// Gets the filter expression section.
		/// </summary>
		/// <returns></returns>
		public static FilterExpressionSection GetSection()
		{
			// Returns null when the config file has no section at this path.
			return (FilterExpressionSection)ConfigurationManager.GetSection(FilterExpressionSection.FILTER_EXPRESSION_CONFIG);
		}
		#endregion
	}
}
