namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	/// <summary>
	/// Summary description for SMPPSequenceNumber.
	/// </summary>
	public class SmppSequenceNumber
	{
		static private uint num;
		/// <summary>
		/// Constructor.
		/// </summary>
		private SmppSequenceNumber()
		{
		}
		/// <summary>
		/// The lock makes the counter shared by all threads. Results run from 1 to int.MaxValue and
		/// are never 0: after 2147483647 the next call returns 1.
		/// </summary>
		static public uint Generate()
		{
			uint n = 0;
			lock(typeof(SmppSequenceNumber))
			{
				num++;
				if(num > int.MaxValue)
				{
					num = 1;
				}
				n = num;
			}
			return n;
		}
	}
}
