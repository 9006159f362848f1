namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// SMSC protocol primitive which is used for the SMSC to notify the ESME that it has a pending
	/// command for it. This normally used when the SMSC wants the ESME to connect to it in a
	/// transmitter mode.
	/// </summary>
	public class Outbind : PduItem
	{
		/// <summary>
		/// Creates Outbind PDU item.
		/// </summary>
		public Outbind()
			: base (SmppCommandId.Outbind)
		{}

		/// <summary>
		/// Identifies the ESME system requesting to bind as a receiver with the SMSC.
		/// </summary>
		public string SystemId
		{
			get
			{
				// The system id as stored in the PDU parameters.
				return Parameters.GetString(SmppParameterId.SystemId);
			}
			set
			{
				Parameters[SmppParameterId.SystemId] = value;
			}
		}
		/// <summary>
		/// The password may be used by the SMSC to authenticate the ESME requesting to bind.
		/// </summary>
		public string Password
		{
			get
			{
				// The value is kept as a plain string in the parameter collection.
				return Parameters.GetString(SmppParameterId.Password);
			}
			set
			{
				Parameters[SmppParameterId.Password] = value;
			}
		}
	} // Outbind
}
