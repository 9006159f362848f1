/*
 * Event arguments carrying one Stanza. The constructor goes through the public setter, so handlers
 * can read or replace the stanza on the same instance.
 */
using System;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// A class for the Element event.
	/// </summary>
	public class StanzaElementEventArgs : EventArgs
	{
		/// <summary>
		/// 
		/// </summary>
		private Stanza stanza;
		/// <summary>
		/// 
		/// </summary>
		public Stanza Stanza
		{
			get
			{
				return stanza;
			}
			set
			{
				stanza = value;
			}
		}
		
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="stanza"></param>
		public StanzaElementEventArgs(Stanza stanza)
		{
			this.Stanza = stanza;
		}
	}
}
