/*
 * Holds one note's raw text, which may contain HTML, and derives two readable forms from it. Text
 * drops tags and turns each closing div into a line break; ShortText drops all tags and flattens
 * the result to one line of at most 64 characters plus an ellipsis. All three properties read one
 * field, so each write raises PropertyChanged for all three names. Equality and hashing follow the
 * raw text.
 */
namespace Prirador.SharePoint.ResourceUtilizationView
{
    using System;
    using System.ComponentModel;
    using System.Text.RegularExpressions;

    public class SPNote : INotifyPropertyChanged
    {
        private string text;

        public SPNote()
        {
        }

        public SPNote(string text)
        {
            this.OriginalText = text;
        }

        public string OriginalText
        {
            get
            {
                return this.text;
            }

            set
            {
                // Only a real change raises notifications here; the Text setter has no such check
                // and always raises.
                if (this.text != value)
                {
                    this.text = value;
                    this.RaiseTextChanged("OriginalText");
                    this.RaiseTextChanged("Text");
                    this.RaiseTextChanged("ShortText");
                }
            }
        }

        public string Text
        {
            get
            {
                return FormatHtmlNote(this.OriginalText);
            }

            // Stores the assigned value unformatted: writing "<b>a</b>" leaves OriginalText as
            // "<b>a</b>" while Text reads "a".
            set
            {
                this.text = value;
                this.RaiseTextChanged("OriginalText");
                this.RaiseTextChanged("Text");
                this.RaiseTextChanged("ShortText");
            }
        }

        public override string ToString()
        {
            return this.OriginalText;
        }

        public string ShortText
        {
            get
            {
                // remove html tags
                string result = RemoveHtmlNote(this.OriginalText);
                // A "\r\n" pair becomes one space: the carriage return turns into a space and the
                // line feed is dropped.
                result = result.Replace('\r', ' ');
                result = result.Replace("\n", string.Empty);

                // A 100-character note yields its first 64 characters followed by " ...", 68 in
                // total.
                if (result.Length > 64)
                {
                    return result.Substring(0, 64) + " ...";
                }

                return result;
            }
        }

        private static string FormatHtmlNote(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Matches opening, closing and self-closing tags whose name starts with a letter, in
            // any case, and hands each match to ParseMatch.
            return Regex.Replace(text, @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", new MatchEvaluator(ParseMatch), RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        private static string RemoveHtmlNote(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text, @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        /// <summary>
        /// "&lt;/div&gt;" or "&lt;/DIV&gt;" becomes a line break, and every other tag,
        /// "&lt;div&gt;" included, is removed.
        /// </summary>
        private static string ParseMatch(Match match)
        {
            if (match.Value.StartsWith("</") && string.Equals(match.Groups["TagName"].Value, "div", StringComparison.OrdinalIgnoreCase))
            {
                return "\r\n";
            }

            return string.Empty;
        }

        private void RaiseTextChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override bool Equals(object obj)
        {
            if (obj is SPNote)
            {
                // Two notes whose raw text is null compare equal. Any other object type falls back
                // to reference equality.
                return string.Equals(this.OriginalText, ((SPNote)obj).OriginalText);
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Agrees with Equals: equal raw text gives equal hashes, and null text hashes to 0.
            if (this.OriginalText != null)
            {
                return this.OriginalText.GetHashCode();
            }

            return 0;
        }
    }
}
