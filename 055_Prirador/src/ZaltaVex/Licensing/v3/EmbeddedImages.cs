/*
 * Decodes encoded image and icon bytes held in static arrays into System.Drawing objects on first
 * request, and caches each result. Each public property checks its private cache field. If the
 * field is null, it calls LoadImage or LoadIcon with the matching byte array and stores the
 * result, so later reads return that same object.
 */
using System.Drawing;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
	internal sealed partial class EmbeddedImages {
		/// <summary>
		/// Private so no instance can be created; every member is static.
		/// </summary>
		private EmbeddedImages() {
		}

		/// <summary>
		/// The first read decodes and stores the image, and later reads return the cached instance.
		/// Every caller therefore shares one Image object and should not dispose it.
		/// </summary>
		public static Image EmbeddedImage01 => _embeddedImage01 ?? (_embeddedImage01 = LoadImage(EmbeddedImageData01));

		public static Image EmbeddedImage02 => _embeddedImage02 ?? (_embeddedImage02 = LoadImage(EmbeddedImageData02));

		public static Image EmbeddedImage03 => _embeddedImage03 ?? (_embeddedImage03 = LoadImage(EmbeddedImageData03));

		public static Image EmbeddedImage04 => _embeddedImage04 ?? (_embeddedImage04 = LoadImage(EmbeddedImageData04));

		public static Image EmbeddedImage05 => _embeddedImage05 ?? (_embeddedImage05 = LoadImage(EmbeddedImageData05));

		public static Image EmbeddedImage06 => _embeddedImage06 ?? (_embeddedImage06 = LoadImage(EmbeddedImageData06));

		public static Image EmbeddedImage07 => _embeddedImage07 ?? (_embeddedImage07 = LoadImage(EmbeddedImageData07));

		public static Image EmbeddedImage08 => _embeddedImage08 ?? (_embeddedImage08 = LoadImage(EmbeddedImageData08));

		public static Image EmbeddedImage09 => _embeddedImage09 ?? (_embeddedImage09 = LoadImage(EmbeddedImageData09));

		public static Image EmbeddedImage10 => _embeddedImage10 ?? (_embeddedImage10 = LoadImage(EmbeddedImageData10));

		public static Image EmbeddedImage11 => _embeddedImage11 ?? (_embeddedImage11 = LoadImage(EmbeddedImageData11));

		public static Image EmbeddedImage12 => _embeddedImage12 ?? (_embeddedImage12 = LoadImage(EmbeddedImageData12));

		public static Image EmbeddedImage13 => _embeddedImage13 ?? (_embeddedImage13 = LoadImage(EmbeddedImageData13));

		/// <summary>
		/// The icon fills the fourteenth place in the numbering, between EmbeddedImage13 and
		/// EmbeddedImage15, and is decoded with LoadIcon rather than LoadImage.
		/// </summary>
		public static Icon EmbeddedIcon => _embeddedIcon ?? (_embeddedIcon = LoadIcon(EmbeddedIconData));

		public static Image EmbeddedImage15 => _embeddedImage15 ?? (_embeddedImage15 = LoadImage(EmbeddedImageData15));

		public static Image EmbeddedImage16 => _embeddedImage16 ?? (_embeddedImage16 = LoadImage(EmbeddedImageData16));

		private static Image LoadImage(byte[] data) {
			using (MemoryStream stream = new MemoryStream(data)) {
				// Image.FromStream needs its stream to stay open for as long as the image is used.
				// The pixels are therefore copied into a new Bitmap of the same size before the
				// using block disposes the stream.
				Image image = Image.FromStream(stream);
				return new Bitmap(image, image.Size);
			}
		}

		private static Icon LoadIcon(byte[] data) {
			using (MemoryStream stream = new MemoryStream(data)) {
				// Icon reads the stream's bytes while it is being constructed, so the returned
				// icon stays usable after the stream is disposed.
				return new Icon(stream);
			}
		}

		/// <summary>
		/// Encoded file bytes, one array per property. If an array is null, the MemoryStream
		/// constructor throws ArgumentNullException the first time its property is read.
		/// </summary>
		internal static readonly byte[] EmbeddedImageData01;
		internal static readonly byte[] EmbeddedImageData02;
		internal static readonly byte[] EmbeddedImageData03;
		internal static readonly byte[] EmbeddedImageData04;
		internal static readonly byte[] EmbeddedImageData05;
		internal static readonly byte[] EmbeddedImageData06;
		internal static readonly byte[] EmbeddedImageData07;
		internal static readonly byte[] EmbeddedImageData08;
		internal static readonly byte[] EmbeddedImageData09;
		internal static readonly byte[] EmbeddedImageData10;
		internal static readonly byte[] EmbeddedImageData11;
		internal static readonly byte[] EmbeddedImageData12;
		internal static readonly byte[] EmbeddedImageData13;
		internal static readonly byte[] EmbeddedIconData;
		internal static readonly byte[] EmbeddedImageData15;
		internal static readonly byte[] EmbeddedImageData16;

		/// <summary>
		/// Each cache field stays null until its property is first read; after that it is never
		/// reset.
		/// </summary>
		private static System.Drawing.Image _embeddedImage01;

		private static System.Drawing.Image _embeddedImage02;

		private static System.Drawing.Image _embeddedImage03;

		private static System.Drawing.Image _embeddedImage04;

		private static System.Drawing.Image _embeddedImage05;

		private static System.Drawing.Image _embeddedImage06;

		private static System.Drawing.Image _embeddedImage07;

		private static System.Drawing.Image _embeddedImage08;

		private static System.Drawing.Image _embeddedImage09;

		private static System.Drawing.Image _embeddedImage10;

		private static System.Drawing.Image _embeddedImage11;

		private static System.Drawing.Image _embeddedImage12;

		private static System.Drawing.Image _embeddedImage13;

		private static System.Drawing.Icon _embeddedIcon;

		private static System.Drawing.Image _embeddedImage15;

		private static System.Drawing.Image _embeddedImage16;
	}
}
