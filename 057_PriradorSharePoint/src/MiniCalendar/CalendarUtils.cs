/*
 * Static helpers for the mini calendar: they select items in ASP.NET list controls, convert
 * colours between "rgb(r, g, b)" strings, hex strings and ARGB integers, emit small client scripts
 * for colour previews, and format time ranges and query strings. Localized strings and the colour
 * palette are read from XML files under the layouts folder and cached in HttpContext.Items, so
 * each file is parsed at most once per request, and SetLocalization must run earlier in the
 * request than GetLocalizedString. The permission and list-collection helpers read the current
 * SharePoint user first, then reopen the site inside an elevated delegate. There they test that
 * user's rights, or the anonymous mask, on the target web or list. DeserializeDataSourceConfig
 * turns a client JSON description into the data source settings stored in the web part on the
 * page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.IO;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Drawing;
using System.Reflection;
using System.Net;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.MiniCalendar
{
	/// <summary>
	/// Common methods, functions
	/// </summary>
	internal class CalendarUtils
	{
		/// <summary>
		/// Key in HttpContext.Items holding the locale file name chosen by SetLocalization; the
		/// value lasts only as long as the current request.
		/// </summary>
		internal const String CurrentLocalizationKey = "__CurrentMiniCalendarLocalization";
		/// <summary>
		/// Prefix for per-request cache entries of parsed locale dictionaries; the locale name is
		/// appended, so each locale gets its own entry.
		/// </summary>
		private const String ResourcesKeyPrefix = "__PriradorMiniCalendarResources_";
		/// <summary>
		/// App-relative folder holding the locale XML files and colors.xml; it is resolved with
		/// Server.MapPath before any file is read.
		/// </summary>
		internal const String LayoutsFolderUrl = "~/_layouts/15/PriradorMiniCalendar/";
		/// <summary>
		/// App-relative folder for calendar images, turned into a browser URL by ResolveImageUrl.
		/// </summary>
		internal const String CalendarImagesFolderUrl = "~/_layouts/15/images/PriradorMiniCalendar/";
		/// <summary>
		/// Key under which GetColorList caches its parsed palette for the rest of the request.
		/// </summary>
		private const String ColorsDataSourceKey = "__ColorsDataSource";


		/// <summary>
		/// Moves the selection to the item whose value equals value.ToString(). The old item is
		/// cleared first because a DropDownList may not render with two items marked Selected. If
		/// value is null or not found, no item stays explicitly selected, and an empty list is left
		/// untouched.
		/// </summary>
		public static void SelectDropDownItem(DropDownList ctr, object value)
		{
			if (ctr.Items.Count == 0)
				return;
			ListItem item = ctr.SelectedItem;
			if (item != null)
				item.Selected = false;

			if (value != null)
			{
				item = ctr.Items.FindByValue(value.ToString());
				if (item != null)
					item.Selected = true;
			}
		}

		/// <summary>
		/// Same selection swap for a RadioButtonList, but without the empty-list shortcut; a null
		/// or unmatched value leaves every button cleared.
		/// </summary>
		public static void SelectRadioItem(RadioButtonList ctr, object value)
		{
			ListItem item = ctr.SelectedItem;
			if (item != null)
				item.Selected = false;

			if (value != null)
			{
				item = ctr.Items.FindByValue(value.ToString());
				if (item != null)
					item.Selected = true;
			}
		}

		/// <summary>
		/// Selects the item matching value; with deselectCurrent false the item is added to the
		/// existing selection, so repeated calls build up a multi-selection one value at a time.
		/// </summary>
		public static void SelectListBoxItems(ListBox ctr, object value, bool deselectCurrent)
		{
			if (ctr.Items.Count == 0)
				return;

			if (deselectCurrent)
			{
				foreach (ListItem li in ctr.Items)
				{
					if (li.Selected)
						li.Selected = false;
				}
			}
			if (value != null)
			{
				ListItem item = ctr.Items.FindByValue(value.ToString());
				if (item != null)
					item.Selected = true;
			}
		}

		/// <summary>
		/// Parses "rgb(r, g, b)" into an ARGB integer with full alpha. Substring from index 4 skips
		/// the "rgb(" prefix, and each part is then cut at the next comma or at the closing
		/// bracket; int.Parse tolerates the spaces after the commas. Example: "RGB(10, 20, 30)" is
		/// lowercased and yields 10, 20 and 30.
		/// </summary>
		public static int ParseRgbColor(string jQueryColorValue)
		{
			jQueryColorValue = jQueryColorValue.Trim().ToLower();
			string r = jQueryColorValue.Substring(4, jQueryColorValue.IndexOf(",") - 4);
			jQueryColorValue = jQueryColorValue.Substring(jQueryColorValue.IndexOf(",") + 1);
			string g = jQueryColorValue.Substring(0, jQueryColorValue.IndexOf(","));
			jQueryColorValue = jQueryColorValue.Substring(jQueryColorValue.IndexOf(",") + 1);
			string b = jQueryColorValue.Substring(0, jQueryColorValue.IndexOf(")"));

			int res = Color.Empty.ToArgb(); 
			// Color.FromArgb throws for a component outside 0–255 and int.Parse throws for a
			// non-number; either failure is swallowed and the Color.Empty value is returned.
			try
			{
				res = Color.FromArgb(int.Parse(r), int.Parse(g), int.Parse(b)).ToArgb();
			}
			catch { 
			}
			return res;
		}

		/// <summary>
		/// Cuts the string exactly as ParseRgbColor does, but returns an uppercase "#RRGGBB" string
		/// instead of an integer.
		/// </summary>
		public static string ParseRgbToHex(string jQueryColorValue)
		{
			jQueryColorValue = jQueryColorValue.Trim().ToLower();
			string r = jQueryColorValue.Substring(4, jQueryColorValue.IndexOf(",") - 4);
			jQueryColorValue = jQueryColorValue.Substring(jQueryColorValue.IndexOf(",") + 1);
			string g = jQueryColorValue.Substring(0, jQueryColorValue.IndexOf(","));
			jQueryColorValue = jQueryColorValue.Substring(jQueryColorValue.IndexOf(",") + 1);
			string b = jQueryColorValue.Substring(0, jQueryColorValue.IndexOf(")"));

			string res = string.Empty;
			try
			{
				
				// byte.Parse rejects values outside 0–255, which leaves the result empty. Single
				// hex digits are left-padded below, so "rgb(1, 171, 255)" gives "01", "AB" and
				// "FF", and the result is "#01ABFF".
				string rgb_r = byte.Parse(r).ToString("X");
				string rgb_g = byte.Parse(g).ToString("X");
				string rgb_b = byte.Parse(b).ToString("X");
				res = string.Format(
					"#{0}{1}{2}",
					((rgb_r.Length == 1) ? "0" + rgb_r : rgb_r),
					((rgb_g.Length == 1) ? "0" + rgb_g : rgb_g),
					((rgb_b.Length == 1) ? "0" + rgb_b : rgb_b)
					);
			}
			catch
			{
			}
			return res;
		}

		/// <summary>
		/// Writes the red, green and blue bytes of an ARGB integer as lowercase "#rrggbb" and drops
		/// the alpha byte. Example: R=1, G=171, B=255 gives "#01abff". Together with HexToArgb it
		/// round-trips the RGB part of a colour.
		/// </summary>
		internal static string ColorToHex(int value)
		{
			string res = string.Empty;
			Color col = Color.FromArgb(value);
			res = string.Format(
				"#{0}{1}{2}",
				((col.R.ToString("x").Length == 1) ? "0" + col.R.ToString("x") : col.R.ToString("x")),
				((col.G.ToString("x").Length == 1) ? "0" + col.G.ToString("x") : col.G.ToString("x")),
				((col.B.ToString("x").Length == 1) ? "0" + col.B.ToString("x") : col.B.ToString("x"))
				);
			return res;
		}

		/// <summary>
		/// Accepts "#rrggbb", "rrggbb" or the three-digit short form and returns the ARGB integer
		/// with full alpha. Any other length returns the Color.Empty value, and non-hex digits make
		/// int.Parse throw here uncaught.
		/// </summary>
		internal static int HexToArgb(string rgb16Val)
		{
			int res = Color.Empty.ToArgb();
			if (rgb16Val.StartsWith("#"))
				rgb16Val = rgb16Val.Substring(1);
			// The short form doubles each digit: "#abc" becomes "aabbcc", which parses to R=170,
			// G=187, B=204.
			if (rgb16Val.Length == 3)
				rgb16Val = string.Format(
					"{0}{0}{1}{1}{2}{2}",
					rgb16Val.Substring(0, 1),
					rgb16Val.Substring(1, 1),
					rgb16Val.Substring(2, 1)
					);
			if (rgb16Val.Length == 6)
			{
				string hexR = rgb16Val.Substring(0, 2);
				string hexG = rgb16Val.Substring(2, 2);
				string hexB = rgb16Val.Substring(4, 2);
				int r = int.Parse(hexR, NumberStyles.AllowHexSpecifier);
				int g = int.Parse(hexG, NumberStyles.AllowHexSpecifier);
				int b = int.Parse(hexB, NumberStyles.AllowHexSpecifier);
				res = Color.FromArgb(r, g, b).ToArgb();
			}
			return res;
		}
		/// <summary>
		/// Records which locale file GetLocalizedString uses for the rest of this request;
		/// overwriting an existing entry lets a later call switch the locale mid-request.
		/// </summary>
		public static void SetLocalization(string localizationFileName)
		{
			if (HttpContext.Current.Items.Contains(CurrentLocalizationKey))
				HttpContext.Current.Items[CurrentLocalizationKey] = localizationFileName;
			else
				HttpContext.Current.Items.Add(CurrentLocalizationKey, localizationFileName);
		}

		/// <summary>
		/// Returns an empty string rather than the key when there is no HTTP context or no locale
		/// was set for the request. Otherwise it delegates to LoadResources, which falls back to
		/// the key itself.
		/// </summary>
		public static string GetLocalizedString(string key)
		{
			if (HttpContext.Current == null)
				return String.Empty;
			string locale = String.Empty;
			if (HttpContext.Current.Items.Contains(CurrentLocalizationKey))
				locale = (string)HttpContext.Current.Items[CurrentLocalizationKey];
			if (String.IsNullOrEmpty(locale))
				return String.Empty;
			return LoadResources(HttpContext.Current.Server, locale, key);
		}

		/// <summary>
		/// Looks a key up in an explicitly given locale, bypassing the locale stored by
		/// SetLocalization.
		/// </summary>
		public static string GetLocalizedStringForPage(Page p, string locale, string key)
		{
			return LoadResources(p.Server, locale, key);
		}

		/// <summary>
		/// Loads "&lt;locale&gt;.xml" from the layouts folder into an id-to-text dictionary and
		/// caches it for the request. Each child of the root contributes its id attribute as the
		/// key and its inner text as the value; nodes without attributes, such as comments or text,
		/// are skipped. A key that is not found comes back unchanged.
		/// </summary>
		public static string LoadResources(HttpServerUtility server, string locale, string key)
		{
			Dictionary<string, string> localeResources = new Dictionary<string, string>();
			// check if we are already did that
			if (HttpContext.Current.Items.Contains(ResourcesKeyPrefix + locale))
				localeResources = (Dictionary<string, string>)HttpContext.Current.Items[ResourcesKeyPrefix + locale];
			else
			{
				XmlDocument localeXml = new XmlDocument();
				localeXml.XmlResolver = null;
				try
				{
					localeXml.Load(server.MapPath(LayoutsFolderUrl + locale + ".xml"));
					foreach (XmlNode xn in localeXml.DocumentElement.ChildNodes)
					{
						if (xn.Attributes != null)
							localeResources.Add(xn.Attributes["id"].Value, xn.InnerText);
					}
					// The dictionary is cached only after the whole file has been read. A load
					// error, an element without an id or a repeated id throws before this line, so
					// the key is returned and the next call reads the file again.
					HttpContext.Current.Items.Add(ResourcesKeyPrefix + locale, localeResources);
				}
				catch
				{
					// fail to load needed localization xml
					// return key itself
					return key;
				}
			}
			if (localeResources.ContainsKey(key))
				return localeResources[key];
			return key;
		}

		/// <summary>
		/// Returns a client function that reads red, green and blue inputs, converts each with
		/// parseInt to a two-digit hex pair and paints the target element's background. For example
		/// 255, 0 and 16 become "#ff0010". If any of the four elements is missing, nothing is
		/// changed.
		/// </summary>
		internal static string GetColorChangeScript()
		{
			string script = @"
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
			return script;
		}

		/// <summary>
		/// Returns a client function that copies a text box's value straight into an element's
		/// background, so the text must already be a CSS colour such as "#01abff".
		/// </summary>
		internal static string GetSmallColorChangeScript()
		{
			string script = @"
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
			return script;
		}

		/// <summary>
		/// Returns a client function for a colour drop-down: the chosen value goes into the text
		/// box and the preview element, then the drop-down is reset to ''. Because of the reset,
		/// picking the same entry again still registers as a change.
		/// </summary>
		internal static string GetSmallColorDropDownChangeScript()
		{
			string script = @"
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
			return script;
		}

		/// <summary>
		/// Tells whether the caller may view list items in the web with the given id in the current
		/// site collection. The user is read from SPContext before elevation, so the check still
		/// concerns the real caller; the site is reopened inside the elevated delegate so the web
		/// can be opened and queried. An anonymous caller passes only if the web's anonymous mask
		/// contains ViewListItems.
		/// </summary>
		internal static bool CanReadWeb(Guid id)
		{
			// Set from inside the delegate through the closure; it stays false when the permission
			// is missing.
			bool result = false;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			if (currentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(id))
						{
							if (web.DoesUserHavePermissions(currentUser.LoginName, SPBasePermissions.ViewListItems))
								result = true;
						}
					}
				});
			}
			else
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(id))
						{
							if ((web.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
								result = true;
						}
					}
				});
			}
			return result;
		}

		/// <summary>
		/// Same check against another site collection given by URL. An empty URL, or one equal to
		/// the current site's URL compared case-insensitively, reuses CanReadWeb.
		/// </summary>
		internal static bool CanReadWebInSite(string executionUrl, Guid id)
		{
			if (string.IsNullOrEmpty(executionUrl) || string.Equals(executionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
				return CalendarUtils.CanReadWeb(id);

			bool result = false;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			if (currentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(executionUrl))
					{
						using (SPWeb web = site.OpenWeb(id))
						{
							if (web.DoesUserHavePermissions(currentUser.LoginName, SPBasePermissions.ViewListItems))
								result = true;
						}
					}
				});
			}
			else
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(executionUrl))
					{
						using (SPWeb web = site.OpenWeb(id))
						{
							if ((web.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
								result = true;
						}
					}
				});
			}
			return result;
		}
	
		/// <summary>
		/// Per-list version of CanReadWeb: opens the web and the list by id under elevation and
		/// asks whether the captured user, or anonymous users through the list's mask, may view
		/// items.
		/// </summary>
		internal static bool CanReadList(Guid webId, Guid listId)
		{
			bool result = false;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			if (currentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
								result = true;
						}
					}
				});
			}
			else
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if ((list.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
								result = true;
						}
					}
				});
			}
			return result;
		}

		/// <summary>
		/// Cross-site version of CanReadList. For a signed-in user it reads the user's effective
		/// permissions on the list and tests the ViewListItems bit, rather than calling
		/// DoesUserHavePermissions.
		/// </summary>
		internal static bool CanReadListInSite(string executionUrl, Guid webId, Guid listId)
		{
			if (string.IsNullOrEmpty(executionUrl) || string.Equals(executionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
				return CalendarUtils.CanReadList(webId, listId);

			bool result = false;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			if (currentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(executionUrl))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if ((list.GetUserEffectivePermissions(currentUser.LoginName) & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
								result = true;
						}
					}
				});
			}
			else
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(executionUrl))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if ((list.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
								result = true;
						}
					}
				});
			}
			return result;
		}

		/// <summary>
		/// Same shape as CanReadList but tests EditListItems, so a user who can only read items
		/// gets false.
		/// </summary>
		internal static bool CanEditList(Guid webId, Guid listId)
		{
			bool result = false;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			if (currentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if (list.DoesUserHavePermissions(currentUser, SPBasePermissions.EditListItems))
								result = true;
						}
					}
				});
			}
			else
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(SPContext.Current.Site.ID))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if ((list.AnonymousPermMask64 & SPBasePermissions.EditListItems) == SPBasePermissions.EditListItems)
								result = true;
						}
					}
				});
			}
			return result;
		}

		/// <summary>
		/// Cross-site counterpart of CanEditList; it tests the EditListItems bit of the user's
		/// effective permissions or of the anonymous mask.
		/// </summary>
		internal static bool CanEditListInSite(string executionUrl, Guid webId, Guid listId)
		{
			if (string.IsNullOrEmpty(executionUrl) || string.Equals(executionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
				return CalendarUtils.CanEditList(webId, listId);

			bool result = false;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			if (currentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(executionUrl))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if ((list.GetUserEffectivePermissions(currentUser.LoginName) & SPBasePermissions.EditListItems) == SPBasePermissions.EditListItems)
								result = true;
						}
					}
				});
			}
			else
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					using (SPSite site = new SPSite(executionUrl))
					{
						using (SPWeb web = site.OpenWeb(webId))
						{
							SPList list = web.Lists.GetList(listId, false);
							if ((list.AnonymousPermMask64 & SPBasePermissions.EditListItems) == SPBasePermissions.EditListItems)
								result = true;
						}
					}
				});
			}
			return result;
		}

		/// <summary>
		/// Reads this assembly's AssemblyFileVersion attribute and returns an empty string, never
		/// null, when the attribute is absent.
		/// </summary>
		internal static string GetAssemblyFileVersion()
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			object[] obj = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			string asmVersion = string.Empty;
			if (obj.Length > 0)
				asmVersion = ((AssemblyFileVersionAttribute)obj[0]).Version;
			asmVersion = asmVersion ?? "";
			return asmVersion;
		}

		/// <summary>
		/// Case-insensitive test of the URL's ending against five image extensions; a query string
		/// or fragment after the extension makes it return false.
		/// </summary>
		internal static bool IsImageFile(string url)
		{
			bool res = false;
			if (url.ToLower().EndsWith(".png")
				|| url.ToLower().EndsWith(".gif")
				|| url.ToLower().EndsWith(".bmp")
				|| url.ToLower().EndsWith(".jpg")
				|| url.ToLower().EndsWith(".jpeg"))
			{
				res = true;
			}
			return res;
		}

		/// <summary>
		/// Builds a SQL Server connection string from stored data source parameters. SqlWinAuth
		/// must parse with bool.Parse ("True" or "False", in any case). When it is true, integrated
		/// security is used and the user name and password are not read.
		/// </summary>
		internal static string BuildConnectionString(DataSourceSetting desc)
		{
			string connString = string.Empty;
			if (bool.Parse(desc.DataSourceParams["SqlWinAuth"]))
				connString = new SqlConnectionStringBuilder {
					DataSource = desc.DataSourceParams["SqlServerName"],
					InitialCatalog = desc.DataSourceParams["SqlDatabaseName"],
					IntegratedSecurity = true
					}.ConnectionString;
			else
				connString = new SqlConnectionStringBuilder {
					DataSource = desc.DataSourceParams["SqlServerName"],
					UserID = desc.DataSourceParams["SqlUserName"],
					Password = desc.DataSourceParams["SqlUserPassword"],
					InitialCatalog = desc.DataSourceParams["SqlDatabaseName"]
					}.ConnectionString;
			return connString;
		}

		/// <summary>
		/// Same as BuildConnectionString but takes loosely typed dictionary values.
		/// Convert.ToString turns a null entry into an empty string, while a missing key throws
		/// KeyNotFoundException.
		/// </summary>
		internal static string BuildConnectionStringFromDictionary(Dictionary<string, object> desc)
		{
			string connString = string.Empty;
			if (bool.Parse(desc["SqlWinAuth"].ToString()))
				connString = new SqlConnectionStringBuilder {
					DataSource = Convert.ToString(desc["SqlServerName"]),
					InitialCatalog = Convert.ToString(desc["SqlDatabaseName"]),
					IntegratedSecurity = true
					}.ConnectionString;
			else
				connString = new SqlConnectionStringBuilder {
					DataSource = Convert.ToString(desc["SqlServerName"]),
					UserID = Convert.ToString(desc["SqlUserName"]),
					Password = Convert.ToString(desc["SqlUserPassword"]),
					InitialCatalog = Convert.ToString(desc["SqlDatabaseName"])
					}.ConnectionString;
			return connString;
		}

		/// <summary>
		/// Lists the locale names that LoadResources accepts. Each XML file in the layouts folder
		/// whose root element is "resources" (in any case) contributes its name without the last
		/// extension, so example.xml yields "example".
		/// </summary>
		internal static ArrayList GetResourceFileNames()
		{
			ArrayList res = new ArrayList();
			// enum local xml files
			DirectoryInfo dirInfo = new DirectoryInfo(HttpContext.Current.Server.MapPath(LayoutsFolderUrl));
			foreach (FileInfo fileInfo in dirInfo.GetFiles("*.xml"))
			{
				// very simple check
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(fileInfo.FullName);
				if (xmlDoc.DocumentElement.Name.ToLower() == "resources")
					res.Add(fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf(@".")));
			}
			return res;
		}

		/// <summary>
		/// Returns the palette, one entry per "value" attribute on the children of colors.xml's
		/// root, cached for the request; without an HTTP context it returns an empty list.
		/// </summary>
		internal static ArrayList GetColorList()
		{
			ArrayList colors = new ArrayList();
			if (HttpContext.Current == null)
				return colors;
			// check if we are already did that
			if (HttpContext.Current.Items.Contains(ColorsDataSourceKey))
				colors = (ArrayList)HttpContext.Current.Items[ColorsDataSourceKey];
			else
			{
				XmlDocument colorsXml = new XmlDocument();
				colorsXml.XmlResolver = null;
				try
				{
					colorsXml.Load(HttpContext.Current.Server.MapPath(LayoutsFolderUrl + @"colors.xml"));
					foreach (XmlNode xn in colorsXml.DocumentElement.ChildNodes)
						colors.Add(xn.Attributes["value"].Value);
					// On a load or attribute error the catch skips this line. The list then holds
					// whatever was added before the failure, and because it is not cached the next
					// call reads the file again.
					HttpContext.Current.Items.Add(ColorsDataSourceKey, colors);
				}
				catch { ; }
			}
			return colors;
		}

		/// <summary>
		/// Maps an image name to a browser URL inside the calendar images folder, resolved against
		/// the page's application path.
		/// </summary>
		internal static string ResolveImageUrl(Page p, string imageName)
		{
			return p.ResolveUrl(CalendarImagesFolderUrl + imageName);
		}

		/// <summary>
		/// Clears both drop-downs and fills them with the same 24 hour entries, valued "0" to "23".
		/// Each label is built from midnight plus i hours. If the culture's full date-time text
		/// contains "am" or "pm", the label takes a 12-hour form such as "1 PM"; otherwise it is
		/// the plain hour, such as "13".
		/// </summary>
		internal static void FillHourDropDowns(DropDownList ddStart, DropDownList ddEnd)
		{
			ddStart.Items.Clear();
			ddEnd.Items.Clear();
			for (int i = 0; i < 24; i++)
			{
				DateTime dt = DateTime.MinValue;
				dt = dt.AddHours(i);
				string tmp_val = dt.ToString(CultureInfo.CurrentCulture);
				string shortDtStr = "";
				if (tmp_val.ToLower().IndexOf("am") >= 0 || tmp_val.ToLower().IndexOf("pm") >= 0)
					shortDtStr = dt.ToString("h tt", CultureInfo.CurrentCulture);
				else
					shortDtStr = dt.Hour.ToString();
				ddStart.Items.Add(new ListItem(shortDtStr, i.ToString()));
				ddEnd.Items.Add(new ListItem(shortDtStr, i.ToString()));
			}
		}

		/// <summary>
		/// Uses the current site collection when executionUrl is empty or equals its URL, and the
		/// site at executionUrl otherwise. webId must be a valid GUID string, or the Guid
		/// constructor throws.
		/// </summary>
		internal static SPListCollection GetListCollection(string executionUrl, string webId)
		{
			if (string.IsNullOrEmpty(executionUrl) || string.Equals(executionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
				return CalendarUtils.GetWebListCollection(new Guid(webId));
			return CalendarUtils.GetListCollectionInSite(executionUrl, new Guid(webId));
		}

		/// <summary>
		/// Always reads from the current site collection, whatever site the caller is working with.
		/// </summary>
		internal static SPListCollection GetSiteListCollection(string webId)
		{
			return CalendarUtils.GetWebListCollection(new Guid(webId));
		}

		/// <summary>
		/// Returns the web's lists when the signed-in user may view list items there. Anonymous
		/// callers, missing rights or any error inside the try give null. The web comes from the
		/// elevated SPSite, so the returned collection belongs to that elevated web.
		/// </summary>
		internal static SPListCollection GetWebListCollection(Guid webId)
		{
			SPListCollection res = null;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					SPSite site = new SPSite(SPContext.Current.Site.ID);
					{
						SPWeb web = site.AllWebs[webId];
						{
                            try
                            {
                                if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                {
                                    res = web.Lists;
                                    // Reading the count loads the list data while the web is still open.
                                    int listCount = res.Count;
                                }
                            }
                            catch { }
						}
					}
				});
			}
			return res;
		}

		/// <summary>
		/// Cross-site version of GetWebListCollection that opens the site collection at
		/// executionUrl; the same-site case falls back to GetWebListCollection.
		/// </summary>
		internal static SPListCollection GetListCollectionInSite(string executionUrl, Guid webId)
		{
			if (string.IsNullOrEmpty(executionUrl) || string.Equals(executionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
				return CalendarUtils.GetWebListCollection(webId);

			SPListCollection res = null;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					SPSite site = new SPSite(executionUrl);
					{
						SPWeb web = site.AllWebs[webId];
						{
							try
							{
								if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
								{
									res = web.Lists;
									// Reading the count loads the list data while the web is still open.
									int listCount = res.Count;
								}
							}
							catch { }
						}
					}
				});
			}
			return res;				
		}

		/// <summary>
		/// Turns the client's JSON data source description into server-side settings. jsonObj is
		/// either the JSON text or an array holding the JSON and a single data source id. The web
		/// part is found on the page by StorageId, and only settings stored in it are returned,
		/// chosen by the IDs the client sent. A null input, an empty client list or a missing web
		/// part yields a new DataSourceConfig.
		/// </summary>
		internal static DataSourceConfig DeserializeDataSourceConfig(object jsonObj)
		{
			if (jsonObj == null)
				return new DataSourceConfig();
			JavaScriptSerializer ser = new JavaScriptSerializer();
			ClientDataSourceConfig cdsc = null;
			string dataSourceId = string.Empty;
			if (jsonObj.GetType() == typeof(Object[]))
			{
				cdsc = ser.Deserialize<ClientDataSourceConfig>(((object[])jsonObj)[0].ToString());
				dataSourceId = ((object[])jsonObj)[1].ToString();
			}
			else
			{
				cdsc = ser.Deserialize<ClientDataSourceConfig>(jsonObj.ToString());
			}

			if (cdsc.DataSources.Count == 0)
				return new DataSourceConfig();
			MiniCalendarWebPart mwp = null;
			using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(cdsc.WebId)))
			{
				// The user-scoped, personalized copy of the web part is tried first; if the
				// manager or the part is not found, the shared copy is used.
				SPLimitedWebPartManager wpManager = web.GetLimitedWebPartManager(cdsc.PageUrl, PersonalizationScope.User);
				if (wpManager != null)
					mwp = wpManager.WebParts[cdsc.StorageId] as MiniCalendarWebPart;
				if (wpManager == null || mwp == null)
				{
					wpManager = web.GetLimitedWebPartManager(cdsc.PageUrl, PersonalizationScope.Shared);
					mwp = wpManager.WebParts[cdsc.StorageId] as MiniCalendarWebPart;
				}
				try
				{
					// Disposes the SPWeb held by the web part manager, which is separate from the
					// web opened by the using statement; failures here are ignored.
					wpManager.Web.Dispose();
				}
				catch { ; }
			}
			if (mwp == null)
				return new DataSourceConfig();
			DataSourceConfig newDsc = new DataSourceConfig();
			newDsc.DataSources = new List<DataSourceSetting>();
			// With a single id, only the first matching stored setting is taken and the loop
			// stops. Otherwise each stored setting is added, in the web part's order, once for
			// every time its ID appears in the client list.
			foreach(DataSourceSetting dss in mwp.DataSourceConfig.DataSources)
			{
				// need single source
				if (!string.IsNullOrEmpty(dataSourceId))
				{
					if (dataSourceId.Equals(dss.ID.ToString()))
					{
						newDsc.DataSources.Add(dss);
						break;
					}
					continue;
				}

				foreach (ClientDataSourceSetting cdss in cdsc.DataSources)
				{
					if (cdss.ID == dss.ID)
						newDsc.DataSources.Add(dss);
				}
			}
			return newDsc;
		}

		/// <summary>
		/// Formats the range as "start - end" in the current culture, or with the custom format
		/// when one is given. Spaces are stripped from each side, every uppercase "A" is removed
		/// and the text is lowercased. English culture, 9:00 to 13:30, hideMinutes false: "9 A" and
		/// "1:30 P" become "9A - 1:30P", then "9 - 1:30p".
		/// </summary>
		public static string FormatTimeRange(DateTime start, DateTime end, bool hideMinutes, string format)
		{
			string res = string.Empty;
			// On the hour with hideMinutes false the minutes are left out. With hideMinutes true
			// this branch shows them, just like the non-zero-minute branch below.
			if (start.Minute == 0)
			{
				if (hideMinutes != true)
				{
                    // "en" is matched anywhere in the lowercased culture name; other cultures get
                    // the bare 24-hour number.
                    res += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
                        ? start.ToString("h t", CultureInfo.CurrentCulture)
					: start.Hour.ToString();
                    if (!String.IsNullOrEmpty(format))
                    {
                        // A custom format replaces the text built above. If the format contains
                        // ":mm" after its first character, the last ":00" is cut, so "HH:mm" at
                        // 14:00 gives "14"; otherwise a bare "mm" drops the last "00".
                        res = start.ToString(format);
                        if (format.IndexOf(":mm") > 0)
                            res = res.Remove(res.LastIndexOf(":00"), 3);
                        else if (format.IndexOf("mm") > 0)
                            res = res.Remove(res.LastIndexOf("00"), 2);
                    }
				}
				else
				{
					res += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
					? start.ToString("h:mm t", CultureInfo.CurrentCulture)
					: start.ToString("t", CultureInfo.CurrentCulture);

                    if (!String.IsNullOrEmpty(format))
                        res = start.ToString(format);
				}
			}
			else
			{
				res += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
					? start.ToString("h:mm t", CultureInfo.CurrentCulture)
					: start.ToString("t", CultureInfo.CurrentCulture);
                if (!String.IsNullOrEmpty(format))
                    res = start.ToString(format);
			}
			// Spaces are removed only from the start part, before " - " is appended, so the
			// separator keeps its spaces.
			res = res.Replace(" ", "");
			res += " - ";
			string tmp = string.Empty;
			// The end time goes through the same three cases as the start.
			if (end.Minute == 0)
			{
				if (hideMinutes != true)
				{
                    tmp += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
                            ? end.ToString("h t", CultureInfo.CurrentCulture)
						: end.Hour.ToString();
                    if (!String.IsNullOrEmpty(format))
                    {
                        tmp = end.ToString(format);
                        if (format.IndexOf(":mm") > 0)
                            tmp = tmp.Remove(tmp.LastIndexOf(":00"), 3);
                        else if (format.IndexOf("mm") > 0)
                            tmp = tmp.Remove(tmp.LastIndexOf("00"), 2);
                    }
				}
				else
				{
					tmp += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
					? end.ToString("h:mm t", CultureInfo.CurrentCulture)
					: end.ToString("t", CultureInfo.CurrentCulture);

                    if (!String.IsNullOrEmpty(format))
                        tmp = end.ToString(format);
				}
			}
			else
			{
				tmp += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0
					? end.ToString("h:mm t", CultureInfo.CurrentCulture)
					: end.ToString("t", CultureInfo.CurrentCulture);
                if (!String.IsNullOrEmpty(format))
                    tmp = end.ToString(format);
			}
			tmp = tmp.Replace(" ", "");
			res += tmp;
			// Removing the "A" of the "t" designator leaves morning times with no marker, while
			// "P" becomes "p" after lowercasing.
			res = res.Replace("A", "");
			res = res.ToLower();
			return res;
		}

		/// <summary>
		/// Merges newValues into url's query string. A key in newValues replaces the old value, and
		/// a null or empty new value removes the key. Example: "p.aspx?a=1&amp;b=2" with b="" and
		/// c="3" gives "p.aspx?a=1&amp;c=3". Nothing is URL-encoded or decoded.
		/// </summary>
		public static string MergeQueryString(string url, NameValueCollection newValues)
		{
			NameValueCollection queryPars = new NameValueCollection();
			// step 0 create list of key-value pairs
			if (url.Contains("?"))
			{
				string sUrl = url.Substring(url.IndexOf(@"?") + 1);
				url = url.Substring(0, url.IndexOf(@"?"));
				string[] urlParts = sUrl.Split(new char[] { '&' });
				foreach (string str in urlParts)
				{
					string[] tmpArr = str.Split(new char[] { '=' });
					// A pair like "x=a=b" keeps only "a", and a bare "x" gets an empty value.
					// Repeated keys collect their values, which the NameValueCollection indexer
					// later writes back as one comma-joined value.
					if (tmpArr.Length > 1)
						queryPars.Add(tmpArr[0], tmpArr[1]);
					else
						queryPars.Add(tmpArr[0], String.Empty);
				}
			}
			// step 1  - change existing key-value parts
			if (newValues != null)
			{
				foreach (string key in newValues)
				{
					queryPars.Remove(key);
					if (!String.IsNullOrEmpty(newValues[key]))
						queryPars.Add(key, newValues[key]);
				}
			}
			// step 2 - re-construct url
			foreach (string key in queryPars)
			{
				// The query part was cut from url above, so the first key is written after "?" and
				// later keys after "&".
				if (url.Contains("?"))
					url += "&" + key + "=" + queryPars[key];
				else
					url += "?" + key + "=" + queryPars[key];
			}
			return url;
		}

		/// <summary>
		/// Downloads the image with the process's default network credentials and decodes it to
		/// read its width and height. Any failure, including a non-success status or undecodable
		/// data, yields Size.Empty.
		/// </summary>
		internal static Size GetImageSize(string url)
		{
			Size sz = Size.Empty;
			try
			{
				System.Net.HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
				req.Method = "GET";
				req.Credentials = CredentialCache.DefaultNetworkCredentials;
				HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
				Stream s = rsp.GetResponseStream();
				Bitmap img = new Bitmap(s);
				sz = new Size(img.Width, img.Height);
			}
			catch { ; }
			return sz;
		}
	}
}
