/*
 * Serves a fixed set of pictures and one icon from in-memory byte arrays, decoding each only the
 * first time its property is read. Each property checks its own cache field, wraps its matching
 * byte array in a MemoryStream, decodes it and stores the result. Later reads return that stored
 * object without touching the bytes again. Image properties copy the decoded picture into a fresh
 * Bitmap before the stream is closed, while the icon property keeps the Icon built directly from
 * its stream. No property depends on another, so they can be read in any order.
 */
namespace ZaltaVex.Licensing.Ui {
    internal sealed partial class EmbeddedImages {
        /// <summary>
        /// Lazily filled cache fields, one per property. Each stays null until its getter first
        /// succeeds, and only that getter writes it.
        /// </summary>
        private static System.Drawing.Image cachedImage01;
        private static System.Drawing.Image cachedImage02;
        private static System.Drawing.Image cachedImage03;
        private static System.Drawing.Image cachedImage04;
        private static System.Drawing.Image cachedImage05;
        private static System.Drawing.Image cachedImage06;
        private static System.Drawing.Image cachedImage07;
        private static System.Drawing.Image cachedImage08;
        private static System.Drawing.Image cachedImage09;
        private static System.Drawing.Image cachedImage10;
        private static System.Drawing.Image cachedImage11;
        private static System.Drawing.Image cachedImage12;
        private static System.Drawing.Image cachedImage13;
        /// <summary>
        /// The icon slot holds an Icon rather than an Image, and it is paired with IconBytes
        /// instead of a numbered byte array.
        /// </summary>
        private static System.Drawing.Icon cachedIcon;
        private static System.Drawing.Image cachedImage15;
        private static System.Drawing.Image cachedImage16;
        /// <summary>
        /// Encoded picture data read by the getter with the same number. Readonly stops the array
        /// reference from being reassigned, but the array contents can still change. A change after
        /// the first read has no effect, because the decoded result is already cached.
        /// </summary>
        internal static readonly byte[] ImageBytes01;
        internal static readonly byte[] ImageBytes02;
        internal static readonly byte[] ImageBytes03;
        internal static readonly byte[] ImageBytes04;
        internal static readonly byte[] ImageBytes05;
        internal static readonly byte[] ImageBytes06;
        internal static readonly byte[] ImageBytes07;
        internal static readonly byte[] ImageBytes08;
        internal static readonly byte[] ImageBytes09;
        internal static readonly byte[] ImageBytes10;
        internal static readonly byte[] ImageBytes11;
        internal static readonly byte[] ImageBytes12;
        internal static readonly byte[] ImageBytes13;
        internal static readonly byte[] IconBytes;
        internal static readonly byte[] ImageBytes15;
        internal static readonly byte[] ImageBytes16;

        
        /// <summary>
        /// The private constructor stops the type from being instantiated, so everything is reached
        /// through its static members.
        /// </summary>
        private EmbeddedImages() { }

        
        public static System.Drawing.Image EmbeddedImage01 {
            get {
                // Null means either not yet decoded or an earlier attempt threw. In both cases
                // decoding is attempted, so a failing byte array is retried on every read rather
                // than remembered.
                if ((cachedImage01 == null)) {
                    // The using block closes the stream on leaving, whether or not decoding
                    // succeeds. A null ImageBytes01 makes the MemoryStream constructor throw
                    // ArgumentNullException here, before any decoding.
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes01)) {
                        // Image.FromStream throws ArgumentException when the bytes are not a
                        // recognised image format. An image created this way keeps depending on
                        // its stream, which is why this result is not stored directly.
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        // Drawing into a new Bitmap of the same pixel size gives a copy that no
                        // longer needs the stream, so it stays usable after the using block
                        // disposes it. A 16 by 16 source, for example, stays 16 by 16.
                        cachedImage01 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                // Every read after the first returns this same instance, so one object is shared
                // by all callers of the property.
                return cachedImage01;
            }
        }
        
        /// <summary>
        /// Same decode-once steps as EmbeddedImage01, reading ImageBytes02 into cachedImage02.
        /// </summary>
        public static System.Drawing.Image EmbeddedImage02 {
            get {
                if ((cachedImage02 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes02)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage02 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage02;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage03 {
            get {
                if ((cachedImage03 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes03)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage03 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage03;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage04 {
            get {
                if ((cachedImage04 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes04)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage04 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage04;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage05 {
            get {
                if ((cachedImage05 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes05)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage05 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage05;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage06 {
            get {
                if ((cachedImage06 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes06)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage06 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage06;
            }
        }
        
        /// <summary>
        /// Each numbered property is tied to the byte array and cache field with the same number.
        /// Renaming one of the three without the others would decode the wrong picture or cache it
        /// in the wrong slot.
        /// </summary>
        public static System.Drawing.Image EmbeddedImage07 {
            get {
                if ((cachedImage07 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes07)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage07 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage07;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage08 {
            get {
                if ((cachedImage08 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes08)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage08 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage08;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage09 {
            get {
                if ((cachedImage09 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes09)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage09 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage09;
            }
        }
        
        /// <summary>
        /// Two-digit numbering continues here. The three names for slot 10 must match in the same
        /// way as for the earlier slots.
        /// </summary>
        public static System.Drawing.Image EmbeddedImage10 {
            get {
                if ((cachedImage10 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes10)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage10;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage11 {
            get {
                if ((cachedImage11 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes11)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage11;
            }
        }
        
        public static System.Drawing.Image EmbeddedImage12 {
            get {
                if ((cachedImage12 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes12)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage12;
            }
        }
        
        /// <summary>
        /// This is the last image before the icon in declaration order. It repeats the null check,
        /// decode and Bitmap copy unchanged.
        /// </summary>
        public static System.Drawing.Image EmbeddedImage13 {
            get {
                if ((cachedImage13 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes13)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage13;
            }
        }
        
        /// <summary>
        /// Unlike the image properties, the icon is built straight from the stream with the Icon
        /// constructor and no Bitmap copy is made. The caller therefore receives an Icon, not an
        /// Image.
        /// </summary>
        public static System.Drawing.Icon EmbeddedIcon {
            get {
                // The null check and retry-on-failure behaviour match the image properties above.
                if ((cachedIcon == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(IconBytes)) {
                        // Invalid icon data makes this constructor throw, which leaves cachedIcon
                        // null so the next read tries again.
                        cachedIcon = new System.Drawing.Icon(stream);
                    }
                }
                return cachedIcon;
            }
        }
        
        /// <summary>
        /// Numbering resumes at 15 after the icon, which sits between slots 13 and 15 in both the
        /// field lists and the properties. Decoding follows the same steps as the earlier images.
        /// </summary>
        public static System.Drawing.Image EmbeddedImage15 {
            get {
                if ((cachedImage15 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes15)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage15;
            }
        }
        
        /// <summary>
        /// This is the final image slot, built from ImageBytes16 in the same way. Its Bitmap copy
        /// keeps the picture usable after the stream below is disposed.
        /// </summary>
        public static System.Drawing.Image EmbeddedImage16 {
            get {
                if ((cachedImage16 == null)) {
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageBytes16)) {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
                        cachedImage16 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }
                return cachedImage16;
            }
        }
    }
}
