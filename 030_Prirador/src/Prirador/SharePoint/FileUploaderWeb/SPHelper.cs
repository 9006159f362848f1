/*
 * Holds two small helpers. One formats a GUID in the braced upper-case text form. The other is a
 * value type for unzip options, read from a ';#'-separated string with a strict TryParse.
 */
using System;
using System.Globalization;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.FileUploaderWeb
{
    static class SPHelper
    {
        #region Static

        /// <summary>
        /// Format "B" gives 32 hex digits with hyphens inside braces. These are then upper-cased
        /// with the invariant culture, so the result does not depend on the server locale.
        /// </summary>
        public static string GuidToSharePointString(Guid guid)
        {
            return guid.ToString("B").ToUpper(CultureInfo.InvariantCulture);
        }
        #endregion
    }

    public class UnzipFieldValue
    {
        public const string FieldNameConst = "11111111-FFFF-425A-9537-58F052FE90E0";

        public bool UnzipArchive { get; set; }

        public bool UnzipOverwrite { get; set; }

        public bool UnzipDeleteArchive { get; set; }
        public bool UnzipKeepDateTime { get; set; }

        public string Password { get; set; }


        /// <summary>
        /// Needs exactly five parts after splitting on ';#'. "True;#false;#True;#True;#pw" parses,
        /// with Password "pw". A password that itself contains ';#' yields more parts and fails.
        /// Any bool.Parse error is swallowed, so the method returns false and fieldValue stays
        /// null.
        /// </summary>
        public static bool TryParse(string text, out UnzipFieldValue fieldValue)
        {
            fieldValue = null;

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            var items = text.Split(new string[] { ";#"}, StringSplitOptions.None);
            if (items.Length == 5)
            {
                try
                {
                    var value = new UnzipFieldValue();

                    value.UnzipArchive = bool.Parse(items[0]);
                    value.UnzipOverwrite = bool.Parse(items[1]);
                    value.UnzipDeleteArchive = bool.Parse(items[2]);
                    value.UnzipKeepDateTime = bool.Parse(items[3]);
                    value.Password = items[4];

                    fieldValue = value;

                    return true;
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

    }

}
