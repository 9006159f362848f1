namespace ZaltaVex.Licensing.v3
{
	// Used for license objects that need to propagate changes to subordinate objects
	internal interface IChange
	{
		/// <summary>
		/// Raised when the object changes, so that objects depending on it can react.
		/// </summary>
		event ChangeEventHandler Changed;

		/// <summary>
		/// After this call the object is expected to refuse further changes.
		/// </summary>
		void MakeReadOnly();
	}
}
