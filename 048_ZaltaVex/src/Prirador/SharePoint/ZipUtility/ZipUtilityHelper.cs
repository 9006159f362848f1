using System;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Net;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;

using Prirador.SharePoint.ZipUtility;

namespace Prirador.SharePoint.ZipUtility
{
    /// <summary>
    /// Helper functions set
    /// </summary>
    internal class ZipUtilityHelper
	{
		internal const string LocalizationKey = "__CurrentZipUtilityLocalization";
		private const string cCachedResources = "__PriradorZipUtilityResources_";
		internal const string LayoutsPath = @"~/_layouts/15/PriradorZipUtility/";
		internal const string ImagesPath = @"~/_layouts/15/images/PriradorZipUtility/";
		private const string cColorsDataSource = "__ZipUtilityColorsDataSource";
#pragma warning disable 1591

		/// <summary>
		/// Set selection of drop-down list by value
		/// </summary>
		/// <param name="pListBox">Drop-down list</param>
		/// <param name="pValue">Selected value</param>
		public static void SelectDropDownItem(DropDownList pListBox, object pValue)
		{
			// An empty list returns early, so an existing selection state is left as it is.
			if (pListBox.Items.Count == 0) return;

			ListItem li = pListBox.SelectedItem;
			// DropDownList allows only one selected item, so the current one is cleared before a
			// new value is marked.
			if (li != null) li.Selected = false;

			if (pValue != null)
			{
				// Values are matched by their string form, so an int 5 matches an item whose value
				// is "5". When no item matches, nothing is left selected.
				li = pListBox.Items.FindByValue(pValue.ToString());
				if (li != null) li.Selected = true;
			}
		}

		/// <summary>
		/// Set selection of radio button list by value
		/// </summary>
		/// <param name="pListBox">Radio button list</param>
		/// <param name="pValue">Selected value</param>
		public static void SelectRadioItem(RadioButtonList pListBox, object pValue)
		{
			ListItem li = pListBox.SelectedItem;
			if (li != null) li.Selected = false;

			if (pValue != null)
			{
				li = pListBox.Items.FindByValue(pValue.ToString());
				if (li != null) li.Selected = true;
			}
		}

		/// <summary>
		/// Set selection of list box by value
		/// </summary>
		/// <param name="pListBox">List box</param>
		/// <param name="pValue">Selected value</param>
		/// <param name="pClearSelection">If 'true', clear current selection first</param>
		public static void SelectListBoxItems(ListBox pListBox, object pValue, bool pClearSelection)
		{
			if (pListBox.Items.Count == 0) return;

			// When clearing is off, the matched item is added to the existing multi-selection.
			if (pClearSelection)
				foreach (ListItem li in pListBox.Items) li.Selected = false;

			if (pValue != null)
			{
				ListItem li = pListBox.Items.FindByValue(pValue.ToString());
				if (li != null) li.Selected = true;
			}
		}

