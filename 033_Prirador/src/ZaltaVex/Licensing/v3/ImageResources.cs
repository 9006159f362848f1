/*
 * Turns embedded encoded byte arrays into System.Drawing images and one icon, decoding each lazily
 * on first read and caching it in a static field. Each getter checks its own cache field. If the
 * field is empty, the getter wraps its paired byte array in a MemoryStream and decodes it. The
 * stream is disposed when the using block ends, so only a copy that no longer needs it is cached.
 * Every later read returns the same shared instance.
 */
using System.Drawing;
using System.IO;
using System.Security.Permissions;
namespace ZaltaVex.Licensing.v3
{
	internal sealed partial class ImageResources
	{
		/// <summary>
		/// Cache slots start null, and each is filled by the getter with the matching number.
		/// Nothing here resets them, so after the first successful read the same object is handed
		/// to every caller.
		/// </summary>
		private static Image image01;
		private static Image image02;
		private static Image image03;
		private static Image image04;
		private static Image image05;
		private static Image image06;
		private static Image image07;
		private static Image image08;
		private static Image image09;
		private static Image image10;
		private static Image image11;
		private static Image image12;
		private static Image image13;
		/// <summary>
		/// Cache for CachedIcon. It is filled from IconData rather than from an ImageData array.
		/// </summary>
		private static Icon icon;
		private static Image image14;
		private static Image image15;
		/// <summary>
		/// Encoded image bytes, each read only by its numbered getter. A getter needs its array to
		/// be non-null when it first runs, because new MemoryStream(null) throws
		/// ArgumentNullException.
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
		/// Icon-format bytes, fed to the Icon constructor instead of Image.FromStream.
		/// </summary>
		internal static readonly byte[] IconData;
		internal static readonly byte[] ImageData14;
		internal static readonly byte[] ImageData15;
		/// <summary>
		/// Private so the type cannot be instantiated; everything is reached through static
		/// properties.
		/// </summary>
		private ImageResources()
		{
		}
		public static Image Image01
		{
			get
			{
				checked
				{
					Image result;
					// No lock guards this check, so two threads reading at once on first access
					// may both decode, and either result can end up cached.
					if (image01 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData01))
						{
							// GDI+ expects the source stream to stay open for the life of an image
							// made by Image.FromStream. Disposing the stream and then drawing that
							// image could fail.
							Image image = Image.FromStream(memoryStream);
							// Copying into a new Bitmap of the same size yields pixels that no
							// longer depend on the stream, so the cached value stays usable after
							// the using block disposes it.
							image01 = new Bitmap(image, image.Size);
						}
					}
					result = image01;
					return result;
				}
			}
		}
		public static Image Image02
		{
			get
			{
				checked
				{
					Image result;
					if (image02 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData02))
						{
							Image image = Image.FromStream(memoryStream);
							image02 = new Bitmap(image, image.Size);
						}
					}
					result = image02;
					return result;
				}
			}
		}
		public static Image Image03
		{
			get
			{
				checked
				{
					Image result;
					if (image03 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData03))
						{
							Image image = Image.FromStream(memoryStream);
							image03 = new Bitmap(image, image.Size);
						}
					}
					result = image03;
					return result;
				}
			}
		}
		public static Image Image04
		{
			get
			{
				checked
				{
					Image result;
					if (image04 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData04))
						{
							Image image = Image.FromStream(memoryStream);
							image04 = new Bitmap(image, image.Size);
						}
					}
					result = image04;
					return result;
				}
			}
		}
		public static Image Image05
		{
			get
			{
				checked
				{
					Image result;
					// Same decode-and-copy path as Image01, but reading only ImageData05 and
					// writing only image05. Each property must keep its own field and array
					// paired.
					if (image05 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData05))
						{
							Image image = Image.FromStream(memoryStream);
							image05 = new Bitmap(image, image.Size);
						}
					}
					result = image05;
					return result;
				}
			}
		}
		public static Image Image06
		{
			get
			{
				checked
				{
					Image result;
					if (image06 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData06))
						{
							Image image = Image.FromStream(memoryStream);
							image06 = new Bitmap(image, image.Size);
						}
					}
					result = image06;
					return result;
				}
			}
		}
		public static Image Image07
		{
			get
			{
				checked
				{
					Image result;
					if (image07 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData07))
						{
							Image image = Image.FromStream(memoryStream);
							image07 = new Bitmap(image, image.Size);
						}
					}
					result = image07;
					return result;
				}
			}
		}
		public static Image Image08
		{
			get
			{
				checked
				{
					Image result;
					if (image08 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData08))
						{
							Image image = Image.FromStream(memoryStream);
							image08 = new Bitmap(image, image.Size);
						}
					}
					result = image08;
					return result;
				}
			}
		}
		public static Image Image09
		{
			get
			{
				checked
				{
					Image result;
					if (image09 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData09))
						{
							Image image = Image.FromStream(memoryStream);
							image09 = new Bitmap(image, image.Size);
						}
					}
					result = image09;
					return result;
				}
			}
		}
		public static Image Image10
		{
			get
			{
				checked
				{
					Image result;
					if (image10 == null)
					{
						// If ImageData10 holds bytes that GDI+ cannot decode, Image.FromStream
						// throws. The field then stays null, and the next read tries again.
						using (MemoryStream memoryStream = new MemoryStream(ImageData10))
						{
							Image image = Image.FromStream(memoryStream);
							image10 = new Bitmap(image, image.Size);
						}
					}
					result = image10;
					return result;
				}
			}
		}
		public static Image Image11
		{
			get
			{
				checked
				{
					Image result;
					if (image11 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData11))
						{
							Image image = Image.FromStream(memoryStream);
							image11 = new Bitmap(image, image.Size);
						}
					}
					result = image11;
					return result;
				}
			}
		}
		public static Image Image12
		{
			get
			{
				checked
				{
					Image result;
					if (image12 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData12))
						{
							Image image = Image.FromStream(memoryStream);
							image12 = new Bitmap(image, image.Size);
						}
					}
					result = image12;
					return result;
				}
			}
		}
		public static Image Image13
		{
			get
			{
				checked
				{
					Image result;
					if (image13 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData13))
						{
							Image image = Image.FromStream(memoryStream);
							image13 = new Bitmap(image, image.Size);
						}
					}
					result = image13;
					return result;
				}
			}
		}
		/// <summary>
		/// Returns the shared icon. Callers get the cached instance, not a fresh copy.
		/// </summary>
		public static Icon CachedIcon
		{
			get
			{
				checked
				{
					Icon result;
					if (icon == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(IconData))
						{
							// The icon is built straight from the stream, with no Bitmap copy step
							// like the image getters use.
							icon = new Icon(memoryStream);
						}
					}
					result = icon;
					return result;
				}
			}
		}
		public static Image Image14
		{
			get
			{
				checked
				{
					Image result;
					// Image14 and Image15 follow the icon in declaration order. Order has no
					// effect at runtime, since each getter is independent and only its own field
					// and array matter.
					if (image14 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData14))
						{
							Image image = Image.FromStream(memoryStream);
							image14 = new Bitmap(image, image.Size);
						}
					}
					result = image14;
					return result;
				}
			}
		}
		public static Image Image15
		{
			get
			{
				checked
				{
					Image result;
					if (image15 == null)
					{
						using (MemoryStream memoryStream = new MemoryStream(ImageData15))
						{
							Image image = Image.FromStream(memoryStream);
							// For example, a 32 by 32 source decodes to a 32 by 32 Bitmap, because
							// image.Size is passed through unchanged. No scaling happens here.
							image15 = new Bitmap(image, image.Size);
						}
					}
					// Whether the value came from this call's decode or from an earlier one, the
					// field is the single source returned.
					result = image15;
					return result;
				}
			}
		}
	}
}
