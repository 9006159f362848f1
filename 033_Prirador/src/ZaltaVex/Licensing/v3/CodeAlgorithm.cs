/*
 * Code algorithm choices, with NotSet as 0 and the other nine numbered 1 to 9 in order.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum CodeAlgorithm
    {
        NotSet = 0,
        Custom1,
        Custom2,
        Custom3,
        Custom4,
        SerialNumber,
        ActivationCode,
        Simple,
        Basic,
        Advanced
    }
}
