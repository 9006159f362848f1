// Stand-in for DevExpress AgMenu v8.2 (DevExpress.AgMenu.v8.2.dll, a Silverlight menu; not served by any
// registry): compile-only, the members the client parts call.
namespace DevExpress.AgMenu
{
    using System;
    using System.Windows.Controls;

    public class AgMenu : ItemsControl { }

    public class AgMenuItem : HeaderedItemsControl
    {
        public bool IsChecked { get; set; }
        public bool IsCheckable { get; set; }
        public bool IsRadioItem { get; set; }
        public event EventHandler Click;
        public event EventHandler Checked;
        public event AgMenuItemBeforePopupEventHandler BeforePopup;
    }

    public class AgMenuSeparator : Control { }

    public class AgMenuItemBeforePopupEventArgs : EventArgs { }

    public delegate void AgMenuItemBeforePopupEventHandler(object sender, AgMenuItemBeforePopupEventArgs e);
}

// Named by a using directive in the parts only.
namespace DevExpress.AgMenu.Internal { internal static class Namespace { } }
