/*
 * Turns HTML or XML into plain text by removing tags with a regular expression. The parameter
 * picks one of three modes. "Short" gives a single truncated line, "SingleLine" gives a single
 * line without truncation, and any other value keeps closing div tags as line breaks. The static
 * helpers are internal so other code can reuse them. ConvertBack passes the value through
 * unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    // Summary:
    //     Converts HTML or XML to display text strings.
    public class HtmlToTextConverter : IValueConverter
    {
        // Summary:
        //     Converts HTML or XML to display text strings.
        //
        // Parameters:
        //   value:
        //     HTML or XML.
        //
        //   targetType:
        //     Not implemented.
        //
        //   parameter:
        //     Use "Short" to truncate the resultant string to a maximum of 64 characters,
        //     plus ellipsis (…).
        //
        //   culture:
        //     Not implemented.
        //
        // Returns:
        //     Display text string.
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            // A null parameter falls through to the default mode, which keeps div breaks.
            if (parameter == null)
                parameter = "";
            switch (parameter.ToString())
            {
                case "Short":
                    return ToShortText(value);
                case "SingleLine":
                    string singleLineStr = StripTags(value.ToString());
                    // Carriage returns become spaces and line feeds are dropped, so "a\r\nb"
                    // becomes "a b".
                    singleLineStr = singleLineStr.Replace('\r', ' ');
                    singleLineStr = singleLineStr.Replace("\n", string.Empty);
                    return singleLineStr;
                default :
                    return StripTagsKeepingDivBreaks(value.ToString());
            }
        }

        internal static string ToShortText(object value)
        {
            if (value == null)
                return string.Empty;
            var str = StripTags(value.ToString());
            str = str.Replace('\r', ' ');
            str = str.Replace("\n", string.Empty);
            // For example, a 100-character result keeps its first 64 characters followed by "
            // ...".
            if (str.Length > 64)
                str = str.Substring(0, 64) + " ...";

            return str;
        }

        //
        // Summary:
        //     Returns the value unchanged.
        //
        // Parameters:
        //   value:
        //
        //   targetType:
        //
        //   parameter:
        //
        //   culture:
        //
        // Returns:
        //     The value.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        internal static string StripTagsKeepingDivBreaks(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // The pattern matches opening, closing and self-closing tags whose names start with a
            // letter. Comments, declarations starting with "<!" and entities such as "&amp;" are
            // left in the text.
            return Regex.Replace(value, "</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", new MatchEvaluator(OnMatch), RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }
 
        internal static string StripTags(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

           return Regex.Replace(value,"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", string.Empty, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        private static string OnMatch(Match match)
        {
            // Only closing div tags become line breaks, so "<div>a</div><div>b</div>" gives
            // "a\r\nb\r\n", and every other tag is removed.
            if (match.Value.StartsWith("</") && string.Equals(match.Groups["TagName"].Value, "div", StringComparison.OrdinalIgnoreCase))
                return "\r\n";
            return string.Empty;
        }
    }
}
