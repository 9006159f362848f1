/*
 * Turns embedded byte arrays into System.Drawing images on demand and keeps each result in a
 * static cache. Each public property pairs a private cache field with an internal byte array of
 * the same number. It decodes the bytes the first time it is read and hands back that same object
 * on every later read. Fifteen properties yield bitmaps through a decode-then-copy step, and one
 * yields an icon built straight from its stream. The class has no instances and no required call
 * order, so any property can be read first.
 */
namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class Resources {
        /// <summary>
        /// Cache for Bitmap01, which stays null until the first read of that property; each
        /// bitmapNN field below pairs with BitmapDataNN in the same way.
        /// </summary>
        private static System.Drawing.Image bitmap01;
        
        private static System.Drawing.Image bitmap02;
        
        private static System.Drawing.Image bitmap03;
        
        private static System.Drawing.Image bitmap04;
        
        private static System.Drawing.Image bitmap05;
        
        private static System.Drawing.Image bitmap06;
        
        private static System.Drawing.Image bitmap07;
        
        private static System.Drawing.Image bitmap08;
        
        private static System.Drawing.Image bitmap09;
        
        private static System.Drawing.Image bitmap10;
        
        private static System.Drawing.Image bitmap11;
        
        private static System.Drawing.Image bitmap12;
        
        private static System.Drawing.Image bitmap13;

        /// <summary>
        /// Cache for Icon01, filled from IconData01 rather than from a bitmap array.
        /// </summary>
        private static System.Drawing.Icon icon01;
        
        private static System.Drawing.Image bitmap14;
        
        private static System.Drawing.Image bitmap15;
        
        /// <summary>
        /// Encoded image bytes read by Bitmap01; the getters only read these arrays and never write
        /// to them.
        /// </summary>
        internal static readonly byte[] BitmapData01;
        
        internal static readonly byte[] BitmapData02;
        
        internal static readonly byte[] BitmapData03;
        
        internal static readonly byte[] BitmapData04;
        
        internal static readonly byte[] BitmapData05;
        
        internal static readonly byte[] BitmapData06;
        
        internal static readonly byte[] BitmapData07;
        
        internal static readonly byte[] BitmapData08;
        
        internal static readonly byte[] BitmapData09;
        
        internal static readonly byte[] BitmapData10;
        
        internal static readonly byte[] BitmapData11;
        
        internal static readonly byte[] BitmapData12;
        
        internal static readonly byte[] BitmapData13;
        
        /// <summary>
        /// Encoded icon bytes consumed by Icon01 through the Icon stream constructor.
        /// </summary>
        internal static readonly byte[] IconData01;
        
        internal static readonly byte[] BitmapData14;
        
        internal static readonly byte[] BitmapData15;
        
        /// <summary>
        /// Private so the type cannot be instantiated, since every member is static.
        /// </summary>
        private Resources() {
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap01 {
            // Decodes on first access only. The test is a null check rather than a separate flag,
            // so a failed decode leaves the field null and the next read tries again and throws
            // again.
            get {
                if ((bitmap01 == null)) {
                    // A null BitmapData01 makes the MemoryStream constructor throw
                    // ArgumentNullException before any decoding starts.
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData01)) {
                        // GDI+ needs the source stream to stay open for the life of an image
                        // loaded with FromStream, which is why the result is copied before the
                        // using block closes the stream.
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // The copy holds its own pixel data, so it stays usable after the stream
                        // is disposed; passing image.Size keeps the dimensions unchanged, e.g. a
                        // 24x24 source gives a 24x24 bitmap.
                        bitmap01 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                // Every caller receives this same shared instance, so disposing it would break
                // later reads of Bitmap01 elsewhere.
                return bitmap01;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap02 {
            // Same load-once pattern as Bitmap01, reading BitmapData02 into bitmap02.
            get {
                if ((bitmap02 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData02)) {
                        // Image.FromStream throws ArgumentException when the bytes are not a
                        // format GDI+ recognises, and the exception leaves bitmap02 unset.
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap02 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap02;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap03 {
            // Loads BitmapData03 once and caches the copy in bitmap03.
            get {
                if ((bitmap03 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData03)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // The copy is taken while the stream is still open, inside the using
                        // block.
                        bitmap03 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap03;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap04 {
            // Loads BitmapData04 once; later reads skip the stream entirely and return the cached
            // bitmap04.
            get {
                if ((bitmap04 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData04)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap04 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap04;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap05 {
            // Loads BitmapData05 once into bitmap05, following the same decode-then-copy order.
            get {
                if ((bitmap05 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData05)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap05 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                // Shared instance, so callers should not dispose it.
                return bitmap05;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap06 {
            // Loads BitmapData06 once into bitmap06.
            get {
                if ((bitmap06 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData06)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap06 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap06;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap07 {
            // Loads BitmapData07 once into bitmap07.
            get {
                if ((bitmap07 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData07)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap07 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap07;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap08 {
            // Loads BitmapData08 once into bitmap08.
            get {
                if ((bitmap08 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData08)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap08 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap08;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap09 {
            // Loads BitmapData09 once into bitmap09.
            get {
                if ((bitmap09 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData09)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap09 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap09;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap10 {
            // Loads BitmapData10 once into bitmap10.
            get {
                if ((bitmap10 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData10)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap10;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap11 {
            // Loads BitmapData11 once into bitmap11.
            get {
                if ((bitmap11 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData11)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap11;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap12 {
            // Loads BitmapData12 once into bitmap12.
            get {
                if ((bitmap12 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData12)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap12;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap13 {
            // Loads BitmapData13 once into bitmap13; this is the last bitmap before the icon in
            // declaration order.
            get {
                if ((bitmap13 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData13)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        bitmap13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap13;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Icon.
        /// </summary>
        public static System.Drawing.Icon Icon01 {
            // Loads IconData01 once and caches it in icon01; the declared return type is Icon, not
            // Image.
            get {
                if ((icon01 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(IconData01)) {
                        // Built directly from the stream with no intermediate Image and no copy
                        // step, and the stream is disposed as soon as the constructor returns.
                        icon01 = new System.Drawing.Icon(stream);
                    }
                }
                // Every caller shares this one Icon instance, just as with the bitmaps.
                return icon01;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap14 {
            // Loads BitmapData14 once into bitmap14, resuming the bitmap pattern after the icon.
            get {
                if ((bitmap14 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData14)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // The bitmap is rebuilt at the decoded size, the same as in the other
                        // getters.
                        bitmap14 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap14;
            }
        }
        
        /// <summary>
        ///   Looks up a resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Image Bitmap15 {
            // Loads BitmapData15 once into bitmap15; this is the last cached image in the class.
            get {
                if ((bitmap15 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(BitmapData15)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // If FromStream throws, this assignment never runs, so bitmap15 remains
                        // null.
                        bitmap15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return bitmap15;
            }
        }
    }
}
