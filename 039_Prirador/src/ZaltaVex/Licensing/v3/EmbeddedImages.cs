/*
 * Decodes embedded image and icon bytes into System.Drawing objects on first access and keeps each
 * result in a static field for later calls. Each property checks its own cache field and, only
 * while that field is null, wraps the matching byte array in a MemoryStream, decodes it and stores
 * the result. Image properties copy the decoded picture into a new Bitmap before the stream is
 * disposed, while the icon property builds its Icon straight from the stream. The byte arrays are
 * the only input, and each cache field is written by exactly one property.
 */
namespace ZaltaVex.Licensing.v3
{
    using System.Drawing;
    using System.IO;
    using System.Resources;

	internal sealed partial class EmbeddedImages
	{
        /// <summary>
        /// Cache for EmbeddedImage01; it stays null until the first successful read, and each
        /// cachedImageNN field below pairs with the EmbeddedImageNN property of the same number.
        /// </summary>
        private static Image cachedImage01;
        private static Image cachedImage02;
        private static Image cachedImage03;
        private static Image cachedImage04;
        private static Image cachedImage05;
        private static Image cachedImage06;
        private static Image cachedImage07;
        private static Image cachedImage08;
        private static Image cachedImage09;
        private static Image cachedImage10;
        private static Image cachedImage11;
        private static Image cachedImage12;
        private static Image cachedImage13;
        /// <summary>
        /// Cache for EmbeddedIcon, filled from ImageData14 rather than from a byte array named
        /// after the icon.
        /// </summary>
        private static Icon cachedIcon;
        private static Image cachedImage14;
        private static Image cachedImage15;

        /// <summary>
        /// Encoded bytes read by the properties. Numbers match the properties through ImageData13,
        /// then shift by one: ImageData14 feeds EmbeddedIcon, ImageData15 feeds EmbeddedImage14 and
        /// ImageData16 feeds EmbeddedImage15, so adding or reordering entries must keep that
        /// mapping.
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
        internal static readonly byte[] ImageData14;
        internal static readonly byte[] ImageData15;
        internal static readonly byte[] ImageData16;

        /// <summary>
        /// Private so the type cannot be instantiated; every member is static and used through the
        /// type name.
        /// </summary>
        private EmbeddedImages()
		{
		}

        public static Image EmbeddedImage01
        {
            get
            {
                // Null marks "not yet decoded". If Image.FromStream or the Bitmap copy throws, the
                // field is never assigned, so the next read tries the decode again instead of
                // returning a half-built value.
                if (cachedImage01 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData01))
                    {
                        // GDI+ images read from a stream expect that stream to stay open for the
                        // image's lifetime, and this stream is disposed at the end of the using
                        // block.
                        Image image = Image.FromStream(stream);
                        // Copying into a new Bitmap of the same size gives a picture whose pixels
                        // no longer depend on the stream, which is what makes it usable after the
                        // using block closes.
                        cachedImage01 = new Bitmap(image, image.Size);
                    }
                }
                // Every caller receives this same cached instance, so disposing or drawing onto it
                // changes what all later reads of the property return.
                return cachedImage01;
            }
        }

        public static Image EmbeddedImage02
        {
            get
            {
                // Same lazy pattern as EmbeddedImage01: decode ImageData02 once, then serve the
                // cached copy.
                if (cachedImage02 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData02))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage02 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage02;
            }
        }

        public static Image EmbeddedImage03
        {
            get
            {
                if (cachedImage03 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData03))
                    {
                        Image image = Image.FromStream(stream);
                        // As with the earlier properties, the copy must be taken before the using
                        // block disposes the stream.
                        cachedImage03 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage03;
            }
        }

        public static Image EmbeddedImage04
        {
            get
            {
                if (cachedImage04 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData04))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage04 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage04;
            }
        }

        public static Image EmbeddedImage05
        {
            get
            {
                if (cachedImage05 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData05))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage05 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the cached EmbeddedImage05; after the first successful read no further
                // decoding happens for this property.
                return cachedImage05;
            }
        }

        public static Image EmbeddedImage06
        {
            get
            {
                if (cachedImage06 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData06))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage06 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage06;
            }
        }

        public static Image EmbeddedImage07
        {
            get
            {
                if (cachedImage07 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData07))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage07 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage07;
            }
        }

        public static Image EmbeddedImage08
        {
            get
            {
                if (cachedImage08 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData08))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage08 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage08;
            }
        }

        public static Image EmbeddedImage09
        {
            get
            {
                if (cachedImage09 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData09))
                    {
                        Image image = Image.FromStream(stream);
                        // Decoding happens only on this first access, so any error from bad bytes
                        // in ImageData09 surfaces here rather than at type load.
                        cachedImage09 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage09;
            }
        }

        public static Image EmbeddedImage10
        {
            get
            {
                if (cachedImage10 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData10))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage10 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage10;
            }
        }

        public static Image EmbeddedImage11
        {
            get
            {
                if (cachedImage11 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData11))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage11 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage11;
            }
        }

        public static Image EmbeddedImage12
        {
            get
            {
                if (cachedImage12 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData12))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage12 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the shared EmbeddedImage12 instance built from ImageData12 on the first
                // read.
                return cachedImage12;
            }
        }

        public static Image EmbeddedImage13
        {
            get
            {
                if (cachedImage13 == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData13))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage13 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage13;
            }
        }

        public static Icon EmbeddedIcon
        {
            get
            {
                // Same null check as the image properties; a failed Icon construction leaves
                // cachedIcon null so a later read retries.
                if (cachedIcon == null)
                {
                    using (MemoryStream stream = new MemoryStream(ImageData14))
                    {
                        // The Icon is built directly from the stream with no Bitmap copy, unlike
                        // the image properties.
                        cachedIcon = new Icon(stream);
                    }
                }
                return cachedIcon;
            }
        }

        public static Image EmbeddedImage14
        {
            get
            {
                if (cachedImage14 == null)
                {
                    // Reads ImageData15, not ImageData14, because ImageData14 is taken by
                    // EmbeddedIcon.
                    using (MemoryStream stream = new MemoryStream(ImageData15))
                    {
                        Image image = Image.FromStream(stream);
                        // Same copy as the other image properties, taken before the stream is
                        // disposed.
                        cachedImage14 = new Bitmap(image, image.Size);
                    }
                }
                return cachedImage14;
            }
        }

        public static Image EmbeddedImage15
        {
            get
            {
                if (cachedImage15 == null)
                {
                    // Reads ImageData16, keeping the one-step shift introduced by the icon entry.
                    using (MemoryStream stream = new MemoryStream(ImageData16))
                    {
                        Image image = Image.FromStream(stream);
                        cachedImage15 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the shared EmbeddedImage15 instance, the last image in the set.
                return cachedImage15;
            }
        }
    }
}
