namespace ZaltaVex.Licensing.v3
{
	// Used to return the result of a signature inspection.
	internal enum VerifySignatureResult
	{
		/// <summary>
		/// DifferentKeys tells apart a signature made with another key from a signature that is
		/// broken.
		/// </summary>
		Invalid,
		DifferentKeys,
		Valid
	}
}
