using System.Configuration;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression.Configuration
{
	/// <summary>
	/// Configuration section that lists filter expression providers and names a default.
	/// </summary>
	public class FilterExpressionSection : ConfigurationSection
	{
		#region private members
		private ProviderCollection _providerCollection;
		#endregion

		#region public constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionSection"/> class.
		/// </summary>
		public FilterExpressionSection()
		{
		}
		#endregion

		#region public properties
		/// <summary>
		/// Gets the default provider.
		/// </summary>
		/// <value>The default provider.</value>
		[ConfigurationProperty("defaultProvider")]
		public string DefaultProvider
		{
			get
			{
				return (string)this["defaultProvider"];
			}
		}

		/// <summary>
		/// Gets all configured instances of the <see cref="FilterExpression"/> class within this configuration section context.
		/// </summary>
		/// <value>A <see cref="Providers"/> containing the available <see cref="Providers"/>.</value>
		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get
			{
				return (ProviderSettingsCollection)base["providers"];
			}
		}

		/// <summary>
		/// Gets the collection.
		/// </summary>
		/// <value>The collection.</value>
		public ProviderCollection ProviderCollection
		{
			get
			{
				// Double-checked lock, so providers are built once per section instance even under
				// concurrent requests.
				if (_providerCollection == null)
				{
					lock (this)
					{
						if (_providerCollection == null)
						{
							ProviderCollection providers = new ProviderCollection();
                            // Each configured entry is instantiated and initialized through
                            // ProvidersHelper. A bad type throws on first access, not when the
                            // section loads.
                            System.Web.Configuration.ProvidersHelper.InstantiateProviders(Providers, providers, typeof(ProviderBase));
							_providerCollection = providers;
						}
					}
				}
				return _providerCollection;
			}
		}
		#endregion

		/// <summary>
		/// Gets the section.
		/// </summary>
		/// <returns></returns>
		public static FilterExpressionSection GetSection()
		{
		    // Returns null when the configuration does not declare this section path.
		    return (FilterExpressionSection)ConfigurationManager.GetSection("mediachase.web/filterExpression");
		}
	}
}
