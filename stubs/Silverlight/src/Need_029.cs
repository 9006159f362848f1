// Stand-in for the Silverlight members the Bulk File Upload client (029) calls that WPF lacks: the HTML bridge
// (ScriptableMember, ScriptObject, HtmlPage.RegisterScriptableObject/Plugin, HtmlWindow.Navigate), the out-of-browser
// update check, and WriteableBitmapEx with its JPEG encoder extension (not served by a registry). Compile-only.
namespace System.Windows.Browser
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class ScriptableMemberAttribute : Attribute { }

    /// <summary>A JavaScript object handed to managed code.</summary>
    public class ScriptObject
    {
        public object GetProperty(string name) => null;
    }

    public static class SilverlightHtmlPage
    {
        extension(HtmlPage)
        {
            public static void RegisterScriptableObject(string scriptKey, object instance) { }
            public static HtmlElement Plugin => null;
        }

        extension(HtmlElement element)
        {
            public string Id => null;
        }

        extension(HtmlWindow window)
        {
            public void Navigate(Uri uri) { }
        }
    }
}

namespace System.Windows
{
    public static class SilverlightApplicationUpdate
    {
        extension(Application application)
        {
            public void CheckAndDownloadUpdateAsync() { }
        }
    }
}

namespace System.Windows.Media.Imaging
{
    using System.IO;

    /// <summary>WriteableBitmapEx's resize and crop.</summary>
    public static class WriteableBitmapExtensions
    {
        public enum Interpolation { NearestNeighbor, Bilinear }

        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation) => null;
        public static WriteableBitmap Crop(this WriteableBitmap bmp, int x, int y, int width, int height) => null;
    }

    /// <summary>The JPEG encoder extension of WriteableBitmap over FluxJpeg.</summary>
    public static class EncodeJpegExtenstionForWriteableBitmap
    {
        public static void EncodeJpeg(WriteableBitmap bitmap, Stream destination, int quality) { }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    /// <summary>Silverlight's Dispatcher.BeginInvoke(Action), which anonymous methods without parameters bind to.</summary>
    public static class SilverlightDispatcher
    {
        public static DispatcherOperation BeginInvoke(this Dispatcher dispatcher, Action action) => dispatcher.BeginInvoke((Delegate)action);
    }
}

namespace System.Windows.Media.Imaging
{
    using System.IO;

    /// <summary>Silverlight's BitmapImage.SetSource(Stream).</summary>
    public static class SilverlightBitmapImage
    {
        public static void SetSource(this BitmapImage image, Stream stream) { }
    }
}

namespace System.Windows.Controls
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>Silverlight's file picker: the chosen files as FileInfo.</summary>
    public sealed class OpenFileDialog
    {
        public bool Multiselect { get; set; }
        public string Filter { get; set; }
        public IEnumerable<FileInfo> Files => new FileInfo[0];
        public bool? ShowDialog() => false;
    }
}
