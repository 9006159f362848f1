/*
 * Provides helpers for the tabs web part: selecting items in list controls, converting colors
 * between "rgb(r,g,b)" text, ARGB integers and HTML hex codes, and loading localized strings and a
 * color palette from XML files under the layouts folder. Loaded dictionaries and lists are cached
 * in HttpContext.Items, so each XML file is read at most once per successful request and discarded
 * with it. The parameterless LocalizeText only works after SetCurrentLocale has stored a locale
 * earlier in the same request. Permission and list lookups open the current site collection under
 * elevated privileges but check the rights of the signed-in user. WebPartProps travels as a JSON
 * string through its TypeConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Globalization;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Web.Security;
using System.Web;
using System.Security.Permissions;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.Tabs
{    
    /// <summary>
    /// All members are static and read no instance state; request-scoped caching goes through
    /// HttpContext.Current.Items.
    /// </summary>
    internal class TabUtilities
    {
        /// <summary>
        /// Items key under which SetCurrentLocale stores the locale that the parameterless
        /// LocalizeText reads; it lives for one request only.
        /// </summary>
        internal const string CurrentLocalizationKey = "__CurrentTabsLocalization";
        /// <summary>
        /// Prefix to which the locale name is appended, so each locale gets its own cached
        /// dictionary, e.g. "__PriradorTabsResources_en-US".
        /// </summary>
        private const string tabsLocalizationCacheKey = "__PriradorTabsResources_";
        /// <summary>
        /// App-relative folder of the resource files; locale "en-US" resolves to
        /// "~/_layouts/PriradorTabs/en-US.xml", and colors.xml is read from here too.
        /// </summary>
        internal const string LayoutsPath = "~/_layouts/PriradorTabs/";
        internal const string LayoutsImagesPath = "~/_layouts/images/PriradorTabs/";
        /// <summary>
        /// Items key for the palette list built by GetHEXColors.
        /// </summary>
        private const string tabsColorDataSourceKey = "__TabsColorsDataSource";

        #region common
        /// <summary>
        /// Clears the current selection before picking a new one, because a DropDownList with two
        /// selected items throws when rendered. Matching compares against value.ToString(), so int
        /// 5 matches an item whose Value is "5"; a null or unmatched value leaves nothing
        /// explicitly selected.
        /// </summary>
        public static void SelectDropDownItem(DropDownList drp, object value)
        {
            // An empty list is left untouched.
            if (drp.Items.Count == 0)
                return;

            ListItem li = drp.SelectedItem;
            if (li != null)           
                li.Selected = false;

            if (value != null)
            {
                li = drp.Items.FindByValue(value.ToString());
                if (li != null)
                    li.Selected = true;
            }
        }
        public static void SelectRadioButton(RadioButtonList drb, object value)
        {
            ListItem li = drb.SelectedItem;
            if (li != null)
                li.Selected = false;

            if (value != null)
            {
                li = drb.Items.FindByValue(value.ToString());
                if (li != null)
                    li.Selected = true;
            }
        }

        /// <summary>
        /// With reset false the match is added to whatever is already selected, which suits
        /// multi-select lists; reset true deselects every item first.
        /// </summary>
        public static void SelectListBox(ListBox drL, object value, bool reset)
        {
            if (drL.Items.Count == 0)
                return;
            
            if (reset)
            {
                foreach (ListItem li in drL.Items)
                    if (li.Selected)
                        li.Selected = false;
            }

            if (value != null)
            {
                ListItem li = drL.Items.FindByValue(value.ToString());
                if (li != null)
                    li.Selected = true;
            }
        }

        /// <summary>
        /// Expects the "rgb(r,g,b)" form: the first four characters are skipped and the parts are
        /// cut at the commas and the closing parenthesis. Input without two commas or a ")" makes
        /// Substring throw before the try, so that exception reaches the caller.
        /// </summary>
        public static int ConvertColorHPValueToColorArgb(string colorValue)
        {
            colorValue = colorValue.Trim().ToLower();
            // Trace for "rgb(10,20,30)": the first comma is at index 6, so red is Substring(4, 2)
            // = "10"; the rest "20,30)" gives green "20", then "30)" gives blue "30".
            string colorRedValue = colorValue.Substring(4, colorValue.IndexOf(",") - 4);
            colorValue = colorValue.Substring(colorValue.IndexOf(",") + 1);
            string colorGreenValue = colorValue.Substring(0, colorValue.IndexOf(","));
            colorValue = colorValue.Substring(colorValue.IndexOf(",") + 1);
            string colorBlueValue = colorValue.Substring(0, colorValue.IndexOf(")"));

            int fillColor = Color.Empty.ToArgb();
            try
            {
                // A part outside 0 to 255, or one that is not a
                // number, is swallowed by the catch, and Color.Empty's ARGB is returned instead.
                // Example: "rgb(255,128,0)" gives 0xFFFF8000.
                fillColor = Color.FromArgb(int.Parse(colorRedValue), int.Parse(colorGreenValue), int.Parse(colorBlueValue)).ToArgb();
            }
            catch { }

            return fillColor;
        }

        /// <summary>
        /// Parses like ConvertColorHPValueToArgb, but byte.Parse rejects parts outside 0 to 255 and
        /// a failure returns an empty string. Each channel becomes uppercase hex padded to two
        /// digits: "rgb(10,20,255)" gives "A", "14", "FF" and so "#0A14FF".
        /// </summary>
        public static string ConvertColorHPValueToHTMLValue(string colorValue)
        {
            colorValue = colorValue.Trim().ToLower();
            string colorRedValue = colorValue.Substring(4, colorValue.IndexOf(",") - 4);
            colorValue = colorValue.Substring(colorValue.IndexOf(",") + 1);
            string colorGreenValue = colorValue.Substring(0, colorValue.IndexOf(","));
            colorValue = colorValue.Substring(colorValue.IndexOf(",") + 1);
            string colorBlueValue = colorValue.Substring(0, colorValue.IndexOf(")"));

            string fillColor = string.Empty;
            try
            {
                string hex1 = byte.Parse(colorRedValue).ToString("X");
                string hex2 = byte.Parse(colorGreenValue).ToString("X");
                string hex3 = byte.Parse(colorBlueValue).ToString("X");
                fillColor = string.Format("#{0}{1}{2}",hex1.Length == 1?"0" + hex1: hex1,
                    hex2.Length == 1 ? "0" + hex2 : hex2,
                    hex3.Length == 1 ? "0" + hex3 : hex3);
            }
            catch { }

            return fillColor;
        }

        //convert from argb to the html hex code
        internal static string ConvertColorArgbValueToHTMLValue(int colorValue)
        {
            string fillColor = string.Empty;
            // Alpha is dropped from the output; only R, G and B are written, as lowercase hex, so
            // 0xFF0A14FF gives "#0a14ff", unlike the uppercase result of
            // ConvertColorHPValueToHTMLValue.
            Color c = Color.FromArgb(colorValue);
            fillColor = string.Format("#{0}{1}{2}", c.R.ToString("x").Length == 1 ? "0" + c.R.ToString("x") : c.R.ToString("x"),
                    c.G.ToString("x").Length == 1 ? "0" + c.G.ToString("x") : c.G.ToString("x"),
                    c.B.ToString("x").Length == 1 ? "0" + c.B.ToString("x") : c.B.ToString("x"));
            return fillColor;
        }
        //convert from html hex code to argb
        internal static int ConvertColorHTMLValueToArgbValue(string HTMLValue)
        {
            // Returned unchanged when the code, after stripping "#", is neither 3 nor 6 characters
            // long.
            int ret = Color.Empty.ToArgb();

            if (HTMLValue.StartsWith("#"))
                HTMLValue = HTMLValue.Substring(1);

            // The short form doubles each digit, e.g. "f80" becomes "ff8800".
            if (HTMLValue.Length == 3)
                HTMLValue = string.Format("{0}{0}{1}{1}{2}{2}", HTMLValue.Substring(0, 1), HTMLValue.Substring(1, 1), HTMLValue.Substring(2, 1));

            if (HTMLValue.Length == 6)
            {
                string hex1 = HTMLValue.Substring(0, 2);
                string hex2 = HTMLValue.Substring(2, 2);
                string hex3 = HTMLValue.Substring(4, 2);

                // A non-hex character makes int.Parse throw here; there is no catch, so the caller
                // gets the exception. The result has alpha 255: "#ff8800" gives 0xFFFF8800.
                int dec11 = int.Parse(hex1, NumberStyles.AllowHexSpecifier);
                int dec12 = int.Parse(hex2, NumberStyles.AllowHexSpecifier);
                int dec13 = int.Parse(hex3, NumberStyles.AllowHexSpecifier);
                ret = Color.FromArgb(dec11, dec12, dec13).ToArgb();
            }

            return ret;
        }
        #endregion

        #region localization
        /// <summary>
        /// Overwrites any locale already set for this request; HttpContext.Current must be present,
        /// as it is not checked.
        /// </summary>
        public static void SetCurrentLocale(string locale)
        {
            if (HttpContext.Current.Items.Contains(TabUtilities.CurrentLocalizationKey))
                HttpContext.Current.Items[TabUtilities.CurrentLocalizationKey] = locale;
            else
                HttpContext.Current.Items.Add(TabUtilities.CurrentLocalizationKey, locale);
        }
        /// <summary>
        /// Falls back to an empty string, not to textId, when there is no HttpContext or no locale
        /// was set; the three-argument overload falls back to textId instead.
        /// </summary>
        public static string LocalizeText(string textId)
        {
            if (HttpContext.Current == null)
                return string.Empty;

            string currenLoc = string.Empty;
            if (HttpContext.Current.Items.Contains(TabUtilities.CurrentLocalizationKey))
                currenLoc = (string)HttpContext.Current.Items[TabUtilities.CurrentLocalizationKey];

            if (string.IsNullOrEmpty(currenLoc))
                return string.Empty;
            else
                return LocalizeText(HttpContext.Current.Server, currenLoc, textId);
        }

        public static string LocalizeText(Page page, string locale, string textId)
        {
            return LocalizeText(page.Server, locale, textId);            
        }

        /// <summary>
        /// The first call for a locale in a request loads the XML file and caches its dictionary;
        /// later calls read the cache. If loading fails (missing file, bad XML, an element without
        /// an "id" attribute, or a duplicate id making Add throw), nothing is cached, textId is
        /// returned, and the next call tries the file again.
        /// </summary>
        public static string LocalizeText(HttpServerUtility server, string locale, string textId)
        {
            Dictionary<string, string> tresources = new Dictionary<string, string>();

              if (HttpContext.Current.Items.Contains(TabUtilities.tabsLocalizationCacheKey + locale))
                  tresources = (Dictionary<string, string>)HttpContext.Current.Items[TabUtilities.tabsLocalizationCacheKey + locale];                  
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                try
                {
                    doc.Load(server.MapPath(TabUtilities.LayoutsPath + locale + ".xml"));
                    // Attributes is null for text and comment nodes, so only child elements become
                    // entries, keyed by their "id" attribute with their inner text as value.
                    foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                        if (n.Attributes != null)
                            tresources.Add(n.Attributes["id"].Value, n.InnerText);                    
                    HttpContext.Current.Items.Add(TabUtilities.tabsLocalizationCacheKey + locale, tresources);
                }
                catch
                {
                    return textId;
                }
            }

            // An unknown id comes back as itself: with no "Save" entry, LocalizeText(server,
            // "de-DE", "Save") returns "Save".
            if(tresources.ContainsKey(textId))
                return tresources[textId];

            return textId;
        }

        #endregion

        #region scripts
        /// <summary>
        /// Returns JavaScript source for onColorChange, which the caller must register on the page.
        /// It turns the three channel textboxes into a two-digit hex code, e.g. 10, 20, 255 gives
        /// "#0a14ff", and sets it as the preview div's background; script errors are swallowed.
        /// </summary>
        internal static string GetColorChangeScript()
        {
            return "\r\nfunction onColorChange(idDiv, idRed, idGreen, idBlue) {\r\n" +
                "\t\tvar obj = document.getElementById(idDiv);\r\n" +
                "\t\tvar objR = document.getElementById(idRed);\r\n" +
                "\t\tvar objG = document.getElementById(idGreen);\r\n" +
                "\t\tvar objB = document.getElementById(idBlue);\r\n" +
                "\t\tif (obj && objR && objG && objB) {\r\n" +
                "\t\t\ttry {\r\n" +
                "\t\t\t\tvar hexR = parseInt(objR.value).toString(16);\r\n" +
                "\t\t\t\thexR = (hexR.length < 2) ? '0' + hexR : hexR;\r\n" +
                "\t\t\t\tvar hexG = parseInt(objG.value).toString(16);\r\n" +
                "\t\t\t\thexG = (hexG.length < 2) ? '0' + hexG : hexG;\r\n" +
                "\t\t\t\tvar hexB = parseInt(objB.value).toString(16);\r\n" +
                "\t\t\t\thexB = (hexB.length < 2) ? '0' + hexB : hexB;\r\n" +
                "\t\t\t\tobj.style.backgroundColor = '#' + hexR + hexG + hexB;\r\n" +
                "\t\t\t}\r\n" +
                "\t\t\tcatch (ex) { ; }\r\n" +
                "\t\t};\r\n" +
                "\t}\r\n";
        }

        /// <summary>
        /// Returns script for onSmallColorChange, which copies the hex textbox value straight into
        /// the div background without checking its format.
        /// </summary>
        internal static string GetSmallColorChangeScript()
        {
            return "\r\nfunction onSmallColorChange(idDiv, idHex) {\r\n" +
                "\t\tvar obj = document.getElementById(idDiv);\r\n" +
                "\t\tvar objHex = document.getElementById(idHex);\r\n" +
                "\t\tif (obj && objHex) {\r\n" +
                "\t\t\ttry {\r\n" +
                "\t\t\t\tobj.style.backgroundColor = objHex.value;\r\n" +
                "\t\t\t}\r\n" +
                "\t\t\tcatch (ex) { ; }\r\n" +
                "\t\t}\r\n" +
                "\t}\r\n";
        }

        /// <summary>
        /// Returns script for onSmallColorDDChange, which copies the chosen dropdown value into the
        /// textbox and the preview div, then sets the dropdown back to the '' value.
        /// </summary>
        internal static string GetSmallColorDropDownChangeScript()
        {
            return "\r\nfunction onSmallColorDDChange(idDD, idTxt, idDiv) {\r\n" +
                "\t\tvar obj = document.getElementById(idTxt);\r\n" +
                "\t\tvar objDD = document.getElementById(idDD);\r\n" +
                "\t\tvar objDiv = document.getElementById(idDiv);\r\n" +
                "\t\tif (obj && objDD && objDiv) {\r\n" +
                "\t\t\ttry {\r\n" +
                "\t\t\t\tobj.value = objDD.value;\r\n" +
                "\t\t\t\tobjDiv.style.backgroundColor = objDD.value;\r\n" +
                "\t\t\t\tobjDD.value = '';\r\n" +
                "\t\t\t}\r\n" +
                "\t\t\tcatch (ex) { ; }\r\n" +
                "\t\t}\r\n" +
                "\t}\r\n";
        }
        #endregion

        #region FILES,Folders
        /// <summary>
        /// Reads AssemblyFileVersion of the assembly containing this code; an empty string means
        /// the attribute is absent.
        /// </summary>
        internal static string GetAssemblyVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            object[] vers = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            string ret = string.Empty;
            if (vers.Length > 0)
                ret = ((AssemblyFileVersionAttribute)vers[0]).Version;

            return ret;
        }
        /// <summary>
        /// Looks only at the extension, case-insensitively, and never at file contents: "photo.JPG"
        /// is an image, "scan.tiff" is not.
        /// </summary>
        internal static bool IsImageFileName(string fileName)
        {
            bool isImage = false;
            if (fileName.ToLower().EndsWith(".png") ||
                fileName.ToLower().EndsWith(".gif") ||
                fileName.ToLower().EndsWith(".bmp") ||
                fileName.ToLower().EndsWith(".jpg") ||
                fileName.ToLower().EndsWith(".jpeg"))
                isImage = true;

            return isImage;
        }

        internal static ArrayList GetAllCultures()
        {
            ArrayList arr = new ArrayList();
            // Reads from the Prirador.Calendar layouts folder, not from LayoutsPath. A file counts
            // as a culture only when its root element is "resources", and the culture name is the
            // file name without its extension.
            DirectoryInfo dir = new DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/Prirador.Calendar/"));
            foreach (FileInfo file in dir.GetFiles("*.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                // A file that is not well-formed XML throws out of the method; there is no catch
                // around the loop.
                doc.Load(file.FullName);
                if (doc.DocumentElement.Name.ToLower() == "resources")
                    arr.Add(file.Name.Substring(0, file.Name.LastIndexOf(".")));
            }
            return arr;
        }

        /// <summary>
        /// Builds the palette from the "value" attribute of each child of the colors.xml root and
        /// caches it for the request. If loading fails partway, the entries added so far are
        /// returned but not cached, so the next call reloads the file.
        /// </summary>
        internal static ArrayList GetHEXColors()
        {
            ArrayList arr = new ArrayList();

             // Without an HttpContext an empty list is returned and nothing is cached.
             if (HttpContext.Current == null)
                return arr;

              if (HttpContext.Current.Items.Contains(TabUtilities.tabsColorDataSourceKey))
                  arr = (ArrayList)HttpContext.Current.Items[TabUtilities.tabsColorDataSourceKey];
              else
              {
                  XmlDocument doc = new XmlDocument();
                  doc.XmlResolver = null;

                  try
                  {
                      doc.Load(HttpContext.Current.Server.MapPath(TabUtilities.LayoutsPath + "colors.xml"));
                      foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                         arr.Add(n.Attributes["value"].Value);                      
                      HttpContext.Current.Items.Add(TabUtilities.tabsColorDataSourceKey, arr);
                  }
                  catch
                  {}
              }

            return arr;
        }

        /// <summary>
        /// ResolveUrl makes the "~" path usable by the browser: subPath "tab.png" in an application
        /// at "/" gives "/_layouts/images/PriradorTabs/tab.png".
        /// </summary>
        internal static string BuildLayoutFolderPath(Page page, string subPath)
        {
            string layFolder = page.ResolveUrl(TabUtilities.LayoutsImagesPath + subPath);
            return layFolder;
        }
        #endregion controls
        /// <summary>
        /// Fills both lists with 24 entries valued "0" to "23". The label style depends on whether
        /// the culture's default date string contains "am" or "pm": under en-US midnight prints
        /// with "AM", so labels run "12 AM" to "11 PM"; otherwise labels are plain hours "0" to
        /// "23".
        /// </summary>
        internal static void SetTimeDrodown(DropDownList drpFrom, DropDownList drpTo)
        {
            drpFrom.Items.Clear();
            drpTo.Items.Clear();

            for (int i = 0; i < 24; i++)
            {
                DateTime dt = DateTime.MinValue;
                dt = dt.AddHours(i);
                string str = dt.ToString(CultureInfo.CurrentCulture);
                string resVal = "";
                if (str.ToLower().IndexOf("am") >= 0 || str.ToLower().IndexOf("pm") >= 0)
                    resVal = dt.ToString("h tt", CultureInfo.CurrentCulture);
                else
                    resVal = dt.Hour.ToString();

                drpFrom.Items.Add(new ListItem(resVal, i.ToString()));
                drpTo.Items.Add(new ListItem(resVal, i.ToString()));
            }
        }
        
        /// <summary>
        /// new Guid throws FormatException when the string is not a GUID.
        /// </summary>
        internal static SPListCollection GetAllListsInWeb(string guid)
        {
            return GetAllListsInWeb(new Guid(guid));
        }
        /// <summary>
        /// Answers whether the signed-in user holds ViewListItems on the web with id webGuid in the
        /// current site collection. A null CurrentUser returns false without elevating.
        /// </summary>
        internal static bool DoesWebHasAnyCalendarViewPermisions(Guid webGuid)
        {
            SPSecurity.CodeToRunElevated code = null;
            bool hasPerm = false;

            if (SPContext.Current.Web.CurrentUser == null)
                return hasPerm;

            if (code == null)
                code = delegate()
                {
                    // The SPSite is created inside the delegate, so it opens under the elevated
                    // identity; the permission check itself still names the current user's login.
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb web = site.OpenWeb(webGuid))
                        {
                            if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                hasPerm = true;   
                        }
                    }
                };

            SPSecurity.RunWithElevatedPrivileges(code);      
            return hasPerm;
        }
        /// <summary>
        /// Same elevated pattern as DoesWebHasAnyCalendarViewPermisions, but the check is
        /// ViewListItems on one list, and viewGuid is used as that list's id.
        /// </summary>
        internal static bool DoesWebHasViewPermisions(Guid webGuid, Guid viewGuid)
        {
            SPSecurity.CodeToRunElevated code = null;
            bool hasPerm = false;

            if (SPContext.Current.Web.CurrentUser == null)
                return hasPerm;

            if (code == null)
                code = delegate()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb web = site.OpenWeb(webGuid))
                        {
                            SPList list = web.Lists.GetList(viewGuid,false);
                            if(list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser,SPBasePermissions.ViewListItems))
                                  hasPerm = true;                            
                        }
                    }
                };

            SPSecurity.RunWithElevatedPrivileges(code);
            return hasPerm;
        }
        /// <summary>
        /// Same as DoesWebHasViewPermisions, but checks EditListItems on the list whose id is
        /// viewGuid.
        /// </summary>
        internal static bool DoesWebHasEditPermisions(Guid webGuid, Guid viewGuid)
        {
            SPSecurity.CodeToRunElevated code = null;
            bool hasPerm = false;

            if (SPContext.Current.Web.CurrentUser == null)
                return hasPerm;
            if (code == null)
                code = delegate()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb web = site.OpenWeb(webGuid))
                        {
                            SPList list = web.Lists.GetList(viewGuid,false);
                            if (list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.EditListItems))
                                hasPerm = true;
                        }
                    }
                };

            SPSecurity.RunWithElevatedPrivileges(code);
            return hasPerm;
        }

        /// <summary>
        /// Returns the lists of the web with id guid from the current site collection, or null for
        /// a signed-out user, a user without ViewListItems on that web, or an error during the
        /// check. It looks the web up through AllWebs rather than OpenWeb.
        /// </summary>
        internal static SPListCollection GetAllListsInWeb(Guid guid)
        {
            SPSecurity.CodeToRunElevated code = null;
            SPListCollection outLists = null;            

            if (SPContext.Current.Web.CurrentUser == null)
                return null;

            if(code == null)
                code = delegate()
                {
                    SPSite site = new SPSite(SPContext.Current.Site.ID);
                    {
                        SPWeb web = site.AllWebs[guid];
                        {
                            try
                            {
                                // The web and the site stay open, as the lists handed out belong to
                                // them. Errors while checking leave the result null.
                                if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                {
                                    outLists = web.Lists;
                                    // Reading Count makes the collection fetch its lists while
                                    // still inside the elevated delegate.
                                    int listCount = outLists.Count;
                                }
                            }
                            catch
                            { }
                        }
                    }
                };

            SPSecurity.RunWithElevatedPrivileges(code);
            return outLists;
        }
        /// <summary>
        /// The result is whatever VLicense.CheckLicense returns for the given web part.
        /// </summary>
        internal static bool CheckLicense(BaseWebPart lcb, bool withAdd)
        {            
            VLicense license = new VLicense();
            return license.CheckLicense(lcb);
        }

        /// <summary>
        /// Downloads the whole image with a GET and decodes it with GDI+ only to read its width and
        /// height. Any failure, such as a bad URL, a network error or data that is not an image,
        /// yields Size.Empty, which is 0 by 0.
        /// </summary>
        internal static Size ReadRemoteImageSize(string url)
        {
            Size ret = Size.Empty;

            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "GET";
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                using (System.IO.Stream ds = response.GetResponseStream())
                using (Bitmap bmp = new Bitmap(ds))
                    ret = new Size(bmp.Width, bmp.Height);
            }
            catch { }
            return ret;
        }
    }
    /// <summary>
    /// Holds a web part setting, the Id, that the attached converter persists as a JSON string; Id
    /// "abc" serializes to {"Id":"abc"}.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(WebPartPropsConverter))]
    public class WebPartProps
    {    
        public string Id { get; set; }
        /// <summary>
        /// JavaScriptSerializer.Deserialize needs this parameterless constructor to create the
        /// instance before it sets Id.
        /// </summary>
        public WebPartProps() { }
        public WebPartProps(String sId) 
        {
            Id = sId;
        }
        public string Serialize()
        {            
            JavaScriptSerializer js = new JavaScriptSerializer();
            return (js.Serialize(this));
        }
        /// <summary>
        /// Malformed JSON makes JavaScriptSerializer throw; nothing here catches it.
        /// </summary>
        public static WebPartProps Deserialize(string code)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.Deserialize<WebPartProps>(code);
        }
    }
    /// <summary>
    /// Lets WebPartProps be stored and restored as text by converting through its JSON form in both
    /// directions.
    /// </summary>
    public class WebPartPropsConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }
        /// <summary>
        /// Strings are treated as JSON and deserialized; any other source type goes to the base
        /// converter, which throws NotSupportedException.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
                return WebPartProps.Deserialize((string)value);
            else
                return base.ConvertFrom(context, culture, value);
        }
        /// <summary>
        /// Only WebPartProps to string uses JSON; every other pair is left to the base
        /// TypeConverter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(String) && value is WebPartProps)
            {              
                WebPartProps d = value as WebPartProps;
                return d.Serialize();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
