/*
 * Turns encoded image bytes held in static arrays into drawing objects on first use and caches
 * them. Each public property pairs one private cache field with one byte array. On first read it
 * wraps the array in a memory stream, decodes it, stores the result and returns it, and later
 * reads return that stored object without decoding again. Fifteen properties return a Bitmap copy
 * of the decoded image, while AppIcon builds an Icon straight from its stream. The properties are
 * static and the constructor is private, so callers read the properties directly, in any order,
 * since none depends on another.
 */
namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class ImageResources
    {
        /// <summary>
        /// Cache slots, one per property. Each stays null until its property is first read and then
        /// holds the decoded object for the life of the process. A null value is the only signal
        /// that a load is still needed, so assigning null here forces the next read to decode
        /// again.
        /// </summary>
        private static System.Drawing.Image banner;
        private static System.Drawing.Image logo;
        private static System.Drawing.Image header;
        private static System.Drawing.Image footer;
        private static System.Drawing.Image button;
        private static System.Drawing.Image check;
        private static System.Drawing.Image error;
        private static System.Drawing.Image warning;
        private static System.Drawing.Image info;
        private static System.Drawing.Image arrow;
        private static System.Drawing.Image close;
        private static System.Drawing.Image minimize;
        private static System.Drawing.Image maximize;
        /// <summary>
        /// The one cache slot typed as Icon rather than Image, because AppIcon hands back an Icon
        /// built directly from its bytes instead of a Bitmap copy.
        /// </summary>
        private static System.Drawing.Icon appIcon;
        private static System.Drawing.Image splash;
        private static System.Drawing.Image watermark;

        /// <summary>
        /// Encoded image data, one array per cache slot above, read by the matching property each
        /// time that slot is still null. Being static readonly, each can only be assigned in a
        /// static initializer or static constructor of this class. A null array makes the
        /// MemoryStream constructor throw ArgumentNullException, and bytes that are not a valid
        /// image make decoding throw.
        /// </summary>
        internal static readonly byte[] bannerBytes;
        internal static readonly byte[] logoBytes;
        internal static readonly byte[] headerBytes;
        internal static readonly byte[] footerBytes;
        internal static readonly byte[] buttonBytes;
        internal static readonly byte[] checkBytes;
        internal static readonly byte[] errorBytes;
        internal static readonly byte[] warningBytes;
        internal static readonly byte[] infoBytes;
        internal static readonly byte[] arrowBytes;
        internal static readonly byte[] closeBytes;
        internal static readonly byte[] minimizeBytes;
        internal static readonly byte[] maximizeBytes;
        internal static readonly byte[] appIconBytes;
        internal static readonly byte[] splashBytes;
        internal static readonly byte[] watermarkBytes;

        /// <summary>
        /// Private so no instance is created from outside.
        /// </summary>
        private ImageResources()
        {
        }

        #region Image properties
        /// <summary>
        /// Shows the pattern every Image property below repeats with its own field and byte array:
        /// check the cache, decode once, then return the cached object. For example, the first read
        /// of BannerImage decodes bannerBytes and stores the Bitmap in banner. A second read finds
        /// banner non-null and returns the same object without touching the bytes.
        /// </summary>
        public static System.Drawing.Image BannerImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.banner == null))
                {
                    // The stream reads from the existing array and is disposed when the block
                    // ends. That is only valid because the stored image is a copy made inside the
                    // block, not the stream-backed image itself.
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.bannerBytes))
                    {
                        // Image.FromStream throws ArgumentException when the bytes are not a
                        // recognised image format. The exception leaves banner null, so the next
                        // read tries to decode again rather than returning a half-built value.
                        var i = System.Drawing.Image.FromStream(m);
                        // Copying into a new Bitmap of the same pixel size gives an image that no
                        // longer needs the stream. GDI+ images made by FromStream must keep their
                        // stream open, so storing i directly and then disposing m would leave the
                        // cached image unusable.
                        global::ZaltaVex.Licensing.v3.ImageResources.banner = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                // Every caller receives this same instance. Disposing it would leave the field
                // non-null but pointing at a disposed image, and later reads would hand that
                // disposed object to everyone.
                return global::ZaltaVex.Licensing.v3.ImageResources.banner;
            }
        }

        /// <summary>
        /// Same lazy load as BannerImage, with logo as the cache and logoBytes as the source. Each
        /// property caches on its own, so reading one never decodes another.
        /// </summary>
        public static System.Drawing.Image LogoImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.logo == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.logoBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.logo = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.logo;
            }
        }

        public static System.Drawing.Image HeaderImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.header == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.headerBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.header = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.header;
            }
        }

        public static System.Drawing.Image FooterImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.footer == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.footerBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.footer = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.footer;
            }
        }

        public static System.Drawing.Image ButtonImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.button == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.buttonBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.button = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.button;
            }
        }

        public static System.Drawing.Image CheckImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.check == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.checkBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.check = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.check;
            }
        }

        /// <summary>
        /// The cache field here is named error, and like the others it is filled only when this
        /// getter first runs.
        /// </summary>
        public static System.Drawing.Image ErrorImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.error == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.errorBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.error = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.error;
            }
        }

        public static System.Drawing.Image WarningImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.warning == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.warningBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.warning = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.warning;
            }
        }

        public static System.Drawing.Image InfoImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.info == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.infoBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.info = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.info;
            }
        }

        public static System.Drawing.Image ArrowImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.arrow == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.arrowBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.arrow = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.arrow;
            }
        }

        public static System.Drawing.Image CloseImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.close == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.closeBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.close = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.close;
            }
        }

        public static System.Drawing.Image MinimizeImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.minimize == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.minimizeBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.minimize = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.minimize;
            }
        }

        public static System.Drawing.Image MaximizeImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.maximize == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.maximizeBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.maximize = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.maximize;
            }
        }

        /// <summary>
        /// Differs from the Image properties: there is no FromStream step and no Bitmap copy,
        /// because the Icon is constructed from the stream itself and stored as is.
        /// </summary>
        public static System.Drawing.Icon AppIcon
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.appIcon == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.appIconBytes))
                    {
                        // If the bytes are not valid icon data the Icon constructor throws,
                        // appIcon stays null, and the next read retries from the same array.
                        global::ZaltaVex.Licensing.v3.ImageResources.appIcon = new System.Drawing.Icon(m);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.appIcon;
            }
        }

        /// <summary>
        /// Same lazy decode-and-copy as the other Image properties, using splashBytes as the
        /// source.
        /// </summary>
        public static System.Drawing.Image SplashImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.splash == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.splashBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.splash = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.splash;
            }
        }

        /// <summary>
        /// Last property in the set, following the same decode-once pattern with watermark as its
        /// cache and watermarkBytes as its source.
        /// </summary>
        public static System.Drawing.Image WatermarkImage
        {
            get
            {
                if ((global::ZaltaVex.Licensing.v3.ImageResources.watermark == null))
                {
                    using (var m = new System.IO.MemoryStream(global::ZaltaVex.Licensing.v3.ImageResources.watermarkBytes))
                    {
                        var i = System.Drawing.Image.FromStream(m);
                        global::ZaltaVex.Licensing.v3.ImageResources.watermark = new System.Drawing.Bitmap(i, i.Size);
                    }
                }
                return global::ZaltaVex.Licensing.v3.ImageResources.watermark;
            }
        }
        #endregion
    }
}
