/*
 * Supplies shared helpers for the web part: localized strings read from XML resource files in the
 * layouts folder, the list of available localizations, drop-down selection, feature activation
 * checks and license checks. SetCurrentLocalization stores the chosen localization in
 * HttpContext.Current.Items, and GetLocalizedString reads it back from there, so it must be set
 * earlier in the same request. Parsed resource dictionaries and the localization list are cached
 * in the same per-request Items collection, so a successfully loaded file is read only once per
 * request. VLicense validates through the component-model license manager and, when asked, puts a
 * warning block at the top of the web part's controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Security.Permissions;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.ADUserCreateClone 
{
	/// <summary>
	/// Contains common methods
	/// </summary>
	class Localization 
	{
		#region Resources file functions

		/// <summary>
		/// Gets current assemblu version
		/// </summary>
		/// <returns>File versiom</returns>
		internal static string GetAssemblyFileVersion() {
			// Reads the file version attribute of the assembly holding this code; if the attribute
			// is absent, the result is an empty string rather than null.
			System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
			object[] attr = asm.GetCustomAttributes( typeof( System.Reflection.AssemblyFileVersionAttribute ), false );
			string vv = string.Empty;
			if (attr.Length > 0) {
				vv = ((System.Reflection.AssemblyFileVersionAttribute)attr[0]).Version;
			}
			vv = (vv ?? "");
			return vv;
		}

		/// <summary>
		/// Sets current localization
		/// </summary>
		/// <param name="localization">Localization</param>
		internal static void SetCurrentLocalization(string localization) 
		{
			// Overwrites an existing entry instead of calling Add, which would throw on a
			// duplicate key; HttpContext.Current is dereferenced directly, so a live request is
			// required.
			if (System.Web.HttpContext.Current.Items.Contains("__CurrentLocalization")) 
			{
				System.Web.HttpContext.Current.Items["__CurrentLocalization"]=localization;
			}else{
				System.Web.HttpContext.Current.Items.Add("__CurrentLocalization",localization);
			}
		}

		/// <summary>
		/// Get resource data from current localization
		/// </summary>
		/// <param name="ResName">Resource name</param>
		/// <returns>Resource that defided by resource name and language</returns>
		internal static string GetLocalizedString(string ResName) 
		{
			// Outside a request there is no Items collection to read the localization from, so an
			// empty string is returned.
			if(System.Web.HttpContext.Current == null)
				return string.Empty;
			string localisation = string.Empty;
			if (System.Web.HttpContext.Current.Items.Contains("__CurrentLocalization")) 
			{
				localisation = (string)System.Web.HttpContext.Current.Items["__CurrentLocalization"];
			}
			// If SetCurrentLocalization was not called earlier in this request, lookups yield an
			// empty string, not the resource name.
			if ((string.IsNullOrEmpty(localisation))) {
				return string.Empty;
			}
			return LoadResourceValue(System.Web.HttpContext.Current.Server,localisation, ResName);
		}

		/// <summary>
		/// Get resource data from defined localization
		/// </summary>
		/// <param name="page">Page resource is referring to</param>
		/// <param name="Localisation">Localization ID</param>
		/// <param name="ResName">Resource name</param>
		/// <returns>Resource that defided by resource name and language ID</returns>
		internal static string GetPageString(System.Web.UI.Page page, string Localisation, string ResName) 
		{
			return LoadResourceValue(page.Server, Localisation, ResName);
		}

		/// <summary>
		/// Get resource data for defined localization
		/// </summary>
		/// <param name="server">Server current file is running on</param>
		/// <param name="localisation">Localization ID</param>
		/// <param name="ResName">Resource name</param>
		/// <returns>Resource defined on specified localization and resource</returns>
		internal static string LoadResourceValue( System.Web.HttpServerUtility server, string localisation, string ResName) {
			// Dictionaries are cached per request under a key suffixed with the localization, so
			// for example 'en-US' is loaded from en-US.xml once and then served from Items.
			System.Collections.Generic.Dictionary<string, string> resDic = new System.Collections.Generic.Dictionary<string, string>();
			if (System.Web.HttpContext.Current.Items.Contains(("__PriradorADUserCCResources_" + localisation))) {
				resDic = ( System.Collections.Generic.Dictionary<string, string>)System.Web.HttpContext.Current.Items["__PriradorADUserCCResources_" + localisation];
			}
			else {
				System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
				// With no resolver, the loader does not fetch external DTDs or entities that the
				// resource file references.
				xmldoc.XmlResolver = null;
				try {
					xmldoc.Load(server.MapPath(("~/_layouts/15/PriradorADUserCC/" + localisation) + ".xml"));
					// Each child of the root that has attributes adds its id attribute as key and
					// its inner text as value; text and comment nodes have null Attributes and are
					// skipped.
					foreach (System.Xml.XmlNode node in xmldoc.DocumentElement.ChildNodes) {
						if (node.Attributes != null) {
							resDic.Add(node.Attributes["id"].Value, node.InnerText);
						}
					}
					// The cache entry is added only after the whole file has parsed, so a failed
					// load caches nothing and the next call in the request tries again.
					System.Web.HttpContext.Current.Items.Add(("__PriradorADUserCCResources_" + localisation), resDic);
				}
				catch {
					return ResName;
				}
			}
			// An unknown resource name also falls back to the name, so callers get a displayable
			// string instead of an exception.
			if ((resDic.ContainsKey(ResName))) {
				return resDic[ResName];
			}
			return ResName;
		}

		/// <summary>
		/// Gets all localizations available for current web application
		/// </summary>
		/// <returns>List of localizations available for this application</returns>
		public static System.Collections.ArrayList GetResourceList() {
			// Scans the resource folder once per request and caches the list in Items; a file
			// counts only if its root element is named resources in any letter case.
			System.Collections.ArrayList localizations = new System.Collections.ArrayList();
			if (System.Web.HttpContext.Current.Items.Contains("__PriradorResourcesList_")) {
				localizations = ((System.Collections.ArrayList)(System.Web.HttpContext.Current.Items["__PriradorResourcesList_"]));
			}
			else {
				System.IO.DirectoryInfo dirinfo = new System.IO.DirectoryInfo(System.Web.HttpContext.Current.Server.MapPath("~/_layouts/15/PriradorADUserCC/"));
				foreach (System.IO.FileInfo fileinfo in dirinfo.GetFiles("*.xml")) {
					System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
					xmldoc.XmlResolver = null;
					// Unlike LoadResourceValue, a file that fails to parse throws out of this
					// method.
					xmldoc.Load(fileinfo.FullName);
					if ((xmldoc.DocumentElement.Name.ToLower() == "resources")) {
						// The name is cut at its last dot, so en-US.xml gives en-US.
						localizations.Add(fileinfo.Name.Substring(0, fileinfo.Name.LastIndexOf(".")));
					}
				}
				System.Web.HttpContext.Current.Items.Add("__PriradorResourcesList_", localizations);
			}
			return localizations;
		}

		#endregion

		#region Other function's

		/// <summary>
		/// Selects item that linked to defined value
		/// </summary>
		/// <param name="listBox">List box to select item in</param>
		/// <param name="value">Value to select</param>
		public static void SelectDropDownValue(System.Web.UI.WebControls.DropDownList listBox, object value) {
			// Clears the current selection before choosing, because a DropDownList allows only one
			// selected item; matching uses value.ToString(), so 5 selects the item valued '5', and
			// a null or unmatched value leaves no item explicitly selected.
			if ((listBox.Items.Count == 0)) {
				return;
			}
			System.Web.UI.WebControls.ListItem item = listBox.SelectedItem;
			if ((item != null)) {
				item.Selected = false;
			}
			if ((value != null)) {
				item = listBox.Items.FindByValue(value.ToString());
				if ((item != null)) {
					item.Selected = true;
				}
			}
		}

		internal static bool ValidateLicenseElevated()
		{
			// Validation runs through RunWithElevatedPrivileges, so the license manager runs under
			// the application pool identity instead of the current user's.
			Microsoft.SharePoint.SPSecurity.CodeToRunElevated del = null;
			bool b = false;

			ZaltaVex.Licensing.v3.SecureLicense l = null;
			ZaltaVex.Licensing.v3.LicenseValidationRequestInfo request = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
			try
			{
				if (del == null)
				{
					del = delegate()
					{
						l = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, typeof(BaseWebPart), request);
					};
				}
				// Any exception from elevation or validation is swallowed, which leaves l null.
				SPSecurity.RunWithElevatedPrivileges(del);
			}
			catch
			{
				// nothing
			}

			// The result is true only when a license was obtained and it is a trial; both a
			// missing license and a full license give false.
			if(l != null)
				b = l.IsTrial;

			return b;
		}

		internal static bool CheckLicense(BaseWebPart lcb, bool withAdd) 
		{
			// Before a fixed cutoff read from the local clock, the method returns false without
			// validating.
			if (DateTime.Now < new DateTime(2015, 9, 15))
				return false;

			// VLicense stores the validated license on the web part and, when withAdd is set,
			// renders the warning.
			VLicense lc = new VLicense();
			return lc.CheckLicense(lcb, withAdd);
		}

		internal static bool IsFeatureActivated(System.Guid id)
		{
			bool rv = false;
			// The delegate sets rv through the closure, so the value is visible once
			// RunWithElevatedPrivileges returns.
			Microsoft.SharePoint.SPSecurity.CodeToRunElevated del = delegate()
			{
				// A new SPSite is opened from the current site's ID so it carries the elevated
				// identity, because objects taken from SPContext keep the caller's rights; the
				// using block disposes it.
				using (SPSite site = new SPSite(Microsoft.SharePoint.SPContext.Current.Site.ID))
				{
					foreach (Microsoft.SharePoint.SPFeature feature in site.Features)
					{
						// Counts only features with a resolvable, non-hidden definition, and stops
						// at the first match.
						if ((feature.Definition != null) && (feature.DefinitionId == id) && (!feature.Definition.Hidden))
						{
							rv = true;
							break;
						}
					}
				}
			};

			Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(del);
			return rv;
		}
		#endregion
	}

	/// <summary>
	/// The attribute tells LicenseManager.Validate which provider to ask when VLicense is
	/// validated.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class VLicense
	{
		public bool CheckLicense(BaseWebPart lcb, bool withAdd) 
		{
			if ((lcb == null)) 
			{
				throw new System.ArgumentNullException("lcb");
			}
			ZaltaVex.Licensing.v3.SecureLicense l = null;
			try 
			{
				// Validate throws when no license is granted; the exception is logged and
				// lcb.License keeps whatever value it had before this call, and a
				// non-SecureLicense result becomes null through the as cast.
				l = System.ComponentModel.LicenseManager.Validate(typeof(VLicense),this) as ZaltaVex.Licensing.v3.SecureLicense;
				lcb.License = l;
			}
			catch (Exception ex) 
			{
				ErrorLog.LogError(ex.Message);
			}
			System.Boolean isNull = (lcb.License == null);
			// When withAdd is false, the method returns false whatever happened, so callers learn
			// the state only through lcb.License.
			if (!withAdd) 
			{
				return false;
			}
			if (((isNull) || (((ZaltaVex.Licensing.v3.SecureLicense)lcb.License).IsTrial))) 
			{
				System.Web.UI.HtmlControls.HtmlGenericControl div = null;
				// The container is created once as the first child control and reused on later
				// calls, so repeated checks replace its content instead of stacking warnings.
				if ((lcb.FindControl("divLicense") == null)) 
				{
					div = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
					div.ID = "divLicense";
					lcb.Controls.AddAt(0, div);
				}
				else 
				{
					div =  (lcb.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl);
				}
				// A missing license shows the LicenseNotFound text and a trial shows TrialWarning,
				// both in the current localization, beside the attention image.
				if ((isNull)) 
				{
					div.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", Localization.GetLocalizedString("LicenseNotFound"),lcb.Page.ResolveUrl("~/_layouts/15/images/PriradorADUserCC/attention.gif"));
				}
				else 
				{
					div.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", Localization.GetLocalizedString("TrialWarning"), lcb.Page.ResolveUrl("~/_layouts/15/images/PriradorADUserCC/attention.gif"));
				}
			}
			// True means no license was found.
			return isNull;
		}

		public bool CheckLicense() 
		{
			ZaltaVex.Licensing.v3.SecureLicense l = null;
			try 
			{
				// Same validation as above without touching a web part; the result is true only
				// when a SecureLicense came back.
				l = System.ComponentModel.LicenseManager.Validate(typeof(VLicense),this) as ZaltaVex.Licensing.v3.SecureLicense;
			}
			catch (Exception ex) 
			{
				ErrorLog.LogError(ex.Message);
			}
			return !(l == null);
		}

	}
}
