// Prirador.Licensing's ProductManager was compiled with the runtime in every product and uses its
// internals (the context's constructor and session key, LicenseHelper); the tests reach the rules.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.Licensing")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("035_ZaltaVexLicensingv3.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.CA.WLM")] // 051's licence manager calls Rhino's SubscriptionManager and ActivationClient
