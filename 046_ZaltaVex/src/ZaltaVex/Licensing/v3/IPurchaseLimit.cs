/*
 * Exposes a read-write purchase URL for limits that carry one.
 */
namespace ZaltaVex.Licensing.v3
{
	internal interface IPurchaseLimit
	{
		string PurchaseUrl { get; set; }
	}
}
