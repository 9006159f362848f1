/*
 * Edits one date or date-time field with a date picker and a time picker, and converts between the
 * pickers and a fixed-width text form yyyy-MM-ddTHH:mm:ssZ. Reading FieldValue serializes the
 * picked date, joined with the picked hour and minute when the time picker is shown. Writing it
 * parses that form back or accepts the "[today]" token. DateOnly has no field of its own: it is
 * the time picker's visibility.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.FileUploader.Controls
{
	public partial class DateTimePropertyControl : UserControl, IPropertyControl
	{
		#region Constructor

		public DateTimePropertyControl()
		{
			InitializeComponent();
		}
		#endregion

		#region Properties

		public string FieldName
		{
			get
			{
				return this.fielName.Text;
			}
			set
			{
				this.fielName.Text = value;
			}
		}

		public string FieldDescription
		{
			get
			{
				return this.descriptionField.Text;
			}
			set
			{
				this.descriptionField.Text = value;
			}
		}
		private string[] _contentTypes;
		public string[] ContentTypes
		{
			get { return this._contentTypes; }
			set
			{
				this._contentTypes = value;
			}
		}

		/// <summary>
		/// Gets the current value of the field. In this case the value is always a string 
		/// </summary>
		/// <returns>A string</returns>
		public object FieldValue
		{
			get
			{
				if (DateOnly)
				{
					if (datePicker.SelectedDate.HasValue)
					{
						return Serialize(datePicker.SelectedDate.Value);
					}
				}
				else
				{
					// Seconds are forced to 0. With a date but no time, the date alone is
					// serialized, and with no date the result is an empty string.
					if (datePicker.SelectedDate.HasValue && timePicker.Value.HasValue)
					{
						return Serialize(new DateTime(
							datePicker.SelectedDate.Value.Year,
							datePicker.SelectedDate.Value.Month,
							datePicker.SelectedDate.Value.Day,
							timePicker.Value.Value.Hour,
							timePicker.Value.Value.Minute,
							0
							));
					}
					else if (datePicker.SelectedDate.HasValue)
					{
						return Serialize(datePicker.SelectedDate.Value);
					}
				}
				return string.Empty;

			}
			set
			{
				if (value is string && !string.IsNullOrWhiteSpace((string)value))
				{
					// The "[today]" token fills both pickers from the clock; the time picker gets
					// the whole DateTime.Now, and the getter later reads only its hour and minute.
					if ("[today]" == (string)value)
					{
						datePicker.SelectedDate = DateTime.Today;
						timePicker.Value = DateTime.Now;
					}
					else
					{
						// Any other non-blank string must follow the Serialize layout; Deserialize
						// throws on a shorter or non-numeric string.
						DateTime data = Deserialize((string)value);
						datePicker.SelectedDate = data;
						timePicker.Value = data;
					}
				}
				else
				{
					// Null, non-string and blank values all clear both pickers, so FieldValue then
					// reads back as an empty string.
					datePicker.SelectedDate = null;
					timePicker.Value = null;
				}
			}
		}

		public bool Required
		{
			get
			{
				return fielName.FontWeight == FontWeights.Bold;
			}
			set
			{
				if (value)
				{
					this.fielName.FontWeight = FontWeights.Bold;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					this.fielName.FontWeight = FontWeights.Normal;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
		}

		public bool DateOnly
		{
			get { return this.timePicker.Visibility == System.Windows.Visibility.Collapsed; }
			set { this.timePicker.Visibility = value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
		}

		#endregion

		#region static class methods

		internal static string Serialize(DateTime a_date)
		{
			System.Text.StringBuilder strb = new System.Text.StringBuilder();
			// Every part is zero-padded, so a year from 1 to 9999 always gives 20 characters; for
			// example, hour 9 and minute 5 become "09:05".
			strb.Append(a_date.Year.ToString("0000"));
			strb.Append("-");
			strb.Append(a_date.Month.ToString("00"));
			strb.Append("-");
			strb.Append(a_date.Day.ToString("00"));

			strb.Append("T");
			strb.Append(a_date.Hour.ToString("00"));
			strb.Append(":");
			strb.Append(a_date.Minute.ToString("00"));
			strb.Append(":");
			strb.Append(a_date.Second.ToString("00"));
			strb.Append("Z");
			return strb.ToString();
		}

		internal static DateTime Deserialize(string a_serializedDate)
		{
			// Reads fixed offsets 0, 5, 8, 11, 14 and 17, skipping the separators and the trailing
			// Z. A string under 19 characters makes Substring throw ArgumentOutOfRangeException,
			// and non-digits make Convert.ToInt32 throw FormatException.
			return new DateTime(
				Convert.ToInt32(a_serializedDate.Substring(0, 4)), // Year
				Convert.ToInt32(a_serializedDate.Substring(5, 2)), // Month
				Convert.ToInt32(a_serializedDate.Substring(8, 2)), // Day
				Convert.ToInt32(a_serializedDate.Substring(11, 2)), // Hour
				Convert.ToInt32(a_serializedDate.Substring(14, 2)), // Minute
				Convert.ToInt32(a_serializedDate.Substring(17, 2)), // Second
				new GregorianCalendar()
			);
		}
		#endregion

		public void ShowWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
		}
	}
}
