/*
 * Event signature for progress updates, passing ProgressEventArgs with the sender.
 */
namespace ZaltaVex.Licensing.v3;

internal delegate void ProgressChangedHandler(object sender, ProgressEventArgs e);
