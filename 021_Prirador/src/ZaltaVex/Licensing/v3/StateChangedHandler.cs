/*
 * Callback signature for state-change events, passing the raising object and
 * StateChangedEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void StateChangedHandler(object sender, StateChangedEventArgs e);
}
