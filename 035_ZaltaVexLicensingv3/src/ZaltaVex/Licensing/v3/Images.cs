using System.Drawing;
using System.IO;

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

        public static readonly Image BigError_png = Blank(), BigInfo_png = Blank(), BigKeys_png = Blank(), BigWarning_png = Blank(),
            Bullet_png = Blank(), Error_png = Blank(), Go_png = Blank(), Help_png = Blank(), License_png = Blank(), Notice_png = Blank(),
            Required_png = Blank(), Warning_png = Blank(), WebLink_png = Blank();

        public static readonly Icon Shield_ico = Icon.FromHandle(new Bitmap(16, 16).GetHicon());

        private static Image Blank()
        {
            return new Bitmap(Image.FromStream(new MemoryStream(EmbeddedImages.Blank())));
        }
    }
}
