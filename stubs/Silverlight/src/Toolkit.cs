// Stand-in for the Silverlight Toolkit (System.Windows.Controls.Toolkit.dll, .Input.Toolkit.dll):
// compile-only, the members the client parts call.
namespace System.Windows.Controls
{
    public abstract class Spinner : Control { }

    /// <summary>Toolkit's UpDownBase&lt;T&gt;: a value with increment/decrement and text parsing.</summary>
    public abstract class UpDownBase<T> : Control
    {
        public T Value { get; set; }
        protected abstract string FormatValue();
        protected abstract T ParseValue(string text);
        protected abstract void OnIncrement();
        protected abstract void OnDecrement();
        protected void ApplyValue(string text) { }
    }
}

namespace System.Windows.Controls
{
    /// <summary>Toolkit's TimePicker.</summary>
    public class TimePicker : Control
    {
        public DateTime? Value { get; set; }
    }
}

namespace System.Windows.Controls
{
    /// <summary>Toolkit's TreeViewExtensions.</summary>
    public static class TreeViewExtensions
    {
        public static void ExpandAll(this TreeView view) { }
        public static void CollapseAllButSelectedPath(this TreeView view) { }
    }
}

namespace System.Windows.Controls
{
    /// <summary>Toolkit's Rating.</summary>
    public class Rating : ItemsControl
    {
        public int ItemCount { get; set; }
        public double? Value { get; set; }
        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;
    }

    public class RatingItem : ContentControl { }
}

namespace System.Windows.Controls
{
    /// <summary>Toolkit's BusyIndicator.</summary>
    public class BusyIndicator : ContentControl
    {
        public bool IsBusy { get; set; }
        public object BusyContent { get; set; }
    }
}
