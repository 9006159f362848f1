/*
 * Event signature for expiration notices, passing ChangedEventArgs with the sender.
 */
namespace ZaltaVex.Licensing.v3;

internal delegate void ExpirationHandler(object sender, ChangedEventArgs e);
