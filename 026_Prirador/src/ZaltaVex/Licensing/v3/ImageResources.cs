/*
 * Turns static byte arrays into System.Drawing images and one icon on demand. Each property
 * decodes its bytes the first time it is read and caches the result in a matching static field, so
 * later reads return the same object. Every image getter wraps its array in a MemoryStream,
 * decodes it with Image.FromStream and keeps a Bitmap copy, which lets the stream be closed at
 * once. The icon getter builds an Icon straight from its stream. All callers share the cached
 * objects, so none of them should dispose one.
 */
namespace ZaltaVex.Licensing.v3 {
    using System;
    using System.Drawing;
    
    
    internal sealed partial class ImageResources {
        
        /// <summary>
        /// Cache slot for Image01. It stays null until the first successful read of the property,
        /// and the getter uses null to mean "not decoded yet". The other imageNN fields work the
        /// same way for their own properties.
        /// </summary>
        private static System.Drawing.Image image01;
        
        private static System.Drawing.Image image02;
        
        private static System.Drawing.Image image03;
        
        private static System.Drawing.Image image04;
        
        private static System.Drawing.Image image05;
        
        private static System.Drawing.Image image06;
        
        private static System.Drawing.Image image07;
        
        private static System.Drawing.Image image08;
        
        private static System.Drawing.Image image09;
        
        private static System.Drawing.Image image10;
        
        private static System.Drawing.Image image11;
        
        private static System.Drawing.Image image12;
        
        private static System.Drawing.Image image13;
        
        /// <summary>
        /// Cache for ResourceIcon. It follows the same null-means-not-loaded rule as the image
        /// fields, but it holds an Icon rather than an Image.
        /// </summary>
        private static System.Drawing.Icon resourceIcon;
        
        private static System.Drawing.Image image14;
        
        private static System.Drawing.Image image15;
        
        /// <summary>
        /// Encoded bytes for Image01. Being static readonly, it can only be assigned during type
        /// initialization, and that finishes before any getter runs. A null array makes the
        /// MemoryStream constructor throw ArgumentNullException. An empty or undecodable array
        /// makes Image.FromStream throw ArgumentException. In both cases the exception reaches the
        /// caller of the property.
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
        /// Encoded icon bytes, read only by ResourceIcon and passed to the MemoryStream without the
        /// local copy the image getters make.
        /// </summary>
        internal static readonly byte[] IconData;
        
        internal static readonly byte[] ImageData14;
        
        internal static readonly byte[] ImageData15;
        
        /// <summary>
        /// Private so that no instance can be created; every member is static.
        /// </summary>
        private ImageResources() {
        }

