/*
 * Declares a callback that produces a ValidationResult from a context, an error-reporting flag and
 * an argument array.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate ValidationResult ValidationCallback(t context, bool reportError, object[] args);
}
