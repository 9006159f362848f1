/*
 * Turns embedded image bytes into cached System.Drawing objects on demand. Each byte array pairs
 * with one private static field and one public getter. The first read of a getter decodes its
 * array through a MemoryStream, stores the result in the field and returns it. Later reads return
 * that same stored object without decoding again. Fifteen slots produce Image objects copied into
 * Bitmaps, while the AppIcon slot produces an Icon, and no instance is ever needed since every
 * member is static.
 */
using System.Drawing;
using System.IO;

namespace ZaltaVex.Licensing.Artwork {
    internal sealed partial class LicenseImages {
        /// <summary>
        /// Cache for PreviewImage01. It stays null until that getter first runs, then holds the one
        /// Bitmap handed to every caller, so a caller that disposes it breaks the image for all
        /// later reads.
        /// </summary>
        private static global::System.Drawing.Image previewImage01;

        private static global::System.Drawing.Image previewImage02;

        private static global::System.Drawing.Image previewImage03;

        private static global::System.Drawing.Image previewImage04;

        private static global::System.Drawing.Image previewImage05;

        private static global::System.Drawing.Image previewImage06;

        private static global::System.Drawing.Image previewImage07;

        private static global::System.Drawing.Image previewImage08;

        private static global::System.Drawing.Image previewImage09;

        private static global::System.Drawing.Image previewImage10;

        private static global::System.Drawing.Image previewImage11;

        private static global::System.Drawing.Image previewImage12;

        private static global::System.Drawing.Image previewImage13;

        /// <summary>
        /// The only Icon-typed cache slot, filled by AppIcon rather than by the Image-to-Bitmap
        /// copy the other slots use.
        /// </summary>
        private static global::System.Drawing.Icon appIcon;

        private static global::System.Drawing.Image previewImage15;

        private static global::System.Drawing.Image previewImage16;

        /// <summary>
        /// Encoded image bytes read by PreviewImage01. Readonly stops the reference from being
        /// replaced after type initialization but does not stop the bytes from changing. The getter
        /// decodes whatever the array holds at first access, and a null array makes the
        /// MemoryStream constructor throw ArgumentNullException.
        /// </summary>
        internal static readonly byte[] PreviewData01;

        internal static readonly byte[] PreviewData02;

        internal static readonly byte[] PreviewData03;

        internal static readonly byte[] PreviewData04;

        internal static readonly byte[] PreviewData05;

        internal static readonly byte[] PreviewData06;

        internal static readonly byte[] PreviewData07;

        internal static readonly byte[] PreviewData08;

        internal static readonly byte[] PreviewData09;

        internal static readonly byte[] PreviewData10;

        internal static readonly byte[] PreviewData11;

        internal static readonly byte[] PreviewData12;

        internal static readonly byte[] PreviewData13;

        /// <summary>
        /// Bytes for AppIcon must be in a format the Icon constructor accepts, which is narrower
        /// than the image formats Image.FromStream can read for the other arrays.
        /// </summary>
        internal static readonly byte[] AppIconData;

        internal static readonly byte[] PreviewData15;

        internal static readonly byte[] PreviewData16;

        /// <summary>
        /// The private constructor keeps the class from being instantiated, so everything is
        /// reached through the static members.
        /// </summary>
        private LicenseImages() {
        }

