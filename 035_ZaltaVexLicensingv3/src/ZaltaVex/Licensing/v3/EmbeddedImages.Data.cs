namespace ZaltaVex.Licensing.v3
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;

    /// <summary>
    /// The half of EmbeddedImages that holds the picture data. No copy holds it: every picture is
    /// a blank placeholder (a transparent 64x64 PNG).
    /// </summary>
    public sealed partial class EmbeddedImages
    {
        static EmbeddedImages()
        {
            imageData1 = Blank(); imageData2 = Blank(); imageData3 = Blank(); imageData4 = Blank(); imageData5 = Blank();
            imageData6 = Blank(); imageData7 = Blank(); imageData8 = Blank(); imageData9 = Blank(); imageData10 = Blank();
            imageData11 = Blank(); imageData12 = Blank(); imageData13 = Blank(); imageData14 = Blank(); imageData15 = Blank();
        }

        internal static byte[] Blank()
        {
            using (Bitmap bitmap = new Bitmap(64, 64, PixelFormat.Format32bppArgb))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
