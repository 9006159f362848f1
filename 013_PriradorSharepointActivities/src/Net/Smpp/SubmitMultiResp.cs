/*
 * Typed view of a SubmitMulti response: the message id and the destinations reported as failed,
 * both kept in the inherited Parameters collection.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp{
	/// <summary>
	/// Summary description for SubmitMultiResp.
	/// </summary>
	public class SubmitMultiResp : PduRespItem
	{
		public SubmitMultiResp() : base(SmppCommandId.SubmitMultiResp)
		{
		}
		public String MessageId
		{
			get
			{
				return base.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				base.Parameters[SmppParameterId.MessageId] = (object)value;
			}
		}
		/// <summary>
		/// Derived only: 0 when UnsuccessSmes is null, otherwise its length cut to one byte.
		/// </summary>
		public Byte NoUnsuccess
		{
			get
			{
				if(this.UnsuccessSmes == null)
				{
					return 0;
				}
				return (Byte)this.UnsuccessSmes.Length;
			}
		}
		public UnsuccessSme[] UnsuccessSmes
		{
			get
			{
				return (UnsuccessSme[])base.Parameters[SmppParameterId.SubMultiRespUnsuccessSmes];
			}
			set
			{
				base.Parameters[SmppParameterId.SubMultiRespUnsuccessSmes] = (object)value;
			}
		}
	}
}
