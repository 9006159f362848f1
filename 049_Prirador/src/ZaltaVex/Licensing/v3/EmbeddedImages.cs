/*
 * Exposes a set of embedded pictures and one application icon as lazily built, process-wide static
 * objects. Each property pairs a private cache field with an internal byte array of encoded image
 * data. On the first read, the bytes are wrapped in a MemoryStream, decoded, stored in the cache
 * field and returned. Every later read returns that same cached object without touching the bytes
 * again. The byte arrays must be filled before any property is read, since the getters only read
 * them.
 */
using System.Drawing;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class EmbeddedImages
    {
        /// <summary>
        /// The private constructor stops instances from being created; every member is static and
        /// is used through the type name.
        /// </summary>
        private EmbeddedImages()
        {
        }

        /// <summary>
        /// Returns the first image, decoding Image01Data on first use. The returned Bitmap is the
        /// single shared instance, so a caller that disposes it leaves every later caller holding a
        /// disposed image.
        /// </summary>
        public static Image Image01
        {
            get
            {
                // A null cache means nothing has been decoded yet, or an earlier decode threw. In
                // that case the decode is tried again on this read, because the field is only
                // assigned after decoding succeeds.
                if (EmbeddedImages.image01 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image01Data))
                    {
                        // Image.FromStream throws ArgumentException when the bytes are not a
                        // readable image format. A null data array makes the MemoryStream
                        // constructor throw ArgumentNullException instead. Either way this happens
                        // before any cache field is set.
                        Image image = Image.FromStream(input);
                        // GDI+ needs the source stream to stay open for the life of an image
                        // loaded with Image.FromStream. Copying the picture into a new Bitmap of
                        // the same pixel size (48 by 48 stays 48 by 48) lets the using block close
                        // the stream afterwards.
                        EmbeddedImages.image01 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image01;
            }
        }

        /// <summary>
        /// Follows the same decode, copy and cache steps as Image01, reading Image02Data into the
        /// image02 field.
        /// </summary>
        public static Image Image02
        {
            get
            {
                if (EmbeddedImages.image02 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image02Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image02 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image02;
            }
        }

        public static Image Image03
        {
            get
            {
                if (EmbeddedImages.image03 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image03Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image03 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image03;
            }
        }

        public static Image Image04
        {
            get
            {
                if (EmbeddedImages.image04 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image04Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image04 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image04;
            }
        }

        public static Image Image05
        {
            get
            {
                if (EmbeddedImages.image05 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image05Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image05 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image05;
            }
        }

        public static Image Image06
        {
            get
            {
                if (EmbeddedImages.image06 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image06Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image06 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image06;
            }
        }

        public static Image Image07
        {
            get
            {
                if (EmbeddedImages.image07 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image07Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image07 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image07;
            }
        }

        public static Image Image08
        {
            get
            {
                if (EmbeddedImages.image08 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image08Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image08 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image08;
            }
        }

        public static Image Image09
        {
            get
            {
                if (EmbeddedImages.image09 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image09Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image09 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image09;
            }
        }

        /// <summary>
        /// Same lazy pattern: the first read decodes Image10Data and fills image10, and later reads
        /// return that cached Bitmap.
        /// </summary>
        public static Image Image10
        {
            get
            {
                if (EmbeddedImages.image10 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image10Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image10 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image10;
            }
        }

        public static Image Image11
        {
            get
            {
                if (EmbeddedImages.image11 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image11Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image11 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image11;
            }
        }

        public static Image Image12
        {
            get
            {
                if (EmbeddedImages.image12 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image12Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image12 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image12;
            }
        }

        public static Image Image13
        {
            get
            {
                if (EmbeddedImages.image13 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image13Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image13 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image13;
            }
        }

        /// <summary>
        /// Returns the application icon, built from AppIconData on first read and cached in
        /// appIcon. Unlike the image properties, it yields an Icon rather than a Bitmap.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (EmbeddedImages.appIcon == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.AppIconData))
                    {
                        // The Icon is constructed directly from the stream with no Bitmap copy
                        // step, and the stream is closed when the using block ends.
                        EmbeddedImages.appIcon = new Icon(input);
                    }
                }
                return EmbeddedImages.appIcon;
            }
        }

        /// <summary>
        /// Declared after AppIcon, but it follows the same decode, copy and cache steps as the
        /// numbered images above.
        /// </summary>
        public static Image Image14
        {
            get
            {
                if (EmbeddedImages.image14 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image14Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image14 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image14;
            }
        }

        public static Image Image15
        {
            get
            {
                if (EmbeddedImages.image15 == null)
                {
                    using (MemoryStream input = new MemoryStream(EmbeddedImages.Image15Data))
                    {
                        Image image = Image.FromStream(input);
                        EmbeddedImages.image15 = new Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image15;
            }
        }

        /// <summary>
        /// Cache for Image01, null until the first successful read of that property. The fields
        /// below keep the same pairing: each private cache field sits next to the internal readonly
        /// byte array it is decoded from.
        /// </summary>
        private static Image image01;

        /// <summary>
        /// Encoded bytes for Image01. Being readonly, it can only be assigned in a static
        /// initializer or static constructor of this type. Being internal, other code in the
        /// assembly can read the raw bytes directly, bypassing the cached Bitmap.
        /// </summary>
        internal static readonly byte[] Image01Data;

        private static Image image02;

        internal static readonly byte[] Image02Data;

        private static Image image03;

        internal static readonly byte[] Image03Data;

        private static Image image04;

        internal static readonly byte[] Image04Data;

        private static Image image05;

        internal static readonly byte[] Image05Data;

        private static Image image06;

        internal static readonly byte[] Image06Data;

        private static Image image07;

        internal static readonly byte[] Image07Data;

        private static Image image08;

        internal static readonly byte[] Image08Data;

        private static Image image09;

        internal static readonly byte[] Image09Data;

        private static Image image10;

        internal static readonly byte[] Image10Data;

        private static Image image11;

        internal static readonly byte[] Image11Data;

        private static Image image12;

        internal static readonly byte[] Image12Data;

        private static Image image13;

        internal static readonly byte[] Image13Data;

        /// <summary>
        /// Cache for the icon, typed Icon unlike the Image caches around it, and filled only by the
        /// AppIcon getter.
        /// </summary>
        private static Icon appIcon;

        /// <summary>
        /// Encoded icon bytes, which must be in a format the Icon stream constructor accepts.
        /// Otherwise the first AppIcon read throws and appIcon stays null.
        /// </summary>
        internal static readonly byte[] AppIconData;

        private static Image image14;

        internal static readonly byte[] Image14Data;

        private static Image image15;

        /// <summary>
        /// Encoded bytes for Image15, the last pair. Adding an image means adding another cache
        /// field, byte array and property that repeat the same pattern.
        /// </summary>
        internal static readonly byte[] Image15Data;
    }
}
