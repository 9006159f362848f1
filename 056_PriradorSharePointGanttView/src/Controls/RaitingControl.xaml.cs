/*
 * Exposes an integer rating on top of an inner control whose Value is a nullable double fraction,
 * where each rating step is one fifth. Changes flow both ways. The inner control's ValueChanged
 * updates Value, and a change of Value writes the matching fraction back to the inner control.
 * After that, ValueChanged is raised with the old and new ratings, even when the rating did not
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class RaitingControl : UserControl
    {
        public RaitingControl()
        {
            this.InitializeComponent();
            this.fieldValue.ValueChanged += new RoutedPropertyChangedEventHandler<double?>(RaitingControl_ValueChanged);
        }

        /// <summary>
        /// Occurs when <see cref="ValueProperty" /> value changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<int> ValueChanged;

        private void RaitingControl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            int oldValue = 0;
            oldValue = this.Value;

            // The fraction is multiplied by 5 and truncated, so 0.5 becomes 2 and the property
            // callback then writes 0.4 back. A null inner value means 0.
            if (fieldValue.Value != null)
                Value = (int)(this.fieldValue.Value * 5);
            else
                Value = 0;
            
            if (this.ValueChanged != null)
            {
                // Fire change event.
                this.ValueChanged(this, new RoutedPropertyChangedEventArgs<int>(oldValue, this.Value));
            }
        }

        /// <summary>
        /// Identifies the <see cref="Value" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value", 
                typeof(int),
                typeof(RaitingControl),
                new PropertyMetadata(
                    0, 
                    OnValuePropertyChanged));

        public int Value
        {
            get
            {
              return  (int)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
           var ss = (RaitingControl)d;

           // Example: a rating of 3 sets the inner value to 0.6.
           ss.fieldValue.Value = (int)e.NewValue / 5.0;
        }
    }
}
