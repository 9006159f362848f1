/*
 * Models an SMPP outbind PDU as a PduItem. Its SystemId and Password properties read and write
 * string entries of the inherited Parameters collection under their own parameter ids.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class Outbind : PduItem
	{
		#region Constructors and Destructor

		public Outbind() : base ( SmppCommandId.Outbind )
		{
		}
		#endregion

		#region Properties

		public string SystemId
		{
			get { return Parameters.GetString(SmppParameterId.SystemId); }
			set { Parameters[SmppParameterId.SystemId] = value; }
		}

		public string Password
		{
			get { return Parameters.GetString(SmppParameterId.Password); }
			set { Parameters[SmppParameterId.Password] = value; }
		}

		#endregion
	}
}
