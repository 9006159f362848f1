/*
 * Provides request-scoped helpers for the web parts: localized strings read from XML files, the
 * list of available localizations, drop-down selection, the assembly file version, license checks
 * and a site feature lookup. Localization passes through HttpContext.Current.Items.
 * AddCurrentLocalizationToContext stores the chosen name, and the parameterless GetResourceString
 * reads it back. The loading overload then parses the matching XML once and caches the dictionary
 * in the same Items collection, so each cache lasts only for the current request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.ADUserCreateClone
{
	internal class PriradorHelper
	{
		private const string CurrentLocalizationKey = "__CurrentLocalization";
		/// <summary>
		/// Prefix for the per-localization cache keys; "en-us" gives
		/// "__PriradorADUserCCResources_en-us".
		/// </summary>
		private const string ResourcesKeyPrefix = "__PriradorADUserCCResources_";
		private const string ResourcesListKey = "__PriradorResourcesList_";
		/// <summary>
		/// App-relative folder that is resolved with MapPath and holds one XML resource file per
		/// localization.
		/// </summary>
		private const string ResourcesFolder = "~/_layouts/PriradorADUserCC/";

		/// <summary>
		/// Returns this assembly's AssemblyFileVersion, or an empty string when the attribute is
		/// absent.
		/// </summary>
		internal static string ProductVersionString()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			string version = string.Empty;
			if (attributes.Length > 0)
				version = ((AssemblyFileVersionAttribute)attributes[0]).Version;
			return version ?? "";
		}

		internal static void AddCurrentLocalizationToContext(string localization)
		{
			// Overwrites the value when the key already exists, because Items.Add throws on a
			// duplicate key.
			if (HttpContext.Current.Items.Contains(CurrentLocalizationKey))
				HttpContext.Current.Items[CurrentLocalizationKey] = localization;
			else
				HttpContext.Current.Items.Add(CurrentLocalizationKey, localization);
		}

		/// <summary>
		/// Returns an empty string, not the id, when there is no HTTP context or no localization
		/// has been set for this request.
		/// </summary>
		internal static string GetResourceString(string id)
		{
			if (HttpContext.Current == null)
				return string.Empty;

			string localization = string.Empty;
			if (HttpContext.Current.Items.Contains(CurrentLocalizationKey))
				localization = (string)HttpContext.Current.Items[CurrentLocalizationKey];

			if (string.IsNullOrEmpty(localization))
				return string.Empty;

			return GetResourceString(HttpContext.Current.Server, localization, id);
		}

		internal static string GetResourceString(Page pageInstance, string localization, string id)
		{
			return GetResourceString(pageInstance.Server, localization, id);
		}

		/// <summary>
		/// On first use in a request, loads "~/_layouts/PriradorADUserCC/{localization}.xml" and
		/// maps each child element's id attribute to its inner text. An id with no entry comes back
		/// unchanged, so "Save" yields "Save".
		/// </summary>
		internal static string GetResourceString(HttpServerUtility serverInstance, string localization, string id)
		{
			Dictionary<string, string> resources = new Dictionary<string, string>();
			string key = ResourcesKeyPrefix + localization;
			if (HttpContext.Current.Items.Contains(key))
			{
				resources = (Dictionary<string, string>)HttpContext.Current.Items[key];
			}
			else
			{
				XmlDocument document = new XmlDocument();
				// A null resolver keeps Load from fetching external DTDs or entities.
				document.XmlResolver = null;
				try
				{
					document.Load(serverInstance.MapPath(ResourcesFolder + localization + ".xml"));
					foreach (XmlNode node in document.DocumentElement.ChildNodes)
					{
						// Only element nodes have attributes; for text and comment nodes this is
						// null, so they are skipped.
						if (node.Attributes != null)
							resources.Add(node.Attributes["id"].Value, node.InnerText);
					}
					// The dictionary is cached only after the whole file has parsed, so a failed
					// load caches nothing and is tried again on the next call.
					HttpContext.Current.Items.Add(key, resources);
				}
				catch
				{
					// Any failure, such as a missing file, an element without an id attribute, or
					// a duplicate id that makes Add throw, falls back to returning the id itself.
					return id;
				}
			}

			if (resources.ContainsKey(id))
				return resources[id];
			return id;
		}

		public static ArrayList GetResourcesList()
		{
			ArrayList list = new ArrayList();
			if (HttpContext.Current.Items.Contains(ResourcesListKey))
			{
				list = (ArrayList)HttpContext.Current.Items[ResourcesListKey];
			}
			else
			{
				DirectoryInfo folder = new DirectoryInfo(HttpContext.Current.Server.MapPath(ResourcesFolder));
				foreach (FileInfo file in folder.GetFiles("*.xml"))
				{
					XmlDocument document = new XmlDocument();
					document.XmlResolver = null;
					document.Load(file.FullName);
					if (document.DocumentElement.Name.ToLower() == "resources")
						list.Add(file.Name.Substring(0, file.Name.LastIndexOf(".")));
				}
				HttpContext.Current.Items.Add(ResourcesListKey, list);
			}
			return list;
		}

		public static void SelectListItem(DropDownList list, object val)
		{
			if (list.Items.Count == 0)
				return;

			// Clears the current selection first, because a DropDownList with two selected items
			// throws when it renders.
			ListItem item = list.SelectedItem;
			if (item != null)
				item.Selected = false;

			// A null value, or one that matches no item, leaves nothing explicitly selected.
			if (val != null)
			{
				item = list.Items.FindByValue(val.ToString());
				if (item != null)
					item.Selected = true;
			}
		}

		internal static bool IsTrial()
		{
			LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
			SecureLicense license = null;
			try
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					license = SecureLicenseManager.Validate(null, typeof(BaseWebPart), requestInfo);
				});
			}
			catch
			{
			}
			// Any exception during validation is swallowed, so a failure or a null license reads
			// as not trial.
			return license != null && license.IsTrial;
		}

		internal static bool CheckLicense(BaseWebPart lcb, bool withAdd)
		{
			VLicense license = new VLicense();
			return license.CheckLicense(lcb, withAdd);
		}

		internal static bool FeatureIsActivatedInCurrentSiteScope(Guid featureId)
		{
			bool result = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				// Reopens the site by its ID inside the elevated block so the SPSite carries
				// elevated rights. Only features with a present, non-hidden definition count.
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					foreach (SPFeature feature in site.Features)
					{
						if (feature.Definition != null && feature.DefinitionId == featureId && !feature.Definition.Hidden)
						{
							result = true;
							break;
						}
					}
				}
			});
			return result;
		}
	}
}
