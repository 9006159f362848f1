namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Named pictures of the runtime. Their data is not in any copy: blank placeholders
    /// (EmbeddedImages.Blank), so nothing read from them is the vendor's.
    /// </summary>
    public static class Images
    {
        public static readonly byte[] BigError_png_ = EmbeddedImages.Blank();
        public static readonly byte[] ProtectedSmall_png_ = EmbeddedImages.Blank();
    }
}
