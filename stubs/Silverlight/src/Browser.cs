// Stand-in for Silverlight's browser and plug-in APIs (System.Windows.Browser, System.Windows.Interop,
// IsolatedStorageSettings): compile-only, the members the client parts call. Nothing here runs.
namespace System.Windows.Browser
{
    using System.Collections.Generic;

    public static class HtmlPage
    {
        /// <summary>
        /// Never set, so this is always null; Silverlight gives the hosting page's document and
        /// window.
        /// </summary>
        public static HtmlDocument Document { get; }
        public static HtmlWindow Window { get; }
    }

    public sealed class HtmlDocument
    {
        public IDictionary<string, string> QueryString { get; }
        public Uri DocumentUri { get; }
        public HtmlElement GetElementById(string id) => null;
    }

    public sealed class HtmlElement
    {
        public string GetAttribute(string name) => null;
    }

    public sealed class HtmlWindow
    {
        public object Eval(string code) => null;
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string s) => Uri.EscapeDataString(s);
    }
}

namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        public Content Content { get; }
    }

    public sealed class Content
    {
        public double ActualHeight { get; }
        public double ActualWidth { get; }
        public bool IsFullScreen { get; set; }
        public double ZoomFactor { get; }
    }
}

namespace System.IO.IsolatedStorage
{
    using System.Collections.Generic;

    /// <summary>Silverlight's per-application settings in isolated storage, kept in memory.</summary>
    public sealed class IsolatedStorageSettings : Dictionary<string, object>
    {
        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        public bool TryGetValue<T>(string key, out T value)
        {
            object o;
            bool found = base.TryGetValue(key, out o);
            value = found ? (T)o : default(T);
            return found;
        }

        /// <summary>
        /// Does nothing; Silverlight writes the settings to isolated storage.
        /// </summary>
        public void Save() { }
    }
}
