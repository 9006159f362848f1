/*
 * Plain holder for one destination listed as failed in a SubmitMulti response, with DestAddrTon,
 * DestAddrNpi and DestAddr. Fields start at 0, 0 and an empty string, and the setters store any
 * value given, including null.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp{
	/// <summary>
	/// Summary description for UnsuccessSme.
	/// </summary>
	public class UnsuccessSme
	{
		private Byte destAddrTon = 0;
		private Byte destAddrNpi = 0;
		private string destAddr = String.Empty;
		/// <summary>
		/// Constructor.
		/// </summary>
		public UnsuccessSme()
		{
		}
		public Byte DestAddrTon
		{
			get{return destAddrTon;}
			set
			{
				destAddrTon =value;
			}
		}
		public Byte DestAddrNpi
		{
			get{return destAddrNpi;}
			set
			{
				destAddrNpi =value;
			}
		}
		public String DestAddr
		{
			get{return destAddr;}
			set
			{
				destAddr =value;
			}
		}
		public uint ErrorStatusCode
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
	}
}
