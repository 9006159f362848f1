/*
 * Combines a date picker and a time picker into one SelectedDateTime value that can be bound in
 * either direction. A change in SelectedDate or SelectedTime recomposes the value through
 * UpdateValue. Setting SelectedDateTime from outside pushes its date and time of day back into the
 * two pickers. The _isUpdatingValue flag, set between BeginUpdate and EndUpdate, keeps a
 * recomposed value from being written back into the pickers it came from.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class DateTimePicker : StackPanel, IRefreshableControl
    {
        /// <summary>
        /// The Now-based defaults are evaluated once, when the class's static fields initialize,
        /// not per instance.
        /// </summary>
        public static readonly DependencyProperty SelectedDate = DependencyProperty.Register("SelectedDate", typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(DateTime.Now.Date, new PropertyChangedCallback(OnPickerValueChanged)));
        public static readonly DependencyProperty SelectedTime = DependencyProperty.Register("SelectedTime", typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(new DateTime(DateTime.Now.TimeOfDay.Ticks), new PropertyChangedCallback(OnPickerValueChanged)));
        public static readonly DependencyProperty SelectedDateTimeProperty = DependencyProperty.Register("SelectedDateTime", typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(DateTime.Now, new PropertyChangedCallback(OnSelectedDateTimeChanged)));

        public DateTimePicker()
        {
            InitializeComponent();
        }

        void IRefreshableControl.RefreshValue()
        {
            // Copies text still being typed in the date picker's inner text box into Text, so an
            // uncommitted date is used before recomposing.
            TextBox textBox = VisualTreeHelpers.FindFirstDescendant<TextBox>(DatePickerControl, true);
            DatePickerControl.Text = textBox.Text;
            ((IRefreshableControl)TimePickerControl).RefreshValue();
            UpdateValue();
        }

        public DateTime SelectedDateTime
        {
            get { return (DateTime)GetValue(SelectedDateTimeProperty); }
            set { SetValue(SelectedDateTimeProperty, value); }
        }

        public DatePicker DatePickerControl
        {
            get { return dtPicker; }
        }

        public TimePicker TimePickerControl
        {
            get { return tmPicker; }
        }

        public void UpdateValue()
        {
            BeginUpdate();
            try
            {
                // The finally block clears the flag even if setting the value throws, so later
                // external updates still reach the pickers.
                SelectedDateTime = ComposeDateTime();
            }
            finally
            {
                EndUpdate();
            }
        }

        internal void BeginUpdate()
        {
            _isUpdatingValue = true;
        }

        internal void ApplyValueToPickers(DateTime value)
        {
            if (!_isUpdatingValue)
            {
                DatePickerControl.SelectedDate = value.Date;
                // The time picker holds the time of day as a DateTime on day one; 14:35 becomes
                // that many ticks after DateTime.MinValue.
                TimePickerControl.Value = new DateTime(value.Ticks - value.Date.Ticks);
            }
        }

        internal static void OnSelectedDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimePicker)d).ApplyValueToPickers((DateTime)e.NewValue);
        }

        internal void EndUpdate()
        {
            _isUpdatingValue = false;
        }

        internal static void OnPickerValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimePicker)d).UpdateValue();
        }

        internal DateTime ComposeDateTime()
        {
            if (!DatePickerControl.SelectedDate.HasValue)
            {
                // No selected date yields DateTime.MinValue, whatever the time picker shows.
                return DateTime.MinValue;
            }
            DateTime date = DatePickerControl.SelectedDate.Value;
            // Seconds and smaller units are dropped: a time value of 14:35:50 gives the selected
            // date at 14:35:00.
            TimeSpan time = TimePickerControl.Value - TimePickerControl.Value.Date;
            time = new TimeSpan(time.Hours, time.Minutes, 0);
            return date + time;
        }

        private bool _isUpdatingValue;
    }
}
