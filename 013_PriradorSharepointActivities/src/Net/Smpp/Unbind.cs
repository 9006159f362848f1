namespace Prirador.Sharepoint.Activities.Net.Smpp{
	/// <summary>
	/// Summary description for Unbind.
	/// </summary>
	public class Unbind : PduItem
	{
		/// <summary>
		/// Exposes no parameters beyond the ones its base class sets up for the Unbind command id.
		/// </summary>
		public Unbind() : base(SmppCommandId.Unbind)
		{
		}
	}
}
