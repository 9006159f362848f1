/*
 * Edits a date, or a date and time, with a date picker and a time picker, and exchanges the value
 * as text in the fixed form yyyy-MM-ddTHH:mm:ssZ. Setting FieldValue parses such text into both
 * pickers through ParseDateTime. Reading FieldValue combines the pickers back into the same form
 * through FormatDateTime. DateOnly is stored only as the time picker's visibility, so hiding the
 * time picker is what makes reads ignore the chosen time.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class DateTimePropertyControl : UserControl, IPropertyControl
    {
        public DateTimePropertyControl()
        {
            InitializeComponent();
        }

        public string FieldName
        {
            get
            {
                return fielName.Text;
            }

            set
            {
                fielName.Text = value;
            }
        }

        string[] contentTypes;

        public string[] ContentTypes
        {
            get { return contentTypes; }
            set { contentTypes = value; }
        }

        public object FieldValue
        {
            get
            {
                // DateOnly is checked on every read, so switching it after a value is set changes
                // what is returned without touching either picker.
                if (DateOnly)
                {
                    if (this.datePicker.SelectedDate != null)
                    {
                        return FormatDateTime(this.datePicker.SelectedDate.Value);
                    }
                }
                else
                {
                    if (this.datePicker.SelectedDate != null)
                    {
                        if (this.timePicker.Value != null)
                        {
                            // Seconds are always written as zero: a date of 2008-12-03 with a time
                            // of 13:48:30 yields "2008-12-03T13:48:00Z".
                            return FormatDateTime(new DateTime(this.datePicker.SelectedDate.Value.Year, this.datePicker.SelectedDate.Value.Month, this.datePicker.SelectedDate.Value.Day, this.timePicker.Value.Value.Hour, this.timePicker.Value.Value.Minute, 0));
                        }
                        else
                        {
                            // With no time chosen, the selected date is written with whatever time
                            // part it carries.
                            return FormatDateTime(this.datePicker.SelectedDate.Value);
                        }
                    }
                }

                // No selected date, in either mode, reads as an empty string rather than null.
                return string.Empty;
			}

            set
            {
                // Null, non-string values and blank strings all clear both pickers.
                if (value is string && !string.IsNullOrWhiteSpace((string)value))
                {
                    // The literal token "[today]" sets today's date and the current time instead
                    // of being parsed.
                    if ("[today]" == (string)value)
                    {
                        this.datePicker.SelectedDate = DateTime.Today;
                        this.timePicker.Value = DateTime.Now;
                    }
                    else
                    {
                        // Any other text must match the fixed positions ParseDateTime reads;
                        // shorter or non-numeric text throws out of this setter.
                        DateTime tempDT = ParseDateTime((string)value);
                        this.datePicker.SelectedDate = tempDT;
                        this.timePicker.Value = tempDT;
                    }
                }
                else
                {
                    this.datePicker.SelectedDate = null;
                    this.timePicker.Value = null;
                }
            }
        }

        public bool Required
        {
            get
            {
                // Required has no field of its own; it is read back from the label's bold weight,
                // so anything else that changes that weight changes this result.
                return fielName.FontWeight == FontWeights.Bold;
            }
            set
            {
                if (value)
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
            get { return timePicker.Visibility == Visibility.Collapsed; }
            set { timePicker.Visibility = value ? Visibility.Collapsed : Visibility.Visible; }
        }

        internal static string FormatDateTime(DateTime dateTime)
        {
            // Each part is zero-padded to a fixed width, so 3 December 2008 9:05:07 becomes
            // "2008-12-03T09:05:07Z". The Z suffix is appended as text, and the value's time zone
            // is not converted.
            System.Text.StringBuilder render = new StringBuilder();
            render.Append(dateTime.Year.ToString("0000"));
            render.Append("-");
            render.Append(dateTime.Month.ToString("00"));
            render.Append("-");
            render.Append(dateTime.Day.ToString("00"));
            render.Append("T");
            render.Append(dateTime.Hour.ToString("00"));
            render.Append(":");
            render.Append(dateTime.Minute.ToString("00"));
            render.Append(":");
            render.Append(dateTime.Second.ToString("00"));
            render.Append("Z");

            return render.ToString();
        }

        /// <summary>
        /// Reads the digits at offsets 0, 5, 8, 11, 14 and 17 and skips separators and any suffix,
        /// so "2008-12-03T13:48:00Z" gives 3 December 2008 13:48:00 with Kind Unspecified. Text
        /// shorter than 19 characters makes Substring throw, and non-digits make Convert.ToInt32
        /// throw.
        /// </summary>
        internal static DateTime ParseDateTime(string value)
        {
            //2008-12-03T13:48:00Z
            DateTime dateTime = new DateTime(Convert.ToInt32(value.Substring(0, 4)), Convert.ToInt32(value.Substring(5, 2)), Convert.ToInt32(value.Substring(8, 2)), Convert.ToInt32(value.Substring(11, 2)), Convert.ToInt32(value.Substring(14, 2)), Convert.ToInt32(value.Substring(17, 2)), new System.Globalization.GregorianCalendar());

            return dateTime;
        }

        #region IPropertyControl Members

        public void ShowWarning()
        {
            // Only the warning element's visibility changes; neither method checks the value
            // itself.
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
