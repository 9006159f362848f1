/*
 * Serves localized text from per-locale XML files in the Layouts folder and caches each locale's
 * dictionary in HttpContext.Items for the current request. It also converts colours between
 * "rgb(r,g,b)", ARGB numbers and hex, and supplies the client scripts that show colour previews.
 * The remaining helpers fill and select drop-downs, format time ranges, merge query strings and
 * check the current user's permissions on a SharePoint web or list. Callers set a locale with
 * SetCurrentLocalization before calling GetLocalizedString in the same request. File and
 * permission failures go to Logger and come back as empty results or false instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// The Calendar's helper class, which its callers name Utilities, Utility, Utils, Utilites, CalendarUtility,
    /// CalendarHelper, CalendarUtils, EmbeddedScriptRegistrator, Resx, ColorFunc, Localizer, Localizations,
    /// SharePointHelper and the like (defined under none of them): localized strings from the Layouts folder's
    /// locale files, colours, drop-downs, images and permission checks. Written after 057's CalendarUtils.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Key in HttpContext.Items for this request's locale name. Items lasts only for one
        /// request, so each request must set the locale again or it falls back to the default.
        /// </summary>
        internal const string CurrentLocalizationKey = "__CurrentCalendarLocalization";
        /// <summary>
        /// The locale name is appended to this prefix, so two locales used in one request are
        /// cached under separate keys, e.g. "__PriradorCalendarResources_1033.English".
        /// </summary>
        private const string ResourcesKeyPrefix = "__PriradorCalendarResources_";
        /// <summary>
        /// App-relative: MapPath and ResolveUrl turn the leading "~" into a disk path or a site
        /// URL.
        /// </summary>
        internal const string LayoutsFolderUrl = "~/_layouts/15/Prirador.Calendar/";
        internal const string ImagesFolderUrl = "~/_layouts/15/images/Prirador.Calendar/";

        /// <summary>
        /// Needs a running request, because HttpContext.Current is null outside one.
        /// </summary>
        public static void SetCurrentLocalization(string localization)
        {
            HttpContext.Current.Items[CurrentLocalizationKey] = localization;
        }

        /// <summary>The text of the key in the current locale file (1033.English when none is set); the key itself when missing.</summary>
        public static string GetLocalizedString(string key)
        {
            // Outside a request there is neither a cache nor MapPath, so each key serves as its
            // own text.
            if (HttpContext.Current == null) return key;
            string locale = HttpContext.Current.Items[CurrentLocalizationKey] as string;
            if (string.IsNullOrEmpty(locale)) locale = "1033.English";
            Dictionary<string, string> resources = HttpContext.Current.Items[ResourcesKeyPrefix + locale] as Dictionary<string, string>;
            if (resources == null)
            {
                // The dictionary is cached even when the load fails. A missing or broken file is
                // then logged once per request, and every lookup returns its key.
                resources = new Dictionary<string, string>();
                try
                {
                    // With no resolver, DTDs or entities that the file refers to are not fetched.
                    XmlDocument xml = new XmlDocument { XmlResolver = null };
                    xml.Load(HttpContext.Current.Server.MapPath(LayoutsFolderUrl + locale + ".xml"));
                    // Each child with an id attribute maps that id to its inner text, and a later
                    // duplicate id overwrites the earlier one. Text and comment nodes have null
                    // Attributes and are skipped.
                    foreach (XmlNode node in xml.DocumentElement.ChildNodes)
                        if (node.Attributes != null && node.Attributes["id"] != null) resources[node.Attributes["id"].Value] = node.InnerText;
                }
                catch (Exception ex) { Logger.LogError("VCalendar localization " + locale + ": " + ex.Message); }
                HttpContext.Current.Items[ResourcesKeyPrefix + locale] = resources;
            }
            string text;
            return resources.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>The locale files (NNNN.Name.xml) in the Layouts folder, by name.</summary>
        public static ArrayList GetLocaleNames()
        {
            ArrayList names = new ArrayList();
            // Only names starting with a digit count, so colors.xml is left out.
            // "1033.English.xml" yields "1033.English", the form SetCurrentLocalization and
            // GetLocalizedString use.
            foreach (string file in Directory.GetFiles(HttpContext.Current.Server.MapPath(LayoutsFolderUrl), "*.xml"))
                if (char.IsDigit(Path.GetFileName(file)[0])) names.Add(Path.GetFileNameWithoutExtension(file));
            return names;
        }

        public static string GetImageUrl(Page page, string imageName)
        {
            return page.ResolveUrl(ImagesFolderUrl + imageName);
        }

        /// <summary>"rgb(r,g,b)" (the colour pickers' value) as an ARGB number.</summary>
        public static int ParseRgbToArgb(string rgb)
        {
            // Example: "RGB( 10, 20,30)" is lowercased and stripped to "10", " 20", "30".
            // int.Parse accepts the surrounding spaces. Fewer than three parts, or a value outside
            // 0–255, makes this method throw.
            string[] parts = rgb.Trim().ToLower().Replace("rgb(", "").Replace(")", "").Split(',');
            // The three-argument FromArgb sets alpha to 255, so rgb(255,255,255) becomes
            // 0xFFFFFFFF, which is -1.
            return Color.FromArgb(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])).ToArgb();
        }

        public static string ConvertRgbToHex(string rgb)
        {
            return ColorToHex(ParseRgbToArgb(rgb));
        }

        public static string ColorToHex(int value)
        {
            // Alpha is dropped and each channel becomes two lowercase hex digits, e.g. -1 gives
            // "#ffffff".
            Color color = Color.FromArgb(value);
            return string.Format("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
        }

        /// <summary>The colours the pickers offer (colors.xml in the Layouts folder).</summary>
        public static ArrayList GetColorsList()
        {
            ArrayList colors = new ArrayList();
            // Colours keep their order in the file. If loading fails, the error is logged and an
            // empty list is returned.
            try
            {
                XmlDocument xml = new XmlDocument { XmlResolver = null };
                xml.Load(HttpContext.Current.Server.MapPath(LayoutsFolderUrl + "colors.xml"));
                foreach (XmlNode node in xml.DocumentElement.ChildNodes)
                    if (node.Attributes != null && node.Attributes["value"] != null) colors.Add(node.Attributes["value"].Value);
            }
            catch (Exception ex) { Logger.LogError("VCalendar colors: " + ex.Message); }
            return colors;
        }

        public static string ColorChangeScript()
        {
            // Builds "#rrggbb" from three inputs that hold decimal numbers, and h pads one-digit
            // hex, e.g. 10 becomes "a" and then "0a". Errors from a missing element or a bad value
            // are swallowed, so the rest of the page script keeps running.
            return "function onColorChange(idDiv, idRed, idGreen, idBlue) { var d = document.getElementById(idDiv); " +
                "var h = function (id) { var v = parseInt(document.getElementById(id).value).toString(16); return v.length < 2 ? '0' + v : v; }; " +
                "try { d.style.backgroundColor = '#' + h(idRed) + h(idGreen) + h(idBlue); } catch (ex) { } }";
        }

        public static string SmallColorChangeScript()
        {
            return "function onSmallColorChange(idDiv, idHex) { try { document.getElementById(idDiv).style.backgroundColor = document.getElementById(idHex).value; } catch (ex) { } }";
        }

        public static string SmallColorDropDownChangeScript()
        {
            // Copies the chosen colour into the text box and the preview, then resets the
            // drop-down to its empty value, so choosing the same colour again is a new change.
            return "function onSmallColorDDChange(idDD, idTxt, idDiv) { var dd = document.getElementById(idDD); " +
                "try { document.getElementById(idTxt).value = dd.value; document.getElementById(idDiv).style.backgroundColor = dd.value; dd.value = ''; } catch (ex) { } }";
        }

        public static void SelectDropDownItem(ListControl control, object value)
        {
            // Clearing first means a null value, or one with no matching item, leaves nothing
            // selected rather than the old choice. It also prevents two selected items, which a
            // DropDownList refuses at render.
            control.ClearSelection();
            ListItem item = value == null ? null : control.Items.FindByValue(value.ToString());
            if (item != null) item.Selected = true;
        }

        public static void SelectRadioItem(RadioButtonList control, object value)
        {
            SelectDropDownItem(control, value);
        }

        public static void FillHourDropDowns(DropDownList start, DropDownList end)
        {
            start.Items.Clear();
            end.Items.Clear();
            // Adds hours 0–23, each valued by its hour number and labelled in the culture's short
            // time, e.g. value "13" shown as "1:00 PM" under en-US.
            for (int i = 0; i < 24; i++)
            {
                string text = DateTime.MinValue.AddHours(i).ToString("t", CultureInfo.CurrentCulture);
                start.Items.Add(new ListItem(text, i.ToString()));
                end.Items.Add(new ListItem(text, i.ToString()));
            }
        }

        public static string GetAssemblyFileVersion()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            // Prefers the file version attribute and falls back to the assembly version when the
            // attribute is absent.
            return attributes.Length > 0 ? ((AssemblyFileVersionAttribute)attributes[0]).Version : Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>The URL with these query values set (added, or replacing the same keys).</summary>
        public static string MergeQueryString(string url, System.Collections.Specialized.NameValueCollection newValues)
        {
            int question = url.IndexOf('?');
            // Setting the indexer replaces every value under that key, and ToString re-encodes the
            // collection as a query string. Example: "page.aspx?a=1&b=2" merged with b=5 gives
            // "page.aspx?a=1&b=5", and a URL without "?" just gains "?b=5".
            System.Collections.Specialized.NameValueCollection query = HttpUtility.ParseQueryString(question < 0 ? "" : url.Substring(question + 1));
            foreach (string key in newValues) query[key] = newValues[key];
            return (question < 0 ? url : url.Substring(0, question)) + "?" + query;
        }

        public static bool IsImageFile(string url)
        {
            // Compares case-insensitively, on the very end of the string only.
            string lower = url.ToLower();
            return lower.EndsWith(".png") || lower.EndsWith(".gif") || lower.EndsWith(".bmp") || lower.EndsWith(".jpg") || lower.EndsWith(".jpeg");
        }

        /// <summary>"9am - 10:30am"; with a format, both ends in that format (":00" dropped unless hideMinutes).</summary>
        public static string FormatTimeRange(DateTime start, DateTime end, bool hideMinutes, string format)
        {
            return FormatTime(start, hideMinutes, format) + " - " + FormatTime(end, hideMinutes, format);
        }

        private static string FormatTime(DateTime time, bool hideMinutes, string format)
        {
            // Counts any culture whose name contains "en" as English-style.
            bool english = CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0;
            // A format with an hour specifier wins outright and hideMinutes is then ignored. A
            // format without h or H is not used at all.
            if (!string.IsNullOrEmpty(format) && format.IndexOfAny(new[] { 'h', 'H' }) >= 0)
                return time.ToString(format, CultureInfo.CurrentCulture);
            // Traces under English: 9:00 with "h t" gives "9 A", then "9a"; 10:30 gives "10:30a";
            // 9:00 with hideMinutes gives "9:00a". Other cultures give "9" for 9:00 and their
            // short time for 10:30.
            string text = time.Minute == 0 && !hideMinutes
                ? (english ? time.ToString("h t", CultureInfo.CurrentCulture) : time.Hour.ToString())
                : (english ? time.ToString("h:mm t", CultureInfo.CurrentCulture) : time.ToString("t", CultureInfo.CurrentCulture));
            return text.Replace(" ", "").ToLower();
        }

        public static bool HasWebReadAccessByUrl(string siteUrl, Guid webId)
        {
            // Guid.Empty as the list id makes HasAccess check the web itself.
            return HasAccess(siteUrl, webId, Guid.Empty, SPBasePermissions.ViewPages);
        }

        public static bool HasListWriteAccessByUrl(string siteUrl, Guid webId, Guid listId)
        {
            return HasAccess(siteUrl, webId, listId, SPBasePermissions.AddListItems);
        }

        /// <summary>Whether the current user has the permission on the web (or its list) of the site at this URL.</summary>
        private static bool HasAccess(string siteUrl, Guid webId, Guid listId, SPBasePermissions permissions)
        {
            try
            {
                // SPSite opened without a user token checks the permission as the current user.
                // The site and web are disposed when the check ends.
                using (SPSite site = new SPSite(siteUrl))
                using (SPWeb web = site.OpenWeb(webId))
                    return listId == Guid.Empty ? web.DoesUserHavePermissions(permissions) : web.Lists[listId].DoesUserHavePermissions(permissions);
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad URL, a missing web or list, or no right to open the
                // site, is logged and counted as no access.
                Logger.LogError("VCalendar access check: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// The Calendar's error log, which its callers name Logger, ExceptionLogger, ErrorLog, LoggerController, ULSLogger,
    /// CalendarLogger, VcHelper, dbg, SPDiagnosticsHelper and TraceHandler (defined under none): writes to ULS.
    /// </summary>
    public static class Logger
    {
        public static void LogError(string message)
        {
            // A new category is built on each call, and every message is traced with id 0 at
            // Unexpected severity.
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Prirador Calendar", TraceSeverity.Unexpected, EventSeverity.Error),
                TraceSeverity.Unexpected, message);
        }
    }
}
