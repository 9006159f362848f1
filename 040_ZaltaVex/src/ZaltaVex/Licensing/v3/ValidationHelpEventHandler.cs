/*
 * Public event delegate that carries ValidationHelpEventArgs.
 */
namespace ZaltaVex.Licensing.v3 {
  public delegate void ValidationHelpEventHandler(object sender, ValidationHelpEventArgs e);
}
