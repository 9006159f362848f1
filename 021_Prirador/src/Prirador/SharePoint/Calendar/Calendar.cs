namespace Prirador.SharePoint.Calendar
{
	/// <summary>
	/// The data object of the calendar.
	/// </summary>
	public sealed class Calendar
	{
		/// <summary>
		/// The identifier of the calendar.
		/// </summary>
		public string Id
		{
			get { return _Id; }
			set { _Id = value; }
		}

		/// <summary>
		/// The name of the calendar.
		/// </summary>
		public string Title
		{
			get { return _Title; }
			set { _Title = value; }
		}

		/// <summary>
		/// Both fields stay null until set, unlike the event types, which default their strings to
		/// empty.
		/// </summary>
		private string _Id;
		private string _Title;
	}
}