        /// <summary>
        /// Decodes ImageData01 on first read and caches it in image01. The returned Bitmap is the
        /// shared cached instance, so disposing it would break every later reader.
        /// </summary>
        public static Image Image01
        {
            get
            {
                // If decoding throws, image01 is never assigned and stays null. The next read then
                // tries again from the same bytes instead of returning a half-built value.
                if ((image01 == null))
                {
                    System.Byte[] resourceBytes = ImageData01;
                    // The stream lives only for this block, and it is disposed before the getter
                    // returns.
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        // An image from Image.FromStream needs its source stream to stay open for
                        // as long as the image is in use. This one is therefore used only as a
                        // source for the copy below.
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        // The Bitmap constructor draws tmpImage into a new bitmap of the same
                        // Size, for example 32x32 in gives 32x32 out. The copy does not depend on
                        // resourceStream, so the using block can close the stream safely.
                        image01 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                // After the first successful decode, every later read returns this same cached
                // object.
                return image01;
            }
        }
        
        /// <summary>
        /// Same decode, copy and cache path as Image01, reading ImageData02 into image02.
        /// </summary>
        public static Image Image02
        {
            get
            {
                if ((image02 == null))
                {
                    System.Byte[] resourceBytes = ImageData02;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image02 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image02;
            }
        }
        
        /// <summary>
        /// Lazily decoded from ImageData03 into image03, with the same retry-on-failure behaviour.
        /// </summary>
        public static Image Image03
        {
            get
            {
                if ((image03 == null))
                {
                    System.Byte[] resourceBytes = ImageData03;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image03 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image03;
            }
        }
        
        /// <summary>
        /// Built from ImageData04 and cached in image04 after the first successful decode.
        /// </summary>
        public static Image Image04
        {
            get
            {
                if ((image04 == null))
                {
                    System.Byte[] resourceBytes = ImageData04;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image04 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image04;
            }
        }
        
        /// <summary>
        /// Decodes ImageData05 once into image05 through a Bitmap copy, so the stream can be
        /// closed.
        /// </summary>
        public static Image Image05
        {
            get
            {
                if ((image05 == null))
                {
                    System.Byte[] resourceBytes = ImageData05;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image05 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image05;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData06, with image06 as its cache.
        /// </summary>
        public static Image Image06
        {
            get
            {
                if ((image06 == null))
                {
                    System.Byte[] resourceBytes = ImageData06;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image06 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image06;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData07, with image07 as its cache.
        /// </summary>
        public static Image Image07
        {
            get
            {
                if ((image07 == null))
                {
                    System.Byte[] resourceBytes = ImageData07;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image07 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image07;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData08, with image08 as its cache.
        /// </summary>
        public static Image Image08
        {
            get
            {
                if ((image08 == null))
                {
                    System.Byte[] resourceBytes = ImageData08;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image08 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image08;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData09, with image09 as its cache.
        /// </summary>
        public static Image Image09
        {
            get
            {
                if ((image09 == null))
                {
                    System.Byte[] resourceBytes = ImageData09;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image09 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image09;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData10, with image10 as its cache.
        /// </summary>
        public static Image Image10
        {
            get
            {
                if ((image10 == null))
                {
                    System.Byte[] resourceBytes = ImageData10;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image10 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image10;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData11, with image11 as its cache.
        /// </summary>
        public static Image Image11
        {
            get
            {
                if ((image11 == null))
                {
                    System.Byte[] resourceBytes = ImageData11;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image11 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image11;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData12, with image12 as its cache.
        /// </summary>
        public static Image Image12
        {
            get
            {
                if ((image12 == null))
                {
                    System.Byte[] resourceBytes = ImageData12;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image12 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image12;
            }
        }
        
        /// <summary>
        /// Lazy getter over ImageData13, with image13 as its cache.
        /// </summary>
        public static Image Image13
        {
            get
            {
                if ((image13 == null))
                {
                    System.Byte[] resourceBytes = ImageData13;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image13 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image13;
            }
        }
        
        /// <summary>
        /// Builds the icon from IconData on first read and caches it in resourceIcon. Unlike the
        /// image getters, it makes no Bitmap copy.
        /// </summary>
        public static Icon ResourceIcon
        {
            get
            {
                if ((resourceIcon == null))
                {
                    // IconData goes straight into the stream; a null array throws here, before any
                    // Icon is constructed.
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(IconData))
                    {
                        // The Icon is built directly from the stream that the using block is about
                        // to dispose. If the constructor throws, resourceIcon stays null and the
                        // next read retries.
                        resourceIcon = new System.Drawing.Icon(resourceStream);
                    }
                }
                return resourceIcon;
            }
        }
        
        /// <summary>
        /// Image14 follows the Image01 pattern, decoding ImageData14 into the image14 cache.
        /// </summary>
        public static Image Image14
        {
            get
            {
                if ((image14 == null))
                {
                    System.Byte[] resourceBytes = ImageData14;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image14 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                return image14;
            }
        }
        
        /// <summary>
        /// Last image getter; it decodes ImageData15 once and caches a Bitmap copy in image15.
        /// </summary>
        public static Image Image15
        {
            get
            {
                if ((image15 == null))
                {
                    System.Byte[] resourceBytes = ImageData15;
                    using (System.IO.MemoryStream resourceStream = new System.IO.MemoryStream(resourceBytes))
                    {
                        System.Drawing.Image tmpImage = System.Drawing.Image.FromStream(resourceStream);
                        image15 = new System.Drawing.Bitmap(tmpImage, tmpImage.Size);
                    }
                }
                // Returns the cached image15, which is shared with every other caller of this
                // property.
                return image15;
            }
        }
    }
}
