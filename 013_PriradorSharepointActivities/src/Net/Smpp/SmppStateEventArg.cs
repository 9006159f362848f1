/*
 * Event data for a connection state change, carrying the state before and after. The parameterless
 * constructor leaves both at the enum's default value, and the other constructor takes the old
 * state first.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp{
	/// <summary>
	/// Summary description for SmppStateEventArg.
	/// </summary>
	public class SmppStateEventArg : EventArgs
	{
		private SmppConnectionState newValue;
		private SmppConnectionState oldValue;
		public SmppStateEventArg()
		{
			
		}
		public SmppStateEventArg(SmppConnectionState oldValue , 
			SmppConnectionState newValue)
		{
			this.newValue = newValue;
			this.oldValue = oldValue;
		}

		public SmppConnectionState NewValue
		{
			get
			{
				return this.newValue;
			}
		}
		public SmppConnectionState OldValue
		{
			get
			{
				return this.oldValue;
			}
		}
	}
}
