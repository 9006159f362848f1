/*
 * Turns embedded byte arrays into System.Drawing images and an icon, decoding each one the first
 * time its property is read. Each getter checks its private cache field, and only when that field
 * is null does it wrap the matching byte array in a MemoryStream and decode it. For images, the
 * decoded result is copied into a new Bitmap so that the cached image no longer depends on the
 * stream, which is disposed straight away. Later reads return the same cached object, so callers
 * share one instance per property.
 */
using System.Drawing;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class EmbeddedImages
    {
        /// <summary>
        /// Cache fields start as null and are set by the first successful read of their property. A
        /// null field means "not decoded yet", so a decode that throws leaves it null and the next
        /// read tries again.
        /// </summary>
        private static Image image01;

        private static Image image02;

        private static Image image03;

        private static Image image04;

        private static Image image05;

        private static Image image06;

        private static Image image07;

        private static Image image08;

        private static Image image09;

        private static Image image10;

        private static Image image11;

        private static Image image12;

        private static Image image13;

        /// <summary>
        /// Held as an Icon rather than an Image, because its getter builds it through the Icon
        /// constructor instead of Image.FromStream.
        /// </summary>
        private static Icon resourceIcon;

        private static Image image14;

        private static Image image15;

        /// <summary>
        /// Encoded image data read by the matching property. Each array must be filled before that
        /// property is first read, because a null array makes the MemoryStream constructor throw
        /// ArgumentNullException.
        /// </summary>
        internal static readonly byte[] Image01Bytes;

        internal static readonly byte[] Image02Bytes;

        internal static readonly byte[] Image03Bytes;

        internal static readonly byte[] Image04Bytes;

        internal static readonly byte[] Image05Bytes;

        internal static readonly byte[] Image06Bytes;

        internal static readonly byte[] Image07Bytes;

        internal static readonly byte[] Image08Bytes;

        internal static readonly byte[] Image09Bytes;

        internal static readonly byte[] Image10Bytes;

        internal static readonly byte[] Image11Bytes;

        internal static readonly byte[] Image12Bytes;

        internal static readonly byte[] Image13Bytes;

        /// <summary>
        /// Icon-format data, read only by ResourceIcon. A plain image format here would not pass
        /// through the Icon constructor.
        /// </summary>
        internal static readonly byte[] IconBytes;

        internal static readonly byte[] Image14Bytes;

        internal static readonly byte[] Image15Bytes;

        /// <summary>
        /// A private constructor stops callers from creating instances, since every member is
        /// static.
        /// </summary>
        private EmbeddedImages()
        {
        }

        /// <summary>
        /// Serves as the template for every image property below: check the cache, decode once,
        /// copy, then return.
        /// </summary>
        public static Image Image01
        {
            get
            {
                // There is no lock here. If two threads both find the field null, each decodes its
                // own copy, and the later assignment is the one kept.
                if (image01 == null)
                {
                    // Disposing the stream at the end of this block is only possible because the
                    // next two lines copy the decoded pixels out of it.
                    using (MemoryStream stream = new MemoryStream(Image01Bytes))
                    {
                        // GDI+ expects the stream behind an image from FromStream to stay open
                        // while that image is used. For that reason this temporary image is not
                        // stored in the cache.
                        Image image = Image.FromStream(stream);
                        // Using image.Size keeps the original dimensions, so a 32x32 source
                        // produces a 32x32 copy rather than a scaled one. This copy has no tie to
                        // the disposed stream.
                        image01 = new Bitmap(image, image.Size);
                    }
                }
                // This returns the shared cached instance. A caller that disposes it breaks every
                // later reader of Image01, so treat it as read-only.
                return image01;
            }
        }

        /// <summary>
        /// Uses the same lazy copy-and-cache steps as Image01, but with Image02Bytes and its own
        /// field, so changes to the pattern must be repeated in each property.
        /// </summary>
        public static Image Image02
        {
            get
            {
                if (image02 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image02Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image02 = new Bitmap(image, image.Size);
                    }
                }
                return image02;
            }
        }

        public static Image Image03
        {
            get
            {
                if (image03 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image03Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image03 = new Bitmap(image, image.Size);
                    }
                }
                return image03;
            }
        }

        public static Image Image04
        {
            get
            {
                if (image04 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image04Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image04 = new Bitmap(image, image.Size);
                    }
                }
                return image04;
            }
        }

        /// <summary>
        /// Each property pairs one byte array with one cache field. A property that pointed at the
        /// wrong array would cache the wrong picture for the rest of the run.
        /// </summary>
        public static Image Image05
        {
            get
            {
                if (image05 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image05Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image05 = new Bitmap(image, image.Size);
                    }
                }
                return image05;
            }
        }

        public static Image Image06
        {
            get
            {
                if (image06 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image06Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image06 = new Bitmap(image, image.Size);
                    }
                }
                return image06;
            }
        }

        public static Image Image07
        {
            get
            {
                if (image07 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image07Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image07 = new Bitmap(image, image.Size);
                    }
                }
                return image07;
            }
        }

        public static Image Image08
        {
            get
            {
                if (image08 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image08Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image08 = new Bitmap(image, image.Size);
                    }
                }
                return image08;
            }
        }

        public static Image Image09
        {
            get
            {
                if (image09 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image09Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image09 = new Bitmap(image, image.Size);
                    }
                }
                return image09;
            }
        }

        public static Image Image10
        {
            get
            {
                if (image10 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image10Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image10 = new Bitmap(image, image.Size);
                    }
                }
                return image10;
            }
        }

        public static Image Image11
        {
            get
            {
                if (image11 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image11Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image11 = new Bitmap(image, image.Size);
                    }
                }
                return image11;
            }
        }

        public static Image Image12
        {
            get
            {
                if (image12 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image12Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image12 = new Bitmap(image, image.Size);
                    }
                }
                return image12;
            }
        }

        public static Image Image13
        {
            get
            {
                if (image13 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image13Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image13 = new Bitmap(image, image.Size);
                    }
                }
                return image13;
            }
        }

        /// <summary>
        /// Follows the same lazy rule as the image properties but builds an Icon from the stream.
        /// It makes no intermediate Image and no Bitmap copy.
        /// </summary>
        public static Icon ResourceIcon
        {
            get
            {
                if (resourceIcon == null)
                {
                    using (MemoryStream stream = new MemoryStream(IconBytes))
                    {
                        // If IconBytes does not hold valid icon data, the constructor throws,
                        // resourceIcon stays null, and the next read decodes again.
                        resourceIcon = new Icon(stream);
                    }
                }
                // Like the images, this Icon is one shared instance, so disposing it affects every
                // later caller.
                return resourceIcon;
            }
        }

        /// <summary>
        /// Image14 and Image15 are declared after ResourceIcon, but their logic matches Image01
        /// exactly.
        /// </summary>
        public static Image Image14
        {
            get
            {
                if (image14 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image14Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image14 = new Bitmap(image, image.Size);
                    }
                }
                return image14;
            }
        }

        public static Image Image15
        {
            get
            {
                if (image15 == null)
                {
                    using (MemoryStream stream = new MemoryStream(Image15Bytes))
                    {
                        Image image = Image.FromStream(stream);
                        image15 = new Bitmap(image, image.Size);
                    }
                }
                // Once the field has been set, reads never touch Image15Bytes again, so changing
                // that array afterwards has no effect on the cached image.
                return image15;
            }
        }
    }
}
