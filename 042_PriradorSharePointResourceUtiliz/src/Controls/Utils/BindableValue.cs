namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Utils
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Written from its callers (Task, GanttModel, GanttDependencyView, 056's Resource): a typed value
    /// read and written through a binding on a source object.
    /// </summary>
    public class BindableValue<T> : DependencyObject, IDisposable
    {
        private static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(BindableValue<T>),
            new PropertyMetadata(default(T), (d, e) => ((BindableValue<T>)d).ValueChanged?.Invoke(d, EventArgs.Empty)));

        public BindableValue(object source, Binding binding) : this(source, binding, BindingMode.TwoWay) { }

        public BindableValue(object source, Binding binding, BindingMode mode)
        {
            SourceBinding = binding;
            if (binding != null)
                BindingOperations.SetBinding(this, ValueProperty, new Binding { Path = binding.Path, Source = source, Mode = mode, Converter = binding.Converter, ConverterParameter = binding.ConverterParameter });
        }

        public event EventHandler ValueChanged;

        public Binding SourceBinding { get; private set; }

        public bool HasActiveBinding => SourceBinding != null;

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public void Dispose()
        {
            BindingOperations.ClearBinding(this, ValueProperty);
        }
    }

    /// <summary>Written from its callers (DateTimePicker, RefreshableUpDownBase): a control whose value can be re-read from its text.</summary>
    public interface IRefreshableControl
    {
        void RefreshValue();
    }
}
