sealed internal partial class LicenseImages
{
    /// <summary>
    /// Encoded data for Image01. Each imageNN array feeds only the property with the same number,
    /// and icon14Bytes feeds Icon14. Being static readonly, each reference can be assigned only by
    /// a static field initializer or static constructor of this class, though the array contents
    /// themselves stay mutable.
    /// </summary>
    internal static readonly byte[] image01Bytes;
    
    internal static readonly byte[] image02Bytes;
    
    internal static readonly byte[] image03Bytes;
    
    internal static readonly byte[] image04Bytes;
    
    internal static readonly byte[] image05Bytes;
    
    internal static readonly byte[] image06Bytes;
    
    internal static readonly byte[] image07Bytes;
    
    internal static readonly byte[] image08Bytes;
    
    internal static readonly byte[] image09Bytes;
    
    internal static readonly byte[] image10Bytes;
    
    internal static readonly byte[] image11Bytes;
    
    internal static readonly byte[] image12Bytes;
    
    internal static readonly byte[] image13Bytes;
    
    /// <summary>
    /// Holds icon-format data rather than general image data, because Icon14 passes it to the Icon
    /// constructor instead of Image.FromStream.
    /// </summary>
    internal static readonly byte[] icon14Bytes;
    
    internal static readonly byte[] image15Bytes;
    
    internal static readonly byte[] image16Bytes;
    /// <summary>
    /// Decoded cache for Image01, where null means image01Bytes has not yet been decoded. Each
    /// field through image16 does the same for its own number. Once set, a field is never cleared,
    /// so one instance lives for the rest of the process.
    /// </summary>
    private static global::System.Drawing.Image image01;
    private static global::System.Drawing.Image image02;
    private static global::System.Drawing.Image image03;
    private static global::System.Drawing.Image image04;
    private static global::System.Drawing.Image image05;
    private static global::System.Drawing.Image image06;
    private static global::System.Drawing.Image image07;
    private static global::System.Drawing.Image image08;
    private static global::System.Drawing.Image image09;
    private static global::System.Drawing.Image image10;
    private static global::System.Drawing.Image image11;
    private static global::System.Drawing.Image image12;
    private static global::System.Drawing.Image image13;
    /// <summary>
    /// Typed as Icon rather than Image, matching what Icon14 builds and returns.
    /// </summary>
    private static global::System.Drawing.Icon icon14;
    private static global::System.Drawing.Image image15;
    private static global::System.Drawing.Image image16;
    /// <summary>
    /// Private and empty so no instance can be created; every member is static and reached through
    /// the class name.
    /// </summary>
    private LicenseImages()
    {
    }
    
    /// <summary>
    /// Returns one shared Bitmap decoded from image01Bytes on first use. Every caller gets the same
    /// instance, so disposing it or drawing on it affects all later callers of Image01.
    /// </summary>
    public static global::System.Drawing.Image Image01
    {
        get
        {
            // Only a null field triggers decoding, so after one successful load later calls go
            // straight to the return. If decoding throws, the field stays null and the next call
            // repeats the attempt.
            if ((LicenseImages.image01 == null))
            {
                // The stream wraps the byte array without copying it and is disposed when the
                // block ends, so nothing kept from this block may depend on the stream staying
                // open.
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image01Bytes))
                {
                    // GDI+ needs the stream behind an Image created by FromStream to stay open for
                    // that image's whole lifetime, so this object serves only as an intermediate.
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    // Copying into a new Bitmap of the same size gives an image that owns its
                    // pixels and no longer needs the stream. For example, a 32 by 32 source yields
                    // a 32 by 32 bitmap, and the result is a Bitmap whatever the encoded format
                    // was.
                    LicenseImages.image01 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            // Returns the cached instance, whether it was just built or came from an earlier call.
            return LicenseImages.image01;
        }
    }
    
