/*
 * Server URIs and a settable retry count for a limit; IExtendableLimit inherits them.
 */
namespace ZaltaVex.Licensing.v3
{
    internal interface IServerLimit
    {
        UriCollection Servers { get; }
        int ServerRetries { get; set; }
    }
}
