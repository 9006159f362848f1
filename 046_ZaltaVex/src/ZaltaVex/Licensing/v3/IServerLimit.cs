/*
 * Exposes a server URI collection and a settable retry count.
 */
namespace ZaltaVex.Licensing.v3
{
	internal interface IServerLimit
	{
		UriCollection Servers { get; }
		int ServerRetries { get; set; }
	}
}
