using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
	/// <summary>
	/// Defines Callback_Num_Presentation_Indicator and Callback_Num_Screening_Indicator values.
	/// </summary>
	public class CallbackNumRresInd
	{
		/// <summary>
		/// Values of Callback Number Presentation Indicator Values
		/// </summary>
		public enum PresentationIndicator : byte
		{
			/// <summary>
			/// The presentation values sit in bits 2 and 3 so they can be ORed with the screening
			/// bits.
			/// </summary>
			Allowed					= 0x00,
			Restricted				= 0x04,
			NumberNotAvailable		= 0x08,
			Reserved				= 0x0C
		}
		/// <summary>
		/// Values of Callback Number Screening Indicator Values
		/// </summary>
		public enum ScreeningIndicator : byte
		{
			/// <summary>
			/// The screening values sit in bits 0 and 1.
			/// </summary>
			NotScreened				= 0x00,
			VerifiedAndPassed		= 0x01,
			VerifiedAndFailed		= 0x02,
			NetworkProvided			= 0x03
		}

		private CallbackNumRresInd.PresentationIndicator _Presentation;
		private CallbackNumRresInd.ScreeningIndicator _Screening;

		/// <summary>
		/// Creates <see cref="Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional.CallbackNumRresInd"/> object
		/// decoding <b>presentation indicator</b> and <b>screening indicator</b> values from <b>b</b> value.
		/// </summary>
		/// <param name="b">Byte that contains <b>presentation indicator</b> and <b>screening indicator</b></param>
		public CallbackNumRresInd(byte b)
		{
			// Masks bits 2 and 3, keeping the enum values as they are in the byte without
			// shifting. For example, 0x0D gives Reserved (0x0C). Higher bits are dropped.
			this._Presentation  = (CallbackNumRresInd.PresentationIndicator)(b & (byte)12); // 00001100
			// Masks bits 0 and 1; 0x0D gives VerifiedAndPassed (0x01).
			this._Screening		= (CallbackNumRresInd.ScreeningIndicator)(b & (byte)3); // 00000011
		}
		/// <summary>
		/// Creates <see cref="Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional.CallbackNumRresInd"/> object
		/// initializing <b>presentation indicator</b> and <b>screening indicator</b> paramters.
		/// </summary>
		/// <param name="presentation">Presentation indicator value</param>
		/// <param name="screening">Screening indicator value</param>
		public CallbackNumRresInd(CallbackNumRresInd.PresentationIndicator presentation, CallbackNumRresInd.ScreeningIndicator screening)
		{
			this._Presentation  = presentation;
			this._Screening		= screening;
		}

		/// <summary>
		/// Gets/Sets <b>presentation indicator</b> value.
		/// </summary>
		public CallbackNumRresInd.PresentationIndicator Presentation
		{
			get { return this._Presentation; }
			set { this._Presentation = value; }
		}
		/// <summary>
		/// Gets/Sets <b>screening indicator</b> value.
		/// </summary>
		public CallbackNumRresInd.ScreeningIndicator Screening
		{
			get { return this._Screening; }
			set { this._Screening = value; }
		}
		/// <summary>
		/// Get designated byte based on <b>presentation</b> and <b>screening</b> values.
		/// </summary>
		public byte GetByte()
		{
			// Both fields are ORed as stored. An out-of-range enum value could bleed into the
			// other field's bits.
			return (byte)(((byte)Presentation) | ((byte)Screening));
		}
	}
}
