/*
 * Turns embedded byte arrays into System.Drawing images and one icon, decoding each on its first
 * read and caching it in a static field. Each getter checks its own cache field. If the field is
 * empty, the getter wraps the matching byte array in a MemoryStream, decodes it, and stores the
 * result, so later reads return the same object. Every image is copied into a new Bitmap before
 * its stream is disposed. The icon is built straight from its stream. All members are static, and
 * each property pairs with one cache field and one data array.
 */
namespace ZaltaVex.Licensing.v3 {
	internal sealed partial class EmbeddedImages {
		/// <summary>
		/// The private constructor stops callers from creating instances, so every member is
		/// reached through the class name.
		/// </summary>
		private EmbeddedImages (){}


		public static System.Drawing.Image Image01 { 
					       get {
								// A null cache means the image has not been decoded yet. Nothing
								// here clears the field once it is set, so every later call
								// returns the same Bitmap. A caller that disposes it would leave
								// later readers holding a disposed image.
								if(image01Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData01)){
										// Image.FromStream decodes any format GDI+ recognises. It
										// throws if the bytes are not a valid image, and then the
										// cache stays null, so the next read tries again.
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										// An image made by FromStream needs its stream to stay
										// open for its whole life. Copying it into a new Bitmap of
										// the same size, such as 32x32 in and 32x32 out, gives a
										// copy that no longer depends on the stream. This lets the
										// using block dispose the stream safely.
										image01Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								// After the first successful read this just returns the stored
								// Bitmap, with no decoding.
								return image01Cache;
							}
		}
		/// <summary>
		/// This field holds the decoded Image01 and is shared by every caller in the process.
		/// </summary>
		private static System.Drawing.Image image01Cache;


		/// <summary>
		/// These are the encoded bytes behind Image01. Because the field is static readonly, only a
		/// field initializer or the static constructor can assign it.
		/// </summary>
		internal static readonly byte[] ImageData01;


		/// <summary>
		/// This property repeats the Image01 pattern, using its own pair of fields: ImageData02 is
		/// decoded once into image02Cache.
		/// </summary>
		public static System.Drawing.Image Image02 { 
					       get {
								if(image02Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData02)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image02Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image02Cache;
							}
		}
		private static System.Drawing.Image image02Cache;


		internal static readonly byte[] ImageData02;


		public static System.Drawing.Image Image03 { 
					       get {
								if(image03Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData03)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image03Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image03Cache;
							}
		}
		private static System.Drawing.Image image03Cache;


		internal static readonly byte[] ImageData03;


		/// <summary>
		/// This one decodes ImageData04 into image04Cache. Each property has its own cache field,
		/// so decoding one image never affects another.
		/// </summary>
		public static System.Drawing.Image Image04 { 
					       get {
								if(image04Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData04)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image04Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image04Cache;
							}
		}
		private static System.Drawing.Image image04Cache;


		internal static readonly byte[] ImageData04;


		public static System.Drawing.Image Image05 { 
					       get {
								if(image05Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData05)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image05Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image05Cache;
							}
		}
		private static System.Drawing.Image image05Cache;


		internal static readonly byte[] ImageData05;


		public static System.Drawing.Image Image06 { 
					       get {
								if(image06Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData06)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image06Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image06Cache;
							}
		}
		private static System.Drawing.Image image06Cache;


		internal static readonly byte[] ImageData06;


		/// <summary>
		/// This one follows the same decode-once pattern, using ImageData07 and image07Cache.
		/// </summary>
		public static System.Drawing.Image Image07 { 
					       get {
								if(image07Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData07)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image07Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image07Cache;
							}
		}
		private static System.Drawing.Image image07Cache;


		internal static readonly byte[] ImageData07;


		public static System.Drawing.Image Image08 { 
					       get {
								if(image08Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData08)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image08Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image08Cache;
							}
		}
		private static System.Drawing.Image image08Cache;


		internal static readonly byte[] ImageData08;


		public static System.Drawing.Image Image09 { 
					       get {
								if(image09Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData09)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image09Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image09Cache;
							}
		}
		private static System.Drawing.Image image09Cache;


		internal static readonly byte[] ImageData09;


		/// <summary>
		/// This one follows the same pattern, using ImageData10 and image10Cache.
		/// </summary>
		public static System.Drawing.Image Image10 { 
					       get {
								if(image10Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData10)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image10Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image10Cache;
							}
		}
		private static System.Drawing.Image image10Cache;


		internal static readonly byte[] ImageData10;


		public static System.Drawing.Image Image11 { 
					       get {
								if(image11Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData11)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image11Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image11Cache;
							}
		}
		private static System.Drawing.Image image11Cache;


		internal static readonly byte[] ImageData11;


		public static System.Drawing.Image Image12 { 
					       get {
								if(image12Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData12)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image12Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image12Cache;
							}
		}
		private static System.Drawing.Image image12Cache;


		internal static readonly byte[] ImageData12;


		/// <summary>
		/// This one follows the same pattern, using ImageData13 and image13Cache.
		/// </summary>
		public static System.Drawing.Image Image13 { 
					       get {
								if(image13Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData13)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image13Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image13Cache;
							}
		}
		private static System.Drawing.Image image13Cache;


		internal static readonly byte[] ImageData13;


		/// <summary>
		/// Unlike the image properties, this builds a System.Drawing.Icon directly from the stream
		/// and makes no Bitmap copy. The stream is disposed right after the constructor returns.
		/// </summary>
		public static System.Drawing.Icon AppIcon { 
					       get {
								if(appIconCache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(IconData)){
										// The Icon constructor throws if IconData is not valid
										// icon data. The cache then stays null, so the next access
										// tries again.
										appIconCache = new System.Drawing.Icon(stream);
									}
								}
								return appIconCache;
							}
		}
		private static System.Drawing.Icon appIconCache;


		/// <summary>
		/// These are the encoded icon bytes that AppIcon reads. Like the image arrays, the field is
		/// static readonly.
		/// </summary>
		internal static readonly byte[] IconData;


		/// <summary>
		/// The numbering skips Image14, and AppIcon sits between Image13 and Image15. This property
		/// decodes ImageData15 in the same way as the others.
		/// </summary>
		public static System.Drawing.Image Image15 { 
					       get {
								if(image15Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData15)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image15Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image15Cache;
							}
		}
		private static System.Drawing.Image image15Cache;


		internal static readonly byte[] ImageData15;


		/// <summary>
		/// This is the last image property, decoding ImageData16 into image16Cache on its first
		/// read.
		/// </summary>
		public static System.Drawing.Image Image16 { 
					       get {
								if(image16Cache == null){
									using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ImageData16)){
										System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
										image16Cache = new System.Drawing.Bitmap(image, image.Size);
									}
								}
								return image16Cache;
							}
		}
		private static System.Drawing.Image image16Cache;


		/// <summary>
		/// These are the encoded bytes behind Image16, assignable only during static
		/// initialization.
		/// </summary>
		internal static readonly byte[] ImageData16;
	}
}
