/*
 * Turns fifteen embedded byte arrays into System.Drawing images and one into an icon, decoding
 * each only the first time its property is read. Each property follows the same path: test its
 * cache field, wrap its byte array in a MemoryStream, decode, store the result in the cache, and
 * return the cached object. Each cache field is written only by its own getter and never reset, so
 * every later read returns the same instance. The byte arrays are readonly statics, so they can
 * only be assigned during type initialization, which runs before any getter body executes.
 */
using System.Drawing;

namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class EmbeddedImages
    {
        /// <summary>
        /// Cache for Image01. It is null until the first successful read, then holds the decoded
        /// bitmap, and nothing here sets it back to null. The other image cache fields work the
        /// same way for their matching property.
        /// </summary>
        private static Image image01Cache;

        private static Image image02Cache;

        private static Image image03Cache;

        private static Image image04Cache;

        private static Image image05Cache;

        private static Image image06Cache;

        private static Image image07Cache;

        private static Image image08Cache;

        private static Image image09Cache;

        private static Image image10Cache;

        private static Image image11Cache;

        private static Image image12Cache;

        private static Image image13Cache;

        /// <summary>
        /// Holds an Icon rather than an Image, because Icon14 is built with the Icon stream
        /// constructor instead of Image.FromStream.
        /// </summary>
        private static Icon icon14Cache;

        private static Image image15Cache;

        private static Image image16Cache;

        /// <summary>
        /// Raw encoded bytes for Image01, read by its getter through a MemoryStream. The bytes must
        /// be in a format Image.FromStream accepts. Being readonly fixes only the array reference;
        /// the contents are read afresh at the first decode.
        /// </summary>
        internal static readonly byte[] image01Data;

        internal static readonly byte[] image02Data;

        internal static readonly byte[] image03Data;

        internal static readonly byte[] image04Data;

        internal static readonly byte[] image05Data;

        internal static readonly byte[] image06Data;

        internal static readonly byte[] image07Data;

        internal static readonly byte[] image08Data;

        internal static readonly byte[] image09Data;

        internal static readonly byte[] image10Data;

        internal static readonly byte[] image11Data;

        internal static readonly byte[] image12Data;

        internal static readonly byte[] image13Data;

        /// <summary>
        /// Encoded bytes for Icon14. These must be in a format the Icon constructor reads, not
        /// merely any image format.
        /// </summary>
        internal static readonly byte[] icon14Data;

        internal static readonly byte[] image15Data;

        internal static readonly byte[] image16Data;

        /// <summary>
        /// The private constructor keeps the class from being instantiated, so all access goes
        /// through the static properties.
        /// </summary>
        private EmbeddedImages()
        {
        }

        public static Image Image01
        {
            get
            {
                // The decode runs only while the cache is null. If decoding throws, nothing is
                // stored, so the next read tries again.
                if (EmbeddedImages.image01Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image01Data))
                    {
                        // Image.FromStream ties the decoded image to its stream, which must stay
                        // open while that image is used. The stream is disposed at the end of this
                        // using block.
                        Image image = Image.FromStream(stream);
                        // Copying into a new Bitmap gives an image that no longer depends on the
                        // stream, so disposing the stream afterwards does not break it. Passing
                        // image.Size keeps the source dimensions, so no scaling takes place.
                        EmbeddedImages.image01Cache = new Bitmap(image, image.Size);
                    }
                }
                // Every caller receives this same shared instance. Disposing it would leave the
                // cache holding a disposed image for all later reads.
                return EmbeddedImages.image01Cache;
            }
        }

        public static Image Image02
        {
            get
            {
                if (EmbeddedImages.image02Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image02Data))
                    {
                        Image image = Image.FromStream(stream);
                        // Same copy-then-dispose pattern as Image01: the Bitmap copy outlives the
                        // MemoryStream closed after this block.
                        EmbeddedImages.image02Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image02Cache;
            }
        }

        public static Image Image03
        {
            get
            {
                if (EmbeddedImages.image03Cache == null)
                {
                    // Only the variable name differs from the other getters; the decode and
                    // caching behave identically.
                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedImages.image03Data))
                    {
                        Image image = Image.FromStream(memoryStream);
                        EmbeddedImages.image03Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image03Cache;
            }
        }

        public static Image Image04
        {
            get
            {
                if (EmbeddedImages.image04Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image04Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image04Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image04Cache;
            }
        }

        public static Image Image05
        {
            get
            {
                if (EmbeddedImages.image05Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image05Data))
                    {
                        Image image = Image.FromStream(stream);
                        // The size comes from the decoded image itself, so the copy matches
                        // whatever dimensions the embedded bytes describe.
                        EmbeddedImages.image05Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image05Cache;
            }
        }

        public static Image Image06
        {
            get
            {
                if (EmbeddedImages.image06Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image06Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image06Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image06Cache;
            }
        }

        public static Image Image07
        {
            get
            {
                if (EmbeddedImages.image07Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image07Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image07Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image07Cache;
            }
        }

        public static Image Image08
        {
            get
            {
                if (EmbeddedImages.image08Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image08Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image08Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image08Cache;
            }
        }

        public static Image Image09
        {
            get
            {
                if (EmbeddedImages.image09Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image09Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image09Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image09Cache;
            }
        }

        public static Image Image10
        {
            get
            {
                if (EmbeddedImages.image10Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image10Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image10Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image10Cache;
            }
        }

        public static Image Image11
        {
            get
            {
                if (EmbeddedImages.image11Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image11Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image11Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image11Cache;
            }
        }

        public static Image Image12
        {
            get
            {
                if (EmbeddedImages.image12Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image12Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image12Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image12Cache;
            }
        }

        public static Image Image13
        {
            get
            {
                if (EmbeddedImages.image13Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image13Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image13Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image13Cache;
            }
        }

        public static Icon Icon14
        {
            get
            {
                if (EmbeddedImages.icon14Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.icon14Data))
                    {
                        // The Icon is built straight from the stream with no Bitmap copy. The
                        // stream is disposed right after, so the constructor must have read
                        // everything it needs by then.
                        EmbeddedImages.icon14Cache = new Icon(stream);
                    }
                }
                // Returns the shared Icon. As with the images, callers must not dispose it,
                // because later reads would get the disposed object.
                return EmbeddedImages.icon14Cache;
            }
        }

        public static Image Image15
        {
            get
            {
                if (EmbeddedImages.image15Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image15Data))
                    {
                        Image image = Image.FromStream(stream);
                        // Image15 and Image16 follow the Image01 path, decoding into a Bitmap copy
                        // that is independent of the stream.
                        EmbeddedImages.image15Cache = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image15Cache;
            }
        }

        public static Image Image16
        {
            get
            {
                if (EmbeddedImages.image16Cache == null)
                {
                    using (var stream = new System.IO.MemoryStream(EmbeddedImages.image16Data))
                    {
                        Image image = Image.FromStream(stream);
                        EmbeddedImages.image16Cache = new Bitmap(image, image.Size);
                    }
                }
                // Later reads skip the decode entirely and return this cached bitmap.
                return EmbeddedImages.image16Cache;
            }
        }
    }
}
