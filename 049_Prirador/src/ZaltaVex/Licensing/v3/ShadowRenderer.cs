using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Drawing and imaging helpers for shadowed text, icons and bitmap effects.
	/// </summary>
	internal sealed class ShadowRenderer
	{
		#region Static Gaussian blur utility methods

		private static HybridDictionary KernelCache = new HybridDictionary(64);

		/// <summary>
		/// Identity color matrix as <see cref="Single" />[][]; the alpha entry is scaled when drawing.
		/// </summary>
		private static float[][] IdentityMatrix =
		{
			//R     G     B     A     Offset
			new float[] {1,    0,    0,    0,    0},	// Red
			new float[] {0,    1,    0,    0,    0},	// Green
			new float[] {0,    0,    1,    0,    0},	// Blue
			new float[] {0,    0,    0,    1,    0},	// Alpha
			new float[] {0,    0,    0,    0,    1}	// Offset
		};

		/// <summary>
		/// Table of clipped values (0 to 255) for 0+255 to 255+255.
		/// </summary>
		private static readonly Byte[] ClampTable;

		/// <summary>
		/// Builds the clamp table. Entry i holds i-255 clamped to 0..255, so index 0..255 gives 0,
		/// 256..510 gives 0..254, and 511..767 gives 255.
		/// </summary>
		static ShadowRenderer()
		{
			ClampTable = new Byte[768];
			for (Int32 i = 0; i < 768; i++)
			{
				Int32 temp = i - 255;
				ClampTable[i] = (Byte)(temp < 0 ? 0 : (temp > 255 ? 255 : temp));
			}
		}

		private ShadowRenderer()
		{
		}

		/// <summary>
		/// Copies an area of a bitmap into a new bitmap.
		/// </summary>
		/// <param name="bmp">Bitmap <see cref="Bitmap" /> to clone.</param>
		/// <param name="r">Area to clone as <see cref="Rectangle" />.</param>
		/// <param name="fmt">Format for cloning as <see cref="PixelFormat" />.</param>
		/// <returns>A new <see cref="Bitmap" /> with the cloned area.</returns>
		public static Bitmap CropBitmap(Bitmap bmp, Rectangle r, PixelFormat fmt)
		{
			if ((r.X == 0) && (r.Y == 0))
			{
				if (r.Width == bmp.Width)
				{
					if (r.Height == bmp.Height)
					{
						return bmp.Clone() as Bitmap;
					}
				}
			}

			Bitmap clone = new Bitmap(r.Width, r.Height, fmt);
			try
			{
				using (Graphics g = Graphics.FromImage(clone))
				{
					g.DrawImage(bmp, new Rectangle(0, 0, r.Width, r.Height), r, GraphicsUnit.Pixel);
				}
			}
			catch
			{
				if (clone != null)
				{
					clone.Dispose();
				}
				clone = null;
			}

			return clone;
		}

		/// <summary>
		/// Returns a copy of an image with its alpha scaled by an opacity value.
		/// </summary>
		/// <param name="image">Image <see cref="Image" /> to copy.</param>
		/// <param name="opacity">Opacity from 0 to 255 as <see cref="Int32" />.</param>
		/// <returns>Resultant <see cref="Bitmap" />.</returns>
		public static Bitmap ApplyOpacity(Image image, Int32 opacity)
		{
			Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);

			ColorMatrix cm = new ColorMatrix(IdentityMatrix);

			using (ImageAttributes ia = new ImageAttributes())
			{
				cm[3, 3] = opacity / 255f;
				ia.ClearColorMatrix();
				ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

				Graphics g = Graphics.FromImage(result);
				try
				{
					g.DrawImage(image, new Rectangle(0, 0, result.Width, result.Height), 0, 0, result.Width, result.Height, GraphicsUnit.Pixel, ia);
				}
				finally
				{
					if (g != null)
					{
						((IDisposable)g).Dispose();
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Tints a <see cref="Bitmap" /> with a <see cref="Color" />.
		/// </summary>
		/// <param name="bmp">Bitmap <see cref="Bitmap" /> to tint.</param>
		/// <param name="tint">Tint <see cref="Color" /> to apply.  An alpha other than 255 masks the source alpha bits.</param>
		/// <param name="clone">Whether to tint the given bitmap in-place or clone it prior to applying the tint.</param>
		/// <returns>Resultant <see cref="Bitmap" /> when cloning; otherwise null.</returns>
		public static unsafe Bitmap TintBitmap(Bitmap bmp, Color tint, Boolean clone)
		{
			Bitmap result = null;
			BitmapData data1 = null;
			BitmapData data2 = null;
			try
			{
				if (clone)
				{
					result = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);

					data1 = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
					data2 = result.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
				}
				else
				{
					data1 = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					data2 = data1;
				}

				Int32* p1 = (Int32*)(data1.Scan0.ToPointer());
				Int32* p2 = (Int32*)(data2.Scan0.ToPointer());
				// The stride in pixels minus the width gives the padding at the end of each row.
				// Both bitmaps are locked at the same size and format, so data1's stride is used
				// for both pointers.
				Int32 padding = (data1.Stride >> 2) - bmp.Width;
				Int32 color = (tint.R << 16) | (tint.G << 8) | (tint.B);
				// With an opaque tint the source alpha is kept unchanged. Otherwise the source
				// alpha is ANDed with the tint alpha as a bit mask. For example, tint A=0x80 keeps
				// only the high bit of each pixel's alpha.
				Int32 alpha = (tint.A == 0xff ? unchecked((Int32)0xff000000) : (tint.A << 24));
				Int32 width = bmp.Width;
				Int32 height = bmp.Height;
				for (Int32 y = 0; y < height; y++)
				{
					for (Int32 x = 0; x < width; x++)
					{
						*p2 = ((*p1) & alpha) | color;
						p1 += 1;
						p2 += 1;
					}
					p1 += padding;
					p2 += padding;
				}
			}
			catch (Exception)
			{
				if (result != null)
				{
					if (data2 != null)
					{
						result.UnlockBits(data2);
						data2 = null;
					}

					if (clone)
					{
						result.Dispose();
					}
				}
				throw;
			}
			finally
			{
				if (data1 != null)
				{
					bmp.UnlockBits(data1);
				}

				if (data2 != null)
				{
                    if (result != null)
                    {
                        result.UnlockBits(data2);
                    }
				}
			}

			return result;
		}

		/// <summary>
		/// Applies a gaussian blur to a bitmap.
		/// </summary>
		/// <param name="bmp">Bitmap <see cref="Bitmap" /> to blur.</param>
		/// <param name="f">Configuration for the gaussian blur as <see cref="BlurKernel" />.</param>
		/// <returns>Resultant <see cref="Bitmap" />.</returns>
		public static unsafe Bitmap BlurBitmap(Bitmap bmp, BlurKernel f)
		{
			Bitmap dst = null;
			Bitmap temp = null;
			BitmapData src = null;
			BitmapData dest = null;
			try
			{
				dst = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
				src = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				dest = dst.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

				Int32 col = f.Columns;
				Int32 row = f.Rows;
				Int32 colCenter = (col >> 1);
				Int32 rowCenter = (row >> 1);
				Int32 h = row;
				Int32 w = col;
				Int32 hpsh = rowCenter;
				Int32 wpsw = colCenter;
				Int32 height = bmp.Height;
				Int32 width = bmp.Width;
				// add2 is the row padding in bytes and add4 is the same padding in Int32 units,
				// used for the s1 pointer.
				Int32 add2 = src.Stride - (bmp.Width << 2);
				Int32 add4 = add2 >> 2;
				Int32 linesize = src.Stride;
				// The offsets are byte distances from the current pixel to each kernel cell. They
				// are indexed [column,row] here and rearranged into jagged rows below for faster
				// access.
				Int32[,] rsub = GetHorizontalOffsets(f, linesize);
				Int32[,] asub = null;

				// Divisor is the total kernel weight. Edge and empty cells subtract from it, so
				// the result is a weighted average over the cells actually sampled.
				Int32 offset = f.Divisor;
				Int32 factor = f.Bias;
				Boolean twoPass = f.TwoPass;
				if (twoPass)
				{
					asub = GetVerticalOffsets(f, linesize);
				}

				Int32[][] matrix = new Int32[row][];
				for (Int32 irow = 0; irow < row; irow++)
				{
					Int32[] mat = new Int32[col];
					for (Int32 icol = 0; icol < col; icol++)
					{
						mat[icol] = f.Matrix[icol, irow];
					}
					matrix[irow] = mat;
				}

				Int32[][] rs = new Int32[row][];
				for (Int32 rw = 0; rw < row; rw++)
				{
					Int32[] rws = new Int32[col];
					for (Int32 cl = 0; cl < col; cl++)
					{
						rws[cl] = rsub[cl, rw];
					}
					rs[rw] = rws;
				}

				// The pointer sits at ClampTable[255], so it accepts indexes from -255 to 512. A
				// sum of -10 reads entry 245 and gives 0, and 300 reads entry 555 and gives 255.
				// Divided channel sums plus Bias must stay inside that range.
				fixed (Byte* limittable = &ClampTable[255])
				{
					// Horizontal
					Byte* p1 = (Byte*)src.Scan0.ToPointer();
					Byte* p2 = (Byte*)dest.Scan0.ToPointer();
					Int32* s1 = (Int32*)p1;

					for (Int32 y = 0; y < height; y++)
					{
						Int32 iy = y - rowCenter;
						for (Int32 x = 0; x < width; x++)
						{
							Int32 r = 0, g = 0, b = 0, a = 0;
							Int32 factorR = offset;
							Int32 factorA = offset;
							for (Int32 i = 0; i < row; i++)
							{
								Int32[] indexRow = matrix[i];

								Int32 yi = iy + i;

								// A kernel row that falls outside the image takes its weights out
								// of both divisors. Edge pixels are therefore averaged over the
								// cells that exist instead of fading toward zero.
								if (yi < 0 || yi >= height)
								{
									for (Int32 j = 0; j < col; j++)
									{
										Int32 weight = indexRow[j];
										factorR -= weight; factorA -= weight;
									}
								}
								else
								{
									Int32[] rsubRow = rs[i];

									Int32 ix = x - colCenter;
									for (Int32 j = 0; j < col; j++)
									{
										Int32 sub = rsubRow[j];
										Int32 weight = indexRow[j];
										Int32 xj = ix + j;

										if (xj < 0 || xj >= width)
										{
											factorR -= weight; factorA -= weight;
										}
										else
										{
											// A pixel whose whole 32-bit value is zero still adds
											// to the alpha weight but not to the colour weight.
											// Colour is then averaged only over non-empty pixels,
											// so transparent black does not darken the edges of
											// the shadow.
											if ((s1[sub >> 2]) == 0)
											{
												factorR -= weight;
											}
											else
											{
												r += (*(p1 + sub)) * weight;
												g += (*(p1 + sub + 1)) * weight;
												b += (*(p1 + sub + 2)) * weight;
												a += (*(p1 + sub + 3)) * weight;
											}
										}
									}
								}
							}

							// The divisor is clamped to 1 because every sampled cell may have been
							// skipped. This avoids division by zero and leaves the sums, which are
							// zero, unchanged.
							if (factorR < 1)
							{
								factorR = 1;
							}
							if (factorA < 1)
							{
								factorA = 1;
							}
							r /= factorR; g /= factorR; b /= factorR; a /= factorA;

							r += factor; g += factor; b += factor; a += factor;

							*(p2) = limittable[r];
							*(p2 + 1) = limittable[g];
							*(p2 + 2) = limittable[b];
							*(p2 + 3) = limittable[a];

							p1 += 4; p2 += 4; s1 += 1;
						}

						s1 += add4;
						p1 += add2;
						p2 += add2;
					}

					// Vertical
					if (twoPass)
					{
						// For the second pass the first pass's output becomes the source. temp
						// keeps that bitmap so finally can unlock and dispose it. bmp is unlocked
						// here because src no longer refers to it.
						bmp.UnlockBits(src);
						temp = dst;
						dst = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
						src = dest;
						dest = dst.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
						p1 = (Byte*)src.Scan0.ToPointer();
						p2 = (Byte*)dest.Scan0.ToPointer();
						s1 = (Int32*)p1;

						// The vertical offsets swap the roles of rows and columns: each cell steps
						// linesize bytes per kernel column. The loops below assume the kernel has
						// as many rows as columns for these indexes.
						rs = new Int32[h][];
						for (Int32 ih = 0; ih < h; ih++)
						{
							Int32[] rws = new Int32[w];
							for (Int32 iw = 0; iw < w; iw++)
							{
								rws[iw] = asub[ih, iw];
							}
							rs[ih] = rws;
						}

						matrix = new Int32[w][];
						for (Int32 jh = 0; jh < h; jh++)
						{
							Int32[] mat = new Int32[w];
							for (Int32 jw = 0; jw < w; jw++)
							{
								mat[jw] = f.Matrix[jw, jh];
							}
							matrix[jh] = mat;
						}

						for (Int32 y = 0; y < height; y++)
						{
							// In the vertical pass the row window is centred by the column
							// half-width and the column window by the row half-width, which
							// mirrors the swapped offsets.
							Int32 iy = y - wpsw;
							for (Int32 x = 0; x < width; x++)
							{
								Int32 r = 0, g = 0, b = 0, a = 0;
								Int32 factorR = offset;
								Int32 factorA = offset;
								Int32 ix = x - hpsh;
								for (Int32 i = 0; i < h; i++)
								{
									Int32[] indexRow = matrix[i];

									Int32 xi = ix + i;
									if (xi < 0 || xi >= width)
									{
										for (Int32 j = 0; j < w; j++)
										{
											Int32 weight = indexRow[j];
											factorR -= weight; factorA -= weight;
										}
									}
									else
									{
										Int32[] rsubRow = rs[i];

										for (Int32 j = 0; j < w; j++)
										{
											Int32 sub = rsubRow[j];
											Int32 weight = indexRow[j];
											Int32 yj = iy + j;

											if (yj < 0 || yj >= height)
											{
												factorR -= weight; factorA -= weight;
											}
											else
											{
												if ((s1[sub >> 2]) == 0)
												{
													factorR -= weight;
												}
												else
												{
													r += (*(p1 + sub)) * weight;
													g += (*(p1 + sub + 1)) * weight;
													b += (*(p1 + sub + 2)) * weight;
													a += (*(p1 + sub + 3)) * weight;
												}
											}
										}
									}
								}

								if (factorR < 1)
								{
									factorR = 1;
								}
								if (factorA < 1)
								{
									factorA = 1;
								}
								r /= factorR; g /= factorR; b /= factorR; a /= factorA;

								r += factor; g += factor; b += factor; a += factor;

								*p2 = limittable[r];
								*(p2 + 1) = limittable[g];
								*(p2 + 2) = limittable[b];
								*(p2 + 3) = limittable[a];

								p1 += 4; p2 += 4; s1 += 1;
							}

							s1 += add4;
							p1 += add2;
							p2 += add2;
						}
					}
				}
			}
			catch (Exception)
			{
				if (dst != null)
				{
					if (dest != null)
					{
						dst.UnlockBits(dest);
						dest = null;
					}
					dst.Dispose();
				}
				throw;
			}
			finally
			{
				// src belongs to bmp after a single pass and to temp after two passes. Unlocking
				// the wrong owner would throw.
				if (src != null)
				{
					if (temp == null)
					{
						bmp.UnlockBits(src);
					}
					else
					{
						temp.UnlockBits(src);
						temp.Dispose();
					}
				}
				if (dest != null)
				{
					dst.UnlockBits(dest);
				}
			}

			return dst;
		}

		/// <summary>
		/// Calculates the byte offsets of the kernel cells for the horizontal pass.
		/// </summary>
		/// <param name="f">As <see cref="BlurKernel" />.</param>
		/// <param name="linesize">As <see cref="Int32" />.</param>
		/// <returns>Offsets as <see cref="Int32" />[,].</returns>
		private static Int32[,] GetHorizontalOffsets(BlurKernel f, Int32 linesize)
		{
			Int32 col = f.Columns;
			Int32 row = f.Rows;
			Int32[,] result = new Int32[col, row];

			Int32 halfCol = col >> 1;
			Int32 halfRow = row >> 1;
			for (Int32 icol = 0; icol < col; icol++)
			{
				for (Int32 irow = 0; irow < row; irow++)
				{
					result[icol, irow] = ((irow - halfRow) * linesize) + ((icol - halfCol) << 2);
				}
			}

			return result;
		}

		/// <summary>
		/// Calculates the byte offsets of the kernel cells for the vertical pass.
		/// </summary>
		/// <param name="f">As <see cref="BlurKernel" />.</param>
		/// <param name="linesize">As <see cref="Int32" />.</param>
		/// <returns>Offsets as <see cref="Int32" />[,].</returns>
		private static Int32[,] GetVerticalOffsets(BlurKernel f, Int32 linesize)
		{
			Int32 row = f.Rows;
			Int32 col = f.Columns;
			Int32[,] result = new Int32[row, col];

			Int32 halfRow = row >> 1;
			Int32 halfCol = col >> 1;
			for (Int32 irow = 0; irow < row; irow++)
			{
				for (Int32 icol = 0; icol < col; icol++)
				{
					result[irow, icol] = ((icol - halfCol) * linesize) + ((irow - halfRow) << 2);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns a <see cref="BlurKernel" /> configuration object for a given level of gaussian blur.
		/// </summary>
		/// <param name="gaussBlur">Intensity of sigma as <see cref="System.Single" />.</param>
		/// <returns>As <see cref="BlurKernel" />.</returns>
		public static BlurKernel GetBlurKernel(Single gaussBlur)
		{
			Object result = KernelCache[gaussBlur];
			if (result != null)
			{
				return (BlurKernel)result;
			}

			// Double-checked lookup: the cache is read again under the lock, so two threads build
			// and store only one kernel for each blur value.
			lock (typeof(ShadowRenderer))
			{
				result = KernelCache[gaussBlur];
				if (result != null)
				{
					return (BlurKernel)result;
				}

				Int32 offset = 0;
				// The kernel width is ceil(sigma) forced to an odd number, so there is a single
				// centre cell. For example, 4 gives 5 and 3.2 gives 5.
				Int32 col = (Int32)Math.Ceiling(gaussBlur);
				if ((col & 1) == 0)
				{
					col += 1;
				}
				Int32[,] base1 = new Int32[col, 1];
				Double sigma = 2 * gaussBlur;
				// Weights are scaled by 10000 and rounded to integers. For gaussBlur 4, sigma is 8
				// and the constant is about 398, so the centre weight is 398 and j=1 gives about
				// 351.
				Double constant = ((1 / (sigma * Math.PI)) * 10000);
				Int32 center = col >> 1;
				for (Int32 j = 1; j <= center; j++)
				{
					Int32 value = ((Int32)Math.Round(constant * (Math.Pow(Math.E, -(j * j) / sigma))));
					base1[j + center, 0] = value;
					base1[center - j, 0] = value;
					offset += value; offset += value;
				}
				Int32 value2 = ((Int32)Math.Round(constant * (Math.Pow(Math.E, 0.0))));
				base1[center, 0] = value2;
				offset += value2;

				// If every weight rounds to zero, a divisor of 1 avoids dividing by zero.
				if (offset == 0)
				{
					offset = 1;
				}

				// Leading zero weights are trimmed symmetrically from both ends. This keeps the
				// kernel odd-length and centred while avoiding wasted samples.
				for (Int32 i = 0; i < col; i++)
				{
					if (base1[i, 0] != 0)
					{
						if (i == 0)
						{
							break;
						}

						Int32[,] alloc = new Int32[col - (i << 1), 1];
						for (Int32 j = 0; j < (col - (i << 1)); j++)
						{
							alloc[j, 0] = base1[j + i, 0];
						}

						base1 = alloc;
						break;
					}
				}

				result = new BlurKernel(base1, offset, 0, true);
				KernelCache[gaussBlur] = result;
			}

			return (BlurKernel)result;
		}

		#endregion

		#region Static polyfill for various implementations

		/// <summary>
		/// Draws text, with a gaussian-blurred drop shadow when the shadow is enabled.
		/// </summary>
		/// <param name="g">Graphics <see cref="Graphics" /> context to draw on.</param>
		/// <param name="text">GDI+ <see cref="String" /> to draw.</param>
		/// <param name="font">Font <see cref="Font" /> to use.</param>
		/// <param name="brush">GDI+ <see cref="Brush" /> to use (the text color)</param>
		/// <param name="rc">Rectangle <see cref="RectangleF" /> that encapsulates the drawing area.</param>
		/// <param name="shadow">As <see cref="DropShadow" /> for the color, position and blur.</param>
		/// <param name="sfmt">Translation of how to lay out the text as <see cref="StringFormat" />.</param>
		public static void DrawStringShadow(Graphics g, String text, Font font, Brush brush, RectangleF rc, DropShadow shadow, StringFormat sfmt)
		{
			if ((text == null) || (text.Length == 0))
			{
				return;
			}

			if ((shadow != null) && (shadow.Enabled))
			{
				g.MeasureString(text, font, new SizeF(rc.Width, rc.Height), sfmt);

				// The text is inset by an odd margin near half the blur, so the blur has room to
				// spread. The bitmap is then drawn back at minus that inset to line up with the
				// text.
				Int32 cover = shadow.Blur / 2;
				if ((cover & 1) == 0)
				{
					cover++;
				}

				Int32 pad = shadow.Blur;

				// The bitmap is enlarged by the blur so the blurred edges are not clipped. Height
				// gets twice the pad and width gets it once.
				using (Bitmap b = new Bitmap((Int32)Math.Ceiling(rc.Width + pad), (Int32)Math.Ceiling(rc.Height + pad + pad), PixelFormat.Format32bppArgb))
				{
					b.MakeTransparent(Color.White);

					using (Graphics gg = Graphics.FromImage(b))
					{
						using (Brush bb = new SolidBrush(shadow.Color))
						{
							// The rendering settings are copied so the shadow glyphs match the
							// text that will be drawn over them.
							gg.TextRenderingHint = g.TextRenderingHint;
							gg.SmoothingMode = g.SmoothingMode;
							gg.CompositingMode = g.CompositingMode;
							gg.CompositingQuality = g.CompositingQuality;
							gg.DrawString(text, font, bb, new RectangleF((Single)cover, (Single)cover, rc.Width, rc.Height), sfmt);
						}
					}

					using (Bitmap b2 = BlurBitmap(b, GetBlurKernel(shadow.Blur)))
					{
						ColorMatrix cm = new ColorMatrix(IdentityMatrix);

						using (ImageAttributes ia = new ImageAttributes())
						{
							cm[3, 3] = shadow.Opacity / 255f;
							ia.ClearColorMatrix();
							ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
							g.DrawImage(b2, new Rectangle((Int32)Math.Round(rc.X + shadow.OffsetX - cover), (Int32)Math.Round(rc.Y + shadow.OffsetY - cover), b2.Width, b2.Height), 0, 0, b2.Width, b2.Height, GraphicsUnit.Pixel, ia);
						}
					}
				}
			}

			// The text is always drawn after the shadow, so it sits on top of it.
			g.DrawString(text, font, brush, rc, sfmt);
		}

		/// <summary>
		/// <see cref="StringFormat" /> polyfill for turning a <see cref="ContentAlignment" /> into a compatible <see cref="StringFormat" />.
		/// </summary>
		/// <param name="control">String <see cref="StringFormat" /> to control.</param>
		/// <param name="ca">Translation style as <see cref="ContentAlignment" />.</param>
		/// <returns>As <see cref="StringFormat"/>.</returns>
		public static StringFormat CreateAlignedFormat(StringFormat control, ContentAlignment ca)
		{
			// The copy leaves the caller's format unchanged. An alignment outside the nine named
			// values keeps the alignments of control.
			StringFormat result = new StringFormat(control);

			switch (ca)
			{
				case ContentAlignment.TopLeft:
				case ContentAlignment.TopCenter:
				case ContentAlignment.TopRight:
				{
					result.LineAlignment = StringAlignment.Near;
					break;
				}
				case ContentAlignment.MiddleLeft:
				case ContentAlignment.MiddleCenter:
				case ContentAlignment.MiddleRight:
				{
					result.LineAlignment = StringAlignment.Center;
					break;
				}
				case ContentAlignment.BottomLeft:
				case ContentAlignment.BottomCenter:
				case ContentAlignment.BottomRight:
				{
					result.LineAlignment = StringAlignment.Far;
					break;
				}
			}

			switch (ca)
			{
				case ContentAlignment.TopCenter:
				case ContentAlignment.MiddleCenter:
				case ContentAlignment.BottomCenter:
				{
					result.Alignment = StringAlignment.Center;
					break;
				}
			}

			switch (ca)
			{
				case ContentAlignment.TopLeft:
				case ContentAlignment.MiddleLeft:
				case ContentAlignment.BottomLeft:
				{
					result.Alignment = StringAlignment.Near;
					break;
				}
			}

			switch (ca)
			{
				case ContentAlignment.TopRight:
				case ContentAlignment.MiddleRight:
				case ContentAlignment.BottomRight:
				{
					result.Alignment = StringAlignment.Far;
					break;
				}
			}

			// NoWrap and FitBlackBox are cleared so aligned text can wrap inside the layout box.
			result.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.FitBlackBox);

			return result;
		}

		/// <summary>
		/// Polyfill for brightening a <see cref="Color" />.
		/// </summary>
		/// <param name="color">Color <see cref="Color" /> to brighten.</param>
		/// <param name="lightness">Amount added to each color channel.</param>
		/// <returns>As <see cref="Color" />.</returns>
		public static Color BrightenColor(Color color, Int32 lightness)
		{
			// Multiplying by 1000 and dividing by 1000 leaves lightness unchanged, apart from
			// overflow for very large values. Each channel is then clamped to 0..255.
			Int32 red = color.R + lightness * 1000 / 1000;
			Int32 green = color.G + lightness * 1000 / 1000;
			Int32 blue = color.B + lightness * 1000 / 1000;

			return Color.FromArgb(color.A, (red > 255 ? 255 : (red < 0 ? 0 : red)), (green > 255 ? 255 : (green < 0 ? 0 : green)), (blue > 255 ? 255 : (blue < 0 ? 0 : blue)));
		}

		/// <summary>
		/// Polyfill for darkening a <see cref="Color" />.
		/// </summary>
		/// <param name="color">Color <see cref="Color" /> to darken.</param>
		/// <param name="darkness">Dimension below 255 used to scale the color.</param>
		/// <returns>As <see cref="Color" />.</returns>
		public static Color DarkenColor(Color color, Int32 darkness)
		{
			return Color.FromArgb(color.A, DarkenChannel(color.R, darkness), DarkenChannel(color.G, darkness), DarkenChannel(color.B, darkness));
		}

		/// <summary>
		/// Scales a color channel by 255 / (255 - darkness).
		/// </summary>
		/// <param name="color">Coloration to check as <see cref="Int32" />.</param>
		/// <param name="darkness">Scale value as <see cref="Int32" />.</param>
		/// <returns>As <see cref="Byte" />, capped at 255.</returns>
		private static Byte DarkenChannel(Int32 color, Int32 darkness)
		{
			// Channels are divided by (255 - darkness), so darkness must be below 255. A value of
			// 255 divides by zero. With darkness 55, channel 100 becomes 127. Negative results are
			// not clamped before the Byte cast.
			Int32 result = (color * 255 / (255 - darkness));

			if (result > 255)
			{
				return 255;
			}

			return (Byte)result;
		}

		/// <summary>
		/// Polyfill for lightening a <see cref="Color" />.
		/// </summary>
		/// <param name="color">Color <see cref="Color" /> to lighten.</param>
		/// <param name="saturation">Dimension below 255 used to lighten the color.</param>
		/// <returns>As <see cref="Color" />.</returns>
		public static Color LightenColor(Color color, Int32 saturation)
		{
			return Color.FromArgb(color.A, LightenChannel(color.R, 255 - saturation), LightenChannel(color.G, 255 - saturation), LightenChannel(color.B, 255 - saturation));
		}

		/// <summary>
		/// Scales the distance of a color channel from 255.
		/// </summary>
		/// <param name="color">Coloration to check as <see cref="Int32" />.</param>
		/// <param name="saturation">Scale value as <see cref="Int32" />.</param>
		/// <returns>As <see cref="Byte" />, floored at 0.</returns>
		private static Byte LightenChannel(Int32 color, Int32 saturation)
		{
			// Each channel's distance from white is scaled by 255/saturation, where saturation is
			// 255 minus the caller's value. With a caller value of 55 (saturation 200), channel
			// 100 becomes 58. Results above 255 are not clamped.
			Int32 result = (255 - 255 * (255 - color) / saturation);

			if (result < 0)
			{
				return 0;
			}

			return (Byte)result;
		}

		/// <summary>
		/// Draws text with an optional icon and drop shadow, aligned within a rectangle.
		/// </summary>
		/// <param name="g">Graphics <see cref="Graphics" /> to draw on.</param>
		/// <param name="text">GDI+ <see cref="String" /> text to draw.</param>
		/// <param name="foreColor">Foreground <see cref="Color" /> of the text.</param>
		/// <param name="font">Font <see cref="Font" /> for the text to render with.</param>
		/// <param name="ca">Layout as <see cref="ContentAlignment" />.</param>
		/// <param name="offsetX">Horizontal offset as <see cref="Int32" />.</param>
		/// <param name="offsetY">Vertical offset as <see cref="Int32" />.</param>
		/// <param name="icon">Optional <see cref="Image" /> content that accompanies the drawing area.</param>
		/// <param name="fixedLayout">True to place the icon above the text.  False to place the icon beside the text based on the alignment.</param>
		/// <param name="shadow">Optional <see cref="DropShadow" /> for shadow options.</param>
		/// <param name="rc">Drawing area <see cref="Rectangle" />.</param>
        /// <param name="noPrefixWrap">Whether to turn off wrapping.</param>
		public static void DrawAlignedText(Graphics g, String text, Color foreColor, Font font, ContentAlignment ca, Int32 offsetX, Int32 offsetY, Image icon, Boolean fixedLayout, DropShadow shadow, Rectangle rc, bool noPrefixWrap)
		{
			if (((text != null) && (text.Length != 0)) || (icon != null))
			{
				if (font == null)
				{
					throw new ArgumentNullException("font", "Must provide font");
				}

				// Only Rectangle.Empty is rejected. A zero-size rectangle at another position
				// passes.
				if (rc == Rectangle.Empty)
				{
					throw new ArgumentNullException("bounds", "Must provide bounds");
				}

				StringFormat sfmt = new StringFormat(StringFormat.GenericTypographic);
				// NoClip lets the glyphs and the shadow extend past the rectangle.
				// MeasureTrailingSpaces keeps measurements consistent when icons are placed next
				// to the text.
				sfmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
				sfmt.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit);
				sfmt.Trimming = StringTrimming.None;
				sfmt.HotkeyPrefix = HotkeyPrefix.Show;

				if (noPrefixWrap)
				{
					sfmt.FormatFlags |= StringFormatFlags.NoWrap;
				}

				switch (ca)
				{
					case ContentAlignment.TopLeft:
					case ContentAlignment.TopCenter:
					case ContentAlignment.TopRight:
					{
						sfmt.LineAlignment = StringAlignment.Near;
						break;
					}
					case ContentAlignment.MiddleLeft:
					case ContentAlignment.MiddleCenter:
					case ContentAlignment.MiddleRight:
					{
						sfmt.LineAlignment = StringAlignment.Center;
						break;
					}
					case ContentAlignment.BottomLeft:
					case ContentAlignment.BottomCenter:
					case ContentAlignment.BottomRight:
					{
						sfmt.LineAlignment = StringAlignment.Far;
						break;
					}
				}

				switch (ca)
				{
					case ContentAlignment.TopCenter:
					case ContentAlignment.MiddleCenter:
					case ContentAlignment.BottomCenter:
					{
						sfmt.Alignment = StringAlignment.Center;
						break;
					}
				}

				switch (ca)
				{
					case ContentAlignment.TopLeft:
					case ContentAlignment.MiddleLeft:
					case ContentAlignment.BottomLeft:
					{
						sfmt.Alignment = StringAlignment.Near;
						break;
					}
				}

				switch (ca)
				{
					case ContentAlignment.TopRight:
					case ContentAlignment.MiddleRight:
					case ContentAlignment.BottomRight:
					{
						sfmt.Alignment = StringAlignment.Far;
						break;
					}
				}
                
				rc.Offset(offsetX, offsetY);

				if (icon != null)
				{
					SizeF size = ((text == null) || (text.Length == 0)) ? SizeF.Empty : g.MeasureString(text, font, rc.Size, sfmt);
					Size measure = new Size((Int32)Math.Ceiling(size.Width), (Int32)Math.Ceiling(size.Height));

					Int32 offsetIconX = 0;
					Int32 offsetIconY = 0;

					if (!fixedLayout)
					{
						// A two-pixel gap separates the icon from the text, but only when there is
						// text.
						Int32 pad = ((measure.Width > 0) ? 2 : 0);
						switch (ca)
						{
							case ContentAlignment.TopLeft:
							{
								offsetIconX = 0;
								offsetIconY = (measure.Height - icon.Height) / 2;
								break;
							}
							case ContentAlignment.TopCenter:
							{
								offsetIconX = (rc.Width - measure.Width - icon.Width) / 2 - pad;
								offsetIconY = (measure.Height - icon.Height) / 2;
								break;
							}
							case ContentAlignment.TopRight:
							{
								offsetIconX = (rc.Width - measure.Width - icon.Width) - pad * 2;
								offsetIconY = (measure.Height - icon.Height) / 2;
								break;
							}

							case ContentAlignment.MiddleLeft:
							{
								offsetIconX = 0;
								offsetIconY = (rc.Height - icon.Height) / 2;
								break;
							}
							case ContentAlignment.MiddleCenter:
							{
								offsetIconX = (rc.Width - measure.Width - icon.Width) / 2 - pad;
								offsetIconY = (rc.Height - icon.Height) / 2;
								break;
							}
							case ContentAlignment.MiddleRight:
							{
								offsetIconX = rc.Width - measure.Width - icon.Width - 4;
								offsetIconY = (rc.Height - icon.Height) / 2;
								break;
							}

							case ContentAlignment.BottomLeft:
							{
								offsetIconX = 0;
								offsetIconY = (rc.Height - measure.Height) - (icon.Height - measure.Height) / 2;
								break;
							}
							case ContentAlignment.BottomCenter:
							{
								offsetIconX = (rc.Width - measure.Width - icon.Width) / 2 - pad;
								offsetIconY = (((rc.Height - measure.Height) + (measure.Height - icon.Height) / 2));
								break;
							}
							case ContentAlignment.BottomRight:
							{
								offsetIconX = (rc.Width - measure.Width - icon.Width) - pad * 2;
								offsetIconY = ((rc.Height - measure.Height) + (measure.Height - icon.Height) / 2);
								break;
							}
						}

						// The icon is pushed down by half the blur because rc is later moved up by
						// the same amount for the shadowed text.
						if ((shadow != null) && (shadow.Enabled))
						{
							offsetIconY += shadow.Blur / 2;
						}
					}
					else
					{
						switch (ca)
						{
							case ContentAlignment.TopLeft:
							{
								offsetIconX = (measure.Width - icon.Width) / 2;
								offsetIconY = 0;
								break;
							}
							case ContentAlignment.TopCenter:
							{
								offsetIconX = (rc.Width - icon.Width) / 2;
								offsetIconY = 0;
								break;
							}
							case ContentAlignment.TopRight:
							{
								offsetIconX = (rc.Width - measure.Width) + ((measure.Width - icon.Width) / 2);
								offsetIconY = 0;
								break;
							}

							case ContentAlignment.MiddleLeft:
							{
								offsetIconX = (measure.Width - icon.Width) / 2;
								offsetIconY = (rc.Height - icon.Height - measure.Height) / 2;
								break;
							}
							case ContentAlignment.MiddleCenter:
							{
								offsetIconX = (rc.Width - icon.Width) / 2;
								offsetIconY = (rc.Height - icon.Height - measure.Height) / 2;
								break;
							}
							case ContentAlignment.MiddleRight:
							{
								offsetIconX = (rc.Width - measure.Width) + ((measure.Width - icon.Width) / 2);
								offsetIconY = (rc.Height - icon.Height - measure.Height) / 2;
								break;
							}

							case ContentAlignment.BottomLeft:
							{
								offsetIconX = (measure.Width - icon.Width) / 2;
								offsetIconY = (rc.Height - measure.Height - icon.Height);
								break;
							}
							case ContentAlignment.BottomCenter:
							{
								offsetIconX = (rc.Width - icon.Width) / 2;
								offsetIconY = (rc.Height - measure.Height - icon.Height);
								break;
							}
							case ContentAlignment.BottomRight:
							{
								offsetIconX = (rc.Width - measure.Width) + ((measure.Width - icon.Width) / 2);
								offsetIconY = (rc.Height - measure.Height - icon.Height);
								break;
							}
						}
					}

					if ((shadow != null) && (shadow.Enabled))
					{
						// Moving rc up by half the blur offsets the extra top inset that
						// DrawStringShadow adds to the text shadow.
						rc.Offset(0, -(shadow.Blur / 2));

						// The icon is drawn with a margin of one blur size on every side, so the
						// tinted shadow can blur outward without clipping. Because tinting happens
						// in place, the icon itself is not altered.
						using (Bitmap test2 = new Bitmap(icon.Width + (shadow.Blur * 2), icon.Height + (shadow.Blur * 2), PixelFormat.Format32bppArgb))
						{
							using (Graphics gg = Graphics.FromImage(test2))
							{
								gg.DrawImage(icon, shadow.Blur, shadow.Blur);
							}
							TintBitmap(test2, shadow.Color, false);
							ColorMatrix cm2 = new ColorMatrix(IdentityMatrix);

							using (ImageAttributes ia = new ImageAttributes())
							{
								cm2[3, 3] = shadow.Opacity / 255f;
								ia.ClearColorMatrix();
								ia.SetColorMatrix(cm2, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
								using (Bitmap b2 = BlurBitmap(test2, GetBlurKernel(shadow.Blur)))
								{
									g.DrawImage(b2, new Rectangle(rc.X + offsetIconX - shadow.Blur + shadow.OffsetX, rc.Y + offsetIconY - shadow.Blur + shadow.OffsetY, b2.Width, b2.Height), 0, 0, b2.Width, b2.Height, GraphicsUnit.Pixel, ia);
								}
							}
						}
					}

					g.DrawImage(icon, rc.X + offsetIconX, rc.Y + offsetIconY);
				}

				if (icon != null)
				{
					if (!fixedLayout)
					{
						// The text area is reduced by the icon's size, and the remainder is moved
						// so the text does not overlap the icon. Far alignment needs only the
						// reduction.
						rc.Width -= icon.Width;
						switch (sfmt.Alignment)
						{
							case StringAlignment.Center:
							{
								rc.Offset(icon.Width / 2, 0);
								break;
							}
							case StringAlignment.Near:
							{
								rc.Offset(icon.Width + 4, 0);
								rc.Width -= 4;
								break;
							}
						}
					}
					else
					{
						rc.Height -= icon.Height;
						switch (sfmt.LineAlignment)
						{
							case StringAlignment.Center:
							{
								rc.Offset(0, icon.Height / 2);
								break;
							}
							case StringAlignment.Near:
							{
								rc.Offset(0, icon.Height);
								break;
							}
						}
					}
				}

				using (Brush b = new SolidBrush(foreColor))
				{
					DrawStringShadow(g, text, font, b, rc, shadow, sfmt);
				}
			}
		}

		/// <summary>
		/// Returns a <see cref="Color" /> in a text-format that is usable with <see cref="ParseHexColor" />
		/// to return the same <see cref="Color" />.
		/// </summary>
		/// <param name="value">Value <see cref="Color" /> to use as the source value.</param>
		/// <returns>As <see cref="String" />.</returns>
		public static String ToHexString(Color value)
		{
			Boolean isKnownColor = value.IsKnownColor;
			if (isKnownColor)
			{
				// Known colours round-trip by name through Color.FromName.
				return value.Name;
			}

			if (value.A == 0xff)
			{
				// Opaque colours are written as #RRGGBB. Otherwise #RRGGBBAA is used, with alpha
				// last.
				return String.Format("#{0:X2}{1:X2}{2:X2}", value.R, value.G, value.B);
			}

			return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", value.R, value.G, value.B, value.A);
		}

		/// <summary>
		/// Returns a <see cref="Color" /> from a text-value as generated from <seealso cref="ShadowRenderer.ToHexString" />,
		/// or a <see cref="KnownColor" /> name as <see cref="String" />.
		/// </summary>
		/// <param name="value">Value as <see cref="String" />.</param>
		/// <returns>As <see cref="Color" />.</returns>
		public static Color ParseHexColor(String value)
		{
			if (value == null)
			{
				return Color.Empty;
			}

			// A "#" string must have at least seven characters or Substring throws. Alpha is read
			// only when the length is exactly 9, and any other length is treated as opaque.
			if (value.StartsWith("#"))
			{
				Int32 red = Int32.Parse(value.Substring(1, 2), NumberStyles.HexNumber);
				Int32 green = Int32.Parse(value.Substring(3, 2), NumberStyles.HexNumber);
				Int32 blue = Int32.Parse(value.Substring(5, 2), NumberStyles.HexNumber);
				Int32 alpha = 255;
				if (value.Length == 9)
				{
					alpha = Int32.Parse(value.Substring(7, 2), NumberStyles.HexNumber);
				}

				return Color.FromArgb(alpha, red, green, blue);
			}

			return Color.FromName(value);
		}

		#endregion
	}
}
