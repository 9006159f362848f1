/*
 * Decodes embedded image and icon bytes into drawing objects on first access and keeps them in
 * static caches for reuse. Each public property checks its cache field, fills it on first read by
 * decoding the matching byte array, and returns the same instance from then on. Bitmaps are
 * decoded through one shared helper, while the icon is built directly from its own stream.
 */
namespace ZaltaVex.Licensing.v3 {
    using System.Drawing;
    using System.IO;

    internal sealed partial class ImageResources {
        /// <summary>
        /// Cache fields stay null until their property is first read; after that, each property
        /// returns the object stored here instead of decoding again.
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
        /// Typed as Icon rather than Image, because icon data is handed to the Icon constructor and
        /// not to the bitmap helper.
        /// </summary>
        private static Icon icon;
        private static Image image15;
        private static Image image16;

        /// <summary>
        /// Encoded source bytes, one array per property. They are only read here, and a null array
        /// makes the MemoryStream constructor throw on the first read of its property.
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
        internal static readonly byte[] IconData;
        internal static readonly byte[] ImageData15;
        internal static readonly byte[] ImageData16;

        /// <summary>
        /// With a private constructor, no instances can be made, so every member is reached through
        /// the type itself.
        /// </summary>
        private ImageResources() {
        }

        /// <summary>
        /// Decodes bytes and returns a copy that does not depend on the stream. An image from
        /// Image.FromStream needs its stream to stay open, so copying it into a new Bitmap lets the
        /// using block dispose the stream safely.
        /// </summary>
        private static Image LoadBitmap(byte[] data) {
            using (MemoryStream stream = new MemoryStream(data)) {
                // Bytes that are empty or not a supported image format make FromStream throw. The
                // exception passes up through the property, the cache stays null, and the next
                // read tries again.
                Image source = Image.FromStream(stream);
                // Keeps the source dimensions, so a 48x48 source gives a 48x48 copy instead of a
                // resized image.
                return new Bitmap(source, source.Size);
            }
        }

        public static Image EmbeddedBitmap01 {
            get {
                // A null check alone decides whether to decode, so a failed load leaves the field
                // null and is retried on the next read.
                if (image01 == null) {
                    image01 = LoadBitmap(ImageData01);
                }
                return image01;
            }
        }

        public static Image EmbeddedBitmap02 {
            get {
                if (image02 == null) {
                    image02 = LoadBitmap(ImageData02);
                }
                return image02;
            }
        }

        public static Image EmbeddedBitmap03 {
            get {
                if (image03 == null) {
                    image03 = LoadBitmap(ImageData03);
                }
                return image03;
            }
        }

        public static Image EmbeddedBitmap04 {
            get {
                if (image04 == null) {
                    image04 = LoadBitmap(ImageData04);
                }
                return image04;
            }
        }

        public static Image EmbeddedBitmap05 {
            get {
                if (image05 == null) {
                    image05 = LoadBitmap(ImageData05);
                }
                return image05;
            }
        }

        public static Image EmbeddedBitmap06 {
            get {
                if (image06 == null) {
                    image06 = LoadBitmap(ImageData06);
                }
                return image06;
            }
        }

        public static Image EmbeddedBitmap07 {
            get {
                if (image07 == null) {
                    image07 = LoadBitmap(ImageData07);
                }
                return image07;
            }
        }

        public static Image EmbeddedBitmap08 {
            get {
                if (image08 == null) {
                    image08 = LoadBitmap(ImageData08);
                }
                return image08;
            }
        }

        public static Image EmbeddedBitmap09 {
            get {
                if (image09 == null) {
                    image09 = LoadBitmap(ImageData09);
                }
                return image09;
            }
        }

        public static Image EmbeddedBitmap10 {
            get {
                if (image10 == null) {
                    image10 = LoadBitmap(ImageData10);
                }
                return image10;
            }
        }

        public static Image EmbeddedBitmap11 {
            get {
                if (image11 == null) {
                    image11 = LoadBitmap(ImageData11);
                }
                return image11;
            }
        }

        public static Image EmbeddedBitmap12 {
            get {
                if (image12 == null) {
                    image12 = LoadBitmap(ImageData12);
                }
                return image12;
            }
        }

        public static Image EmbeddedBitmap13 {
            get {
                if (image13 == null) {
                    image13 = LoadBitmap(ImageData13);
                }
                return image13;
            }
        }

        public static Icon EmbeddedIcon {
            get {
                if (icon == null) {
                    // The icon is built straight from the stream without the bitmap copy step, and
                    // the stream is disposed as soon as the constructor returns.
                    using (MemoryStream stream = new MemoryStream(IconData)) {
                        icon = new Icon(stream);
                    }
                }
                return icon;
            }
        }

        public static Image EmbeddedBitmap15 {
            get {
                if (image15 == null) {
                    image15 = LoadBitmap(ImageData15);
                }
                return image15;
            }
        }

        public static Image EmbeddedBitmap16 {
            get {
                if (image16 == null) {
                    // Same lazy pattern as the other bitmaps: ImageData16 is decoded once and
                    // later reads return the cached image16.
                    image16 = LoadBitmap(ImageData16);
                }
                return image16;
            }
        }
    }
}
