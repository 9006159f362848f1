namespace Prirador.ResourceUtilization.View.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Windows.Data;

    /// <summary>
    /// Converter which removes all html tags from the given input text.
    /// </summary>
    public class HtmlToTextConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value yields null rather than an empty string, so the target falls back to
            // its own null handling.
            if (value == null)
            {
                return null;
            }

            // A missing parameter selects the default mode, which keeps line breaks at closing div
            // tags.
            if (parameter == null)
            {
                parameter = string.Empty;
            }

            switch (parameter.ToString())
            {
                case "Short":
                    return ToShortText(value);

                // Strips every tag, turns carriage returns into spaces and drops line feeds, so
                // "a\r\nb" becomes "a b".
                case "SingleLine":
                    var str = StripTags(value.ToString());
                    str = str.Replace('\r', ' ');
                    str = str.Replace("\n", string.Empty);
                    return str;

                default:
                    return StripTagsPreservingDivs(value.ToString());

            }
        }

        /// <summary>
        /// Same flattening as SingleLine, capped at 64 characters; a 100-character text becomes its
        /// first 64 characters plus " ...", 68 in all.
        /// </summary>
        internal static string ToShortText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string text = StripTags(value.ToString());
            text = text.Replace('\r', ' ');
            text = text.Replace("\n", string.Empty);

            if (text.Length > 64)
            {
                text = text.Substring(0, 64) + " ...";
            }

            return text;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        internal static string StripTagsPreservingDivs(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            // Tag names must start with a letter, so text such as "a < b" or "<3" is left alone;
            // each match goes to ReplaceTag.
            return Regex.Replace(
                str,
                @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>",
                ReplaceTag,
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        internal static string StripTags(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            // Same pattern as StripTagsPreservingDivs, but every tag, div included, is removed
            // with no line break left behind.
            return Regex.Replace(
                str,
                "</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>",
                string.Empty,
                RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private static string ReplaceTag(Match match)
        {
            // Only a closing div becomes a line break; opening divs and all other tags vanish, so
            // "<div>a</div><div>b</div>" gives "a\r\nb\r\n".
            if (match.Value.StartsWith("</") &&
                string.Equals(match.Groups["TagName"].Value, "div", StringComparison.CurrentCultureIgnoreCase))
            {
                return "\r\n";
            }

            return string.Empty;
        }
    }
}
