/*
 * Packs and unpacks a one-byte indicator in which bits 2–3 hold a PresentationIndicator and bits
 * 0–1 hold a ScreeningIndicator. The byte constructor masks out the two fields and drops every
 * other bit. GetByte ORs the two fields back together.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp.Optional
{
	public class CallbackNumRresInd
	{
		public enum PresentationIndicator : byte
		{
			Allowed = 0x00,
			Restricted = 0x04,
			NumberNotAvailable = 0x08,
			Reserved = 0x0C,
		}

		public enum ScreeningIndicator : byte
		{
			NotScreened = 0,
			VerifiedAndPassed = 1,
			VerifiedAndFailed = 2,
			NetworkProvided = 3,
		}

		public CallbackNumRresInd(byte value)
		{
			// For example, 0x05 gives Restricted (0x04) and VerifiedAndPassed (1), and GetByte
			// then returns 0x05 again.
			this.presentationIndicator = (PresentationIndicator)(value & 0x0c);
			this.screeningIndicator = (ScreeningIndicator)(value & 0x03);
		}

		/// <summary>
		/// These values are stored without masking, so GetByte returns whatever bits they carry.
		/// </summary>
		public CallbackNumRresInd(PresentationIndicator presentation, ScreeningIndicator screening)
		{
			this.presentationIndicator = presentation;
			this.screeningIndicator = screening;
		}

		public PresentationIndicator Presentation
		{
			get
			{
				return presentationIndicator;
			}
			set
			{
				presentationIndicator = value;
			}
		}

		public ScreeningIndicator Screening
		{
			get
			{
				return screeningIndicator;
			}
			set
			{
				screeningIndicator = value;
			}
		}

		public byte GetByte()
		{
			return (byte)((byte)Presentation | (byte)Screening);
		}

		#region properties
		#endregion
		#region methods
		#endregion
		#region fields

		private PresentationIndicator presentationIndicator;
		private ScreeningIndicator screeningIndicator;

		#endregion
	}
}
