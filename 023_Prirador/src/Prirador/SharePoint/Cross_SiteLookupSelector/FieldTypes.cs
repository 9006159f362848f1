namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
	/// <summary>
	/// When defining lookup control you can filter target site fields by their type.<br />
	/// Following types can be combined and can also include values from or not include from lookup selector editor form.
	/// <seealso cref="LookupFieldSelector.FieldTypes"/>
	/// </summary>
	[System.Flags]
	public enum FieldTypes
	{
		/// <summary>
		/// Includes all applicable fields.
		/// </summary>
		All = 0,
		/// <summary>
		/// Filters fields with lookup type only.
		/// </summary>
		ForLookup = 1,
		/// <summary>
		/// Remove all fields with hidden flag.
		/// </summary>
		WithoutHidden = 2,
		/// <summary>
		/// Remove all fields with read only flag.
		/// </summary>
		HideReadOnly = 4,
		/// <summary>
		/// Indicates in the provided values dictionary which field is corresponding to trigger value.
		/// </summary>
		Trigger = 8
	}
}
