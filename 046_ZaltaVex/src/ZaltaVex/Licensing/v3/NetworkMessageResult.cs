/*
 * Network message outcomes; Failed is zero and the default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum NetworkMessageResult
	{
		Failed,
		Success,
		Timeout,
		NoServer,
		EncryptionError,
		CommunicationError,
		Reconnect
	}
}
