#pragma warning disable 1591

namespace Prirador.Sharepoint.Activities.Net.Images
{
    
    
    /// <summary>
    /// Provides methods for resizing, cropping and saving images.
    /// </summary>
    internal static class ImageResizer
    {
        /// <summary>
        /// You need to save the image you resize to file using this method
        /// </summary>
        /// <param name="image">An image you wish to save</param>
        /// <param name="sharePointFile">A SharePoint file where you'd like to save a file</param>
        public static void SaveToSharePointFile(System.Drawing.Image image, Microsoft.SharePoint.SPFile sharePointFile)
        {
            // The checks run before any encoding, so a null argument never leaves a half-written
            // stream behind.
            if (image == null)
            {
                throw new System.ArgumentNullException("image");
            }

            if (sharePointFile == null)
            {
                throw new System.ArgumentNullException("sharePointFile");
            }

            // The whole image is encoded in memory before SharePoint is touched, so an unsupported
            // extension throws before the stored file changes.
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                string name = sharePointFile.Name;
                // The output format follows the file's own extension, not the format the image was
                // loaded from, so the bytes written match the name the file keeps. The extension
                // is lowercased, so ".JPG" and ".jpg" take the same branch, and a name without an
                // extension falls to the default branch and throws.
                string extension = System.IO.Path.GetExtension(name).ToLower();
                string errorText;
                switch (extension)
                {
                    case ".jpg":
                    case ".jpeg":
                    case ".jpe":
                        // JPEG is written at a fixed quality of 85, the upper value SaveAsJpeg
                        // recommends. The other formats use the encoder defaults.
                        SaveAsJpeg(image, 85, memoryStream);
                        break;
                    case ".png":
                        image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    case ".bmp":
                        image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
                        break;
                    case ".tiff":
                    case ".tif":
                        image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Tiff);
                        break;
                    default:
                        throw new System.ArgumentOutOfRangeException("Extension", extension, "File Format is not supported");
                }

