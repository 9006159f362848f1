/*
 * Delegate type for error events, taking the sender and an ErrorEventArgs.
 */
using ZaltaVex.Licensing.v3;
namespace ZaltaVex.Licensing.v3 {
    internal delegate void ErrorOccurredHandler(object sender, ErrorEventArgs e);
}
