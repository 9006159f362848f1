/*
 * Hands out process-wide sequence numbers from one static counter guarded by a lock.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Summary description for SmppSequenceNumber.
	/// </summary>
	public class SmppSequenceNumber
	{
		static uint sequenceNumber;

		private SmppSequenceNumber()
		{
		}

		public static uint Generate()
		{
			uint val = 0;
			lock (typeof(SmppSequenceNumber))
			{
				sequenceNumber++;
				// Past 0x7fffffff the counter restarts at 1, so 0 is never returned.
				if (sequenceNumber > 0x7fffffff)
				{
					sequenceNumber = 1;
				}
				val = sequenceNumber;
			}
			return val;
		}
	}
}
