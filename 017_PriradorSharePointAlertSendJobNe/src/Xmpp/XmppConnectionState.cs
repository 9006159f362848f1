/*
 * Each state is a distinct sequential number from Disconnected (0x00) to Registered (0x0d), so a
 * state is checked by equality; for example, Authenticating is 0x03.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    [Flags]
    public enum XmppConnectionState
    {
        Disconnected = 0x00,
        Connecting = 0x01,
        Connected = 0x02,
        Authenticating = 0x03,
        Authenticated = 0x04,

        Binding = 0x05,
        Binded = 0x06,
        
        StartSession = 0x07,
        
        StartCompression = 0x08,
        Compressed = 0x09,
        
        SessionStarted = 0x0a,
        
        Securing = 0x0b,

        Registering = 0x0c,
        Registered = 0x0d,
    }
}
