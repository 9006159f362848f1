/*
 * Lazily turns embedded byte arrays into cached GDI+ images and one icon, exposed as static
 * properties. Each property checks its private backing field and, on first read, decodes the
 * matching ImageData array through a MemoryStream. It stores the result and hands back that same
 * object on every later read. The byte arrays are the only input, and the image fields are the
 * only state, shared by all callers. The one ordering need is that a byte array must be set before
 * its property is first read.
 */
using System.Drawing;
using System.IO;
namespace ZaltaVex.Licensing.v3 {
    internal sealed partial class ImageResources {
        /// <summary>
        /// The private constructor blocks instances, so all access goes through the static members.
        /// </summary>
        private ImageResources() {
        }

        /// <summary>
        /// This field stays null until Image01 is first read, and it is also the cache checked on
        /// each later read.
        /// </summary>
        private static Image image01;
        /// <summary>
        /// Every caller gets the same Image instance, so disposing it would leave later readers
        /// holding a disposed object, because the null check cannot see that it was disposed.
        /// </summary>
        public static Image Image01 {
            get {
                if ((ImageResources.image01 == null)) {
                    // A MemoryStream built over a null array throws ArgumentNullException. The
                    // exception leaves the field null.
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData01)) {
                        // If the bytes are not a format GDI+ can read, FromStream throws
                        // ArgumentException. Nothing is cached in that case, so the next read
                        // tries the decode again.
                        Image i = Image.FromStream(ms);
                        // An image from FromStream needs its stream kept open for as long as the
                        // image lives. Copying it into a new Bitmap gives an image that no longer
                        // depends on the stream, which lets the using block dispose the
                        // MemoryStream. Passing i.Size keeps the pixel size, so a 48x48 source
                        // yields a 48x48 bitmap.
                        ImageResources.image01 = new Bitmap(i, i.Size);
                    }
                }
                // On first read this is the new bitmap. On every later read it is the same cached
                // object, with no decode.
                return ImageResources.image01;
            }
        }
        
        private static Image image02;
        public static Image Image02 {
            get {
                if ((ImageResources.image02 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData02)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image02 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image02;
            }
        }
        
        private static Image image03;
        public static Image Image03 {
            get {
                if ((ImageResources.image03 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData03)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image03 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image03;
            }
        }
        
        /// <summary>
        /// Being readonly, these fields can only be assigned in a static initializer or static
        /// constructor of this class. Readonly does not stop the array contents from being changed,
        /// and such a change after first decode would not reach the cached image.
        /// </summary>
        internal static readonly byte[] ImageData01;
        internal static readonly byte[] ImageData02;
        internal static readonly byte[] ImageData03;
        private static Image image04;
        public static Image Image04 {
            get {
                if ((ImageResources.image04 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData04)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image04 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image04;
            }
        }
        
        private static Image image05;
        public static Image Image05 {
            get {
                if ((ImageResources.image05 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData05)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image05 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image05;
            }
        }
        
        private static Image image06;
        public static Image Image06 {
            get {
                if ((ImageResources.image06 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData06)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image06 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image06;
            }
        }
        
        private static Image image07;
        public static Image Image07 {
            get {
                if ((ImageResources.image07 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData07)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image07 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image07;
            }
        }
        
        /// <summary>
        /// Each ImageDataNN field feeds the property with the same number, so ImageData05 backs
        /// Image05.
        /// </summary>
        internal static readonly byte[] ImageData04;
        internal static readonly byte[] ImageData05;
        internal static readonly byte[] ImageData06;
        internal static readonly byte[] ImageData07;
        private static Image image08;
        public static Image Image08 {
            get {
                if ((ImageResources.image08 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData08)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image08 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image08;
            }
        }
        
        private static Image image09;
        public static Image Image09 {
            get {
                if ((ImageResources.image09 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData09)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image09 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image09;
            }
        }
        
        private static Image image10;
        public static Image Image10 {
            get {
                if ((ImageResources.image10 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData10)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image10 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image10;
            }
        }
        
        /// <summary>
        /// Changing the byte array behind a property only has an effect before that property's
        /// first read.
        /// </summary>
        internal static readonly byte[] ImageData08;
        internal static readonly byte[] ImageData09;
        internal static readonly byte[] ImageData10;
        private static Image image11;
        public static Image Image11 {
            get {
                if ((ImageResources.image11 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData11)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image11 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image11;
            }
        }
        
        private static Image image12;
        public static Image Image12 {
            get {
                if ((ImageResources.image12 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData12)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image12 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image12;
            }
        }
        
        private static Image image13;
        public static Image Image13 {
            get {
                if ((ImageResources.image13 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData13)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image13 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image13;
            }
        }
        
        internal static readonly byte[] ImageData11;
        internal static readonly byte[] ImageData12;
        internal static readonly byte[] ImageData13;
        /// <summary>
        /// This cache holds an Icon rather than an Image, and it follows the same null-check
        /// pattern as the image fields.
        /// </summary>
        private static System.Drawing.Icon appIcon;
        /// <summary>
        /// AppIcon is the property backed by ImageData14, so there is no Image14 property between
        /// Image13 and Image15.
        /// </summary>
        public static System.Drawing.Icon AppIcon {
            get {
                if ((ImageResources.appIcon == null)) {
                    // The stream is disposed as soon as the Icon constructor returns. Unlike the
                    // image getters, no Bitmap copy is made.
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData14)) {
                        // The Icon constructor needs icon-format data. Passing bytes meant for a
                        // plain bitmap would make it throw, and in that case appIcon stays null.
                        ImageResources.appIcon = new System.Drawing.Icon(ms);
                    }
                }
                return ImageResources.appIcon;
            }
        }
        
        /// <summary>
        /// Image15 and Image16 follow the same decode-then-copy path as Image01.
        /// </summary>
        private static Image image15;
        public static Image Image15 {
            get {
                if ((ImageResources.image15 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData15)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image15 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image15;
            }
        }
        
        private static Image image16;
        public static Image Image16 {
            get {
                if ((ImageResources.image16 == null)) {
                    using (MemoryStream ms = new MemoryStream(ImageResources.ImageData16)) {
                        Image i = Image.FromStream(ms);
                        ImageResources.image16 = new Bitmap(i, i.Size);
                    }
                }
                return ImageResources.image16;
            }
        }
        
        /// <summary>
        /// ImageData14 is read only by AppIcon and never by an Image property.
        /// </summary>
        internal static readonly byte[] ImageData14;
        internal static readonly byte[] ImageData15;
        internal static readonly byte[] ImageData16;
    }
}
