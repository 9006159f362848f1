namespace Prirador.Sharepoint.Activities.Utils
{
	/// <summary>
	/// Holds two boolean flags
	/// </summary>
	internal class FlagPair
	{
		public bool StartWorkflows { get; set; }

		public bool ContinueOnError { get; set; }
	}
}
