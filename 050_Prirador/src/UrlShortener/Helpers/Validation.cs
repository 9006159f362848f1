/*
 * Static checks and cleanup for user input. ClearInputText strips every slash and then
 * HTML-encodes, so "a/b<c" becomes "ab&lt;c". IsValidUrl accepts only http, https, ftp and mailto
 * prefixes, case-insensitively, and throws on null. IsValidShortName allows one or more ASCII
 * letters or digits, so "abc-1" and "" fail. ISValidWebAppUrl defers to the WebAppExists extension
 * on the content service.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Prirador.UrlShortener.Helpers
{
    internal static class Validation
    {
        internal static void ArgumentNotNull(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        internal static void ArgumentNotNullOrEmpty(string argumentValue, string argumentName)
        {
            if (string.IsNullOrEmpty(argumentValue))
            {
                throw new ArgumentException("Argument must not be null and not empty", argumentName);
            }
        }

        internal static string ClearInputText(string inputText)
        {
            inputText = inputText.Replace("/", string.Empty);
            return SPHttpUtility.HtmlEncode(inputText);
        }

        internal static bool IsValidUrl(string url)
        {
            bool result = false;
            url = url.ToLower();
            if (url.StartsWith("http://") || url.StartsWith("https://") || url.StartsWith("ftp://")
                || url.StartsWith("mailto://"))
            {
                result = true;
            }
            return result;
        }

        internal static bool IsValidShortName(string name)
        {
            return Regex.IsMatch(name, @"^[a-z0-9]+$", RegexOptions.IgnoreCase);
        }

        internal static bool ISValidWebAppUrl(string url)
        {
           SPWebService service = SPWebService.ContentService;
           return service.WebAppExists(url);
        }
        
    }
}
