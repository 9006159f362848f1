/*
 * Raster and text-drawing helpers built on System.Drawing: cropping, alpha scaling, recolouring,
 * and a convolution blur that works on locked 32bpp ARGB pixel buffers through unsafe pointers.
 * GetGaussianKernel builds and caches one-dimensional weight kernels. ApplyConvolution runs a
 * kernel once across the image, and a second time down it when the kernel's Clamp flag is set.
 * DrawStringWithShadow and DrawTextWithImage chain these pieces: they render the text or image in
 * the shadow colour into a scratch bitmap, blur it, fade it with an alpha-scaling colour matrix,
 * draw it offset beneath the real content, and then draw the content. The static identity matrix
 * and clamp table are only read after the static constructor fills them, while the kernel cache
 * grows as new radii are requested; smaller helpers map alignments to StringFormat values, shift
 * or scale colour channels, and write and read "#RRGGBB[AA]" colour strings.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Holds only static members; its shared state lives in three static fields that the static
    /// constructor sets up once.
    /// </summary>
    internal sealed class ImageEffects
    {
        /// <summary>
        /// Maps a float radius to the ConvolutionKernel built for it. GetGaussianKernel fills it
        /// lazily under a lock and never removes entries, so one entry remains for each distinct
        /// radius ever requested.
        /// </summary>
        private static HybridDictionary kernelCache;
        /// <summary>
        /// 5x5 identity colour matrix. Each alpha-scaling call builds a ColorMatrix from it and
        /// changes only element [3,3], the alpha multiplier.
        /// </summary>
        private static float[][] identityMatrix;
        /// <summary>
        /// Lookup of 768 entries that clamps any value from -255 to 512 into a byte.
        /// ApplyConvolution pins it at index 255, so clamp[v] reads clampTable[v + 255].
        /// </summary>
        private readonly static byte[] clampTable;
        /// <summary>
        /// Private, so no instance can be created; every member is used through the type.
        /// </summary>
        private ImageEffects()
        {
        }
        static ImageEffects()
        {
            kernelCache = new HybridDictionary(64);
            // Rows and columns follow GDI+ order R, G, B, A, then the translation row; the
            // diagonal of ones leaves every pixel unchanged.
            identityMatrix = new float[][] { new float[] { 1f, 0f, 0f, 0f, 0f }, new float[] { 0f, 1f, 0f, 0f, 0f }, new float[] { 0f, 0f, 1f, 0f, 0f }, new float[] { 0f, 0f, 0f, 1f, 0f }, new float[] { 0f, 0f, 0f, 0f, 1f } };
            clampTable = new byte[768];
            // Entry i holds i - 255 limited to 0..255: i = 100 gives 0, i = 400 gives 145, i = 600
            // gives 255.
            for (int index = 0; index < 768; index++)
            {
                int value = index - 255;
                clampTable[index] = (byte)(value < 0 ? 0 : (value > 255 ? 255 : value));
            }
        }
        /// <summary>
        /// Copies the region bounds of source into a new bitmap of the given pixel format, pixel
        /// for pixel, since the source and destination rectangles have the same size.
        /// </summary>
        public static Bitmap CropImage(Bitmap source, Rectangle bounds, PixelFormat format)
        {
            // A rectangle covering the whole image takes the Clone shortcut, so that result keeps
            // the source's own pixel format rather than format.
            if (bounds.X == 0 && bounds.Y == 0 && bounds.Width == source.Width && bounds.Height == source.Height)
            {
                return source.Clone() as Bitmap;
            }
            // Created outside the try, so a failure here, such as a zero width, propagates to the
            // caller instead of producing null.
            Bitmap result = new Bitmap(bounds.Width, bounds.Height, format);
            try
            {
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    graphics.DrawImage(source, new Rectangle(0, 0, bounds.Width, bounds.Height), bounds, GraphicsUnit.Pixel);
                }
            }
            catch
            {
                // Any drawing failure is swallowed: the half-made bitmap is disposed and the
                // caller gets null, so callers have to check for null.
                if (result != null)
                {
                    result.Dispose();
                }
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Returns a new 32bpp ARGB copy of image whose alpha is multiplied by opacity / 255.
        /// Opacity 255 keeps alpha, 128 turns alpha 255 into about 128, and 0 makes every pixel
        /// invisible. The caller owns the result and has to dispose it.
        /// </summary>
        public static Bitmap SetOpacity(Image image, int opacity)
        {
            Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            ColorMatrix matrix = new ColorMatrix(identityMatrix);
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // Element [3,3] scales the alpha channel only; red, green and blue pass through
                // unchanged.
                matrix[3, 3] = opacity / 255f;
                attributes.ClearColorMatrix();
                // ColorAdjustType.Bitmap applies the matrix to bitmap drawing, which is what the
                // DrawImage call below performs.
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                Graphics graphics = Graphics.FromImage(result);
                try
                {
                    // Draws at the image's own size with the attributes, so pixels map one-to-one
                    // and only alpha changes.
                    graphics.DrawImage(image, new Rectangle(0, 0, result.Width, result.Height), 0, 0, result.Width, result.Height, GraphicsUnit.Pixel, attributes);
                }
                finally
                {
                    if (graphics != null)
                    {
                        graphics.Dispose();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Replaces the colour of every pixel with color's RGB while keeping a masked form of that
        /// pixel's alpha, giving a one-colour silhouette of the image. With createCopy true, the
        /// pixels go into a new bitmap that the caller owns. With createCopy false, source is
        /// rewritten in place, and because result is never assigned on that path, the method
        /// returns null.
        /// </summary>
        public static unsafe Bitmap ApplyColorOverlay(Bitmap source, Color color, bool createCopy)
        {
            Bitmap result = null;
            BitmapData sourceData = null;
            BitmapData targetData = null;
            try
            {
                if (createCopy)
                {
                    result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                    // Both bitmaps are locked as 32bpp ARGB, so each pixel is read and written as
                    // one int laid out as 0xAARRGGBB.
                    sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    targetData = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                }
                else
                {
                    sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    // In place, source and target share one lock, so both pointers walk the same
                    // memory and each pixel is read before it is overwritten.
                    targetData = sourceData;
                }
                int* sourcePixel = (int*)sourceData.Scan0.ToPointer();
                int* targetPixel = (int*)targetData.Scan0.ToPointer();
                // Row padding measured in ints: stride / 4 minus the width. For 32bpp rows it is
                // usually 0, but skipping it keeps each row starting on its stride.
                int padding = (sourceData.Stride >> 2) - source.Width;
                // Packs the overlay colour into the low 24 bits; for example R = 0x20, G = 0x40, B
                // = 0x60 gives 0x204060.
                int rgb = ((color.R << 0x10) | (color.G << 8) | color.B);
                // Bitwise mask applied to the source alpha byte. An opaque colour yields
                // 0xFF000000 and keeps the source alpha whole. A = 0x80 keeps only the top bit, so
                // source alpha 0xFF becomes 0x80 and 0x7F becomes 0.
                int alphaMask = ((color.A == 0xff) ? -16777216 : (color.A << 0x18));
                int width = source.Width;
                int height = source.Height;
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                    {
                        *targetPixel = (((*sourcePixel) & alphaMask) | rgb);
                        sourcePixel++;
                        targetPixel++;
                    }
                    // Jumps over the row padding so the next row starts at its stride boundary.
                    sourcePixel += padding;
                    targetPixel += padding;
                }
            }
            catch (Exception)
            {
                // Only a created copy is non-null here. It is unlocked, and targetData cleared so
                // finally does not unlock it again, then it is disposed before the exception is
                // rethrown.
                if (result != null)
                {
                    if (targetData != null)
                    {
                        result.UnlockBits(targetData);
                        targetData = null;
                    }
                    if (createCopy)
                    {
                        result.Dispose();
                    }
                }
                throw;
            }
            finally
            {
                // Runs on success and on failure; in the in-place case this single unlock also
                // releases targetData, which is the same object.
                if (sourceData != null)
                {
                    source.UnlockBits(sourceData);
                }
                // Skipped when result is null, i.e. in place, because that lock was already
                // released through source above.
                if ((targetData != null) && (result != null))
                {
                    result.UnlockBits(targetData);
                }
            }
            return result;
        }
        /// <summary>
        /// Convolves source with kernel into a new 32bpp ARGB bitmap, treating the four bytes of
        /// each pixel independently. Samples outside the image and fully zero pixels are left out
        /// and their weights removed from the divisor, so edges and transparent areas do not pull
        /// colours toward black. When kernel.Clamp is set, a second pass applies the same weights
        /// with the axes swapped to the first pass's output, turning a one-dimensional kernel into
        /// a separable two-dimensional blur. The caller owns the returned bitmap.
        /// </summary>
        public static unsafe Bitmap ApplyConvolution(Bitmap source, ConvolutionKernel kernel)
        {
            Bitmap result = null, firstPass = null;
            BitmapData sourceData = null, targetData = null;
            try
            {
                result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                targetData = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                int kernelRows = kernel.Rows;
                int kernelColumns = kernel.Columns;
                // Half extents of the kernel. The first pass centres the Rows axis horizontally
                // and the Columns axis vertically on the pixel; for example Rows = 5 and Columns =
                // 1 give halfRows 2 and halfColumns 0.
                int halfRows = kernelRows >> 1;
                int halfColumns = kernelColumns >> 1;
                int height = source.Height;
                int width = source.Width;
                // Padding after each row, in bytes and in pixels. The result has the same width
                // and format, so the same padding advances both the source and destination
                // pointers.
                int rowPadding = sourceData.Stride - (source.Width << 2);
                int rowPaddingPixels = rowPadding >> 2;
                // Byte offsets from the current pixel to each kernel sample, computed once so the
                // inner loop only adds.
                int[,] offsets = BuildOffsets(kernel, sourceData.Stride);
                int[,] transposedOffsets = null;
                int divisor = kernel.Divisor;
                int offset = kernel.Offset;
                // Offsets for the second pass are prepared from the source stride; the first
                // pass's output has the same width and format, so it has the same stride.
                if (kernel.Clamp)
                {
                    transposedOffsets = BuildTransposedOffsets(kernel, sourceData.Stride);
                }
                // Regroups Weights[i, j] into weightRows[j][i], so the inner loop walks one
                // vertical kernel line at a time over a plain array.
                int[][] weightRows = new int[kernelColumns][];
                for (int row = 0; row < kernelColumns; row++)
                {
                    int[] weights = new int[kernelRows];
                    for (int column = 0; column < kernelRows; column++)
                    {
                        weights[column] = kernel.Weights[column, row];
                    }
                    weightRows[row] = weights;
                }
                // Same regrouping for the byte offsets, so offsetRows[j][i] pairs with
                // weightRows[j][i].
                int[][] offsetRows = new int[kernelColumns][];
                for (int row = 0; row < kernelColumns; row++)
                {
                    int[] rowOffsets = new int[kernelRows];
                    for (int column = 0; column < kernelRows; column++)
                    {
                        rowOffsets[column] = offsets[column, row];
                    }
                    offsetRows[row] = rowOffsets;
                }
                // Pinned at the middle entry so clamp[v] accepts negative v: clamp[-20] is 0,
                // clamp[130] is 130, clamp[300] is 255.
                fixed (byte* clamp = &clampTable[255])
                {
                    byte* src = (byte*)sourceData.Scan0.ToPointer();
                    byte* dst = (byte*)targetData.Scan0.ToPointer();
                    // Int view of the same source pointer, used to test a whole pixel for zero in
                    // one read.
                    int* srcPixels = (int*)src;
                    for (int y = 0; y < height; y++)
                    {
                        // First source row this output row's kernel touches.
                        int top = y - halfColumns;
                        for (int x = 0; x < width; x++)
                        {
                            // Each output pixel starts from the kernel's full divisor; the weights
                            // of unusable samples are taken off below.
                            int red = 0, green = 0, blue = 0, alpha = 0;
                            int colorDivisor = divisor, alphaDivisor = divisor;
                            for (int j = 0; j < kernelColumns; j++)
                            {
                                int[] weights = weightRows[j];
                                int sampleY = top + j;
                                // A whole kernel line lies above or below the image: all its
                                // weights come off both divisors and nothing is summed.
                                if ((sampleY < 0) || (sampleY >= height))
                                {
                                    for (int i = 0; i < kernelRows; i++)
                                    {
                                        int weight = weights[i];
                                        colorDivisor -= weight;
                                        alphaDivisor -= weight;
                                    }
                                    continue;
                                }
                                int[] rowOffsets = offsetRows[j];
                                int left = x - halfRows;
                                for (int i = 0; i < kernelRows; i++)
                                {
                                    int pixelOffset = rowOffsets[i];
                                    int weight = weights[i];
                                    int sampleX = left + i;
                                    // The sample is outside the image horizontally, where the
                                    // offset would reach into a neighbouring row or past the
                                    // buffer. It is skipped and its weight removed from both
                                    // divisors.
                                    if ((sampleX < 0) || (sampleX >= width))
                                    {
                                        colorDivisor -= weight;
                                        alphaDivisor -= weight;
                                        continue;
                                    }
                                    // A pixel whose four bytes are all zero adds nothing and drops
                                    // out of the colour divisor only. It lowers the averaged alpha
                                    // but does not darken the averaged colour.
                                    if (srcPixels[pixelOffset >> 2] == 0)
                                    {
                                        colorDivisor -= weight;
                                        continue;
                                    }
                                    blue += src[pixelOffset + 0] * weight;
                                    green += src[pixelOffset + 1] * weight;
                                    red += src[pixelOffset + 2] * weight;
                                    alpha += src[pixelOffset + 3] * weight;
                                }
                            }
                            // The floor of 1 keeps the division defined when every weight was
                            // removed; the sums are then 0 and the channel becomes just offset.
                            if (colorDivisor < 1)
                            {
                                colorDivisor = 1;
                            }
                            if (alphaDivisor < 1)
                            {
                                alphaDivisor = 1;
                            }
                            // Example with weights 449, 531, 449 and divisor 1429: at x = 0 the
                            // left sample is dropped, both divisors become 980, and an opaque
                            // pixel keeps alpha (531 + 449) * 255 / 980 = 255, so the edge does
                            // not fade.
                            blue = (blue / colorDivisor) + offset;
                            green = (green / colorDivisor) + offset;
                            red = (red / colorDivisor) + offset;
                            alpha = (alpha / alphaDivisor) + offset;
                            // The clamp table limits each channel to 0..255 before it is stored in
                            // B, G, R, A byte order.
                            dst[0] = clamp[blue];
                            dst[1] = clamp[green];
                            dst[2] = clamp[red];
                            dst[3] = clamp[alpha];
                            // Advances one pixel in all three views of the buffers together.
                            src += 4;
                            dst += 4;
                            srcPixels++;
                        }
                        // Skips the row padding in the int view, counted in pixels, and in both
                        // byte views, counted in bytes.
                        srcPixels += rowPaddingPixels;
                        src += rowPadding;
                        dst += rowPadding;
                    }
                    // Second pass: the first pass's output becomes the input, and a fresh bitmap
                    // receives the result.
                    if (kernel.Clamp)
                    {
                        // The original source is no longer read, so its lock is released now.
                        // sourceData then takes over the first pass's lock, which finally releases
                        // through firstPass.
                        source.UnlockBits(sourceData);
                        firstPass = result;
                        result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                        sourceData = targetData;
                        targetData = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                        src = (byte*)sourceData.Scan0.ToPointer();
                        dst = (byte*)targetData.Scan0.ToPointer();
                        srcPixels = (int*)src;
                        // offsetRows[i][j] now holds (j - halfRows) * stride + (i - halfColumns) *
                        // 4, so the kernel's Rows axis runs vertically and its Columns axis
                        // horizontally.
                        offsetRows = new int[kernelColumns][];
                        for (int row = 0; row < kernelColumns; row++)
                        {
                            int[] columnOffsets = new int[kernelRows];
                            for (int column = 0; column < kernelRows; column++)
                            {
                                columnOffsets[column] = transposedOffsets[row, column];
                            }
                            offsetRows[row] = columnOffsets;
                        }
                        // Weights are regrouped as in the first pass; only the offsets and the
                        // loop axes are swapped.
                        weightRows = new int[kernelRows][];
                        for (int row = 0; row < kernelColumns; row++)
                        {
                            int[] weights = new int[kernelRows];
                            for (int column = 0; column < kernelRows; column++)
                            {
                                weights[column] = kernel.Weights[column, row];
                            }
                            weightRows[row] = weights;
                        }
                        for (int y = 0; y < height; y++)
                        {
                            // In this pass the Rows axis is vertical, so the first sampled row is
                            // y - halfRows and the first sampled column is x - halfColumns.
                            int top = y - halfRows;
                            for (int x = 0; x < width; x++)
                            {
                                int red = 0, green = 0, blue = 0, alpha = 0;
                                int colorDivisor = divisor, alphaDivisor = divisor;
                                int left = x - halfColumns;
                                for (int i = 0; i < kernelColumns; i++)
                                {
                                    int[] weights = weightRows[i];
                                    int sampleX = left + i;
                                    // A whole kernel line left or right of the image is dropped,
                                    // and its weights come off both divisors.
                                    if ((sampleX < 0) || (sampleX >= width))
                                    {
                                        for (int j = 0; j < kernelRows; j++)
                                        {
                                            int weight = weights[j];
                                            colorDivisor -= weight;
                                            alphaDivisor -= weight;
                                        }
                                        continue;
                                    }
                                    int[] columnOffsets = offsetRows[i];
                                    for (int j = 0; j < kernelRows; j++)
                                    {
                                        int pixelOffset = columnOffsets[j];
                                        int weight = weights[j];
                                        int sampleY = top + j;
                                        if ((sampleY < 0) || (sampleY >= height))
                                        {
                                            colorDivisor -= weight;
                                            alphaDivisor -= weight;
                                            continue;
                                        }
                                        // Same zero-pixel rule as in the first pass: only the
                                        // colour divisor shrinks.
                                        if (srcPixels[pixelOffset >> 2] == 0)
                                        {
                                            colorDivisor -= weight;
                                            continue;
                                        }
                                        blue += src[pixelOffset + 0] * weight;
                                        green += src[pixelOffset + 1] * weight;
                                        red += src[pixelOffset + 2] * weight;
                                        alpha += src[pixelOffset + 3] * weight;
                                    }
                                }
                                if (colorDivisor < 1)
                                {
                                    colorDivisor = 1;
                                }
                                if (alphaDivisor < 1)
                                {
                                    alphaDivisor = 1;
                                }
                                blue = (blue / colorDivisor) + offset;
                                green = (green / colorDivisor) + offset;
                                red = (red / colorDivisor) + offset;
                                alpha = (alpha / alphaDivisor) + offset;
                                dst[0] = clamp[blue];
                                dst[1] = clamp[green];
                                dst[2] = clamp[red];
                                dst[3] = clamp[alpha];
                                src += 4;
                                dst += 4;
                                srcPixels++;
                            }
                            srcPixels += rowPaddingPixels;
                            src += rowPadding;
                            dst += rowPadding;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The bitmap being built is unlocked and disposed before rethrowing; targetData is
                // cleared so finally does not unlock it a second time.
                if (result != null)
                {
                    if (targetData != null)
                    {
                        result.UnlockBits(targetData);
                        targetData = null;
                    }
                    result.Dispose();
                }
                throw;
            }
            finally
            {
                // sourceData belongs to source in a single pass, but to firstPass after the
                // switch. The intermediate bitmap is unlocked and disposed here on success and on
                // failure alike.
                if (sourceData != null)
                {
                    if (firstPass == null)
                    {
                        source.UnlockBits(sourceData);
                    }
                    else
                    {
                        firstPass.UnlockBits(sourceData);
                        firstPass.Dispose();
                    }
                }
                // Releases the lock on the bitmap being returned, so the caller can use it.
                if (targetData != null)
                {
                    result.UnlockBits(targetData);
                }
            }
            return result;
        }
        /// <summary>
        /// Byte offset of each kernel sample from the centre pixel: the Rows index steps
        /// horizontally by 4 bytes and the Columns index steps vertically by one stride. With a 3x3
        /// kernel and stride 400, offsets[0, 0] is -404 (up and left) and offsets[2, 1] is 4 (one
        /// pixel right).
        /// </summary>
        private static int[,] BuildOffsets(ConvolutionKernel kernel, int stride)
        {
            int rows = kernel.Rows;
            int columns = kernel.Columns;
            int[,] offsets = new int[rows, columns];
            int halfRows = rows >> 1;
            int halfColumns = columns >> 1;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    offsets[row, column] = ((column - halfColumns) * stride + ((row - halfRows) << 2));
                }
            }
            return offsets;
        }
        /// <summary>
        /// Axes are swapped from BuildOffsets: the Rows index steps vertically by one stride and
        /// the Columns index horizontally by 4 bytes, with the array indexed [column, row]. For a
        /// 5x1 kernel and stride 400, offsets[0, 0] is -800, two rows up.
        /// </summary>
        private static int[,] BuildTransposedOffsets(ConvolutionKernel kernel, int stride)
        {
            int columns = kernel.Columns;
            int rows = kernel.Rows;
            int[,] offsets = new int[columns, rows];
            int halfColumns = columns >> 1;
            int halfRows = rows >> 1;
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    offsets[column, row] = ((row - halfRows) * stride + ((column - halfColumns) << 2));
                }
            }
            return offsets;
        }
        /// <summary>
        /// Builds a one-dimensional kernel of odd length with Gaussian-shaped integer weights and
        /// passes it to ConvolutionKernel together with their sum, 0 and true. Results are cached
        /// per radius; checking, locking and checking again means two threads asking for a new
        /// radius build it only once.
        /// </summary>
        public static ConvolutionKernel GetGaussianKernel(float radius)
        {
            object cached = kernelCache[radius];
            if (cached == null)
            {
                lock (typeof(ImageEffects))
                {
                    cached = kernelCache[radius];
                    if (cached == null)
                    {
                        int total = 0;
                        // Length is the radius rounded up and forced odd so there is a centre
                        // sample: radius 3 gives 3, radius 4 gives 5, radius 2.5 gives 3.
                        int size = (int)Math.Ceiling((double)radius);
                        if ((size & 1) == 0)
                        {
                            size++;
                        }
                        // A single column of size entries; ApplyConvolution treats the first index
                        // as its horizontal axis in the first pass.
                        int[,] weights = new int[size, 1];
                        // Holds 2 * radius, the exponent's denominator; the 10000 factor below
                        // makes the rounded integer weights large enough to keep precision.
                        double twoSigmaSquared = 2f * radius;
                        double scale = (1d / (twoSigmaSquared * Math.PI)) * 10000d;
                        int center = size >> 1;
                        // For radius 3: scale = 10000 / (6 * pi), about 530.5; each side weight is
                        // round(530.5 * e^(-1/6)) = 449 and the centre is 531, giving weights 449,
                        // 531, 449 and a total of 1429.
                        for (int distance = 1; distance <= center; distance++)
                        {
                            int weight = (int)Math.Round(scale * Math.Pow(Math.E, -((distance * distance) / twoSigmaSquared)));
                            weights[distance + center, 0] = weight;
                            weights[center - distance, 0] = weight;
                            total += (weight + weight);
                        }
                        int centerWeight = (int)Math.Round(scale * Math.Pow(Math.E, 0d));
                        weights[center, 0] = centerWeight;
                        total += centerWeight;
                        // Avoids a zero divisor when every weight rounds to 0, which happens for
                        // very large radii where scale falls below 0.5.
                        if (total == 0)
                        {
                            total = 1;
                        }
                        // Finds the first non-zero weight and cuts that many entries from both
                        // ends. The weights are symmetric, so only zeros are removed and total
                        // stays correct. Nothing is trimmed if the first weight is non-zero or if
                        // all weights are zero.
                        for (int start = 0; start < size; start++)
                        {
                            if (weights[start, 0] == 0)
                            {
                                continue;
                            }
                            if (start == 0)
                            {
                                break;
                            }
                            int[,] trimmed = new int[size - start - start, 1];
                            for (int index = 0; index < (size - start - start); index++)
                            {
                                trimmed[index, 0] = weights[index + start, 0];
                            }
                            weights = trimmed;
                            break;
                        }
                        cached = new ConvolutionKernel(weights, total, 0, true);
                        // Stored while the lock is held; later calls with the same radius receive
                        // this same instance.
                        kernelCache[radius] = cached;
                    }
                }
            }
            return (ConvolutionKernel)cached;
        }
        /// <summary>
        /// Draws text inside bounds with brush. If shadow is enabled, it first draws a blurred,
        /// faded copy of the text in the shadow colour, moved by the shadow's offsets. Nothing is
        /// drawn for null or empty text.
        /// </summary>
        public static void DrawStringWithShadow(Graphics graphics, string text, Font font, Brush brush, RectangleF bounds, DropShadow shadow, StringFormat format)
        {
            if ((text == null) || (text.Length == 0))
            {
                return;
            }
            if ((shadow != null) && shadow.Enabled)
            {
                graphics.MeasureString(text, font, new SizeF(bounds.Width, bounds.Height), format);
                // Inset of the text inside the scratch bitmap: half the shadow size, bumped to
                // odd. Size 4 gives 2 and then 3; size 7 gives 3.
                int margin = shadow.Size / 2;
                if ((margin & 1) == 0)
                {
                    margin++;
                }
                int size = shadow.Size;
                // The scratch bitmap is larger than bounds by the shadow size in width and twice
                // that in height, leaving room for the blur to spread.
                using (Bitmap shadowImage = new Bitmap((int)Math.Ceiling((double)(bounds.Width + size)), (int)Math.Ceiling((double)(bounds.Height + size + size)), PixelFormat.Format32bppArgb))
                {
                    shadowImage.MakeTransparent(Color.White);
                    using (Graphics shadowGraphics = Graphics.FromImage(shadowImage))
                    {
                        using (Brush shadowBrush = new SolidBrush(shadow.Color))
                        {
                            // Copies the target's rendering settings so the shadow glyphs have the
                            // same shapes as the text drawn later.
                            shadowGraphics.TextRenderingHint = graphics.TextRenderingHint;
                            shadowGraphics.SmoothingMode = graphics.SmoothingMode;
                            shadowGraphics.CompositingMode = graphics.CompositingMode;
                            shadowGraphics.CompositingQuality = graphics.CompositingQuality;
                            shadowGraphics.DrawString(text, font, shadowBrush, new RectangleF(margin, margin, bounds.Width, bounds.Height), format);
                        }
                    }
                    // Blurred with a Gaussian whose radius is the shadow size; the scratch and
                    // blurred bitmaps are disposed when their blocks end.
                    using (Bitmap blurred = ApplyConvolution(shadowImage, GetGaussianKernel(shadow.Size)))
                    {
                        ColorMatrix matrix = new ColorMatrix(identityMatrix);
                        using (ImageAttributes attributes = new ImageAttributes())
                        {
                            // The blurred shadow's alpha is scaled by Opacity / 255, in the same
                            // way as SetOpacity.
                            matrix[3, 3] = shadow.Opacity / 255f;
                            attributes.ClearColorMatrix();
                            attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                            // Subtracting margin cancels the inset used in the scratch bitmap, so
                            // the shadow text lands at bounds moved by OffsetX and OffsetY.
                            graphics.DrawImage(blurred, new Rectangle((int)Math.Round((double)((bounds.X + shadow.OffsetX) - margin)), (int)Math.Round((double)((bounds.Y + shadow.OffsetY) - margin)), blurred.Width, blurred.Height), 0, 0, blurred.Width, blurred.Height, GraphicsUnit.Pixel, attributes);
                        }
                    }
                }
            }
            // Drawn last so the real text covers its shadow.
            graphics.DrawString(text, font, brush, bounds, format);
        }
        /// <summary>
        /// Returns a copy of baseFormat whose vertical (LineAlignment) and horizontal (Alignment)
        /// alignment follow alignment's row and column; BottomRight, for example, gives Far and
        /// Far. baseFormat itself is untouched, and the caller owns the copy.
        /// </summary>
        public static StringFormat ToStringFormat(StringFormat baseFormat, ContentAlignment alignment)
        {
            StringFormat result = new StringFormat(baseFormat);
            if (((alignment == ContentAlignment.TopCenter) || (alignment == ContentAlignment.TopLeft)) || (alignment == ContentAlignment.TopRight))
            {
                result.LineAlignment = StringAlignment.Near;
            }
            if (((alignment == ContentAlignment.MiddleCenter) || (alignment == ContentAlignment.MiddleLeft)) || (alignment == ContentAlignment.MiddleRight))
            {
                result.LineAlignment = StringAlignment.Center;
            }
            if (((alignment == ContentAlignment.BottomCenter) || (alignment == ContentAlignment.BottomLeft)) || (alignment == ContentAlignment.BottomRight))
            {
                result.LineAlignment = StringAlignment.Far;
            }
            if ((alignment == ContentAlignment.TopCenter) || ((alignment == ContentAlignment.MiddleCenter) || (alignment == ContentAlignment.BottomCenter)))
            {
                result.Alignment = StringAlignment.Center;
            }
            if (((alignment == ContentAlignment.TopLeft) || (alignment == ContentAlignment.MiddleLeft)) || (alignment == ContentAlignment.BottomLeft))
            {
                result.Alignment = StringAlignment.Near;
            }
            if (((alignment == ContentAlignment.TopRight) || (alignment == ContentAlignment.MiddleRight)) || (alignment == ContentAlignment.BottomRight))
            {
                result.Alignment = StringAlignment.Far;
            }
            // Re-enables wrapping and clears FitBlackBox on the copy for every alignment.
            result.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.FitBlackBox);
            return result;
        }
        /// <summary>
        /// Adds amount to R, G and B and clamps each to 0..255, keeping alpha. (250, 10, 128) with
        /// amount 10 gives (255, 20, 138); with amount -20 it gives (230, 0, 108).
        /// </summary>
        public static Color OffsetColor(Color color, int amount)
        {
            // amount * 1000 / 1000 equals amount as long as the product fits in an int.
            int red = color.R + amount * 1000 / 1000;
            int green = color.G + amount * 1000 / 1000;
            int blue = color.B + amount * 1000 / 1000;
            return Color.FromArgb(color.A, (red > 255 ? 255 : (red < 0 ? 0 : red)), (green > 255 ? 255 : (green < 0 ? 0 : green)), (blue > 255 ? 255 : (blue < 0 ? 0 : blue)));
        }
        /// <summary>
        /// Stretches R, G and B toward 255 and keeps alpha; amount 0 leaves the colour as it is.
        /// </summary>
        public static Color Lighten(Color color, int amount)
        {
            byte red = LightenChannel(color.R, amount);
            int green = LightenChannel(color.G, amount);
            int blue = LightenChannel(color.B, amount);
            return Color.FromArgb(color.A, red, green, blue);
        }
        /// <summary>
        /// value * 255 / (255 - amount) in integer arithmetic, capped at 255. Amount 55 turns 100
        /// into 127 and 220 into 255. amount must stay below 255, since 255 divides by zero.
        /// </summary>
        private static byte LightenChannel(int value, int amount)
        {
            int result = ((value * 0xff) / (0xff - amount));
            if (result > 0xff)
            {
                return 0xff;
            }
            return (byte)result;
        }
        /// <summary>
        /// Pulls R, G and B toward 0 and keeps alpha. amount first becomes the divisor 255 -
        /// amount, so amount 0 leaves the colour as it is and amount 255 divides by zero.
        /// </summary>
        public static Color Darken(Color color, int amount)
        {
            amount = 0xff - amount;
            byte red = DarkenChannel(color.R, amount);
            int green = DarkenChannel(color.G, amount);
            int blue = DarkenChannel(color.B, amount);
            return Color.FromArgb(color.A, red, green, blue);
        }
        private static byte DarkenChannel(int value, int amount)
        {
            // Mirrors LightenChannel around 255. With divisor 200 (amount 55), 100 becomes 255 -
            // 39525 / 200 = 255 - 197 = 58, and 40 becomes 255 - 274, which floors to 0.
            int result = 255 - (255 * (255 - value) / amount);
            if (result < 0)
            {
                return 0;
            }
            return (byte)result;
        }
        /// <summary>
        /// Lays out an optional image and optional text inside bounds moved by offsetX and offsetY,
        /// with the image beside or above the text, and draws each with an optional blurred drop
        /// shadow. The image is placed first, using the measured text size and the alignment.
        /// bounds is then narrowed or shortened to leave the image's space, and the text is drawn
        /// through DrawStringWithShadow. Null text with a null image draws nothing; a null font or
        /// empty bounds throws.
        /// </summary>
        public static void DrawTextWithImage(Graphics graphics, string text, Color color, Font font, ContentAlignment alignment, int offsetX, int offsetY, Image image, bool imageAbove, DropShadow shadow, Rectangle bounds, bool noWrap)
        {
            if (((text == null) || (text.Length == 0)) && (image == null))
            {
                return;
            }
            if (font == null)
            {
                throw new ArgumentNullException("font", "Must provide font");
            }
            if (bounds == Rectangle.Empty)
            {
                throw new ArgumentNullException("bounds", "Must provide bounds");
            }
            // Works on a copy, so the changes below do not touch the shared
            // StringFormat.GenericTypographic instance.
            StringFormat format = new StringFormat(StringFormat.GenericTypographic);
            // Trailing spaces count in measurement and text may draw outside bounds. Wrapping is
            // allowed unless noWrap asks otherwise, and text is never trimmed.
            format.FormatFlags |= (StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip);
            format.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit);
            format.Trimming = StringTrimming.None;
            // Show draws an ampersand-prefixed character underlined, as in control labels.
            format.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
            if (noWrap)
            {
                format.FormatFlags |= StringFormatFlags.NoWrap;
            }
            // TopLeft has no case and keeps the typographic format's own alignment; every other
            // value sets the alignments for its column and row.
            switch (alignment)
            {
                case ContentAlignment.TopCenter:
                    {
                        format.Alignment = StringAlignment.Center;
                        break;
                    }
                case ContentAlignment.TopRight:
                    {
                        format.Alignment = StringAlignment.Far;
                        break;
                    }
                case ContentAlignment.MiddleLeft:
                    {
                        format.LineAlignment = StringAlignment.Center;
                        break;
                    }
                case ContentAlignment.MiddleCenter:
                    {
                        format.LineAlignment = StringAlignment.Center;
                        format.Alignment = StringAlignment.Center;
                        break;
                    }
                case ContentAlignment.MiddleRight:
                    {
                        format.LineAlignment = StringAlignment.Center;
                        format.Alignment = StringAlignment.Far;
                        break;
                    }
                case ContentAlignment.BottomLeft:
                    {
                        format.LineAlignment = StringAlignment.Far;
                        break;
                    }
                case ContentAlignment.BottomCenter:
                    {
                        format.LineAlignment = StringAlignment.Far;
                        format.Alignment = StringAlignment.Center;
                        break;
                    }
                case ContentAlignment.BottomRight:
                    {
                        format.LineAlignment = StringAlignment.Far;
                        format.Alignment = StringAlignment.Far;
                        break;
                    }
            }
            // Rectangle is a struct, so moving and resizing bounds here and below changes only
            // this local copy.
            bounds.Offset(offsetX, offsetY);
            if (image != null)
            {
                // The text size drives image placement. With no text it is empty, so placement
                // uses only bounds and the image size.
                SizeF measured = ((text == null) || (text.Length == 0)) ? SizeF.Empty : graphics.MeasureString(text, font, bounds.Size, format);
                Size textSize = new Size((int)Math.Ceiling((double)measured.Width), (int)Math.Ceiling((double)measured.Height));
                int imageX = 0;
                int imageY = 0;
                if (!imageAbove)
                {
                    // Gap kept between the image and the text when there is text, and none
                    // otherwise.
                    int spacing = (textSize.Width > 0) ? 2 : 0;
                    switch (alignment)
                    {
                        case ContentAlignment.TopLeft:
                            {
                                imageX = 0;
                                // Top row: the image is centred vertically on the text height; for
                                // example, text 14 high and an image 16 high give -1.
                                imageY = (textSize.Height - image.Height) / 2;
                                break;
                            }
                        case ContentAlignment.TopCenter:
                            {
                                // Centres the image plus the text within bounds, then moves the
                                // image left by the gap: width 200, text 80 and image 16 give (200
                                // - 80 - 16) / 2 - 2 = 50.
                                imageX = (((bounds.Width - textSize.Width) - image.Width) / 2) - spacing;
                                imageY = (textSize.Height - image.Height) / 2;
                                break;
                            }
                        case ContentAlignment.TopRight:
                            {
                                imageX = ((bounds.Width - textSize.Width) - image.Width) - (spacing * 2);
                                imageY = (textSize.Height - image.Height) / 2;
                                break;
                            }
                        case ContentAlignment.MiddleLeft:
                            {
                                imageX = 0;
                                imageY = (bounds.Height - image.Height) / 2;
                                break;
                            }
                        case ContentAlignment.MiddleCenter:
                            {
                                imageX = (((bounds.Width - textSize.Width) - image.Width) / 2) - spacing;
                                imageY = (bounds.Height - image.Height) / 2;
                                break;
                            }
                        case ContentAlignment.MiddleRight:
                            {
                                imageX = ((bounds.Width - textSize.Width) - image.Width) - 4;
                                imageY = (bounds.Height - image.Height) / 2;
                                break;
                            }
                        case ContentAlignment.BottomLeft:
                            {
                                imageX = 0;
                                // Bottom row: the image is centred on the bottom-aligned text
                                // line. BottomCenter and BottomRight reach the same value with the
                                // terms arranged differently.
                                imageY = (bounds.Height - textSize.Height) - ((image.Height - textSize.Height) / 2);
                                break;
                            }
                        case ContentAlignment.BottomCenter:
                            {
                                imageX = (((bounds.Width - textSize.Width) - image.Width) / 2) - spacing;
                                imageY = ((bounds.Height - textSize.Height) + ((textSize.Height - image.Height) / 2));
                                break;
                            }
                        case ContentAlignment.BottomRight:
                            {
                                imageX = ((bounds.Width - textSize.Width) - image.Width) - (spacing * 2);
                                imageY = ((bounds.Height - textSize.Height) + ((textSize.Height - image.Height) / 2));
                                break;
                            }
                    }
                    // In the beside layout this cancels the upward shift of bounds applied when
                    // the shadow is drawn, so the image keeps its place while the text moves up.
                    if ((shadow != null) && shadow.Enabled)
                    {
                        imageY += shadow.Size / 2;
                    }
                }
                else
                {
                    switch (alignment)
                    {
                        case ContentAlignment.TopLeft:
                            {
                                // Above layout, left column: the image is centred over the width
                                // of the text, which starts at the left edge.
                                imageX = (textSize.Width - image.Width) / 2;
                                imageY = 0;
                                break;
                            }
                        case ContentAlignment.TopCenter:
                            {
                                imageX = (bounds.Width - image.Width) / 2;
                                imageY = 0;
                                break;
                            }
                        case ContentAlignment.TopRight:
                            {
                                imageX = (bounds.Width - textSize.Width) + ((textSize.Width - image.Width) / 2);
                                imageY = 0;
                                break;
                            }
                        case ContentAlignment.MiddleLeft:
                            {
                                imageX = (textSize.Width - image.Width) / 2;
                                // Middle row: centres the stacked image-and-text block vertically;
                                // height 100, image 32 and text 20 give (100 - 32 - 20) / 2 = 24.
                                imageY = (bounds.Height - image.Height - textSize.Height) / 2;
                                break;
                            }
                        case ContentAlignment.MiddleCenter:
                            {
                                imageX = (bounds.Width - image.Width) / 2;
                                imageY = (bounds.Height - image.Height - textSize.Height) / 2;
                                break;
                            }
                        case ContentAlignment.MiddleRight:
                            {
                                imageX = (bounds.Width - textSize.Width) + ((textSize.Width - image.Width) / 2);
                                imageY = (bounds.Height - image.Height - textSize.Height) / 2;
                                break;
                            }
                        case ContentAlignment.BottomLeft:
                            {
                                imageX = (textSize.Width - image.Width) / 2;
                                // Bottom row: the image sits directly above the bottom-aligned
                                // text.
                                imageY = (bounds.Height - textSize.Height) - image.Height;
                                break;
                            }
                        case ContentAlignment.BottomCenter:
                            {
                                imageX = (bounds.Width - image.Width) / 2;
                                imageY = (bounds.Height - textSize.Height) - image.Height;
                                break;
                            }
                        case ContentAlignment.BottomRight:
                            {
                                imageX = ((bounds.Width - textSize.Width) + ((textSize.Width - image.Width) / 2));
                                imageY = (bounds.Height - textSize.Height) - image.Height;
                                break;
                            }
                    }
                }
                // Shadow for the image: a padded copy is drawn, recoloured in place to the shadow
                // colour, blurred, and drawn faded before the image itself.
                if ((shadow != null) && shadow.Enabled)
                {
                    // Moves both the image and the text up by half the shadow size; in the beside
                    // layout imageY was raised by the same amount above.
                    bounds.Offset(0, -(shadow.Size / 2));
                    // Padding of the shadow size on every side gives the blur room to spread past
                    // the image's edges.
                    using (Bitmap shadowImage = new Bitmap(image.Width + (shadow.Size * 2), image.Height + (shadow.Size * 2), PixelFormat.Format32bppArgb))
                    {
                        using (Graphics shadowGraphics = Graphics.FromImage(shadowImage))
                        {
                            shadowGraphics.DrawImage(image, shadow.Size, shadow.Size);
                        }
                        // Called for its in-place effect; with createCopy false the return value
                        // is null and is not needed.
                        ApplyColorOverlay(shadowImage, shadow.Color, false);
                        ColorMatrix matrix = new ColorMatrix(identityMatrix);
                        using (ImageAttributes attributes = new ImageAttributes())
                        {
                            matrix[3, 3] = shadow.Opacity / 255f;
                            attributes.ClearColorMatrix();
                            attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                            using (Bitmap blurred = ApplyConvolution(shadowImage, GetGaussianKernel(shadow.Size)))
                            {
                                // Subtracting shadow.Size undoes the padding so the silhouette
                                // lines up with the image; the shadow offsets are then added.
                                graphics.DrawImage(blurred, new Rectangle((((bounds.X + imageX) - shadow.Size) + shadow.OffsetX), (((bounds.Y + imageY) - shadow.Size) + shadow.OffsetY), blurred.Width, blurred.Height), 0, 0, blurred.Width, blurred.Height, GraphicsUnit.Pixel, attributes);
                            }
                        }
                    }
                }
                // Drawn after its shadow so the image covers it.
                graphics.DrawImage(image, bounds.X + imageX, bounds.Y + imageY);
            }
            if (image != null)
            {
                if (!imageAbove)
                {
                    // Beside layout: the text area loses the image width. Left-aligned text then
                    // starts after the image plus a 4-pixel gap, centred text shifts right by half
                    // the image width, and right-aligned text only has its right edge moved in.
                    bounds.Width -= image.Width;
                    switch (format.Alignment)
                    {
                        case StringAlignment.Near:
                            {
                                bounds.Offset(image.Width + 4, 0);
                                bounds.Width -= 4;
                                break;
                            }
                        case StringAlignment.Center:
                            {
                                bounds.Offset(image.Width / 2, 0);
                                break;
                            }
                    }
                }
                else
                {
                    // Above layout: the text area loses the image height. Top-aligned text moves
                    // below the image, centred text moves down by half the image height, and
                    // bottom-aligned text keeps its position.
                    bounds.Height -= image.Height;
                    switch (format.LineAlignment)
                    {
                        case StringAlignment.Near:
                            {
                                bounds.Offset(0, image.Height);
                                break;
                            }
                        case StringAlignment.Center:
                            {
                                bounds.Offset(0, image.Height / 2);
                                break;
                            }
                    }
                }
            }
            // DrawStringWithShadow returns at once for null or empty text, so an image-only call
            // draws nothing more here; the brush is disposed either way.
            using (SolidBrush brush = new SolidBrush(color))
            {
                DrawStringWithShadow(graphics, text, font, brush, bounds, shadow, format);
            }
        }
        /// <summary>
        /// Known colours return their name, such as "Red". Other opaque colours give "#RRGGBB", and
        /// translucent ones "#RRGGBBAA" with alpha last, the form ParseColor reads back; ARGB (128,
        /// 255, 0, 16) gives "#FF001080".
        /// </summary>
        public static string ToHexString(Color color)
        {
            if (color.IsKnownColor)
            {
                return color.Name;
            }
            if (color.A == 255)
            {
                return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            }
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.R, color.G, color.B, color.A);
        }
        /// <summary>
        /// Reads "#RRGGBB" or "#RRGGBBAA" (alpha last, 255 when absent), and any other non-null
        /// string as a colour name through Color.FromName; null gives Color.Empty. A "#" string
        /// shorter than 7 characters makes Substring throw, and non-hex digits make int.Parse
        /// throw.
        /// </summary>
        public static Color ParseColor(string value)
        {
            if ((value != null) && value.StartsWith("#"))
            {
                int red = int.Parse(value.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                int green = int.Parse(value.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                int blue = int.Parse(value.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
                int alpha = 255;
                // Only a length of exactly 9 reads alpha; an 8-character "#RRGGBBA" stays opaque.
                if (value.Length == 9)
                {
                    alpha = int.Parse(value.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
                }
                return System.Drawing.Color.FromArgb(alpha, red, green, blue);
            }
            if (value != null)
            {
                return System.Drawing.Color.FromName(value);
            }
            return Color.Empty;
        }
    }
}
