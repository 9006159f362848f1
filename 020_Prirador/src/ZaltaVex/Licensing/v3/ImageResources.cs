/*
 * Turns embedded image and icon bytes into lazily created, cached System.Drawing objects. Each
 * property pairs a readonly byte array with a private cache field, and decodes the bytes only on
 * its first read. Later reads return the same cached object. Only the data fields are visible
 * inside the assembly; the decoded objects are exposed through public static properties.
 */
using System.Drawing;

namespace ZaltaVex.Licensing.v3
{
    internal sealed partial class ImageResources
    {
        /// <summary>
        /// Cache for Image01; it stays null until the first successful read of that property.
        /// </summary>
        private static System.Drawing.Image image01;
        /// <summary>
        /// Encoded image bytes that Image01 decodes; the property reads this array on each attempt
        /// while its cache is still null.
        /// </summary>
        internal static readonly byte[] ImageData01;
        private static System.Drawing.Image image02;
        internal static readonly byte[] ImageData02;
        private static System.Drawing.Image image03;
        internal static readonly byte[] ImageData03;
        private static System.Drawing.Image image04;
        internal static readonly byte[] ImageData04;
        private static System.Drawing.Image image05;
        internal static readonly byte[] ImageData05;
        private static System.Drawing.Image image06;
        internal static readonly byte[] ImageData06;
        private static System.Drawing.Image image07;
        internal static readonly byte[] ImageData07;
        private static System.Drawing.Image image08;
        internal static readonly byte[] ImageData08;
        private static System.Drawing.Image image09;
        internal static readonly byte[] ImageData09;
        private static System.Drawing.Image image10;
        internal static readonly byte[] ImageData10;
        private static System.Drawing.Image image11;
        internal static readonly byte[] ImageData11;
        private static System.Drawing.Image image12;
        internal static readonly byte[] ImageData12;
        private static System.Drawing.Image image13;
        internal static readonly byte[] ImageData13;
        /// <summary>
        /// Unlike the other cache fields, this one holds an Icon, and it is built straight from the
        /// stream with no Bitmap copy.
        /// </summary>
        private static System.Drawing.Icon icon01;
        /// <summary>
        /// Icon-format bytes for Icon01, passed to the Icon stream constructor rather than
        /// Image.FromStream.
        /// </summary>
        internal static readonly byte[] IconData01;
        private static System.Drawing.Image image14;
        internal static readonly byte[] ImageData14;
        private static System.Drawing.Image image15;
        internal static readonly byte[] ImageData15;

        /// <summary>
        /// The private constructor means no instances are made; all access goes through the static
        /// members.
        /// </summary>
        private ImageResources()
        {
        }

        /// <summary>
        /// Every caller gets the same shared Image object, so disposing it would break later reads,
        /// which would return the disposed instance.
        /// </summary>
        public static System.Drawing.Image Image01
        {
            get
            {
                // A null cache is the only trigger for decoding. If decoding throws, for example
                // on empty or unreadable bytes, the field stays null and the next read tries
                // again.
                if (image01 == null)
                {
                    // Image.FromStream needs its stream to stay open for as long as the image
                    // lives. Copying into a new Bitmap removes that need, so both the stream and
                    // the source image can be disposed here. A 16x16 source yields a 16x16 Bitmap.
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData01))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image01 = new Bitmap(souImg, souImg.Size);
                }
                // On any read after the first successful one, this returns the cached Bitmap
                // without touching the byte array.
                return image01;
            }
        }
        public static System.Drawing.Image Image02
        {
            get
            {
                // There are no braces here, but the if still governs the whole nested using
                // statement, so the behaviour matches the braced getters.
                if (image02 == null)
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData02))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image02 = new Bitmap(souImg, souImg.Size);
                return image02;
            }
        }
        public static System.Drawing.Image Image03
        {
            get
            {
                if (image03 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData03))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image03 = new Bitmap(souImg, souImg.Size);
                }
                return image03;
            }
        }
        public static System.Drawing.Image Image04
        {
            get
            {
                if (image04 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData04))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image04 = new Bitmap(souImg, souImg.Size);
                }
                return image04;
            }
        }
        public static System.Drawing.Image Image05
        {
            get
            {
                // This is the same brace-less form as Image02: the decode and the assignment run
                // only while image05 is null.
                if (image05 == null)
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData05))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image05 = new Bitmap(souImg, souImg.Size);
                return image05;
            }
        }
        public static System.Drawing.Image Image06
        {
            get
            {
                if (image06 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData06))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image06 = new Bitmap(souImg, souImg.Size);
                }
                return image06;
            }
        }
        public static System.Drawing.Image Image07
        {
            get
            {
                if (image07 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData07))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image07 = new Bitmap(souImg, souImg.Size);
                }
                return image07;
            }
        }
        public static System.Drawing.Image Image08
        {
            get
            {
                // This is again the brace-less form; image08 is assigned inside the inner using,
                // after which the source image and stream are disposed.
                if (image08 == null)
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData08))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image08 = new Bitmap(souImg, souImg.Size);
                return image08;
            }
        }
        public static System.Drawing.Image Image09
        {
            get
            {
                if (image09 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData09))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image09 = new Bitmap(souImg, souImg.Size);
                }
                return image09;
            }
        }
        public static System.Drawing.Image Image10
        {
            get
            {
                // This follows the shared pattern: decode ImageData10 once, copy it to a Bitmap,
                // and cache the copy in image10.
                if (image10 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData10))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image10 = new Bitmap(souImg, souImg.Size);
                }
                return image10;
            }
        }
        public static System.Drawing.Image Image11
        {
            get
            {
                if (image11 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData11))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image11 = new Bitmap(souImg, souImg.Size);
                }
                return image11;
            }
        }
        public static System.Drawing.Image Image12
        {
            get
            {
                if (image12 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData12))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image12 = new Bitmap(souImg, souImg.Size);
                }
                return image12;
            }
        }
        public static System.Drawing.Image Image13
        {
            get
            {
                // Image13 is the last image before the icon entry; its getter uses the same
                // decode, copy and cache steps.
                if (image13 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData13))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image13 = new Bitmap(souImg, souImg.Size);
                }
                return image13;
            }
        }
        public static System.Drawing.Icon Icon01
        {
            get
            {
                // As with the images, the Icon is built only while the cache is null, and a failed
                // construction leaves it null for a retry.
                if (icon01 == null)
                {
                    // The icon is constructed directly from the memory stream with no Bitmap step,
                    // and the stream is disposed once the constructor returns.
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(IconData01))
                        icon01 = new Icon(souImgStream);
                }
                // This returns the one cached Icon shared by all callers.
                return icon01;
            }
        }
        public static System.Drawing.Image Image14
        {
            get
            {
                // Image14 comes after the icon entry but follows the same lazy decode-and-copy
                // steps as Image01.
                if (image14 == null)
                {
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData14))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image14 = new Bitmap(souImg, souImg.Size);
                }
                return image14;
            }
        }
        public static System.Drawing.Image Image15
        {
            get
            {
                if (image15 == null)
                {
                    // Image15 decodes ImageData15 the same way: the temporary stream and source
                    // image are disposed, and only the Bitmap copy is kept.
                    using (System.IO.MemoryStream souImgStream = new System.IO.MemoryStream(ImageData15))
                    using (Image souImg = Image.FromStream(souImgStream))
                        image15 = new Bitmap(souImg, souImg.Size);
                }
                // Image15 returns the cached copy, so repeated reads cost only this null check and
                // the return.
                return image15;
            }
        }
    }
}
