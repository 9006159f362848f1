/*
 * Declares a handler delegate for license events and an int-backed enum of event kinds.
 */
namespace ZaltaVex.Licensing.v3
{
  internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);

  internal enum LicenseEventKind : int
  {
    None = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3,
    Value4 = 4,
    Value5 = 5,
    Value6 = 6,
    /// <summary>
    /// 524288 is 0x80000, one bit set well above the sequential values.
    /// </summary>
    Extended = 524288
  }
}
