#region using
using System.Configuration;
using System.Configuration.Provider;
using System.Web.Configuration;
using Prirador.SharePoint.FilterExpression;
#endregion

namespace Prirador.SharePoint.FilterExpression.Configuration
{
	/// <summary>
	/// Manages configuration for the <see cref="Prirador.SharePoint.FilterExpression"/>.
	/// </summary>
	public class FilterExpressionSection : ConfigurationSection
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionSection"/> class.
		/// </summary>
		public FilterExpressionSection()
		{
		}
		
		/// <summary>
		/// Gets the filter expression section.
		/// </summary>
		/// <returns>The filter expression section.</returns>
		public static FilterExpressionSection GetSection()
		{
			// Returns null if the section is not registered, so callers must check.
			return (FilterExpressionSection)ConfigurationManager.GetSection("mediachase.web/filterExpression");
		}

		/// <summary>
		/// Gets the default provider for <see cref="FilterExpression"/>.
		/// </summary>
		/// <value>The default provider.</value>
		[ConfigurationProperty("defaultProvider")]
		public string DefaultProvider
		{
			get { return (string)base["defaultProvider"]; }
		}

		/// <summary>
		/// Gets the providers.
		/// </summary>
		/// <value>The providers.</value>
		[ConfigurationProperty("providers")]
		public ProviderSettingsCollection Providers
		{
			get { return (ProviderSettingsCollection)base["providers"]; }
		}

		private ProviderCollection providerCollection;
		/// <summary>
		/// Gets the provider collection.
		/// </summary>		
		/// <value>The provider collection.</value>
		public ProviderCollection ProviderCollection
		{
			get
			{
				// Double-checked lock builds the providers once per section instance; assignment
				// happens only after creation finishes, so readers never see a partial collection.
				if (providerCollection == null)
				{
					lock (this)
					{
						if (providerCollection == null)
						{
							ProviderCollection t_ProviderCollection = new ProviderCollection();
							// Any ProviderBase is accepted here, so callers casting to
							// FilterExpressionProvider can fail.
							ProvidersHelper.InstantiateProviders(Providers, t_ProviderCollection, typeof(ProviderBase));
							providerCollection = t_ProviderCollection;
						}
					}
				}
				return providerCollection;
			}
		}
	}
}
