/*
 * Combines a date picker and a time picker into one SelectedDateTime dependency property. A change
 * in either picker runs UpdateValue, which reads both pickers and writes the merged value. Setting
 * SelectedDateTime from outside pushes the value back into the pickers through ShowDateTime. The
 * isUpdating flag is set only during UpdateValue and blocks that push-back while the control
 * writes its own value, so the pickers are not overwritten mid-update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VisualTreeUtils = Prirador.SharePoint.GanttView.Controls.Gantt.VisualTreeUtils;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class DateTimePicker : StackPanel, IRefreshValue
    {
        /// <summary>
        /// These defaults are computed once, when the type is first initialised, so they hold the
        /// date and time of that moment, not of each new instance.
        /// </summary>
        public static readonly DependencyProperty SelectedDate =
            DependencyProperty.Register("SelectedDate", typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(DateTime.Now.Date, OnDateOrTimeChanged));

        public static readonly DependencyProperty SelectedTime =
            DependencyProperty.Register("SelectedTime", typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(new DateTime(DateTime.Now.TimeOfDay.Ticks), OnDateOrTimeChanged));

        public static readonly DependencyProperty SelectedDateTimeProperty =
            DependencyProperty.Register("SelectedDateTime", typeof(DateTime), typeof(DateTimePicker), new PropertyMetadata(DateTime.Now, OnSelectedDateTimeChanged));

        bool isUpdating;

        public DateTimePicker()
        {
            InitializeComponent();
        }

        void ShowDateTime(DateTime dateTime)
        {
            if (isUpdating == false)
            {
                DatePickerControl.SelectedDate = dateTime.Date;
                // The time picker gets the time of day as a DateTime on the minimum date; 14:35 on
                // any day becomes 14:35 on day one.
                TimePickerControl.Value = new DateTime(dateTime.Ticks - dateTime.Date.Ticks);
            }
        }

        static void OnSelectedDateTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimePicker)sender).ShowDateTime((DateTime)e.NewValue);
        }

        void BeginUpdate()
        {
            isUpdating = true;
        }

        void EndUpdate()
        {
            isUpdating = false;
        }

        void IRefreshValue.RefreshValue()
        {
            // Text typed into the date picker's inner text box is copied into the picker's Text,
            // so it is parsed before the value is read. Both pickers are refreshed before
            // UpdateValue reads them.
            TextBox textBox = VisualTreeUtils.FindChild<TextBox>(DatePickerControl, true);

            DatePickerControl.Text = textBox.Text;

            ((IRefreshValue)TimePickerControl).RefreshValue();

            UpdateValue();
        }

        static void OnDateOrTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimePicker)sender).UpdateValue();
        }

        public DateTime SelectedDateTime
        {
            get { return (DateTime)GetValue(SelectedDateTimeProperty); }
            set { SetValue(SelectedDateTimeProperty, value); }
        }

        DateTime GetPickedDateTime()
        {
            DateTime date;
            if (DatePickerControl.SelectedDate == null)
                return DateTime.MinValue;
            date = DateTime.Now.Date;
            if (DatePickerControl.SelectedDate != null)
                date = DatePickerControl.SelectedDate.Value;
            // Only hours and minutes are kept: a time of 14:35:42 adds 14:35:00 to the chosen
            // date. With no date chosen, the result is DateTime.MinValue.
            TimeSpan time = TimePickerControl.Value - TimePickerControl.Value.Date;
            time = new TimeSpan(time.Hours, time.Minutes, 0);
            return date + time;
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

                SelectedDateTime = GetPickedDateTime();
            }
            finally
            {
                EndUpdate();
            }
        }
    }
}
