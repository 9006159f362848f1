/*
 * Delegate type for validation-completed events, taking the sender and a ValidationEventArgs.
 */
namespace ZaltaVex.Licensing.v3 {
    internal delegate void ValidationCompletedHandler(object sender, ValidationEventArgs e);
}