    /// <summary>
    /// Same lazy pattern as Image01, reading image02Bytes and caching the copy in image02.
    /// </summary>
    public static global::System.Drawing.Image Image02
    {
        get
        {
            if ((LicenseImages.image02 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image02Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image02 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image02;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image03Bytes and caching the copy in image03.
    /// </summary>
    public static global::System.Drawing.Image Image03
    {
        get
        {
            if ((LicenseImages.image03 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image03Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image03 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image03;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image04Bytes and caching the copy in image04.
    /// </summary>
    public static global::System.Drawing.Image Image04
    {
        get
        {
            if ((LicenseImages.image04 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image04Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image04 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image04;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image05Bytes and caching the copy in image05.
    /// </summary>
    public static global::System.Drawing.Image Image05
    {
        get
        {
            if ((LicenseImages.image05 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image05Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image05 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image05;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image06Bytes and caching the copy in image06.
    /// </summary>
    public static global::System.Drawing.Image Image06
    {
        get
        {
            if ((LicenseImages.image06 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image06Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image06 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image06;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image07Bytes and caching the copy in image07.
    /// </summary>
    public static global::System.Drawing.Image Image07
    {
        get
        {
            if ((LicenseImages.image07 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image07Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image07 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image07;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image08Bytes and caching the copy in image08.
    /// </summary>
    public static global::System.Drawing.Image Image08
    {
        get
        {
            if ((LicenseImages.image08 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image08Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image08 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image08;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image09Bytes and caching the copy in image09.
    /// </summary>
    public static global::System.Drawing.Image Image09
    {
        get
        {
            if ((LicenseImages.image09 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image09Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image09 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image09;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image10Bytes and caching the copy in image10.
    /// </summary>
    public static global::System.Drawing.Image Image10
    {
        get
        {
            if ((LicenseImages.image10 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image10Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image10 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image10;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image11Bytes and caching the copy in image11.
    /// </summary>
    public static global::System.Drawing.Image Image11
    {
        get
        {
            if ((LicenseImages.image11 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image11Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image11 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image11;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image12Bytes and caching the copy in image12.
    /// </summary>
    public static global::System.Drawing.Image Image12
    {
        get
        {
            if ((LicenseImages.image12 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image12Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image12 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image12;
        }
    }
    
    /// <summary>
    /// Same lazy pattern, reading image13Bytes and caching the copy in image13.
    /// </summary>
    public static global::System.Drawing.Image Image13
    {
        get
        {
            if ((LicenseImages.image13 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image13Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    LicenseImages.image13 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image13;
        }
    }
    
    /// <summary>
    /// Unlike the image properties, this builds an Icon directly from the stream with no Bitmap
    /// copy. It caches the result in icon14 under the same rule: decoding runs only while the field
    /// is null.
    /// </summary>
    public static global::System.Drawing.Icon Icon14
    {
        get
        {
            if ((LicenseImages.icon14 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.icon14Bytes))
                {
                    // The Icon constructor reads the icon data while it runs, so the stream can be
                    // disposed right afterwards. Bytes that are not valid icon data make this
                    // constructor throw, leaving icon14 null for the next attempt.
                    LicenseImages.icon14 = new global::System.Drawing.Icon(stream);
                }
            }
            // All callers share this one Icon, so disposing it affects every later caller of
            // Icon14.
            return LicenseImages.icon14;
        }
    }
    
    /// <summary>
    /// Follows the Image01 pattern, reading image15Bytes and caching the same-size Bitmap copy in
    /// image15.
    /// </summary>
    public static global::System.Drawing.Image Image15
    {
        get
        {
            if ((LicenseImages.image15 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image15Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    // As with the other images, the copy is what gets cached, because the
                    // intermediate from FromStream depends on the stream that the using block
                    // disposes.
                    LicenseImages.image15 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image15;
        }
    }
    
    /// <summary>
    /// The last of the lazily decoded images. Like the others, it decodes image16Bytes once and
    /// keeps the result in a static field for the life of the process.
    /// </summary>
    public static global::System.Drawing.Image Image16
    {
        get
        {
            if ((LicenseImages.image16 == null))
            {
                using (global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(LicenseImages.image16Bytes))
                {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(stream);
                    // Same-size copy, for example 16 by 16 in gives 16 by 16 out, so callers see
                    // the source's pixel dimensions unchanged.
                    LicenseImages.image16 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return LicenseImages.image16;
        }
    }
}
