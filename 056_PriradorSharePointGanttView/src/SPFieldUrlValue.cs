/*
 * Parses and formats a SharePoint hyperlink field value of the form "url, description". Commas
 * inside the URL are written doubled, and the first comma followed by a space separates the URL
 * from the description. The constructor does the parsing, and ToString rebuilds the text with
 * commas doubled again. Setting Url keeps Description in step while the two are still equal.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView
{
    public class SPFieldUrlValue
    {
        /// <summary>
        /// The separator is a comma and a space; a lone comma inside the URL is doubled instead.
        /// </summary>
        const string separator = ", ";
        string url;
        string description;

        public SPFieldUrlValue()
        {

        }

        public SPFieldUrlValue(string value)
        {
            // Null or empty input leaves url and description null, so ToString returns an empty
            // string.
            if (string.IsNullOrEmpty(value))
                return;

            int nSepPos = 0;
            while (nSepPos < value.Length)
            {
                if (value[nSepPos] == ',')
                {
                    // A trailing comma is dropped and the scan ends at the new length, so "x," is
                    // read as url and description "x".
                    if (nSepPos == value.Length - 1)
                    {
                        value = value.Substring(0, value.Length - 1);
                        break;
                    }
                    if (nSepPos + 1 < value.Length && value[nSepPos + 1] == ' ')
                        break;
                    nSepPos += 2;
                    continue;
                }

                nSepPos++;
            }

            // No separator found: "abc" gives url "abc" and description "abc".
            if (nSepPos >= value.Length)
            {
                url = value;
                description = value;
                return;
            }

            url = value.Substring(0, nSepPos);
            url = url.Replace(",,", ",");
            nSepPos += 2;
            // Input that ends right after the separator, such as "abc, ", leaves description null.
            if (nSepPos < value.Length)
                description = value.Substring(nSepPos, value.Length - nSepPos);
        }

        public override string ToString()
        {
            if (String.IsNullOrEmpty(url) && String.IsNullOrEmpty(description))
                return string.Empty;

            // This strips one trailing comma from the url field itself, so calling ToString
            // changes Url.
            if (url != null && url.EndsWith(","))
                url = url.Substring(0, url.Length - 1);

            return (url ?? string.Empty).Replace(",", ",,") + separator + description;
        }

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
            }
        }

        public string Url
        {
            get { return url; }
            set
            {
                // When url and description match case-insensitively, both null included, the
                // description follows the new URL. Otherwise only the URL changes.
                if (_compareHyperlinks(url, description))
                {
                    url = value;
                    description = value;
                }
                else
                {
                    url = value;
                }
            }
        }

        internal static bool _compareHyperlinks(string value1, string value2)
        {
            CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;
            return (0 == compareInfo.Compare(value1, value2, CompareOptions.IgnoreCase));
        }
    }
}
