/*
 * Decodes embedded byte arrays into System.Drawing images and one icon on first use, and caches
 * them in static fields. Each public property pairs a private cache field with an internal data
 * array: on its first read it wraps the array in a MemoryStream, decodes it, stores the result,
 * and returns that same object on every later read. Image properties copy the decoded picture into
 * a new Bitmap before the stream is closed. The icon property builds an Icon from the stream
 * instead.
 */
namespace ZaltaVex.Licensing.v3
{
	using System.Drawing;
	using System.IO;

	internal sealed partial class ResourceImages
	{
		/// <summary>
		/// Stays null until EmbeddedImage01 is first read. Every field pair below follows the same
		/// cache-plus-data pattern.
		/// </summary>
		private static Image embeddedImage01;
		/// <summary>
		/// Encoded bytes for EmbeddedImage01. Because the field is static readonly, it can only be
		/// assigned during type initialization. A null array makes the MemoryStream constructor
		/// throw when the property is read.
		/// </summary>
		internal static readonly byte[] EmbeddedImage01Data;
		private static Image embeddedImage02;
		internal static readonly byte[] EmbeddedImage02Data;
		private static Image embeddedImage03;
		internal static readonly byte[] EmbeddedImage03Data;
		private static Image embeddedImage04;
		internal static readonly byte[] EmbeddedImage04Data;
		private static Image embeddedImage05;
		internal static readonly byte[] EmbeddedImage05Data;
		private static Image embeddedImage06;
		internal static readonly byte[] EmbeddedImage06Data;
		private static Image embeddedImage07;
		internal static readonly byte[] EmbeddedImage07Data;
		private static Image embeddedImage08;
		internal static readonly byte[] EmbeddedImage08Data;
		private static Image embeddedImage09;
		internal static readonly byte[] EmbeddedImage09Data;
		private static Image embeddedImage10;
		internal static readonly byte[] EmbeddedImage10Data;
		private static Image embeddedImage11;
		internal static readonly byte[] EmbeddedImage11Data;
		private static Image embeddedImage12;
		internal static readonly byte[] EmbeddedImage12Data;
		private static Image embeddedImage13;
		internal static readonly byte[] EmbeddedImage13Data;
		/// <summary>
		/// This is the only Icon-typed cache, so its getter decodes through the Icon constructor
		/// rather than Image.FromStream.
		/// </summary>
		private static Icon embeddedIcon14;
		internal static readonly byte[] EmbeddedIcon14Data;
		private static Image embeddedImage15;
		internal static readonly byte[] EmbeddedImage15Data;
		private static Image embeddedImage16;
		internal static readonly byte[] EmbeddedImage16Data;

		/// <summary>
		/// The private constructor blocks instantiation, since every member is static.
		/// </summary>
		private ResourceImages()
		{
		}

		public static Image EmbeddedImage01
		{
			get
			{
				// The null check makes decoding happen once. If FromStream or the Bitmap
				// constructor throws, the field stays null, so the next read tries again.
				if (embeddedImage01 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage01Data))
					{
						// GDI+ images loaded from a stream need that stream to stay open for as
						// long as the image is used. Returning this object directly would leave it
						// tied to a stream that the using block disposes.
						Image image = Image.FromStream(stream);
						// Drawing into a new Bitmap of the same Size makes a copy that owns its
						// own pixels. The cached image therefore stays usable after the
						// MemoryStream is disposed.
						embeddedImage01 = new Bitmap(image, image.Size);
					}
				}
				// Every caller gets the same shared instance, so a caller that disposes it leaves
				// a disposed image for all later readers.
				return embeddedImage01;
			}
		}

		public static Image EmbeddedImage02
		{
			get
			{
				if (embeddedImage02 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage02Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage02 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage02;
			}
		}

		public static Image EmbeddedImage03
		{
			get
			{
				if (embeddedImage03 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage03Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage03 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage03;
			}
		}

		public static Image EmbeddedImage04
		{
			get
			{
				if (embeddedImage04 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage04Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage04 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage04;
			}
		}

		public static Image EmbeddedImage05
		{
			get
			{
				if (embeddedImage05 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage05Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage05 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage05;
			}
		}

		public static Image EmbeddedImage06
		{
			get
			{
				if (embeddedImage06 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage06Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage06 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage06;
			}
		}

		public static Image EmbeddedImage07
		{
			get
			{
				if (embeddedImage07 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage07Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage07 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage07;
			}
		}

		public static Image EmbeddedImage08
		{
			get
			{
				if (embeddedImage08 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage08Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage08 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage08;
			}
		}

		public static Image EmbeddedImage09
		{
			get
			{
				if (embeddedImage09 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage09Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage09 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage09;
			}
		}

		public static Image EmbeddedImage10
		{
			get
			{
				if (embeddedImage10 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage10Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage10 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage10;
			}
		}

		public static Image EmbeddedImage11
		{
			get
			{
				if (embeddedImage11 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage11Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage11 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage11;
			}
		}

		public static Image EmbeddedImage12
		{
			get
			{
				if (embeddedImage12 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage12Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage12 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage12;
			}
		}

		public static Image EmbeddedImage13
		{
			get
			{
				if (embeddedImage13 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage13Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage13 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage13;
			}
		}

		public static Icon EmbeddedIcon14
		{
			get
			{
				if (embeddedIcon14 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedIcon14Data))
					{
						// No Bitmap-style copy is made here. The Icon is built from the stream and
						// cached exactly as returned by the constructor.
						embeddedIcon14 = new Icon(stream);
					}
				}
				// As with the images, this one Icon object is shared by all callers after the
				// first read.
				return embeddedIcon14;
			}
		}

		public static Image EmbeddedImage15
		{
			get
			{
				if (embeddedImage15 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage15Data))
					{
						Image image = Image.FromStream(stream);
						embeddedImage15 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage15;
			}
		}

		public static Image EmbeddedImage16
		{
			get
			{
				if (embeddedImage16 == null)
				{
					using (MemoryStream stream = new MemoryStream(EmbeddedImage16Data))
					{
						Image image = Image.FromStream(stream);
						// The final image follows the same decode-copy-cache steps as
						// EmbeddedImage01, reading from EmbeddedImage16Data.
						embeddedImage16 = new Bitmap(image, image.Size);
					}
				}
				return embeddedImage16;
			}
		}
	}
}
