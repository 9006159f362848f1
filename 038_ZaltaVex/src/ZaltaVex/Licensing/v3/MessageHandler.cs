/*
 * Event signature for messages, passing MessageEventArgs with the sender.
 */
namespace ZaltaVex.Licensing.v3;

internal delegate void MessageHandler(object sender, MessageEventArgs e);
