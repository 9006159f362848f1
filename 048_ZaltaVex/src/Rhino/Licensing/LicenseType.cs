namespace Rhino.Licensing
{
	/// <summary>
	/// The type of the license
	/// </summary>
	public enum LicenseType
	{
		/// <summary>
		/// Unknown
		/// </summary>
		None,
		/// <summary>
		/// Trial
		/// </summary>
		Trial,
		/// <summary>
		/// Standard
		/// </summary>
		Standard,
		/// <summary>
		/// Personal
		/// </summary>
		Personal,
		/// <summary>
		/// Floating
		/// </summary>
		Floating,
		/// <summary>
		/// Subscription
		/// </summary>
		Subscription
	}
}
