/*
 * Static GDI+ helpers for cropping, fading, tinting and blurring bitmaps, adjusting colours,
 * converting colours to and from text, and drawing aligned text and icons with blurred drop
 * shadows. All methods share three static fields set once in the static constructor: a clamp table
 * for channel values, a 5x5 identity colour matrix used as the base for alpha scaling, and a cache
 * of Gaussian kernels. For drawing, DrawAlignedText places an optional icon, gives its shadow a
 * tint and blur through TintBitmap and ConvolveBitmap, shrinks the text area, then calls
 * DrawStringWithShadow. DrawStringWithShadow renders the text shadow into a scratch bitmap and
 * blurs it with a kernel from GetGaussianKernel. ConvolveBitmap does the blur itself with unsafe
 * pointer loops over locked 32bpp ARGB pixel data.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.Ui
{
	/// <summary>
	/// Holds only static members; the private constructor at the end stops instances from being
	/// created.
	/// </summary>
	sealed internal class ImageEffects
	{
		static ImageEffects()
		{
			// Caches Gaussian kernels by radius so repeated shadows with the same blur reuse one
			// kernel; the lock in GetGaussianKernel guards it.
			kernelCache = new HybridDictionary(64);
			float[][] matPoint1 = new float[5][];
			matPoint1[0] = new float[5] { 1, 0, 0, 0, 0 };
			matPoint1[1] = new float[5] { 0, 1, 0, 0, 0 };
			matPoint1[2] = new float[5] { 0, 0, 1, 0, 0 };
			matPoint1[3] = new float[5] { 0, 0, 0, 1, 0 };
			matPoint1[4] = new float[5] { 0, 0, 0, 0, 1 };
			identityMatrix = matPoint1;
			// Builds a lookup where entry i holds i - 255 clamped to 0..255, so a pointer to entry
			// 255 can be indexed by any value from -255 to 512 and yields the clamped byte.
			clampTable = new byte[768];
			for (int i = 0; i < 768; i++)
			{
				// Example: i = 245 gives j = -10 and stores 0; i = 555 gives j = 300 and stores
				// 255; i = 355 gives 100.
				int j = i - 255;
				clampTable[i] = (j < 0) ? (byte)0 : (j > 255) ? (byte)255 : (byte)j;
			}
		}
		/// <summary>
		/// Copies a sub-rectangle of image into a new bitmap of the given pixel format; the caller
		/// owns and must dispose the result.
		/// </summary>
		public static Bitmap CropBitmap(Bitmap image, System.Drawing.Rectangle rectangle, System.Drawing.Imaging.PixelFormat format)
		{
			// A rectangle covering the whole image becomes a plain Clone, so format is not applied
			// in that case.
			if (rectangle.X == 0 && rectangle.Y == 0 && rectangle.Width == image.Width && rectangle.Height == image.Height)
			{
				return image.Clone() as Bitmap;
			}
			Bitmap result = new Bitmap(rectangle.Width, rectangle.Height, format);
			try
			{
				using (Graphics graphics = Graphics.FromImage(result))
				{
					graphics.DrawImage(image, new System.Drawing.Rectangle(0, 0, rectangle.Width, rectangle.Height), rectangle, GraphicsUnit.Pixel);
				}
			}
			catch
			{
				// A failed draw is reported by disposing the partial bitmap and returning null
				// instead of throwing.
				if (result != null)
				{
					result.Dispose();
				}
				result = null;
			}
			return result;
		}
		/// <summary>
		/// Returns a new 32bpp ARGB copy of image with every pixel's alpha scaled by transparency /
		/// 255; 255 keeps the original alpha and 0 makes it fully transparent.
		/// </summary>
		public static Bitmap ApplyOpacity(Image image, int transparency)
		{
			Bitmap result = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			System.Drawing.Imaging.ColorMatrix newColorMatrix = new System.Drawing.Imaging.ColorMatrix(identityMatrix);
			using (ImageAttributes imageAttributes = new ImageAttributes())
			{
				// Matrix33 multiplies the alpha channel; for example transparency 128 scales alpha
				// by about 0.502, so an opaque pixel ends near alpha 128.
				newColorMatrix.Matrix33 = ((float)transparency) / 255;
				imageAttributes.ClearColorMatrix();
				imageAttributes.SetColorMatrix(newColorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
				using (Graphics graphics = Graphics.FromImage(result))
				{
					graphics.DrawImage(image, new System.Drawing.Rectangle(0, 0, result.Width, result.Height), 0, 0, result.Width, result.Height, GraphicsUnit.Pixel, imageAttributes);
				}
			}
			return result;
		}
		/// <summary>
		/// Replaces the RGB of every pixel with the colour's RGB and keeps only the alpha bits
		/// allowed by the colour's alpha. When f is true the result goes to a new bitmap that is
		/// returned; when f is false image is rewritten in place and the method returns null.
		/// </summary>
		public static unsafe Bitmap TintBitmap(Bitmap image, Color color, bool f)
		{
			Bitmap bitmap = null;
			System.Drawing.Imaging.BitmapData sourceData = null;
			System.Drawing.Imaging.BitmapData dd = null;
			try
			{
				if (f)
				{
					bitmap = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					sourceData = image.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					dd = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				}
				else
				{
					// In-place mode locks the single buffer read-write and uses it as both source
					// and destination.
					sourceData = image.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					dd = sourceData;
				}
				int* scanPtr = (int*)(sourceData.Scan0.ToPointer());
				int* dp = (int*)(dd.Scan0.ToPointer());
				// Row padding measured in ints; it is added after each row so both pointers start
				// the next scanline at the right place.
				int stride = (sourceData.Stride >> 2) - image.Width;
				int jk = (color.R << 16) | (color.G << 8) | color.B;
				// Opaque colour gives mask 0xFF000000, which keeps the source alpha unchanged;
				// otherwise the source alpha is ANDed bitwise with the colour's alpha, e.g. colour
				// alpha 0x80 turns source alpha 0xFF into 0x80 and 0x7F into 0.
				int alphaMask = (color.A == 255) ? -16777216 : (color.A << 24);
				int width = image.Width;
				int height = image.Height;
				for (int i = 0; i < height; ++i)
				{
					for (int j = 0; j < width; ++j)
					{
						*dp = (((*scanPtr) & alphaMask) | jk);
						scanPtr++;
						dp++;
					}
					scanPtr += stride;
					dp += stride;
				}
			}
			catch (Exception)
			{
				// On failure the new bitmap is unlocked and disposed before rethrowing; dd is
				// cleared so the finally block does not unlock it a second time.
				if (bitmap != null)
				{
					if (dd != null)
					{
						bitmap.UnlockBits(dd);
						dd = null;
					}
					if (f)
					{
						bitmap.Dispose();
					}
				}
				throw;
			}
			finally
			{
				// Releases the source lock in every case; the destination is unlocked here only
				// when a separate bitmap was made, since in place dd is the same lock as
				// sourceData.
				if (sourceData != null)
				{
					image.UnlockBits(sourceData);
				}
				if ((dd != null) && (bitmap != null))
				{
					bitmap.UnlockBits(dd);
				}
			}
			return bitmap;
		}
		/// <summary>
		/// Convolves image with the kernel into a new 32bpp ARGB bitmap that the caller owns. Taps
		/// that fall outside the image are removed from both divisors, and taps on fully
		/// transparent pixels (all four bytes zero) are removed from the colour divisor only. This
		/// keeps colour from fading at edges and in empty areas while alpha still falls off. A
		/// separable kernel is applied twice, the second pass along the other axis.
		/// </summary>
		public static unsafe Bitmap ConvolveBitmap(Bitmap image, ConvolutionKernel matrix)
		{
			Bitmap temp = null;
			Bitmap bitmap2 = null;
			System.Drawing.Imaging.BitmapData sd = null;
			System.Drawing.Imaging.BitmapData dd = null;
			try
			{
				temp = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				sd = image.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				dd = temp.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				int ai = matrix.Width;
				int height = matrix.Height;
				int t1 = ai >> 1;
				int t2 = height >> 1;
				int k = height;
				int s = ai;
				int halfHeight = t2;
				int halfWidth = t1;
				int index = 0;
				int i = 0;
				int imageHeight = image.Height;
				int imageWidth = image.Width;
				// Padding bytes at the end of each scanline; dg is the same padding counted in
				// ints for the 32-bit pointer.
				int finalStride = sd.Stride - (image.Width << 2);
				int dg = finalStride >> 2;
				// Byte offsets from the current pixel to each tap, e.g. a 3x1 kernel with stride
				// 400 gives -4, 0, 4.
				int[,] datumIndices = CalculateOffsets(matrix, sd.Stride);
				int[,] datumIndices2 = null;
				// Both divisors start at the kernel's Divisor and are reduced per pixel by the
				// weights of skipped taps.
				int matrixBias = matrix.Divisor;
				int gain = matrix.Offset;
				if (matrix.IsSeparable)
				{
					datumIndices2 = CalculateTransposedOffsets(matrix, sd.Stride);
				}
				// Copies kernel weights and offsets into jagged per-row arrays so the inner loop
				// indexes one row array at a time.
				int[][] weightsRow = new int[height][];
				for (int i2 = 0; i2 < height; i2++)
				{
					int[] row = new int[ai];
					for (int j = 0; j < ai; j++)
					{
						row[j] = matrix.Matrix[j, i2];
					}
					weightsRow[i2] = row;
				}
				int[][] datumIndicesRow = new int[height][];
				for (i = 0; i < height; ++i)
				{
					int[] row = new int[ai];
					for (int j = 0; j < ai; j++)
					{
						row[j] = datumIndices[j, i];
					}
					datumIndicesRow[i] = row;
				}
				// Pins the clamp table and points da at its middle entry, so da[v] clamps v into
				// 0..255 for results as low as -255 or as high as 512.
				fixed (byte* da = &clampTable[255])
				{
					byte* pScan = (byte*)(sd.Scan0.ToPointer());
					byte* dp = (byte*)(dd.Scan0.ToPointer());
					int* pScan32 = (int*)pScan;
					for (i = 0; i < imageHeight; i++)
					{
						int row0 = i - halfHeight;
						for (int j = 0; j < imageWidth; j++)
						{
							int r = 0, b = 0, g = 0, a = 0, nz = matrixBias, weight = matrixBias;
							for (index = 0; index < height; index++)
							{
								int[] weightsR = weightsRow[index];
								int r0 = row0 + index;
								// A kernel row above or below the image contributes nothing, so
								// its whole weight is taken off both divisors; this also keeps
								// reads inside the locked buffer.
								if ((r0 < 0) || (r0 >= imageHeight))
								{
									for (int jo2 = 0; jo2 < ai; ++jo2)
									{
										int weightValue2 = weightsR[jo2];
										nz -= weightValue2;
										weight -= weightValue2;
									}
									continue;
								}
								int[] dtr = datumIndicesRow[index];
								int column0 = j - halfWidth;
								for (int jo = 0; jo < ai; ++jo)
								{
									int offset = dtr[jo];
									int weightValue = weightsR[jo];
									int c = column0 + jo;
									// Same bounds rule for columns past the left or right edge of
									// the image.
									if ((c < 0) || (c >= imageWidth))
									{
										weight -= weightValue;
										nz -= weightValue;
										continue;
									}
									// Reads the whole pixel as one int; zero means fully
									// transparent black, so its weight leaves the colour divisor
									// but still counts toward alpha.
									if (pScan32[offset >> 2] == 0)
									{
										weight -= weightValue;
										continue;
									}
									b += pScan[offset] * weightValue;
									g += pScan[offset + 1] * weightValue;
									r += pScan[offset + 2] * weightValue;
									a += pScan[offset + 3] * weightValue;
								}
							}
							// Divisors are kept at least 1 so a pixel whose taps were all skipped
							// cannot divide by zero.
							if (weight < 1)
							{
								weight = 1;
							}
							if (nz < 1)
							{
								nz = 1;
							}
							// Example: taps 241, 351, 398, 351, 241 with divisor 1582 over red
							// values all 100 give 158200 / 1582 = 100, plus an Offset of 0.
							r = r / weight + gain;
							b = b / weight + gain;
							g = g / weight + gain;
							a = a / nz + gain;
							*(dp) = da[b];
							*(dp + 1) = da[g];
							*(dp + 2) = da[r];
							*(dp + 3) = da[a];
							pScan += 4;
							dp += 4;
							pScan32++;
						}
						pScan32 += dg;
						pScan += finalStride;
						dp += finalStride;
					}
					// For a separable kernel the first-pass output becomes the input of a second
					// pass written to a fresh bitmap, which becomes the result.
					if (matrix.IsSeparable)
					{
						// The source image is no longer needed, so its lock is released now; sd
						// then refers to the first-pass bitmap held in bitmap2, which the finally
						// block unlocks and disposes.
						image.UnlockBits(sd);
						bitmap2 = temp;
						temp = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						sd = dd;
						dd = temp.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						pScan = (byte*)(sd.Scan0.ToPointer());
						dp = (byte*)(dd.Scan0.ToPointer());
						pScan32 = (int*)pScan;
						// In this pass the array roles are swapped: weightsRow holds the
						// transposed byte offsets and datumIndicesRow holds the kernel weights,
						// and the loop below reads them that way.
						weightsRow = new int[k][];
						for (int i2 = 0; i2 < k; i2++)
						{
							int[] row = new int[s];
							for (int j = 0; j < s; j++)
							{
								row[j] = datumIndices2[i2, j];
							}
							weightsRow[i2] = row;
						}
						datumIndicesRow = new int[ai][];
						for (i = 0; i < k; ++i)
						{
							int[] row = new int[s];
							for (int j = 0; j < s; j++)
							{
								row[j] = matrix.Matrix[j, i];
							}
							datumIndicesRow[i] = row;
						}
						for (i = 0; i < imageHeight; i++)
						{
							int row0 = i - halfWidth;
							for (int j = 0; j < imageWidth; j++)
							{
								int r = 0, b = 0, g = 0, a = 0, nz = matrixBias, weight = matrixBias;
								int column0 = j - halfHeight;
								for (index = 0; index < k; ++index)
								{
									int[] dtr = datumIndicesRow[index];
									int c = column0 + index;
									if ((c < 0) || (c >= imageWidth))
									{
										for (int jo = 0; jo < s; ++jo)
										{
											int weightValue1 = dtr[jo];
											nz -= weightValue1;
											weight -= weightValue1;
										}
										continue;
									}
									int[] weightsR = weightsRow[index];
									for (int jo = 0; jo < s; ++jo)
									{
										int offset = weightsR[jo];
										int weightValue = dtr[jo];
										int r0 = row0 + jo;
										if ((r0 < 0) || (r0 >= imageHeight))
										{
											nz -= weightValue;
											weight -= weightValue;
											continue;
										}
										if (pScan32[offset >> 2] == 0)
										{
											weight -= weightValue;
											continue;
										}
										b += pScan[offset] * weightValue;
										g += pScan[offset + 1] * weightValue;
										r += pScan[offset + 2] * weightValue;
										a += pScan[offset + 3] * weightValue;
									}
								}
								if (weight < 1)
								{
									weight = 1;
								}
								if (nz < 1)
								{
									nz = 1;
								}
								r = r / weight + gain;
								b = b / weight + gain;
								g = g / weight + gain;
								a = a / nz + gain;
								*(dp) = da[b];
								*(dp + 1) = da[g];
								*(dp + 2) = da[r];
								*(dp + 3) = da[a];
								pScan += 4;
								dp += 4;
								pScan32++;
							}
							pScan32 += dg;
							pScan += finalStride;
							dp += finalStride;
						}
					}
				}
			}
			catch (Exception)
			{
				// On failure the output bitmap is unlocked and disposed and the exception is
				// rethrown; dd is cleared so the finally block skips it.
				if (temp != null)
				{
					if (dd != null)
					{
						temp.UnlockBits(dd);
						dd = null;
					}
					temp.Dispose();
				}
				throw;
			}
			finally
			{
				// sd belongs to image after a single pass or to the first-pass bitmap after a
				// separable pass, so the matching owner unlocks it; the first-pass bitmap is
				// disposed because only temp is returned.
				if (sd != null)
				{
					if (bitmap2 == null)
					{
						image.UnlockBits(sd);
					}
					else
					{
						bitmap2.UnlockBits(sd);
						bitmap2.Dispose();
					}
				}
				if (dd != null)
				{
					temp.UnlockBits(dd);
				}
			}
			return temp;
		}
		/// <summary>
		/// Gives each tap its byte offset from the centre pixel: rows move by whole strides and
		/// columns by 4 bytes per 32-bit pixel.
		/// </summary>
		static int[,] CalculateOffsets(ConvolutionKernel matrix, int stride)
		{
			int aj = matrix.Width;
			int height = matrix.Height;
			int[,] datumIndex = new int[aj, height];
			int lpqj = aj >> 1;
			int pqrs = height >> 1;
			for (int j = 0; j < aj; j++)
			{
				for (int i = 0; i < height; i++)
				{
					// Example: a 3x3 kernel with stride 400 gives -404 for the top-left tap and
					// 404 for the bottom-right.
					datumIndex[j, i] = ((i - pqrs) * stride) + ((j - lpqj) << 2);
				}
			}
			return datumIndex;
		}
		/// <summary>
		/// Builds offsets for the second pass of a separable kernel, turning taps that run along
		/// the kernel's Width into vertical steps of one stride.
		/// </summary>
		static int[,] CalculateTransposedOffsets(ConvolutionKernel matrix, int stride)
		{
			int pqrs = matrix.Height;
			int aj = matrix.Width;
			int[,] datumIndex = new int[pqrs, aj];
			int lpqj = pqrs >> 1;
			int stu = aj >> 1;
			for (int j = 0; j < pqrs; j++)
			{
				for (int i = 0; i < aj; i++)
				{
					// Example: a 5x1 kernel with stride 400 yields the single row -800, -400, 0,
					// 400, 800.
					datumIndex[j, i] = ((i - stu) * stride) + ((j - lpqj) << 2);
				}
			}
			return datumIndex;
		}
		/// <summary>
		/// Returns a one-dimensional, separable Gaussian kernel for the radius, building it once
		/// and serving later calls for the same radius from the cache.
		/// </summary>
		public static ConvolutionKernel GetGaussianKernel(float radius)
		{
			// The lock serialises lookup, build and insert so two threads cannot build and store
			// the same radius at once.
			lock (kernelCache)
			{
				object obj2 = kernelCache[radius];
				if (obj2 != null)
					return (ConvolutionKernel)obj2;
				int factor = 0;
				// Tap count is the radius rounded up and made odd so there is a centre tap; radius
				// 4 gives 5 taps and radius 2.5 gives 3.
				int tapSize = (int)System.Math.Ceiling(radius);
				if ((tapSize & 1) == 0)
					tapSize++;
				int[,] data = new int[tapSize, 1];
				// Scales weights up by 10000 so they survive rounding to integers; for radius 4
				// scale is 10000 / (8 * pi), about 397.9.
				double gaussian2 = 2.0f * radius;
				double scale = 1.0 / (gaussian2 * System.Math.PI) * 10000.0;
				int center = tapSize >> 1;
				for (int r = 1; r <= center; r++)
				{
					// Symmetric taps are filled outward from the centre; for radius 4 the
					// exponents are -1/8 and -4/8, giving 351 and 241, with 398 at the centre and
					// a total of 1582.
					int tr = (int)System.Math.Round(scale * System.Math.Pow(System.Math.E, -(r * r) / gaussian2));
					data[r + center, 0] = tr;
					data[center - r, 0] = tr;
					factor += tr;
					factor += tr;
				}
				int i2 = (int)System.Math.Round(scale * System.Math.Pow(System.Math.E, 0.0));
				data[center, 0] = i2;
				factor += i2;
				if (factor == 0)
					factor = 1;
				// Zero weights at the ends would only cost work, so the first nonzero index i is
				// found and i entries are dropped from each end; the symmetry makes trimming both
				// ends equal.
				for (int i = 0; i < tapSize; i++)
				{
					if (data[i, 0] != 0)
					{
						if (i == 0)
							break;
						int[,] newdata = new int[tapSize - i - i, 1];
						for (int j = 0; j < (tapSize - i - i); j++)
						{
							newdata[j, 0] = data[(j + i), 0];
						}
						data = newdata;
						break;
					}
				}
				// factor is the sum of all taps, at least 1, and is passed with an offset of 0 and
				// the separable flag set.
				obj2 = new ConvolutionKernel(data, factor, 0, true);
				kernelCache[radius] = obj2;
				return (ConvolutionKernel)obj2;
			}
		}
		/// <summary>
		/// Draws text inside bounds and, when the shadow is enabled, first draws a blurred,
		/// semi-transparent copy of the text under it; null or empty text draws nothing.
		/// </summary>
		public static void DrawStringWithShadow(Graphics graphics, string text, Font font, Brush brush, RectangleF bounds, DropShadow shadow, StringFormat stringFormat)
		{
			if ((text == null) || (text.Length == 0))
			{
				return;
			}
			if ((shadow != null) && shadow.Enabled)
			{
				graphics.MeasureString(text, font, new SizeF(bounds.Width, bounds.Height), stringFormat);
				// Inset of the text inside the scratch bitmap, forced odd; Blur 4 gives 2, raised
				// to 3, and Blur 6 gives 3.
				int i1 = shadow.Blur / 2;
				if ((i1 & 1) == 0)
					i1++;
				int jky = shadow.Blur;
				// The scratch bitmap is larger than bounds by the blur amount so the blurred
				// glyphs have room to spread.
				using (Bitmap bitmap = new Bitmap((int)System.Math.Ceiling(bounds.Width + jky), (int)System.Math.Ceiling(bounds.Height + (jky << 1)), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
				{
					bitmap.MakeTransparent(Color.White);
					using (Graphics ng = Graphics.FromImage(bitmap))
					{
						using (Brush t = new SolidBrush(shadow.Color))
						{
							// Copies the target's rendering settings so the shadow's glyph shapes
							// match the text drawn afterwards.
							ng.TextRenderingHint = graphics.TextRenderingHint;
							ng.SmoothingMode = graphics.SmoothingMode;
							ng.CompositingMode = graphics.CompositingMode;
							ng.CompositingQuality = graphics.CompositingQuality;
							ng.DrawString(text, font, t, new RectangleF(i1, i1, bounds.Width, bounds.Height), stringFormat);
						}
					}
					// Blurs the shadow text with a Gaussian kernel of radius Blur; the blurred
					// copy is disposed once drawn.
					using (Bitmap shadowBitmap = ConvolveBitmap(bitmap, GetGaussianKernel(shadow.Blur)))
					{
						System.Drawing.Imaging.ColorMatrix newColorMatrix = new System.Drawing.Imaging.ColorMatrix(identityMatrix);
						using (ImageAttributes imageAttributes = new ImageAttributes())
						{
							newColorMatrix.Matrix33 = ((float)shadow.Opacity) / 255;
							imageAttributes.ClearColorMatrix();
							imageAttributes.SetColorMatrix(newColorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
							// Subtracting the inset puts the shadow glyphs at bounds plus the
							// shadow offset, and Matrix33 applies Opacity / 255 to the alpha.
							graphics.DrawImage(shadowBitmap, new System.Drawing.Rectangle((int)System.Math.Round((double)bounds.X + shadow.OffsetX - i1),
								(int)System.Math.Round((double)bounds.Y + shadow.OffsetY - i1), shadowBitmap.Width, shadowBitmap.Height), 0, 0, shadowBitmap.Width, shadowBitmap.Height, GraphicsUnit.Pixel, imageAttributes);
						}
					}
				}
			}
			// The text itself is drawn last so it sits on top of its shadow.
			graphics.DrawString(text, font, brush, bounds, stringFormat);
		}
		/// <summary>
		/// Returns a copy of c whose LineAlignment follows the row (top, middle, bottom) and whose
		/// Alignment follows the column (left, centre, right) of the content alignment; values that
		/// match no case keep c's settings.
		/// </summary>
		public static StringFormat ApplyContentAlignment(StringFormat c, System.Drawing.ContentAlignment ContentAlignment)
		{
			StringFormat withVertical = new StringFormat(c);
			if ((ContentAlignment == System.Drawing.ContentAlignment.TopCenter) || (ContentAlignment == System.Drawing.ContentAlignment.TopLeft) || (ContentAlignment == System.Drawing.ContentAlignment.TopRight))
			{
				withVertical.LineAlignment = StringAlignment.Near;
			}
			if ((ContentAlignment == System.Drawing.ContentAlignment.MiddleCenter) || (ContentAlignment == System.Drawing.ContentAlignment.MiddleLeft) || (ContentAlignment == System.Drawing.ContentAlignment.MiddleRight))
			{
				withVertical.LineAlignment = StringAlignment.Center;
			}
			if ((ContentAlignment == System.Drawing.ContentAlignment.BottomCenter) || (ContentAlignment == System.Drawing.ContentAlignment.BottomLeft) || (ContentAlignment == System.Drawing.ContentAlignment.BottomRight))
			{
				withVertical.LineAlignment = StringAlignment.Far;
			}
			if ((ContentAlignment == System.Drawing.ContentAlignment.TopCenter) || (ContentAlignment == System.Drawing.ContentAlignment.MiddleCenter) || (ContentAlignment == System.Drawing.ContentAlignment.BottomCenter))
			{
				withVertical.Alignment = StringAlignment.Center;
			}
			if ((ContentAlignment == System.Drawing.ContentAlignment.TopLeft) || (ContentAlignment == System.Drawing.ContentAlignment.MiddleLeft) || (ContentAlignment == System.Drawing.ContentAlignment.BottomLeft))
			{
				withVertical.Alignment = StringAlignment.Near;
			}
			if ((ContentAlignment == System.Drawing.ContentAlignment.TopRight) || (ContentAlignment == System.Drawing.ContentAlignment.MiddleRight) || (ContentAlignment == System.Drawing.ContentAlignment.BottomRight))
			{
				withVertical.Alignment = StringAlignment.Far;
			}
			// Clears FitBlackBox and NoWrap on the copy so the text can wrap inside its layout
			// box.
			withVertical.FormatFlags &= ~(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
			return withVertical;
		}
		/// <summary>
		/// Adds amount to each RGB channel and clamps to 0..255, keeping alpha; e.g. (250, 10, 100)
		/// plus 20 gives (255, 30, 120) and minus 20 gives (230, 0, 80).
		/// </summary>
		public static Color AddBrightness(Color color, int amount)
		{
			int red = (int)(color.R + (amount * 1000 / 1000));
			int green = (int)(color.G + (amount * 1000 / 1000));
			int blue = (int)(color.B + (amount * 1000 / 1000));
			return Color.FromArgb(color.A, (red > 255) ? 255 : ((red < 0) ? 0 : red), (green > 255) ? 255 : ((green < 0) ? 0 : green), (blue > 255) ? 255 : ((blue < 0) ? 0 : blue));
		}
		/// <summary>
		/// Brightens each RGB channel by scaling it by 255 / (255 - amount), keeping alpha.
		/// </summary>
		public static Color Brighten(Color color, int amount)
		{
			int r = color.R;
			int g = color.G;
			int b = color.B;
			byte rs = BrightenChannel(r, amount);
			byte gs = BrightenChannel(g, amount);
			byte bs = BrightenChannel(b, amount);
			return Color.FromArgb(color.A, rs, gs, bs);
		}
		/// <summary>
		/// Example: c = 100 and a = 55 gives 100 * 255 / 200 = 127; results over 255 are capped,
		/// and a must stay below 255 because 255 makes the divisor zero.
		/// </summary>
		static byte BrightenChannel(int c, int a)
		{
			int i = c * 255 / (255 - a);
			if (i > 255)
			{
				return 255;
			}
			return (byte)i;
		}
		/// <summary>
		/// Darkens each RGB channel by scaling its distance from white, keeping alpha; amount is
		/// turned into the divisor 255 - amount, so amount must stay below 255.
		/// </summary>
		public static Color Darken(Color color, int amount)
		{
			int r = color.R;
			int g = color.G;
			int b = color.B;
			amount = 255 - amount;
			byte rs = DarkenChannel(r, amount);
			byte gs = DarkenChannel(g, amount);
			byte bs = DarkenChannel(b, amount);
			return Color.FromArgb(color.A, rs, gs, bs);
		}
		/// <summary>
		/// Example: c = 100 with a = 200 (amount 55) gives 255 - 39525 / 200 = 255 - 197 = 58;
		/// results below zero are clamped to 0.
		/// </summary>
		static byte DarkenChannel(int c, int a)
		{
			int i = 255 - 255 * (255 - c) / a;
			if (i < 0)
			{
				return 0;
			}
			return (byte)i;
		}
		/// <summary>
		/// Draws text with an optional icon inside bounds using the content alignment; aalign false
		/// puts the icon beside the text and true stacks it above the text. startoffset and
		/// topoffset shift the whole area, and a drop shadow, when enabled, is drawn under both
		/// icon and text.
		/// </summary>
		public static void DrawAlignedText(Graphics graphics, string text, Color textcolor, Font font, System.Drawing.ContentAlignment alignment, int startoffset, int topoffset, Image icon, bool aalign, DropShadow dropShadow, System.Drawing.Rectangle bounds, bool nowrap)
		{
			if (((text == null) || (text.Length == 0)) && (icon == null))
			{
				return;
			}
			if (font == null)
				throw new ArgumentNullException("font", "Must provide font");
			// A Rectangle compared with RectangleF.Empty is converted to RectangleF first, so an
			// all-zero bounds is rejected.
			if (bounds == System.Drawing.RectangleF.Empty)
				throw new ArgumentNullException("bounds", "Must provide bounds");
			// Typographic format with trailing spaces measured and no clipping, so measured sizes
			// match the drawn text; wrapping is allowed unless nowrap is set.
			StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
			sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
			sf.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit);
			sf.Trimming = StringTrimming.None;
			// Show makes an ampersand in the text underline the next character instead of being
			// printed.
			sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
			if (nowrap)
				sf.FormatFlags |= StringFormatFlags.NoWrap;
			switch (alignment)
			{
				case System.Drawing.ContentAlignment.TopLeft:
				case System.Drawing.ContentAlignment.TopCenter:
				case System.Drawing.ContentAlignment.TopRight:
					sf.LineAlignment = StringAlignment.Near;
					break;
				case System.Drawing.ContentAlignment.MiddleLeft:
				case System.Drawing.ContentAlignment.MiddleCenter:
				case System.Drawing.ContentAlignment.MiddleRight:
					sf.LineAlignment = StringAlignment.Center;
					break;
				case System.Drawing.ContentAlignment.BottomLeft:
				case System.Drawing.ContentAlignment.BottomCenter:
				case System.Drawing.ContentAlignment.BottomRight:
					sf.LineAlignment = StringAlignment.Far;
					break;
			}
			switch (alignment)
			{
				case System.Drawing.ContentAlignment.TopCenter:
				case System.Drawing.ContentAlignment.MiddleCenter:
				case System.Drawing.ContentAlignment.BottomCenter:
					sf.Alignment = StringAlignment.Center;
					break;
			}
			switch (alignment)
			{
				case System.Drawing.ContentAlignment.TopLeft:
				case System.Drawing.ContentAlignment.MiddleLeft:
				case System.Drawing.ContentAlignment.BottomLeft:
					sf.Alignment = StringAlignment.Near;
					break;
			}
			switch (alignment)
			{
				case System.Drawing.ContentAlignment.TopRight:
				case System.Drawing.ContentAlignment.MiddleRight:
				case System.Drawing.ContentAlignment.BottomRight:
					sf.Alignment = StringAlignment.Far;
					break;
			}
			// Offsets are applied before icon placement, so icon positions below are relative to
			// the shifted bounds.
			bounds.Offset(startoffset, topoffset);
			if (icon != null)
			{
				// Text size is measured with the same format and area it will be drawn with; with
				// no text the size stays zero so the icon is placed alone.
				SizeF textsize = ((text == null) || (text.Length == 0)) ? SizeF.Empty : graphics.MeasureString(text, font, (SizeF)(bounds.Size), sf);
				Size textsizei = new Size((int)(System.Math.Ceiling(textsize.Width)), (int)(System.Math.Ceiling(textsize.Height)));
				int iconx = 0;
				int icony = 0;
				// Side-by-side layout: iconx places the icon to the left of where the aligned text
				// will start, and icony centres it on the text line or on bounds.
				if (!aalign)
				{
					// The 2-pixel gap is used only when there is text; e.g. MiddleCenter with
					// bounds 200x40, text 80x16 and icon 16x16 gives iconx = (200 - 80 - 16) / 2 -
					// 2 = 50 and icony = 12.
					int margin = (textsizei.Width > 0) ? 2 : 0;
					switch (alignment)
					{
						case System.Drawing.ContentAlignment.TopLeft:
							iconx = 0;
							icony = (int)((textsizei.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.TopCenter:
							iconx = (bounds.Width - textsizei.Width - icon.Width) / 2 - margin;
							icony = (int)((textsizei.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.TopRight:
							iconx = bounds.Width - textsizei.Width - icon.Width - (margin * 2);
							icony = (int)((textsizei.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.MiddleLeft:
							iconx = 0;
							icony = (int)((bounds.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.MiddleCenter:
							iconx = (bounds.Width - textsizei.Width - icon.Width) / 2 - margin;
							icony = (int)((bounds.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.MiddleRight:
							iconx = bounds.Width - textsizei.Width - icon.Width - 4;
							icony = (int)((bounds.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.BottomLeft:
							iconx = 0;
							icony = bounds.Height - textsizei.Height - (int)((icon.Height - textsizei.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.BottomCenter:
							iconx = (bounds.Width - textsizei.Width - icon.Width) / 2 - margin;
							icony = bounds.Height - textsizei.Height + (int)((textsizei.Height - icon.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.BottomRight:
							iconx = bounds.Width - textsizei.Width - icon.Width - (margin * 2);
							icony = bounds.Height - textsizei.Height + (int)((textsizei.Height - icon.Height) / 2f);
							break;
					}
					// This shift cancels the upward move of bounds for the shadow below, so a
					// side-by-side icon keeps its place while the text moves up by Blur / 2.
					if ((dropShadow != null) && dropShadow.Enabled)
					{
						icony += dropShadow.Blur / 2;
					}
				}
				else
				{
					// Stacked layout: the icon is centred horizontally on the text column and
					// placed so the icon and text together follow the vertical alignment.
					switch (alignment)
					{
						case System.Drawing.ContentAlignment.TopLeft:
							iconx = (int)((textsizei.Width - icon.Width) / 2f);
							icony = 0;
							break;
						case System.Drawing.ContentAlignment.TopCenter:
							iconx = (int)((bounds.Width - icon.Width) / 2f);
							icony = 0;
							break;
						case System.Drawing.ContentAlignment.TopRight:
							iconx = bounds.Width - textsizei.Width + (int)((textsizei.Width - icon.Width) / 2f);
							icony = 0;
							break;
						case System.Drawing.ContentAlignment.MiddleLeft:
							iconx = (int)((textsizei.Width - icon.Width) / 2f);
							icony = (int)((bounds.Height - icon.Height - textsizei.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.MiddleCenter:
							iconx = (int)((bounds.Width - icon.Width) / 2f);
							icony = (int)((bounds.Height - icon.Height - textsizei.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.MiddleRight:
							iconx = bounds.Width - textsizei.Width + (int)((textsizei.Width - icon.Width) / 2f);
							icony = (int)((bounds.Height - icon.Height - textsizei.Height) / 2f);
							break;
						case System.Drawing.ContentAlignment.BottomLeft:
							iconx = (int)((textsizei.Width - icon.Width) / 2f);
							icony = bounds.Height - textsizei.Height - icon.Height;
							break;
						case System.Drawing.ContentAlignment.BottomCenter:
							iconx = (int)((bounds.Width - icon.Width) / 2f);
							icony = bounds.Height - textsizei.Height - icon.Height;
							break;
						case System.Drawing.ContentAlignment.BottomRight:
							iconx = bounds.Width - textsizei.Width + (int)((textsizei.Width - icon.Width) / 2f);
							icony = bounds.Height - textsizei.Height - icon.Height;
							break;
					}
				}
				// The icon shadow is the icon drawn into a bitmap padded by Blur on every side,
				// recoloured to the shadow colour, blurred, and drawn with the shadow's opacity.
				if ((dropShadow != null) && dropShadow.Enabled)
				{
					// Moves the whole drawing area up by half the blur, which also moves the text
					// and its shadow.
					bounds.Offset(0, -dropShadow.Blur / 2);
					using (Bitmap shadowBitmap = new Bitmap(icon.Width + (dropShadow.Blur * 2), icon.Height + (dropShadow.Blur * 2), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
					{
						using (Graphics shadowG = Graphics.FromImage(shadowBitmap))
						{
							shadowG.DrawImage(icon, dropShadow.Blur, dropShadow.Blur);
						}
						// Called with false, so the padded bitmap's pixels are recoloured in place
						// and the null return is not needed.
						TintBitmap(shadowBitmap, dropShadow.Color, false);
						System.Drawing.Imaging.ColorMatrix newColorMatrix = new System.Drawing.Imaging.ColorMatrix(identityMatrix);
						using (ImageAttributes imageAttributes = new ImageAttributes())
						{
							newColorMatrix.Matrix33 = ((float)dropShadow.Opacity) / 255f;
							imageAttributes.ClearColorMatrix();
							imageAttributes.SetColorMatrix(newColorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
							using (Bitmap shadowMask = ConvolveBitmap(shadowBitmap, GetGaussianKernel(dropShadow.Blur)))
							{
								// Subtracting Blur undoes the padding so the blurred icon lines up
								// with the real icon, shifted by the shadow offset.
								graphics.DrawImage(shadowMask, new System.Drawing.Rectangle(bounds.X + iconx - dropShadow.Blur + dropShadow.OffsetX,
									bounds.Y + icony - dropShadow.Blur + dropShadow.OffsetY, shadowMask.Width, shadowMask.Height), 0, 0, shadowMask.Width, shadowMask.Height, GraphicsUnit.Pixel, imageAttributes);
							}
						}
					}
				}
				graphics.DrawImage(icon, bounds.X + iconx, bounds.Y + icony);
			}
			if (icon != null)
			{
				if (!aalign)
				{
					// Side-by-side: the text area loses the icon's width; centred text shifts by
					// half the icon, near text moves past the icon plus a 4-pixel gap, and far
					// text only narrows.
					bounds.Width -= icon.Width;
					switch (sf.Alignment)
					{
						case StringAlignment.Center:
							bounds.Offset(icon.Width / 2, 0);
							break;
						case StringAlignment.Near:
							bounds.Offset(icon.Width + 4, 0);
							bounds.Width -= 4;
							break;
					}
				}
				else
				{
					// Stacked: the text area loses the icon's height; centred text shifts down by
					// half the icon and top text moves below it.
					bounds.Height -= icon.Height;
					switch (sf.LineAlignment)
					{
						case StringAlignment.Center:
							bounds.Offset(0, icon.Height / 2);
							break;
						case StringAlignment.Near:
							bounds.Offset(0, icon.Height);
							break;
					}
				}
			}
			using (Brush brush = new SolidBrush(textcolor))
			{
				// The temporary brush lives only for this call; DrawStringWithShadow returns early
				// when only an icon was given.
				DrawStringWithShadow(graphics, text, font, brush, (RectangleF)bounds, dropShadow, sf);
			}
		}
		/// <summary>
		/// Performs a conversion from Color to string. Known colors will be output as a name, otherwise hexidecimal bytes will be output in the form of #RRGGBB
		/// </summary>
		public static string ToHexString(Color c)
		{
			// Known colours come back as their names, which ParseColor reads again through
			// Color.FromName.
			if (c.IsKnownColor)
				return c.Name;
			// Non-opaque colours append alpha after blue as #RRGGBBAA, the same order ParseColor
			// reads.
			if (c.A == 255)
				return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
			else
				return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.R, c.G, c.B, c.A);
		}
		/// <summary>
		/// Performs a conversion from String to Color. The string can refer to either a known Color, or can contain individual color values in the form of #RRGGBB
		/// </summary>
		/// <param name="c">String to be converted to a Color</param>
		/// <returns>A Color value</returns>
		public static Color ParseColor(string c)
		{
			if (c == null)
				return Color.Empty;
			// Reads two hex digits each for red, green and blue at fixed positions; strings
			// shorter than seven characters throw from Substring and non-hex digits throw from
			// int.Parse.
			if (c.StartsWith("#"))
			{
				int red = int.Parse(c.Substring(1, 2), System.Globalization.NumberStyles.HexNumber),
					green = int.Parse(c.Substring(3, 2), System.Globalization.NumberStyles.HexNumber),
					blue = int.Parse(c.Substring(5, 2), System.Globalization.NumberStyles.HexNumber),
					alpha = 255;
				// Only a nine-character string carries alpha in its last two digits; any other
				// length is treated as opaque.
				if (c.Length == 9)
					alpha = int.Parse(c.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
				return Color.FromArgb(alpha, red, green, blue);
			}
			else
				return Color.FromName(c);
		}
		/// <summary>
		/// 768-entry clamp lookup used by ConvolveBitmap through a pointer to its middle entry.
		/// </summary>
		static readonly byte[] clampTable;
		/// <summary>
		/// 5x5 identity rows from which each alpha-scaling ColorMatrix is built before Matrix33 is
		/// set.
		/// </summary>
		static float[][] identityMatrix;
		/// <summary>
		/// Radius-keyed store of ConvolutionKernel objects, read and written only under its own
		/// lock.
		/// </summary>
		static HybridDictionary kernelCache;
		private ImageEffects() { }
	}
}
