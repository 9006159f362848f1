using System.Configuration;
using System.Configuration.Provider;
using System.Web.Configuration;

namespace Prirador.SharePoint.FilterExpression.Configuration
{
	/// <summary>
	/// Adds a strongly-typed configuration section for providers.
	/// </summary>
	public class FilterExpressionSection : ConfigurationSection
	{
		// the pattern of this class heavily borrows from the MemberShipSection and other provider-based configuration sections
		#region Properties

		/// <summary>
		/// Gets a reference to the provider
		/// </summary>
		/// <value>The default provider.</value>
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
		[ConfigurationProperty("providers", IsRequired = false)]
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
				// Double-checked lock so providers are built once even when several requests read
				// the section at the same time.
				if (_collection == null)
				{
					lock (this)
					{
						if (_collection == null)
						{
							ProviderCollection providerCollection = new ProviderCollection();
							// this is similar to what is done in the EncryptionSection
							ProvidersHelper.InstantiateProviders(Providers, providerCollection, typeof(ProviderBase));
							// Assigned only after the collection is fully filled, so other threads
							// never see a half-built collection.
							_collection = providerCollection;
						}
					}
				}
				return _collection;
			}
		}
		#endregion

		#region Fields
		ProviderCollection _collection;
		#endregion

		/// <summary>
		/// Gets the section.
		/// </summary>
		public static FilterExpressionSection GetSection()
		{
			// Returns null when the section is not declared in configuration, and callers must
			// handle that.
			return (FilterExpressionSection)ConfigurationManager.GetSection("mediachase.web/filterExpression");
		}
	}
}
