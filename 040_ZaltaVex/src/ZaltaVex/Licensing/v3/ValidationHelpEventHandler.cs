namespace ZaltaVex.Licensing.v3 {
  /// <summary>
  /// Raised when validation help is requested.
  /// </summary>
  internal delegate void ValidationHelpEventHandler(object sender, ValidationHelpEventArgs e);
}
