namespace ZaltaVex.Licensing.v3 {
  /// <summary>
  /// DifferentKeys separates a key mismatch from a bad signature.
  /// </summary>
  internal enum VerifySignatureResult{ 
    Invalid, 
    DifferentKeys, 
    Valid, 
  }
}