        /// <summary>
        /// Decodes PreviewData01 once and serves the cached Bitmap afterwards. Every other Image
        /// getter below repeats this exact sequence with its own array and field.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage01 {
            get {
                // The null check makes the decode happen once, because after the field is set the
                // branch is skipped and no stream is opened again. If decoding throws, the field
                // stays null and the next read tries again.
                if (previewImage01 == null) {
                    // The stream wraps the array in memory and is disposed at the end of the
                    // block, which is only correct because the next steps leave nothing depending
                    // on it.
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData01)) {
                        // Image.FromStream detects the format from the bytes themselves. Data it
                        // cannot decode throws ArgumentException, which leaves the cache empty.
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        // GDI+ keeps reading from the source stream for the lifetime of an image
                        // made by FromStream, so the image is redrawn into a new Bitmap before the
                        // using block disposes the stream. Passing image.Size keeps the
                        // dimensions, so a 48x32 source yields a 48x32 copy with no scaling.
                        previewImage01 = new Bitmap(image, image.Size);
                    }
                }
                // Returns the same object on every call after the first.
                return previewImage01;
            }
        }

        /// <summary>
        /// Same decode-once copy as PreviewImage01, reading PreviewData02 into previewImage02.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage02 {
            get {
                if (previewImage02 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData02)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage02 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage02;
            }
        }

        public static global::System.Drawing.Image PreviewImage03 {
            get {
                if (previewImage03 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData03)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage03 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage03;
            }
        }

        /// <summary>
        /// Same pattern, reading PreviewData04 into previewImage04.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage04 {
            get {
                if (previewImage04 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData04)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage04 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage04;
            }
        }

        public static global::System.Drawing.Image PreviewImage05 {
            get {
                if (previewImage05 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData05)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage05 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage05;
            }
        }

        public static global::System.Drawing.Image PreviewImage06 {
            get {
                if (previewImage06 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData06)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage06 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage06;
            }
        }

        /// <summary>
        /// Same pattern, reading PreviewData07 into previewImage07.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage07 {
            get {
                if (previewImage07 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData07)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage07 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage07;
            }
        }

        public static global::System.Drawing.Image PreviewImage08 {
            get {
                if (previewImage08 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData08)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage08 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage08;
            }
        }

        public static global::System.Drawing.Image PreviewImage09 {
            get {
                if (previewImage09 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData09)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage09 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage09;
            }
        }

        /// <summary>
        /// Same pattern, reading PreviewData10 into previewImage10.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage10 {
            get {
                if (previewImage10 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData10)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage10 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage10;
            }
        }

        public static global::System.Drawing.Image PreviewImage11 {
            get {
                if (previewImage11 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData11)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage11 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage11;
            }
        }

        public static global::System.Drawing.Image PreviewImage12 {
            get {
                if (previewImage12 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData12)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage12 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage12;
            }
        }

        /// <summary>
        /// Same pattern, reading PreviewData13 into previewImage13.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage13 {
            get {
                if (previewImage13 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData13)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage13 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage13;
            }
        }

        /// <summary>
        /// Builds an Icon directly instead of a Bitmap copy, so callers receive the
        /// System.Drawing.Icon type rather than an Image.
        /// </summary>
        public static global::System.Drawing.Icon AppIcon {
            get {
                // As with the image getters, a failed construction leaves appIcon null and the
                // next read retries.
                if (appIcon == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(AppIconData)) {
                        // The Icon constructor reads the stream while constructing, which lets the
                        // using block dispose it right away. Bytes that are not valid icon data
                        // throw here.
                        appIcon = new global::System.Drawing.Icon(stream);
                    }
                }
                return appIcon;
            }
        }

        /// <summary>
        /// Same decode-once copy as the earlier image getters, reading PreviewData15 into
        /// previewImage15.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage15 {
            get {
                if (previewImage15 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData15)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage15 = new Bitmap(image, image.Size);
                    }
                }
                return previewImage15;
            }
        }

        /// <summary>
        /// Same decode-once copy, reading PreviewData16 into previewImage16.
        /// </summary>
        public static global::System.Drawing.Image PreviewImage16 {
            get {
                if (previewImage16 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PreviewData16)) {
                        global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                        previewImage16 = new Bitmap(image, image.Size);
                    }
                }
                // Like the other getters, this hands back the shared cached Bitmap rather than a
                // fresh copy. Callers that need to modify or dispose an image should clone it
                // first.
                return previewImage16;
            }
        }
    }
}
