// Silverlight members that WPF's classes of the same name lack (Application.Host/RootVisual,
// StartupEventArgs.InitParams, XamlReader.Load(string), VisualTreeHelper.FindElementsInHostCoordinates,
// FocusManager.GetFocusedElement(), WriteableBitmap(UIElement, Transform)): C# extension members where the
// caller's form allows, compile-only.
namespace System.Windows
{
    using System.Collections.Generic;

    /// <summary>Silverlight's members of Application that WPF's lacks.</summary>
    public static class SilverlightApplication
    {
        extension(Application application)
        {
            public System.Windows.Interop.SilverlightHost Host => null;
            public UIElement RootVisual { get => null; set { } }
        }
    }

    /// <summary>Silverlight's StartupEventArgs.InitParams (the object tag's initParams).</summary>
    public static class SilverlightStartupEventArgs
    {
        extension(StartupEventArgs e)
        {
            public IDictionary<string, string> InitParams => null;
        }
    }
}

namespace System.Windows.Markup
{
    /// <summary>Silverlight's XamlReader.Load(string).</summary>
    public static class SilverlightXamlReader
    {
        extension(XamlReader)
        {
            public static object Load(string xaml) => XamlReader.Parse(xaml);
        }
    }
}

namespace System.Windows.Media
{
    using System.Collections.Generic;

    /// <summary>Silverlight's VisualTreeHelper.FindElementsInHostCoordinates (hit testing from the plug-in's origin).</summary>
    public static class SilverlightVisualTreeHelper
    {
        extension(VisualTreeHelper)
        {
            public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point point, UIElement subtree) => new UIElement[0];
        }
    }
}

namespace System.Windows.Input
{
    /// <summary>Silverlight's FocusManager.GetFocusedElement() (the plug-in's focused element).</summary>
    public static class SilverlightFocusManager
    {
        extension(FocusManager)
        {
            public static object GetFocusedElement() => Keyboard.FocusedElement;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Silverlight's WriteableBitmap(UIElement, Transform): a snapshot of an element (WPF's constructor differs).</summary>
    public static class SilverlightWriteableBitmap
    {
        public static BitmapSource Create(UIElement element, Transform transform) => null;
    }
}
