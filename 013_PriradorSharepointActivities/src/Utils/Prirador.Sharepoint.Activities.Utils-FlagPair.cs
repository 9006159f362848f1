namespace Prirador.Sharepoint.Activities.Utils
{
	/// <summary>
	/// Holds two boolean flags
	/// </summary>
	internal class FlagPair
	{
		public bool FirstFlag { get; set; }

		public bool SecondFlag { get; set; }
	}
}
