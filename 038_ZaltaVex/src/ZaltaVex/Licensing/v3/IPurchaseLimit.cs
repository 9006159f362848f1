/*
 * Exposes a settable purchase URL.
 */
namespace ZaltaVex.Licensing.v3;

internal interface IPurchaseLimit
{
	string PurchaseUrl { get; set; }
}