		/// <summary>
		/// Check if license is valid
		/// </summary>
		/// <returns>Return 'true' if license is valid</returns>
		internal static bool ValidateLicense()
		{
			ZaltaVex.Licensing.v3.SecureLicense sl = null;
			ZaltaVex.Licensing.v3.LicenseValidationRequestInfo request = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
			try
			{
				// Validation runs under elevated privileges, and any exception from it is
				// swallowed, so a throwing validator leaves sl null and the method returns false.
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					// The licence is looked up against the BaseLicPage type, so the result depends
					// on that type's licence configuration, not on this helper class.
					sl = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, typeof(BaseLicPage), request);
				});
			}
			catch {}

			if (sl != null) return true;
			return false;
		}

		/// <summary>
		/// Find control in Control collection
		/// </summary>
		/// <param name="pCC">Control collecton to search control in</param>
		/// <param name="pControlName">Searching connect name</param>
		/// <returns>Return founded controls or null reference</returns>
		internal static Control FindControlById(ControlCollection pCC, string pControlName)
		{
			Control res = null;

			if (pCC == null) return res;
			if (pCC.Count == 0) return res;

			foreach (Control c in pCC)
			{
				if (c.ID == pControlName)
				{
					res = c;
					break;
				}
				// Depth-first search: each control's whole subtree is searched before its next
				// sibling, and the first match wins.
				res = FindControlById(c.Controls, pControlName);
				if (res != null) break;
			};
			return res;
		}

		/// <summary>
		/// Check license on page
		/// </summary>
		/// <param name="pLoginPage">License page</param>
		/// <param name="pWithAdd">Search license on Login page properties</param>
        /// <returns>Return 'true' if license is  valid. Show notification and accept license purchase if license is not valid.</returns>
        internal static bool CheckLicense(BaseLicPage pLoginPage, bool pWithAdd)
		{
			VLicense vl = new VLicense();
			return vl.CheckLicense(pLoginPage, pWithAdd);
		}

		/// <summary>
		/// Convert RGB color string to Int color
		/// </summary>
		/// <param name="pRGB">RGB color string (rgb(0, 0, 255))</param>
		/// <returns>Int value of color</returns>
		public static int ParseColorToArgb(string pRGB)
		{
			pRGB = pRGB.Trim().ToLower();
			// The input must look like "rgb(R, G, B)": the first four characters "rgb(" are
			// skipped and values are cut at commas and at ")". For "rgb(0, 0, 255)" this gives
			// "0", " 0" and " 255"; int.Parse accepts the leading spaces. A string without a comma
			// or ")" throws here, before the try below.
			string R = pRGB.Substring(4, pRGB.IndexOf(",") - 4);
			pRGB = pRGB.Substring(pRGB.IndexOf(",") + 1);
			string G = pRGB.Substring(0, pRGB.IndexOf(","));
			pRGB = pRGB.Substring(pRGB.IndexOf(",") + 1);
			string B = pRGB.Substring(0, pRGB.IndexOf(")"));

			Color c = Color.Empty;

			int res = c.ToArgb();

			try
			{
				// A component outside 0..255 or a non-number makes FromArgb or Parse throw, and
				// the result stays Color.Empty.ToArgb(), which is 0.
				c = Color.FromArgb(int.Parse(R), int.Parse(G), int.Parse(B));
				res = c.ToArgb();
			}
			catch { }
			return res;
		}

		/// <summary>
		/// Convert RGB string to HEX string
		/// </summary>
		/// <param name="pRGB">RGB color string (rgb(0, 0, 255))</param>
		/// <returns>Hex string for color (#0000FF)</returns>
		public static string ParseColorToHex(string pRGB)
		{
			pRGB = pRGB.Trim().ToLower();
			string R = pRGB.Substring(4, pRGB.IndexOf(",") - 4);
			pRGB = pRGB.Substring(pRGB.IndexOf(",") + 1);
			string G = pRGB.Substring(0, pRGB.IndexOf(","));
			pRGB = pRGB.Substring(pRGB.IndexOf(",") + 1);
			string B = pRGB.Substring(0, pRGB.IndexOf(")"));

			string res = string.Empty;

			try
			{
				// byte.Parse limits each component to 0..255; outside that range the method
				// returns an empty string. Single-digit hex is padded below, so 10 becomes "0A"
				// and rgb(10, 0, 255) gives "#0A00FF".
				string sR = byte.Parse(R).ToString("X");
				string sG = byte.Parse(G).ToString("X");
				string sB = byte.Parse(B).ToString("X");

				res = string.Format("#{0}{1}{2}",
									(sR.Length == 1) ? "0" + sR : sR,
									(sG.Length == 1) ? "0" + sG : sG,
									(sB.Length == 1) ? "0" + sB : sB);
			}
			catch { }
			return res;
		}

		/// <summary>
		/// Convert int color value to string RGB
		/// </summary>
		/// <param name="pColor">Color int value</param>
		/// <returns>Color RGB string</returns>
		internal static string ArgbToHex(int pColor)
		{
			Color c = Color.FromArgb(pColor);

			// Alpha is dropped and the output is lower-case, for example -16776961 (opaque blue)
			// gives "#0000ff".
			return string.Format("#{0}{1}{2}",
								(c.R.ToString("x").Length == 1) ? "0" + c.R.ToString("x") : c.R.ToString("x"),
								(c.G.ToString("x").Length == 1) ? "0" + c.G.ToString("x") : c.G.ToString("x"),
								(c.B.ToString("x").Length == 1) ? "0" + c.B.ToString("x") : c.B.ToString("x"));

		}

		/// <summary>
		/// Convert HEX string to int color
		/// </summary>
		/// <param name="pColor">HEX color string (#0000FF)</param>
		/// <returns>Color int</returns>
		internal static int HexToArgb(string pColor)
		{
			Color c = Color.Empty;
			int i = c.ToArgb();

			if (pColor.StartsWith("#")) pColor = pColor.Substring(1);
			// Three-digit shorthand is doubled per digit, so "#0af" becomes "00aaff". Lengths
			// other than 3 or 6 after the "#" is removed give Color.Empty.ToArgb(), which is 0.
			if (pColor.Length == 3) pColor = string.Format("{0}{0}{1}{1}{2}{2}", pColor.Substring(0, 1), pColor.Substring(1, 1), pColor.Substring(2, 1));
			if (pColor.Length == 6)
			{
				string s1 = pColor.Substring(0, 2);
				string s2 = pColor.Substring(2, 2);
				string s3 = pColor.Substring(4, 2);
				// Invalid hex digits throw FormatException here; no catch is applied in this
				// method.
				int i1 = int.Parse(s1, System.Globalization.NumberStyles.AllowHexSpecifier);
				int i2 = int.Parse(s2, System.Globalization.NumberStyles.AllowHexSpecifier);
				int i3 = int.Parse(s3, System.Globalization.NumberStyles.AllowHexSpecifier);

				// FromArgb with three arguments sets alpha to 255, so "#0000FF" returns -16776961.
				c = Color.FromArgb(i1, i2, i3);
				i = c.ToArgb();
			}
			return i;
		}

		/// <summary>
		/// Set localization of page according to localization name
		/// </summary>
		/// <param name="pLocalization">Localization name</param>
		public static void SetCurrentLocalization(string pLocalization)
		{
			if (HttpContext.Current.Items.Contains(LocalizationKey))
			{
				HttpContext.Current.Items[LocalizationKey] = pLocalization;
			}
			else
			{
				// Items.Add throws on an existing key, which is why the key is checked for and
				// overwritten above.
				HttpContext.Current.Items.Add(LocalizationKey, pLocalization);
			}
		}

		/// <summary>
		/// Get localized string value by ID
		/// </summary>
		/// <param name="pStringID">String ID</param>
		/// <returns>Localized string or original ID string</returns>
		public static string GetCurrentResource(string pStringID)
		{
			// Outside a request, such as in a timer job, there is no Items collection to read the
			// localization from.
			if (HttpContext.Current == null) return string.Empty;

			string sLocalization = string.Empty;
			if (HttpContext.Current.Items.Contains(LocalizationKey))
				sLocalization = (string)HttpContext.Current.Items[LocalizationKey];

			// With no localization set for this request, an empty string is returned instead of
			// the ID, unlike LoadResource's fallback.
			if (string.IsNullOrEmpty(sLocalization)) return string.Empty;

			return LoadResource(HttpContext.Current.Server, sLocalization, pStringID);
		}

		/// <summary>
		/// Get localized string value by ID
		/// </summary>
		/// <param name="pPage">Page instance</param>
		/// <param name="pLocalization">Localization name</param>
		/// <param name="pStringID">String ID</param>
		/// <returns>Localized string or original ID string</returns>
		public static string GetResourceForPage(Page pPage, string pLocalization, string pStringID)
		{
			return LoadResource(pPage.Server, pLocalization, pStringID);
		}

		/// <summary>
		/// Get localized string value by ID
		/// </summary>
		/// <param name="pServerUtil">Server utilities (Server.MapPath)</param>
		/// <param name="pLocalization">Localization name</param>
		/// <param name="pStringID">String ID</param>
		/// <returns>Localized string or original ID string</returns>
		public static string LoadResource(HttpServerUtility pServerUtil, string pLocalization, string pStringID)
		{
			Dictionary<string, string> dic = new Dictionary<string, string>();

			// Parsed resource files are cached in HttpContext.Items under one key per localization
			// name, so each XML file is read at most once per request and the cache is dropped
			// when the request ends.
			if (HttpContext.Current.Items.Contains(cCachedResources + pLocalization))
			{
				dic = (Dictionary<string, string>)HttpContext.Current.Items[cCachedResources + pLocalization];
			}
			else
			{
				// Create and fill dictionary
				XmlDocument idoc = new XmlDocument();
				// Clearing the resolver stops the loader from fetching external DTDs or entities
				// referenced by the XML file.
				idoc.XmlResolver = null;
				try
				{
					idoc.Load(pServerUtil.MapPath(LayoutsPath + pLocalization + ".xml"));
					foreach (XmlNode nd in idoc.DocumentElement.ChildNodes)
					{
						// Non-element children such as comments or text nodes have null Attributes
						// and are skipped; an element without an "id" attribute, or a duplicate
						// id, throws and sends the whole lookup to the catch.
						if (nd.Attributes != null)
							dic.Add(nd.Attributes["id"].Value, nd.InnerText);
					}
					HttpContext.Current.Items.Add(cCachedResources + pLocalization, dic);
				}
				catch
				{
					// On any load or parse failure nothing is cached, so the next call in the same
					// request tries the file again, and the caller gets the ID itself as the
					// fallback text.
					return pStringID;
				}

			}

			if (dic.ContainsKey(pStringID))
				return dic[pStringID];

			return pStringID;
		}

		/// <summary>
		/// Get JS script for color on picker
		/// </summary>
		/// <returns>JS script string</returns>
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
		/// Get JS script for small color changing 
		/// </summary>
		/// <returns>JS script string</returns>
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
		/// Get JS script for small color changing from drop-down list
		/// </summary>
		/// <returns>JS script string</returns>
		internal static string GetSmallColorDropDownScript()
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
		/// Check permission for current user on SPWeb
		/// </summary>
		/// <param name="pWID">SPWeb ID</param>
		/// <returns>Return 'true' if user has read permissions</returns>
		internal static bool HasWebAccess(Guid pWID)
		{
			bool res = false;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate ()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(pWID))
						{
							// The web is opened with elevated rights but the check is made for the
							// real user's login name, so the result reflects that user's own
							// rights.
							if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems)) res = true;
						}
					}
				});
			}
			return res;
		}

		/// <summary>
		/// Check permission for current user on list
		/// </summary>
		/// <param name="pWID">SPWeb ID</param>
		/// <param name="pLID">SPList ID</param>
		/// <returns>Return 'true' if user has read permissions</returns>
		internal static bool HasListAccess(Guid pWID, Guid pLID)
		{
			bool res = false;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(pWID))
						{
							// GetList with false returns null for an unknown list ID instead of
							// throwing, so the call on the result then throws.
							if (web.Lists.GetList(pLID, false).DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems)) res = true;
						}
					}
				});
			}
			return res;
		}

		/// <summary>
		/// Check permission for current user on list
		/// </summary>
		/// <param name="pWID">SPWeb ID</param>
		/// <param name="pLID">SPList ID</param>
		/// <returns>Return 'true' if user has edit permissions</returns>
		internal static bool HasListItemAccess(Guid pWID, Guid pLID)
		{
			bool res = false;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate ()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(pWID))
						{
							// Edit access here means EditListItems on the list, a stricter check
							// than the ViewListItems used by HasListAccess.
							if (web.Lists.GetList(pLID, false).DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.EditListItems)) res = true;
						}
					}
				});
			}
			return res;
		}

        /// <summary>
        /// Return current file version of the assembly
        /// </summary>
        /// <returns>Version string</returns>
        internal static string GetAssemblyVersion()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			string res = string.Empty;
			// The attribute is absent when the assembly has no AssemblyFileVersion; an empty
			// string is returned in that case.
			if (attributes.Length == 0) return res;
			return ((AssemblyFileVersionAttribute)attributes[0]).Version;
		}

		/// <summary>
		/// Determine, if file path is an image
		/// </summary>
		/// <param name="pFileName">File path</param>
		/// <returns>Return 'true" if file path is an image</returns>
		internal static bool IsImageFile(string pFileName)
		{
			bool res = false;
			// The extension check ignores letter case, so "PHOTO.JPG" counts as an image.
			bool bPNG = pFileName.ToLower().EndsWith(".png");
			bool bGIF = pFileName.ToLower().EndsWith(".gif");
			if (
				pFileName.ToLower().EndsWith(".bmp")
				|| pFileName.ToLower().EndsWith(".jpg")
				|| bGIF
				|| pFileName.ToLower().EndsWith(".jpeg")
				|| bPNG)
			{
				res = true;
			};
			return res;
		}

		/// <summary>
		/// Get names of resource files in calendar folder
		/// </summary>
		/// <returns>List of resource file names without extension</returns>
		internal static ArrayList GetCalendarNames()
		{
			ArrayList res = new ArrayList();
			DirectoryInfo di = new DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/Prirador.Calendar/"));
			FileInfo[] fi = di.GetFiles("*.xml");
			foreach (FileInfo f in fi)
			{
				XmlDocument xd = new XmlDocument();
				xd.XmlResolver = null;
				xd.Load(f.FullName);
				// Only files whose root element is "resources" (in any letter case) count; a
				// malformed XML file throws out of the whole method.
				if (xd.DocumentElement.Name.ToLower() == "resources")
					res.Add(f.Name.Substring(0, f.Name.LastIndexOf(".")));
			}
			return res;
		}

		/// <summary>
		/// Colors list, used on picker and drop-down
		/// </summary>
		/// <returns>ArrayList of color strings</returns>
		internal static ArrayList GetColors()
		{
			ArrayList res = new ArrayList();

			if (HttpContext.Current == null) return res;

			// The colour list is cached for the request, and after a failed load it is not cached,
			// so a later call in the same request tries the file again.
			if (HttpContext.Current.Items.Contains(cColorsDataSource))
			{
				res = (ArrayList)HttpContext.Current.Items[cColorsDataSource];
			}
			else
			{
				XmlDocument xd = new XmlDocument();
				xd.XmlResolver = null;
				try
				{
					xd.Load(HttpContext.Current.Server.MapPath("~/_layouts/15/PriradorZipUtility/colors.xml"));
					foreach (XmlNode xn in xd.DocumentElement.ChildNodes)
						res.Add(xn.Attributes["value"].Value);
				
					HttpContext.Current.Items.Add(cColorsDataSource, res);
				}
				catch {}
			}

			return res;
		}

		/// <summary>
		/// Get Image URL
		/// </summary>
		/// <param name="pPage">Page instance</param>
		/// <param name="pImage">Image file name</param>
		/// <returns>URL of Image</returns>
		internal static string GetImageUrl(Page pPage, string pImage)
		{
			return pPage.ResolveUrl(ImagesPath + pImage);
		}

		/// <summary>
		/// Get list collection of Web (object) by guid
		/// </summary>
		/// <param name="pWebID">Web GUID string</param>
		/// <returns>SPListCollection of SPWeb</returns>
		internal static SPListCollection GetListsForWeb(string pWebID)
		{
			return ZipUtilityHelper.GetWebLists(new Guid(pWebID));
		}

		/// <summary>
		/// Get list collection of Web (object) by guid
		/// </summary>
		/// <param name="pWebID">Web GUID</param>
		/// <returns>SPListCollection of SPWeb</returns>
		internal static SPListCollection GetWebLists(Guid pWebID)
		{
			SPListCollection lists = null;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate ()
				{
					SPSite site = new SPSite(SPContext.Current.Site.ID);
					{
						SPWeb web = site.AllWebs[pWebID];
						{
							try
							{
								// Lists are returned only when the current user has ViewListItems
								// on that web; otherwise, or when the check throws, the result is
								// null.
								if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
								{
									lists = web.Lists;
									// Reading the count loads the list data while the web is still open.
									int listCount = lists.Count;
								}
							}
							catch {}
						}
					}
				});
			}
			return lists;
		}

		/// <summary>
		/// Get image size
		/// </summary>
		/// <param name="pImageURL">File URL</param>
		/// <returns>Image size</returns>
		internal static System.Drawing.Size GetImageSize(string pImageURL)
		{
			System.Drawing.Size sz = Size.Empty;
			try
			{
				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(pImageURL);
				request.Method = "GET";
				// The response stream is decoded by System.Drawing, so any download, network or
				// format failure lands in the catch and the method returns Size.Empty (0 x 0)
				// rather than throwing.
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (Stream stream = response.GetResponseStream())
				using (Bitmap b = new Bitmap(stream))
				{
					sz = new Size(b.Width, b.Height);
				}
			}
			catch {}
			return sz;
		}

#pragma warning restore 1591
	}
}
