/*
 * Named size limits and status codes for the IP helper calls. The network-params probe accepts
 * ERROR_SUCCESS or ERROR_BUFFER_OVERFLOW from its first sizing call and throws on any other code.
 */
namespace Prirador.Sharepoint.Activities.Net.Dns
{
	public class IPConfigConst
	{
		public const int MAX_ADAPTER_NAME = 128;
		public const int MAX_HOSTNAME_LEN = 128;
		public const int MAX_DOMAIN_NAME_LEN = 128;
		public const int MAX_SCOPE_ID_LEN = 256;
		public const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
		public const int MAX_ADAPTER_NAME_LENGTH = 256;
		public const int MAX_ADAPTER_ADDRESS_LENGTH = 8;
		public const int DEFAULT_MINIMUM_ENTITIES = 32;
		public const int ERROR_BUFFER_OVERFLOW = 111;
		public const int ERROR_INSUFFICIENT_BUFFER = 122;
		public const int ERROR_SUCCESS = 0;
	}
}
