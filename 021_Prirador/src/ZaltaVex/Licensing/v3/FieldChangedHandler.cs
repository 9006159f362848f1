/*
 * Callback signature for field-change events, passing the raising object and
 * FieldChangedEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void FieldChangedHandler(object sender, FieldChangedEventArgs e);
}
