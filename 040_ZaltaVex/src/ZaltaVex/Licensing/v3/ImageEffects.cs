/*
 * Supplies GDI+ drawing helpers: bitmap cloning, opacity scaling, recoloring a bitmap to one color
 * while keeping alpha, a convolution filter with an optional second transposed pass, cached
 * Gaussian kernels, text and image painting with blurred drop shadows, dodge/burn/brightness color
 * tweaks and hex color conversion. PaintText places an optional image inside the bounds and builds
 * its shadow: it copies the image to a padded bitmap, recolors it with FillImageColor and blurs it
 * with Convolution using a kernel from CreateGaussianMatrix. It then hands the remaining text area
 * to DrawStringWithShadow, which blurs a shadow-colored copy of the text the same way. The static
 * clip table and the kernel cache are shared by every call, and the cache is filled under a lock.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.Drawing.Text;

namespace ZaltaVex.Licensing.v3
{
    #region ImageEffects Class

    /// <summary>
    /// Static-only helper class; the private constructor keeps it from being instantiated, so every
    /// member is called through the type name.
    /// </summary>
    internal sealed class ImageEffects
    {
        /// <summary>
        /// Cache of Gaussian kernels keyed by the float amount passed to CreateGaussianMatrix;
        /// entries are added under a lock and never removed, so each distinct amount is computed
        /// once.
        /// </summary>
        private static HybridDictionary _gaussianMatrices = new HybridDictionary(64);
        /// <summary>
        /// 5x5 identity color matrix used as the starting point for alpha scaling: MakeTransparent,
        /// DrawStringWithShadow and PaintText build a ColorMatrix from it and change only element
        /// [3,3], the alpha multiplier.
        /// </summary>
        private static float[][] _identityMatrix = new float[][]
        {
            new float[] {1, 0, 0, 0, 0},
            new float[] {0, 1, 0, 0, 0},
            new float[] {0, 0, 1, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {0, 0, 0, 0, 1}
        };
        /// <summary>
        /// Saturation table of 768 bytes in which index i holds i - 255 clamped to 0..255.
        /// Convolution pins a pointer at index 255, so a channel value v in -255..511 is clamped by
        /// reading pClp[v]; for example v = 300 reads entry 555, which is 255, and v = -10 reads
        /// entry 245, which is 0.
        /// </summary>
        private static readonly byte[] ClipTable = new byte[3 * (byte.MaxValue + 1)];

        private ImageEffects() {}

        static ImageEffects()
        {
            // Fills the table once: entries 0 through 255 hold 0, entries 255 through 510 rise
            // from 0 to 255, and entries from 511 on hold 255.
            for (int i = 0; i < ClipTable.Length; ++i)
            {
                int val = i - byte.MaxValue;
                ClipTable[i] = (byte) (val < 0 ? 0 : (val > byte.MaxValue ? byte.MaxValue : val));
            }
        }

        /// <summary>
        /// Returns a copy of the bounds region of source. A failure while drawing the region
        /// disposes the new bitmap and yields null instead of an exception, so callers must check
        /// for null.
        /// </summary>
        public static unsafe Bitmap Clone(Bitmap source, Rectangle bounds, PixelFormat format)
        {
            // Whole-image request: the bitmap's own Clone is used and the requested format is not
            // applied; any other region is drawn pixel for pixel at (0,0) into a new bitmap of
            // that size and format.
            if (bounds.X == 0 && bounds.Y == 0 && bounds.Width == source.Width && bounds.Height == source.Height)
            {
                // full image clone
                return source.Clone() as Bitmap;
            }

            // subset image clone
            Bitmap bmp = new Bitmap(bounds.Width, bounds.Height, format);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(source, new Rectangle(0, 0, bounds.Width, bounds.Height), bounds, GraphicsUnit.Pixel);
                }
            }
            catch
            {
                if (bmp != null) bmp.Dispose();
                bmp = null;
            }
            return bmp;
        }

        /// <summary>
        /// Returns a new 32-bit ARGB copy of the image drawn through a color matrix that multiplies
        /// every pixel's alpha by opacity/255 and leaves the color channels unchanged; the input is
        /// not modified and the caller owns the result.
        /// </summary>
        public static Bitmap MakeTransparent(System.Drawing.Image bmp, int opacity)
        {
            Bitmap tmpBmp = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
            ColorMatrix matrix = new ColorMatrix(_identityMatrix);
            using (ImageAttributes imgAttrib = new ImageAttributes())
            {
                // Opacity is on the 0..255 scale: 255 gives a factor of 1.0 and keeps alpha, 128
                // gives about 0.502 and roughly halves it, 0 makes the copy fully transparent.
                matrix[3, 3] = (float) opacity / byte.MaxValue;
                imgAttrib.ClearColorMatrix();
                imgAttrib.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                using (Graphics g = Graphics.FromImage(tmpBmp))
                {
                    int adjWidth = tmpBmp.Width;
                    int adjHeight = tmpBmp.Height;
                    g.DrawImage(bmp, new Rectangle(0, 0, adjWidth, adjHeight), 0, 0, adjWidth, adjHeight, GraphicsUnit.Pixel, imgAttrib);
                }
            }
            return tmpBmp;
        }

        /// <summary>
        /// Replaces the RGB of every pixel with the given color while keeping alpha bits, working
        /// through locked 32-bit ARGB buffers. With nonDestructive true the result goes to a new
        /// bitmap that is returned and owned by the caller; with false the image is changed in
        /// place and the method returns null. PaintText uses the in-place form to turn a copy of
        /// its image into a solid shadow silhouette.
        /// </summary>
        public static unsafe Bitmap FillImageColor(Bitmap image, Color color, bool nonDestructive)
        {
            Bitmap alpha = null;
            BitmapData srcData = null;
            BitmapData dstData = null;
            try
            {
                if (nonDestructive)
                {
                    alpha = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                    srcData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    dstData = alpha.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                }
                else
                {
                    // In-place mode: one read-write lock serves as both source and destination, so
                    // the finally block unlocks it only once, through image.
                    srcData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    dstData = srcData;
                }

                int* pDst = (int*) srcData.Scan0.ToPointer();
                int* pAlpha = (int*) dstData.Scan0.ToPointer();
                // Stride is in bytes; shifting by 2 converts it to 32-bit pixels, and subtracting
                // the width leaves the padding to skip at the end of each row, usually 0 for
                // 32-bit formats.
                int imgOffset = (srcData.Stride >> 2) - image.Width;
                // The fill color packed as 0x00RRGGBB so it can be ORed into each pixel after
                // everything but the alpha byte has been masked off.
                int dstColor = (color.R << 16 | color.G << 8 | color.B);
                // Only alpha bits that are also set in the fill color's alpha survive the mask;
                // with an opaque color the mask is the full alpha byte and every pixel keeps its
                // own alpha, while a color alpha of 0 clears alpha everywhere.
                int alphamask = (color.A == byte.MaxValue ? -16777216 : color.A << 24); //  255 = 4278190080

                // Each pixel becomes (pixel & mask) | color; for example pixel 0x80123456 filled
                // with opaque red becomes 0x80FF0000, keeping its alpha of 0x80.
                int x = image.Width, y = image.Height;
                for (int h = 0; h < y; ++h)
                {
                    for (int w = 0; w < x; ++w)
                    {
                        *pAlpha = ((*pDst & alphamask) | dstColor);
                        ++pDst;
                        ++pAlpha;
                    }
                    // Skips the row padding in both buffers; they share one stride because both
                    // bitmaps have the same size and format.
                    pDst += imgOffset;
                    pAlpha += imgOffset;
                }
            }
            catch (Exception)
            {
                // On failure the new bitmap is unlocked here and its lock cleared so finally does
                // not unlock it again, then disposed before the exception is rethrown; alpha is
                // non-null only in non-destructive mode.
                if (alpha != null)
                {
                    if (dstData != null)
                    {
                        alpha.UnlockBits(dstData);
                        dstData = null;
                    }
                    if (nonDestructive) alpha.Dispose();
                }
                throw;
            }
            finally
            {
                // Runs on success and failure: the source lock is released, and the destination
                // lock only when it belongs to a separate bitmap that is still locked.
                if (srcData != null) image.UnlockBits(srcData);
                if (dstData != null && alpha != null) alpha.UnlockBits(dstData);
            }
            return alpha;
        }

        /// <summary>
        /// Applies a convolution kernel to a 32-bit ARGB copy of image and returns a new bitmap the
        /// caller must dispose; image is only read. For each pixel the weighted neighbourhood sum
        /// is divided by the kernel factor, has the kernel offset added and is clamped through
        /// ClipTable. Taps outside the image are dropped and their weights subtracted from the
        /// divisor, so with a factor equal to the weight sum edge pixels are averaged over the taps
        /// that exist. An isotropic kernel gets a second pass over the first pass's output with the
        /// kernel transposed, so a kernel with one dimension of 1 acts along both axes.
        /// </summary>
        public static unsafe Bitmap Convolution(Bitmap image, ConvolutionMatrix matrix)
        {
            Bitmap newImg = null;
            Bitmap tmpImg = null;
            BitmapData srcData = null;
            BitmapData dstData = null;
            try
            {
                newImg = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);

                srcData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                dstData = newImg.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                int xDim = matrix.DimX;
                int yDim = matrix.DimY;

                // Kernel centres; with an odd dimension such as 5 the centre is 2, so kernel
                // indices 0..4 cover pixels -2..+2 around the current one.
                int dimXCenter = xDim >> 1;
                int dimYCenter = yDim >> 1;

                int dim1 = yDim, dim2 = xDim, kcenter1 = dimYCenter, kcenter2 = dimXCenter;
                int k1 = 0, k2 = 0;
                int y = image.Height, x = image.Width;
                // Row padding in bytes (offset) and in 32-bit pixels (imgOffset), used to step the
                // byte and int pointers from the end of one row to the start of the next.
                int offset = srcData.Stride - (image.Width << 2);
                int imgOffset = offset >> 2;
                // Byte offsets of every kernel tap relative to the current pixel, indexed [kernel
                // x, kernel y]; they are added to pSrc as it walks the buffer, so one table serves
                // every pixel.
                int[,] pixelOffsets = PreCalculatePixelOffsets(matrix, srcData.Stride);
                int[,] pixelOffsets2 = null;

                int div = matrix.Factor;
                int off = matrix.Offset;

                if (matrix.IsIsotropic)
                {
                    // Offsets for the transposed kernel of the second pass, in which kernel x
                    // moves vertically and kernel y moves horizontally.
                    pixelOffsets2 = PreCalculatePixelOffsetsCompliment(matrix, srcData.Stride);
                }

                // Copies weights and tap offsets into jagged arrays indexed [kernel row][kernel
                // column] so the inner loop reads one row array at a time.
                int[][] matrices = new int[yDim][];
                for (int i = 0; i < yDim; ++i)
                {
                    int[] rArray = new int[xDim];
                    for (int k = 0; k < xDim; ++k)
                    {
                        rArray[k] = matrix.Matrix[k, i];
                    }
                    matrices[i] = rArray;
                }

                int[][] offsets = new int[yDim][];
                for (int i = 0; i < yDim; ++i)
                {
                    int[] rArray = new int[xDim];
                    for (int k = 0; k < xDim; ++k)
                    {
                        rArray[k] = pixelOffsets[k, i];
                    }
                    offsets[i] = rArray;
                }

                // Pins ClipTable so pClp[v] clamps any v from -255 to 511; the pointers into the
                // locked buffers stay valid only while the bits remain locked.
                fixed (byte* pClp = &ClipTable[byte.MaxValue])
                {
                    byte* pSrc = (byte*) srcData.Scan0.ToPointer();
                    byte* pDst = (byte*) dstData.Scan0.ToPointer();

                    int* pSrcInt = (int*)pSrc;

                    //
                    //  Pass ONE
                    //
                    for (int h = 0; h < y; ++h)
                    {
                        // Image row that kernel row 0 lands on for this output row.
                        int pMin = h - dimYCenter;
                        for (int w = 0; w < x; ++w)
                        {
                            int pGreen = 0, pBlue = 0, pRed = 0, pAlpha = 0;
                            int div1 = div;
                            int div2 = div;

                            for (k2 = 0; k2 < dim1; ++k2)
                            {
                                int[] rArray = matrices[k2];
                                int pX = pMin + k2;
                                // Kernel row falls above or below the image: all its weights are
                                // removed from both divisors and nothing is summed.
                                if (pX < 0 || pX >= y)
                                {
                                    for (k1 = 0; k1 < dim2; ++k1)
                                    {
                                        int mtx = rArray[k1];
                                        div1 -= mtx;
                                        div2 -= mtx;
                                    }
                                    continue;
                                }
                                int[] oArray = offsets[k2];
                                int w2 = w - dimXCenter;
                                for (k1 = 0; k1 < dim2; ++k1)
                                {
                                    int off2 = oArray[k1];
                                    int mtx = rArray[k1];
                                    int pX2 = w2 + k1;

                                    // Tap left or right of the image: its weight is removed from
                                    // both divisors.
                                    if (pX2 < 0 || pX2 >= x)
                                    {
                                        div1 -= mtx;
                                        div2 -= mtx;
                                        continue;
                                    }
                                    // A pixel whose whole ARGB value is 0 is left out of the color
                                    // sums and the color divisor div1 but still counts in the
                                    // alpha divisor div2, so transparent neighbours lower the
                                    // averaged alpha without darkening the color. With weights
                                    // 1,1,1, a factor of 3 and one such neighbour, color is
                                    // averaged over 2 pixels and alpha over 3.
                                    if (pSrcInt[off2 >> 2] == 0)
                                    {
                                        div1 -= mtx;
                                        continue;
                                    }

                                    pAlpha += pSrc[off2 + 3] * mtx;
                                    pRed += pSrc[off2 + 2] * mtx;
                                    pGreen += pSrc[off2 + 1] * mtx;
                                    pBlue += pSrc[off2] * mtx;
                                }
                            }
                            // Divisors can reach zero or below when many taps were skipped;
                            // flooring at 1 prevents division by zero.
                            if (div1 < 1) div1 = 1;
                            if (div2 < 1) div2 = 1;

                            // Integer division truncates and the offset is added afterwards; for
                            // example a blue sum of 285800 with div1 1429 and offset 0 gives 200.
                            pBlue = (pBlue / div1 + off);
                            pGreen = (pGreen / div1 + off);
                            pRed = (pRed / div1 + off);
                            pAlpha = (pAlpha / div2 + off);

                            // Channels are stored in memory order B, G, R, A, each clamped to
                            // 0..255 through the table.
                            pDst[0] = pClp[pBlue];
                            pDst[1] = pClp[pGreen];
                            pDst[2] = pClp[pRed];
                            pDst[3] = pClp[pAlpha];

                            pSrc += 4;
                            pDst += 4;
                            ++pSrcInt;
                        }
                        pSrcInt += imgOffset;
                        pSrc += offset;
                        pDst += offset;
                    }

                    //
                    //  Pass TWO (for isotropic kernels)
                    //
                    if (matrix.IsIsotropic)
                    {
                        // The original source is released now because pass two reads the first
                        // pass's output, which stays locked in dstData and becomes the new source;
                        // tmpImg keeps that bitmap so finally can unlock and dispose it. Unlocking
                        // must come before srcData is reassigned, or the original lock could no
                        // longer be released.
                        image.UnlockBits(srcData);
                        tmpImg = newImg;
                        newImg = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                        srcData = dstData;
                        dstData = newImg.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                        pSrc = (byte*) srcData.Scan0.ToPointer();
                        pDst = (byte*) dstData.Scan0.ToPointer();

                        pSrcInt = (int*)pSrc;

                        // Swaps the roles of the kernel dimensions and centres: kernel columns now
                        // step along image rows and kernel rows along image columns.
                        dim1 = xDim;
                        dim2 = yDim;
                        kcenter1 = dimXCenter;
                        kcenter2 = dimYCenter;

                        // Reorders the transposed offsets into [kernel row][kernel column] so
                        // offsets[k2][k1] pairs with the same weight it had in pass one.
                        offsets = new int[yDim][];

                        for (int i = 0; i < yDim; ++i)
                        {
                            int[] rArray = new int[xDim];
                            for (int k = 0; k < xDim; ++k)
                            {
                                rArray[k] = pixelOffsets2[i, k];
                            }
                            offsets[i] = rArray;
                        }

                        matrices = new int[dim1][];
                        for (int i = 0; i < yDim; ++i)
                        {
                            int[] rArray = new int[xDim];
                            for (int k = 0; k < xDim; ++k)
                            {
                                rArray[k] = matrix.Matrix[k, i];
                            }
                            matrices[i] = rArray;
                        }

                        for (int h = 0; h < y; ++h)
                        {
                            // pMin is the image row of kernel column 0 and w2 the image column of
                            // kernel row 0, the transpose of pass one.
                            int pMin = h - kcenter1;
                            for (int w = 0; w < x; ++w)
                            {
                                int pGreen = 0, pBlue = 0, pRed = 0, pAlpha = 0;
                                int div1 = div, div2 = div;

                                int w2 = w - kcenter2;
                                for (k2 = 0; k2 < dim2; ++k2)
                                {
                                    int[] rArray = matrices[k2];
                                    int x2 = w2 + k2;

                                    if (x2 < 0 || x2 >= x)
                                    {
                                        for (k1 = 0; k1 < dim1; ++k1)
                                        {
                                            int mtx = rArray[k1];
                                            div1 -= mtx;
                                            div2 -= mtx;
                                        }
                                        continue;
                                    }

                                    int[] oArray = offsets[k2];
                                    k1 = 0;
                                    for (; k1 < dim1; ++k1)
                                    {
                                        int pOff = oArray[k1];
                                        int mtx = rArray[k1];
                                        int pY = pMin + k1;

                                        // Same rules as pass one: out-of-image taps leave both
                                        // divisors, and fully zero pixels leave only the color
                                        // divisor.
                                        if (pY < 0 || pY >= y)
                                        {
                                            div1 -= mtx;
                                            div2 -= mtx;
                                            continue;
                                        }

                                        if (pSrcInt[pOff >> 2] == 0)
                                        {
                                            div1 -= mtx;
                                            continue;
                                        }

                                        pAlpha += pSrc[pOff + 3] * mtx;
                                        pRed += pSrc[pOff + 2] * mtx;
                                        pGreen += pSrc[pOff + 1] * mtx;
                                        pBlue += pSrc[pOff] * mtx;
                                    }
                                }
                                if (div1 < 1) div1 = 1;
                                if (div2 < 1) div2 = 1;

                                pBlue = (pBlue / div1 + off);
                                pGreen = (pGreen / div1 + off);
                                pRed = (pRed / div1 + off);
                                pAlpha = (pAlpha / div2 + off);

                                pDst[0] = pClp[pBlue];
                                pDst[1] = pClp[pGreen];
                                pDst[2] = pClp[pRed];
                                pDst[3] = pClp[pAlpha];

                                pSrc += 4;
                                pDst += 4;
                                ++pSrcInt;
                            }
                            pSrcInt += imgOffset;
                            pSrc += offset;
                            pDst += offset;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On failure the newest output bitmap is unlocked and disposed before rethrowing;
                // finally still releases the source lock, whether it belongs to image or to the
                // intermediate tmpImg.
                if (newImg != null)
                {
                    if (dstData != null)
                    {
                        newImg.UnlockBits(dstData);
                        dstData = null;
                    }
                    newImg.Dispose();
                }
                throw;
            }
            finally
            {
                // tmpImg is non-null only once pass two has started; srcData then belongs to the
                // intermediate bitmap, which is unlocked and disposed here, and image was already
                // unlocked.
                if (srcData != null)
                {
                    if (tmpImg == null)
                        image.UnlockBits(srcData);
                    else
                    {
                        tmpImg.UnlockBits(srcData);
                        tmpImg.Dispose();
                    }
                }
                if (dstData != null) newImg.UnlockBits(dstData);
            }
            return newImg;
        }

        private static byte Clamp(int src, int offset)
        {
            uint result = (uint) (src + offset);
            if (result < 0) return 0;
            if (result > byte.MaxValue) return byte.MaxValue;
            return (byte) result;
        }

        /// <summary>
        /// Builds [kernel x, kernel y] byte offsets from the centre tap: kernel y moves by whole
        /// scanlines and kernel x by 4 bytes per pixel.
        /// </summary>
        private static int[,] PreCalculatePixelOffsets(ConvolutionMatrix matrix, int scanline)
        {
            int xdim = matrix.DimX;
            int ydim = matrix.DimY;
            int[,] result = new int[xdim, ydim];

            int kcenter1 = xdim >> 1;
            int kcenter2 = ydim >> 1;

            for (int j = 0; j < xdim; ++j)
            {
                for (int i = 0; i < ydim; ++i)
                {
                    // Example: a 3x3 kernel with a 400-byte scanline gives -404 for tap [0,0] (one
                    // row up, one pixel left), 0 for the centre [1,1] and +404 for [2,2].
                    result[j, i] = ((i - kcenter2) * scanline) + ((j - kcenter1) << 2);
                }
            }
            return result;
        }

        /// <summary>
        /// Same table for the transposed kernel: the dimensions are swapped, so the first index
        /// runs over DimY and moves by pixels while the second runs over DimX and moves by
        /// scanlines.
        /// </summary>
        private static int[,] PreCalculatePixelOffsetsCompliment(ConvolutionMatrix matrix, int scanline)
        {
            int xdim = matrix.DimY;
            int ydim = matrix.DimX;
            int[,] result = new int[xdim, ydim];

            int kcenter1 = xdim >> 1;
            int kcenter2 = ydim >> 1;

            for (int j = 0; j < xdim; ++j)
            {
                for (int i = 0; i < ydim; ++i)
                {
                    // Example: a kernel with DimX 3 and DimY 1 gives a 1x3 table of -scanline, 0
                    // and +scanline, a vertical line of taps.
                    result[j, i] = ((i - kcenter2) * scanline) + ((j - kcenter1) << 2);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a symmetric one-dimensional Gaussian kernel of odd length for a blur amount,
        /// with weights scaled by 10000 and rounded to integers and their sum used as the divisor,
        /// caching the result per amount.
        /// </summary>
        public static ConvolutionMatrix CreateGaussianMatrix(float amount)
        {
            // Lock-free first lookup; a hit returns the cached kernel without taking the lock.
            Object val = _gaussianMatrices[amount];
            if (val != null)
            {
                return (ConvolutionMatrix) val;
            }

            // Second lookup under the lock so two threads asking for the same amount build it only
            // once.
            lock(typeof(ImageEffects))
            {
                val = _gaussianMatrices[amount];
                if (val != null)
                {
                    return (ConvolutionMatrix) val;
                }

                int max = 0;
                int count;
                int countRel;
                int step;

                // Length is the amount rounded up and made odd so there is a centre tap: 3 stays
                // 3, 4 becomes 5, 0.5 becomes 1.
                count = (int) Math.Ceiling(amount);
                if ((count & 1) == 0) ++count;

                int[,] gMat = new int[count, 1];
                // stdDev holds 2*amount and divides the exponent; preCalc is 10000/(pi*stdDev),
                // the integer scale of the peak weight.
                double stdDev = 2.0 * amount;
                double stdPi = (1.0 / (Math.PI * stdDev));
                double preCalc = stdPi * 10000;
                step = count >> 1;
                int y;
                for (y = 1; y <= step; ++y)
                {
                    // Weights at distance y on both sides of the centre are equal, each
                    // preCalc*e^(-y*y/stdDev) rounded, and both are added to the sum. For amount
                    // 3: length 3, preCalc about 530.5, side weights 449, centre 531, sum 1429.
                    int val2 = (int) Math.Round((preCalc * Math.Pow(Math.E, -(y * y) / stdDev)));
                    gMat[y + step, 0] = val2;
                    gMat[step - y, 0] = val2;
                    max += val2;
                    max += val2;
                }

                // Centre weight: e^0 is 1, so it is preCalc rounded.
                y = (int) Math.Round(preCalc * (Math.Pow(Math.E, 0)));
                gMat[step, 0] = y;
                max += y;

                // Keeps the divisor positive if every weight rounded to zero.
                if (max == 0)
                {
                    max = 1;
                }

                // Trims zero weights from both ends: the first non-zero index countRel is found
                // and that many entries are cut from each end, which matches because the kernel is
                // symmetric; the sum is unchanged since only zeros go.
                for (countRel = 0; countRel < count; ++countRel)
                {
                    if (gMat[countRel, 0] != 0)
                    {
                        if (countRel == 0)
                            break; // no need for adjustment

                        // Example: length 9 with weights [0,0,a,b,c,b,a,0,0] gives countRel 2 and
                        // a new length of 5.
                        int[,] nMat = new int[count - countRel - countRel, 1];
                        for (int m = 0; m < count - countRel - countRel; ++m)
                        {
                            nMat[m, 0] = gMat[m + countRel, 0];
                        }
                        gMat = nMat;
                        break;
                    }
                }

                // The kernel is stored under amount while the lock is still held, then returned.
                val = new ConvolutionMatrix(gMat, max, 0, true);
                _gaussianMatrices[amount] = val;
            }

            return (ConvolutionMatrix) val;
        }

        /// <summary>
        /// Draws text with brush, preceded by a blurred drop shadow when shadow is non-null and
        /// visible; null or empty text draws nothing. The shadow is text drawn in the shadow color
        /// into a temporary bitmap, blurred with a Gaussian of shadow.Size and drawn with alpha
        /// scaled by shadow.Opacity.
        /// </summary>
        public static void DrawStringWithShadow(Graphics g, string text, Font font, Brush brush, RectangleF layoutRect, DropShadow shadow, StringFormat format)
        {
            if (string.IsNullOrEmpty(text))
                return;

            if (shadow != null && shadow.Visible)
            {

                SizeF sz = g.MeasureString(text, font, new SizeF(layoutRect.Width, layoutRect.Height), format);
                // Padding inside the temporary bitmap: half the shadow size, made odd, so size 4
                // gives 2 and then 3, and size 6 gives 3.
                int size = shadow.Size / 2;
                if ((size & 1) == 0) ++size;

                int imgSize = shadow.Size;
                // The temporary bitmap is the layout size plus room for the blur; the target's
                // rendering settings are copied so the shadow glyphs match the real ones.
                using (Bitmap shadBmp = new Bitmap(Convert.ToInt32(Math.Ceiling(layoutRect.Width + imgSize)), Convert.ToInt32(Math.Ceiling(layoutRect.Height + imgSize * 2)), PixelFormat.Format32bppArgb))
                {
                    shadBmp.MakeTransparent(Color.White);
                    using (Graphics gg = Graphics.FromImage(shadBmp))
                    {
                        using (Brush b = new SolidBrush(shadow.Color))
                        {
                            gg.TextRenderingHint = g.TextRenderingHint;
                            gg.SmoothingMode = g.SmoothingMode;
                            gg.CompositingMode = g.CompositingMode;
                            gg.CompositingQuality = g.CompositingQuality;
                            // Text goes at (size, size) so the blur has room to spread left and
                            // up.
                            gg.DrawString(text, font, b, new RectangleF(size, size, layoutRect.Width, layoutRect.Height), format);
                        }
                    }

                    using (Bitmap blurredShad = ImageEffects.Convolution(shadBmp, ImageEffects.CreateGaussianMatrix(shadow.Size)))
                    {
                        ColorMatrix colMatrix = new ColorMatrix(_identityMatrix);
                        using (ImageAttributes imgAttrib = new ImageAttributes())
                        {
                            colMatrix[3, 3] = (float) shadow.Opacity / byte.MaxValue;
                            imgAttrib.ClearColorMatrix();
                            imgAttrib.SetColorMatrix(colMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                            // Drawing at layoutRect minus size plus the shadow offset puts the
                            // shadow glyphs at layoutRect shifted by (OffsetX, OffsetY).
                            g.DrawImage(blurredShad, new Rectangle(Convert.ToInt32(layoutRect.X + shadow.OffsetX - size), Convert.ToInt32(layoutRect.Y + shadow.OffsetY - size), blurredShad.Width, blurredShad.Height), 0, 0, blurredShad.Width, blurredShad.Height, GraphicsUnit.Pixel, imgAttrib);
                        }
                    }
                }
            }
            // The real text is drawn last, over the shadow, with the caller's brush and format.
            g.DrawString(text, font, brush, layoutRect, format);
        }

        /// <summary>
        /// Returns a new StringFormat copied from format with vertical alignment taken from the row
        /// of alignment and horizontal alignment from its column; BottomRight gives LineAlignment
        /// Far and Alignment Far. A value in no group leaves the copied alignments as they were.
        /// </summary>
        public static StringFormat AdjustFormatToAlignment(StringFormat format, ContentAlignment alignment)
        {
            StringFormat adjustedFormat = new StringFormat(format);
            if (alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.TopRight)
            {
                adjustedFormat.LineAlignment = StringAlignment.Near;
            }
            if (alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.MiddleRight)
            {
                adjustedFormat.LineAlignment = StringAlignment.Center;
            }
            if (alignment == ContentAlignment.BottomCenter || alignment == ContentAlignment.BottomLeft || alignment == ContentAlignment.BottomRight)
            {
                adjustedFormat.LineAlignment = StringAlignment.Far;
            }
            if (alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.BottomCenter)
            {
                adjustedFormat.Alignment = StringAlignment.Center;
            }
            if (alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.BottomLeft)
            {
                adjustedFormat.Alignment = StringAlignment.Near;
            }
            if (alignment == ContentAlignment.TopRight || alignment == ContentAlignment.MiddleRight || alignment == ContentAlignment.BottomRight)
            {
                adjustedFormat.Alignment = StringAlignment.Far;
            }
            // Wrapping is re-enabled and FitBlackBox cleared whatever the incoming format had.
            adjustedFormat.FormatFlags &= (~(StringFormatFlags.NoWrap | StringFormatFlags.FitBlackBox));
            return adjustedFormat;
        }

        /// <summary>
        /// Adds brightness to each of R, G and B, clamps each to 0..255 and keeps alpha; a negative
        /// value darkens. Example: (200, 100, 10) with 80 gives (255, 180, 90).
        /// </summary>
        public static Color CreateAdjustedColor(Color baseColor, int brightness)
        {
            int r = baseColor.R + (brightness * 1000) / 1000;
            int g = baseColor.G + (brightness * 1000) / 1000;
            int b = baseColor.B + (brightness * 1000) / 1000;
            return Color.FromArgb(baseColor.A, r > byte.MaxValue ? byte.MaxValue : (r < 0 ? 0 : r), g > byte.MaxValue ? byte.MaxValue : (g < 0 ? 0 : g), b > byte.MaxValue ? byte.MaxValue : (b < 0 ? 0 : b));
        }

        /// <summary>
        /// Brightens each color channel with BoostDodge and keeps alpha.
        /// </summary>
        public static Color CreateDodgeColor(Color baseColor, int amount)
        {
            byte r = baseColor.R;
            int g = baseColor.G;
            int b = baseColor.B;
            int red = BoostDodge(r, amount);
            int green = BoostDodge(g, amount);
            int blue = BoostDodge(b, amount);
            return Color.FromArgb(baseColor.A, red, green, blue);
        }

        private static byte BoostDodge(int original, int amount)
        {
            // Scales the channel by 255/(255 - amount), capped at 255: with amount 55, 100 becomes
            // 25500/200 = 127. An amount of 255 makes the divisor zero and throws.
            int boosted = (original * 255 / (255 - amount));
            if (boosted > byte.MaxValue) return byte.MaxValue;
            return (byte) boosted;
        }

        /// <summary>
        /// Darkens each color channel with BoostBurn and keeps alpha; larger amounts darken more.
        /// </summary>
        public static Color CreateBurnColor(Color baseColor, int amount)
        {
            byte r = baseColor.R;
            int g = baseColor.G;
            int b = baseColor.B;
            // 255 - amount becomes the divisor in BoostBurn, so an amount of 255 makes it zero and
            // throws.
            amount = 255 - amount;
            int red = BoostBurn(r, amount);
            int green = BoostBurn(g, amount);
            int blue = BoostBurn(b, amount);
            return Color.FromArgb(baseColor.A, red, green, blue);
        }

        private static byte BoostBurn(int original, int amount)
        {
            // Inverts, scales and inverts back: with divisor 200 (amount 55), 100 becomes 255 -
            // 39525/200 = 255 - 197 = 58; results below 0 become 0.
            int boosted = 255 - (255 * (255 - original) / amount);
            if (boosted < 0) return 0;
            return (byte) boosted;
        }

        /// <summary>
        /// Paints an optional image and text into bounds shifted by offsetx and offsety. The image
        /// sits beside or above the text according to imageAboveText and is positioned for
        /// textAlign from the measured text size; a visible shadow adds a blurred silhouette under
        /// it. The text area is then reduced by the image size and drawn through
        /// DrawStringWithShadow.
        /// </summary>
        public static void PaintText(Graphics g, string text, Color color, Font font, ContentAlignment textAlign, int offsetx, int offsety, System.Drawing.Image image, bool imageAboveText, DropShadow shadow, Rectangle bounds, bool noWrap)
        {
            // Nothing to draw when text is empty and there is no image; a null font or an empty
            // bounds rectangle throws ArgumentNullException.
            if (string.IsNullOrEmpty(text) && image == null) return;
            if (font == null) throw new ArgumentNullException("font", "Must provide font");
            if (bounds == Rectangle.Empty) throw new ArgumentNullException("bounds", "Must provide bounds");

            // Starts from the generic typographic format, counts trailing spaces when measuring,
            // allows drawing past the layout box and removes NoWrap and LineLimit; NoWrap returns
            // only when noWrap is true.
            StringFormat format = new StringFormat(StringFormat.GenericTypographic);
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
            format.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit);

            format.Trimming = StringTrimming.None;
            format.HotkeyPrefix = HotkeyPrefix.Show;

            if (noWrap)
            {
                format.FormatFlags |= StringFormatFlags.NoWrap;
            }
            // TopLeft has no case and keeps the alignments copied from the generic typographic
            // format, as do values outside these cases.
            switch(textAlign)
            {
                case ContentAlignment.TopCenter:
                    format.Alignment = StringAlignment.Center;
                    break;
                case ContentAlignment.TopRight:
                    format.Alignment = StringAlignment.Far;
                    break;
                case ContentAlignment.MiddleLeft:
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleCenter:
                    format.LineAlignment = StringAlignment.Center;
                    format.Alignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleRight:
                    format.LineAlignment = StringAlignment.Center;
                    format.Alignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomLeft:
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomCenter:
                    format.LineAlignment = StringAlignment.Far;
                    format.Alignment = StringAlignment.Center;
                    break;
                case ContentAlignment.BottomRight:
                    format.LineAlignment = StringAlignment.Far;
                    format.Alignment = StringAlignment.Far;
                    break;
            }

            // From here bounds is in its offset position, and x and y below are relative to its
            // top-left corner.
            bounds.Offset(offsetx, offsety);

            if (image != null)
            {
                // Text size rounded up to whole pixels; zero when there is no text.
                SizeF sz = string.IsNullOrEmpty(text) ? SizeF.Empty : g.MeasureString(text, font, bounds.Size, format);
                Size textSpace = new Size(Convert.ToInt32(Math.Ceiling(sz.Width)), Convert.ToInt32(Math.Ceiling(sz.Height)));

                int x = 0, y = 0;
                if (!imageAboveText)
                {
                    // Image beside text: a 2-pixel gap is kept only when there is text, and y
                    // centres the image on the text line for top and bottom rows or on the bounds
                    // for the middle row. For MiddleCenter with bounds width 200, text width 100
                    // and image width 16: x = (200 - 100 - 16) / 2 - 2 = 40.
                    int imgOffset = textSpace.Width > 0 ? 2 : 0;
                    switch (textAlign)
                    {
                        case ContentAlignment.TopLeft:
                            x = 0;
                            y = ((textSpace.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.TopCenter:
                            x = ((bounds.Width - textSpace.Width - image.Width) / 2) - imgOffset;
                            y = ((textSpace.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.TopRight:
                            x = (bounds.Width - textSpace.Width - image.Width) - (imgOffset * 2);
                            y = ((textSpace.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.MiddleLeft:
                            x = 0;
                            y = ((bounds.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.MiddleCenter:
                            x = ((bounds.Width - textSpace.Width - image.Width) / 2) - imgOffset;
                            y = ((bounds.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.MiddleRight:
                            x = (bounds.Width - textSpace.Width - image.Width) - 4;
                            y = ((bounds.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.BottomLeft:
                            x = 0;
                            y = (bounds.Height - textSpace.Height) - ((image.Height - textSpace.Height) / 2);
                            break;
                        case ContentAlignment.BottomCenter:
                            x = ((bounds.Width - textSpace.Width - image.Width) / 2) - imgOffset;
                            y = (bounds.Height - textSpace.Height) + ((textSpace.Height - image.Height) / 2);
                            break;
                        case ContentAlignment.BottomRight:
                            x = (bounds.Width - textSpace.Width - image.Width) - (imgOffset * 2);
                            y = (bounds.Height - textSpace.Height) + ((textSpace.Height - image.Height) / 2);
                            break;
                    }
                    // Moves the image down by half the shadow size, so in this layout it keeps its
                    // place when bounds is moved up by the same amount below.
                    if (shadow != null && shadow.Visible)
                    {
                        y += shadow.Size / 2;
                    }
                }
                else
                {
                    // Image above text: x centres the image over the text column at the left,
                    // centre or right of bounds, and y stacks image and text as one block.
                    switch (textAlign)
                    {
                        case ContentAlignment.TopLeft:
                            x = (textSpace.Width - image.Width) / 2;
                            y = 0;
                            break;
                        case ContentAlignment.TopCenter:
                            x = (bounds.Width - image.Width) / 2;
                            y = 0;
                            break;
                        case ContentAlignment.TopRight:
                            x = (bounds.Width - textSpace.Width) + ((textSpace.Width - image.Width) / 2);
                            y = 0;
                            break;
                        case ContentAlignment.MiddleLeft:
                            x = (textSpace.Width - image.Width) / 2;
                            y = ((bounds.Height - image.Height - textSpace.Height) / 2);
                            break;
                        case ContentAlignment.MiddleCenter:
                            x = (bounds.Width - image.Width) / 2;
                            y = ((bounds.Height - image.Height - textSpace.Height) / 2);
                            break;
                        case ContentAlignment.MiddleRight:
                            x = (bounds.Width - textSpace.Width) + ((textSpace.Width - image.Width) / 2);
                            y = ((bounds.Height - image.Height - textSpace.Height) / 2);
                            break;
                        case ContentAlignment.BottomLeft:
                            x = (textSpace.Width - image.Width) / 2;
                            y = (bounds.Height - textSpace.Height - image.Height);
                            break;
                        case ContentAlignment.BottomCenter:
                            x = (bounds.Width - image.Width) / 2;
                            y = (bounds.Height - textSpace.Height - image.Height);
                            break;
                        case ContentAlignment.BottomRight:
                            x = (bounds.Width - textSpace.Width) + ((textSpace.Width - image.Width) / 2);
                            y = (bounds.Height - textSpace.Height - image.Height);
                            break;
                    }
                }

                if (shadow != null && shadow.Visible)
                {
                    // Moves the whole layout, image and text, up by half the shadow size.
                    bounds.Offset(0, -shadow.Size / 2);
                    // Shadow bitmap padded by shadow.Size on every side with the image at (Size,
                    // Size), giving the blur room to spread outward.
                    using (Bitmap shadBmp = new Bitmap(image.Width + shadow.Size * 2, image.Height + shadow.Size * 2, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics gg = Graphics.FromImage(shadBmp))
                        {
                            gg.DrawImage(image, shadow.Size, shadow.Size);
                        }
                        // Turns the padded copy into a solid silhouette of the shadow color in
                        // place, keeping the image's alpha shape.
                        FillImageColor(shadBmp, shadow.Color, false);
                        ColorMatrix colMatrix = new ColorMatrix(_identityMatrix);
                        using (ImageAttributes imgAttrib = new ImageAttributes())
                        {
                            colMatrix[3, 3] = (float) shadow.Opacity / byte.MaxValue;
                            imgAttrib.ClearColorMatrix();
                            imgAttrib.SetColorMatrix(colMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                            using (Bitmap blurredShad = ImageEffects.Convolution(shadBmp, ImageEffects.CreateGaussianMatrix(shadow.Size)))
                            {
                                // Subtracting shadow.Size cancels the padding, so the silhouette
                                // lines up with the image before the shadow offset moves it.
                                g.DrawImage(blurredShad, new Rectangle(bounds.X + x - shadow.Size + shadow.OffsetX, bounds.Y + y - shadow.Size + shadow.OffsetY, blurredShad.Width, blurredShad.Height), 0, 0, blurredShad.Width, blurredShad.Height, GraphicsUnit.Pixel, imgAttrib);
                            }
                        }
                    }
                }

                // The image is drawn after its shadow so it sits on top.
                g.DrawImage(image, bounds.X + x, bounds.Y + y);
            }

            if (image != null)
            {
                if (!imageAboveText)
                {
                    // Shrinks bounds to the text area. Beside: the width loses the image width;
                    // Near-aligned text moves right by the image width plus a 4-pixel gap, centred
                    // text by half the image width, Far-aligned text stays.
                    bounds.Width -= image.Width;
                    switch (format.Alignment)
                    {
                        case StringAlignment.Near:
                            bounds.Offset(image.Width + 4, 0);
                            bounds.Width -= 4;
                            break;
                        case StringAlignment.Center:
                            bounds.Offset(image.Width / 2, 0);
                            break;
                    }
                }
                else
                {
                    // Above: the height loses the image height; Near-aligned text moves down by
                    // the full image height, centred by half, Far-aligned stays.
                    bounds.Height -= image.Height;
                    switch (format.LineAlignment)
                    {
                        case StringAlignment.Near:
                            bounds.Offset(0, image.Height);
                            break;
                        case StringAlignment.Center:
                            bounds.Offset(0, image.Height / 2);
                            break;
                    }
                }
            }

            // The brush lives only for this call; null or hidden shadows are handled by
            // DrawStringWithShadow.
            using (SolidBrush brush = new SolidBrush(color))
            {
                DrawStringWithShadow(g, text, font, brush, bounds, shadow, format);
            }
        }

        /// <summary>
        /// Formats a color as text that FromRGBHex reads back: known colors by name, opaque colors
        /// as #RRGGBB, others as #RRGGBBAA with alpha last. Example: R 255, G 128, B 0, A 64 gives
        /// #FF800040.
        /// </summary>
        public static string ToRGBHex(System.Drawing.Color color)
        {
            if (color.IsKnownColor) return color.Name;
            if (color.A == byte.MaxValue)
            {
                return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            }
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Parses text written by ToRGBHex. Null gives Color.Empty; text starting with # is read as
        /// hex pairs at fixed positions, so it needs at least 7 characters, and a fourth pair is
        /// read as alpha only when the length is exactly 9, otherwise alpha is 255.
        /// </summary>
        public static System.Drawing.Color FromRGBHex(string hex)
        {
            if (hex == null)
            {
                return System.Drawing.Color.Empty;
            }
            if (hex.StartsWith("#"))
            {
                int r = int.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                int g = int.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                int b = int.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
                int a = 255;
                // Example: #FF800040 gives alpha 64 with R 255, G 128, B 0, while #FF8000 gives
                // the same color fully opaque.
                if (hex.Length == 9)
                {
                    a = int.Parse(hex.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
                }
                return Color.FromArgb(a, r, g, b);
            }
            else
            {
                // Text without a leading # is resolved by Color.FromName, which covers the
                // known-color names ToRGBHex writes.
                return Color.FromName(hex);
            }

        }
    }
    #endregion
}
