/*
 * Startup modes whose nonzero values are distinct powers of two rather than sequential numbers.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum InitialStage
    {
        Offline = 0,
        Online = 2,
        Silent = 4,
        Verbose = 8,
    }
}
