/*
 * Declares one contract: checking a Limit against page arguments and a message, answered with a
 * DialogResultCode.
 */
namespace ZaltaVex.Licensing.v3
{
    internal interface ILicenseValidator
    {
        DialogResultCode ValidateLimit(PageArgs pageArgs, Limit Limit, string message);
    }
}
