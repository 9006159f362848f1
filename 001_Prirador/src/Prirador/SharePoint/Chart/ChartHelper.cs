/*
 * Static helpers for the chart web parts. They select items in list controls and convert colours
 * between "rgb(r,g,b)" strings, hex strings and ARGB integers. They read localized text and colour
 * lists from XML files under the chart layouts folder, and they return small client-side
 * colour-preview scripts. Localization takes two steps: SetCurrentLocalization stores a resource
 * name in HttpContext.Current.Items, then GetLocalizedString reads it back and passes it to
 * LoadLocalizedResource, which caches each parsed file in the same per-request Items collection.
 * Permission and list lookups run under SPSecurity.RunWithElevatedPrivileges while checking the
 * current user's rights explicitly. GetDataSourceConfig and GetChartProperties deserialize a JSON
 * chart reference, find the matching ChartWebPart on its page (user scope first, then shared) and
 * read its settings back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Drawing;
using System.Net;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Stateless static class; all caching it does lives in HttpContext.Current.Items, so cached
    /// data lasts only for the current request.
    /// </summary>
    internal class ChartHelper
    {
        /// <summary>
        /// Items key holding the resource name chosen by SetCurrentLocalization and read by
        /// GetLocalizedString.
        /// </summary>
        internal const string CurrentChartLocalizationKey = "__CurrentChartLocalization";
        /// <summary>
        /// Prefix for per-request localization caches; the resource name is appended, so each
        /// resource file gets its own entry, e.g. resource "en" is cached under this prefix
        /// followed by "en".
        /// </summary>
        private const string CacheKey = "__PriradorChartResources_";

        /// <summary>
        /// App-relative folder holding the localization XML files and colors.xml; callers resolve
        /// it with Server.MapPath.
        /// </summary>
        internal const string ChartLayoutPath = "~/_layouts/PriradorChart/";
        /// <summary>
        /// App-relative image folder; GetImageUrl appends a file name and resolves the result with
        /// Page.ResolveUrl.
        /// </summary>
        internal const string ChartImagesLayoutPath = "~/_layouts/images/PriradorChart/";
        /// <summary>
        /// Items key under which GetChartColors caches the colour list for the rest of the request.
        /// </summary>
        private const string ColorsCacheKey = "__ChartColorsDataSource";

        /// <summary>
        /// Moves the selection of a drop-down to the item whose value equals val.ToString(). The
        /// old item is deselected first because a DropDownList cannot render with two selected
        /// items. If val is null or matches nothing, no item is left marked as selected.
        /// </summary>
        public static void SelectDropDownItem(DropDownList box, object val)
        {
            // return if it is empty
            if (box.Items.Count == 0)
                return;

            // SelectedItem returns the first item marked as selected, or null when none is.
            ListItem SelectedItem = box.SelectedItem;
            if (SelectedItem != null)
                SelectedItem.Selected = false;

            if (val != null)
            {
                // The match is on the item value, not its text; e.g. an int 5 looks for an item
                // with value "5".
                SelectedItem = box.Items.FindByValue(val.ToString());
                if (SelectedItem != null)
                    SelectedItem.Selected = true;
            }
        }

        /// <summary>
        /// Same steps as SelectDropDownItem, without the empty-list guard; on an empty list
        /// SelectedItem and FindByValue both return null, so the call does nothing.
        /// </summary>
        public static void SelectRadioItem(RadioButtonList box, object val)
        {
            ListItem SelectedItem = box.SelectedItem;
            if (SelectedItem != null)
                SelectedItem.Selected = false;

            if (val != null)
            {
                SelectedItem = box.Items.FindByValue(val.ToString());
                if (SelectedItem != null)
                    SelectedItem.Selected = true;
            }
        }

		/// <summary>
		/// Selects particular item of list box control
		/// </summary>
		/// <param name="box">the control</param>
		/// <param name="val">value of item that need to be selected</param>
		/// <param name="clear">specify if all other item need to be deselected</param>
		public static void SelectListBoxItem(ListBox box, object val, bool clear)
		{
			// An empty list box leaves nothing to select or clear.
			if (box.Items.Count == 0)
				return;

			// A ListBox may hold several selected items, so clear decides between replacing the
			// selection and adding val to it.
			if (clear)
			{
				foreach (ListItem SelectedItem in box.Items)
					if (SelectedItem.Selected)
						SelectedItem.Selected = false;
			}

			// A null val only performs the optional clearing.
			if (val != null)
			{
				ListItem SelectedItem = box.Items.FindByValue(val.ToString());
				if (SelectedItem != null)
					SelectedItem.Selected = true;
			}
		}

        /// <summary>
        /// Convert color specified by string 'rgb(r,g,b)' to integer
        /// </summary>
        /// <param name="rgbString"></param>
        /// <returns></returns>
        public static int RgbStringToArgb(string rgbString)
        {
            // Parsing relies on the fixed shape "rgb(" + red + "," + green + "," + blue + ")". The
            // four characters of "rgb(" are skipped by position, and the parts are cut at the
            // commas and the closing bracket. Only the number parsing below is inside the try, so
            // a string without that shape throws here.
            rgbString = rgbString.Trim().ToLower();
            // Trace for " RGB(10, 20,255) ": after trimming and lower-casing, the first comma is
            // at index 6, so red = Substring(4, 2) = "10".
            string red = rgbString.Substring(4, rgbString.IndexOf(",") - 4);
            rgbString = rgbString.Substring(rgbString.IndexOf(",") + 1);
            // Green becomes " 20"; int.Parse accepts the surrounding whitespace.
            string green = rgbString.Substring(0, rgbString.IndexOf(","));
            rgbString = rgbString.Substring(rgbString.IndexOf(",") + 1);
            string blue = rgbString.Substring(0, rgbString.IndexOf(")"));
            // Color.Empty.ToArgb() is 0, which is what the caller receives when parsing fails.
            int retVal = Color.Empty.ToArgb();
            try
            {
                // Color.FromArgb(r, g, b) sets alpha to 255 and throws for components outside
                // 0–255, which the catch turns into 0. e.g. rgb(10,20,255) gives 0xFF0A14FF, which
                // is -16116481 as an int; rgb(300,0,0) gives 0.
                retVal = Color.FromArgb(int.Parse(red), int.Parse(green), int.Parse(blue)).ToArgb();
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Convert color specified by string 'rgb(r,g,b)' to html value
        /// </summary>
        /// <param name="rgbString"></param>
        /// <returns></returns>
        public static string RgbStringToHex(string rgbString)
        {
            // Uses the same fixed-position slicing as RgbStringToArgb, so malformed input throws
            // before the try is reached.
            rgbString = rgbString.Trim().ToLower();
            string red = rgbString.Substring(4, rgbString.IndexOf(",") - 4);
            rgbString = rgbString.Substring(rgbString.IndexOf(",") + 1);
            string green = rgbString.Substring(0, rgbString.IndexOf(","));
            rgbString = rgbString.Substring(rgbString.IndexOf(",") + 1);
            string blue = rgbString.Substring(0, rgbString.IndexOf(")"));
            string retVal = string.Empty;
            try
            {
                // byte.Parse limits each component to 0–255; larger values throw
                // OverflowException, and the result stays an empty string.
                string r = byte.Parse(red).ToString("X");
                string g = byte.Parse(green).ToString("X");
                string b = byte.Parse(blue).ToString("X");

                // "X" gives upper-case hex without padding, so single digits are padded by hand;
                // e.g. rgb(10,20,255) becomes "#0A14FF".
                retVal = string.Format("#{0}{1}{2}", r.Length == 1 ? "0" + r : r, g.Length == 1 ? "0" + g : g, b.Length == 1 ? "0" + b : b);
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Converts interger color to html value
        /// </summary>
        /// <param name="intColor"></param>
        /// <returns></returns>
        internal static string ArgbToHexString(int intColor)
        {
            // The alpha byte is dropped and the digits come out in lower case; e.g. -16116481
            // gives "#0a14ff", the reverse of RgbStringToArgb.
            string retVal = string.Empty;
            Color c = Color.FromArgb(intColor);
            retVal = string.Format("#{0}{1}{2}", c.R.ToString("x").Length == 1 ? "0" + c.R.ToString("x") : c.R.ToString("x"), c.G.ToString("x").Length == 1 ? "0" + c.G.ToString("x") : c.G.ToString("x"), c.B.ToString("x").Length == 1 ? "0" + c.B.ToString("x") : c.B.ToString("x"));
            return retVal;
        }

        /// <summary>
        /// Convert the Html color to integer presentation
        /// </summary>
        /// <param name="htmlColor"></param>
        /// <returns></returns>
        internal static int HexToArgb(string htmlColor)
        {
            // Returns 0 (Color.Empty) for any input whose length, after removing an optional "#",
            // is neither 3 nor 6. htmlColor must not be null.
            int retVal = Color.Empty.ToArgb();

            if (htmlColor.StartsWith("#"))
                htmlColor = htmlColor.Substring(1);

            // Short form is widened by doubling each digit, e.g. "#abc" becomes "aabbcc".
            if (htmlColor.Length == 3)
                htmlColor = string.Format("{0}{0}{1}{1}{2}{2}", htmlColor.Substring(0, 1), htmlColor.Substring(1, 1), htmlColor.Substring(2, 1));

            if (htmlColor.Length == 6)
            {
                string redHex = htmlColor.Substring(0, 2);
                string greenHex = htmlColor.Substring(2, 2);
                string blueHex = htmlColor.Substring(4, 2);
                // Non-hex characters make int.Parse throw a FormatException, which is not caught
                // here.
                int red = int.Parse(redHex, System.Globalization.NumberStyles.AllowHexSpecifier);
                int green = int.Parse(greenHex, System.Globalization.NumberStyles.AllowHexSpecifier);
                int blue = int.Parse(blueHex, System.Globalization.NumberStyles.AllowHexSpecifier);

                // Alpha is set to 255, so "#0a14ff" gives -16116481, matching RgbStringToArgb for
                // the same colour.
                retVal = Color.FromArgb(red, green, blue).ToArgb();
            }

            return retVal;
        }

        /// <summary>
        /// Sets the current localization
        /// </summary>
        /// <param name="name"></param>
        public static void SetCurrentLocalization(string name)
        {
            // Items.Add throws on an existing key, so an existing entry is overwritten instead.
            // HttpContext.Current must not be null here.
            if (HttpContext.Current.Items.Contains(CurrentChartLocalizationKey))
            {
                HttpContext.Current.Items[CurrentChartLocalizationKey] = name;
                return;
            }

            HttpContext.Current.Items.Add(CurrentChartLocalizationKey, name);
        }

        /// <summary>
        /// Gets text localized with the current localization resource
        /// </summary>
        /// <param name="resourceId"></param>
        /// <returns></returns>
        public static string GetLocalizedString(string resourceId)
        {
            // Unlike LoadLocalizedResource, which falls back to resourceId, this returns an empty
            // string when there is no HTTP context or no localization was set for the request.
            if (HttpContext.Current == null)
                return string.Empty;

            string localization = string.Empty;
            if (HttpContext.Current.Items.Contains(CurrentChartLocalizationKey))
                localization = (string)HttpContext.Current.Items[CurrentChartLocalizationKey];

            if (string.IsNullOrEmpty(localization))
                return string.Empty;

            // Passes the stored resource name on, so the XML file it names is loaded once and then
            // served from the request cache.
            return LoadLocalizedResource(HttpContext.Current.Server, localization, resourceId);
        }

        /// <summary>
        /// Gets text localized with the specified resource
        /// </summary>
        /// <param name="page"></param>
        /// <param name="resourceName"></param>
        /// <param name="resourceId"></param>
        /// <returns></returns>
        public static string GetPageLocalizedString(Page page, string resourceName, string resourceId)
        {
            // Bypasses the request-wide localization and reads the named resource file directly,
            // still using the shared per-request cache.
            return LoadLocalizedResource(page.Server, resourceName, resourceId);
        }

        /// <summary>
        /// Gets text localized with the specified resource
        /// </summary>
        /// <param name="server"></param>
        /// <param name="resourceName"></param>
        /// <param name="resourceId"></param>
        /// <returns></returns>
        public static string LoadLocalizedResource(HttpServerUtility server, string resourceName, string resourceId)
        {
            // Looks up resourceId in the XML file ChartLayoutPath + resourceName + ".xml". Each
            // child of the root element that has attributes contributes its "id" attribute as key
            // and its inner text as value. When the file or the id is missing, resourceId itself
            // is returned, so callers always get a displayable string. HttpContext.Current must be
            // available; server is used only for MapPath.
            Dictionary<string, string> localizationSet = new Dictionary<string, string>();

            // try to get from cache
            if (HttpContext.Current.Items.Contains(CacheKey + resourceName))
            {
                // A dictionary cached earlier in this request is reused without touching the file
                // again.
                localizationSet = (Dictionary<string, string>)HttpContext.Current.Items[CacheKey + resourceName];
            }
            else
            {
                // otherwise load from file
                XmlDocument resources = new XmlDocument();
                try
                {
                    // Loading and parsing happen inside the try, so a missing file or malformed
                    // XML ends in the fallback below.
                    resources.Load(server.MapPath(ChartLayoutPath + resourceName + ".xml"));
                    // Child nodes without attributes, such as text or comment nodes, are skipped.
                    // An element with no "id" attribute, or a repeated id, throws and aborts the
                    // whole load.
                    foreach (System.Xml.XmlNode node in resources.DocumentElement.ChildNodes)
                    {
                        if (node.Attributes != null)
                            localizationSet.Add(node.Attributes["id"].Value, node.InnerText);
                    }

                    // The dictionary is cached only after every node was read; a failed load
                    // caches nothing, so the next call in the request tries the file again.
                    HttpContext.Current.Items.Add(CacheKey + resourceName, localizationSet);
                }
                catch
                {
                    // Returning the key makes an unreadable resource file show raw ids instead of
                    // failing the page.
                    return resourceId;
                }
            }

            // localize the message
            if (localizationSet.ContainsKey(resourceId))
                return localizationSet[resourceId];
            else
                return resourceId;
        }



        /// <summary>
        /// Returns a JavaScript function that reads three decimal inputs and colours a preview
        /// element. Each value is converted to hex and padded to two digits, e.g. 10, 20, 255
        /// becomes '#0a14ff'. The function does nothing if any of the four elements is missing.
        /// </summary>
        internal static string GetColorChangeScript()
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
        /// Returns a JavaScript function that copies a text box value straight into the preview
        /// element's background colour, so the text box must hold a CSS colour such as '#0a14ff'.
        /// </summary>
        internal static string GetSmallColorChangeScript()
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
        /// Returns a JavaScript function that copies the chosen drop-down value into the text box
        /// and the preview element, then sets the drop-down value to ''. Afterwards the text box,
        /// not the drop-down, holds the chosen colour.
        /// </summary>
        internal static string GetSmallColorDropDownChangeScript()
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
        /// Returns true when the current user has ViewListItems on the web with the given id, and
        /// false for anonymous users, since no user means the elevated check is never run.
        /// </summary>
        internal static bool HasWebPermission(Guid webId)
        {
            SPSecurity.CodeToRunElevated elevatedGetWebs = null;
            bool retVal = false;
            if (Microsoft.SharePoint.SPContext.Current.Web.CurrentUser != null)
            {
                if (elevatedGetWebs == null)
                {
                    // The anonymous delegate captures retVal. RunWithElevatedPrivileges runs it
                    // before returning, so the value set inside is visible at the final return.
                    elevatedGetWebs = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        // The site is reopened by id inside the elevated block so it carries
                        // elevated rights; the using blocks dispose these objects because this
                        // code created them.
                        using (SPSite site = new SPSite(Microsoft.SharePoint.SPContext.Current.Site.ID))
                        {
                            using (SPWeb web = site.OpenWeb(webId))
                            {
                                // Under elevated rights the web would answer for the system
                                // account, so the check names the real user by login name.
                                if (web.DoesUserHavePermissions(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                {
                                    retVal = true;
                                }
                            }
                        } // dispose web, site objects
                    });
                }


                // Without this call the delegate never runs and the method returns false.
                SPSecurity.RunWithElevatedPrivileges(elevatedGetWebs);
            }
            return retVal;
        }

        /// <summary>
        /// Same elevated pattern as HasWebPermission, but checks ViewListItems on one list of that
        /// web.
        /// </summary>
        internal static bool HasListPermission(Guid webId, Guid listId)
        {
            SPSecurity.CodeToRunElevated elevatedViewLists = null;
            bool retVal = false;
            if (Microsoft.SharePoint.SPContext.Current.Web.CurrentUser != null)
            {
                if (elevatedViewLists == null)
                {
                    elevatedViewLists = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        using (SPSite site = new SPSite(Microsoft.SharePoint.SPContext.Current.Site.ID))
                        {
                            using (SPWeb web = site.OpenWeb(webId))
                            {
                                // The false argument asks GetList not to fetch the list's
                                // metadata.
                                SPList list = web.Lists.GetList(listId, false);
                                // This check passes the SPUser object from the context web, not a
                                // login name, so it is evaluated for the signed-in user, not the
                                // elevated account.
                                if (list.DoesUserHavePermissions(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                                {
                                    retVal = true;
                                }
                            }
                        } // dispose web, site objects
                    });
                }


                SPSecurity.RunWithElevatedPrivileges(elevatedViewLists);
            }
            return retVal;
        }

        /// <summary>
        /// Same pattern as HasListPermission, but requires EditListItems, so a user with read-only
        /// rights on the list gets false.
        /// </summary>
        internal static bool HasListWritePermission(Guid webId, Guid listId)
        {
            SPSecurity.CodeToRunElevated elevatedViewLists = null;
            bool retVal = false;
            if (Microsoft.SharePoint.SPContext.Current.Web.CurrentUser != null)
            {
                if (elevatedViewLists == null)
                {
                    elevatedViewLists = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        using (SPSite site = new SPSite(Microsoft.SharePoint.SPContext.Current.Site.ID))
                        {
                            using (SPWeb web = site.OpenWeb(webId))
                            {
                                SPList list = web.Lists.GetList(listId, false);
                                if (list.DoesUserHavePermissions(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser, SPBasePermissions.EditListItems))
                                {
                                    retVal = true;
                                }
                            }
                        } // dispose web, site objects
                    });
                }


                SPSecurity.RunWithElevatedPrivileges(elevatedViewLists);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the AssemblyFileVersionAttribute of the assembly holding this class. Returns an
        /// empty string when the attribute is absent or its Version is null, never null.
        /// </summary>
        internal static string GetAssemblyFileVersion()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            object[] attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
            string version = string.Empty;
            if (attrs.Length > 0)
                version = ((System.Reflection.AssemblyFileVersionAttribute)attrs[0]).Version;

            version = version ?? "";
            return version;
        }

        /// <summary>
        /// Case-insensitive test on the file name's ending, e.g. "Logo.PNG" gives true and
        /// "logo.png.txt" gives false. A null fileName throws.
        /// </summary>
        internal static bool IsImageFile(string fileName)
        {
            bool retVal = false;
            if (fileName.ToLower().EndsWith(".png") ||
                    fileName.ToLower().EndsWith(".gif") ||
                    fileName.ToLower().EndsWith(".bmp") ||
                    fileName.ToLower().EndsWith(".jpg") ||
                    fileName.ToLower().EndsWith(".jpeg")
                )
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Chooses Windows authentication when the "SQLUseTrustedConnection" parameter parses as
        /// true, otherwise SQL login with user name and password. bool.Parse accepts only
        /// "true"/"false" in any case and throws on anything else. e.g. server "db01", database
        /// "Charts", trusted gives "Data Source=db01;Initial Catalog=Charts;Integrated
        /// Security=True".
        /// </summary>
        internal static string BuildConnectionString(DataSourceSetting DSSetup)
        {
            string ConnectionString = string.Empty;
            // SqlConnectionStringBuilder quotes values as needed, so names containing ';' or '='
            // do not break the string.
            if (bool.Parse(DSSetup.DataSourceParams["SQLUseTrustedConnection"]))
                ConnectionString = new SqlConnectionStringBuilder { DataSource = DSSetup.DataSourceParams["SQLServer"], InitialCatalog = DSSetup.DataSourceParams["SQLDatabaseName"], IntegratedSecurity = true }.ConnectionString;
            else
                ConnectionString = new SqlConnectionStringBuilder { DataSource = DSSetup.DataSourceParams["SQLServer"], InitialCatalog = DSSetup.DataSourceParams["SQLDatabaseName"], UserID = DSSetup.DataSourceParams["SQLUserName"], Password = DSSetup.DataSourceParams["SQLPassword"] }.ConnectionString;

            return ConnectionString;
        }

        /// <summary>
        /// Same result as BuildConnectionString, built from an object dictionary. The flag goes
        /// through ToString, so a boxed true ("True") and the string "true" both work.
        /// Convert.ToString turns null values into empty strings, but a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        internal static string BuildConnectionStringFromParams(Dictionary<string, object> dataSourceParams)
        {
            string ConnectionString = string.Empty;
            if (bool.Parse(dataSourceParams["SQLUseTrustedConnection"].ToString()))
                ConnectionString = new SqlConnectionStringBuilder { DataSource = Convert.ToString(dataSourceParams["SQLServer"]), InitialCatalog = Convert.ToString(dataSourceParams["SQLDatabaseName"]), IntegratedSecurity = true }.ConnectionString;
            else
                ConnectionString = new SqlConnectionStringBuilder { DataSource = Convert.ToString(dataSourceParams["SQLServer"]), InitialCatalog = Convert.ToString(dataSourceParams["SQLDatabaseName"]), UserID = Convert.ToString(dataSourceParams["SQLUserName"]), Password = Convert.ToString(dataSourceParams["SQLPassword"]) }.ConnectionString;

            return ConnectionString;
        }

        /// <summary>
        /// Lists the calendar localizations installed in the Prirador.Calendar layouts folder, not
        /// the chart folder. Each .xml file whose root element is named "resources" in any case
        /// contributes its name without extension, e.g. "de-DE.xml" gives "de-DE". A file with
        /// malformed XML throws out of the method.
        /// </summary>
        internal static ArrayList GetCalendarResourceNames()
        {
            ArrayList installedLocalizations = new ArrayList();
            System.IO.DirectoryInfo localizationsDir = new System.IO.DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/Prirador.Calendar/"));
            foreach (System.IO.FileInfo fi in localizationsDir.GetFiles("*.xml"))
            {
                XmlDocument localizationDoc = new XmlDocument();
                localizationDoc.Load(fi.FullName);
                // Files with another root element are ignored, so only genuine resource files
                // appear in the list.
                if (localizationDoc.DocumentElement.Name.ToLower() == "resources")
                    installedLocalizations.Add(fi.Name.Substring(0, fi.Name.LastIndexOf(".")));
            }

            return installedLocalizations;
        }

        /// <summary>
        /// Returns the colour strings from the "value" attributes of the children of colors.xml's
        /// root element, cached per request. Without an HTTP context, or when the file cannot be
        /// read, the list is empty.
        /// </summary>
        internal static ArrayList GetChartColors()
        {
            ArrayList retVal = new ArrayList();
            if (HttpContext.Current == null)
                return retVal;

            if (HttpContext.Current.Items.Contains(ColorsCacheKey))
            {
                retVal = (ArrayList)HttpContext.Current.Items[ColorsCacheKey];
            }
            else
            {
                // otherwise load from file
                XmlDocument resources = new XmlDocument();

                try
                {
                    resources.Load(HttpContext.Current.Server.MapPath(ChartLayoutPath + "colors.xml"));
                    // Each child must be an element carrying a "value" attribute; the first node
                    // that does not throws and stops the loop. Colours read before that point stay
                    // in the returned list, but nothing is cached.
                    foreach (XmlNode node in resources.DocumentElement.ChildNodes)
                    {
                        retVal.Add(node.Attributes["value"].Value);
                    }

                    // Caching only after a complete read means a failed read is retried on the
                    // next call.
                    HttpContext.Current.Items.Add(ColorsCacheKey, retVal);
                }
                catch
                {
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the client path to resource image
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        internal static string GetImageUrl(Page page, string resourceName)
        {
            // e.g. resourceName "zoom.png" resolves "~/_layouts/images/PriradorChart/zoom.png"
            // against the application root into a client URL.
            return page.ResolveUrl(ChartImagesLayoutPath + resourceName);
        }

        /// <summary>
        /// Fills both drop-downs with the same 24 hour items, values "0" to "23", after clearing
        /// them. Each hour of DateTime.MinValue is formatted in the current culture. If that text
        /// contains "am" or "pm" in any case, the display uses the "h tt" pattern, e.g. hour 13
        /// shows "1 PM". Otherwise the bare hour is shown, e.g. "13".
        /// </summary>
        internal static void PopulateHourDropDowns(DropDownList startBox, DropDownList endBox)
        {
            startBox.Items.Clear();
            endBox.Items.Clear();
            for (int i = 0; i < 24; i++)
            {
                DateTime tmp = DateTime.MinValue;
                tmp = tmp.AddHours(i);
                string full = tmp.ToString(System.Globalization.CultureInfo.CurrentCulture);
                string display = "";
                // The test runs per hour and only recognises designators spelled with the Latin
                // letters am/pm; cultures with other designators get 24-hour numbers.
                if (full.ToLower().IndexOf("am") >= 0 || full.ToLower().IndexOf("pm") >= 0)
                {
                    display = tmp.ToString("h tt", System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    display = tmp.Hour.ToString();
                }
                startBox.Items.Add(new ListItem(display, i.ToString()));
                endBox.Items.Add(new ListItem(display, i.ToString()));
            }
        }

        internal static SPListCollection GetElevatedListsByWebId(string webId)
        {
            // The Guid constructor throws a FormatException when webId is not a valid GUID string.
            return GetElevatedLists(new Guid(webId));
        }

        /// <summary>
        /// Returns the list collection of the web with the given id, or null when there is no
        /// signed-in user, the user lacks ViewListItems on that web, or reading the lists fails.
        /// The site and web are opened inside the elevated block.
        /// </summary>
        internal static SPListCollection GetElevatedLists(Guid webId)
        {
            SPSecurity.CodeToRunElevated elevatedGetListCollection = null;

            SPListCollection retVal = null;

            if (Microsoft.SharePoint.SPContext.Current.Web.CurrentUser != null)
            {
                if (elevatedGetListCollection == null)
                {
                    elevatedGetListCollection = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        SPSite site = new SPSite(Microsoft.SharePoint.SPContext.Current.Site.ID);
                        {
                            SPWeb web = site.AllWebs[webId];
                            {
                                try
                                {
                                    // Same web-level check as HasWebPermission; the login name
                                    // keeps the test on the real user instead of the elevated
                                    // account.
                                    if (web.DoesUserHavePermissions(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                    {
                                        retVal = web.Lists;
                                        // Reading the count loads the list data while the web is still open.
                                        int listCount = retVal.Count;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        } // web and site stay open: the returned lists belong to them
                    });
                }


                // retVal is assigned inside the delegate and is only valid after this synchronous
                // call returns.
                SPSecurity.RunWithElevatedPrivileges(elevatedGetListCollection);
            }

            return retVal;
        }

        /// <summary>
        /// value is JSON deserialized into a ClientDataSourceConfig that gives the web id, page URL
        /// and web part storage id. The method opens that web under the current site, finds the
        /// ChartWebPart and returns its DSConfig. A JSON null or a web part that cannot be found
        /// gives a new empty DataSourceConfig.
        /// </summary>
        internal static DataSourceConfig GetDataSourceConfig(string value)
        {
            System.Web.Script.Serialization.JavaScriptSerializer parser = new System.Web.Script.Serialization.JavaScriptSerializer();
            ClientDataSourceConfig dsConfig = parser.Deserialize<ClientDataSourceConfig>(value);
            if (dsConfig == null)
                return new DataSourceConfig();
            ChartWebPart cWP = null;
            // new Guid throws on a malformed WebId; the using block disposes the web, which this
            // code opened itself.
            using (SPWeb web = Microsoft.SharePoint.SPContext.Current.Site.OpenWeb(new Guid(dsConfig.WebId)))
            {
                // The user-scope manager is tried first, so a user's personalised copy of the web
                // part wins over the shared one.
                SPLimitedWebPartManager mngr = web.GetLimitedWebPartManager(dsConfig.PageUrl, PersonalizationScope.User);
                if (mngr != null)
                    cWP = mngr.WebParts[dsConfig.StorageId] as ChartWebPart;

                // Falls back to the shared page version when the user scope has no manager or no
                // ChartWebPart under that storage id; the "as" cast yields null for other web part
                // types.
                if (mngr == null || cWP == null)
                {
                    mngr = web.GetLimitedWebPartManager(dsConfig.PageUrl, PersonalizationScope.Shared);
                    cWP = mngr.WebParts[dsConfig.StorageId] as ChartWebPart;
                }
            }

            if (cWP == null)
                return new DataSourceConfig();

            return cWP.DSConfig;
        }

        /// <summary>
        /// Runs the license validation elevated for the BaseWebPart type. Any exception, including
        /// one from the elevation itself, is swallowed, and the result is true only when the
        /// validator returned a license object.
        /// </summary>
        internal static bool IsLicenseValid()
        {
            SPSecurity.CodeToRunElevated elevCheck = null;
            ZaltaVex.Licensing.v3.LicenseValidationRequestInfo licensing = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            ZaltaVex.Licensing.v3.SecureLicense sl = null;

            try
            {
                // The lambda assigns sl in the enclosing scope, which is read after
                // RunWithElevatedPrivileges returns.
                if (elevCheck == null) elevCheck = new Microsoft.SharePoint.SPSecurity.CodeToRunElevated(() =>
                    sl = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, typeof(Prirador.SharePoint.Chart.BaseWebPart), licensing));
                SPSecurity.RunWithElevatedPrivileges(elevCheck);
            }
            catch { }

            return (sl != null);
        }

        /// <summary>
        /// Returns true exactly when VLicense.CheckLicense(lcb) returns false.
        /// </summary>
        internal static bool CheckLicense(BaseWebPart lcb, bool withAdd)
        {
            VLicense license = new VLicense();
            return !license.CheckLicense(lcb);
        }

        /// <summary>
        /// Uses the same lookup as GetDataSourceConfig, then flattens the web part's settings into
        /// a string dictionary next to its DataSourceSettings. Booleans become "True"/"False" and
        /// numbers use their default ToString. Some keys are added only under conditions below.
        /// Without JSON data or a matching web part, only an empty DataSourceSettings is set and no
        /// WebPartProperties are filled.
        /// </summary>
        internal static ChartProperties GetChartProperties(string value)
        {
            ChartProperties retVal = new ChartProperties();

            System.Web.Script.Serialization.JavaScriptSerializer parser = new System.Web.Script.Serialization.JavaScriptSerializer();
            ClientDataSourceConfig dsConfig = parser.Deserialize<ClientDataSourceConfig>(value);
            if (dsConfig == null)
            {
                ChartProperties chartProperties = new ChartProperties();
                chartProperties.DataSourceSettings = new DataSourceConfig();
                return chartProperties;
            }
            ChartWebPart cWP = null;
            using (SPWeb web = Microsoft.SharePoint.SPContext.Current.Site.OpenWeb(new Guid(dsConfig.WebId)))
            {
                // As in GetDataSourceConfig, the user-scope copy of the web part is preferred and
                // the shared scope is the fallback.
                var mngr = web.GetLimitedWebPartManager(dsConfig.PageUrl, PersonalizationScope.User);
                if (mngr != null)
                    cWP = mngr.WebParts[dsConfig.StorageId] as ChartWebPart;

                if (mngr == null || cWP == null)
                {
                    mngr = web.GetLimitedWebPartManager(dsConfig.PageUrl, PersonalizationScope.Shared);
                    cWP = mngr.WebParts[dsConfig.StorageId] as ChartWebPart;
                }
            }

            if (cWP == null)
            {
                ChartProperties chartProperties = new ChartProperties();
                chartProperties.DataSourceSettings = new DataSourceConfig();
                return chartProperties;
            }

            if (cWP != null)
            {
                retVal.DataSourceSettings = cWP.DSConfig;

                // Each key is added exactly once; Dictionary.Add would throw on a repeated key, so
                // any new entry needs a name not used elsewhere here.
                retVal.WebPartProperties = new Dictionary<string, string>();
                // Several keys differ from the property names they come from, e.g. "ChartTitle"
                // from ChartTitleText, "BarMarging" from BarMargin, "HCCS" from CustomHCS and
                // "XAxisFontColor" from XAxisLabelsFontColor. Readers must use the keys as spelled
                // here.
                retVal.WebPartProperties.Add("ChartType", cWP.ChartType);

                retVal.WebPartProperties.Add("EnableChartZoom", cWP.EnableChartZoom.ToString());
                retVal.WebPartProperties.Add("EnableChartPrinting", cWP.EnableChartPrinting.ToString());
                retVal.WebPartProperties.Add("EnableChartExporting", cWP.EnableChartExporting.ToString());

                retVal.WebPartProperties.Add("ChartBgColor", cWP.ChartBgColor);

                retVal.WebPartProperties.Add("ShowChartTitle", cWP.ShowChartTitle.ToString());
                retVal.WebPartProperties.Add("ChartTitle", cWP.ChartTitleText);
                retVal.WebPartProperties.Add("ChartTitlePosition", cWP.ChartTitlePosition);

                retVal.WebPartProperties.Add("ShowChartLegend", cWP.ShowChartLegend.ToString());
                retVal.WebPartProperties.Add("ChartLegendPosition", cWP.ChartLegendPosition);

                retVal.WebPartProperties.Add("DrawGridLines", cWP.DrawGridLines.ToString());
                retVal.WebPartProperties.Add("GridLinesColor", cWP.GridLinesColor);
                retVal.WebPartProperties.Add("GridBorderWidth", cWP.GridBorderWidth.ToString());
                retVal.WebPartProperties.Add("GridBorderColor", cWP.GridBorderColor);
                retVal.WebPartProperties.Add("GridLineWidth", cWP.GridLineWidth.ToString());
                retVal.WebPartProperties.Add("DrawGridShadow", cWP.DrawGridShadow.ToString());

                retVal.WebPartProperties.Add("XAxisAutoscale", cWP.XAxisAutoscale.ToString());
                retVal.WebPartProperties.Add("ShowXAxisLabels", cWP.ShowXAxisLabels.ToString());
                retVal.WebPartProperties.Add("ShowYAxisLabels", cWP.ShowYAxisLabels.ToString());

                // The page URL from the request is stored under "QueryStringParams", not a web
                // part property.
                retVal.WebPartProperties.Add("QueryStringParams", dsConfig.PageUrl);

                // Fixed axis bounds are sent only when autoscaling is off and the bound has a
                // value; the "XAxisAutoscale" flag above is always sent.
                if (!cWP.XAxisAutoscale)
                {
                    if (cWP.XAxisMin != null)
                        retVal.WebPartProperties.Add("XAxisMin", cWP.XAxisMin.Value.ToString());

                    if (cWP.XAxisMax != null)
                        retVal.WebPartProperties.Add("XAxisMax", cWP.XAxisMax.Value.ToString());
                }

                // The Y axis follows the same rule: the flag is always present, and bounds appear
                // only when autoscaling is off.
                retVal.WebPartProperties.Add("YAxisAutoscale", cWP.YAxisAutoscale.ToString());
                if (!cWP.YAxisAutoscale)
                {
                    if (cWP.YAxisMin != null)
                        retVal.WebPartProperties.Add("YAxisMin", cWP.YAxisMin.Value.ToString());

                    if (cWP.YAxisMax != null)
                        retVal.WebPartProperties.Add("YAxisMax", cWP.YAxisMax.Value.ToString());
                }

                retVal.WebPartProperties.Add("XAxisLabel", cWP.XAxisLabel);
                retVal.WebPartProperties.Add("YAxisLabel", cWP.YAxisLabel);
                retVal.WebPartProperties.Add("XAxisColor", cWP.XAxisColor);
                retVal.WebPartProperties.Add("YAxisColor", cWP.YAxisColor);

                // The comparison is case-sensitive, so a chart type "pie" carries no pie settings;
                // zero or negative sizes are left out as well.
                if (cWP.ChartType == "Pie")
                {
                    if (cWP.PieChartDiameter > 0)
                        retVal.WebPartProperties.Add("PieChartDiameter", cWP.PieChartDiameter.ToString());

                    // The key is "PieChartSliceMargin" although the property is PieSliceMargin.
                    if (cWP.PieSliceMargin > 0)
                        retVal.WebPartProperties.Add("PieChartSliceMargin", cWP.PieSliceMargin.ToString());
                }

                retVal.WebPartProperties.Add("StackedChart", cWP.StackedChart.ToString());
                retVal.WebPartProperties.Add("FillToZero", cWP.FillToZero.ToString());
                retVal.WebPartProperties.Add("HighlightDataPoints", cWP.HighlightDatapoints.ToString());

                retVal.WebPartProperties.Add("BarChartOrientation", cWP.BarChartOrientation);
                retVal.WebPartProperties.Add("BarWidth", cWP.BarWidth.ToString());
                retVal.WebPartProperties.Add("BarPadding", cWP.BarPadding.ToString());
                retVal.WebPartProperties.Add("BarMarging", cWP.BarMargin.ToString());

                // The custom value goes out under the short key "HCCS".
                retVal.WebPartProperties.Add("HCCS", cWP.CustomHCS);

                retVal.WebPartProperties.Add("TitleFontColor", cWP.TitleFontColor.ToString());
                retVal.WebPartProperties.Add("TitleFontSize", cWP.TitleFontSize.ToString());
                retVal.WebPartProperties.Add("TitlePositionX", cWP.TitlePositionX.ToString());
                retVal.WebPartProperties.Add("TitlePositionY", cWP.TitlePositionY.ToString());

                retVal.WebPartProperties.Add("LegendFontColor", cWP.LegendFontColor.ToString());
                retVal.WebPartProperties.Add("LegendFontSize", cWP.LegendFontSize.ToString());
                retVal.WebPartProperties.Add("LegendPositionX", cWP.LegendPositionX.ToString());
                retVal.WebPartProperties.Add("LegendPositionY", cWP.LegendPositionY.ToString());

                retVal.WebPartProperties.Add("TooltipFontColor", cWP.TooltipFontColor.ToString());
                retVal.WebPartProperties.Add("TooltipFontSize", cWP.TooltipFontSize.ToString());

                retVal.WebPartProperties.Add("XAxisFontColor", cWP.XAxisLabelsFontColor.ToString());
                retVal.WebPartProperties.Add("XAxisFontSize", cWP.XAxisLabelsFontSize.ToString());
                retVal.WebPartProperties.Add("XAxisLabelsPositionX", cWP.XAxisLabelsPositionX.ToString());
                retVal.WebPartProperties.Add("XAxisLabelsPositionY", cWP.XAxisLabelsPositionY.ToString());

                retVal.WebPartProperties.Add("YAxisFontColor", cWP.YAxisLabelsFontColor.ToString());
                retVal.WebPartProperties.Add("YAxisFontSize", cWP.YAxisLabelsFontSize.ToString());
                retVal.WebPartProperties.Add("YAxisLabelsPositionX", cWP.YAxisLabelsPositionX.ToString());
                retVal.WebPartProperties.Add("YAxisLabelsPositionY", cWP.YAxisLabelsPositionY.ToString());
            }

            return retVal;
        }

/// <summary>
/// Downloads the image at path with an HTTP GET, decodes it fully as a Bitmap and returns its width
/// and height. path must be an absolute URL, and no credentials are set on the request. Any
/// failure, including a bad URL, an HTTP error or data that is not an image, returns Size.Empty (0
/// × 0).
/// </summary>
internal static System.Drawing.Size GetImageSize(string path)
        {
            Size retVal = Size.Empty;
            try
            {
                HttpWebRequest w = (HttpWebRequest)WebRequest.Create(path);
                w.Method = "GET";
                // The stacked using blocks dispose the bitmap, the stream and the response in
                // reverse order, even when decoding throws.
                using (HttpWebResponse r = (HttpWebResponse)w.GetResponse())
                using (Stream imgStream = r.GetResponseStream())
                using (Bitmap iBitmap = new Bitmap(imgStream))
                {
                    retVal = new Size(iBitmap.Width, iBitmap.Height);
                }
            }
            catch
            {
            }

            return retVal;
        }
    }
}
