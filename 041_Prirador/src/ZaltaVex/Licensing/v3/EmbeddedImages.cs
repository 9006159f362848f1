/*
 * Decodes embedded byte arrays into shared GDI+ images and one icon the first time each is
 * requested, then keeps them in static fields. Each public property checks its private field, and
 * only when it is null wraps the matching byte array in a MemoryStream, decodes it and stores the
 * result, so later reads return the same object. Each image is copied into a new Bitmap before its
 * stream is disposed, because an Image read by Image.FromStream needs its stream kept open for its
 * lifetime. The icon is built directly from its stream instead.
 */
namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class EmbeddedImages {
        /// <summary>
        /// Cache slots, one per property. Null means the slot has not been decoded yet. A decode
        /// that throws leaves the slot null, so the next read of that property tries again.
        /// </summary>
        private static System.Drawing.Image image1;
        private static System.Drawing.Image image2;
        private static System.Drawing.Image image3;
        private static System.Drawing.Image image4;
        private static System.Drawing.Image image5;
        private static System.Drawing.Image image6;
        private static System.Drawing.Image image7;
        private static System.Drawing.Image image8;
        private static System.Drawing.Image image9;
        private static System.Drawing.Image image10;
        private static System.Drawing.Image image11;
        private static System.Drawing.Image image12;
        private static System.Drawing.Image image13;
        /// <summary>
        /// Holds an Icon rather than an Image and is filled from IconData without a Bitmap copy.
        /// </summary>
        private static System.Drawing.Icon appIcon;
        private static System.Drawing.Image image14;
        private static System.Drawing.Image image15;
        /// <summary>
        /// Encoded bytes behind each property, numbered the same way as the properties. Each array
        /// is read only while its property's cache slot is empty. A null array makes the
        /// MemoryStream constructor throw ArgumentNullException on that first read, and bytes that
        /// are not a readable image make Image.FromStream throw ArgumentException.
        /// </summary>
        internal static readonly byte[] ImageData1;
        internal static readonly byte[] ImageData2;
        internal static readonly byte[] ImageData3;
        internal static readonly byte[] ImageData4;
        internal static readonly byte[] ImageData5;
        internal static readonly byte[] ImageData6;
        internal static readonly byte[] ImageData7;
        internal static readonly byte[] ImageData8;
        internal static readonly byte[] ImageData9;
        internal static readonly byte[] ImageData10;
        internal static readonly byte[] ImageData11;
        internal static readonly byte[] ImageData12;
        internal static readonly byte[] ImageData13;
        /// <summary>
        /// Must hold data the Icon constructor accepts. Being readable by Image.FromStream is not
        /// enough for this one.
        /// </summary>
        internal static readonly byte[] IconData;
        internal static readonly byte[] ImageData14;
        internal static readonly byte[] ImageData15;
        /// <summary>
        /// Private so no instance can be made; every member is static.
        /// </summary>
        private EmbeddedImages() {
        }
        /// <summary>
        /// Pattern shared by every image property: decode once, copy, cache. On a first read of
        /// Image1, ImageData1 is decoded into a temporary Image, copied into a Bitmap of
        /// image.Size, and that Bitmap is stored. A second read skips the block and returns the
        /// same reference, so all callers share one object, and disposing it affects every later
        /// reader.
        /// </summary>
        public static System.Drawing.Image Image1 {
            get {
                if (image1 == null) {
                    // The using block disposes the stream after the Bitmap copy exists. The
                    // temporary Image is used only inside it.
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData1)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // Bitmap(image, size) draws the pixels into a new bitmap, so image1 no
                        // longer depends on the closed stream. Its pixel format is chosen by that
                        // constructor, not taken from the source.
                        image1 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                // Returns the cached Bitmap, not the temporary Image from FromStream.
                return image1;
            }
        }
        /// <summary>
        /// Same decode, copy and cache steps as Image1, from ImageData2 into image2.
        /// </summary>
        public static System.Drawing.Image Image2 {
            get {
                if (image2 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData2)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image2 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image2;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData3 into image3.
        /// </summary>
        public static System.Drawing.Image Image3 {
            get {
                if (image3 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData3)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image3 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image3;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData4 into image4. A failed decode here leaves image4
        /// null and affects no other slot.
        /// </summary>
        public static System.Drawing.Image Image4 {
            get {
                if (image4 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData4)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image4 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image4;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData5 into image5.
        /// </summary>
        public static System.Drawing.Image Image5 {
            get {
                if (image5 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData5)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image5 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image5;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData6 into image6.
        /// </summary>
        public static System.Drawing.Image Image6 {
            get {
                if (image6 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData6)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image6 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image6;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData7 into image7.
        /// </summary>
        public static System.Drawing.Image Image7 {
            get {
                if (image7 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData7)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image7 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image7;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData8 into image8.
        /// </summary>
        public static System.Drawing.Image Image8 {
            get {
                if (image8 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData8)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image8 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image8;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData9 into image9.
        /// </summary>
        public static System.Drawing.Image Image9 {
            get {
                if (image9 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData9)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image9 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image9;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData10 into image10.
        /// </summary>
        public static System.Drawing.Image Image10 {
            get {
                if (image10 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData10)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image10;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData11 into image11.
        /// </summary>
        public static System.Drawing.Image Image11 {
            get {
                if (image11 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData11)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image11;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData12 into image12.
        /// </summary>
        public static System.Drawing.Image Image12 {
            get {
                if (image12 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData12)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image12;
            }
        }
        /// <summary>
        /// Same steps as Image1, from ImageData13 into image13.
        /// </summary>
        public static System.Drawing.Image Image13 {
            get {
                if (image13 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData13)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image13;
            }
        }
        /// <summary>
        /// Unlike the image properties, this builds the Icon directly from the stream with no
        /// intermediate Image and no Bitmap copy. The stream is disposed as soon as the constructor
        /// returns.
        /// </summary>
        public static System.Drawing.Icon AppIcon {
            get {
                if (appIcon == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(IconData)) {
                        // If IconData is not valid icon data, the constructor throws, appIcon
                        // stays null, and the next read tries again.
                        appIcon = new System.Drawing.Icon(stream);
                    }
                }
                return appIcon;
            }
        }
        /// <summary>
        /// Uses the image pattern even though it is declared after AppIcon. Declaration order does
        /// not change how any slot is filled.
        /// </summary>
        public static System.Drawing.Image Image14 {
            get {
                if (image14 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData14)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image14 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image14;
            }
        }
        /// <summary>
        /// Last image property, using the same steps as Image1, from ImageData15 into image15.
        /// </summary>
        public static System.Drawing.Image Image15 {
            get {
                if (image15 == null) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData15)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        image15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return image15;
            }
        }
    }
}
