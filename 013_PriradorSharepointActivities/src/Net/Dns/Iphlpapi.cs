using System.Runtime.InteropServices;

namespace Prirador.Sharepoint.Activities.Net.Dns
{
	/// <summary>
	/// P/Invoke entry points into iphlpapi. Each takes a caller-allocated buffer and its size by
	/// reference. When the buffer is too small, the call writes the required size back into size.
	/// </summary>
	public class Iphlpapi
	{
		#region PInvoke Declarations

		/*
		*  GetNetworkParams
		*  
		*  PInvoke for the GetNetworkParams function to get the network information.
		*   
		* http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iphlp/iphlp/getnetworkparams.asp
		* 
		*	DWORD GetNetworkParams(
		*		PFIXED_INFO pFixedInfo,		// buffer for fixed information
		*		PULONG pOutBufLen	// length of pFixedInfo if fail
		*	);
		*/
		[DllImport("iphlpapi", CharSet=CharSet.Auto)]
		public static extern int GetNetworkParams(
			byte[] PFixedInfoBuffer,
			ref int size
			);


		/*
		* GetAdapaterInfo
		*  
		*  PInvoke for the GetAdaptersInfo function to get the information for all the adapters.
		*   
		* http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iphlp/iphlp/getadaptersinfo.asp
		* 
		*	DWORD GetAdaptersInfo(
		*		PIP_ADAPTER_INFO pAdapterInfo,	// buffer for an array of IP_ADAPTER_INFO structures
		*		PULONG pOutBufLen	// size of pAdapterInfo
		*	);
		*/
		[DllImport("iphlpapi", CharSet=CharSet.Auto)]
		public static extern int GetAdaptersInfo(
			byte[] PAdapterInfoBuffer,
			ref int size
			);
		#endregion
	}
}
