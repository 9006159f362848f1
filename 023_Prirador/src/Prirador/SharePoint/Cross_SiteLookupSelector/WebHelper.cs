/*
 * Static helpers for ASP.NET and SharePoint pages: selecting and sorting list-control items,
 * converting colors between "rgb(r, g, b)", hex and ARGB integers, reading localized strings and a
 * color palette from XML files under the layouts folder, returning client-side color-preview
 * scripts, checking a user's rights on another web or list, and formatting time ranges and query
 * strings. Per-request state lives in HttpContext.Current.Items. The chosen localization is stored
 * there, and so is each parsed resource dictionary or palette, so a file that parses successfully
 * is read at most once per request. AddCurrentLocalizationToContext must run earlier in the
 * request, or the one-argument GetResourceString returns an empty string.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using System.Collections.Specialized;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    /// <summary>
    /// Helper class that exposes all of the utility methods for Prirador Calendar
    /// </summary>
    internal class WebHelper
    {
        #region Prirador resources

        /// <summary>
        /// Items key holding the localization name chosen for the current request; written by
        /// AddCurrentLocalizationToContext and read by GetResourceString(id).
        /// </summary>
        private const string currentLocalizationKey = "__CurrentCalendarLocalization";
        /// <summary>
        /// Prefix of the Items key for a parsed resource dictionary; the localization name is
        /// appended, so each language is cached separately within a request.
        /// </summary>
        private const string priradorResourcesKey = "__PriradorCalendarResources_";

        /// <summary>
        /// Localization language files path
        /// </summary>
        internal const string LayoutsFolderPathKey = "~/_layouts/Prirador.Calendar/";

        /// <summary>
        /// Prirador images folder path
        /// </summary>
        internal const string ImagesFolderPathKey = "~/_layouts/images/Prirador.Calendar/";

        

        #endregion

        #region drop downs explicit selection


        /// <summary>
        /// Explicitly select an item in a SELECT
        /// </summary>
        /// <param name="list">List object to apply action to</param>
        /// <param name="val">Value to select</param>
        public static void SelectListItem(DropDownList list, object val)
        {
            if (list.Items.Count == 0)
                return;

            // Clearing the old item first keeps at most one item marked selected; if val matches
            // nothing, no item stays marked and the DropDownList falls back to showing its first
            // item.
            ListItem itm = list.SelectedItem;
            if (itm != null)
                itm.Selected = false;

            if (val != null)
            {
                // Matching is on item Value against val.ToString(), so an int 5 matches the value
                // "5".
                itm = list.Items.FindByValue(val.ToString());
                if (itm != null)
                    itm.Selected = true;
            }
        }

        /// <summary>
        /// Explicitly select an item in a SELECT
        /// </summary>
        /// <param name="list">List object to apply action to</param>
        /// <param name="val">Value to select</param>
        public static void SelectListItem(RadioButtonList list, object val)
        {
            // Unlike the DropDownList overload there is no empty check; with no items both
            // SelectedItem and FindByValue give null and nothing changes.
            ListItem itm = list.SelectedItem;
            if (itm != null)
                itm.Selected = false;

            if (val != null)
            {
                itm = list.Items.FindByValue(val.ToString());
                if (itm != null)
                    itm.Selected = true;
            }
        }

        /// <summary>
        /// Explicitly select an item in a SELECT
        /// </summary>
        /// <param name="list">List object to apply action to</param>
        /// <param name="val">Value to select</param>
        public static void SelectListItem(ListBox list, object val, bool clearSelection)
        {
            if (list.Items.Count == 0)
                return;
            // A ListBox can hold several selected items; with clearSelection false the match is
            // added to the existing selection instead of replacing it.
            if (clearSelection)
            {
                foreach (ListItem itmSel in list.Items)
                {
                    if (itmSel.Selected)
                        itmSel.Selected = false;
                }
            }

            if (val != null)
            {
                ListItem itm = list.Items.FindByValue(val.ToString());
                if (itm != null)
                    itm.Selected = true;
            }
        }
        #endregion

        #region Colors

        /// <summary>
        /// Converts RGB(r, g, b) color value to current Color value
        /// </summary>
        /// <param name="color">RGB(r, g, b) view value</param>
        /// <returns>Integer of ARGB value</returns>
        public static int ColorFromRGBString(string color)
        {
            // Expects the form "rgb(r, g, b)": after lowering, the first four characters are
            // skipped and the three parts are cut at the commas and the closing parenthesis.
            // Example: "RGB(255, 0, 10)" gives "255", " 0" and " 10"; int.Parse accepts the
            // leading spaces.
            color = color.Trim().ToLower();
            string red = color.Substring(4, color.IndexOf(",") - 4);
            color = color.Substring(color.IndexOf(",") + 1);
            string green = color.Substring(0, color.IndexOf(","));
            color = color.Substring(color.IndexOf(",") + 1);
            string blue = color.Substring(0, color.IndexOf(")"));
            // The fallback is the ARGB value of Color.Empty, returned when a part is not a number
            // or lies outside 0..255, since FromArgb throws for those. Text without the commas or
            // parenthesis fails earlier, in the Substring calls outside the try, and the exception
            // reaches the caller.
            int retVal = System.Drawing.Color.Empty.ToArgb();
            try
            {
                // FromArgb with three arguments sets alpha to 255, so "rgb(255, 0, 10)" returns
                // 0xFFFF000A, which is -65526 as an int.
                retVal = System.Drawing.Color.FromArgb(int.Parse(red), int.Parse(green), int.Parse(blue)).ToArgb();
            }
            catch { }

            return retVal;
        }

        /// <summary>
        /// Converts RGB(r, g, b) color value to HEX view value
        /// </summary>
        /// <param name="color">RGB(r, g, b) view value</param>
        /// <returns>String of Hexadecimal value</returns>
        public static string HexColorFromRGBString(string color)
        {
            // Same "rgb(r, g, b)" slicing as ColorFromRGBString, with the same exceptions for text
            // that lacks the separators.
            color = color.Trim().ToLower();
            string red = color.Substring(4, color.IndexOf(",") - 4);
            color = color.Substring(color.IndexOf(",") + 1);
            string green = color.Substring(0, color.IndexOf(","));
            color = color.Substring(color.IndexOf(",") + 1);
            string blue = color.Substring(0, color.IndexOf(")"));
            string retVal = string.Empty;
            try
            {
                // byte.Parse limits each part to 0..255; anything else is caught and the method
                // returns an empty string.
                byte br = byte.Parse(red);
                string hr = br.ToString("X");

                byte bg = byte.Parse(green);
                string hg = bg.ToString("X");

                string hb = byte.Parse(blue).ToString("X");

                // ToString("X") gives one digit for values below 16, so a zero is prefixed; 255,
                // 0, 10 become "FF", "00", "0A", giving "#FF000A" in upper case.
                retVal = string.Format("#{0}{1}{2}",
                    (hr.Length == 1 ? "0" + hr : hr),
                    (hg.Length == 1 ? "0" + hg : hg),
                    (hb.Length == 1 ? "0" + hb : hb)
                );
            }
            catch { }

            return retVal;
        }

        /// <summary>
        /// Drops the alpha byte and writes each channel as two lower-case hex digits;
        /// Color.FromArgb(255, 0, 10).ToArgb() gives "#ff000a". ArgbColorFromHex turns that back
        /// into the same opaque color.
        /// </summary>
        internal static string ArgbColorToHex(int argb)
        {
            string retVal = string.Empty;
            Color color = Color.FromArgb(argb);
            retVal = string.Format("#{0}{1}{2}", (color.R.ToString("x").Length == 1 ? "0" + color.R.ToString("x") : color.R.ToString("x")), (color.G.ToString("x").Length == 1 ? "0" + color.G.ToString("x") : color.G.ToString("x")), (color.B.ToString("x").Length == 1 ? "0" + color.B.ToString("x") : color.B.ToString("x")));
            return retVal;


        }
        internal static int ArgbColorFromHex(string hex)
        {
            int retVal = Color.Empty.ToArgb();
            // The leading "#" is optional.
            if (hex.StartsWith("#"))
                hex = hex.Substring(1);
            //handle #fff

            if (hex.Length == 3)
            {
                // Three-digit shorthand doubles each digit, so "abc" becomes "aabbcc", which
                // parses to 170, 187, 204.
                hex = string.Format("{0}{0}{1}{1}{2}{2}",
                    hex.Substring(0, 1),
                    hex.Substring(1, 1),
                    hex.Substring(2, 1));
            }
            // Any length other than 3 or 6 once the "#" is stripped returns Color.Empty's value;
            // characters that are not hex digits make int.Parse throw a FormatException to the
            // caller.
            if (hex.Length == 6)
            {
                //handle #ffffff
                string smallR = hex.Substring(0, 2);
                string smallG = hex.Substring(2, 2);
                string smallB = hex.Substring(4, 2);

                // AllowHexSpecifier parses the pair as hex without a "0x" prefix, so "ff" gives
                // 255.
                int intR = int.Parse(smallR, System.Globalization.NumberStyles.AllowHexSpecifier);
                int intG = int.Parse(smallG, System.Globalization.NumberStyles.AllowHexSpecifier);
                int intB = int.Parse(smallB, System.Globalization.NumberStyles.AllowHexSpecifier);

                retVal = Color.FromArgb(intR, intG, intB).ToArgb();
            }
            return retVal;
        }
        #endregion

        #region Localization

        /// <summary>
        /// Requires HttpContext.Current; a later call in the same request replaces the earlier
        /// value.
        /// </summary>
        public static void AddCurrentLocalizationToContext(string localization)
        {
            if (HttpContext.Current.Items.Contains(currentLocalizationKey))
                HttpContext.Current.Items[currentLocalizationKey] = localization;
            else
                HttpContext.Current.Items.Add(currentLocalizationKey, localization);
        }

        /// <summary>
        /// Gets the resource string from current localization and with specified ID
        /// </summary>
        /// <param name="id">String Object that will be the resource ID</param>
        /// <returns>string of localization or the ID if localization id not found. Empty on wrong localization keys</returns>
        public static string GetResourceString(string id)
        {
            // Outside a request, or before a localization was stored for it, the result is an
            // empty string rather than the id.
            if (HttpContext.Current == null)
                return string.Empty;
            string currentLocalization = string.Empty;
            if (HttpContext.Current.Items.Contains(currentLocalizationKey))
                currentLocalization = (string)HttpContext.Current.Items[currentLocalizationKey];

            if (string.IsNullOrEmpty(currentLocalization))
                return string.Empty;

            // Delegates to the HttpServerUtility overload, which loads or reuses the dictionary
            // for this localization.
            return GetResourceString(HttpContext.Current.Server, currentLocalization, id);
        }

        /// <summary>
        /// Gets resource string fom the specified localization and with specified ID
        /// </summary>
        /// <param name="pageInstance">The references to the current page</param>
        /// <param name="localization">String of localization to be applied</param>
        /// <param name="id">ID of the resource string</param>
        /// <returns>string of localization or the ID if localization id not found</returns>
        public static string GetResourceString(Page pageInstance, string localization, string id)
        {
            // Only the page's Server is taken from the page; the lookup still relies on
            // HttpContext.Current for caching.
            return GetResourceString(pageInstance.Server, localization, id);
        }

        /// <summary>
        /// Resolves id from "~/_layouts/Prirador.Calendar/{localization}.xml", where each child of
        /// the root element that has attributes maps its "id" attribute to its inner text. The
        /// parsed dictionary is cached in HttpContext.Current.Items, so a current context must
        /// exist even though the server object is passed in. An id not found in the dictionary is
        /// returned unchanged.
        /// </summary>
        public static string GetResourceString(HttpServerUtility serverInstance, string localization, string id)
        {
            Dictionary<string, string> localizationStringsCollection = new Dictionary<string, string>();
            if (HttpContext.Current.Items.Contains(priradorResourcesKey + localization))
            {
                localizationStringsCollection = (Dictionary<string, string>)HttpContext.Current.Items[priradorResourcesKey + localization];
            }
            else
            {
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                // A null XmlResolver stops the loader from resolving external references such as
                // DTDs or external entities.
                document.XmlResolver = null;
                try
                {
                    document.Load(serverInstance.MapPath(LayoutsFolderPathKey + localization + ".xml"));
                    foreach (System.Xml.XmlNode node in document.DocumentElement.ChildNodes)
                    {
                        // Text and comment nodes have null Attributes and are skipped; an element
                        // without an "id" attribute, or a repeated id, throws inside the try.
                        if (node.Attributes != null)
                            localizationStringsCollection.Add(node.Attributes["id"].Value, node.InnerText);
                    }
                    // Stored only after the whole file parsed, so a failed load is not cached and
                    // is attempted again on the next call.
                    HttpContext.Current.Items.Add(priradorResourcesKey + localization, localizationStringsCollection);
                }
                catch
                {
                    // Any failure (missing file, malformed XML, missing or duplicate ids) returns
                    // the id itself, so the caller sees the key instead of text.
                    return id;
                }

            }
            if (localizationStringsCollection.ContainsKey(id))
                return localizationStringsCollection[id];
            else
                return id;
        }
        #endregion

        #region Colorpicker

        /// <summary>
        /// Returns the source of a JavaScript function onColorChange that reads three inputs
        /// holding decimal channel values, turns each into at least two hex digits and sets the
        /// div's background; inputs 255, 0, 10 give "#ff000a". If any of the four elements is
        /// missing nothing happens, and script errors are swallowed.
        /// </summary>
        internal static string GetColorChangeScriptString()
        {
            string retVal = @"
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
            return retVal;
        }

        /// <summary>
        /// onSmallColorChange copies the hex input's text straight into the div's background color,
        /// so the input must hold a CSS color such as "#ff000a".
        /// </summary>
        internal static string GetSmallColorChangeScriptString()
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
        /// onSmallColorDDChange copies the dropdown's value into the text box and the div's
        /// background, then sets the dropdown value back to ''.
        /// </summary>
        internal static string GetSmallColorDDChangeScriptString()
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
        #endregion

        #region View rights

        /// <summary>
        /// Checks current user's rights to view all the items in the web
        /// </summary>
        /// <param name="webUid">ID of the web to be processed</param>
        /// <returns>true if can view all items in the web, false on absence of right</returns>
        internal static bool CanViewListItem(Guid webUid)
        {
            // Stays false when there is no current user, so anonymous visitors get false without
            // any web being opened.
            bool retVal = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Inside RunWithElevatedPrivileges a new SPSite opened by ID carries elevated
                    // rights, so the target web can be opened even when the current user could not
                    // open it; the check below still asks about the current user's login name. The
                    // using blocks dispose the site and web opened here.
                    using (SPSite webSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb childWeb = webSite.OpenWeb(webUid))
                        {
                            // ViewListItems is checked on the whole web, not on a single list.
                            if (childWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                retVal = true;
                        }
                    }
                });

            return retVal;
        }

        /// <summary>
        /// Checks current user's rights to view the selected list's items
        /// </summary>
        /// <param name="webUid">ID of the web to be searched in</param>
        /// <param name="listUid">ID of the list to be processed</param>
        /// <returns>true if can view all items in the list, false on absence of right</returns>
        internal static bool CanViewListItem(Guid webUid, Guid listUid)
        {
            bool retVal = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite webSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb childWeb = webSite.OpenWeb(webUid))
                        {
                            // The check runs against the list's own permissions, which can differ
                            // from the web's when the list has unique permissions.
                            SPList list = childWeb.Lists.GetList(listUid, false);

                            if (list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                                retVal = true;
                        }
                    }
                });

            return retVal;
        }
        internal static bool CanModifyListItem(Guid webUid, Guid listUid)
        {
            bool retVal = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite webSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb childWeb = webSite.OpenWeb(webUid))
                        {
                            SPList list = childWeb.Lists.GetList(listUid, false);

                            // Same as the view check above, but asks for EditListItems on the
                            // list.
                            if (list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.EditListItems))
                                retVal = true;
                        }
                    }
                });

            return retVal;
        }
        #endregion

        /// <summary>
        /// Check wether the fileName is a picture
        /// </summary>
        /// <param name="fileName">Filename to be checked</param>
        /// <returns>true if file is a picture and false otherwise</returns>
        internal static bool FileIsPicture(string fileName)
        {
            bool retVal = false;
            // Case-insensitive extension test; only png, gif, bmp, jpg and jpeg count, so
            // "photo.JPEG" returns true.
            if (fileName.ToLower().EndsWith(".png") ||
                fileName.ToLower().EndsWith(".gif") ||
                fileName.ToLower().EndsWith(".bmp") ||
                fileName.ToLower().EndsWith(".jpg") ||
                fileName.ToLower().EndsWith(".jpeg"))
                retVal = true;
            return retVal;
        }

        /// <summary>
        /// Retrieves the data source for the resource
        /// </summary>
        /// <returns>ArrayList of string of shortnames which have files in _layouts/Prirador.Calendar/ folder</returns>
        internal static ArrayList GetResouceSource()
        {
            ArrayList retVal = new ArrayList();
            // Each *.xml file in the layouts folder whose root element is named "resources" (any
            // case) contributes its name without extension, so "name.xml" adds "name", the form
            // GetResourceString takes as a localization. There is no exception handling: one
            // unreadable or malformed XML file throws to the caller.
            System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(HttpContext.Current.Server.MapPath(LayoutsFolderPathKey));
            foreach (System.IO.FileInfo file in dInfo.GetFiles("*.xml"))
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file.FullName);
                if (doc.DocumentElement.Name.ToLower() == "resources")
                    retVal.Add(file.Name.Substring(0, file.Name.LastIndexOf(".")));
            }
            return retVal;
        }
        /// <summary>
        /// Items key for the palette cached by GetColorsSource within a request.
        /// </summary>
        private const string colorsSourceKey = "__ColorsDataSource";
        /// <summary>
        /// Reads the "value" attribute of each child of the root of colors.xml in the layouts
        /// folder and caches the list for the request; outside a request an empty list is returned.
        /// </summary>
        internal static ArrayList GetColorsSource()
        {
            ArrayList retVal = new ArrayList();
            if (HttpContext.Current == null) { return retVal; }
            if (HttpContext.Current.Items.Contains(colorsSourceKey))
            {
                retVal = (ArrayList)HttpContext.Current.Items[colorsSourceKey];
            }
            else
            {
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.XmlResolver = null;
                try
                {
                    document.Load(HttpContext.Current.Server.MapPath("~/_layouts/Prirador.Calendar/colors.xml"));
                    foreach (System.Xml.XmlNode node in document.DocumentElement.ChildNodes)
                    {
                        // A child without a "value" attribute, or a non-element node, throws here;
                        // the catch then returns the values collected so far without caching them,
                        // so the next call in the request reads the file again.
                        retVal.Add(node.Attributes["value"].Value);
                    }
                    HttpContext.Current.Items.Add(colorsSourceKey, retVal);
                }
                catch
                {
                }

            }
            return retVal;
        }

        internal static string GetImagePath(Page pageInstance, string imgName)
        {
            // ResolveUrl turns the "~/" application-relative path into a URL the page can use.
            return pageInstance.ResolveUrl(WebHelper.ImagesFolderPathKey + imgName);
        }

        /// <summary>
        /// binds start and end hours to one of the standart lists
        /// </summary>
        /// <param name="dd1"></param>
        /// <param name="dd2"></param>
        internal static void BindDDHours(DropDownList dd1, DropDownList dd2)
        {
            // Both lists are cleared and filled with the same 24 items: the text is the hour label
            // and the value is the hour number 0 to 23 as a string.
            dd1.Items.Clear();
            dd2.Items.Clear();

            for (int i = 0; i < 24; i++)
            {
                DateTime dt = DateTime.MinValue;
                dt = dt.AddHours(i);
                // The culture's full date-time text is used only to detect a 12-hour clock: if it
                // contains "am" or "pm", labels use "h tt" (hour 13 gives "1 PM"), otherwise the
                // bare hour ("13").
                string dts = dt.ToString(System.Globalization.CultureInfo.CurrentCulture);
                string val = "";

                if (dts.ToLower().IndexOf("am") >= 0 || dts.ToLower().IndexOf("pm") >= 0)
                    val = dt.ToString("h tt", System.Globalization.CultureInfo.CurrentCulture);
                else
                    val = dt.Hour.ToString();

                dd1.Items.Add(new ListItem(val, i.ToString()));
                dd2.Items.Add(new ListItem(val, i.ToString()));
            }
        }

        #region last tab key

        private static string GetLastTabKey()
        {
            string retVal = string.Empty;
            // The key is "PriradorLastView_" followed by the user's login name, or
            // "PriradorLastView_null" for an anonymous user, so each user gets a separate key.
            retVal = string.Format("{0}_{1}", "PriradorLastView", SPContext.Current.Web.CurrentUser == null ? "null" : SPContext.Current.Web.CurrentUser.LoginName);
            return retVal;
        }

        #endregion

        #region SPLists Collection Helper
        internal static SPListCollection WebLists(string webGuid)
        {
            // new Guid throws FormatException if the string is not a valid GUID.
            return WebLists(new Guid(webGuid));
        }

        /// <summary>
        /// Returns the lists of the web with this ID when the current user has ViewListItems on it,
        /// otherwise null. The permission check runs elevated, but the returned collection comes
        /// from the current user's own SPContext site, so it carries the user's context rather than
        /// elevated rights.
        /// </summary>
        internal static SPListCollection WebLists(Guid webId)
        {
            SPListCollection coll = null;
            bool canView = false;
            if (SPContext.Current.Web.CurrentUser != null)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite webSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb childWeb = webSite.AllWebs[webId])
                        {
                            try
                            {
                                // An exception from the permission check is swallowed, leaving
                                // canView false so the method returns null.
                                if (childWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                    canView = true;
                            }
                            catch { }
                        }
                    }
                });
            if (canView)
                coll = SPContext.Current.Site.AllWebs[webId].Lists;
            return coll;
        }
        #endregion

        #region Date Helpers


        /// <summary>
        /// Composes a pretty date string to be rendered on the web page
        /// </summary>
        /// <param name="startItemDate">Date time of the start of the item</param>
        /// <param name="endItemDate">Date time of the end of the item</param>
        /// <returns>String of the pretty date</returns>
        public static string GetDateTimeString(DateTime startItemDate, DateTime endItemDate, bool showZeroes, string etf)
        {
            // Builds "start - end", formatting each side the same way. Without etf, a culture name
            // containing "en" gets 12-hour "h t" or "h:mm t" text, and other cultures get the bare
            // hour or the short time pattern "t". A whole hour drops its ":00" unless showZeroes
            // is true; a non-empty etf replaces the culture format.
            string retVal = string.Empty;
            if (startItemDate.Minute == 0)
            {
                if (!showZeroes)
                {
                    retVal += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? startItemDate.ToString("h t", System.Globalization.CultureInfo.CurrentCulture) : startItemDate.Hour.ToString();
                    if (!string.IsNullOrEmpty(etf))
                    {
                        retVal = startItemDate.ToString(etf);
                        // With a custom format the zero minutes are cut from the formatted text:
                        // etf "HH:mm" turns 09:00 into "09:00", and removing the last ":00" leaves
                        // "09"; etf "HHmm" gives "0900", and removing the last "00" gives "09".
                        // IndexOf > 0 means a format starting with "mm" is not trimmed.
                        if (etf.IndexOf(":mm") > 0)
                        {
                            retVal = retVal.Remove(retVal.LastIndexOf(":00"), 3);
                        }
                        else if (etf.IndexOf("mm") > 0)
                        {
                            retVal = retVal.Remove(retVal.LastIndexOf("00"), 2);
                        }
                    }
                }
                else
                {
                    retVal += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? startItemDate.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : startItemDate.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                    if (!string.IsNullOrEmpty(etf))
                    {
                        retVal = startItemDate.ToString(etf);
                    }
                }
            }
            else
            {
                retVal += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? startItemDate.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : startItemDate.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                if (!string.IsNullOrEmpty(etf))
                {
                    retVal = startItemDate.ToString(etf);
                }
            }
            // Spaces are removed from the start part before " - " is appended, so only the
            // separator keeps its spaces.
            retVal = retVal.Replace(" ", "");
            retVal += " - ";

            string endStr = string.Empty;
            // The end time goes through the same branches as the start time.
            if (endItemDate.Minute == 0)
            {

                if (!showZeroes)
                {
                    endStr += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? endItemDate.ToString("h t", System.Globalization.CultureInfo.CurrentCulture) : endItemDate.Hour.ToString();
                    if (!string.IsNullOrEmpty(etf))
                    {
                        endStr = endItemDate.ToString(etf);
                        if (etf.IndexOf(":mm") > 0)
                        {
                            endStr = endStr.Remove(endStr.LastIndexOf(":00"), 3);
                        }
                        else if (etf.IndexOf("mm") > 0)
                        {
                            endStr = endStr.Remove(endStr.LastIndexOf("00"), 2);
                        }
                    }
                }
                else
                {
                    endStr += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? endItemDate.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : endItemDate.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                    if (!string.IsNullOrEmpty(etf))
                    {
                        endStr = endItemDate.ToString(etf);
                    }
                }
            }
            else
            {
                endStr += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? endItemDate.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : endItemDate.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                if (!string.IsNullOrEmpty(etf))
                {
                    endStr = endItemDate.ToString(etf);
                }
            }
            endStr = endStr.Replace(" ", "");
            retVal += endStr;
            // Every capital "A" is removed and the rest lower-cased, so an "A" designator
            // disappears and "P" becomes "p". For en-US, 9:00 to 10:30, showZeroes false and no
            // etf: "9 A" becomes "9A" and "10:30 P" becomes "10:30P", joined as "9A - 10:30P",
            // then "9 - 10:30P" and finally "9 - 10:30p".
            retVal = retVal.Replace("A", "");
            retVal = retVal.ToLower();
            return retVal;
        }


        #endregion

        /// <summary>
        /// Merges parameters into the url's query string. Existing pairs are parsed with their
        /// values left as written. Each key in parameters replaces the old value, or removes the
        /// key if its new value is null or empty, and the pairs are written back. Example:
        /// "p.aspx?x=1&amp;y=2" with y="" and z="3" gives "p.aspx?x=1&amp;z=3".
        /// </summary>
        public static string FormatQueryString(string url, NameValueCollection parameters)
        {
            NameValueCollection oldParams = new NameValueCollection();
            if (url.Contains("?"))
            {
                string query = url.Substring(url.IndexOf("?") + 1);
                url = url.Substring(0, url.IndexOf("?"));
                string[] queryParameters = query.Split('&');
                foreach (string qsParam in queryParameters)
                {
                    // Only the first "=" separates, and anything after a second "=" is dropped
                    // ("a=b=c" keeps "b"); a part without "=" is kept with an empty value and
                    // written back as "key=".
                    string[] queryStringParameter = qsParam.Split('=');
                    if (queryStringParameter.Length > 1)
                    {
                        oldParams.Add(queryStringParameter[0], queryStringParameter[1]);
                    }
                    else
                    {
                        oldParams.Add(queryStringParameter[0], string.Empty);
                    }
                }

            }
            if (parameters != null)
            {
                foreach (string key in parameters)
                {
                    oldParams.Remove(key);
                    if (!string.IsNullOrEmpty(parameters[key]))
                    {
                        oldParams.Add(key, parameters[key]);
                    }
                }
            }
            // The query was stripped from url above, so the first pair gets "?" and the rest "&".
            // NameValueCollection joins the values of a repeated key with commas, so "x=1&x=2" is
            // written back as "x=1,2".
            foreach (string key in oldParams)
            {
                if (url.Contains("?"))
                {
                    url += "&" + key + "=" + oldParams[key];
                }
                else
                {
                    url += "?" + key + "=" + oldParams[key];
                }
            }

            return url;
        }

        /// <summary>
        /// Sorts by display text with string.CompareTo, which follows the current culture; the same
        /// ListItem objects are re-added, so their values and selection states are kept.
        /// </summary>
        public static void SortListControl(ListControl lcList)
        {
            List<ListItem> olcList = lcList.Items.Cast<ListItem>().ToList();
            olcList.Sort(delegate(ListItem x, ListItem y) { return x.Text.CompareTo(y.Text); });
            lcList.Items.Clear();
            lcList.Items.AddRange(olcList.ToArray());
        }

        /// <summary>
        /// Any findBy other than TextValueEnum.Value searches by text. The existing selection is
        /// cleared only when a match is found; the matched item is returned, or null with the
        /// selection untouched.
        /// </summary>
        internal static ListItem SelectListControlItem(ListControl lc, string findText, TextValueEnum findBy)
        {
            ListItem retVal = null;
            if (findBy != TextValueEnum.Value)
            {
                retVal = lc.Items.FindByText(findText);
            }
            else
            {
                retVal = lc.Items.FindByValue(findText);
            }
            if (retVal != null)
            {
                lc.ClearSelection();
                retVal.Selected = true;
            }
            return retVal;
        }

        /// <summary>
        /// Tries the value first and falls back to the text only when the value is null or not
        /// found; a null argument skips that search.
        /// </summary>
        internal static ListItem FindListItemByValueAndByText(ListItemCollection lc, string findValue, string findText)
        {
            ListItem retVal = null;
            if (findValue != null)
            {
                retVal = lc.FindByValue(findValue);
            }
            if (retVal == null && findText != null)
            {
                retVal = lc.FindByText(findText);
            }
            return retVal;
        }
    }
}
