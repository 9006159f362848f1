/*
 * Edits a date, or a date and time, for a property form and exchanges the value as text of the
 * form yyyy-MM-ddTHH:mm:ssZ. The getter builds that text from the date picker and, unless DateOnly
 * hides the time picker, from the time picker's hour and minute. The setter accepts such text or
 * the marker [today]; a blank or non-string value clears both pickers. ToIso8601String writes the
 * text and FromIso8601String parses it by fixed positions.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class DateTimePropertyControl : UserControl, IPropertyControl
    {
        public DateTimePropertyControl()
        {
            InitializeComponent();
        }


        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }
        string[] ContentTypes_ = null;
        public string[] ContentTypes
        {
            get
            {
                return ContentTypes_;
            }
            set
            {
                ContentTypes_ = value;
            }
        }

        public object FieldValue
        {
            get
            {
                // Seconds are always written as 00. With no date chosen, the value is an empty
                // string.
                if (DateOnly == true)
                {
                    if (datePicker.SelectedDate != null)
                    {
                        return ToIso8601String(new DateTime(datePicker.SelectedDate.Value.Year, datePicker.SelectedDate.Value.Month, datePicker.SelectedDate.Value.Day, 0, 0, 0));
                    }
                }
                else
                {
                    if (datePicker.SelectedDate != null)
                    {
                        if (timePicker.Value != null)
                        {
                            return ToIso8601String(new DateTime(datePicker.SelectedDate.Value.Year, datePicker.SelectedDate.Value.Month, datePicker.SelectedDate.Value.Day, timePicker.Value.Value.Hour, timePicker.Value.Value.Minute, 0));
                        }
                        else
                        {
                            // A date with no time chosen is sent as midnight.
                            return ToIso8601String(new DateTime(datePicker.SelectedDate.Value.Year, datePicker.SelectedDate.Value.Month, datePicker.SelectedDate.Value.Day, 0, 0, 0));
                        }
                    }
                }
                return string.Empty;
            }
            set
            {
                if ((value is string) && !string.IsNullOrWhiteSpace((string)value))
                {
                    // The [today] marker is not parsed; it sets today's date and the current time
                    // instead.
                    if ("[today]" == (string)value)
                    {
                        datePicker.SelectedDate = DateTime.Today;
                        timePicker.Value = DateTime.Now;
                        return;
                    }
                    // The same parsed value goes to both pickers.
                    DateTime d_ = FromIso8601String((string)value);
                    datePicker.SelectedDate = d_;
                    timePicker.Value = d_;
                }
                else
                {
                    datePicker.SelectedDate = null;
                    timePicker.Value = null;
                }
            }
        }

        public bool Required
        {
            get { return fielName.FontWeight == FontWeights.Bold; }
            set
            {
                if (value == true)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        public bool DateOnly
        {
            // DateOnly is stored as the time picker's visibility, so hiding the time picker is
            // what makes FieldValue ignore the time.
            get { return timePicker.Visibility == Visibility.Collapsed; }
            set { timePicker.Visibility = value == true ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// Writes each field zero-padded, followed by a literal Z, and takes the fields as they
        /// stand with no conversion to UTC. For example, hour 9 and minute 5 give T09:05:00Z after
        /// the date.
        /// </summary>
        internal static string ToIso8601String(DateTime dateTime)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(dateTime.Year.ToString("0000"));
            builder.Append("-");
            builder.Append(dateTime.Month.ToString("00"));
            builder.Append("-");
            builder.Append(dateTime.Day.ToString("00"));
            builder.Append("T");
            builder.Append(dateTime.Hour.ToString("00"));
            builder.Append(":");
            builder.Append(dateTime.Minute.ToString("00"));
            builder.Append(":");
            builder.Append(dateTime.Second.ToString("00"));
            builder.Append("Z");
            return builder.ToString();
        }

        /// <summary>
        /// Reads year, month, day, hour, minute and second from fixed offsets 0, 5, 8, 11, 14 and
        /// 17, so the text needs at least 19 characters, and anything after the seconds, such as Z,
        /// is ignored. Shorter text throws ArgumentOutOfRangeException, and a non-numeric field
        /// throws FormatException.
        /// </summary>
        internal static DateTime FromIso8601String(string text)
        {
            return new DateTime(
                      Convert.ToInt32(text.Substring(0, 4)),
                      Convert.ToInt32(text.Substring(5, 2)),
                      Convert.ToInt32(text.Substring(8, 2)),
                      Convert.ToInt32(text.Substring(11, 2)),
                      Convert.ToInt32(text.Substring(14, 2)),
                      Convert.ToInt32(text.Substring(17, 2)),
                      new System.Globalization.GregorianCalendar());
        }

        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
