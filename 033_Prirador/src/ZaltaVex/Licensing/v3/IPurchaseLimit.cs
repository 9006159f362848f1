/*
 * Settable purchase URL for a limit; IExtendableLimit inherits it.
 */
namespace ZaltaVex.Licensing.v3
{
    internal interface IPurchaseLimit
    {
        string PurchaseUrl { get; set; }
    }
}
