/*
 * Typed view of a SubmitSm response, exposing only the MessageId entry of the inherited Parameters
 * collection; a null entry reads back as null.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp{
	/// <summary>
	/// Summary description for SubmitSmResp.
	/// </summary>
	public class SubmitSmResp : PduRespItem
	{
		public SubmitSmResp() : base(SmppCommandId.SubmitSmResp)
		{
		}
		public String MessageId
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				this.Parameters[SmppParameterId.MessageId] = (object)value;
			}
		}
	}
}
