/*
 * Strips tag-shaped text from a bound value to give plain text, in a shape chosen by the converter
 * parameter. Every path uses one tag pattern: a letter followed by letters or digits, with an
 * optional leading slash and any attributes. The default keeps a line break where each closing div
 * stood. "SingleLine" removes all tags and line breaks. "Short" does the same and then cuts the
 * text to 64 characters. Converting back returns the value unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using System.Text.RegularExpressions;
namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class HtmlToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // A null parameter becomes empty, so ToString below is safe and the switch falls to
            // the default case.
            if (parameter == null)
            {
                parameter = "";
            }

            string result;
            switch (parameter.ToString())
            {
                case "Short":
                    return ConvertToShortten(value);
                case "SingleLine":
                    result = ConvertToTextWithSuffix(value.ToString());
                    // Carriage returns become spaces and line feeds vanish, so "a\r\nb" becomes "a
                    // b" rather than "a  b".
                    result = result.Replace('\r', ' ');
                    result = result.Replace("\n", string.Empty);
                    return result;
                default:
                    return ConvertToTextWithFormat(value.ToString());
            }
        }

        internal static string ConvertToShortten(object o)
        {
            if (o == null)
            {
                return string.Empty;
            }

            // Entities such as &amp; are left as they are; only tag-shaped text is removed.
            string result = ConvertToTextWithSuffix(o.ToString());
            result = result.Replace('\r', ' ');
            result = result.Replace("\n", string.Empty);
            // Only text longer than 64 characters is cut: the first 64 are kept and " ..." is
            // appended, so a 100-character text returns 68 characters.
            if (result.Length > 64)
            {
                result = result.Substring(0, 64) + " ...";
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        internal static string ConvertToTextWithFormat(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return Regex.Replace(
                value,
                @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>",
                new MatchEvaluator(HtmlToTextConverter.ReplaceHtmlTag),
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        internal static string ConvertToTextWithSuffix(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return Regex.Replace(
                value,
                @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>",
                string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        private static string ReplaceHtmlTag(Match m)
        {
            // Only a closing div, matched case-insensitively, yields "\r\n"; an opening "<div>" or
            // any other tag such as "</p>" is replaced by nothing.
            if (m.Value.StartsWith("</") && string.Equals(m.Groups["TagName"].Value, "div", StringComparison.CurrentCultureIgnoreCase))
            {
                return "\r\n";
            }

            return string.Empty;
        }
    }
}
