/*
 * Event data pairing a request PDU with its response PDU; both stay null with the parameterless
 * constructor, and neither can be changed after construction.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	public class SmppCommandEventArg : EventArgs
	{
		private PduItem _SmppCommandEventArgRequestCommand=null;
		private PduItem _SmppResponseCommand=null;

		public SmppCommandEventArg()
		{}
		public SmppCommandEventArg(PduItem request, PduItem response)
		{
			this._SmppCommandEventArgRequestCommand = request;
			this._SmppResponseCommand = response;
		}

		public PduItem SmppRequest
		{
			get{return _SmppCommandEventArgRequestCommand;}
		}
		public PduItem SmppResponse
		{
			get{return _SmppResponseCommand;}
		}
	}
}
