/*
 * Event signature for activation notices, passing ActivationEventArgs with the sender.
 */
namespace ZaltaVex.Licensing.v3;

internal delegate void ActivationHandler(object sender, ActivationEventArgs e);
