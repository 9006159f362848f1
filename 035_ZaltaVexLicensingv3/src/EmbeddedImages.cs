/*
 * Turns byte arrays held in static fields into fifteen cached System.Drawing images and one icon,
 * each exposed through a static read-only property. Every getter follows the same path: on first
 * access it wraps its byte array in a MemoryStream, decodes it, stores the result in a matching
 * private field, and returns that field on every later call. Image getters copy the decoded
 * picture into a new Bitmap before the stream closes, while the icon getter builds an Icon
 * straight from its stream. No getter reads another's state, so the properties can be used in any
 * order.
 */
namespace ZaltaVex.Licensing.v3 {
    using System.Drawing;
    using System.IO;

    public sealed partial class EmbeddedImages {

        /// <summary>
        /// Cache for EmbeddedImage1; it stays null until the first read of that property succeeds,
        /// and every other image field and the icon field play the same role for the property with
        /// the matching number.
        /// </summary>
        private static Image image1;

        private static Image image2;

        private static Image image3;

        private static Image image4;

        private static Image image5;

        private static Image image6;

        private static Image image7;

        private static Image image8;

        private static Image image9;

        private static Image image10;

        private static Image image11;

        private static Image image12;

        private static Image image13;

        /// <summary>
        /// Cache for EmbeddedIcon, filled from iconData without the Bitmap copy the image getters
        /// make.
        /// </summary>
        private static Icon icon;

        private static Image image14;

        private static Image image15;

        /// <summary>
        /// Encoded bytes read by EmbeddedImage1; each imageDataN field feeds the property with the
        /// same number, and a null array makes the MemoryStream constructor throw
        /// ArgumentNullException on the first read of that property.
        /// </summary>
        internal static readonly byte[] imageData1;

        internal static readonly byte[] imageData2;

        internal static readonly byte[] imageData3;

        internal static readonly byte[] imageData4;

        internal static readonly byte[] imageData5;

        internal static readonly byte[] imageData6;

        internal static readonly byte[] imageData7;

        internal static readonly byte[] imageData8;

        internal static readonly byte[] imageData9;

        internal static readonly byte[] imageData10;

        internal static readonly byte[] imageData11;

        internal static readonly byte[] imageData12;

        internal static readonly byte[] imageData13;

        /// <summary>
        /// Encoded icon bytes, the only array given to the Icon constructor instead of
        /// Image.FromStream.
        /// </summary>
        internal static readonly byte[] iconData;

        internal static readonly byte[] imageData14;

        internal static readonly byte[] imageData15;

        /// <summary>
        /// Private so no instance can be created; every member is static.
        /// </summary>
        private EmbeddedImages() {
        }

        public static Image EmbeddedImage1 {
            get {
                // A null field means either no read yet or an earlier decode that threw, so a
                // failed read is attempted again on the next call rather than remembered.
                if (image1 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData1)) {
                        // GDI+ needs the stream behind an image from FromStream to stay open while
                        // that image is in use, so this decoded image is kept only long enough to
                        // be copied.
                        Image source = Image.FromStream(stream);
                        // Drawing into a new Bitmap of the source's own size copies the pixels
                        // into memory the Bitmap owns, with no scaling: a 32 by 16 source gives a
                        // 32 by 16 result, which stays usable after the using block disposes the
                        // stream.
                        image1 = new Bitmap(source, source.Size);
                    }
                }
                // Later reads return this same instance, so all callers share one object and
                // disposing it affects every other user of the property.
                return image1;
            }
        }

        public static Image EmbeddedImage2 {
            get {
                // Same decode-and-copy step as EmbeddedImage1, keyed on image2 and imageData2.
                if (image2 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData2)) {
                        Image source = Image.FromStream(stream);
                        image2 = new Bitmap(source, source.Size);
                    }
                }
                return image2;
            }
        }

        public static Image EmbeddedImage3 {
            get {
                if (image3 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData3)) {
                        Image source = Image.FromStream(stream);
                        image3 = new Bitmap(source, source.Size);
                    }
                }
                return image3;
            }
        }

        public static Image EmbeddedImage4 {
            get {
                if (image4 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData4)) {
                        Image source = Image.FromStream(stream);
                        image4 = new Bitmap(source, source.Size);
                    }
                }
                return image4;
            }
        }

        public static Image EmbeddedImage5 {
            get {
                // Bytes that Image.FromStream cannot decode make it throw, which leaves image5
                // null, as with every image getter.
                if (image5 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData5)) {
                        Image source = Image.FromStream(stream);
                        image5 = new Bitmap(source, source.Size);
                    }
                }
                return image5;
            }
        }

        public static Image EmbeddedImage6 {
            get {
                if (image6 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData6)) {
                        Image source = Image.FromStream(stream);
                        image6 = new Bitmap(source, source.Size);
                    }
                }
                return image6;
            }
        }

        public static Image EmbeddedImage7 {
            get {
                if (image7 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData7)) {
                        Image source = Image.FromStream(stream);
                        image7 = new Bitmap(source, source.Size);
                    }
                }
                return image7;
            }
        }

        public static Image EmbeddedImage8 {
            get {
                if (image8 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData8)) {
                        Image source = Image.FromStream(stream);
                        image8 = new Bitmap(source, source.Size);
                    }
                }
                return image8;
            }
        }

        public static Image EmbeddedImage9 {
            get {
                if (image9 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData9)) {
                        Image source = Image.FromStream(stream);
                        image9 = new Bitmap(source, source.Size);
                    }
                }
                return image9;
            }
        }

        public static Image EmbeddedImage10 {
            get {
                // The field check, decode and copy are repeated per property; changing the
                // approach means changing all fifteen image getters and the icon getter.
                if (image10 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData10)) {
                        Image source = Image.FromStream(stream);
                        image10 = new Bitmap(source, source.Size);
                    }
                }
                return image10;
            }
        }

        public static Image EmbeddedImage11 {
            get {
                if (image11 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData11)) {
                        Image source = Image.FromStream(stream);
                        image11 = new Bitmap(source, source.Size);
                    }
                }
                return image11;
            }
        }

        public static Image EmbeddedImage12 {
            get {
                if (image12 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData12)) {
                        Image source = Image.FromStream(stream);
                        image12 = new Bitmap(source, source.Size);
                    }
                }
                return image12;
            }
        }

        public static Image EmbeddedImage13 {
            get {
                if (image13 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData13)) {
                        Image source = Image.FromStream(stream);
                        image13 = new Bitmap(source, source.Size);
                    }
                }
                return image13;
            }
        }

        public static Icon EmbeddedIcon {
            get {
                // The icon gets the same null check and one-time build as the images.
                if (icon == null) {
                    using (MemoryStream stream = new MemoryStream(iconData)) {
                        // The icon is constructed directly from the stream, with no intermediate
                        // Image or Bitmap copy.
                        icon = new Icon(stream);
                    }
                }
                return icon;
            }
        }

        public static Image EmbeddedImage14 {
            get {
                // Same lazy decode-and-copy path, keyed on image14 and imageData14.
                if (image14 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData14)) {
                        Image source = Image.FromStream(stream);
                        image14 = new Bitmap(source, source.Size);
                    }
                }
                return image14;
            }
        }

        public static Image EmbeddedImage15 {
            get {
                if (image15 == null) {
                    using (MemoryStream stream = new MemoryStream(imageData15)) {
                        Image source = Image.FromStream(stream);
                        // The last image getter, matching the others step for step: decode
                        // imageData15, copy it at its own size, and cache it in image15.
                        image15 = new Bitmap(source, source.Size);
                    }
                }
                return image15;
            }
        }
    }
}
