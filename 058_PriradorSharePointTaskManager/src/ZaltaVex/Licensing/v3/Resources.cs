/*
 * Turns byte arrays held in static fields into drawing objects on first request and keeps them for
 * later calls. Each image property passes its own cache field by reference, along with its byte
 * array, to one shared loader. That loader decodes the bytes only while the field is still null.
 * The window icon follows the same pattern inline, since it builds an Icon rather than an Image.
 * All state is static, so all callers share the same decoded objects.
 */
namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    ///   A resource class for looking up embedded images and icons.
    /// </summary>
    internal sealed partial class Resources
    {
        /// <summary>
        /// Cache fields start null and are filled by the first read of the matching property;
        /// nothing here resets them afterward.
        /// </summary>
        private static global::System.Drawing.Image image1;
        private static global::System.Drawing.Image image2;
        private static global::System.Drawing.Image image3;
        private static global::System.Drawing.Image image4;
        private static global::System.Drawing.Image image5;
        private static global::System.Drawing.Image image6;
        private static global::System.Drawing.Image image7;
        private static global::System.Drawing.Image image8;
        private static global::System.Drawing.Image image9;
        private static global::System.Drawing.Image image10;
        private static global::System.Drawing.Image image11;
        private static global::System.Drawing.Image image12;
        private static global::System.Drawing.Image image13;
        private static global::System.Drawing.Icon windowIcon;
        private static global::System.Drawing.Image image14;
        private static global::System.Drawing.Image image15;

        /// <summary>
        /// Encoded bytes that each property decodes; a null array makes the MemoryStream
        /// constructor throw when the property is read.
        /// </summary>
        internal static readonly global::System.Byte[] image1Data;
        internal static readonly global::System.Byte[] image2Data;
        internal static readonly global::System.Byte[] image3Data;
        internal static readonly global::System.Byte[] image4Data;
        internal static readonly global::System.Byte[] image5Data;
        internal static readonly global::System.Byte[] image6Data;
        internal static readonly global::System.Byte[] image7Data;
        internal static readonly global::System.Byte[] image8Data;
        internal static readonly global::System.Byte[] image9Data;
        internal static readonly global::System.Byte[] image10Data;
        internal static readonly global::System.Byte[] image11Data;
        internal static readonly global::System.Byte[] image12Data;
        internal static readonly global::System.Byte[] image13Data;
        internal static readonly global::System.Byte[] windowIconData;
        internal static readonly global::System.Byte[] image14Data;
        internal static readonly global::System.Byte[] image15Data;

        /// <summary>
        /// Private constructor: the class is used only through its static members.
        /// </summary>
        private Resources()
        {
        }

        /// <summary>
        /// The ref parameter lets this one helper fill whichever cache field the caller passes, so
        /// Image1 stores into image1, Image2 into image2, and so on. If decoding throws, the field
        /// stays null and the next read tries again.
        /// </summary>
        private static global::System.Drawing.Image LoadImage(ref global::System.Drawing.Image cache, global::System.Byte[] data)
        {
            if (cache == null)
            {
                using (var stream = new global::System.IO.MemoryStream(data))
                {
                    var decoded = global::System.Drawing.Image.FromStream(stream);
                    // An image from FromStream needs its stream to stay open for as long as the
                    // image is used. Copying it into a new Bitmap of the same size gives an image
                    // that no longer depends on the stream, which is disposed just below.
                    cache = new global::System.Drawing.Bitmap(decoded, decoded.Size);
                }
            }
            // Later calls return this same instance, so every caller shares one object per field.
            return cache;
        }

        /// <summary>
        /// Each image property differs only in which field and byte array it hands to LoadImage.
        /// </summary>
        public static global::System.Drawing.Image Image1
        {
            get { return LoadImage(ref image1, image1Data); }
        }

        public static global::System.Drawing.Image Image2
        {
            get { return LoadImage(ref image2, image2Data); }
        }

        public static global::System.Drawing.Image Image3
        {
            get { return LoadImage(ref image3, image3Data); }
        }

        public static global::System.Drawing.Image Image4
        {
            get { return LoadImage(ref image4, image4Data); }
        }

        public static global::System.Drawing.Image Image5
        {
            get { return LoadImage(ref image5, image5Data); }
        }

        public static global::System.Drawing.Image Image6
        {
            get { return LoadImage(ref image6, image6Data); }
        }

        public static global::System.Drawing.Image Image7
        {
            get { return LoadImage(ref image7, image7Data); }
        }

        public static global::System.Drawing.Image Image8
        {
            get { return LoadImage(ref image8, image8Data); }
        }

        public static global::System.Drawing.Image Image9
        {
            get { return LoadImage(ref image9, image9Data); }
        }

        public static global::System.Drawing.Image Image10
        {
            get { return LoadImage(ref image10, image10Data); }
        }

        public static global::System.Drawing.Image Image11
        {
            get { return LoadImage(ref image11, image11Data); }
        }

        public static global::System.Drawing.Image Image12
        {
            get { return LoadImage(ref image12, image12Data); }
        }

        public static global::System.Drawing.Image Image13
        {
            get { return LoadImage(ref image13, image13Data); }
        }

        /// <summary>
        /// Built inline rather than through LoadImage because that helper returns Image, and Icon
        /// is not an Image.
        /// </summary>
        public static global::System.Drawing.Icon WindowIcon
        {
            get
            {
                if (windowIcon == null)
                {
                    using (var stream = new global::System.IO.MemoryStream(windowIconData))
                    {
                        // The icon is created straight from the stream, with no copy step as the
                        // images have.
                        windowIcon = new global::System.Drawing.Icon(stream);
                    }
                }
                return windowIcon;
            }
        }

        public static global::System.Drawing.Image Image14
        {
            get { return LoadImage(ref image14, image14Data); }
        }

        public static global::System.Drawing.Image Image15
        {
            get { return LoadImage(ref image15, image15Data); }
        }
    }
}
