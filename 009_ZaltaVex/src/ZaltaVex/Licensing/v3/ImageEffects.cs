/*
 * Static drawing helpers for System.Drawing bitmaps and colors: cropping, alpha scaling, tinting,
 * a two-pass convolution blur with cached Gaussian kernels, and text or icon drawing with a
 * blurred drop shadow. DrawAlignedImageText positions an optional icon, builds its shadow with
 * TintBitmap, GetBlurKernel and BlurBitmap, then hands the text to DrawTextWithShadow, which blurs
 * a rendered copy of the text the same way. The blur reads and writes 32bpp ARGB pixel memory
 * through unsafe pointers and uses the shared ClampTable to clamp channel sums. The kernel cache
 * is static and shared across threads. Some color helpers shift RGB channels, and a name-or-hex
 * string form round-trips colors.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;

namespace ZaltaVex.Licensing.v3 {
		/// <summary>
		/// Holds only static members; all state sits in the static fields set up by the static
		/// constructor.
		/// </summary>
		internal sealed class ImageEffects {
			
			/// <summary>
			/// Kernels built by GetBlurKernel, keyed by the boxed float radius, so equal radii
			/// reuse one ConvolutionKernel instance.
			/// </summary>
			private static HybridDictionary kCache;
			/// <summary>
			/// 5x5 identity color matrix used as the starting point for every alpha-scaling
			/// ColorMatrix in this class.
			/// </summary>
			private static float[][] IdentityMatrix;
			/// <summary>
			/// 768-entry clamp table: entry i holds i - 255 limited to 0..255, so indexing from its
			/// middle clamps any value in -255..512.
			/// </summary>
			private static readonly byte[] ClampTable;
			
			/// <summary>
			/// Private so the class cannot be instantiated.
			/// </summary>
			private ImageEffects() {
			}
			
			static ImageEffects() {
				kCache = new HybridDictionary(64);
				IdentityMatrix = new float[][] {
					new float[] { 1f, 0f, 0f, 0f, 0f },
					new float[] { 0f, 1f, 0f, 0f, 0f },
					new float[] { 0f, 0f, 1f, 0f, 0f },
					new float[] { 0f, 0f, 0f, 1f, 0f },
					new float[] { 0f, 0f, 0f, 0f, 1f }
				};
				ClampTable = new byte[768];
				for (int i = 0; i < 768; i++) {
					// Example: i = 0 gives 0, i = 355 gives 100, i = 600 gives 255.
					int value = i - 255;
					ClampTable[i] = (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
				}
			}
			
			/// <summary>
			/// Returns a new bitmap of the given pixel format holding just the area, or null if
			/// drawing fails; the caller owns and disposes the result.
			/// </summary>
			public static unsafe Bitmap CropBitmap(Bitmap source, Rectangle area, System.Drawing.Imaging.PixelFormat pf) {
				// A rectangle covering the whole source skips drawing and returns a clone, which
				// keeps the source's own pixel format rather than pf.
				if (area.X == 0 && area.Y == 0 && area.Width == source.Width && area.Height == source.Height) return (Bitmap)source.Clone();
				Bitmap bmp = new Bitmap(area.Width, area.Height, pf);
				try {
					using (System.Drawing.Graphics g = Graphics.FromImage(bmp)) {
						g.DrawImage(source, new Rectangle(0, 0, area.Width, area.Height), area, System.Drawing.GraphicsUnit.Pixel);
					}
				} catch {
					// The failure is swallowed here, so callers must check for a null result
					// instead of catching.
					if (bmp != null) (bmp).Dispose();
					bmp = null;
				}
				return bmp;
			}
			
			/// <summary>
			/// Copies the image into a new 32bpp ARGB bitmap with every alpha multiplied by alpha /
			/// 255, e.g. 128 gives about 0.502 and roughly halves opacity.
			/// </summary>
			public static unsafe Bitmap ApplyOpacity(Image img, int alpha) {
				Bitmap b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
				float a = alpha / 255.0F;
				ColorMatrix cm = new ColorMatrix(IdentityMatrix);
				// Cell [3,3] scales the alpha channel; the other cells keep the identity, so RGB
				// passes through unchanged.
				cm[3, 3] = a;
				using (ImageAttributes ia = new ImageAttributes()) {
					ia.ClearColorMatrix();
					ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
					using (System.Drawing.Graphics g = Graphics.FromImage(b)) {
						g.DrawImage(img, new Rectangle(0, 0, b.Width, b.Height), 0, 0, b.Width, b.Height, System.Drawing.GraphicsUnit.Pixel, ia);
					}
				}
				return b;
			}
			
			/// <summary>
			/// Replaces every pixel's RGB with the mask color while keeping alpha bits. With
			/// createNew the result goes into a new bitmap that is returned; otherwise bmp is
			/// changed in place and null is returned.
			/// </summary>
			public static unsafe Bitmap TintBitmap(Bitmap bmp, Color mask, bool createNew) {
				    Bitmap newBitmap = null;
				    System.Drawing.Imaging.BitmapData originalData = null;
				    System.Drawing.Imaging.BitmapData newData = null;
				    try {
				        if (createNew) {
				            newBitmap = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
				            originalData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				            newData = newBitmap.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
				        } else {
				            originalData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
				            newData = originalData;
				        }
				        int* original = (int*)originalData.Scan0.ToPointer();
				        int* target = (int*)newData.Scan0.ToPointer();
				        // Stride counts bytes and may include row padding, so Stride / 4 minus the
				        // width gives the number of int pixels to skip at each row end.
				        int scanlineremainder = (originalData.Stride >> 2) - bmp.Width;
				        // Mask RGB packed as 0x00RRGGBB to match the BGRA byte order of a 32bpp
				        // ARGB pixel read as a little-endian int.
				        int thecolor = mask.R << 16 | mask.G << 8 | mask.B;
				        // A fully opaque mask keeps the source alpha byte as it is; any other mask
				        // alpha is ANDed bit by bit with the source alpha.
				        int opacity = (mask.A == 255 ? unchecked((int)0xff000000) : mask.A << 24);
				        int height = bmp.Width;
				        int width = bmp.Height;
				        // The names are crossed (height holds the width), but the outer loop runs
				        // bmp.Height rows and the inner loop bmp.Width pixels, matching the scan
				        // order.
				        for (int y = 0; y < width; y++) {
				            for (int x = 0; x < height; x++) {
				                *(target++) = (*(original++) & opacity) + thecolor;
				            }
				            // Both pointers skip the same padding because both bitmaps share width
				            // and pixel format.
				            original += scanlineremainder;
				            target += scanlineremainder;
				        }
				    } catch (Exception) {
					// Only an extra bitmap created here is unlocked and disposed before
					// rethrowing; the caller's bitmap is unlocked in finally.
					if (newBitmap != null) {
						if (newData != null) {
							newBitmap.UnlockBits(newData);
							newData = null;
						}
						if (createNew) (newBitmap).Dispose();
					}
					throw;
				    } finally {
						// In place, newData is the same object as originalData and newBitmap is
						// null, so the check below keeps the bits from being unlocked twice.
						if (originalData != null)
							bmp.UnlockBits(originalData);

						if (newData != null && newBitmap != null)
							newBitmap.UnlockBits(newData);
				    }

				    return newBitmap;
			}
			
			/// <summary>
			/// Convolves bmp with kp into a new 32bpp ARGB bitmap owned by the caller. With
			/// IsAbsolute the first pass result is convolved again with the offsets transposed, so
			/// a one-dimensional kernel gives a separable two-dimensional blur.
			/// </summary>
			public static unsafe Bitmap BlurBitmap(Bitmap bmp, ConvolutionKernel kp) {
				    Bitmap returnBitmap = null;
					Bitmap previousBitmap = null;
					System.Drawing.Imaging.BitmapData sourceData = null;
					System.Drawing.Imaging.BitmapData targetData = null;
				    try {
				        returnBitmap = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
				        sourceData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				        targetData = returnBitmap.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
				        // kp.Rows is used as the horizontal extent and kp.Columns as the vertical
				        // extent of the kernel.
				        int kWidth = kp.Rows;
				        int kHeight = kp.Columns;
				        int midW = kWidth >> 1;
				        int midH = kHeight >> 1;
				        int kH = kHeight;
				        int kW = kWidth;
				        int cy;
				        int cx;
				        int sy = 0;
				        int sx = 0;
				        // Padding bytes per row; i32scanlineremainder is the same padding counted
				        // in int pixels for the pix pointer.
				        int scanlineremainder = sourceData.Stride - (bmp.Width << 2);
				        int i32scanlineremainder = scanlineremainder >> 2;
				        // Byte offsets of each kernel cell from the centre pixel; see
				        // BuildMatrixOffsets for the formula.
				        var kOffsets = BuildMatrixOffsets(kp, sourceData.Stride);
				        int[,] kRows = null;
				        // Starting divisor; weights of cells that fall outside the image or land
				        // on all-zero pixels are subtracted from it per pixel.
				        int the_bias = kp.Divisor;
				        int the_offset = kp.Offset;
				        if (kp.IsAbsolute) {
				            kRows = BuildTransposedMatrixOffsets(kp, sourceData.Stride);
				        }
				        // Weights copied into jagged arrays indexed [kernel row][kernel column] so
				        // the inner loops read them without two-dimensional indexing.
				        int[][] offsets = new int[kHeight][];
				        for (int i = 0; i < kHeight; i++) {
				            int[] shorts = new int[kWidth];
				            for (int j = 0; j < kWidth; j++) {
				                shorts[j] = kp.Weights[j, i];
				            }
				            offsets[i] = shorts;
				        }
				        int[][] rows = new int[kHeight][];
				        for (int i = 0; i < kHeight; ++i) {
				            int[] ints = new int[kWidth];
				            for (int j = 0; j < kWidth; ++j) {
				                ints[j] = kOffsets[j, i];
				            }
				            rows[i] = ints;
				        }
				        byte[] plookup = ClampTable;
				        // Pinning at index 255 lets plu[v] read ClampTable[v + 255], so plu[-10]
				        // is 0, plu[100] is 100 and plu[300] is 255.
				        fixed (byte* plu = &plookup[255]) {
				            byte* jv = (byte*)sourceData.Scan0.ToPointer();
				            byte* qu = (byte*)targetData.Scan0.ToPointer();
				            // Same memory as jv read as whole pixels, used to test whether a
				            // neighbour is entirely zero.
				            int* pix = (int*)jv;
				            for (cy = 0; cy < bmp.Height; cy++) {
				                int nposY = cy - midH;
				                for (cx = 0; cx < bmp.Width; cx++) {
				                    int r = 0;
				                    int g = 0;
				                    int b = 0;
				                    int a = 0;
				                    // Color and alpha keep separate divisors because all-zero
				                    // neighbours drop out of the color average but still count
				                    // toward alpha.
				                    int pdivisor = the_bias;
				                    int ainvertedivisor = the_bias;
				                    for (sy = 0; sy < kHeight; sy++) {
				                        int[] krw = offsets[sy];
				                        int ny = nposY + sy;
				                        // A kernel row wholly above or below the image removes all
				                        // of its weights from both divisors, so edges are averaged
				                        // only over pixels that exist.
				                        if (ny < 0 || ny >= bmp.Height) {
				                            for (sx = 0; sx < kWidth; sx++) {
				                                int off = krw[sx];
				                                pdivisor -= off;
				                                ainvertedivisor -= off;
				                            }
				                        } else {
				                            int[] kcl = rows[sy];
				                            int nposX = cx - midW;
				                            for (sx = 0; sx < kWidth; sx++) {
				                                int stridesck1 = kcl[sx];
				                                int off = krw[sx];
				                                int nx = nposX + sx;
				                                if (nx < 0 || nx >= bmp.Width) {
				                                    pdivisor -= off;
				                                    ainvertedivisor -= off;
				                                } else if (pix[stridesck1 >> 2] == 0) {
				                                    pdivisor -= off;
				                                } else {
				                                    r += jv[stridesck1    ] * off;
				                                    g += jv[stridesck1 + 1] * off;
				                                    b += jv[stridesck1 + 2] * off;
				                                    a += jv[stridesck1 + 3] * off;
				                                }
				                            }
				                        }
				                    }
				                    // Divisors are floored at 1 so a pixel whose whole
				                    // neighbourhood was excluded divides by one instead of zero or
				                    // a negative.
				                    if (pdivisor < 1) pdivisor = 1;
				                    if (ainvertedivisor < 1) ainvertedivisor = 1;
				                    // Integer division then the kernel offset; results outside
				                    // 0..255 are clamped by the lookup below.
				                    r = r / pdivisor + the_offset;
				                    g = g / pdivisor + the_offset;
				                    b = b / pdivisor + the_offset;
				                    a = a / ainvertedivisor + the_offset;
				                    // Bytes are written in memory order blue, green, red, alpha,
				                    // matching the order the sums were read.
				                    qu[0] = plu[r];
				                    qu[1] = plu[g];
				                    qu[2] = plu[b];
				                    qu[3] = plu[a];
				                    jv += 4;
				                    qu += 4;
				                    pix++;
				                }
				                pix += i32scanlineremainder;
				                jv += scanlineremainder;
				                qu += scanlineremainder;
				            }
				            // Second pass: the first result becomes the source and a fresh bitmap
				            // the target.
				            if (kp.IsAbsolute) {
				                /* store the temp bitmap */
				                    bmp.UnlockBits(sourceData);
				                // The intermediate bitmap is kept so finally can unlock and
				                // dispose it; its locked data now sits in sourceData.
				                previousBitmap = returnBitmap;
				                returnBitmap = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
				                // bmp was unlocked just above, so from here finally must unlock
				                // sourceData on previousBitmap, not on bmp.
				                sourceData = targetData;
				                targetData = returnBitmap.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
				                /* correct offsets for matrix */
				                jv = (byte*)sourceData.Scan0.ToPointer();
				                qu = (byte*)targetData.Scan0.ToPointer();
				                pix = (int*)jv;
				                /* create transposed rows and offsets */
				                rows = new int[kH][];
				                // Offsets come from the transposed table, so each kernel step
				                // moves down a row instead of across a column.
				                for (int i = 0; i < kH; i++) {
				                    int[] ints = new int[kW];
				                    for (int j = 0; j < kW; j++) {
				                        ints[j] = kRows[i, j];
				                    }
				                    rows[i] = ints;
				                }
				                offsets = new int[kWidth][];
				                for (int i = 0; i < kH; i++) {
				                    int[] shorts = new int[kW];
				                    for (int j = 0; j < kW; j++) {
				                        shorts[j] = kp.Weights[j, i];
				                    }
				                    offsets[i] = shorts;
				                }
				                // Same accumulation as the first pass, but the bounds tests swap
				                // axes: the kernel row index is checked against the width and the
				                // step index against the height.
				                for (cy = 0; cy < bmp.Height; cy++) {
				                    int nposY = cy - midW;
				                    for (cx = 0; cx < bmp.Width; cx++) {
				                        int r = 0;
				                        int g = 0;
				                        int b = 0;
				                        int a = 0;
				                        int pdivisor = the_bias;
				                        int ainvertedivisor = the_bias;
				                        int nposX = cx - midH;
				                        for (sy = 0; sy < kH; sy++) {
				                            int[] shorts = offsets[sy];
				                            int ny = nposX + sy;
				                            if (ny < 0 || ny >= bmp.Width) {
				                                for (sx = 0; sx < kW; sx++) {
				                                    int off = shorts[sx];
				                                    pdivisor -= off;
				                                    ainvertedivisor -= off;
				                                }
				                            } else {
				                                int[] insr = rows[sy];
				                                for (sx = 0; sx < kW; sx++) {
				                                    int stridesck1 = insr[sx];
				                                    int off = shorts[sx];
				                                    int nx = nposY + sx;
				                                    if (nx < 0 || nx >= bmp.Height) {
				                                        pdivisor -= off;
				                                        ainvertedivisor -= off;
				                                    } else if (pix[stridesck1 >> 2] == 0) {
				                                        pdivisor -= off;
				                                    } else {
				                                        r += jv[stridesck1    ] * off;
				                                        g += jv[stridesck1 + 1] * off;
				                                        b += jv[stridesck1 + 2] * off;
				                                        a += jv[stridesck1 + 3] * off;
				                                    }
				                                }
				                            }
				                        }
				                        if (pdivisor < 1) pdivisor = 1;
				                        if (ainvertedivisor < 1) ainvertedivisor = 1;
				                        r = r / pdivisor + the_offset;
				                        g = g / pdivisor + the_offset;
				                        b = b / pdivisor + the_offset;
				                        a = a / ainvertedivisor + the_offset;
				                        qu[0] = plu[r];
				                        qu[1] = plu[g];
				                        qu[2] = plu[b];
				                        qu[3] = plu[a];
				                        jv += 4;
				                        qu += 4;
				                        pix++;
				                    }
				                    pix += i32scanlineremainder;
				                    jv += scanlineremainder;
				                    qu += scanlineremainder;
				                }
				            }
				        }
				    } catch (Exception) {
					// The partly built result is unlocked and disposed before rethrowing, so a
					// failed blur never hands back a bitmap.
					if (returnBitmap != null) {
						if (targetData != null) {
							returnBitmap.UnlockBits(targetData);
							targetData = null;
						}
						returnBitmap.Dispose();
					}
					throw;
				    } finally {
						if (sourceData != null) {
							// Which bitmap owns sourceData depends on whether the second pass
							// swapped it for the intermediate result.
							if (previousBitmap == null) {
								bmp.UnlockBits(sourceData);
							} else {
								previousBitmap.UnlockBits(sourceData);
								previousBitmap.Dispose();
							}
						}
						if (targetData != null) {
							returnBitmap.UnlockBits(targetData);
						}
				    }
				    return returnBitmap;
			}
			
			/// <summary>
			/// Returns [column, row] byte offsets from the kernel centre for a given stride.
			/// Example: stride 400 and a 3-wide, 1-high kernel give -4, 0 and 4.
			/// </summary>
			private static int[,] BuildMatrixOffsets(ConvolutionKernel kp, int scanline) {
				int kWidth = kp.Rows;
				int kHeight = kp.Columns;
				int[,] rows = new int[kWidth, kHeight];
				int midW = kWidth >> 1;
				int midH = kHeight >> 1;
				for (int x = 0; x < kWidth; ++x) {
					for (int y = 0; y < kHeight; ++y) {
						// Each row step moves one stride and each column step four bytes, one
						// 32bpp pixel.
						rows[x, y] = ((y - midH) * scanline) + ((x - midW) << 2);
					}
				}
				return rows;
			}
			
			/// <summary>
			/// Same formula as BuildMatrixOffsets with the kernel's axes swapped, feeding
			/// BlurBitmap's second pass.
			/// </summary>
			private static int[,] BuildTransposedMatrixOffsets(ConvolutionKernel kp, int scanline) {
				int kWidth = kp.Columns;
				int kHeight = kp.Rows;
				int[,] rows = new int[kWidth, kHeight];
				int midW = kWidth >> 1;
				int midH = kHeight >> 1;
				for (int x = 0; x < kWidth; ++x) {
					for (int y = 0; y < kHeight; ++y) {
						rows[x, y] = ((y - midH) * scanline) + ((x - midW) << 2);
					}
				}
				return rows;
			}
			
			/// <summary>
			/// Returns a cached one-dimensional Gaussian kernel for radius X, built under a lock on
			/// first use and never removed from the cache.
			/// </summary>
			public static ConvolutionKernel GetBlurKernel(float X) {
				
				// attempt to obtain the mask from the cache immediately
				object from_cache = kCache[X];
				// Fast path without the lock for radii already built.
				if (from_cache != null) return (ConvolutionKernel)from_cache;
				
				lock (typeof(ImageEffects)) {
					// attempt to get the value again in case another thread got it first
					from_cache = kCache[X];
					// Checked again inside the lock so a kernel stored by another thread in
					// between is not built twice.
					if (from_cache != null) return (ConvolutionKernel)from_cache;
					
					int weights = 0;
			
					// Size is rounded up to an odd number so the kernel has a centre cell: X = 4
					// gives 5, X = 2.5 gives 3.
					int size = (int)(Math.Ceiling((double)X));
					if ((size & 0x1) == 0)
						size++;
					
			
					int[,] floats = new int[size, 1];
					
					double s = 2.0F * X;
					// Weights are the Gaussian scaled by 10000 and rounded to integers, so the
					// blur can use integer sums and one integer divide.
					double constant = 1.0 / (s * Math.PI) * 10000;
					int mid = size >> 1;
					for (int i = 1; i <= mid; i++) {
						// Example X = 2: s = 4, constant is about 795.77, the side weight is
						// round(795.77 * e^-0.25) = 620 and the centre 796, so the divisor is
						// 2036.
						int value = (int)(Math.Round(constant * Math.Pow(Math.E, -(i*i)/s)));
						floats[i + mid, 0] = value;
						floats[mid - i, 0] = value;
						weights += value;
						weights += value;
					}
					int mc = (int)(Math.Round(constant * Math.Pow(Math.E, 0)));
					floats[mid, 0] = mc;
					weights += mc;
						
					// A kernel whose weights all rounded to zero gets divisor 1 so the blur never
					// divides by zero.
					if (weights == 0) weights = 1;
						
					// Zero weights at the ends are trimmed equally from both sides, keeping the
					// kernel symmetric and odd; the divisor is unchanged since they added nothing.
					for (int i = 0; i < size; i++) {
						if (floats[i, 0] != 0) {
							if (i == 0) break;
							int[,] newKRow = new int[size - i - i, 1];
							for (int j = 0; j < size - i - i; j++)
								newKRow[j, 0] = floats[j +i, 0];
							floats = newKRow;
							break;
						}
					}
					
					// store it in the cache
					from_cache = new ConvolutionKernel(floats, weights, 0, true);
					// The kernel is stored with divisor weights, offset 0 and the IsAbsolute flag
					// set, so BlurBitmap runs both passes.
					kCache[X] = from_cache;
				}
				
				return (ConvolutionKernel)from_cache;
			}
			
			/// <summary>
			/// Draws text with the given brush, first painting a blurred, faded copy in the shadow
			/// color when the shadow is visible. Null or empty text draws nothing.
			/// </summary>
			public static unsafe void DrawTextWithShadow(Graphics g, string text, Font f, Brush b, RectangleF bounds, DropShadow shadow, StringFormat sf) {
				if (text == null || text.Length == 0) return;
				
				if (shadow != null && shadow.Visible) {
				// measure the string
				(g).MeasureString(text, f, new SizeF(bounds.Width, bounds.Height), sf);
				
				// Margin around the text in the temporary bitmap, forced odd: size 6 gives 3, size
				// 8 gives 5.
				int mid = shadow.Size / 2;
				if ((mid & 1) == 0) mid++;
				
				int size = shadow.Size;
				
				    // The bitmap is larger than the bounds so the blur has room to spread beyond
				    // the glyph edges.
				    using (Bitmap txtBmp = new Bitmap((int)Math.Ceiling(bounds.Width + size), (int)Math.Ceiling(bounds.Height + size + size), PixelFormat.Format32bppArgb)) {
				        txtBmp.MakeTransparent(Color.White);
				        using (Graphics temp = Graphics.FromImage(txtBmp)) {
				            using (Brush sb = new SolidBrush(shadow.Color)) {
				                // Copying the target's rendering settings keeps the shadow glyphs
				                // shaped like the text drawn on top of them.
				                temp.TextRenderingHint = g.TextRenderingHint;
				                temp.SmoothingMode = g.SmoothingMode;
				                temp.CompositingMode = g.CompositingMode;
				                temp.CompositingQuality = g.CompositingQuality;
				        temp.DrawString(text, f, sb, new RectangleF(mid, mid, bounds.Width, bounds.Height), sf);
				            }
				        }
				        // The blur radius equals shadow.Size, matching the margin added around the
				        // text.
				        using (Bitmap kk = BlurBitmap(txtBmp, GetBlurKernel(shadow.Size))) {
				            /* Build Opacity (Alpha) Matrix */
				            ColorMatrix opaque = new ColorMatrix(IdentityMatrix);
				            using (ImageAttributes ia = new ImageAttributes()) {
				                // Shadow opacity 0..255 becomes the alpha scale, e.g. 128 gives
				                // about 0.5.
				                opaque[3, 3] = shadow.Opacity / 255.0F;
				                ia.ClearColorMatrix();
				                ia.SetColorMatrix(opaque, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
				                // Subtracting mid cancels the margin the text was drawn at, so the
				                // shadow lines up with the text plus the shadow offset.
				                g.DrawImage(kk, new Rectangle((int)Math.Round(bounds.X  + shadow.OffsetX - mid), (int)Math.Round(bounds.Y + shadow.OffsetY - mid), kk.Width, kk.Height), 0, 0, kk.Width, kk.Height, GraphicsUnit.Pixel, ia);
				            }
				        }
				    }
				}
				
				// The real text is drawn last so it sits above its shadow.
				g.DrawString(text, f, b, bounds, sf);
			}
			
			/// <summary>
			/// Returns a copy of the base format with line and horizontal alignment taken from
			/// textAlign; values outside the nine ContentAlignment members keep the base settings.
			/// </summary>
			public static StringFormat CreateStringFormat(StringFormat baseStringFormat, ContentAlignment textAlign) {
				StringFormat stringFormat = new StringFormat(baseStringFormat);
				if (textAlign == ContentAlignment.TopLeft ||
				    textAlign == ContentAlignment.TopCenter ||
				    textAlign == ContentAlignment.TopRight) {
					stringFormat.LineAlignment = StringAlignment.Near;
				} else if (textAlign == ContentAlignment.MiddleLeft ||
				    textAlign == ContentAlignment.MiddleCenter ||
				    textAlign == ContentAlignment.MiddleRight) {
					stringFormat.LineAlignment = StringAlignment.Center;
				} else if (textAlign == ContentAlignment.BottomLeft ||
				    textAlign == ContentAlignment.BottomCenter ||
				    textAlign == ContentAlignment.BottomRight) {
					stringFormat.LineAlignment = StringAlignment.Far;
				}
				
				if (textAlign == ContentAlignment.TopCenter ||
				    textAlign == ContentAlignment.MiddleCenter ||
				    textAlign == ContentAlignment.BottomCenter) {
					stringFormat.Alignment = StringAlignment.Center;
				}
				
				if (textAlign == ContentAlignment.TopLeft ||
				    textAlign == ContentAlignment.MiddleLeft ||
				    textAlign == ContentAlignment.BottomLeft) {
					stringFormat.Alignment = StringAlignment.Near;
				}
				
				if (textAlign == ContentAlignment.TopRight ||
				    textAlign == ContentAlignment.MiddleRight ||
				    textAlign == ContentAlignment.BottomRight) {
					stringFormat.Alignment = StringAlignment.Far;
				}
				
				// FitBlackBox and NoWrap are cleared so text may wrap and glyphs may reach past
				// the layout box.
				stringFormat.FormatFlags &= ~(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
				return stringFormat;
			}
			
			/// <summary>
			/// Adds a to each RGB channel and clamps to 0..255, keeping alpha; e.g. R = 250 with a
			/// = 10 gives 255, R = 10 with a = -20 gives 0.
			/// </summary>
			public static Color AdjustBrightness(Color baseColor, int a) {
				int k = baseColor.R;
				int k2 = baseColor.G;
				int k3 = baseColor.B;
				
				k = k + ((a * 1000) / 1000);
				k2 = k2 + ((a * 1000) / 1000);
				k3 = k3 + ((a * 1000) / 1000);
				
				return System.Drawing.Color.FromArgb(baseColor.A, k > 255 ? 255 : k < 0 ? 0 : k, k2 > 255 ? 255 : k2 < 0 ? 0 : k2, k3 > 255 ? 255 : k3 < 0 ? 0 : k3);
			}
			
			/// <summary>
			/// Brightens each RGB channel by scaling it with BrightenChannel; alpha is kept.
			/// </summary>
			public static Color ShadeColor(Color baseColor, int a) {
				
				byte k = baseColor.R;
				int k2 = baseColor.G;
				int k3 = baseColor.B;
				
				k = (byte)BrightenChannel(k, a);
				k2 = BrightenChannel(k2, a);
				k3 = BrightenChannel(k3, a);
				
				return System.Drawing.Color.FromArgb(baseColor.A, k, k2, k3);
				
			}
			
			private static byte BrightenChannel(int a, int levels) {
				// Scales the channel up by 255 / (255 - levels): levels 55 turns 100 into 25500 /
				// 200 = 127. levels must stay below 255, since 255 makes the divisor zero.
				int k = a * 255 / (255 - levels);
				if (k <= 255)
					return (byte)k;
				return 255;
			}
			
			/// <summary>
			/// Moves each RGB channel toward 0 with DimChannel, keeping alpha; larger a darkens
			/// more.
			/// </summary>
			public static Color TintColor(Color baseColor, int a) {
				
				byte r = baseColor.R;
				int gc = baseColor.G;
				int bc = baseColor.B;
				
				// Inverted so DimChannel receives a divisor; a = 255 would make that divisor zero.
				a = 255-a;
				
				r = DimChannel(r, a);
				gc = DimChannel(gc, a);
				bc = DimChannel(bc, a);
				
				return System.Drawing.Color.FromArgb(baseColor.A, r, gc, bc);
				
			}
			
			private static byte DimChannel(int col, int levels) {
				// Scales the distance from white: levels 200 turns 100 into 255 - 39525 / 200 =
				// 255 - 197 = 58; negative results become 0.
				int k = 255 - 255 * (255 - col) / levels;
				if (k >= 0)
					return (byte)k;
				return 0;
			}
			
			/// <summary>
			/// Draws an optional icon next to the text (flip false) or above it (flip true) inside
			/// the bounds, each with an optional shadow, then shrinks the bounds past the icon and
			/// draws the text.
			/// </summary>
			public static void DrawAlignedImageText(Graphics g, string text, Color color, Font font, ContentAlignment textAlign, int offsetX, int offsetY, Image icon, bool flip, DropShadow shadow, System.Drawing.Rectangle the_image_bounds, bool singleLine) {
				// Returns early only when there is neither text nor icon; an icon alone is still
				// drawn.
				if (text == null || text.Length == 0) {
					if (icon == null) return;
				}
				if (font == null) throw new ArgumentNullException("font", "Must provide font");
				// The Rectangle is compared after conversion to RectangleF; an empty rectangle
				// throws with the parameter name bounds.
				if (the_image_bounds == System.Drawing.RectangleF.Empty) throw new ArgumentNullException("bounds", "Must provide bounds");

				// Typographic base with trailing spaces measured and no clipping, so measured and
				// drawn sizes agree for placing the icon.
				StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
				sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
				sf.FormatFlags &= ~(StringFormatFlags.LineLimit | StringFormatFlags.NoWrap);
				sf.Trimming = StringTrimming.None;
				// Shows hotkey prefixes: an ampersand underlines the next character instead of
				// being drawn.
				sf.HotkeyPrefix = HotkeyPrefix.Show;
				if (singleLine)
					sf.FormatFlags |= StringFormatFlags.NoWrap;

				switch (textAlign) {
					case ContentAlignment.TopLeft:
						break;
					case ContentAlignment.TopCenter:
						sf.Alignment = StringAlignment.Center;
						break;
					case ContentAlignment.TopRight:
						sf.Alignment = StringAlignment.Far;
						break;
					case ContentAlignment.MiddleLeft:
						sf.LineAlignment = StringAlignment.Center;
						break;
					case ContentAlignment.MiddleCenter:
						sf.LineAlignment = StringAlignment.Center;
						sf.Alignment = StringAlignment.Center;
						break;
					case ContentAlignment.MiddleRight:
						sf.LineAlignment = StringAlignment.Center;
						sf.Alignment = StringAlignment.Far;
						break;
					case ContentAlignment.BottomLeft:
						sf.LineAlignment = StringAlignment.Far;
						break;
					case ContentAlignment.BottomCenter:
						sf.LineAlignment = StringAlignment.Far;
						sf.Alignment = StringAlignment.Center;
						break;
					case ContentAlignment.BottomRight:
						sf.LineAlignment = StringAlignment.Far;
						sf.Alignment = StringAlignment.Far;
						break;
				}

				// The offset moves the whole layout, so the icon, both shadows and the text all
				// shift together.
				the_image_bounds.Offset(offsetX, offsetY);
				if (icon != null) {

					// With no text the measured size is empty, so the icon is placed as if the
					// text had zero size.
					SizeF mes = (((text == null) || (text.Length == 0))) ? SizeF.Empty : g.MeasureString(text, font, (SizeF)the_image_bounds.Size, sf);
					Size bounds = new Size((int)Math.Ceiling(mes.Width), (int)Math.Ceiling(mes.Height));
					int locateX = 0;
					int locateY = 0;
					
					// Side by side: locateX places the icon left of the text and locateY centers
					// it against the text height or the bounds.
					if (flip == false) {
						// Gap of 2 pixels between icon and text, used only when there is text.
						int k = (((bounds.Width > 0) ? 2 : 0));
						switch (textAlign) {

							case ContentAlignment.TopLeft:
								locateX = 0;
								// Example: text 20 high and icon 16 high give locateY = 2,
								// centering the icon on the text's first line.
								locateY = (bounds.Height - icon.Height) / 2;
								break;


							case ContentAlignment.TopCenter:
								locateX = ((the_image_bounds.Width - bounds.Width - icon.Width) / 2) - k;
								locateY = (bounds.Height - icon.Height) / 2;
								break;


							case ContentAlignment.TopRight:
								locateX = (the_image_bounds.Width - bounds.Width - icon.Width) - (k * 2);
								locateY = (bounds.Height - icon.Height) / 2;
								break;


							case ContentAlignment.MiddleLeft:
								locateX = 0;
								locateY = (the_image_bounds.Height - icon.Height) / 2;
								break;


							case ContentAlignment.MiddleCenter:
								locateX = ((the_image_bounds.Width - bounds.Width - icon.Width) / 2) - k;
								locateY = (the_image_bounds.Height - icon.Height) / 2;
								break;


							case ContentAlignment.MiddleRight:
								locateX = the_image_bounds.Width - bounds.Width - icon.Width - 4;
								locateY = (the_image_bounds.Height - icon.Height) / 2;
								break;


							case ContentAlignment.BottomLeft:
								locateX = 0;
								locateY = (the_image_bounds.Height - bounds.Height) - ((icon.Height - bounds.Height) / 2);
								break;


							case ContentAlignment.BottomCenter:
								locateX = ((the_image_bounds.Width - bounds.Width - icon.Width) / 2) - k;
								locateY = (the_image_bounds.Height - bounds.Height) + ((bounds.Height - icon.Height) / 2);
								break;


							case ContentAlignment.BottomRight:
								locateX = (the_image_bounds.Width - bounds.Width - icon.Width) - (k * 2);
								locateY = (the_image_bounds.Height - bounds.Height) + ((bounds.Height - icon.Height) / 2);
								break;


						}
						// Pushes the icon down by half the shadow size to offset the upward shift
						// applied to the bounds below.
						if (shadow != null && shadow.Visible) locateY += (int)shadow.Size/2;
					} else {
						// Stacked: locateX centers the icon over the text or the bounds, and
						// locateY puts it above the text block.
						switch (textAlign) {

							case ContentAlignment.TopLeft:
								locateX = (bounds.Width - icon.Width) / 2;
								locateY = 0;
								break;


							case ContentAlignment.TopCenter:
								locateX = (the_image_bounds.Width - icon.Width) / 2;
								locateY = 0;
								break;


							case ContentAlignment.TopRight:
								locateX = (the_image_bounds.Width - bounds.Width) + ((bounds.Width - icon.Width) / 2);
								locateY = 0;
								break;


							case ContentAlignment.MiddleLeft:
								locateX = (bounds.Width - icon.Width) / 2;
								locateY = (the_image_bounds.Height - icon.Height - bounds.Height) / 2;
								break;


							case ContentAlignment.MiddleCenter:
								locateX = (the_image_bounds.Width - icon.Width) / 2;
								locateY = (the_image_bounds.Height - icon.Height - bounds.Height) / 2;
								break;


							case ContentAlignment.MiddleRight:
								locateX = (the_image_bounds.Width - bounds.Width) + ((bounds.Width - icon.Width) / 2);
								locateY = (the_image_bounds.Height - icon.Height - bounds.Height) / 2;
								break;


							case ContentAlignment.BottomLeft:
								locateX = (bounds.Width - icon.Width) / 2;
								locateY = (the_image_bounds.Height - bounds.Height - icon.Height);
								break;


							case ContentAlignment.BottomCenter:
								locateX = (the_image_bounds.Width - icon.Width) / 2;
								locateY = (the_image_bounds.Height - bounds.Height - icon.Height);
								break;


							case ContentAlignment.BottomRight:
								locateX = (the_image_bounds.Width - bounds.Width) + ((bounds.Width - icon.Width) / 2);
								locateY = (the_image_bounds.Height - bounds.Height - icon.Height);
								break;


						}
					}

					if (shadow != null && shadow.Visible) {
						// The bounds move up by half the shadow size for both the icon and the
						// text drawn afterwards.
						the_image_bounds.Offset(0, -(int)shadow.Size/2);
						using (Bitmap shadowBmp = new Bitmap(icon.Width + shadow.Size * 2, icon.Height + shadow.Size * 2, PixelFormat.Format32bppArgb)) {
							
							using (Graphics temp = Graphics.FromImage(shadowBmp)) {
								// The icon is drawn inset by shadow.Size on every side so the blur
								// has room to spread.
								temp.DrawImage(icon, shadow.Size, shadow.Size);
							}
							
							// Tinted in place; the null return is ignored because the pixels of
							// shadowBmp are changed directly.
							TintBitmap(shadowBmp, shadow.Color, false);
							
							ColorMatrix opaque = new ColorMatrix(IdentityMatrix);
							using (ImageAttributes ia = new ImageAttributes()) {
								opaque[3, 3] = shadow.Opacity / 255.0F;
								ia.ClearColorMatrix();
								ia.SetColorMatrix(opaque, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
								using (Bitmap kk = BlurBitmap(shadowBmp, GetBlurKernel((float)shadow.Size))) {
									// Subtracting shadow.Size cancels the inset padding, so the
									// blurred shadow sits under the icon plus the shadow offset.
									g.DrawImage(kk, new Rectangle(the_image_bounds.X + locateX - shadow.Size + shadow.OffsetX, the_image_bounds.Y + locateY - shadow.Size + shadow.OffsetY, kk.Width, kk.Height), 0, 0, kk.Width, kk.Height, GraphicsUnit.Pixel, ia);
								}
							}
						}
					}
					
					// The icon is drawn after its shadow so it stays on top.
					g.DrawImage(icon, the_image_bounds.X + locateX, the_image_bounds.Y + locateY);
				}
				
				// The text area is cut down to leave room for the icon.
				if (icon != null) {
					if (flip == false) {
						the_image_bounds.Width -= icon.Width;
						switch (sf.Alignment) {
							// Near text starts past the icon plus a 4 pixel gap; centered text
							// shifts by half the icon width; far text keeps its left edge, since
							// only the width shrank.
							case StringAlignment.Near: the_image_bounds.Offset(icon.Width + 4, 0); the_image_bounds.Width -= 4; break;
							case StringAlignment.Center: the_image_bounds.Offset((int)icon.Width / 2, 0); break;
						}
					} else {
						the_image_bounds.Height -= icon.Height;
						switch (sf.LineAlignment) {
							case StringAlignment.Near: the_image_bounds.Offset(0, (int)icon.Height); break;
							case StringAlignment.Center: the_image_bounds.Offset(0, (int)icon.Height / 2); break;
							case StringAlignment.Far: break;
						}
					}
				}

				// DrawTextWithShadow is given the same shadow, so text gets its own blurred shadow
				// like the icon.
				using (SolidBrush sb = new SolidBrush(color)) {
					DrawTextWithShadow(g, text, font, sb, the_image_bounds, shadow, sf);
				}
			}

			// represents a color as its known name or a hex string
			public static string ColorToHtml(Color c) {
				// Known colors keep their name; opaque colors become #RRGGBB; others put alpha
				// last as #RRGGBBAA, the form ParseHexColor reads back.
				if (c.IsKnownColor) return c.Name;
				else if (c.A == 255) return String.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);

				return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.R, c.G, c.B, c.A);
			}

			// restores a color from its name or a hex string
			public static Color ParseHexColor(string a) {
				// Null gives Color.Empty rather than throwing.
				if (a == null) return Color.Empty;

				// A hex string needs at least seven characters; shorter input makes Substring
				// throw.
				if (a.StartsWith("#")) {
					int r = int.Parse(a.Substring(1, 2), NumberStyles.HexNumber);
					int g = int.Parse(a.Substring(3, 2), NumberStyles.HexNumber);
					int b = int.Parse(a.Substring(5, 2), NumberStyles.HexNumber);
					int A = 255;
					// Alpha is read only when the string is exactly nine characters long, e.g.
					// #FF800080 gives R 255, G 128, B 0, A 128; otherwise it stays 255.
					if (a.Length == 9) A = int.Parse(a.Substring(7, 2), NumberStyles.HexNumber);

					return Color.FromArgb(A, r, g, b);
				} else {
					// Anything without a leading # is treated as a color name.
					return Color.FromName(a);
				}
			}
		}
}
