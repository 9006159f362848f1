/*
 * Native IP Helper entry points. GetNetworkParams is called once with a null buffer to get the
 * required size through the ref argument, then again with a buffer of that size.
 */
using System.Runtime.InteropServices;
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
	public class Iphlpapi
	{
		[DllImport("Iphlpapi.dll",CharSet=CharSet.Auto)]
		public static extern int GetNetworkParams(byte[] PFixedInfoBuffer,		ref int size);

		[DllImport("Iphlpapi.dll",CharSet=CharSet.Auto)]
		public static extern int GetAdaptersInfo(byte[] PAdapterInfoBuffer,		ref int size);
	}	
}
