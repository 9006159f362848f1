/*
 * Decodes fifteen embedded bitmaps and one embedded icon from byte arrays into GDI+ objects the
 * first time each is read, then hands back the same cached object on every later read. Each public
 * static property pairs a private cache field with an internal readonly byte array. Its getter
 * checks the cache, wraps the bytes in a MemoryStream, decodes them, stores the result and returns
 * it. Properties are independent, so they may be read in any order. Every returned object is
 * shared by all callers.
 */
namespace ZaltaVex.Licensing.v3
{
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    internal sealed partial class EmbeddedImages
    {
        /// <summary>
        /// Private so no instance can be created; every member is static and is reached through the
        /// class name.
        /// </summary>
        private EmbeddedImages()
        {
        }

        /// <summary>
        /// Stays null until EmbeddedBitmap1 is first read, then holds the decoded copy for the rest
        /// of the process.
        /// </summary>
        private static Image cachedBitmap1;
        /// <summary>
        /// Static readonly, so it can only be assigned by a static initializer or static
        /// constructor of this class. If it is still null on first read, the MemoryStream
        /// constructor throws ArgumentNullException and the cache stays null, so each later read
        /// tries again and throws again.
        /// </summary>
        internal static readonly byte[] bitmapData1;
        public static Image EmbeddedBitmap1
        {
            get
            {
                // Null is the only "not yet loaded" marker. Once a decoded image is stored it is
                // never cleared, so on a single thread each array is decoded at most once.
                if (cachedBitmap1 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData1))
                    {
                        // Image.FromStream needs its source stream to stay open for as long as
                        // that image is used. The stream here closes at the end of the using
                        // block.
                        Image image = Image.FromStream(stream);
                        // Copying into a new Bitmap gives pixel memory that no longer depends on
                        // the stream, which is why the using block may close it right after.
                        // Because the size is passed unchanged, a 32 by 32 source yields a 32 by
                        // 32 copy with no scaling.
                        cachedBitmap1 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the one shared instance. A caller that disposes it leaves this field
                // holding a disposed, non-null image, which every later read would then return
                // without reloading.
                return cachedBitmap1;
            }
        }

        /// <summary>
        /// Cache for EmbeddedBitmap2, filled on its first read exactly as for the first bitmap.
        /// </summary>
        private static Image cachedBitmap2;
        internal static readonly byte[] bitmapData2;
        public static Image EmbeddedBitmap2
        {
            get
            {
                if (cachedBitmap2 == null)
                {
                    // The decoding steps match EmbeddedBitmap1: the stream lives only inside the
                    // using block, and the Bitmap copy outlives it.
                    using (MemoryStream stream = new MemoryStream(bitmapData2))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap2 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap2;
            }
        }
        private static Image cachedBitmap3;
        internal static readonly byte[] bitmapData3;
        public static Image EmbeddedBitmap3
        {
            get
            {
                if (cachedBitmap3 == null)
                {
                    // Bitmaps 3 through 13 repeat the same check, decode, copy and cache steps,
                    // each on its own array and field, so loading one never loads another.
                    using (MemoryStream stream = new MemoryStream(bitmapData3))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap3 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap3;
            }
        }
        private static Image cachedBitmap4;
        internal static readonly byte[] bitmapData4;
        public static Image EmbeddedBitmap4
        {
            get
            {
                if (cachedBitmap4 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData4))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap4 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap4;
            }
        }
        private static Image cachedBitmap5;
        internal static readonly byte[] bitmapData5;
        public static Image EmbeddedBitmap5
        {
            get
            {
                if (cachedBitmap5 == null)
                {
                    // A failure to decode bitmapData5, such as an ArgumentException from
                    // Image.FromStream on bytes that are not an image, escapes the getter and
                    // leaves cachedBitmap5 null.
                    using (MemoryStream stream = new MemoryStream(bitmapData5))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap5 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap5;
            }
        }
        private static Image cachedBitmap6;
        internal static readonly byte[] bitmapData6;
        public static Image EmbeddedBitmap6
        {
            get
            {
                if (cachedBitmap6 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData6))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap6 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap6;
            }
        }
        private static Image cachedBitmap7;
        internal static readonly byte[] bitmapData7;
        public static Image EmbeddedBitmap7
        {
            get
            {
                if (cachedBitmap7 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData7))
                    {
                        Image image = Image.FromStream(stream);
                        // As with the other bitmaps, the copy gives this image its own pixel
                        // memory, so no stream has to stay open.
                        cachedBitmap7 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap7;
            }
        }
        private static Image cachedBitmap8;
        internal static readonly byte[] bitmapData8;
        public static Image EmbeddedBitmap8
        {
            get
            {
                if (cachedBitmap8 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData8))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap8 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap8;
            }
        }
        private static Image cachedBitmap9;
        internal static readonly byte[] bitmapData9;
        public static Image EmbeddedBitmap9
        {
            get
            {
                if (cachedBitmap9 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData9))
                    {
                        Image image = Image.FromStream(stream);
                        // Reading EmbeddedBitmap9 twice returns the same object both times; only
                        // the first read allocates.
                        cachedBitmap9 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap9;
            }
        }
        private static Image cachedBitmap10;
        internal static readonly byte[] bitmapData10;
        public static Image EmbeddedBitmap10
        {
            get
            {
                if (cachedBitmap10 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData10))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap10 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap10;
            }
        }
        private static Image cachedBitmap11;
        internal static readonly byte[] bitmapData11;
        public static Image EmbeddedBitmap11
        {
            get
            {
                if (cachedBitmap11 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData11))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap11 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap11;
            }
        }
        private static Image cachedBitmap12;
        internal static readonly byte[] bitmapData12;
        public static Image EmbeddedBitmap12
        {
            get
            {
                if (cachedBitmap12 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData12))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap12 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap12;
            }
        }
        private static Image cachedBitmap13;
        internal static readonly byte[] bitmapData13;
        public static Image EmbeddedBitmap13
        {
            get
            {
                if (cachedBitmap13 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData13))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap13 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap13;
            }
        }
        /// <summary>
        /// Typed as Icon rather than Image, because its bytes are decoded by the Icon constructor
        /// and the result is usable where a form or window icon is expected.
        /// </summary>
        private static Icon cachedIcon;
        internal static readonly byte[] iconData;
        public static Icon EmbeddedIcon
        {
            get
            {
                if (cachedIcon == null)
                {
                    // As in the bitmap getters, the stream is closed once the constructor has
                    // returned.
                    using (MemoryStream stream = new MemoryStream(iconData))
                    {
                        // Unlike the bitmap getters, there is no second copy step: the Icon built
                        // from the stream is cached directly.
                        cachedIcon = new Icon(stream);
                    }
                }
                // The same shared-instance rule applies: disposing this icon would leave later
                // reads returning a disposed object.
                return cachedIcon;
            }
        }
        /// <summary>
        /// Cache for EmbeddedBitmap14; the icon sits between bitmaps 13 and 14 but shares no state
        /// with them.
        /// </summary>
        private static Image cachedBitmap14;
        internal static readonly byte[] bitmapData14;
        public static Image EmbeddedBitmap14
        {
            get
            {
                if (cachedBitmap14 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData14))
                    {
                        Image image = Image.FromStream(stream);
                        // Same decode and copy as the earlier bitmaps; a null or undecodable
                        // bitmapData14 throws here or on the stream line and leaves the cache
                        // empty.
                        cachedBitmap14 = new Bitmap(image, image.Size);
                    }
                }
                return cachedBitmap14;
            }
        }

        private static Image cachedBitmap15;
        internal static readonly byte[] bitmapData15;
        public static Image EmbeddedBitmap15
        {
            get
            {
                // Last lazy getter; like every other property here, it loads only its own array on
                // first use.
                if (cachedBitmap15 == null)
                {
                    using (MemoryStream stream = new MemoryStream(bitmapData15))
                    {
                        Image image = Image.FromStream(stream);
                        cachedBitmap15 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the cached fifteenth bitmap, shared by all callers like the others.
                return cachedBitmap15;
            }
        }


    }
}
