/*
 * Wraps a slider with zoom-in and zoom-out buttons and exposes its position as the Value
 * dependency property, kept in step with the inner slider in both directions. The buttons change
 * Value by Step, clamped to the slider's Minimum and Maximum. A Value change is pushed into the
 * slider, and a slider change raises this control's ValueChanged event and writes back into Value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class ZoomSlider : UserControl
    {
        #region Constructors
        public ZoomSlider()
        {
            this.InitializeComponent();

            this.slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(slider_ValueChanged);
            this.buttonZoomOut.Click += new RoutedEventHandler(buttonZoomOut_Click);
            this.buttonZoomIn.Click += new RoutedEventHandler(buttonZoomIn_Click);
        }
        #endregion
        #region Event Handlers
        void buttonZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ZoomIn();
        }

        /// <summary>
        /// Method that zooms in the control.
        /// </summary>
        public void ZoomIn()
        {
            // Clamps instead of overshooting. With Value 25, Step 10 and Maximum 30, 25 + 10 = 35
            // is above 30, so Value becomes 30.
            if (this.Value + this.Step <= this.Maximum)
            {
                this.Value += this.Step;
            }
            else
            {
                this.Value = this.Maximum;
            }
        }

        void buttonZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomOut();
        }

        /// <summary>
        /// Method that zooms out the control
        /// </summary>
        private void ZoomOut()
        {
            // Same clamp at the low end. With Value 5, Step 10 and Minimum 0, 5 - 10 = -5 is below
            // 0, so Value becomes 0.
            if (this.Value - this.Step >= this.Minimum)
            {
                this.Value -= this.Step;
            }
            else
            {
                this.Value = this.Minimum;
            }
        }

        void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            OnValueChanged(e.OldValue, e.NewValue);
        }

        private void OnValueChanged(double oldValue, double newValue)
        {
            // ValueChanged is raised only from slider changes, including those caused by setting
            // Value, because the Value callback writes into the slider.
            if (ValueChanged != null)
            {
                this.ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(oldValue, newValue));
            }
            // Copies a slider-driven change into Value. When the change came from Value itself,
            // the two already match, so the round trip stops here.
            if (newValue != this.Value)
            {
                this.Value = newValue;
            }
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Minimum and Maximum are plain wrappers over the inner slider rather than dependency
        /// properties, so they hold no state of their own.
        /// </summary>
        public double Minimum
        {
            get
            {
                return this.slider.Minimum;
            }
            set
            {
                slider.Minimum = value;
            }
        }
        public double Maximum
        {
            get
            {
                return this.slider.Maximum;
            }
            set
            {
                slider.Maximum = value;
            }
        }
        #endregion

        #region Step

        /// <summary>
        /// The DependencyProperty that represents the value of the increasing/decreseing value of the zoom control
        /// </summary>
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register("Step", // Name
            typeof(double), // PropertyType
            typeof(ZoomSlider), // OwnerType
            new PropertyMetadata((double)1) // PropertyMetadata
            );
        /// <summary>
        /// The amount by which Value is increased or decreased on calls to ZoomIn() or ZoomOut()
        /// </summary>
        public double Step
        {
            get
            {
                return (double)GetValue(StepProperty);
            }
            set
            {
                SetValue(StepProperty, value);
            }
        }
        #endregion
        #region Value

        /// <summary>
        /// The DependencyProperty that represents the current Value of the zoom control
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", // Name
            typeof(double), // PropertyType
            typeof(ZoomSlider), // OwnerType
            new PropertyMetadata((double)25, OnValueChanged) // PropertyMetadata
            );

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Pushes every Value change into the slider. The callback does not run for the default
            // of 25, so the slider keeps its own starting value until Value is first set.
            ZoomSlider zoomControl = (ZoomSlider)d;
            zoomControl.slider.Value = zoomControl.Value;
        }
        /// <summary>
        /// The current position of the zoom slider.
        /// </summary>
        public double Value
        {
            get
            {
                return (double)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        /// <summary>
        /// Raised with the slider's old and new values, and sent from this control rather than from
        /// the inner slider.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
        #endregion
    }
}
