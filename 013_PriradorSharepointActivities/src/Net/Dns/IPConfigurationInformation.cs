#region Using directives
using System;
using System.Collections;
using System.Runtime.InteropServices;
#endregion

namespace Prirador.Sharepoint.Activities.Net.Dns
{
	/// -----------------------------------------------------------------------------
	/// <summary>
	/// IPConfigurationInformation is a wrapper for the Flat API's IPHLAPI.DLL
	/// </summary>
	/// <remarks>
	/// The IPHLAPI.DLL Api provides an abstraction of physical network adapters for
	/// a computer. This gives a developer a uniform way to configure, and query, 
	/// IP parameters from the network.
	/// 
	/// All IP addresses in this class are returned as strings.
	/// </remarks>
	/// <example>
	/// <code>
	///		string hostname = IPConfigurationInformation.Hostname;
	///		string domain = IPConfigurationInformation.Domain;
	///		string[] dnsServers = IPConfigurationInformation.DnsServers;
	/// </code>
	/// </example>
	/// -----------------------------------------------------------------------------
	public class IPConfigurationInformation
	{
		// We use an internal structure to hold our information, then we parse
		// out the pertinent information for the properties requested.
		/// <summary>
		/// The name of this host (without any domain name)
		/// </summary>
		private static string hostName;
		/// <summary>
		/// The domain name for this host (without the hostname)
		/// </summary>
		private static string domainName;
		/// <summary>
		/// The cached dns list (an array of dns ip's (as strings))
		/// </summary>
		private static string[] dnsServers;

		/// <summary>
		/// A lock for various properties
		/// </summary>
		private static object sync = new Object();

		#region Read Only Properties
		/// <summary>
		/// The name of this host (without any domain name)
		/// </summary>
		public static string Hostname
		{
			get
			{
				lock (sync)
				{
					// A null field means not yet loaded. One RefreshNetworkParams call fills all
					// three fields, so reading Hostname also loads Domain and DnsServers.
					if (hostName == null)
					{
						RefreshNetworkParams();
					}
				}
				return hostName;
			}
		}

		/// <summary>
		/// The domain name for this host (without the hostname)
		/// </summary>
		public static string Domain
		{
			get
			{
				lock (sync)
				{
					if (domainName == null)
					{
						RefreshNetworkParams();
					}
					return domainName;
				}
			}
		}

		/// <summary>
		/// The list of DNS servers that the card will query for a hostname
		/// </summary>
		/// <remarks>
		/// This is not a current list. Call the Refresh() method to update
		/// the list.
		/// </remarks>
		public static string[] DnsServers
		{
			get
			{
				lock (sync)
				{
					if (dnsServers == null)
					{
						RefreshNetworkParams();
					}
				}
				return dnsServers;
			}
		}
		#endregion

		/// <summary>
		/// Forces the class to refresh its network params cache
		/// </summary>
		public static void Refresh()
		{
			lock (sync)
			{
				// Only the caches are cleared here. The native calls run again on the next
				// property read.
				dnsServers = null;
				domainName = null;
				hostName = null;
			}
		}


		/// <summary>
		/// Fills hostName, domainName and dnsServers from one GetNetworkParams result. Within this
		/// class it is only called from inside lock(sync).
		/// </summary>
		private static void RefreshNetworkParams()
		{
			/* This is one of those tricky API calls that is difficult to get working 
			 * correctly in .NET. Most languages would let you pass a preinitialized
			 * byte[] and a preset value of bytes byName refence and the system would fill
			 * in the byte[] buffer appropriately. The .NET platform attempts to marshal
			 * the byte[] pointer, rather than the byte[] itself , preventing us from
			 * using it right away. 
			 * 
			 * When this occurs, the first call will fail and the buffer size is changed
			 * by name the API call. We then have to reinitialize the byte[] to the new size
			 * and make the call a second time.
			 * 
			 * Blech. 
			 */
			int pos = 0;
			int ret = 0;
			// A null buffer with size 0 asks only for the required size, which comes back in pos.
			ret = Iphlpapi.GetNetworkParams(null, ref pos);
			switch(ret)
			{
					// if the first run was successful, either the user has no
					// network settings (rare) or we received the insufficient buffer
					// error, which is exactly what we wanted the very first time.
				case IPConfigConst.ERROR_SUCCESS:
				case IPConfigConst.ERROR_BUFFER_OVERFLOW:
					break;
					// In either case, we are going to exit since something is
					// wrong, and we don't know what.
				default:
					throw new Exception("Error invoking GetNetworkParams() " + 
						ret.ToString());
			}
			// We create a new buffer of the correct size and make the call
			// again.
			byte[] fib = new byte[pos];
			// The buffer stays pinned while the NextPointer addresses into it are followed.
			GCHandle fibHandle = GCHandle.Alloc(fib, GCHandleType.Pinned);
			try
			{
			// The second call uses the buffer sized by the first. Any result other than success
			// becomes a plain Exception with the numeric code appended.
			ret = Iphlpapi.GetNetworkParams(fib, ref pos);
			if(ret != IPConfigConst.ERROR_SUCCESS)
				throw new Exception("Error invoking GetNetworkParams() " + 
					ret.ToString());

			// Okay, now let's collect our information.
			// This begins the magic of marshaling the byte[] into a structure
			FixedInfo fixedInfoStructure = new FixedInfo();
			// Copies only the leading FixedInfo bytes. Any further DNS entries are reached through
			// the NextPointer addresses in the result.
			MemoryCopier.ByteArray_To_FixedInfo(ref fixedInfoStructure, fib, 
				Marshal.SizeOf(fixedInfoStructure));

			hostName = fixedInfoStructure.HostName;
			domainName = fixedInfoStructure.DomainName;

			// We have to loop through the DNS entries until  we receive an
			// Intptr.Zero, which means we have read until the end of the list.
			// 
			// We don't care about the very first IP address in the linked list,
			// as it will be the same as the return from the fixedinfostructure.
			// So we handle that case here.  It allows us to not have to read
			// into the second structure with the server list.
			IPAddrString ipAddrString = new IPAddrString();
			IntPtr ptrToNext;	// a placeholder

			ArrayList list = new ArrayList();
			// The first DNS entry is embedded in FixedInfo itself, so it is added before any
			// pointer is followed.
			list.Add(fixedInfoStructure.DnsServerList.IPAddressString);

			ptrToNext = fixedInfoStructure.DnsServerList.NextPointer;

			// A zero NextPointer ends the linked list. Each step copies one IPAddrString from
			// native memory and moves on to its NextPointer.
			while(ptrToNext != IntPtr.Zero)
			{
				// We match the next pointer to our IPADDRString structure,
				// and add it to his DNSServer property.
				MemoryCopier.IntPtr_To_IPAddrString(ref ipAddrString, 
					ptrToNext, 
					Marshal.SizeOf(ipAddrString));
				list.Add(ipAddrString.IPAddressString);
				ptrToNext = ipAddrString.NextPointer;
			}
			// The list always holds the embedded first entry, so dnsServers is set whenever this
			// point is reached.
			if(list.Count > 0) // should always be the case
				dnsServers = (string[])list.ToArray(typeof(string));
			}
			finally
			{
				fibHandle.Free();
			}

		}


	}
}
