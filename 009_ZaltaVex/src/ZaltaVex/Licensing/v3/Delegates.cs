/*
 * Status-change handlers receive the sender and a ResultEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void StatusChangedHandler(object sender, ResultEventArgs e);
}
