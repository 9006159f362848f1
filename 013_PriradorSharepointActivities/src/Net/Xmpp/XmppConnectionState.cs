/*
 * Connection states numbered 0 to 13 in sequence rather than as separate bits.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	[System.Flags]
	public enum XmppConnectionState
	{
		Disconnected = 0x00000000,
		Connecting = 0x00000001,
		Connected = 0x00000002,
		/// <summary>
		/// Authenticating (3) equals Connecting | Connected, so HasFlag(Connecting) is also true
		/// for it.
		/// </summary>
		Authenticating = 0x00000003,
		Authenticated = 0x00000004,
		Binding = 0x00000005,
		Binded = 0x00000006,
		StartSession = 0x00000007,
		StartCompression = 0x00000008,
		Compressed = 0x00000009,
		SessionStarted = 0x0000000A,
		Securing = 0x0000000B,
		Registering = 0x0000000C,
		Registered = 0x0000000D
	}
}
