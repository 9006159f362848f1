/*
 * Turns embedded byte arrays into images and one icon on demand, and caches them in static fields.
 * Each property pairs one private cache field with one byte array field. On first read, the
 * property decodes its bytes through a memory stream and stores the result. Later reads return
 * that same stored object. Nothing is decoded until its property is first read.
 */
using System.Drawing;

namespace ZaltaVex.Licensing.v3
{
	internal sealed partial class EmbeddedResources
	{
		/// <summary>
		/// Caches for the image properties, one per property; each stays null until its property is
		/// first read and decodes its bytes without an exception.
		/// </summary>
		private static Image image1;

		private static Image image2;

		private static Image image3;

		private static Image image4;

		private static Image image5;

		private static Image image6;

		private static Image image7;

		private static Image image8;

		private static Image image9;

		private static Image image10;

		private static Image image11;

		private static Image image12;

		private static Image image13;

		/// <summary>
		/// Cache for EmbeddedIcon, filled the same lazy way as the image fields.
		/// </summary>
		private static Icon icon;

		private static Image image14;

		private static Image image15;

		/// <summary>
		/// Encoded image bytes, read only by the matching EmbeddedImage property; each array must
		/// hold data that Image.FromStream can decode.
		/// </summary>
		internal static readonly byte[] ImageData1;

		internal static readonly byte[] ImageData2;

		internal static readonly byte[] ImageData3;

		internal static readonly byte[] ImageData4;

		internal static readonly byte[] ImageData5;

		internal static readonly byte[] ImageData6;

		internal static readonly byte[] ImageData7;

		internal static readonly byte[] ImageData8;

		internal static readonly byte[] ImageData9;

		internal static readonly byte[] ImageData10;

		internal static readonly byte[] ImageData11;

		internal static readonly byte[] ImageData12;

		internal static readonly byte[] ImageData13;

		/// <summary>
		/// Encoded icon bytes; they must be in a format the Icon stream constructor accepts.
		/// </summary>
		internal static readonly byte[] IconData;

		internal static readonly byte[] ImageData14;

		internal static readonly byte[] ImageData15;

		/// <summary>
		/// A private constructor with no other constructor shown, so the class cannot be created
		/// from outside; all its members are static.
		/// </summary>
		private EmbeddedResources()
		{
		}

		/// <summary>
		/// Returns a single shared instance, so a caller that disposes it leaves a disposed image
		/// for every later caller.
		/// </summary>
		public static Image EmbeddedImage1
		{
			get
			{
				// Null means not yet built. If decoding throws, the field stays null and the next
				// read tries again from the start.
				if (EmbeddedResources.image1 == null)
				{
					// A null ImageData1 makes this constructor throw ArgumentNullException before
					// anything is cached.
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData1))
					{
						// Image.FromStream throws ArgumentException when the bytes are not a
						// supported image format. A GDI+ image from a stream also needs that
						// stream to stay open while the image is in use.
						Image image = Image.FromStream(memoryStream);
						// Copying into a new Bitmap gives an image that no longer depends on the
						// stream, so the using block can close it. Passing image.Size keeps the
						// pixel size; a 48x48 source gives a 48x48 copy.
						EmbeddedResources.image1 = new Bitmap(image, image.Size);
					}
				}
				// Both the first read and every later read come here, returning the field.
				return EmbeddedResources.image1;
			}
		}

		/// <summary>
		/// Same lazy decode-and-copy steps as EmbeddedImage1, reading ImageData2 into image2.
		/// </summary>
		public static Image EmbeddedImage2
		{
			get
			{
				if (EmbeddedResources.image2 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData2))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image2 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image2;
			}
		}

		/// <summary>
		/// Same pattern again; each property touches only its own field and array, so they do not
		/// depend on each other or on the order they are read.
		/// </summary>
		public static Image EmbeddedImage3
		{
			get
			{
				if (EmbeddedResources.image3 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData3))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image3 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image3;
			}
		}

		public static Image EmbeddedImage4
		{
			get
			{
				if (EmbeddedResources.image4 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData4))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image4 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image4;
			}
		}

		public static Image EmbeddedImage5
		{
			get
			{
				if (EmbeddedResources.image5 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData5))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image5 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image5;
			}
		}

		public static Image EmbeddedImage6
		{
			get
			{
				if (EmbeddedResources.image6 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData6))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image6 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image6;
			}
		}

		public static Image EmbeddedImage7
		{
			get
			{
				if (EmbeddedResources.image7 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData7))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image7 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image7;
			}
		}

		public static Image EmbeddedImage8
		{
			get
			{
				if (EmbeddedResources.image8 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData8))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image8 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image8;
			}
		}

		public static Image EmbeddedImage9
		{
			get
			{
				if (EmbeddedResources.image9 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData9))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image9 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image9;
			}
		}

		public static Image EmbeddedImage10
		{
			get
			{
				if (EmbeddedResources.image10 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData10))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image10 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image10;
			}
		}

		public static Image EmbeddedImage11
		{
			get
			{
				if (EmbeddedResources.image11 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData11))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image11 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image11;
			}
		}

		public static Image EmbeddedImage12
		{
			get
			{
				if (EmbeddedResources.image12 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData12))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image12 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image12;
			}
		}

		public static Image EmbeddedImage13
		{
			get
			{
				if (EmbeddedResources.image13 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData13))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image13 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image13;
			}
		}

		/// <summary>
		/// Unlike the image properties, the icon is built straight from the stream with no Bitmap
		/// copy step.
		/// </summary>
		public static Icon EmbeddedIcon
		{
			get
			{
				if (EmbeddedResources.icon == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.IconData))
					{
						// Icon's stream constructor throws if IconData is not valid icon data, and
						// the cache field then stays null.
						EmbeddedResources.icon = new Icon(memoryStream);
					}
				}
				// Returns the shared cached icon, so callers should not dispose it.
				return EmbeddedResources.icon;
			}
		}

		/// <summary>
		/// Same pattern as the other image properties, reading ImageData14 into image14.
		/// </summary>
		public static Image EmbeddedImage14
		{
			get
			{
				if (EmbeddedResources.image14 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData14))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image14 = new Bitmap(image, image.Size);
					}
				}
				return EmbeddedResources.image14;
			}
		}

		/// <summary>
		/// Same pattern, reading ImageData15 into image15.
		/// </summary>
		public static Image EmbeddedImage15
		{
			get
			{
				if (EmbeddedResources.image15 == null)
				{
					using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EmbeddedResources.ImageData15))
					{
						Image image = Image.FromStream(memoryStream);
						EmbeddedResources.image15 = new Bitmap(image, image.Size);
					}
				}
				// After the first read that succeeds, later reads skip decoding and return the
				// cached bitmap.
				return EmbeddedResources.image15;
			}
		}
	}
}
