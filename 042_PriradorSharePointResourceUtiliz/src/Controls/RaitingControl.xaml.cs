/*
 * A whole-number rating shown through an inner fieldValue control that holds a nullable double at
 * one fifth of the rating. Changes on either side are copied to the other. An inner change sets
 * Value and raises ValueChanged. A change to Value sets the inner control to Value divided by 5.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class RaitingControl : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(RaitingControl), new PropertyMetadata(0, OnValuePropertyChanged));

        public event RoutedPropertyChangedEventHandler<int> ValueChanged; 

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public RaitingControl()
        {
            InitializeComponent();
            fieldValue.ValueChanged += fieldValue_ValueChanged;
        }

        void fieldValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            var oldValue = Value;
            if (fieldValue.Value != null)
                Value = (int)(fieldValue.Value.Value * 5);
            else Value = 0;
            // The event is raised on every inner change, even when the truncated Value stays the
            // same and old equals new.
            if(ValueChanged != null)
                ValueChanged(this, new RoutedPropertyChangedEventArgs<int>(oldValue, Value));
        }

        /// <summary>
        /// For example, a Value of 4 sets the inner control to 0.8. When the handler above changes
        /// Value, this callback writes the truncated result back, so an inner 0.55 that moves Value
        /// to 2 snaps to 0.4.
        /// </summary>
        static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RaitingControl)d).fieldValue.Value = (int)e.NewValue / 5.0;
        }
    }
}
