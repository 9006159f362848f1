/*
 * When a form is shown, in relation to first use and expiry.
 */
namespace ZaltaVex.Licensing.v3 {
  internal enum ShowFormOption { 
    Never, 
    Always, 
    BeforeExpires, 
    AfterExpires, 
    FirstTimeAndExpires, 
  }
}
