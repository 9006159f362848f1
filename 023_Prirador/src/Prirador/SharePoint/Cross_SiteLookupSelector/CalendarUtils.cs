/*
 * Static helpers for a SharePoint calendar and lookup UI. They select items in Web Forms list
 * controls, convert color strings between "rgb(r, g, b)", hex and ARGB integers, and build small
 * client scripts for color pickers. They also check the current user's rights on webs and lists,
 * and format time ranges, hour lists and query strings. Resource text and colors are read from XML
 * files under LayoutsPath and cached in HttpContext.Current.Items, so each file is parsed at most
 * once per request and reread on the next. SetCurrentLocalization must run earlier in the request
 * for GetCurrentLocalizedText to return anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Collections.Specialized;
using System.Drawing;
using System.Web;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    internal class CalendarUtils
    {
        /// <summary>
        /// Request-item key holding the resource file name chosen by SetCurrentLocalization and
        /// read back by GetCurrentLocalizedText.
        /// </summary>
        private const string CALENDAR_LOCALIZATION_KEY = "__CurrentCalendarLocalization";
        /// <summary>
        /// Prefix for the per-request cache of parsed resource dictionaries; the resource name is
        /// appended, so each XML file gets its own entry.
        /// </summary>
        private const string CALENDAR_RESOURCES_KEY = "__PriradorCalendarResources_";

        /// <summary>
        /// Virtual folder holding the resource XML files and colors.xml, turned into a disk path
        /// with MapPath before loading.
        /// </summary>
        internal const string LayoutsPath = "~/_layouts/Prirador.Calendar/";
        internal const string ImagesLayoutsPath = "~/_layouts/images/Prirador.Calendar/";

        /// <summary>
        /// Request-item key under which GetColorValues caches the values read from colors.xml.
        /// </summary>
        private const string COLORS_DATASOURCE_KEY = "__ColorsDataSource";

        /// <summary>
        /// Yields the shortest text between each start and end marker pair, left to right; for
        /// example "a[x]b[y]" with "[" and "]" yields "x" then "y". Both markers are escaped, so
        /// regex metacharacters match literally, and "." does not cross newlines. The regex runs
        /// only when the result is enumerated.
        /// </summary>
        internal static IEnumerable<string> MatchBetween(string sourceString, string startStr, string endStr)
        {
            Regex reg = new Regex(Regex.Escape(startStr) + "(.*?)" + Regex.Escape(endStr));

            foreach (Match match in reg.Matches(sourceString))
                yield return match.Groups[1].Value;
        }

        public static void SelectDropDownItem(DropDownList ddl, Object val)
        {
            // With no items there is nothing to select or clear.
            if (ddl.Items.Count == 0)
                return;

            // Unflags the current item first, so the control never ends up with two selected
            // items; if val is null or not found, nothing is left flagged.
            ListItem li = ddl.SelectedItem;
            if (li != null)
                li.Selected = false;

            if (val != null)
            {
                // Matching is by value string, so an int 5 selects the item whose value is "5".
                li = ddl.Items.FindByValue(val.ToString());
                if (li != null)
                    li.Selected = true;
            }
        }

        /// <summary>
        /// Same steps as SelectDropDownItem; an empty list needs no guard here because SelectedItem
        /// is then null and FindByValue finds nothing.
        /// </summary>
        public static void SelectRadioItem(RadioButtonList rbl, Object val)
        {
            ListItem li = rbl.SelectedItem;
            if (li != null)
                li.Selected = false;

            if (val != null)
            {
                li = rbl.Items.FindByValue(val.ToString());
                if (li != null)
                    li.Selected = true;
            }
        }

        public static void SelectListBoxItem(ListBox lb, Object val, bool clear)
        {
            if (lb.Items.Count == 0)
                return;

            // With clear false, val is added to whatever is already selected in a multi-select
            // list.
            if (clear)
                foreach (ListItem li in lb.Items)
                    if (li.Selected)
                        li.Selected = false;

            if (val != null)
            {
                ListItem li = lb.Items.FindByValue(val.ToString());
                if (li != null)
                    li.Selected = true;
            }
        }

        /// <summary>
        /// Parses a CSS "rgb(r, g, b)" string; Substring(4) skips the "rgb(" prefix. Example:
        /// "rgb(255, 0, 16)" gives "255", " 0" and " 16"; int.Parse accepts the surrounding spaces,
        /// and alpha is set to 255. Text without the commas or ")" throws from Substring, outside
        /// the try.
        /// </summary>
        public static int RgbToArgb(string hex) 
        {
            hex = hex.Trim().ToLower();

            string r = hex.Substring(4, hex.IndexOf(",") - 4);
            hex = hex.Substring(hex.IndexOf(",") + 1);

            string g = hex.Substring(0, hex.IndexOf(","));
            hex = hex.Substring(hex.IndexOf(",") + 1);

            string b = hex.Substring(0, hex.IndexOf(")"));

            // Returned when a part is not a number or lies outside 0..255, because Color.FromArgb
            // throws inside the try; Color.Empty.ToArgb() is 0.
            int res = Color.Empty.ToArgb();
            try
            {
                res = Color.FromArgb(int.Parse(r), int.Parse(g), int.Parse(b)).ToArgb();
            }
            catch
            { }

            return res;
        }

        /// <summary>
        /// Same parsing as RgbToArgb, producing "#RRGGBB" in upper case. Example: "rgb(255,0,16)"
        /// becomes "FF", "00" and "10", giving "#FF0010". byte.Parse rejects values over 255 or
        /// negative ones, and the result is then an empty string.
        /// </summary>
        public static string RgbToHex(string hex)
        {
            hex = hex.Trim().ToLower();

            string r = hex.Substring(4, hex.IndexOf(",") - 4);
            hex = hex.Substring(hex.IndexOf(",") + 1);

            string g = hex.Substring(0, hex.IndexOf(","));
            hex = hex.Substring(hex.IndexOf(",") + 1);

            string b = hex.Substring(0, hex.IndexOf(")"));

            string res = string.Empty;
            try
            {
                string rs = byte.Parse(r).ToString("X");
                string gs = byte.Parse(g).ToString("X");
                string bs = byte.Parse(b).ToString("X");

                // Single hex digits get a leading zero, so 0 becomes "00" and each part is always
                // two characters.
                res = string.Format("#{0}{1}{2}", rs.Length == 1 ? "0" + rs : rs, gs.Length == 1 ? "0" + gs : gs, bs.Length == 1 ? "0" + bs : bs);
            }
            catch
            { }

            return res;
        }

        /// <summary>
        /// Drops alpha and writes lower-case "#rrggbb"; for example, the int from
        /// HexToArgb("#0a0b0c") comes back as "#0a0b0c".
        /// </summary>
        internal static string ArgbToHex(int val)
        {
            string res = string.Empty;
            Color col = Color.FromArgb(val);
            res = string.Format("#{0}{1}{2}",
                        col.R.ToString("x").Length == 1 ? "0" + col.R.ToString("x") : col.R.ToString("x"),
                        col.G.ToString("x").Length == 1 ? "0" + col.G.ToString("x") : col.G.ToString("x"),
                        col.B.ToString("x").Length == 1 ? "0" + col.B.ToString("x") : col.B.ToString("x"));
            return res;
        }

        /// <summary>
        /// Accepts "rgb" or "rrggbb", with or without "#"; three digits are doubled, so "#abc"
        /// becomes "aabbcc". Any other length returns 0 (Color.Empty). Non-hex characters in
        /// six-character input make int.Parse throw FormatException, which this method does not
        /// catch.
        /// </summary>
        internal static int HexToArgb(string hex)
        {
            int res = Color.Empty.ToArgb();
            if (hex.StartsWith("#"))
                hex = hex.Substring(1);

            if (hex.Length == 3)
                hex = string.Format("{0}{0}{1}{1}{2}{2}", hex.Substring(0, 1), hex.Substring(1, 1), hex.Substring(2, 1));

            //RRGGBB
            if (hex.Length == 6)
            {
                string r = hex.Substring(0, 2);
                string g = hex.Substring(2, 2);
                string b = hex.Substring(4, 2);

                int rr = int.Parse(r, System.Globalization.NumberStyles.AllowHexSpecifier);
                int gg = int.Parse(g, System.Globalization.NumberStyles.AllowHexSpecifier);
                int bb = int.Parse(b, System.Globalization.NumberStyles.AllowHexSpecifier);

                // FromArgb with three parts sets alpha to 255, so "#ffffff" gives 0xFFFFFFFF,
                // which is -1 as an int.
                res = Color.FromArgb(rr, gg, bb).ToArgb();
            }

            return res;
        }

        /// <summary>
        /// Overwrites any earlier value for the rest of the request. Unlike the getter, this needs
        /// HttpContext.Current to be non-null.
        /// </summary>
        public static void SetCurrentLocalization(string locale)
        {
            if (HttpContext.Current.Items.Contains(CALENDAR_LOCALIZATION_KEY))
                HttpContext.Current.Items[CALENDAR_LOCALIZATION_KEY] = locale;
            else
                HttpContext.Current.Items.Add(CALENDAR_LOCALIZATION_KEY, locale);
        }

        /// <summary>
        /// Returns an empty string, not val, when there is no request or no localization set;
        /// GetResourceText instead falls back to val.
        /// </summary>
        public static string GetCurrentLocalizedText(string val)
        {
            if (HttpContext.Current == null)
                return string.Empty;

            string loc = string.Empty;
            if (HttpContext.Current.Items.Contains(CALENDAR_LOCALIZATION_KEY))
                loc = (string)HttpContext.Current.Items[CALENDAR_LOCALIZATION_KEY];

            if (string.IsNullOrEmpty(loc))
                return string.Empty;

            return GetResourceText(HttpContext.Current.Server, loc, val);
        }

        /// <summary>
        /// xmlName is the resource file name without ".xml"; the page's Server maps the path.
        /// </summary>
        public static string LocalizeForPage(Page page, string xmlName, string val)
        {
            return GetResourceText(page.Server, xmlName, val);
        }

        /// <summary>
        /// Maps each child element's id attribute to its inner text and caches the dictionary per
        /// request under the prefix plus xmlName; an unknown key returns val itself. Any failure,
        /// such as a missing file, a child without an id, or a duplicate id that makes
        /// Dictionary.Add throw, also returns val. Nothing is cached in that case, so the next call
        /// reads the file again. The cache uses HttpContext.Current even though server is passed
        /// in, so a current request is required.
        /// </summary>
        public static string GetResourceText(HttpServerUtility server, string xmlName, string val)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            
            if (HttpContext.Current.Items.Contains(CALENDAR_RESOURCES_KEY + xmlName))
                d = (Dictionary<string, string>)HttpContext.Current.Items[CALENDAR_RESOURCES_KEY + xmlName];
            else
                try
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    // With no resolver, the document does not fetch external resources such as
                    // DTDs or external entities while loading.
                    doc.XmlResolver = null;
                    doc.Load(server.MapPath(LayoutsPath + xmlName + ".xml"));

                    // Attributes is null for non-element nodes such as comments and text, which
                    // are skipped. An element with no id attribute throws here, and the catch then
                    // returns val.
                    foreach (System.Xml.XmlNode n in doc.DocumentElement.ChildNodes)
                        if (n.Attributes != null)
                            d.Add(n.Attributes["id"].Value, n.InnerText);

                    // The cache entry is added only after the whole file has parsed.
                    HttpContext.Current.Items.Add(CALENDAR_RESOURCES_KEY + xmlName, d);
                }
                catch
                {
                    return val;
                }

            if (d.ContainsKey(val))
                return d[val];

            return val;
        }

        /// <summary>
        /// The script reads three decimal inputs and paints the div; for example, red "255", green
        /// "0" and blue "8" give "#ff0008", with single hex digits padded.
        /// </summary>
        internal static string GetOnColorChangeScript()
        {
            return @"
function onColorChange(idDiv, idRed, idGreen, idBlue) {
		var obj = document.getElementById(idDiv);
		var objR = document.getElementById(idRed);
		var objG = document.getElementById(idGreen);
		var objB = document.getElementById(idBlue);
		if (obj && objR && objG && objB) {
			try {
				var hexR = parseInt(objR.value).toString(16);
				hexR = (hexR.length < 2) ? '0' + hexR : hexR;
				var hexG = parseInt(objG.value).toString(16);
				hexG = (hexG.length < 2) ? '0' + hexG : hexG;
				var hexB = parseInt(objB.value).toString(16);
				hexB = (hexB.length < 2) ? '0' + hexB : hexB;
				obj.style.backgroundColor = '#' + hexR + hexG + hexB;
			}
			catch (ex) { ; }
		};
	}
";
        }

        /// <summary>
        /// The script copies the text box value straight into the div's background color, so any
        /// CSS color text works.
        /// </summary>
        internal static string GetOnSmallColorChangeScript()
        {
            return @"
function onSmallColorChange(idDiv, idHex) {
		var obj = document.getElementById(idDiv);
		var objHex = document.getElementById(idHex);
		if (obj && objHex) {
			try {
				obj.style.backgroundColor = objHex.value;
			}
			catch (ex) { ; }
		}
	}
";
        }

        /// <summary>
        /// The script copies the dropdown's value into the text box and the div, then sets the
        /// dropdown back to an empty value.
        /// </summary>
        internal static string GetOnSmallColorDDChangeScript()
        {
            return @"
function onSmallColorDDChange(idDD, idTxt, idDiv) {
		var obj = document.getElementById(idTxt);
		var objDD = document.getElementById(idDD);
		var objDiv = document.getElementById(idDiv);
		if (obj && objDD && objDiv) {
			try {
				obj.value = objDD.value;
				objDiv.style.backgroundColor = objDD.value;
				objDD.value = '';
			}
			catch (ex) { ; }
		}
	}
";
        }

        /// <summary>
        /// Checks ViewListItems on the web despite the local's name, and returns false for
        /// anonymous users. The elevated block opens its own SPSite and SPWeb by ID, disposes them
        /// through using, and tests the current user's login, not the elevated account. Exceptions
        /// from opening the web are not caught.
        /// </summary>
        internal static bool HasWebPermission(Guid webId)
        {
            bool write = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite s = new SPSite(SPContext.Current.Site.ID))
                    using (SPWeb w = s.OpenWeb(webId))
                        if (w.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                            write = true;
                });

            return write;
        }

        /// <summary>
        /// Same pattern as HasWebPermission, but tests ViewListItems on one list of the web.
        /// </summary>
        internal static bool HasListPermission(Guid webId, Guid listId)
        {
            bool write = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite s = new SPSite(SPContext.Current.Site.ID))
                    using (SPWeb w = s.OpenWeb(webId))
                    {
                        SPList l = w.Lists.GetList(listId, false);
                        if (l.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                            write = true;
                    }
                });

            return write;
        }

        /// <summary>
        /// Same as HasListPermission, but requires AddListItems instead of ViewListItems.
        /// </summary>
        internal static bool HasListWritePermission(Guid webId, Guid listId)
        {
            bool write = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite s = new SPSite(SPContext.Current.Site.ID))
                    using (SPWeb w = s.OpenWeb(webId))
                    {
                        SPList l = w.Lists.GetList(listId, false);
                        if (l.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.AddListItems))
                            write = true;
                    }
                });

            return write;
        }

        /// <summary>
        /// Case-insensitive extension test; "Photo.JPEG" is true and "a.tiff" is false.
        /// </summary>
        internal static bool IsImageFile(string name)
        {
            bool retval = false;
            if ((name.ToLower().EndsWith(".png")) ||
                (name.ToLower().EndsWith(".gif")) ||
                (name.ToLower().EndsWith(".bmp")) ||
                (name.ToLower().EndsWith(".jpg")) ||
                (name.ToLower().EndsWith(".jpeg")))
                retval = true;

            return retval;
        }

        /// <summary>
        /// Lists names, with only the last extension removed, of XML files in LayoutsPath whose
        /// root element is "resources" in any case; these are the xmlName values GetResourceText
        /// accepts. For example, "cal.en.xml" yields "cal.en". Nothing is cached, and malformed XML
        /// throws, since there is no catch.
        /// </summary>
        internal static System.Collections.ArrayList GetResourceNames()
        {
            System.Collections.ArrayList al = new System.Collections.ArrayList();
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(HttpContext.Current.Server.MapPath(LayoutsPath));
            System.Xml.XmlDocument doc;

            foreach (System.IO.FileInfo fi in di.GetFiles("*.xml"))
            {
                doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fi.FullName);

                if (doc.DocumentElement.Name.ToLower() == "resources")
                    al.Add(fi.Name.Substring(0, fi.Name.LastIndexOf(".")));
            }

            return al;
        }

        /// <summary>
        /// Returns the value attribute of each child of colors.xml's root, cached per request, or
        /// an empty list when there is no request. A child without a value attribute, including a
        /// comment node, stops the load with the values read so far, and nothing is cached. Callers
        /// get the cached instance, so changing it affects later calls in the same request.
        /// </summary>
        internal static System.Collections.ArrayList GetColorValues()
        {
            System.Collections.ArrayList al = new System.Collections.ArrayList();

            if (HttpContext.Current == null)
                return al;

            if (HttpContext.Current.Items.Contains(COLORS_DATASOURCE_KEY))
                al = (System.Collections.ArrayList)HttpContext.Current.Items[COLORS_DATASOURCE_KEY];
            else
                try
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(HttpContext.Current.Server.MapPath(LayoutsPath + "colors.xml"));

                    foreach (System.Xml.XmlNode n in doc.DocumentElement.ChildNodes)
                        al.Add(n.Attributes["value"].Value);

                    HttpContext.Current.Items.Add(COLORS_DATASOURCE_KEY, al);
                }
                catch { ; }

            return al;
        }

        internal static string ResolveImageUrl(Page page, string val)
        {
            // ResolveUrl turns the "~/" path into one usable from this page, for example for
            // "x.png" in the images folder.
            return page.ResolveUrl(CalendarUtils.ImagesLayoutsPath + val);
        }

        /// <summary>
        /// Fills both lists with 24 items whose values are "0" to "23". If the culture's full
        /// date-time text for the hour contains "am" or "pm", labels use "h tt" (hour 13 becomes "1
        /// PM" in en-US); otherwise they show the bare hour, such as "13".
        /// </summary>
        internal static void FillHourDropDowns(DropDownList dropStart, DropDownList dropEnd)
        {
            dropStart.Items.Clear();
            dropEnd.Items.Clear();

            for (int i = 0; i < 24; i++)
            {
                // MinValue serves only as a zero base, so the added hours give the times 0:00 to
                // 23:00.
                DateTime d = DateTime.MinValue;
                d = d.AddHours(i);

                string label = d.ToString(System.Globalization.CultureInfo.CurrentCulture);
                string str  = "";
                if ((label.ToLower().IndexOf("am") >= 0) || (label.ToLower().IndexOf("pm") >= 0))
                    str = d.ToString("h tt", System.Globalization.CultureInfo.CurrentCulture);
                else
                    str = d.Hour.ToString();
                                
                dropStart.Items.Add(new ListItem(str, i.ToString()));
                dropEnd.Items.Add(new ListItem(str, i.ToString()));
            }
        }

		/// <summary>
		/// Builds "PriradorLastView_" plus the login name, or "PriradorLastView_null" for anonymous
		/// users.
		/// </summary>
		private static string GetUserlastViewKey()
        {
            string k = string.Empty;
            k = string.Format("{0}_{1}",

           "PriradorLastView",

             SPContext.Current.Web.CurrentUser == null ? "null" : SPContext.Current.Web.CurrentUser.LoginName
             );
            return k;
        }

        internal static SPListCollection GetWebLists(string webId)
        {
            // new Guid throws FormatException when webId is not a valid GUID string.
            return GetWebListsById(new Guid(webId));
        }

        /// <summary>
        /// Returns null for anonymous users, for users without ViewListItems, or when the web
        /// cannot be read.
        /// </summary>
        internal static SPListCollection GetWebListsById(Guid webId)
        {
            SPListCollection lc = null;
            bool canView = false;
            // Only the permission test is elevated and wrapped in try. The elevated web is
            // disposed when the block ends, so the returned lists are taken from the current
            // context's site, with the user's own rights.
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite s = new SPSite(SPContext.Current.Site.ID))
                    using (SPWeb w = s.AllWebs[webId])
                        try
                        {
                            if (w.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                canView = true;
                        }
                        catch
                        {
                        }
                });
            if (canView)
                lc = SPContext.Current.Site.AllWebs[webId].Lists;

            return lc;
        }

        /// <summary>
        /// Formats each end separately, removes its spaces, joins them with " - ", then deletes
        /// every capital "A" and lower-cases the result. Example for an English culture with no
        /// hourFormat and showMinutes false: 9:00 to 17:30 gives "9A" and "5:30P", then "9 -
        /// 5:30P", and finally "9 - 5:30p". AM marks are dropped and PM becomes "p".
        /// </summary>
        public static string FormatTimeRange(DateTime start, DateTime end, bool showMinutes, string hourFormat)
        {
            string retVal = string.Empty;

            // The first else belongs to the showMinutes test and the last else to this minute
            // test, so any start off the hour uses the minutes branch. "English" means a culture
            // name containing "en".
            if (start.Minute == 0)
                if (!showMinutes)
                {
                    retVal += (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0) ? start.ToString("h t", System.Globalization.CultureInfo.CurrentCulture) : start.Hour.ToString();

                    // A non-empty hourFormat replaces the culture-based text and is applied with
                    // the current culture.
                    if (!string.IsNullOrEmpty(hourFormat))
                    {
                        retVal = start.ToString(hourFormat);

                        // On the hour, trailing zero minutes are cut. For example, "HH:mm" at
                        // 14:00 gives "14:00", which becomes "14". A format that begins with "mm"
                        // gives index 0 and is left as it is.
                        if (hourFormat.IndexOf(":mm") > 0)
                            retVal = retVal.Remove(retVal.LastIndexOf(":00"), 3);
                        else if (hourFormat.IndexOf("mm") > 0)
                            retVal = retVal.Remove(retVal.LastIndexOf("00"), 2);
                    }
                }
                else
                {
                    retVal += (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0) ? start.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : start.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

                    if (!string.IsNullOrEmpty(hourFormat))
                        retVal = start.ToString(hourFormat);
                }
            else
            {
                retVal += (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0) ? start.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : start.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

                if (!string.IsNullOrEmpty(hourFormat))
                    retVal = start.ToString(hourFormat);
            }

            // Removing spaces turns "9 A" into "9A", so the later "A" removal leaves "9".
            retVal = retVal.Replace(" ", "");
            retVal += " - ";

            string retVal2 = string.Empty;
            // The end time follows exactly the same rules as the start.
            if (end.Minute == 0)
                if (!showMinutes)
                {
                    retVal2 += (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0) ? end.ToString("h t", System.Globalization.CultureInfo.CurrentCulture) : end.Hour.ToString();

                    if (!string.IsNullOrEmpty(hourFormat))
                    {
                        retVal2 = end.ToString(hourFormat);

                        if (hourFormat.IndexOf(":mm") > 0)
                            retVal2 = retVal2.Remove(retVal2.LastIndexOf(":00"), 3);
                        else if (hourFormat.IndexOf("mm") > 0)
                            retVal2 = retVal2.Remove(retVal2.LastIndexOf("00"), 2);
                    }
                }
                else
                {
                    retVal2 += (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0) ? end.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : end.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

                    if (!string.IsNullOrEmpty(hourFormat))
                        retVal2 = end.ToString(hourFormat);
                }
            else
            {
                retVal2 += (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0) ? end.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : end.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

                if (!string.IsNullOrEmpty(hourFormat))
                    retVal2 = end.ToString(hourFormat);
            }

            retVal2 = retVal2.Replace(" ", "");
            retVal += retVal2;

            // Runs on the joined text, so it also removes capital "A" from any text produced by
            // hourFormat, such as month names.
            retVal = retVal.Replace("A","");
            retVal = retVal.ToLower();
            return retVal;
        }

        /// <summary>
        /// Splits any existing query into a collection and strips it from url. Each key in coll
        /// then replaces its old value, or is removed when the new value is null or empty. The URL
        /// is rebuilt with "?" before the first pair and "&amp;" after that. Example:
        /// "p.aspx?a=1&amp;b=2" with b="" and c="3" gives "p.aspx?a=1&amp;c=3". Values are not
        /// encoded here.
        /// </summary>
        public static string AppendQueryString(string url, NameValueCollection coll)
        {
            NameValueCollection col = new NameValueCollection();

            if (url.Contains("?"))
            {
                string qstring = url.Substring(url.IndexOf("?") + 1);
                url = url.Substring(0, url.IndexOf("?"));
                string[] pairs = qstring.Split('&');
                foreach (string s in pairs)
                {
                    // A pair with no "=" is kept with an empty value, and only the text up to a
                    // second "=" is kept as the value.
                    string[] p = s.Split('=');
                    if (p.Length > 1)
                        col.Add(p[0], p[1]);
                    else
                        col.Add(p[0], string.Empty);
                }
            }

            if (coll != null)
                foreach (string key in coll)
                {
                    col.Remove(key);
                    if (!string.IsNullOrEmpty(coll[key]))
                        col.Add(key, coll[key]);
                }

            // Each key is written once; NameValueCollection joins repeated keys with commas, so
            // "x=1&x=2" is written back as "x=1,2".
            foreach (string key in col)
                if (url.Contains("?"))
                    url = url + "&" + key + "=" + col[key];
                else
                    url = url + "?" + key + "=" + col[key];

            return url;
        }

        public static void SortListItems(ListControl ddl)
        {
            // The same ListItem objects are added back, so their Selected flags and values survive
            // the sort. The ordering is CompareTo on Text, which follows the current culture.
            List<ListItem> items = ddl.Items.Cast<ListItem>().ToList();
            items.Sort((a, b) => { return a.Text.CompareTo(b.Text); });
            ddl.Items.Clear();
            ddl.Items.AddRange(items.ToArray());
        }

        internal static ListItem SelectItem(ListControl ddl, string val, TextValueEnum option)
        {
            ListItem l = null;
            if (option == TextValueEnum.Value)
                l = ddl.Items.FindByValue(val);
            else
                l = ddl.Items.FindByText(val);

            if (l != null)
            {
                // Selection is cleared only when a match exists, so a miss leaves the current
                // selection unchanged and returns null.
                ddl.ClearSelection();
                l.Selected = true;
            }

            return l;
        }       
        /// <summary>
        /// First lookup by value,
        /// if not found - by text
        /// </summary>
        internal static ListItem FindItem(ListItemCollection itemsCollection, string val, string text)
        {
            ListItem item = null;
            // A null val skips the value lookup, and when both are null the result is null.
            if (val != null)
                item = itemsCollection.FindByValue(val);

            if (item == null && text != null)
                item = itemsCollection.FindByText(text);

            return item;
        }
    }
}
