/*
 * Turns embedded byte arrays into System.Drawing images and one icon, decoding each on its first
 * request and caching it in a static field. Each public getter pairs one byte array with one cache
 * field: while the cache is null it wraps the bytes in a MemoryStream, decodes them and stores the
 * result, and on later calls it returns the stored object. The byte arrays must hold valid encoded
 * data before any getter first runs. The class has no instance state and cannot be constructed
 * from outside.
 */
namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class ImageResources {
        
        /// <summary>
        /// Cache for LazyImage01, null until that getter first succeeds; each of the sixteen cache
        /// fields works the same way for its own getter.
        /// </summary>
        private static System.Drawing.Image lazyImage01Cache;
        
        private static System.Drawing.Image lazyImage02Cache;
        
        private static System.Drawing.Image lazyImage03Cache;
        
        private static System.Drawing.Image lazyImage04Cache;
        
        private static System.Drawing.Image lazyImage05Cache;
        
        private static System.Drawing.Image lazyImage06Cache;
        
        private static System.Drawing.Image lazyImage07Cache;
        
        private static System.Drawing.Image lazyImage08Cache;
        
        private static System.Drawing.Image lazyImage09Cache;
        
        private static System.Drawing.Image lazyImage10Cache;
        
        private static System.Drawing.Image lazyImage11Cache;
        
        private static System.Drawing.Image lazyImage12Cache;
        
        private static System.Drawing.Image lazyImage13Cache;
        
        /// <summary>
        /// Holds an Icon rather than an Image, so LazyIcon fills it with its own decoding path.
        /// </summary>
        private static System.Drawing.Icon lazyIconCache;
        
        /// <summary>
        /// Caches for images 14 and 15, declared after the icon cache; only the names pair fields
        /// with getters, not the order of declaration.
        /// </summary>
        private static System.Drawing.Image lazyImage14Cache;
        
        private static System.Drawing.Image lazyImage15Cache;
        
        /// <summary>
        /// Encoded bytes read by LazyImage01; ImageData02 to ImageData15 feed the getters with the
        /// matching number.
        /// </summary>
        internal static readonly byte[] ImageData01;
        
        internal static readonly byte[] ImageData02;
        
        internal static readonly byte[] ImageData03;
        
        internal static readonly byte[] ImageData04;
        
        internal static readonly byte[] ImageData05;
        
        internal static readonly byte[] ImageData06;
        
        internal static readonly byte[] ImageData07;
        
        internal static readonly byte[] ImageData08;
        
        internal static readonly byte[] ImageData09;
        
        internal static readonly byte[] ImageData10;
        
        internal static readonly byte[] ImageData11;
        
        internal static readonly byte[] ImageData12;
        
        internal static readonly byte[] ImageData13;
        
        /// <summary>
        /// Encoded icon bytes read only by LazyIcon; they must be in a format the Icon(Stream)
        /// constructor accepts, not a general image format.
        /// </summary>
        internal static readonly byte[] IconData;

        internal static readonly byte[] ImageData14;

        internal static readonly byte[] ImageData15;
        
        /// <summary>
        /// The attribute only silences the analyzer warning that this private constructor is never
        /// called.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private ImageResources() {
        }

        /// <summary>
        /// Returns the same cached Bitmap on every call after the first, so callers share one
        /// object and should not dispose it, because the field would still hold the disposed
        /// bitmap.
        /// </summary>
        public static System.Drawing.Image LazyImage01 {
            get {
                // Failed decodes are not cached: if construction throws, the field stays null and
                // the next get tries again.
                if ((lazyImage01Cache == null)) {
                        // A null ImageData01 makes the MemoryStream constructor throw
                        // ArgumentNullException before any decoding.
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData01))
                        {
                            // Throws ArgumentException if the bytes are not a format GDI+ can
                            // decode.
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            // An image from Image.FromStream needs its stream to stay open for as
                            // long as the image is used; copying into a new Bitmap of the same
                            // size gives pixels that no longer depend on the stream, so the using
                            // block can close it.
                            lazyImage01Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                // Once the field is set, this is the only line a call runs.
                return lazyImage01Cache;
            }
        }

        /// <summary>
        /// Same decode-once pattern as LazyImage01, backed by ImageData02 and lazyImage02Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage02 {
            get {
                if ((lazyImage02Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData02))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage02Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage02Cache;
            }
        }

        /// <summary>
        /// Same pattern, backed by ImageData03 and lazyImage03Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage03 {
            get {
                if ((lazyImage03Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData03))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage03Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage03Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData04 and lazyImage04Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage04 {
            get {
                if ((lazyImage04Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData04))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage04Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage04Cache;
            }
        }

        /// <summary>
        /// Same pattern, backed by ImageData05 and lazyImage05Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage05 {
            get {
                if ((lazyImage05Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData05))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage05Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage05Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData06 and lazyImage06Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage06 {
            get {
                if ((lazyImage06Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData06))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage06Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage06Cache;
            }
        }

        /// <summary>
        /// Same pattern, backed by ImageData07 and lazyImage07Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage07 {
            get {
                if ((lazyImage07Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData07))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage07Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage07Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData08 and lazyImage08Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage08 {
            get {
                if ((lazyImage08Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData08))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage08Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage08Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData09 and lazyImage09Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage09 {
            get {
                if ((lazyImage09Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData09))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage09Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage09Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData10 and lazyImage10Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage10 {
            get {
                if ((lazyImage10Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData10))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage10Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage10Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData11 and lazyImage11Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage11 {
            get {
                if ((lazyImage11Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData11))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage11Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage11Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData12 and lazyImage12Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage12 {
            get {
                if ((lazyImage12Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData12))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage12Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage12Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData13 and lazyImage13Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage13 {
            get {
                if ((lazyImage13Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData13))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage13Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage13Cache;
            }
        }
        
        /// <summary>
        /// Unlike the image getters, builds the Icon straight from the stream with no Bitmap copy
        /// and returns that Icon type, so callers that need an Icon use this property.
        /// </summary>
        public static System.Drawing.Icon LazyIcon {
            get {
                if ((lazyIconCache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(IconData))
                        {
                            // The stream is closed when the using block ends, right after this
                            // constructor returns, so the Icon is built from data read during
                            // construction.
                            lazyIconCache = new System.Drawing.Icon(stream);
                        }
                }
                // As with the images, every caller receives the one shared Icon instance.
                return lazyIconCache;
            }
        }

        /// <summary>
        /// Same Bitmap-copy pattern as LazyImage01, backed by ImageData14 and lazyImage14Cache.
        /// </summary>
        public static System.Drawing.Image LazyImage14 {
            get {
                if ((lazyImage14Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData14))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage14Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                return lazyImage14Cache;
            }
        }
        
        /// <summary>
        /// Same pattern, backed by ImageData15 and lazyImage15Cache; this is the last of the
        /// fifteen image getters.
        /// </summary>
        public static System.Drawing.Image LazyImage15 {
            get {
                if ((lazyImage15Cache == null)) {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData15))
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                            lazyImage15Cache = new System.Drawing.Bitmap(image, image.Size);
                        }
                }
                // Returns the cached copy; the getter never replaces it after it is first set.
                return lazyImage15Cache;
            }
        }
    }
}
