/*
 * Edits a numeric field as text, converting between an invariant-culture number string and a
 * current-culture display string. Writing FieldValue converts the value to a double and scales it
 * by 100 when the percent sign is shown. It then formats the number either with a fixed count of
 * decimals or, for Automatic, with trailing zeros trimmed. Reading FieldValue parses the text
 * back, first in the current culture and then invariantly, and undoes the scaling. Both directions
 * read ShowAsPercentage, so it must be set before a value is written or read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class NumberPropertyControl : UserControl, IPropertyControl
	{
		private string[] contentTypes;
		private SPNumberFormatTypes displayformat;

		public NumberPropertyControl()
		{
			this.DisplayFormat = SPNumberFormatTypes.Automatic;
			InitializeComponent();
		}

		#region Implementation of IPropertyControl

		public string FieldName
		{
			get { return this.fielName.Text; }
			set { this.fielName.Text = value; }
		}

		public string[] ContentTypes
		{
			get { return this.contentTypes; }
			set { this.contentTypes = value; }
		}

		public SPNumberFormatTypes DisplayFormat
		{ 
            get { return displayformat; }
			set { displayformat = value; }
		}

		public object FieldValue
		{
			get 
			{ 
				var fValue = this.fieldValue.Text;
				
				if(ShowAsPercentage)
				{
					double temp;

					// Thousands separators are refused here. In a culture whose group separator is
					// a period, text such as 12.5 is then not read as 125 and falls through to the
					// invariant parse below.
					if(double.TryParse(fValue, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out temp))
					{
						// Example: with the percent sign shown, 12,5 in a comma-decimal culture
						// parses to 12.5 and is returned as 0.125.
						return (temp / 100.0).ToString(CultureInfo.InvariantCulture);
					}

					if(double.TryParse(fValue, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
					{
						return (temp / 100.0).ToString(CultureInfo.InvariantCulture);
					}
				}
				else
				{
					double temp;
					if(double.TryParse(fValue, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out temp))
					{
						return temp.ToString(CultureInfo.InvariantCulture);
					}
					
					if(double.TryParse(fValue, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
					{
						return temp.ToString(CultureInfo.InvariantCulture);
					}					
				}
				
				// Text that neither parse accepts, including empty text, is returned unchanged.
				return fValue; 
			}	
			set 
			{
				this.fieldValue.Text = ToString(value);
			}
		}

		public bool Required
		{
			get { return this.fielName.FontWeight == System.Windows.FontWeights.Bold;}
			set
			{
				if (value)
				{
					this.fielName.FontWeight = System.Windows.FontWeights.Bold;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					this.fielName.FontWeight = System.Windows.FontWeights.Normal;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
		}

		#endregion

		public bool ShowAsPercentage
		{
		  get { return this.percentageSign.Visibility == System.Windows.Visibility.Visible; }
		  set
		  {
			  if (value)
			  {
				  this.percentageSign.Visibility = System.Windows.Visibility.Visible;
			  }
			  else
			  {
				  this.percentageSign.Visibility = System.Windows.Visibility.Collapsed;
			  }
		  }
		}

		private object ToObject(string value)
		{
			return !string.IsNullOrEmpty(value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
		}

		private string ToString(object value)
		{
			double d;

			if (value != null)
			{
				try
				{
					d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
					if (ShowAsPercentage)
					{
						d = d * 100;
					}
				}
				catch
				{
					return string.Empty;
				}
			}
			else
			{
			   return string.Empty;
			}

			return FormatNumber(d,CultureInfo.CurrentCulture, false, DisplayFormat);
		}

		private static string FormatNumber(double value, CultureInfo cultureinfo, bool isnegative, SPNumberFormatTypes decimals)
		{
			string final;

			// A fixed format uses the enum's integer as the N precision. A member whose integer is
			// 2 gives N2, so 1234.5 shows as 1,234.50 in en-US.
			if (decimals != SPNumberFormatTypes.Automatic)
			{
				string format = "N" + ((int)decimals).ToString(CultureInfo.InvariantCulture);
				return value.ToString(format, cultureinfo);
			}
			else
			{
				// Automatic formats the magnitude with 15 decimals, trims trailing zeros, then
				// adds the culture's negative pattern. For -1234.5 in en-US this gives
				// 1,234.500000000000000, then 1,234.5, then -1,234.5 through pattern 1.
				if (value >= 0)
				{
					final = value.ToString("N15", cultureinfo);
				}
				else
				{
					final = (-value).ToString("N15", cultureinfo);
				}

				final = TrimDecimals(final, cultureinfo);

				if (value >= 0)
					return final;

				string negativeSign = cultureinfo.NumberFormat.NegativeSign;

				switch (cultureinfo.NumberFormat.NumberNegativePattern)
				{
					case 0:
						return "(" + final + ")";
					case 1:
						return negativeSign + final;
					case 2:
						return negativeSign + " " + final;
					case 3:
						return final + negativeSign;
					case 4:
						return final + " " + negativeSign;
					default:
						return final;
				}
			}

		}

		/// <summary>
		/// Walks back from the end over zeros. A remaining nonzero decimal digit is kept; otherwise
		/// the separator is cut too. So 2.500 becomes 2.5 and 3.000 becomes 3.
		/// </summary>
		private static string TrimDecimals(string value, CultureInfo cultureinfo)
		{
			int offset;

			string decimalDigits = cultureinfo.NumberFormat.NumberDecimalSeparator;
			int decimalPos = value.IndexOf(decimalDigits);

			if (decimalPos >= 0)
			{
				offset = value.Length - 1;
			}
			else
			{
				return value;
			}

			while (offset > decimalPos && value[offset] == '0')
			{
				--offset;
			}

			if (offset > decimalPos)
			{
				offset++;
			}

			return value.Substring(0, offset);
		}
		#region Implementation of IPropertyControl

		public void ShowWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
		}
		#endregion
	}
}
