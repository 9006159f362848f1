namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
	/// <summary>
	/// Indicates source of value to display
	/// </summary>
	public enum TextValueEnum
	{
		/// <summary>
		/// Use displayed text of value type
		/// </summary>
		Text = 0,
		/// <summary>
		/// Use internal value
		/// </summary>
		Value = 1
	}
}
