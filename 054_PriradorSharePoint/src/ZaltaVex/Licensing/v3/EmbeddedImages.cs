/*
 * Turns raw encoded image bytes into System.Drawing objects on first request and keeps them for
 * reuse. Each byte array field is paired with one private cache field and one public property. A
 * property's getter checks its cache, decodes the matching bytes through a MemoryStream if the
 * cache is empty, stores the result, and returns it. Fifteen slots yield Image values, and slot 14
 * yields an Icon instead. Later reads skip decoding and return the stored object.
 */
namespace ZaltaVex.Licensing.v3;


internal sealed partial class EmbeddedImages {
    /// <summary>
    /// Cache slots start null and are filled by the matching property the first time it is read.
    /// After that, each read hands out this same instance, so every caller shares it, and a caller
    /// that disposes it leaves a disposed object for all later reads.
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
    /// The one slot typed as Icon rather than Image, so its getter uses the Icon constructor
    /// instead of Image.FromStream.
    /// </summary>
    private static global::System.Drawing.Icon icon14;
    private static global::System.Drawing.Image image15;
    private static global::System.Drawing.Image image16;

    /// <summary>
    /// Encoded source data for each slot. The readonly modifier fixes which array each field refers
    /// to once the type is initialized, but the array contents can still change. A getter reads
    /// these bytes only on the first successful access, so later changes to the contents do not
    /// reach an already cached object.
    /// </summary>
    internal static readonly byte[] ImageBytes01;
    internal static readonly byte[] ImageBytes02;
    internal static readonly byte[] ImageBytes03;
    internal static readonly byte[] ImageBytes04;
    internal static readonly byte[] ImageBytes05;
    internal static readonly byte[] ImageBytes06;
    internal static readonly byte[] ImageBytes07;
    internal static readonly byte[] ImageBytes08;
    internal static readonly byte[] ImageBytes09;
    internal static readonly byte[] ImageBytes10;
    internal static readonly byte[] ImageBytes11;
    internal static readonly byte[] ImageBytes12;
    internal static readonly byte[] ImageBytes13;
    internal static readonly byte[] IconBytes14;
    internal static readonly byte[] ImageBytes15;
    internal static readonly byte[] ImageBytes16;

    /// <summary>
    /// A private constructor with no other constructors, so nothing outside the class can create an
    /// instance and the static members are the only way in.
    /// </summary>
    private EmbeddedImages() {
    }

    /// <summary>
    /// The property that Image02 through Image13, Image15 and Image16 repeat with only the slot
    /// number changed, so the notes here apply to each of them.
    /// </summary>
    public static global::System.Drawing.Image Image01 {
        get {
            // The null check is what makes decoding happen only once. If decoding throws, the
            // field stays null and the next read tries again with the same bytes.
            if (image01 is null) {
                // Wraps the array without copying it. A null array makes the MemoryStream
                // constructor throw ArgumentNullException. Bytes that are not a supported image
                // format make Image.FromStream throw ArgumentException, so no value gets cached.
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes01)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    // GDI+ needs the source stream to stay open for as long as an image created by
                    // Image.FromStream is in use. Drawing that image into a new Bitmap of the same
                    // size (for example 32 by 32 pixels in, 32 by 32 out) gives a copy that does
                    // not depend on the stream, so the using block can close it.
                    image01 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            // Every read after the first returns this stored reference without touching the byte
            // array again.
            return image01;
        }
    }
    public static global::System.Drawing.Image Image02 {
        get {
            if (image02 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes02)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image02 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image02;
        }
    }
    public static global::System.Drawing.Image Image03 {
        get {
            if (image03 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes03)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image03 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image03;
        }
    }
    public static global::System.Drawing.Image Image04 {
        get {
            if (image04 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes04)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image04 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image04;
        }
    }
    public static global::System.Drawing.Image Image05 {
        get {
            if (image05 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes05)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image05 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image05;
        }
    }
    public static global::System.Drawing.Image Image06 {
        get {
            if (image06 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes06)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image06 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image06;
        }
    }
    public static global::System.Drawing.Image Image07 {
        get {
            if (image07 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes07)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image07 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image07;
        }
    }
    /// <summary>
    /// Same pattern as Image01, reading from ImageBytes08.
    /// </summary>
    public static global::System.Drawing.Image Image08 {
        get {
            if (image08 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes08)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image08 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image08;
        }
    }
    public static global::System.Drawing.Image Image09 {
        get {
            if (image09 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes09)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image09 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image09;
        }
    }
    public static global::System.Drawing.Image Image10 {
        get {
            if (image10 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes10)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image10 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image10;
        }
    }
    public static global::System.Drawing.Image Image11 {
        get {
            if (image11 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes11)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image11 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image11;
        }
    }
    public static global::System.Drawing.Image Image12 {
        get {
            if (image12 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes12)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image12 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image12;
        }
    }
    /// <summary>
    /// Same pattern as Image01, reading from ImageBytes13.
    /// </summary>
    public static global::System.Drawing.Image Image13 {
        get {
            if (image13 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes13)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image13 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image13;
        }
    }
    /// <summary>
    /// Differs from the image getters because it builds an Icon straight from the stream, with no
    /// redraw into a Bitmap.
    /// </summary>
    public static global::System.Drawing.Icon Icon14 {
        get {
            if (icon14 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(IconBytes14)) {
                    // The Icon constructor parses the stream here. Bad or null data fails in the
                    // same way as the image slots, leaving icon14 null so the next read retries.
                    icon14 = new global::System.Drawing.Icon(memoryStream);
                }
            }
            return icon14;
        }
    }
    /// <summary>
    /// Same pattern as Image01, reading from ImageBytes15. Numbering of the image slots continues
    /// past the icon in slot 14.
    /// </summary>
    public static global::System.Drawing.Image Image15 {
        get {
            if (image15 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes15)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image15 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image15;
        }
    }
    /// <summary>
    /// Last slot, same pattern as Image01, reading from ImageBytes16.
    /// </summary>
    public static global::System.Drawing.Image Image16 {
        get {
            if (image16 is null) {
                using (global::System.IO.MemoryStream memoryStream = new(ImageBytes16)) {
                    global::System.Drawing.Image image = global::System.Drawing.Image.FromStream(memoryStream);
                    image16 = new global::System.Drawing.Bitmap(image, image.Size);
                }
            }
            return image16;
        }
    }
}
