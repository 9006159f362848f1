/*
 * Contract for an object that exposes a settable purchase URL.
 */
namespace ZaltaVex.Licensing.v3 {
  internal interface IPurchaseLimit {
    string PurchaseUrl { get; set; }
  }
}
