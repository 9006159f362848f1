/*
 * Lazily decodes a fixed set of embedded image byte arrays into shared System.Drawing objects and
 * caches them in static fields. Each property checks its private cache field and, while that field
 * is null, wraps the matching byte array in a MemoryStream and decodes it. It then stores the
 * result for later calls. Images are copied into a new Bitmap before the stream is disposed, while
 * the icon is built directly from its stream. Each cached field pairs with one byte array and one
 * property, so adding an image needs all three to change together.
 */
namespace ZaltaVex.Licensing.v3
{ 
    internal sealed partial class EmbeddedImages
    {
        /// <summary>
        /// Cache for Image01. It stays null until the first successful read of that property and
        /// afterwards holds the one Bitmap handed to every caller, so a caller that disposes it
        /// breaks every later user of Image01.
        /// </summary>
        private static System.Drawing.Image image01;

        private static System.Drawing.Image image02;

        private static System.Drawing.Image image03;

        private static System.Drawing.Image image04;

        private static System.Drawing.Image image05;

        private static System.Drawing.Image image06;

        private static System.Drawing.Image image07;

        private static System.Drawing.Image image08;

        private static System.Drawing.Image image09;

        private static System.Drawing.Image image10;

        private static System.Drawing.Image image11;

        private static System.Drawing.Image image12;

        private static System.Drawing.Image image13;

        /// <summary>
        /// Cache for the Icon property; unlike the image fields it holds a System.Drawing.Icon, not
        /// a Bitmap copy.
        /// </summary>
        private static System.Drawing.Icon icon;

        private static System.Drawing.Image image14;

        private static System.Drawing.Image image15;

        /// <summary>
        /// Raw encoded bytes that the matching property decodes; being static readonly, the array
        /// references can only be assigned during type initialization, though their contents remain
        /// writable.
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
        /// Encoded bytes for Icon; they must be in a format the Icon(Stream) constructor accepts,
        /// not just any image format that Image.FromStream reads.
        /// </summary>
        internal static readonly byte[] IconData;

        internal static readonly byte[] ImageData14;

        internal static readonly byte[] ImageData15;

        /// <summary>
        /// A private constructor keeps the type from being instantiated, so it is used only through
        /// its static members.
        /// </summary>
        private EmbeddedImages()
        {
        }

        /// <summary>
        /// The first read decodes ImageData01 and caches the result, and later reads return the
        /// same instance without touching the bytes again.
        /// </summary>
        public static System.Drawing.Image Image01
        {
            get
            {
                // Only a null field triggers decoding, so a failed decode leaves it null and the
                // next read tries again and throws again.
                if ((EmbeddedImages.image01 == null))
                {
                    // The MemoryStream wraps the existing array rather than copying it; a null
                    // ImageData01 makes this constructor throw ArgumentNullException before
                    // anything is cached.
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData01))
                    {
                        // GDI+ keeps reading from the source stream for the life of an image made
                        // by FromStream, so this decoded image cannot be kept once the using block
                        // disposes the stream; bytes it cannot decode raise ArgumentException
                        // here.
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // Drawing the decoded image into a new Bitmap of the same Size gives a
                        // copy with no link to the stream. For example, 32x32 source bytes produce
                        // a 32x32 bitmap that stays valid after disposal.
                        EmbeddedImages.image01 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                // The same instance is returned on every call after the first, so callers share it
                // rather than own it.
                return EmbeddedImages.image01;
            }
        }

        /// <summary>
        /// Image02 follows the same decode, copy and cache steps as Image01, using ImageData02 and
        /// the image02 field.
        /// </summary>
        public static System.Drawing.Image Image02
        {
            get
            {
                if ((EmbeddedImages.image02 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData02))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // Copying before the using block ends keeps image02 usable after its
                        // MemoryStream is disposed.
                        EmbeddedImages.image02 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image02;
            }
        }

        /// <summary>
        /// Image03 repeats the pattern, pairing ImageData03 with image03.
        /// </summary>
        public static System.Drawing.Image Image03
        {
            get
            {
                if ((EmbeddedImages.image03 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData03))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image03 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image03;
            }
        }

        public static System.Drawing.Image Image04
        {
            get
            {
                if ((EmbeddedImages.image04 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData04))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image04 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image04;
            }
        }

        public static System.Drawing.Image Image05
        {
            get
            {
                if ((EmbeddedImages.image05 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData05))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image05 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image05;
            }
        }

        public static System.Drawing.Image Image06
        {
            get
            {
                if ((EmbeddedImages.image06 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData06))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image06 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image06;
            }
        }

        /// <summary>
        /// Image07 repeats the pattern, pairing ImageData07 with image07.
        /// </summary>
        public static System.Drawing.Image Image07
        {
            get
            {
                if ((EmbeddedImages.image07 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData07))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image07 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image07;
            }
        }

        public static System.Drawing.Image Image08
        {
            get
            {
                if ((EmbeddedImages.image08 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData08))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image08 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image08;
            }
        }

        public static System.Drawing.Image Image09
        {
            get
            {
                if ((EmbeddedImages.image09 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData09))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image09 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image09;
            }
        }

        /// <summary>
        /// Image10 repeats the pattern, pairing ImageData10 with image10.
        /// </summary>
        public static System.Drawing.Image Image10
        {
            get
            {
                if ((EmbeddedImages.image10 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData10))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image10;
            }
        }

        public static System.Drawing.Image Image11
        {
            get
            {
                if ((EmbeddedImages.image11 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData11))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image11;
            }
        }

        public static System.Drawing.Image Image12
        {
            get
            {
                if ((EmbeddedImages.image12 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData12))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image12;
            }
        }

        /// <summary>
        /// Image13 repeats the pattern, pairing ImageData13 with image13.
        /// </summary>
        public static System.Drawing.Image Image13
        {
            get
            {
                if ((EmbeddedImages.image13 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData13))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image13;
            }
        }

        /// <summary>
        /// Icon decodes IconData once and caches the result. It skips the Bitmap copy that the
        /// image properties use, so it depends on the Icon(Stream) constructor working with a
        /// stream that is disposed straight after construction.
        /// </summary>
        public static System.Drawing.Icon Icon
        {
            get
            {
                if ((EmbeddedImages.icon == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.IconData))
                    {
                        // Building the icon inside the using block means the constructor must read
                        // what it needs before the stream is disposed; bad data throws here and
                        // leaves icon null for a later retry.
                        EmbeddedImages.icon = new System.Drawing.Icon(stream);
                    }
                }
                // Every caller gets this same Icon instance, so disposing it affects all later
                // reads.
                return EmbeddedImages.icon;
            }
        }

        /// <summary>
        /// Image14 follows the image pattern, not the icon one, even though it is declared after
        /// Icon, and it pairs ImageData14 with image14.
        /// </summary>
        public static System.Drawing.Image Image14
        {
            get
            {
                if ((EmbeddedImages.image14 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData14))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        EmbeddedImages.image14 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return EmbeddedImages.image14;
            }
        }

        public static System.Drawing.Image Image15
        {
            get
            {
                if ((EmbeddedImages.image15 == null))
                {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(EmbeddedImages.ImageData15))
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // As in every image property, the Bitmap copy is the object kept, which
                        // lets the stream be released at the end of the using block.
                        EmbeddedImages.image15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                // Image15 is cached like the others, so repeated reads cost only the null check.
                return EmbeddedImages.image15;
            }
        }
    }
}
