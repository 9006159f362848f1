/*
 * Turns byte arrays held in static readonly fields into lazily built System.Drawing images and one
 * icon, exposed as static read-only properties. Each property checks its private cache field, and
 * only while that field is null wraps the matching byte array in a MemoryStream, decodes it and
 * stores the result, so later reads return the stored object. Byte arrays and cache fields pair up
 * by number, with IconData feeding AppIcon. Nothing in the class resets a cache, and no instance
 * is ever created.
 */
namespace ZaltaVex.Licensing.v3
{
    using System.Drawing;
    using System.IO;

    internal sealed partial class EmbeddedImages
    {
        /// <summary>
        /// Cache for Image01; null until that property is first read, then holds the decoded
        /// bitmap, since nothing in this class sets it back to null.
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
        /// Cache for AppIcon; it holds an Icon rather than an Image because IconData goes to the
        /// Icon constructor instead of Image.FromStream.
        /// </summary>
        private static Icon appIcon;
        private static Image image14;
        private static Image image15;
        /// <summary>
        /// Encoded bytes for the matching numbered property; being static readonly, they can only
        /// be assigned during type initialisation, and a property decodes them whenever its cache
        /// is still null.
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
        /// Bytes for AppIcon; they are handed to the Icon constructor, so they must be in a form
        /// Icon accepts, not just any format Image.FromStream can read.
        /// </summary>
        internal static readonly byte[] IconData;
        internal static readonly byte[] ImageData14;
        internal static readonly byte[] ImageData15;

        /// <summary>
        /// Private constructor keeps the class from being instantiated; every member is static and
        /// reached through the type name.
        /// </summary>
        private EmbeddedImages() {}

        /// <summary>
        /// Returns the bitmap decoded from ImageData01, building it on first access; the same
        /// object goes to every caller, so disposing or drawing on it changes what later callers
        /// get.
        /// </summary>
        public static Image Image01
        {
            get
            {
                // A null cache is the only trigger for decoding, so the stream and GDI+ work run
                // on the first read and are skipped afterwards.
                if (image01 == null) {
                    // The stream wraps ImageData01 and is disposed when the block ends, right
                    // after the copy below; a null array makes the MemoryStream constructor throw,
                    // leaving the cache null so the next read tries again.
                    using (MemoryStream stream = new MemoryStream(ImageData01)) {
                        // Image.FromStream needs its stream to stay open while the image is in
                        // use, so this decoded image serves only as the source for the copy.
                        Image image = Image.FromStream(stream);
                        // Copying into a new Bitmap of the same size gives pixels that no longer
                        // depend on the stream, which lets the using block dispose it; a 48 by 48
                        // source, for example, yields a 48 by 48 cached bitmap.
                        image01 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the cached instance whether it was just built or stored by an earlier
                // read.
                return image01;
            }
        }

        /// <summary>
        /// Image02 through Image13 repeat the Image01 steps with their own numbered byte array and
        /// cache field, so a change to the decoding has to be made in each getter separately.
        /// </summary>
        public static Image Image02
        {
            get
            {
                if (image02 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData02)) {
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
                if (image03 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData03)) {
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
                if (image04 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData04)) {
                        Image image = Image.FromStream(stream);
                        image04 = new Bitmap(image, image.Size);
                    }
                }
                return image04;
            }
        }

        public static Image Image05
        {
            get
            {
                if (image05 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData05)) {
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
                if (image06 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData06)) {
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
                if (image07 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData07)) {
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
                if (image08 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData08)) {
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
                if (image09 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData09)) {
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
                if (image10 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData10)) {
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
                if (image11 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData11)) {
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
                if (image12 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData12)) {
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
                if (image13 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData13)) {
                        Image image = Image.FromStream(stream);
                        image13 = new Bitmap(image, image.Size);
                    }
                }
                return image13;
            }
        }

        /// <summary>
        /// Returns the icon built from IconData, cached in appIcon after the first read and shared
        /// by every caller just like the images.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (appIcon == null) {
                    using (MemoryStream stream = new MemoryStream(IconData)) {
                        // Unlike the image getters, the Icon is built straight from the stream
                        // with no Bitmap copy, and the stream is disposed as soon as construction
                        // returns.
                        appIcon = new Icon(stream);
                    }
                }
                return appIcon;
            }
        }

        /// <summary>
        /// Though declared after AppIcon, Image14 reads ImageData14 into image14 with the same
        /// decode, copy and cache steps as Image01.
        /// </summary>
        public static Image Image14
        {
            get
            {
                if (image14 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData14)) {
                        Image image = Image.FromStream(stream);
                        image14 = new Bitmap(image, image.Size);
                    }
                }
                return image14;
            }
        }

        /// <summary>
        /// Image15 matches Image14 except for its field pair, ImageData15 and image15.
        /// </summary>
        public static Image Image15
        {
            get
            {
                if (image15 == null) {
                    using (MemoryStream stream = new MemoryStream(ImageData15)) {
                        Image image = Image.FromStream(stream);
                        image15 = new Bitmap(image, image.Size);
                    }
                }
                return image15;
            }
        }
    }
}
