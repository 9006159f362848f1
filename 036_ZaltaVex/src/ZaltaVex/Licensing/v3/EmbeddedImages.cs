/*
 * Turns byte arrays held in static fields into System.Drawing images and one icon, decoding each
 * one only when it is first read. Each property checks its private cache field. While that field
 * is null, the property wraps the matching byte array in a MemoryStream, decodes it, stores the
 * result and returns it. Later reads skip decoding and return that same object. The byte arrays
 * must hold readable image or icon data by the time a property is first read.
 */
using System.IO;
using Bitmap = System.Drawing.Bitmap;
using Icon = System.Drawing.Icon;
using Image = System.Drawing.Image;

namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class EmbeddedImages {
        /// <summary>
        /// Cache fields for Image01 through Image13; each stays null until its property is first
        /// read, then holds the decoded copy that every later read returns.
        /// </summary>
        private static Image image01, image02, image03, image04, image05, image06, image07, image08, image09, image10, image11, image12, image13;

        /// <summary>
        /// Cache for AppIcon, filled from IconData on first read.
        /// </summary>
        private static Icon appIcon;

        /// <summary>
        /// Cache for Image14, paired with ImageData14; null means it has not been decoded yet.
        /// </summary>
        private static Image image14;

        private static Image image15;

        /// <summary>
        /// Encoded bytes for Image01; each ImageDataNN feeds the property with the same number. A
        /// null array makes the MemoryStream constructor throw ArgumentNullException, and bytes
        /// that GDI+ cannot decode make Image.FromStream throw ArgumentException.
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
        /// Encoded icon bytes, read by AppIcon through the Icon stream constructor rather than
        /// Image.FromStream.
        /// </summary>
        internal static readonly byte[] IconData;

        internal static readonly byte[] ImageData14;

        internal static readonly byte[] ImageData15;

        /// <summary>
        /// Private so no instance can be made; every member is static.
        /// </summary>
        private EmbeddedImages()
        {
        }

        /// <summary>
        /// Same pattern as each Image property below: the first read decodes and caches, and every
        /// caller gets the same Image instance, so a caller that disposes it would leave a disposed
        /// object for all later readers.
        /// </summary>
        public static Image Image01 {
            get {
                if (image01 == null) {
                    // The stream lives only for this block; if decoding throws, image01 stays null
                    // and the next read tries again.
                    using (MemoryStream ms = new MemoryStream(ImageData01)) {
                        // An Image from FromStream can keep reading its stream, which GDI+
                        // requires to stay open for that image's lifetime, so this object is not
                        // the one cached.
                        Image image = Image.FromStream(ms);
                        // Copying into a new Bitmap of the same size gives pixel data that no
                        // longer depends on the stream, so disposing the MemoryStream at the end
                        // of the using block leaves the cached image usable. For example, a 32 by
                        // 16 source yields a 32 by 16 Bitmap with no scaling.
                        image01 = new Bitmap(image, image.Size);
                    }
                }
                // Non-null from the first successful read onward.
                return image01;
            }
        }

        public static Image Image02 {
            get {
                if (image02 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData02)) {
                        Image image = Image.FromStream(ms);
                        image02 = new Bitmap(image, image.Size);
                    }
                }
                return image02;
            }
        }

        public static Image Image03 {
            get {
                if (image03 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData03)) {
                        Image image = Image.FromStream(ms);
                        image03 = new Bitmap(image, image.Size);
                    }
                }
                return image03;
            }
        }

        public static Image Image04 {
            get {
                if (image04 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData04)) {
                        Image image = Image.FromStream(ms);
                        image04 = new Bitmap(image, image.Size);
                    }
                }
                return image04;
            }
        }

        public static Image Image05 {
            get {
                if (image05 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData05)) {
                        Image image = Image.FromStream(ms);
                        image05 = new Bitmap(image, image.Size);
                    }
                }
                return image05;
            }
        }

        public static Image Image06 {
            get {
                if (image06 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData06)) {
                        Image image = Image.FromStream(ms);
                        image06 = new Bitmap(image, image.Size);
                    }
                }
                return image06;
            }
        }

        public static Image Image07 {
            get {
                if (image07 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData07)) {
                        Image image = Image.FromStream(ms);
                        image07 = new Bitmap(image, image.Size);
                    }
                }
                return image07;
            }
        }

        public static Image Image08 {
            get {
                if (image08 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData08)) {
                        Image image = Image.FromStream(ms);
                        image08 = new Bitmap(image, image.Size);
                    }
                }
                return image08;
            }
        }

        public static Image Image09 {
            get {
                if (image09 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData09)) {
                        Image image = Image.FromStream(ms);
                        image09 = new Bitmap(image, image.Size);
                    }
                }
                return image09;
            }
        }

        public static Image Image10 {
            get {
                if (image10 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData10)) {
                        Image image = Image.FromStream(ms);
                        image10 = new Bitmap(image, image.Size);
                    }
                }
                return image10;
            }
        }

        public static Image Image11 {
            get {
                if (image11 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData11)) {
                        Image image = Image.FromStream(ms);
                        image11 = new Bitmap(image, image.Size);
                    }
                }
                return image11;
            }
        }

        public static Image Image12 {
            get {
                if (image12 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData12)) {
                        Image image = Image.FromStream(ms);
                        image12 = new Bitmap(image, image.Size);
                    }
                }
                return image12;
            }
        }

        public static Image Image13 {
            get {
                if (image13 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData13)) {
                        Image image = Image.FromStream(ms);
                        image13 = new Bitmap(image, image.Size);
                    }
                }
                return image13;
            }
        }

        /// <summary>
        /// Unlike the Image properties, no Bitmap copy is made; the icon is built directly from the
        /// stream over IconData.
        /// </summary>
        public static Icon AppIcon {
            get {
                if (appIcon == null) {
                    using (MemoryStream ms = new MemoryStream(IconData)) {
                        // The using block disposes the stream once the icon is built, and the
                        // cached icon is what every later read returns.
                        appIcon = new Icon(ms);
                    }
                }
                return appIcon;
            }
        }

        /// <summary>
        /// Image14 follows the same decode-once-and-copy pattern as Image01, reading ImageData14.
        /// </summary>
        public static Image Image14 {
            get {
                if (image14 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData14)) {
                        Image image = Image.FromStream(ms);
                        image14 = new Bitmap(image, image.Size);
                    }
                }
                return image14;
            }
        }

        /// <summary>
        /// Like the others, this throws on first read if ImageData15 is null or cannot be decoded,
        /// and caches nothing in that case, so the next read decodes again.
        /// </summary>
        public static Image Image15 {
            get {
                if (image15 == null) {
                    using (MemoryStream ms = new MemoryStream(ImageData15)) {
                        Image image = Image.FromStream(ms);
                        image15 = new Bitmap(image, image.Size);
                    }
                }
                return image15;
            }
        }
    }
}
