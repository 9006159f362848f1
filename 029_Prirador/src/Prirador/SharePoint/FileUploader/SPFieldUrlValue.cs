/*
 * Parses and writes a URL field value held as "url, description", where each comma inside the URL
 * is doubled. The constructor scans for the first comma followed by a space, unescapes the URL
 * before it and takes the rest as the description, while ToString doubles the commas again and
 * rejoins the two parts.
 */
using System;
using System.Globalization;

namespace Prirador.SharePoint.FileUploader
{
    public class SPFieldUrlValue
    {
        const string SEPARATOR = ", ";
        string _description;
        string _url;
        public SPFieldUrlValue()
        {

        }
        public SPFieldUrlValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            int index = 0;
            // A ',' followed by anything but a space also skips the next character, so ",," passes
            // as one escaped comma; ", " ends the URL. For "a,,b, Doc" the scan stops at index 4,
            // giving Url "a,b" and Description "Doc".
            while (index < value.Length)
            {
                if (value[index] == ',')
                {
                    // A trailing comma is cut off and the scan ends with no separator found.
                    if (index == value.Length - 1)
                    {
                        value = value.Substring(0, value.Length - 1);
                        break;
                    }
                    if (index + 1 < value.Length && value[index + 1] == ' ')
                    {
                        break;
                    }
                    index++;
                }
                index++;
            }
            if (index < value.Length)
            {
                _url = value.Substring(0, index);
                _url = _url.Replace(",,", ",");
                index += SEPARATOR.Length;
                // Text ending right after ", " leaves Description null.
                if (index < value.Length)
                {
                    _description = value.Substring(index, value.Length - index);
                }
            }
            else
            {
                // No separator found: the whole text, with doubled commas left as they are,
                // becomes both URL and description.
                _url = value;
                _description = value;
            }
        }
        public override string ToString()
        {
            if (string.IsNullOrEmpty(_url) && string.IsNullOrEmpty(_description))
                return string.Empty;
            // Cuts one trailing comma from the stored URL itself before escaping, so calling
            // ToString can change Url; Url "a,b" with Description "Doc" gives "a,,b, Doc".
            if (_url != null && _url.EndsWith(","))
                _url = _url.Substring(0, _url.Length - 1);
            return (_url ?? string.Empty).Replace(",", ",,") + SEPARATOR + _description;
        }
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                // While URL and description match ignoring case, two nulls included, setting Url
                // also sets Description, so a description that only mirrors the URL keeps
                // following it.
                if (IsEqual(_url, _description))
                {
                    _url = _description = value;
                }
                else
                {
                    _url = value;
                }
            }
        }
        internal static bool IsEqual(string value, string value2)
        {
            CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;
            return compareInfo.Compare(value, value2, CompareOptions.IgnoreCase) == 0;
        }
    }
}
