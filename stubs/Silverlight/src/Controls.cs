// Stand-in for Silverlight's System.Windows.Controls.dll (SDK) and the Silverlight-only controls of its core:
// compile-only, the members the client parts call. Nothing here runs. The assembly carries the SDK's name,
// and maps Silverlight's XAML namespaces, so the parts' XAML resolves here.
using System.Runtime.CompilerServices;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation/sdk", "System.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation/sdk", "System.Windows")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation/toolkit", "System.Windows.Controls")]
// The SDK's controls that WPF has too: XAML naming them in this assembly finds WPF's.
[assembly: TypeForwardedTo(typeof(System.Windows.Controls.DatePicker))]
[assembly: TypeForwardedTo(typeof(System.Windows.Controls.DataGrid))]
[assembly: TypeForwardedTo(typeof(System.Windows.Controls.DataGridTemplateColumn))]
[assembly: TypeForwardedTo(typeof(System.Windows.Controls.DataGridTextColumn))]
[assembly: TypeForwardedTo(typeof(System.Windows.Controls.TreeView))]
[assembly: TypeForwardedTo(typeof(System.Windows.HierarchicalDataTemplate))]

namespace System.Windows.Controls
{
    /// <summary>Silverlight's modal child window.</summary>
    public class ChildWindow : ContentControl
    {
        public bool? DialogResult { get; set; }
        public string Title { get; set; }
        public event EventHandler Closed;
        public event EventHandler<System.ComponentModel.CancelEventArgs> Closing;
        public void Show() { }
        public void Close() { }
    }

    public class HyperlinkButton : Primitives.ButtonBase { }
}

namespace System.Windows.Data
{
    /// <summary>The SDK's PagedCollectionView, as a plain collection view over its source.</summary>
    public class PagedCollectionView : CollectionView
    {
        public PagedCollectionView(Collections.IEnumerable source) : base(source) { }
    }
}
