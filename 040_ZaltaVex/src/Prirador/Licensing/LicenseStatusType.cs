namespace Prirador.Licensing {
	/// <summary>
	/// Licence state seen by the add-on.
	/// </summary>
	internal enum LicenseStatusType{
		Error,       // Error in validation
		Trial,       // Trial not expired
		Locked,      // Trial expired, now locked
		Unlocked,    // Limit Withdrawn
    Activated,   // Un-Expireable Activation
	}
}
