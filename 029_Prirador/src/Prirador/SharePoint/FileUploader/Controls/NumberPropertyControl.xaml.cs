/*
 * Edits a numeric list-item field in a text box, converting between the invariant-culture strings
 * that callers pass in and read back and the current-culture text the user sees. Assigning
 * FieldValue runs ReturnRoundValue, which scales percentages by 100 and passes the number to
 * RoundNumberString. RoundNumberString uses RemoveEmptyFractionalPart to trim trailing zeros.
 * Reading FieldValue parses the box in the current culture, then in the invariant culture, and
 * reverses the percentage scaling. Set ShowAsPercentage and DisplayFormat before FieldValue,
 * because the setter reads both when it formats; the percentage and Required flags are stored only
 * in the visibility and font weight of XAML elements.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Globalization;
namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class NumberPropertyControl : UserControl, IPropertyControl
    {

        public string FieldDescription
        {
            get { return descriptionField.Text; }
            set
            {
                descriptionField.Text = value;

            }
        }

        public NumberPropertyControl()
        {
           // Automatic means the value is shown with trailing zeros trimmed instead of a fixed
           // number of decimals; the backing field is set before the XAML loads.
           DisplayFormat = SPNumberFormatTypes.Automatic;
            InitializeComponent();
        }
        #region IPropertyControl Members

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

        private string[] _contentTypes;

        public string[] ContentTypes
        {
            get
            {
                return _contentTypes;
            }
            set
            {
                _contentTypes = value;
            }
        }

        private SPNumberFormatTypes _displayFormat;
        /// <summary>
        /// Gets or sets the number of decimal places used when displaying the value.
        /// </summary>
        public SPNumberFormatTypes DisplayFormat
        {
            get { return _displayFormat; }
            set { _displayFormat = value; }
        }
        /// <summary>
        /// Gets or sets the opaque field value.
        /// </summary>
        public object FieldValue
        {
            get
            {
                string sValue = fieldValue.Text;
                double dblValue;
                // The current-culture attempt rejects group separators, so under en-US a text such
                // as "1,234.5" fails there and falls through to the invariant parse, which allows
                // them and yields 1234.5.
                if (this.ShowAsPercentage)
                {
                    // The user entered the value in % in the form, so we need first 
                    // to parse it as a number and then divide it by 100.
                    if (Double.TryParse(sValue, NumberStyles.Any & ~NumberStyles.AllowThousands,
                        CultureInfo.CurrentCulture, out dblValue))
                    {
                        // Example: the user types 12.5 with the percent sign shown; 12.5 / 100
                        // gives 0.125, returned as "0.125".
                        var convertedDblValue = dblValue / 100.0d;
                        // Parsed values are returned in invariant-culture form, whatever culture
                        // the user typed in.
                        return convertedDblValue.ToString(CultureInfo.InvariantCulture);
                    }

                    // Otherwise try the invariant culture.
                    if (Double.TryParse(sValue, NumberStyles.Any,
                                        CultureInfo.InvariantCulture, out dblValue))
                    {
                        return (dblValue / 100.0d).ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // First try the current culture, the data is entered without inariant format
                    if (Double.TryParse(sValue, NumberStyles.Any & ~NumberStyles.AllowThousands,
                                        CultureInfo.CurrentCulture, out dblValue))
                    {
                        return dblValue.ToString(CultureInfo.InvariantCulture);
                    }

                    // Otherwise try the invariant culture.
                    if (Double.TryParse(sValue, NumberStyles.Any,
                                        CultureInfo.InvariantCulture, out dblValue))
                    {
                        return dblValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
                // Text that parses in neither culture, including an empty box, is returned
                // unchanged instead of being rejected, so callers get a string in every case.
                return sValue;
            }
            set
            {
                // Formatting goes through ReturnRoundValue, so a null or unconvertible value
                // leaves the box empty.
                fieldValue.Text = this.ReturnRoundValue(value);
            }
        }

        /// <summary>
        /// Convert the object to the number format string. 
        /// </summary>
        /// <param name="value">Object with value.</param>
        /// <returns>Fomatted number string.</returns>
        private string ReturnRoundValue(object value)
        {
            double dblValue;

            if (value != null)
            {
                try
                {
                    // Input is read as invariant culture, matching the strings the getter returns;
                    // "0.125" converts to 0.125, while a non-numeric string throws and ends in the
                    // catch below.
                    dblValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    if (ShowAsPercentage)
                    {
                        // Stored percentages are fractions, so 0.125 is shown as 12.5 next to the
                        // percent sign.
                        dblValue *= 100.0d;
                    }
                }
                catch
                {
                    return String.Empty;
                }
            }
            else
            {
                return String.Empty;
            }


            // The current culture is used here so the user sees local decimal and group
            // separators.
            return RoundNumberString(dblValue, CultureInfo.CurrentCulture, false, DisplayFormat);
        }

        /// <summary>
        /// Gets or sets flag indicating whether the field is required.
        /// </summary>
        public bool Required
        {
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
            get
            {
                // Required has no backing field; it reads back the bold weight that its setter
                // applies.
                return fielName.FontWeight == FontWeights.Bold;
            }
        }

        public bool ShowAsPercentage
        {
            get
            {
                // The percentage flag exists only as the percent sign's visibility, so reading and
                // writing it both go through that element.
                return percentageSign.Visibility == Visibility.Visible;
            }
            set
            {
                if (value == true)
                {
                    this.percentageSign.Visibility = Visibility.Visible;
                }
                else
                {
                    this.percentageSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        #endregion




        #region Helper methods to round numbers

        /// <summary>
        /// Round number and convert to string with regards to current culture.
        /// </summary>
        /// <param name="value">The number being rounded and converted to string.</param>
        /// <param name="culture">Currently set culture.</param>
        /// <param name="showAsPercentage">Show value as percentage.</param>
        /// <param name="displayFormat">The number of decimal places to be used when displaying the number.
        /// This parameter does not apply if showAsPercentage is true.</param>
        private static string RoundNumberString(double value, CultureInfo culture, bool showAsPercentage, SPNumberFormatTypes displayFormat)
        {
            string result;
            // A fixed format turns the enum's integer value into an N specifier: a value of 2
            // gives "N2", so 3.14159 shows as "3.14" in en-US, with group separators.
            if (displayFormat != SPNumberFormatTypes.Automatic)
            {
                var sNumericFormatSpecifier = "N" + ((int)displayFormat).ToString(CultureInfo.InvariantCulture);
                return value.ToString(sNumericFormatSpecifier, culture);
            }
            // Automatic formatting works on the absolute value, so the sign can be placed
            // afterwards by the culture's negative pattern; N15 keeps fifteen decimals and group
            // separators until the zeros are trimmed.
            if (value >= 0)
            {
                result = value.ToString("N15", culture);
            }
            else
            {
                result = (-value).ToString("N15", culture);
            }

            // Example in en-US: -1234.5 is formatted as "1,234.500000000000000" and trimmed to
            // "1,234.5".
            result = RemoveEmptyFractionalPart(result, culture);
            if (value >= 0)
            {
                return result;
            }
            else
            {
                string negativeSign = culture.NumberFormat.NegativeSign;
                // Patterns 0 to 4 produce "(n)", "-n", "- n", "n-" and "n -"; en-US uses 1, so the
                // example becomes "-1,234.5". Any other pattern value returns the digits without a
                // sign.
                switch (culture.NumberFormat.NumberNegativePattern)
                {
                    case (0):
                        {
                            return (("(" + result) + ")");
                        }
                    case (1):
                        {
                            return (negativeSign + result);
                        }
                    case (2):
                        {
                            return ((negativeSign + " ") + result);
                        }
                    case (3):
                        {
                            return (result + negativeSign);
                        }
                    case (4):
                        {
                            return ((result + " ") + negativeSign);
                        }
                    default:
                        {
                            return result;
                        }
                }
            }
        }

        /// <summary>
        /// Removes empty fractional part with regards to current culture.
        /// </summary>
        /// <param name="value">The number being rounded and converted to string.</param>
        /// <param name="culture">Currently set culture.</param>
        private static string RemoveEmptyFractionalPart(string value, CultureInfo culture)
        {
            string numberDecimalSeparator;
            int lstFractionUnit;
            numberDecimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
            // Only the first decimal separator is searched for; a string without one, such as the
            // output of "N0", is returned untouched.
            int lstDecimalSignPos = value.IndexOf(numberDecimalSeparator);
            if ((lstDecimalSignPos >= 0))
            {
                lstFractionUnit = (value.Length - 1);
            }
            else
            {
                return value;
            }

            // Walks back from the last character over trailing '0' characters and stops at the
            // separator.
            while (((lstFractionUnit > lstDecimalSignPos)
                        && ('0' == value[lstFractionUnit])))
            {
                lstFractionUnit = (lstFractionUnit - 1);
            }

            // If a non-zero digit remains after the separator, the end index moves past it so
            // Substring keeps it: "12.50" gives "12.5". If only zeros followed, the separator is
            // dropped too: "12.000" gives "12".
            if ((lstFractionUnit > lstDecimalSignPos))
            {
                lstFractionUnit = (lstFractionUnit + 1);
            }

            return value.Substring(0, lstFractionUnit);
        }


        #endregion


        /// <summary>
        /// Shows the required-field warning element; HideWarning collapses it again.
        /// </summary>
        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
