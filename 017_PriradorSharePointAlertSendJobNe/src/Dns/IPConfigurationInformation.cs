/*
 * Reads the local host name, domain name and DNS server list from the Windows IP Helper API and
 * caches them in static fields. Each getter takes the shared lock and, if its field is still null,
 * runs GetNetworkParameters, which fills all three at once. The first access therefore pays for
 * the native calls, and later ones reuse the cache. Refresh clears the fields under the same lock,
 * so the next getter queries again.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
	public class IPConfigurationInformation
	{
		//  Lookup the network parameters for the local computer using the Windows IP Helper API
		private static string     HostName;
		private static string     DomainName;
		private static string[]   DnsServerList;
		private static object		Lock = new object();

		public static string Hostname
		{
			get
			{
				lock(Lock)
				{if(HostName == null) GetNetworkParameters();}
				return HostName;
			}
		}

		public static string Domain
		{
			get
			{
				lock(Lock)
				{if(DomainName == null) GetNetworkParameters();}
				return DomainName;
			}
		}

		public static string[] DnsServers
		{
			get
			{
				lock(Lock)
				{if(DnsServerList == null) GetNetworkParameters();}
				return DnsServerList;
			}
		}

        public static void Refresh()
        {
            lock (Lock)
            {
                DnsServerList = null;
                DomainName    = null;
                HostName      = null;
            }
        }
		private static void GetNetworkParameters()
		{


			//---GetNetworkParams
			int size=0;

			// This first call passes no buffer, only to learn the required size through size. A
			// success or buffer-overflow code is accepted here, and anything else throws.
			int result = Prirador.SharePoint.AlertSendJob.Net.Dns.Iphlpapi.
				GetNetworkParams(null,ref size);

			switch (result)
			{
				case IPConfigConst.ERROR_SUCCESS:
				case IPConfigConst.ERROR_BUFFER_OVERFLOW:
					break;
				default:
					throw new Exception("Error invoking GetNetworkParams() "+result);
			};

			byte[] b = new byte[size];
			// The buffer is pinned because the NextPointer addresses read below point into this
			// memory, and they must stay valid until Free in the finally block.
			GCHandle bufferHandle = GCHandle.Alloc(b, GCHandleType.Pinned);
			try
			{
			result = Prirador.SharePoint.AlertSendJob.Net.Dns.Iphlpapi.
				GetNetworkParams(b,ref size);

			if (result != IPConfigConst.ERROR_SUCCESS)
				throw new Exception("Error invoking GetNetworkParams() "+result);

			FixedInfo fi = new FixedInfo();
			
			Prirador.SharePoint.AlertSendJob.Net.Dns.MemoryCopier.
				ByteArray_To_FixedInfo(ref fi,b,System.Runtime.InteropServices.Marshal.SizeOf(fi));
			HostName=fi.HostName;
			DomainName=fi.DomainName;

			IPAddrString ipaddr = new IPAddrString();
			IntPtr next = new IntPtr();

			// The first DNS server is embedded in the fixed structure itself; any further ones are
			// reached by following NextPointer until it is zero.
			ArrayList list = new ArrayList(){fi.DnsServerList.IPAddressString};
			
			next = fi.DnsServerList.NextPointer;
			while(next != IntPtr.Zero)
			{
				Prirador.SharePoint.AlertSendJob.Net.Dns.
					MemoryCopier.IntPtr_To_IPAddrString(ref ipaddr,next,Marshal.SizeOf(ipaddr));
				list.Add(ipaddr.IPAddressString);
				next = ipaddr.NextPointer;
			}
			if(list.Count > 0)
				DnsServerList = (string[])list.ToArray(typeof(string));
			}
			finally
			{
				bufferHandle.Free();
			}

		}



	}	
}
