namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Summary description for Unbind.
	/// </summary>
	public class Unbind : PduItem
	{
		/// <summary>
		/// Adds no parameters of its own; only the command id differs.
		/// </summary>
		public Unbind() : base( SmppCommandId.Unbind )
		{
		}
	}
}
