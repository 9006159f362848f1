/*
 * Outcomes of sending a network message, with Failed as the zero default.
 */
namespace ZaltaVex.Licensing.v3 {
  internal enum NetworkMessageResult{ 
    Failed, 
    Success, 
    Timeout, 
    NoServer, 
    EncryptionError, 
    CommunicationError, 
    Reconnect,
  }
}
