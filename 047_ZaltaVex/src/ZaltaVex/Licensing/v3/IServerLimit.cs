/*
 * A limit with a settable maximum number of servers.
 */
namespace ZaltaVex.Licensing.v3
{
	internal interface IServerLimit
	{
		int MaxServers { get; set; }
	}
}
