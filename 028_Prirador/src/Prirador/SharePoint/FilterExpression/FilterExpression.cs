namespace Prirador.SharePoint.FilterExpression {
	/// <summary>
	/// Static access point to the configured filter expression providers.
	/// </summary>
	public static class FilterExpression {
		private static Prirador.SharePoint.FilterExpression.FilterExpressionProvider provider;

		private static Prirador.SharePoint.FilterExpression.FilterExpressionProviderCollection providers;

		/// <summary>
		/// Double-checked lock, so the configuration section is read once per AppDomain.
		/// </summary>
		private static void LoadProviders() {
			// Avoid claiming lock if providers are already loaded
			if (providers == null) {
				lock (typeof (Prirador.SharePoint.FilterExpression.FilterExpression)) {
					// Check again inside the lock, in case another thread has loaded the
					// providers in the meantime.
					if (providers == null) {
						// Get a reference to the filter expression configuration section
						Prirador.SharePoint.FilterExpression.Configuration.FilterExpressionSection section = Prirador.SharePoint.FilterExpression.Configuration.FilterExpressionSection.GetSection();
						// Load registered providers and point provider
						// to the default provider
						Prirador.SharePoint.FilterExpression.FilterExpressionProviderCollection providerCollection = new Prirador.SharePoint.FilterExpression.FilterExpressionProviderCollection();
						if (section != null) {
							foreach (Prirador.SharePoint.FilterExpression.FilterExpressionProvider registeredProvider in section.ProviderCollection) {
								providerCollection.Add(registeredProvider);
							}

							// An unknown default name leaves provider as whatever the collection
							// indexer returns for it.
							if (!string.IsNullOrEmpty(section.DefaultProvider)) {
								provider = providerCollection[section.DefaultProvider];
							}
						}

						providers = providerCollection;
					}
				}
			}
		}

		static FilterExpression() {
			providers = null;
		}

		public static Prirador.SharePoint.FilterExpression.FilterExpressionProvider Provider {
			get {
				if (provider == null) {
					LoadProviders();
				}

				return provider;
			}
			set { provider = value; }
		}

		public static Prirador.SharePoint.FilterExpression.FilterExpressionProviderCollection Providers {
			get {
				LoadProviders();
				return providers;
			}
		}
	}
}
