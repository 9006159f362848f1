/*
 * Applies GDI+ effects to 32bpp ARGB bitmaps and uses them to draw text and images with blurred
 * drop shadows. Convolution walks locked pixel buffers with unsafe pointers, sums weighted
 * neighbours, and clamps each channel through ClipTable. When the matrix is marked isotropic it
 * runs a second, transposed pass over the first result; CreateGaussianMatrix builds such
 * one-dimensional kernels and caches them by amount in the shared static dictionary.
 * DrawStringWithShadow and PaintText draw the content into a padded bitmap, recolour it with
 * FillImageColor where needed, blur it, and draw it back with alpha scaled through a ColorMatrix
 * built from the shared identity matrix. They then draw the real content on top. The remaining
 * methods are channel-level colour adjustments, alignment-to-StringFormat mapping and hex colour
 * conversion.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Globalization;
using DD = System.Drawing.Drawing2D;
using System.Reflection.Emit;

using System.Security.Permissions;
using System.Security;


#pragma warning disable 1570, 1587

namespace ZaltaVex.Licensing.v3 {
	/// <summary>
	/// This class provides image effects (convolution, shadows, color adjustments).
	/// </summary>
	internal sealed class ImageEffects {
		
		/// <summary>
		/// Cache of Gaussian kernels keyed by the float amount passed to CreateGaussianMatrix;
		/// reads happen without the lock and writes happen under it.
		/// </summary>
		private static HybridDictionary _gaussianMatrices;

		/// <summary>
		/// Shared 5x5 identity colour matrix; each caller wraps it in a new ColorMatrix and changes
		/// only Matrix33, the alpha scale.
		/// </summary>
		private static float[][] _identityMatrix;

		/// <summary>
		/// Lookup table where entry i holds i - 255 clamped to 0..255, so an index offset by 255
		/// turns any sum from -255 to 512 into a byte without branching.
		/// </summary>
		private static readonly byte[] ClipTable;

		/// <summary>
		/// Private constructor: all members are static, so no instances are created.
		/// </summary>
		private ImageEffects() { }

		/// <summary>
		/// Builds the shared tables once, before any static member is used.
		/// </summary>
		static ImageEffects() {
			_gaussianMatrices = new HybridDictionary( 64 );

			_identityMatrix = new float[][] {
				new float[] {1,0,0,0,0},
				new float[] {0,1,0,0,0},
				new float[] {0,0,1,0,0},
				new float[] {0,0,0,1,0},
				new float[] {0,0,0,0,1}
			};

			int i;
			ClipTable = new byte[256 * 3];
			// Example: i = 245 stores -10 clamped to 0, i = 400 stores 145, and i = 555 stores 300
			// clamped to 255.
			for ( i = 0; i < 256 * 3; i++ ) {
				int value = i - 255;
				ClipTable[i] = (byte) ( value < 0 ? 0 : value > 255 ? 255 : value );
			}
		}

#region Image resizing functions

		/// <summary>
		/// Copies the region bounds of source into a new bitmap; returns null when drawing fails,
		/// and the caller owns the result.
		/// </summary>
		public static Bitmap Clone( Bitmap source, Rectangle bounds, PixelFormat format ) {
			// A region that covers the whole image is cloned directly, and that copy keeps the
			// source's own pixel format rather than format.
			if ( bounds.X == 0 && bounds.Y == 0 && bounds.Width == source.Width && bounds.Height == source.Height )
				return source.Clone() as Bitmap;

			Bitmap bmp = new Bitmap( bounds.Width, bounds.Height, format );
			try {
				using ( Graphics g = Graphics.FromImage( bmp ) ) {
					// Draws the source region at the origin of the new bitmap at a 1:1 pixel
					// scale, so bounds.X and bounds.Y become 0,0.
					g.DrawImage( source, new Rectangle( 0, 0, bounds.Width, bounds.Height ), bounds, GraphicsUnit.Pixel );
				}
			} catch {
				if ( bmp != null )
					bmp.Dispose();
				bmp = null;
			}

			return bmp;
		}

#endregion

		/// <summary>
		/// Returns a new 32bpp copy of bmp whose alpha is multiplied by opacity / 255; for example,
		/// opacity 128 scales every alpha by about 0.502. The caller must dispose the result.
		/// </summary>
		public static Bitmap MakeTransparent( Image bmp, int opacity ) {
			Bitmap newBitmap = new Bitmap( bmp.Width, bmp.Height, PixelFormat.Format32bppArgb );
			ColorMatrix cm = new ColorMatrix( _identityMatrix );
			using ( ImageAttributes ia = new ImageAttributes() ) {
				// Matrix33 is the alpha-to-alpha entry, so only transparency changes and the
				// colour channels pass through unchanged.
				cm.Matrix33 = opacity / 255F;
				ia.ClearColorMatrix();
				ia.SetColorMatrix( cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap );
				using ( Graphics g = Graphics.FromImage( newBitmap ) ) {
					g.DrawImage( bmp, new Rectangle( 0, 0, newBitmap.Width, newBitmap.Height ), 0, 0, newBitmap.Width, newBitmap.Height, GraphicsUnit.Pixel, ia );
				}
			}
			return newBitmap;
		}

		/// <summary>
		/// Replaces the colour of every pixel with color while keeping the pixel's alpha. When
		/// nonDestructive is true it writes to a new bitmap and returns it; otherwise it rewrites
		/// image in place and returns null.
		/// </summary>
		public static Bitmap FillImageColor( Bitmap image, Color color, bool nonDestructive ) {

			Bitmap resultBitmap = null;
			BitmapData sourceLock = null;
			BitmapData resultLock = null;
			try {
				if ( nonDestructive ) {
					resultBitmap = new Bitmap( image.Width, image.Height, PixelFormat.Format32bppArgb );
					sourceLock = image.LockBits( new Rectangle( 0, 0, image.Width, image.Height ), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb );
					resultLock = resultBitmap.LockBits( new Rectangle( 0, 0, image.Width, image.Height ), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb );
				} else {
					sourceLock = image.LockBits( new Rectangle( 0, 0, image.Width, image.Height ), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb );
					// In-place mode reads and writes the same locked buffer, and resultBitmap
					// stays null.
					resultLock = sourceLock;
				}
				unsafe {
					// pixel processing
					int* pSrc = (int*) sourceLock.Scan0.ToPointer( );
					int* pDst = (int*) resultLock.Scan0.ToPointer();
					// Stride counted in ints; scanOffset is the padding in ints at the end of each
					// row. The source stride is also used to advance the destination pointer, so
					// both locks are expected to share width and format.
					int pixelOffset = sourceLock.Stride >> 2;
					int scanOffset = pixelOffset - image.Width;

					// Packed RGB bits of color, without alpha, that are OR-ed into every pixel.
					int alpha = color.R << 16 | color.G << 8 | color.B;
					// Alpha mask AND-ed with each source pixel. At A = 255 the full source alpha
					// survives. Otherwise the source alpha is ANDed bitwise with A, not
					// multiplied: with A = 0x80, source alpha 0xFF gives 0x80 and source alpha
					// 0x7F gives 0.
					int colorAlpha = ( color.A == 255 ) ? unchecked( (int) 0xff000000 ) : color.A << 24;

					int xMax = image.Width;
					int yMax = image.Height;
					for ( int y = 0; y < yMax; y++ ) {
						for ( int x = 0; x < xMax; x++ ) {
							*pDst = ( *pSrc & colorAlpha ) | alpha;
							pSrc++;
							pDst++;
						}
						// Skips the row padding so both pointers start the next row at its first
						// pixel.
						pSrc += scanOffset;
						pDst += scanOffset;
					}
				}
			} catch ( Exception ex ) {
				// On failure, a separately allocated result is unlocked and disposed before the
				// exception is rethrown. Clearing resultLock stops the finally block from
				// unlocking it a second time.
				if ( resultBitmap != null ) {
					if ( resultLock != null ) {
						resultBitmap.UnlockBits( resultLock );
						resultLock = null;
					}
					if ( nonDestructive )
						resultBitmap.Dispose();
				}
				Debug.WriteLine( ex.ToString( ) );
				throw;
			} finally {
				// In in-place mode resultLock is the same object as sourceLock while resultBitmap
				// is null, so the buffer is unlocked exactly once, through image.
				if ( sourceLock != null )
					image.UnlockBits( sourceLock );
				if ( resultLock != null && resultBitmap != null )
					resultBitmap.UnlockBits( resultLock );
			}
			return resultBitmap;
		}

		/// <summary>
		/// Returns a new 32bpp bitmap in which each pixel is the weighted sum of its neighbourhood,
		/// divided by the matrix factor, plus the matrix offset, and clamped to 0..255 per byte.
		/// Kernel cells that fall outside the image are removed from the divisor, so edges are
		/// renormalised instead of darkened. Example: weights 1,2,1 with factor 4 at x = 0 drop the
		/// left cell, giving (2*p0 + p1) / 3.
		/// </summary>
		public static Bitmap Convolution( Bitmap image, ConvolutionMatrix matrix ) {

			Bitmap returnImage = null;
			Bitmap temporaryImage = null;
			BitmapData sourceBitmapData = null;
			BitmapData resultBitmapData = null;

			try {

				returnImage = new Bitmap( image.Width, image.Height, PixelFormat.Format32bppArgb );

				sourceBitmapData = image.LockBits( new Rectangle( 0, 0, image.Width, image.Height ), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb );
				resultBitmapData = returnImage.LockBits( new Rectangle( 0, 0, image.Width, image.Height ), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb );



				int widthDimension = matrix.DimX, heightDimension = matrix.DimY;

				int widthShift, heightShift, dimensionX, dimensionY, widthTranslate, heightTranslate, pixelOffset, scanOffset, pixelOffset2, lock2Stride;
				int yMax, xMax;


				// Half sizes centre the kernel on the output pixel; a 3-wide kernel reaches from
				// -1 to +1.
				widthShift = widthDimension >> 1;
				heightShift = heightDimension >> 1;

				dimensionY = heightDimension;
				dimensionX = widthDimension;
				heightTranslate = heightShift;
				widthTranslate = widthShift;


				int yOffset = 0, xOffset = 0;
				yMax = image.Height;
				xMax = image.Width;


				// Row padding in bytes; pixelOffset is the same padding counted in ints, for the
				// int pointer pixS.
				scanOffset = sourceBitmapData.Stride - ( image.Width << 2 );
				pixelOffset = scanOffset >> 2;
				lock2Stride = sourceBitmapData.Stride;

				// Byte offsets from the centre pixel to each kernel cell, so the inner loop adds
				// instead of multiplying by stride.
				int[,] pixelDeltas = PreCalculatePixelOffsets(matrix, sourceBitmapData.Stride);

				int[,] pixelDeltas2 = null;
				int factor = matrix.Factor;
				int offset = matrix.Offset;

				if ( matrix.IsIsotropic ) {
					// Offsets for the transposed second pass, used only when the matrix is
					// isotropic.
					pixelDeltas2 = PreCalculatePixelOffsetsCompliment( matrix, sourceBitmapData.Stride );
				}

				// Copies the weights into jagged rows indexed [row][column] from the matrix's
				// [column, row] layout, for faster row access in the loops.
				int[][] matrixValues = new int[dimensionY][];
				for ( int i = 0; i < dimensionY; ++ i ) {
					int[] values = new int[dimensionX];
					for ( int j = 0; j < dimensionX; ++ j ) {
						values[j] = matrix.Matrix[j, i];
					}
					matrixValues[i] = values;
				}
				int[][] matrixByteOffsetValues = new int[dimensionY][];
				for ( int i = 0; i < dimensionY; ++ i ) {
					int[] values = new int[dimensionX];
					for ( int j = 0; j < dimensionX; ++ j ) {
						values[j] = pixelDeltas[j, i];
					}
					matrixByteOffsetValues[i] = values;
				}


				unsafe {
					// Pinning ClipTable at entry 255 lets clampTable[v] be read directly for
					// negative v down to -255.
					fixed ( byte* clampTable = &ImageEffects.ClipTable[255] ) {
						byte* src = (byte*) sourceBitmapData.Scan0.ToPointer();
						byte* resultP = (byte*) resultBitmapData.Scan0.ToPointer();
						int* pixS = (int*) src;

						int yy, ww, xx, zz,
							sumAlpha, sumRed, sumGreen, sumBlue, alphaFactor, colorFactor,
							pixelValue, matrixValue, ylocation, xlocation;
						int[] lineOffset, byteOffset;



						for ( yy = 0; yy < yMax; yy ++ ) {
							yOffset = yy - heightTranslate;

							for ( ww = 0; ww < xMax; ww ++ ) {
								sumAlpha = 0; sumRed = 0; sumGreen = 0; sumBlue = 0;
								// Separate divisors for alpha and for colour, because fully
								// transparent neighbours reduce only the colour divisor.
								alphaFactor = factor;
								colorFactor = factor;//divider, offset for Alpha and one for Color;

								pixelOffset2 = ww - widthTranslate;

								for ( xx = 0; xx < dimensionY; xx ++ ) {
									lineOffset = matrixValues[xx];
									ylocation = yOffset + xx;
									// A whole kernel row above or below the image contributes
									// nothing, and its weights are taken off both divisors.
									if ( ylocation < 0 || ylocation >= yMax ) {
										for ( zz = 0; zz < dimensionX; zz ++ ) {
											pixelValue = lineOffset[zz];
											alphaFactor -= pixelValue;
											colorFactor -= pixelValue;
										}
									} else {
										byteOffset = matrixByteOffsetValues[xx];

										for ( zz = 0; zz < dimensionX; zz ++ ) {
											pixelValue = byteOffset[zz];
											matrixValue = lineOffset[zz];

											xlocation = pixelOffset2 + zz;
											if ( xlocation >= 0 && xlocation < xMax ) {

												// A neighbour whose packed value is 0 (transparent
												// black) adds no colour, and its weight leaves the
												// colour divisor only, so transparent areas do not
												// darken the colour around them. Its alpha of 0
												// still counts in the alpha average.
												if ( pixS[pixelValue >> 2] == 0 ) {
													colorFactor -= matrixValue;
												} else {
													sumRed += src[pixelValue] * matrixValue;
													sumGreen += src[pixelValue + 1] * matrixValue;
													sumBlue += src[pixelValue + 2] * matrixValue;
													sumAlpha += src[pixelValue + 3] * matrixValue;
												}
											} else {
												alphaFactor -= matrixValue;
												colorFactor -= matrixValue;
											}
										}
									}
								}

								// Guards against division by zero or by a negative number when
								// every weight was removed or the weights sum to zero or less.
								if ( alphaFactor < 1 ) alphaFactor = 1;
								if ( colorFactor < 1 ) colorFactor = 1;
								
								// After adding the offset, a sum between -255 and 512 indexes the
								// clamp table safely.
								sumRed = sumRed / colorFactor + offset;
								sumGreen = sumGreen / colorFactor + offset;
								sumBlue = sumBlue / colorFactor + offset;
								sumAlpha = sumAlpha / alphaFactor + offset;
								
								*resultP = clampTable[sumRed];
								*(resultP + 1) = clampTable[sumGreen];
								*(resultP + 2) = clampTable[sumBlue];
								*(resultP + 3) = clampTable[sumAlpha];
								src += 4;
								resultP += 4;
								pixS ++;
							}
							// Steps over the row padding for all three pointers before the next
							// row starts.
							pixS += pixelOffset;
							src += scanOffset;
							resultP += scanOffset;
						}

						// Second pass: the first result becomes the source and the same weights
						// are applied along the other axis. A one-dimensional kernel therefore
						// becomes a separable two-dimensional blur.
						if ( matrix.IsIsotropic ) {
							// The input image is unlocked here because sourceBitmapData is about
							// to point at the first result. The finally block then unlocks and
							// disposes that intermediate through temporaryImage.
							image.UnlockBits( sourceBitmapData );
							temporaryImage = returnImage;
							returnImage = new Bitmap( image.Width, image.Height, PixelFormat.Format32bppArgb );

							sourceBitmapData = resultBitmapData;
							resultBitmapData = returnImage.LockBits( new Rectangle( 0, 0, image.Width, image.Height ), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb );
							src = (byte*) sourceBitmapData.Scan0.ToPointer();
							resultP = (byte*) resultBitmapData.Scan0.ToPointer();
							pixS = (int*) src;


							matrixByteOffsetValues = new int[heightDimension][];
							for ( yy = 0; yy < heightDimension; ++ yy ) {
								int[] values = new int[widthDimension];
								for ( ww = 0; ww < widthDimension; ++ ww ) {
									// Indexes the complementary table so that column zz maps to
									// vertical steps and row xx maps to horizontal ones.
									values[ww] = pixelDeltas2[yy, ww];
								}
								matrixByteOffsetValues[yy] = values;
							}

							matrixValues = new int[dimensionX][];
							for ( yy = 0; yy < heightDimension; ++ yy ) {
								int[] values = new int[widthDimension];
								for ( ww = 0; ww < widthDimension; ++ ww ) {
									values[ww] = matrix.Matrix[ww, yy];
								}
								matrixValues[yy] = values;
							}


							for ( yy = 0; yy < yMax; yy ++ ) {
								// The roles swap in this pass: the kernel rows (xx) run across x
								// and the kernel columns (zz) run down y.
								yOffset = yy - widthTranslate;

								for ( ww = 0; ww < xMax; ww ++ ) {
									sumAlpha = 0; sumRed = 0; sumGreen = 0; sumBlue = 0;
									alphaFactor = factor;
									colorFactor = factor;//divider, offset for Alpha and one for Color;
									pixelOffset2 = ww - heightTranslate;

									for ( xx = 0; xx < heightDimension; xx ++ ) {
										lineOffset = matrixValues[xx];
										xlocation = pixelOffset2 + xx;
										if ( xlocation < 0 || xlocation >= xMax ) {
											for ( zz = 0; zz < widthDimension; zz ++ ) {
												pixelValue = lineOffset[zz];
												alphaFactor -= pixelValue;
												colorFactor -= pixelValue;
											}
										} else {
											byteOffset = matrixByteOffsetValues[xx];

											for ( zz = 0; zz < widthDimension; zz ++ ) {
												pixelValue = byteOffset[zz];
												matrixValue = lineOffset[zz];
												ylocation = yOffset + zz;
												if ( ylocation >= 0 && ylocation < yMax ) {
													if ( pixS[pixelValue >> 2] == 0 ) {
														colorFactor -= matrixValue;
													} else {
														sumRed += src[pixelValue] * matrixValue;
														sumGreen += src[pixelValue + 1] * matrixValue;
														sumBlue += src[pixelValue + 2] * matrixValue;
														sumAlpha += src[pixelValue + 3] * matrixValue;
													}
												} else {
													alphaFactor -= matrixValue;
													colorFactor -= matrixValue;
												}
											}
										}
									}

									if ( alphaFactor < 1 ) alphaFactor = 1;
									if ( colorFactor < 1 ) colorFactor = 1;

									sumRed = sumRed / colorFactor + offset;
									sumGreen = sumGreen / colorFactor + offset;
									sumBlue = sumBlue / colorFactor + offset;
									sumAlpha = sumAlpha / alphaFactor + offset;

									*resultP = clampTable[sumRed];
									*(resultP + 1) = clampTable[sumGreen];
									*(resultP + 2) = clampTable[sumBlue];
									*(resultP + 3) = clampTable[sumAlpha];
									src += 4;
									resultP += 4;
									pixS ++;
								}
								pixS += pixelOffset;
								src += scanOffset;
								resultP += scanOffset;
							}
						}
					}
				}
			} catch ( Exception ex ) {
				// On failure the partially filled result is unlocked and disposed before
				// rethrowing; clearing resultBitmapData keeps the finally block from unlocking it
				// again.
				if ( returnImage != null ) {
					if ( resultBitmapData != null ) {
						returnImage.UnlockBits( resultBitmapData );
						resultBitmapData = null;
					}
					returnImage.Dispose();
				}
				Debug.WriteLine( ex.ToString() );
				throw;
			} finally {
				if ( sourceBitmapData != null ) {
					// The source lock belongs to the input image after one pass, or to the
					// intermediate bitmap after two; in the second case that bitmap is also
					// disposed.
					if ( temporaryImage == null ) image.UnlockBits( sourceBitmapData ); else {
						temporaryImage.UnlockBits( sourceBitmapData );
						temporaryImage.Dispose();
					}
				}
				if ( resultBitmapData != null )
					returnImage.UnlockBits( resultBitmapData );
			}
			return returnImage;
		}

		/// <summary>
		/// Adds offset to src and limits the result to 255.
		/// </summary>
		private static byte Clamp(int src, int offset) {
			uint result = (uint) ( src + offset );
			if ( result < 0 ) return 0;
			if ( result > 255 ) return 255;
			return (byte) result;
		}

		/// <summary>
		/// Builds a [x, y] table of byte offsets from the kernel centre to each cell. Example: 3x3
		/// kernel, stride 400, cell [0,0] = -1*400 + -1*4 = -404.
		/// </summary>
		private static int[,] PreCalculatePixelOffsets(ConvolutionMatrix matrix, int scanline) {

			int dimX = matrix.DimX, dimY = matrix.DimY;
			int[,] byteOffset = new int[dimX, dimY];

			int widthShift = dimX >> 1, heightShift = dimY >> 1;

			for ( int xx = 0; xx < dimX; xx ++ ) {
				for ( int yy = 0; yy < dimY; yy ++ ) {
					byteOffset[xx, yy] = ( ( yy - heightShift ) * scanline ) + ( ( xx - widthShift ) << 2 );
				}
			}
			return byteOffset;
		}

		/// <summary>
		/// Builds the transposed table for the second convolution pass, sized [DimY, DimX]. Entry
		/// [xx, yy] is (yy - DimX/2) * scanline + (xx - DimY/2) * 4, so the first index moves
		/// horizontally and the second vertically.
		/// </summary>
		private static int[,] PreCalculatePixelOffsetsCompliment(ConvolutionMatrix matrix, int scanline) {

			int dimY = matrix.DimY, dimX = matrix.DimX;
			int[,] byteOffset = new int[dimY, dimX];

			int widthShift = dimY >> 1, heightShift = dimX >> 1;

			for ( int xx = 0; xx < dimY; xx ++ ) {
				for ( int yy = 0; yy < dimX; yy ++ ) {
					byteOffset[xx, yy] = ( ( yy - heightShift ) * scanline ) + ( ( xx - widthShift ) << 2 );
				}
			}
			return byteOffset;
		}

#region Create Gaussian Mask

		/// <summary>
		/// Returns a one-dimensional Gaussian kernel for amount, cached so repeated shadow sizes
		/// reuse the same object. The cache is read without the lock and checked again under it, so
		/// concurrent callers build a given amount only once.
		/// </summary>
		public static ConvolutionMatrix CreateGaussianMatrix(float amount) {
			object obj = _gaussianMatrices[amount];
			if (obj != null)
				return (ConvolutionMatrix) obj;

			lock ( typeof( ImageEffects ) ) {
				obj = _gaussianMatrices[amount];
				if ( obj == null ) {
					int factor = 0;
					// The length is Ceiling(amount), rounded up to an odd number so the kernel has
					// a centre cell; amount 4 gives 5 and amount 2.5 gives 3.
					int length = (int) Math.Ceiling(amount);
					if ((length & 1) == 0)
						length++;
				
					int[,] matrix1 = new int[length, 1];
				
					double pi2 = 2 * amount;

					// Weights are round(scaler * e^(-x^2 / (2 * amount))), scaled up so they stay
					// usable as integers. Example, amount 3: length 3, scaler about 530.5, w(1) =
					// 449, w(0) = 531, factor = 449 * 2 + 531 = 1429.
					double scaler = 1 / ((pi2 * Math.PI)) * 10000D;
					int lengthShift = length>>1;
					// Fills the kernel symmetrically from the centre outward and adds each weight
					// twice to the divisor.
					for (int xx = 1; xx <= lengthShift; xx++) {
						int matrixValue = (int) (Math.Round(scaler * (Math.Pow(Math.E, -(xx * xx) / pi2))));
						matrix1[xx + lengthShift, 0] = matrixValue;
						matrix1[-xx + lengthShift, 0] = matrixValue;
						factor += matrixValue;
						factor += matrixValue;
					}
					int matrixValue1 = (int) (Math.Round (scaler * (Math.Pow(Math.E, - 0 / pi2))));
					matrix1[lengthShift, 0] = matrixValue1;

					factor += matrixValue1;

					// A divisor of zero is replaced by 1 so Convolution never divides by it.
					if ( factor == 0 ) factor = 1;

					// Trims the zero weights from both ends: the first non-zero index xx removes
					// xx cells from each side. The divisor is unchanged because those cells added
					// nothing to it.
					for ( int xx = 0; xx < length; xx ++ ) {
						if ( matrix1[xx, 0] != 0 ) {
							if ( xx == 0 ) break;
							int[,] matrix2 = new int[length - xx - xx, 1];
							for ( int yy = 0; yy < length - xx - xx; yy ++ ) {
								matrix2[yy, 0] = matrix1[yy + xx, 0];
							}
							matrix1 = matrix2;
							break;
						}
					}
					// Marked isotropic with offset 0, so Convolution applies this row kernel both
					// horizontally and vertically.
					obj = new ConvolutionMatrix( matrix1, factor, 0, true );
					_gaussianMatrices[amount] = obj;
				}
			}
			return (ConvolutionMatrix) obj;
		}

#endregion

		/// <summary>
		/// Draws text with an optional blurred shadow underneath; empty text draws nothing, not
		/// even a shadow.
		/// </summary>
		public static void DrawStringWithShadow( Graphics g, string text, Font font, Brush brush, RectangleF layoutRect, DropShadow shadow, StringFormat format ) {
			if ( text == null || text.Length == 0 ) return;

			if ( shadow != null && shadow.Visible ) {
				SizeF size = g.MeasureString( text, font, new SizeF( layoutRect.Width, layoutRect.Height ), format );
				// Inset of the text inside the shadow bitmap, forced to an odd number; size 4
				// gives 2 and then 3, while size 6 gives 3 and keeps it.
				int shadowSize = shadow.Size / 2;
				if ( ( shadowSize & 1 ) == 0 ) shadowSize ++;
				int doubleShadow = shadow.Size;
				// The bitmap is padded by the shadow size across and by twice that size down, so
				// the blur has room to spread past the glyphs.
				using ( Bitmap shadowImage = new Bitmap( (int) Math.Ceiling( layoutRect.Width + doubleShadow ), (int) Math.Ceiling( layoutRect.Height + doubleShadow + doubleShadow ), PixelFormat.Format32bppArgb ) ) {
					shadowImage.MakeTransparent( Color.White );
					using ( Graphics sg = Graphics.FromImage( shadowImage ) ) {
						using ( Brush shadowBrush = new SolidBrush( shadow.Color ) ) {
							// Copies the rendering settings so the shadow glyphs match the text
							// drawn afterwards.
							sg.TextRenderingHint = g.TextRenderingHint;
							sg.SmoothingMode = g.SmoothingMode;
							sg.CompositingMode = g.CompositingMode;
							sg.CompositingQuality = g.CompositingQuality;
							sg.DrawString( text, font, shadowBrush, new RectangleF( shadowSize, shadowSize, layoutRect.Width, layoutRect.Height ), format );
						}
					}

					// The blur uses the full shadow size as the Gaussian amount.
					using ( Bitmap blurred = Convolution( shadowImage, CreateGaussianMatrix( shadow.Size ) ) ) {
						ColorMatrix cm = new ColorMatrix( _identityMatrix );
						using ( ImageAttributes ia = new ImageAttributes() ) {
							cm.Matrix33 = shadow.Opacity / 255F;
							ia.ClearColorMatrix();
							ia.SetColorMatrix( cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap );

							// Subtracting the inset lines the glyphs in the shadow bitmap up with
							// layoutRect before the shadow's own offset is applied.
							g.DrawImage( blurred, new Rectangle( (int) Math.Round( layoutRect.X + shadow.OffsetX - shadowSize ), (int) Math.Round( layoutRect.Y + shadow.OffsetY - shadowSize ), blurred.Width, blurred.Height ), 0, 0, blurred.Width, blurred.Height, GraphicsUnit.Pixel, ia );
						}
					}
				}
			}

			g.DrawString( text, font, brush, layoutRect, format );
		}

		/// <summary>
		/// Returns a copy of format with its line alignment set by the vertical part of alignment
		/// and its alignment set by the horizontal part; values that match no group leave the
		/// copied settings unchanged.
		/// </summary>
		public static StringFormat AdjustFormatToAlignment( StringFormat format, ContentAlignment alignment ) {
			StringFormat result = new StringFormat( format );
			if ( alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.TopRight )
				result.LineAlignment = StringAlignment.Near;
			if ( alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.MiddleRight )
				result.LineAlignment = StringAlignment.Center;
			if ( alignment == ContentAlignment.BottomLeft || alignment == ContentAlignment.BottomCenter || alignment == ContentAlignment.BottomRight )
				result.LineAlignment = StringAlignment.Far;

			if ( alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.BottomCenter )
				result.Alignment = StringAlignment.Center;
			if ( alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.BottomLeft )
				result.Alignment = StringAlignment.Near;
			if ( alignment == ContentAlignment.TopRight || alignment == ContentAlignment.MiddleRight || alignment == ContentAlignment.BottomRight )
				result.Alignment = StringAlignment.Far;

			result.FormatFlags &= ~( StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap ); // don't offer the option to set these
			return result;
		}

		/// <summary>
		/// Adds brightness to each colour channel and clamps to 0..255, keeping alpha; for example,
		/// R 250 with +20 gives 255.
		/// </summary>
		public static Color CreateAdjustedColor( Color baseColor, int brightness ) {
			int r = baseColor.R + brightness * 1000 / 1000;
			int g = baseColor.G + brightness * 1000 / 1000;
			int b = baseColor.B + brightness * 1000 / 1000;
			return Color.FromArgb( baseColor.A, ( r > 255 ? 255 : r < 0 ? 0 : r ), ( g > 255 ? 255 : g < 0 ? 0 : g ), ( b > 255 ? 255 : b < 0 ? 0 : b ) );
		}
		/// <summary>
		/// Brightens each channel by dodge division and keeps alpha.
		/// </summary>
		public static Color CreateDodgeColor( Color baseColor, int amount ) {
			int red = baseColor.R;
			int green = baseColor.G;
			int blue = baseColor.B;

			int newRed = BoostDodge( red, amount );
			int newGreen = BoostDodge( green, amount );
			int newBlue = BoostDodge( blue, amount );

			return Color.FromArgb( baseColor.A, newRed, newGreen, newBlue );
		}

		/// <summary>
		/// Computes original * 255 / (255 - amount), capped at 255; for example, 100 with amount 55
		/// gives 25500 / 200 = 127. An amount of 255 divides by zero and throws
		/// DivideByZeroException.
		/// </summary>
		private static byte BoostDodge( int original, int amount ) {
			int newValue = ( original * 255 ) / ( ( 255 - amount ) );
			if ( newValue > 255 ) return 255;
			return (byte) ( newValue );
		}

		/// <summary>
		/// Darkens each channel by burn division and keeps alpha.
		/// </summary>
		public static Color CreateBurnColor( Color baseColor, int amount ) {
			int red = baseColor.R;
			int green = baseColor.G;
			int blue = baseColor.B;

			// The amount is inverted here so BoostBurn divides by 255 - amount; an input of 255
			// therefore divides by zero.
			amount = 255 - amount;

			int newRed = BoostBurn( red, amount );
			int newGreen = BoostBurn( green, amount );
			int newBlue = BoostBurn( blue, amount );

			return Color.FromArgb( baseColor.A, newRed, newGreen, newBlue );
		}

		/// <summary>
		/// Computes 255 - (255 - original) * 255 / amount, floored at 0; for example, 200 with a
		/// divisor of 200 gives 255 - 70 = 185.
		/// </summary>
		private static byte BoostBurn( int original, int amount ) {
			int newValue = 255 - ( ( 255 - original ) * 255 ) / amount;
			if ( newValue < 0 ) return (byte) ( 0 );
			return (byte) ( newValue );
		}

		/// <summary>
		/// Draws text and an optional image inside bounds, placing the image beside or above the
		/// text by textAlign. Each part gets a blurred shadow when one is visible. Returns without
		/// drawing when both text and image are missing.
		/// </summary>
		public static void PaintText( Graphics g, string text, Color color, Font font, ContentAlignment textAlign, int offsetx, int offsety, Image image, bool imageAboveText, DropShadow shadow, Rectangle bounds, bool noWrap ) {
			if ( ( text == null || text.Length == 0 ) && image == null ) return;

			if ( font == null )
				throw new ArgumentNullException( "font", "Must provide font" );

			// Empty bounds are rejected before anything is drawn.
			if ( (RectangleF) bounds == RectangleF.Empty )
				throw new ArgumentNullException( "bounds", "Must provide bounds" );
			StringFormat sf = new StringFormat( StringFormat.GenericTypographic );
			sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
			sf.FormatFlags &= ~( StringFormatFlags.NoWrap | StringFormatFlags.LineLimit );
			sf.Trimming = StringTrimming.None;
			// Show renders an ampersand prefix as an underlined access key instead of a literal
			// character.
			sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
			if ( noWrap ) sf.FormatFlags |= StringFormatFlags.NoWrap;

			switch ( textAlign ) {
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


			// The caller's offsets move the whole layout, image and text alike.
			bounds.Offset( offsetx, offsety );
			try {
				if ( image != null ) {
					// Adjust bounds for image position
					SizeF size = ( text == null || text.Length == 0 ? SizeF.Empty : g.MeasureString( text, font, bounds.Size, sf ) );
					Size textSize = new Size( (int) Math.Ceiling( size.Width ), (int) Math.Ceiling( size.Height ) );

					int imagex = 0, imagey = 0;

					if ( !imageAboveText ) {
						// Image beside the text: imagex puts the image to the left of where the
						// aligned text block will fall, and imagey centres it on the text line or
						// on the bounds.
						int imagePadding = ( textSize.Width > 0 ? 2 : 0 );
						switch ( textAlign ) {
							case ContentAlignment.TopLeft:
								imagex = 0;
								imagey = ( textSize.Height - image.Height ) / 2;
								break;
							case ContentAlignment.TopCenter:
								imagex = ( bounds.Width - textSize.Width - image.Width ) / 2 - imagePadding;
								imagey = ( textSize.Height - image.Height ) / 2;
								break;
							case ContentAlignment.TopRight:
								imagex = bounds.Width - textSize.Width - image.Width - imagePadding * 2;
								imagey = ( textSize.Height - image.Height ) / 2;
								break;
							case ContentAlignment.MiddleLeft:
								imagex = 0;
								imagey = ( bounds.Height - image.Height ) / 2;
								break;
							case ContentAlignment.MiddleCenter:
								imagex = ( bounds.Width - textSize.Width - image.Width ) / 2 - imagePadding;
								imagey = ( bounds.Height - image.Height ) / 2;
								break;
							case ContentAlignment.MiddleRight:
								imagex = bounds.Width - textSize.Width - image.Width - 4;
								imagey = ( bounds.Height - image.Height ) / 2;
								break;
							case ContentAlignment.BottomLeft:
								imagex = 0;
								imagey = bounds.Height - textSize.Height - ( image.Height - textSize.Height ) / 2;
								break;
							case ContentAlignment.BottomCenter:
								imagex = ( bounds.Width - textSize.Width - image.Width ) / 2 - imagePadding;
								imagey = bounds.Height - textSize.Height + ( textSize.Height - image.Height ) / 2;
								break;
							case ContentAlignment.BottomRight:
								imagex = bounds.Width - textSize.Width - image.Width - imagePadding * 2;
								imagey = bounds.Height - textSize.Height + ( textSize.Height - image.Height ) / 2;
								break;
						}
						// Moves the image down by half the shadow size; the bounds shift below
						// cancels this for the image itself.
						if ( shadow != null && shadow.Visible ) imagey += shadow.Size / 2;
					} else {
						// Image above the text: imagex centres the image over the text block, and
						// imagey stacks it above the text height.
						switch ( textAlign ) {
							case ContentAlignment.TopLeft:
								imagex = ( textSize.Width - image.Width ) / 2;
								imagey = 0;
								break;
							case ContentAlignment.TopCenter:
								imagex = ( bounds.Width - image.Width ) / 2;
								imagey = 0;
								break;
							case ContentAlignment.TopRight:
								imagex = bounds.Width - textSize.Width + ( textSize.Width - image.Width ) / 2;
								imagey = 0;
								break;
							case ContentAlignment.MiddleLeft:
								imagex = ( textSize.Width - image.Width ) / 2;
								imagey = ( bounds.Height - image.Height - textSize.Height ) / 2;
								break;
							case ContentAlignment.MiddleCenter:
								imagex = ( bounds.Width - image.Width ) / 2;
								imagey = ( bounds.Height - image.Height - textSize.Height ) / 2;
								break;
							case ContentAlignment.MiddleRight:
								imagex = bounds.Width - textSize.Width + ( textSize.Width - image.Width ) / 2;
								imagey = ( bounds.Height - image.Height - textSize.Height ) / 2;
								break;
							case ContentAlignment.BottomLeft:
								imagex = ( textSize.Width - image.Width ) / 2;
								imagey = bounds.Height - textSize.Height - image.Height;
								break;
							case ContentAlignment.BottomCenter:
								imagex = ( bounds.Width - image.Width ) / 2;
								imagey = bounds.Height - textSize.Height - image.Height;
								break;
							case ContentAlignment.BottomRight:
								imagex = bounds.Width - textSize.Width + ( textSize.Width - image.Width ) / 2;
								imagey = bounds.Height - textSize.Height - image.Height;
								break;
						}
					}
					// Paint image shadow
					if ( shadow != null && shadow.Visible ) {
						// This shift also stays on the bounds later used for the text, so the text
						// is raised by half the shadow size.
						bounds.Offset( 0, -shadow.Size / 2 );
						// Pads the shadow bitmap by the shadow size on every side so the blur can
						// spread past the image edges.
						using ( Bitmap shadowImage = new Bitmap( image.Width + shadow.Size * 2, image.Height + shadow.Size * 2, PixelFormat.Format32bppArgb ) ) {
							using ( Graphics sg = Graphics.FromImage( shadowImage ) ) {
								sg.DrawImage( image, shadow.Size, shadow.Size );
							}

							// Recolours the copy in place to the shadow colour, keeping its alpha;
							// the null return of in-place mode is not needed.
							FillImageColor( shadowImage, shadow.Color, false );

							using ( Bitmap blurred = Convolution( shadowImage, CreateGaussianMatrix( shadow.Size ) ) ) {
								ColorMatrix cm = new ColorMatrix( _identityMatrix );
								using ( ImageAttributes ia = new ImageAttributes() ) {
									cm.Matrix33 = shadow.Opacity / 255F;
									ia.ClearColorMatrix();
									ia.SetColorMatrix( cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap );

									// Subtracting shadow.Size removes the padding so the blurred
									// silhouette lines up with the image before the shadow offset
									// is applied.
									g.DrawImage( blurred, new Rectangle( bounds.X + imagex - shadow.Size + shadow.OffsetX, bounds.Y + imagey - shadow.Size + shadow.OffsetY, blurred.Width, blurred.Height ), 0, 0, blurred.Width, blurred.Height, GraphicsUnit.Pixel, ia );
								}
							}
						}
					}
					// Paint image
					g.DrawImage( image, bounds.X + imagex, bounds.Y + imagey );
				}

				// Paint text
				if ( image != null ) {
					// Text beside the image gives up the image's width. Near alignment moves the
					// text past the image plus 4 pixels; for example, a 16-pixel image puts
					// MiddleLeft text at x = 20 with width reduced by 20. Center moves by half the
					// image width, and Far is left unchanged.
					if ( !imageAboveText ) {
						bounds.Width -= image.Width;
						switch ( sf.Alignment ) {
							case StringAlignment.Center:
								bounds.Offset( image.Width / 2, 0 );
								break;
							case StringAlignment.Near:
								bounds.Offset( image.Width + 4, 0 );
								bounds.Width -= 4;
								break;
								// Far, no adjustment
						}
					} else {
						// Text below the image gives up the image's height; Near moves the text
						// under the image, and Center moves it by half the image height.
						bounds.Height -= image.Height;
						switch ( sf.LineAlignment ) {
							case StringAlignment.Center:
								bounds.Offset( 0, image.Height / 2 );
								break;
							case StringAlignment.Near:
								bounds.Offset( 0, image.Height );
								break;
								// Far, no adjustment
						}
					}
				}
				using ( SolidBrush brush = new SolidBrush( color ) ) DrawStringWithShadow( g, text, font, brush, bounds, shadow, sf );
			} finally {
			}
		}

		/// <summary>
		/// Returns the name for known colours, #RRGGBB for opaque colours, and otherwise #RRGGBBAA
		/// with alpha last; for example, alpha 128 red becomes #FF000080.
		/// </summary>
		public static string ToRGBHex( Color color ) {
			if (color.IsKnownColor) return color.Name;
			if ( color.A >= 255 )
				return "#" + color.R.ToString( "X2" ) + color.G.ToString( "X2" ) + color.B.ToString( "X2" );

			return "#" + color.R.ToString( "X2", CultureInfo.InvariantCulture ) + color.G.ToString( "X2", CultureInfo.InvariantCulture ) + color.B.ToString( "X2", CultureInfo.InvariantCulture ) + color.A.ToString("X2", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Parses #RRGGBB or #RRGGBBAA, with alpha last and defaulting to 255; any other string is
		/// looked up by colour name, and null gives Color.Empty. A '#' string shorter than seven
		/// characters makes Substring throw ArgumentOutOfRangeException.
		/// </summary>
		public static Color FromRGBHex(string hex) {
			if ( hex == null ) return Color.Empty;
			if ( hex.StartsWith( "#" ) ) {
				int r = int.Parse( hex.Substring( 1, 2 ), System.Globalization.NumberStyles.HexNumber );
				int g = int.Parse( hex.Substring( 3, 2 ), System.Globalization.NumberStyles.HexNumber );
				int b = int.Parse( hex.Substring( 5, 2 ), System.Globalization.NumberStyles.HexNumber );
				int a = 255;
				// Only an exact length of 9 ('#' plus eight digits) reads an alpha pair;
				// "#FF000080" yields alpha 128.
				if ( hex.Length == 9 ) a = int.Parse( hex.Substring( 7, 2 ), System.Globalization.NumberStyles.HexNumber );
				return Color.FromArgb( a, r, g, b );
			}
				return Color.FromName(hex);
		}
	}
}
