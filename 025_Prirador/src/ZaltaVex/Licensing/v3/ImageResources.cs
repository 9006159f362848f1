/*
 * Turns embedded byte arrays into drawing objects on demand. Each public property pairs a cached
 * static field with a readonly byte array: the first read decodes the bytes through a
 * MemoryStream, stores the result, and every later read returns that same cached object. Fifteen
 * properties yield Image values and one yields an Icon, all following the same check, decode,
 * cache and return sequence. No property depends on another, so they can be read in any order.
 */
namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class ImageResources
    {
        /// <summary>
        /// The private constructor blocks instances, so callers reach every member through the type
        /// name.
        /// </summary>
        private ImageResources()
        {
        }

        /// <summary>
        /// Decodes Image01Data on first access and reuses the result afterwards; callers share the
        /// one cached instance, so disposing it would leave later readers with a disposed image.
        /// </summary>
        public static System.Drawing.Image Image01
        {
            get
            {
                // A null field means nothing has been decoded yet. If decoding throws, the field
                // stays null, so the next read tries the decode again instead of caching a
                // failure.
                if (image01 is null)
                {
                    // MemoryStream wraps the array without copying it. A null array throws
                    // ArgumentNullException here, before any decoding starts.
                    using (var stream = new System.IO.MemoryStream(Image01Data))
                    {
                        // Image.FromStream needs the source stream to stay open for the life of
                        // the decoded image. This image is therefore only an intermediate and is
                        // not stored. Bytes that are not a recognizable image format make this
                        // call throw ArgumentException.
                        var image = System.Drawing.Image.FromStream(stream);
                        // Copying into a new Bitmap at the decoded size gives a stand-alone bitmap
                        // with the same width and height, no scaling. That copy no longer depends
                        // on the stream, which the using block closes right after this line.
                        image01 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                // Returns the cached field, so repeated reads hand back the identical object
                // rather than decoding again.
                return image01;
            }
        }

        /// <summary>
        /// Same lazy decode-and-copy steps as Image01, reading Image02Data into image02.
        /// </summary>
        public static System.Drawing.Image Image02
        {
            get
            {
                if (image02 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image02Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image02 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image02;
            }
        }

        public static System.Drawing.Image Image03
        {
            get
            {
                if (image03 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image03Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image03 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image03;
            }
        }

        public static System.Drawing.Image Image04
        {
            get
            {
                if (image04 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image04Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image04 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image04;
            }
        }

        public static System.Drawing.Image Image05
        {
            get
            {
                if (image05 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image05Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image05 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image05;
            }
        }

        public static System.Drawing.Image Image06
        {
            get
            {
                if (image06 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image06Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image06 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image06;
            }
        }

        public static System.Drawing.Image Image07
        {
            get
            {
                if (image07 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image07Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image07 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image07;
            }
        }

        public static System.Drawing.Image Image08
        {
            get
            {
                if (image08 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image08Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image08 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image08;
            }
        }

        public static System.Drawing.Image Image09
        {
            get
            {
                if (image09 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image09Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image09 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image09;
            }
        }

        public static System.Drawing.Image Image10
        {
            get
            {
                if (image10 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image10Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image10 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image10;
            }
        }

        public static System.Drawing.Image Image11
        {
            get
            {
                if (image11 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image11Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image11 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image11;
            }
        }

        public static System.Drawing.Image Image12
        {
            get
            {
                if (image12 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image12Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image12 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image12;
            }
        }

        public static System.Drawing.Image Image13
        {
            get
            {
                if (image13 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image13Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image13 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image13;
            }
        }

        /// <summary>
        /// Unlike the image properties, this one builds a System.Drawing.Icon directly from
        /// IconData instead of copying through a Bitmap. A single icon file can hold several sizes,
        /// and keeping it as an Icon keeps them available to code that takes an Icon.
        /// </summary>
        public static System.Drawing.Icon Icon
        {
            get
            {
                // As with the images, a failed construction leaves the field null, so the next
                // read retries.
                if (icon is null)
                {
                    // The Icon constructor consumes the stream while the using block still holds
                    // it open, and the cached icon is then kept after the stream is disposed.
                    using (var stream = new System.IO.MemoryStream(IconData))
                        icon = new System.Drawing.Icon(stream);
                }

                // Every caller receives this shared Icon instance.
                return icon;
            }
        }

        /// <summary>
        /// Reads Image15Data into image15 with the same lazy steps as the earlier images.
        /// </summary>
        public static System.Drawing.Image Image15
        {
            get
            {
                if (image15 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image15Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image15 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image15;
            }
        }

        /// <summary>
        /// Final image property; it decodes Image16Data into image16 on first access exactly like
        /// the others.
        /// </summary>
        public static System.Drawing.Image Image16
        {
            get
            {
                if (image16 is null)
                {
                    using (var stream = new System.IO.MemoryStream(Image16Data))
                    {
                        var image = System.Drawing.Image.FromStream(stream);
                        image16 = new System.Drawing.Bitmap(image, image.Size);
                    }
                }

                return image16;
            }
        }

        /// <summary>
        /// Cache fields, one per property, each null until its property's first successful read.
        /// Each is assigned only inside its own getter.
        /// </summary>
        static System.Drawing.Image image01;
        static System.Drawing.Image image02;
        static System.Drawing.Image image03;
        static System.Drawing.Image image04;
        static System.Drawing.Image image05;
        static System.Drawing.Image image06;
        static System.Drawing.Image image07;
        static System.Drawing.Image image08;
        static System.Drawing.Image image09;
        static System.Drawing.Image image10;
        static System.Drawing.Image image11;
        static System.Drawing.Image image12;
        static System.Drawing.Image image13;
        /// <summary>
        /// Holds the Icon rather than an Image, matching the Icon property's return type.
        /// </summary>
        static System.Drawing.Icon icon;
        static System.Drawing.Image image15;
        static System.Drawing.Image image16;
        /// <summary>
        /// Encoded source bytes, one array per property, each read only by the getter with the
        /// matching name. The readonly modifier fixes which array each field refers to, but the
        /// array's contents can still be changed. Changing them after a property has cached its
        /// object has no effect on what that property returns.
        /// </summary>
        internal static readonly byte[] Image01Data;
        internal static readonly byte[] Image02Data;
        internal static readonly byte[] Image03Data;
        internal static readonly byte[] Image04Data;
        internal static readonly byte[] Image05Data;
        internal static readonly byte[] Image06Data;
        internal static readonly byte[] Image07Data;
        internal static readonly byte[] Image08Data;
        internal static readonly byte[] Image09Data;
        internal static readonly byte[] Image10Data;
        internal static readonly byte[] Image11Data;
        internal static readonly byte[] Image12Data;
        internal static readonly byte[] Image13Data;
        /// <summary>
        /// Icon-format bytes handed to the Icon constructor, not to Image.FromStream.
        /// </summary>
        internal static readonly byte[] IconData;
        internal static readonly byte[] Image15Data;
        internal static readonly byte[] Image16Data;
    }
}
