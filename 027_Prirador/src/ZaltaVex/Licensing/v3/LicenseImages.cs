/*
 * Turns embedded byte arrays into GDI+ images and one icon, each decoded on first request and then
 * cached. Every public getter checks its private cache field, and if it is empty it wraps the
 * matching byte array in a MemoryStream, decodes it, stores the result and returns it. Later calls
 * get the same object without touching the bytes again. Each cache field pairs with one data array
 * by suffix, and the getters share no other state and need no call order.
 */
using System.Drawing;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class LicenseImages
    {
        /// <summary>
        /// Cache fields start null and each is filled by its own getter on first access; null means
        /// either not yet requested or an earlier decode threw.
        /// </summary>
        private static Image licenseImage01;
        private static Image licenseImage02;
        private static Image licenseImage03;
        private static Image licenseImage04;
        private static Image licenseImage05;
        private static Image licenseImage06;
        private static Image licenseImage07;
        private static Image licenseImage08;
        private static Image licenseImage09;
        private static Image licenseImage10;
        private static Image licenseImage11;
        private static Image licenseImage12;
        private static Image licenseImage13;
        /// <summary>
        /// Only cache typed as Icon rather than Image, so its getter builds the object with the
        /// Icon constructor instead of Image.FromStream.
        /// </summary>
        private static Icon licenseIcon;
        private static Image licenseImage14;
        private static Image licenseImage15;

        /// <summary>
        /// Encoded source bytes, one array per getter; static readonly means the reference can only
        /// be set by a static initializer or static constructor, though the array contents stay
        /// writable.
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
        /// Source bytes for LicenseIcon, which must be in a format the Icon constructor accepts,
        /// not just any image format.
        /// </summary>
        internal static readonly byte[] IconData;
        internal static readonly byte[] ImageData14;
        internal static readonly byte[] ImageData15;
        /// <summary>
        /// Every caller gets the same cached instance, so disposing the returned image would leave
        /// a disposed object in the cache for all later callers.
        /// </summary>
        public static Image LicenseImage01
        {
            get
            {
                // Decoding happens once; if it throws, the field stays null and the next access
                // tries again with the same bytes.
                if (LicenseImages.licenseImage01 == null)
                {
                    // A null ImageData01 makes the MemoryStream constructor throw
                    // ArgumentNullException here, before any decoding.
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData01))
                    {
                        // Image.FromStream needs its stream to stay open for as long as the image
                        // is used, so this image cannot outlive the using block on its own.
                        Image image = Image.FromStream(stream);
                        // Copying into a new Bitmap of the same pixel size gives an image that
                        // keeps its own pixels, so the cached object stays usable after the stream
                        // is disposed. For example, a 32 by 16 source gives a 32 by 16 cached
                        // Bitmap.
                        LicenseImages.licenseImage01 = new Bitmap(image, image.Size);
                    }
                }
                // Reached on every call; after the first successful decode this is the only work
                // the getter does.
                return LicenseImages.licenseImage01;
            }
        }
        /// <summary>
        /// Same decode-once pattern as LicenseImage01, reading ImageData02 into licenseImage02.
        /// </summary>
        public static Image LicenseImage02
        {
            get
            {
                if (LicenseImages.licenseImage02 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData02))
                    {
                        // Bytes that are not a recognised image format make FromStream throw
                        // ArgumentException, leaving licenseImage02 null.
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage02 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage02;
            }
        }
        public static Image LicenseImage03
        {
            get
            {
                if (LicenseImages.licenseImage03 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData03))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage03 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage03;
            }
        }
        public static Image LicenseImage04
        {
            get
            {
                if (LicenseImages.licenseImage04 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData04))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage04 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage04;
            }
        }
        public static Image LicenseImage05
        {
            get
            {
                if (LicenseImages.licenseImage05 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData05))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage05 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage05;
            }
        }
        public static Image LicenseImage06
        {
            get
            {
                if (LicenseImages.licenseImage06 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData06))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage06 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage06;
            }
        }
        /// <summary>
        /// Same pattern for ImageData07; copy this whole block when adding another image so the
        /// Bitmap copy step is not lost.
        /// </summary>
        public static Image LicenseImage07
        {
            get
            {
                if (LicenseImages.licenseImage07 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData07))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage07 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage07;
            }
        }
        public static Image LicenseImage08
        {
            get
            {
                if (LicenseImages.licenseImage08 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData08))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage08 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage08;
            }
        }
        public static Image LicenseImage09
        {
            get
            {
                if (LicenseImages.licenseImage09 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData09))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage09 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage09;
            }
        }
        public static Image LicenseImage10
        {
            get
            {
                if (LicenseImages.licenseImage10 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData10))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage10 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage10;
            }
        }
        public static Image LicenseImage11
        {
            get
            {
                if (LicenseImages.licenseImage11 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData11))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage11 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage11;
            }
        }
        public static Image LicenseImage12
        {
            get
            {
                if (LicenseImages.licenseImage12 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData12))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage12 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage12;
            }
        }
        /// <summary>
        /// Same pattern for ImageData13; the icon getter follows it in declaration order.
        /// </summary>
        public static Image LicenseImage13
        {
            get
            {
                if (LicenseImages.licenseImage13 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData13))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage13 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage13;
            }
        }
        /// <summary>
        /// Unlike the image getters, this one makes no Bitmap copy and stores the object the Icon
        /// constructor returns directly.
        /// </summary>
        public static Icon LicenseIcon
        {
            get
            {
                if (LicenseImages.licenseIcon == null)
                {
                    // Wraps IconData without copying it; the stream only reads from the array.
                    using (MemoryStream stream = new MemoryStream(LicenseImages.IconData))
                    {
                        // The stream is disposed right after this line, so the stored Icon must
                        // not need the stream later.
                        LicenseImages.licenseIcon = new Icon(stream);
                    }
                }
                // Returns the shared cached Icon, which callers should not dispose for the same
                // reason as the images.
                return LicenseImages.licenseIcon;
            }
        }
        /// <summary>
        /// Same decode-once pattern as the other images, reading ImageData14; it is declared after
        /// the icon but behaves like LicenseImage01 to 13.
        /// </summary>
        public static Image LicenseImage14
        {
            get
            {
                if (LicenseImages.licenseImage14 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData14))
                    {
                        Image image = Image.FromStream(stream);
                        LicenseImages.licenseImage14 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage14;
            }
        }
        /// <summary>
        /// Last image getter, reading ImageData15 into licenseImage15 with the same decode and copy
        /// steps.
        /// </summary>
        public static Image LicenseImage15
        {
            get
            {
                if (LicenseImages.licenseImage15 == null)
                {
                    using (MemoryStream stream = new MemoryStream(LicenseImages.ImageData15))
                    {
                        Image image = Image.FromStream(stream);
                        // As in every image getter, the Bitmap copy is what lets the cached result
                        // survive disposal of the MemoryStream.
                        LicenseImages.licenseImage15 = new Bitmap(image, image.Size);
                    }
                }
                return LicenseImages.licenseImage15;
            }
        }
        /// <summary>
        /// Private and empty so no instance can be created; every member is static and is reached
        /// through the class name.
        /// </summary>
        private LicenseImages()
        {
        }
    }
}
