/*
 * Event data for a connection state change, holding the previous and new SmppConnectionState; both
 * are set only through the constructor and exposed read-only.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Summary description for SmppStateEvents.
	/// </summary>
	public class SmppStateEventArg : System.EventArgs
	{
		SmppConnectionState m_oldValue;
		SmppConnectionState m_newValue;
		
		/// <summary>
		/// Leaves both values at the enum's default.
		/// </summary>
		public SmppStateEventArg()
		{
		}
		
		public SmppStateEventArg( SmppConnectionState oldValue, SmppConnectionState newValue )
		{
			m_newValue = newValue;
			m_oldValue = oldValue;
		}
		
		public SmppConnectionState NewValue
		{
			get
			{
				return m_newValue;
			}
		}
		
		public SmppConnectionState OldValue
		{
			get
			{
				return m_oldValue;
			}
		}
	}
}
