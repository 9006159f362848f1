using System.Drawing;
using System.IO;

internal sealed partial class ImageResources {

    /// <summary>
    /// Each field caches the decoded form of its matching byte array. Null means not yet decoded,
    /// so each getter decodes at most once after a successful load.
    /// </summary>
    private static Image firstImage;

    private static Image secondImage;

    private static Image thirdImage;

    private static Image fourthImage;

    private static Image fifthImage;

    private static Image sixthImage;

    private static Image seventhImage;

    private static Image eighthImage;

    private static Image ninthImage;

    private static Image tenthImage;

    private static Image eleventhImage;

    private static Image twelfthImage;

    private static Image thirteenthImage;

    private static Icon appIcon;

    private static Image fourteenthImage;

    private static Image fifteenthImage;

    /// <summary>
    /// Source bytes for the getters below. If an array is null, the MemoryStream constructor throws
    /// ArgumentNullException on first access to its getter.
    /// </summary>
    internal static readonly byte[] FirstImageData;

    internal static readonly byte[] SecondImageData;

    internal static readonly byte[] ThirdImageData;

    internal static readonly byte[] FourthImageData;

    internal static readonly byte[] FifthImageData;

    internal static readonly byte[] SixthImageData;

    internal static readonly byte[] SeventhImageData;

    internal static readonly byte[] EighthImageData;

    internal static readonly byte[] NinthImageData;

    internal static readonly byte[] TenthImageData;

    internal static readonly byte[] EleventhImageData;

    internal static readonly byte[] TwelfthImageData;

    internal static readonly byte[] ThirteenthImageData;

    internal static readonly byte[] AppIconData;

    internal static readonly byte[] FourteenthImageData;

    internal static readonly byte[] FifteenthImageData;

    /// <summary>
    /// No instances are needed, because every member is static.
    /// </summary>
    private ImageResources() {
    }

    /// <summary>
    ///   Returns the first embedded image, loading it on first access.
    /// </summary>
    public static Image FirstImage {
        get {
            // The field is set only after decoding succeeds. If the bytes are not a valid image,
            // the exception reaches the caller, and the next access tries again.
            if (firstImage == null) {
                using (MemoryStream stream = new MemoryStream(FirstImageData)) {
                    // An image read from a stream stays tied to that stream, and the using block
                    // closes it when the block ends.
                    Image source = Image.FromStream(stream);
                    // Copying into a new Bitmap of the same pixel size gives an image with no link
                    // to the stream, so closing the stream afterwards does not affect it.
                    firstImage = new Bitmap(source, source.Size);
                }
            }
            // Every caller gets the same instance. Disposing it leaves a non-null field holding a
            // disposed image, and later requests still return that image.
            return firstImage;
        }
    }

    /// <summary>
    ///   Returns the second embedded image, loading it on first access.
    /// </summary>
    public static Image SecondImage {
        // Decodes and caches the same way as FirstImage, with the same rules for failure and
        // sharing.
        get {
            if (secondImage == null) {
                using (MemoryStream stream = new MemoryStream(SecondImageData)) {
                    Image source = Image.FromStream(stream);
                    secondImage = new Bitmap(source, source.Size);
                }
            }
            return secondImage;
        }
    }

    /// <summary>
    ///   Returns the third embedded image, loading it on first access.
    /// </summary>
    public static Image ThirdImage {
        get {
            if (thirdImage == null) {
                using (MemoryStream stream = new MemoryStream(ThirdImageData)) {
                    Image source = Image.FromStream(stream);
                    thirdImage = new Bitmap(source, source.Size);
                }
            }
            return thirdImage;
        }
    }

    /// <summary>
    ///   Returns the fourth embedded image, loading it on first access.
    /// </summary>
    public static Image FourthImage {
        get {
            if (fourthImage == null) {
                using (MemoryStream stream = new MemoryStream(FourthImageData)) {
                    Image source = Image.FromStream(stream);
                    fourthImage = new Bitmap(source, source.Size);
                }
            }
            return fourthImage;
        }
    }

    /// <summary>
    ///   Returns the fifth embedded image, loading it on first access.
    /// </summary>
    public static Image FifthImage {
        get {
            if (fifthImage == null) {
                using (MemoryStream stream = new MemoryStream(FifthImageData)) {
                    Image source = Image.FromStream(stream);
                    fifthImage = new Bitmap(source, source.Size);
                }
            }
            return fifthImage;
        }
    }

