/*
 * Turns encoded picture bytes held in static arrays into System.Drawing objects on first request,
 * caching each one in a matching private field. Each image property follows the same path: it
 * wraps its byte array in a MemoryStream, decodes it with Image.FromStream, copies the result into
 * a new Bitmap of the same size, and stores that copy. The icon property instead builds an Icon
 * straight from its stream. A cache field is written only while it is null and is never cleared,
 * so every later read returns the same object.
 */
namespace ZaltaVex.Licensing.v3
{
    
    
    internal sealed partial class EmbeddedImages {
        /// <summary>
        /// Cache for Image01. It stays null until that property is first read, then keeps the
        /// copied Bitmap from then on.
        /// </summary>
        private static global::System.Drawing.Image image01;
        
        /// <summary>
        /// Encoded bytes behind Image01. Being readonly fixes only the array reference to static
        /// initialization; the array's contents can still be changed.
        /// </summary>
        internal static readonly byte[] ImageData01;
        
        private static global::System.Drawing.Image image02;
        
        internal static readonly byte[] ImageData02;
        
        private static global::System.Drawing.Image image03;
        
        internal static readonly byte[] ImageData03;
        
        private static global::System.Drawing.Image image04;
        
        internal static readonly byte[] ImageData04;
        
        private static global::System.Drawing.Image image05;
        
        internal static readonly byte[] ImageData05;
        
        private static global::System.Drawing.Image image06;
        
        internal static readonly byte[] ImageData06;
        
        private static global::System.Drawing.Image image07;
        
        internal static readonly byte[] ImageData07;
        
        private static global::System.Drawing.Image image08;
        
        internal static readonly byte[] ImageData08;
        
        private static global::System.Drawing.Image image09;
        
        internal static readonly byte[] ImageData09;
        
        private static global::System.Drawing.Image image10;
        
        internal static readonly byte[] ImageData10;
        
        private static global::System.Drawing.Image image11;
        
        internal static readonly byte[] ImageData11;
        
        private static global::System.Drawing.Image image12;
        
        internal static readonly byte[] ImageData12;
        
        private static global::System.Drawing.Image image13;
        
        internal static readonly byte[] ImageData13;
        
        /// <summary>
        /// Cache for AppIcon. It holds an Icon rather than an Image, so it is filled by a different
        /// path from the other cache fields.
        /// </summary>
        private static global::System.Drawing.Icon appIcon;
        
        /// <summary>
        /// These bytes must be in a format the Icon constructor accepts; a general image format
        /// decoded by Image.FromStream is not enough here.
        /// </summary>
        internal static readonly byte[] IconData;
        
        private static global::System.Drawing.Image image15;
        
        internal static readonly byte[] ImageData15;
        
        private static global::System.Drawing.Image image16;
        
        internal static readonly byte[] ImageData16;
        
        /// <summary>
        /// Private and empty so the class cannot be instantiated; all members are static.
        /// </summary>
        private EmbeddedImages() {
        }
        
        public static global::System.Drawing.Image Image01 {
            get {
                // The decode runs only while the cache is null, so any read after the first
                // successful one skips straight to the return.
                if ((image01 == null)) {
                    // MemoryStream wraps the existing array without copying it. A null ImageData01
                    // makes this constructor throw ArgumentNullException.
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData01)) {
                        // Image.FromStream needs its stream to stay open for as long as the
                        // decoded image is used, but this stream is disposed when the using block
                        // ends.
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        // Drawing the decoded image into a fresh Bitmap at tmpImage.Size gives a
                        // copy with the same width and height that no longer depends on the
                        // stream, so it stays usable after disposal. For example, a 16 by 16
                        // source yields a 16 by 16 cached Bitmap with no scaling.
                        image01 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                // Returns the shared cached instance, not a copy. A caller that disposes it leaves
                // a disposed object in the cache for every later reader.
                return image01;
            }
        }
        
        public static global::System.Drawing.Image Image02 {
            get {
                if ((image02 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData02)) {
                        // If the bytes are not a format GDI+ can decode, FromStream throws
                        // ArgumentException. In that case image02 stays null, and the next read
                        // attempts the decode again.
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image02 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image02;
            }
        }
        
        /// <summary>
        /// Same lazy decode-and-copy path as Image01, reading ImageData03 into image03.
        /// </summary>
        public static global::System.Drawing.Image Image03 {
            get {
                if ((image03 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData03)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image03 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image03;
            }
        }
        
        public static global::System.Drawing.Image Image04 {
            get {
                if ((image04 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData04)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image04 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image04;
            }
        }
        
        public static global::System.Drawing.Image Image05 {
            get {
                if ((image05 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData05)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        // The cache is assigned only after the copy succeeds, so an exception in
                        // decoding or copying never leaves a half-built image in image05.
                        image05 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image05;
            }
        }
        
        public static global::System.Drawing.Image Image06 {
            get {
                if ((image06 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData06)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image06 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image06;
            }
        }
        
        public static global::System.Drawing.Image Image07 {
            get {
                if ((image07 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData07)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image07 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image07;
            }
        }
        
        public static global::System.Drawing.Image Image08 {
            get {
                if ((image08 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData08)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image08 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image08;
            }
        }
        
        public static global::System.Drawing.Image Image09 {
            get {
                if ((image09 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData09)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image09 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image09;
            }
        }
        
        public static global::System.Drawing.Image Image10 {
            get {
                if ((image10 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData10)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image10 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image10;
            }
        }
        
        public static global::System.Drawing.Image Image11 {
            get {
                if ((image11 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData11)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image11 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image11;
            }
        }
        
        public static global::System.Drawing.Image Image12 {
            get {
                if ((image12 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData12)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image12 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image12;
            }
        }
        
        public static global::System.Drawing.Image Image13 {
            get {
                if ((image13 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData13)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image13 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image13;
            }
        }
        
        public static global::System.Drawing.Icon AppIcon {
            get {
                // Uses the same null-check caching as the image properties, but produces an Icon.
                if ((appIcon == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(IconData)) {
                        // There is no Bitmap copy step here, because the Icon constructor reads
                        // the stream's bytes into the Icon itself. The icon therefore does not
                        // depend on the stream once the using block disposes it.
                        appIcon = new global::System.Drawing.Icon(ms);
                    }
                }
                // Every read after the first returns this one Icon object, so disposing it affects
                // all later callers.
                return appIcon;
            }
        }
        
        /// <summary>
        /// Follows the Image01 pattern with ImageData15 and image15.
        /// </summary>
        public static global::System.Drawing.Image Image15 {
            get {
                if ((image15 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData15)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image15 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image15;
            }
        }
        
        public static global::System.Drawing.Image Image16 {
            get {
                if ((image16 == null)) {
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(ImageData16)) {
                        global::System.Drawing.Image tmpImage = global::System.Drawing.Image.FromStream(ms);
                        image16 = new global::System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                // Because the cached Bitmap is a decoded copy, changing ImageData16's contents
                // after the first read has no effect on what this property returns.
                return image16;
            }
        }
    }
}
