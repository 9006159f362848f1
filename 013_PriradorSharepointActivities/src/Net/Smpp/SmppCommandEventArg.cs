/*
 * Carries a request PDU and its response PDU to event handlers. Only the two-argument constructor
 * sets them; with the parameterless one, both stay null.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class SmppCommandEventArg : EventArgs
	{
		public SmppCommandEventArg()
		{
		}

		public SmppCommandEventArg(PduItem smppRequest, PduItem smppResponse)
		{
			this._smppRequest = smppRequest;
			this._smppResponse = smppResponse;
		}
        
		public PduItem SmppRequest
		{
			get { return _smppRequest; }
		}
		public PduItem SmppResponse
		{
			get { return _smppResponse; }
		}

		#region Fields
		private PduItem _smppRequest;
		private PduItem _smppResponse;
		#endregion
	}
}