    /// <summary>
    ///   Returns the sixth embedded image, loading it on first access.
    /// </summary>
    public static Image SixthImage {
        get {
            if (sixthImage == null) {
                using (MemoryStream stream = new MemoryStream(SixthImageData)) {
                    Image source = Image.FromStream(stream);
                    sixthImage = new Bitmap(source, source.Size);
                }
            }
            return sixthImage;
        }
    }

    /// <summary>
    ///   Returns the seventh embedded image, loading it on first access.
    /// </summary>
    public static Image SeventhImage {
        get {
            if (seventhImage == null) {
                using (MemoryStream stream = new MemoryStream(SeventhImageData)) {
                    Image source = Image.FromStream(stream);
                    seventhImage = new Bitmap(source, source.Size);
                }
            }
            return seventhImage;
        }
    }

    /// <summary>
    ///   Returns the eighth embedded image, loading it on first access.
    /// </summary>
    public static Image EighthImage {
        get {
            if (eighthImage == null) {
                using (MemoryStream stream = new MemoryStream(EighthImageData)) {
                    Image source = Image.FromStream(stream);
                    eighthImage = new Bitmap(source, source.Size);
                }
            }
            return eighthImage;
        }
    }

    /// <summary>
    ///   Returns the ninth embedded image, loading it on first access.
    /// </summary>
    public static Image NinthImage {
        get {
            if (ninthImage == null) {
                using (MemoryStream stream = new MemoryStream(NinthImageData)) {
                    Image source = Image.FromStream(stream);
                    ninthImage = new Bitmap(source, source.Size);
                }
            }
            return ninthImage;
        }
    }

    /// <summary>
    ///   Returns the tenth embedded image, loading it on first access.
    /// </summary>
    public static Image TenthImage {
        get {
            if (tenthImage == null) {
                using (MemoryStream stream = new MemoryStream(TenthImageData)) {
                    Image source = Image.FromStream(stream);
                    tenthImage = new Bitmap(source, source.Size);
                }
            }
            return tenthImage;
        }
    }

    /// <summary>
    ///   Returns the eleventh embedded image, loading it on first access.
    /// </summary>
    public static Image EleventhImage {
        get {
            if (eleventhImage == null) {
                using (MemoryStream stream = new MemoryStream(EleventhImageData)) {
                    Image source = Image.FromStream(stream);
                    eleventhImage = new Bitmap(source, source.Size);
                }
            }
            return eleventhImage;
        }
    }

    /// <summary>
    ///   Returns the twelfth embedded image, loading it on first access.
    /// </summary>
    public static Image TwelfthImage {
        get {
            if (twelfthImage == null) {
                using (MemoryStream stream = new MemoryStream(TwelfthImageData)) {
                    Image source = Image.FromStream(stream);
                    twelfthImage = new Bitmap(source, source.Size);
                }
            }
            return twelfthImage;
        }
    }

    /// <summary>
    ///   Returns the thirteenth embedded image, loading it on first access.
    /// </summary>
    public static Image ThirteenthImage {
        get {
            if (thirteenthImage == null) {
                using (MemoryStream stream = new MemoryStream(ThirteenthImageData)) {
                    Image source = Image.FromStream(stream);
                    thirteenthImage = new Bitmap(source, source.Size);
                }
            }
            return thirteenthImage;
        }
    }

    /// <summary>
    ///   Returns the embedded program icon, loading it on first access.
    /// </summary>
    public static Icon AppIcon {
        get {
            if (appIcon == null) {
                using (MemoryStream stream = new MemoryStream(AppIconData)) {
                    // Unlike the images, the icon is built directly from the stream, with no
                    // Bitmap copy. It is cached and shared the same way as the images.
                    appIcon = new Icon(stream);
                }
            }
            return appIcon;
        }
    }

    /// <summary>
    ///   Returns the fourteenth embedded image, loading it on first access.
    /// </summary>
    public static Image FourteenthImage {
        // Same lazy pattern as the other images. The declaration order here does not affect which
        // bytes are used: each getter reads only its own array.
        get {
            if (fourteenthImage == null) {
                using (MemoryStream stream = new MemoryStream(FourteenthImageData)) {
                    Image source = Image.FromStream(stream);
                    fourteenthImage = new Bitmap(source, source.Size);
                }
            }
            return fourteenthImage;
        }
    }

    /// <summary>
    ///   Returns the fifteenth embedded image, loading it on first access.
    /// </summary>
    public static Image FifteenthImage {
        get {
            if (fifteenthImage == null) {
                using (MemoryStream stream = new MemoryStream(FifteenthImageData)) {
                    Image source = Image.FromStream(stream);
                    fifteenthImage = new Bitmap(source, source.Size);
                }
            }
            return fifteenthImage;
        }
    }
}