                // Writes into the same SPFile that was passed in, so the item keeps its name and
                // URL.
                memoryStream.Position = 0;
                sharePointFile.SaveBinary(memoryStream, true, true, null, null, null, out errorText);
            }
        }

        /// <summary>
        /// You need to save the image you resize to file using this method
        /// </summary>
        /// <param name="image">An image you wish to save</param>
        /// <param name="quality">
        /// The value of the level of quality of the output images.
        /// Value can be from 0 to 100.
        /// But make value more than 85 not recommended.
        /// If make number less then image quality will be more low.
        /// </param>
        /// <param name="stream">The Stream, where image will be saved</param>
        public static void SaveAsJpeg(System.Drawing.Image image, int quality, System.IO.Stream stream)
        {
            // Setup Parameter.
            System.Drawing.Imaging.EncoderParameter ep = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);

            // Save the file in jpeg format with our settings.
            System.Drawing.Imaging.ImageCodecInfo ici = GetCodecInfoForMime("image/jpeg");
            if (ici != null)
            {
                // Quality is the only encoder parameter passed. The cast to long picks the
                // EncoderParameter overload that takes a single 64-bit value.
                System.Drawing.Imaging.EncoderParameters eps = new System.Drawing.Imaging.EncoderParameters(1);
                eps.Param[0] = ep;
                image.Save(stream, ici, eps);
            }
        }

        /// <summary>
        /// Get CodecInfo for the mime type. For example: JpegCodec - "image/jpeg"
        /// </summary>
        /// <param name="mimeType">Mime type</param>
        /// <returns>ImageCodecInfo</returns>
        private static System.Drawing.Imaging.ImageCodecInfo GetCodecInfoForMime(string mimeType)
        {
            // Looks through the GDI+ encoders installed on the machine. The MimeType comparison is
            // exact and case-sensitive, and null comes back when nothing matches.
            System.Drawing.Imaging.ImageCodecInfo[] icis = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < icis.Length; i++)
            {
                if (icis[i].MimeType == mimeType)
                {
                    return icis[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Resizes an image.
        /// </summary>
        /// <param name="img">The image to resize.</param>
        /// <param name="newWidth">The width to resize the image to.</param>
        /// <param name="newHeight">The height to resize the image to.</param>
        /// <returns>The resized image.</returns>
        public static System.Drawing.Image DrawScaledImage(System.Drawing.Image img, int newWidth, int newHeight)
        {
            // The bitmap has exactly the requested size, and the caller owns and disposes it. A
            // width or height of zero or less makes the Bitmap constructor throw
            // ArgumentException.
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(newWidth, newHeight);

            using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bmp))
            {
                SetHighQuality(gfx);
                // Drawing into the full rectangle stretches the source. Proportions are kept only
                // if the caller passes sizes with the same ratio.
                gfx.DrawImage(img, 0, 0, newWidth, newHeight);
            }

            return bmp;
        }

        /// <summary>
        /// Set High quality option for graphics for good quality of image after resizing
        /// </summary>
        /// <param name="graphics">Graphics object for setup settings</param>
        private static void SetHighQuality(System.Drawing.Graphics graphics)
        {
            // These settings trade speed for quality when scaling. SourceOver blends the source
            // over the new bitmap, which starts out transparent.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
        }

        /// <summary>
        /// Crop image to show user what he want
        /// </summary>
        /// <param name="img">Image for cropping</param>
        /// <param name="cropArea">Rectangle with position and size which we need to crop from original image</param>
        /// <returns>Cropped image</returns>
        public static System.Drawing.Image CropImage(System.Drawing.Image img, System.Drawing.Rectangle cropArea)
        {
            if (img == null)
            {
                throw new System.ArgumentNullException("img");
            }

            // Copying into a Bitmap first lets Clone work for any Image. Clone throws
            // OutOfMemoryException when cropArea reaches outside the image.
            System.Drawing.Bitmap newImage = new System.Drawing.Bitmap(img);

            System.Drawing.Bitmap cropped = newImage.Clone(cropArea, newImage.PixelFormat);
            return cropped;
        }

        /// <summary>
        /// Resize and smart crop an image based upon side of the photo
        /// </summary>
        /// <param name="img">A photo you wish to resize</param>
        /// <param name="newWidth">Required image's width</param>
        /// <param name="newHeight">Required image's height</param>
        /// <param name="smartCropping">
        /// Smart resize -  resize the image so that the new image will exactly fit the specified width and height,
        /// retaining its original proportions. If necessary, the image will be trimmed.
        /// For small images (i.e. less than required size) will be no use this method.
        /// </param>
        /// <returns>The resized image.</returns>
        public static System.Drawing.Image ResizeWithCrop(System.Drawing.Image img, int newWidth, int newHeight, bool smartCropping)
        {
            System.Drawing.Image image = null;
            if (smartCropping)
            {
                double ratioX = (double)newWidth / (double)img.Width;
                double ratioY = (double)newHeight / (double)img.Height;
                // Scales by the larger ratio so that both sides reach at least the target, then
                // trims the overflow evenly from the longer side. For example, 800x600 to 200x200
                // gives ratioX 0.25 and ratioY 0.333, so the image is scaled to 266x200 and
                // cropped from x = 33.
                if (ratioX > ratioY)
                {
                    // In this branch img.Height * ratioX is above newHeight, so after truncation
                    // the vertical offset is never negative. For example, 600x800 to 200x200
                    // scales to 200x266 and crops from y = 33.
                    image = DrawScaledImage(img, newWidth, (int)(img.Height * ratioX));
                    image = CropImage(image, new System.Drawing.Rectangle(0, ((image.Height - newHeight) / 2), newWidth, newHeight));
                }
                else
                {
                    image = DrawScaledImage(img, (int)(img.Width * ratioY), newHeight);
                    image = CropImage(image, new System.Drawing.Rectangle(((image.Width - newWidth) / 2), 0, newWidth, newHeight));
                }
            }
            else
            {
                // Without smart cropping the image is stretched to exactly the target size,
                // whatever its proportions.
                image = DrawScaledImage(img, newWidth, newHeight);
            }

            return image;
        }

        /// <summary>
        /// Resize the image to the specified percentage.
        /// </summary>
        /// <param name="image">An image you wish to resize</param>
        /// <param name="percent">The percentage by which to resize the image, eg. 60</param>
        /// <returns>Resized image</returns>
        public static System.Drawing.Image ScaleByPercent(System.Drawing.Image image, int percent)
        {
            // For example, 1000x750 at 60 percent gives 600x450. Fractions are truncated, so a
            // very small percent can give a side of zero, and the Bitmap constructor then throws.
            return DrawScaledImage(image, (int)((image.Width * percent) / 100.0d), (int)((image.Height * percent) / 100.0d));
        }

        /// <summary>
        /// Resize the image given a desired width or height
        /// </summary>
        /// <param name="image">An image you wish to modify</param>
        /// <param name="size">The desired width or height in pixels</param>
        /// <param name="type">Defines what side we want to change, eg. <see cref="ResizeImageBasedOnSideType.LongSide"/></param>
        /// <returns>A resized image based on our desired image size</returns>
        public static System.Drawing.Image ResizeBySide(System.Drawing.Image image, int size, ResizeImageBasedOnSideType type)
        {
            System.Drawing.Image img;
            if (type == ResizeImageBasedOnSideType.Width)
            {
                // The fixed side gets exactly size, and the other side follows the same ratio and
                // is truncated. For example, 1000x750 at width 400 gives a ratio of 0.4 and a
                // result of 400x300.
                double ratio = ((double)size) / ((double)image.Width);
                img = DrawScaledImage(image, size, (int)((image.Height * ratio)));
            }
            else if (type == ResizeImageBasedOnSideType.Height)
            {
                double ratio = ((double)size) / ((double)image.Height);
                img = DrawScaledImage(image, (int)((image.Width * ratio)), size);
            }
            else if (type == ResizeImageBasedOnSideType.LongSide)
            {
                // A square image takes the height branch here, which gives the same result as the
                // width branch.
                if (image.Width > image.Height)
                {
                    double ratio = ((double)size) / ((double)image.Width);
                    img = DrawScaledImage(image, size, (int)((image.Height * ratio)));
                }
                else
                {
                    double ratio = ((double)size) / ((double)image.Height);
                    img = DrawScaledImage(image, (int)((image.Width * ratio)), size);
                }
            }
            else if (type == ResizeImageBasedOnSideType.ShortSide)
            {
                // A square image takes the height branch here too, so it comes out as size x size.
                if (image.Width < image.Height)
                {
                    double ratio = ((double)size) / ((double)image.Width);
                    img = DrawScaledImage(image, size, (int)((image.Height * ratio)));
                }
                else
                {
                    double ratio = ((double)size) / ((double)image.Height);
                    img = DrawScaledImage(image, (int)((image.Width * ratio)), size);
                }
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("type", type, "Wrong Type");
            }

            return img;
        }
    }
}
