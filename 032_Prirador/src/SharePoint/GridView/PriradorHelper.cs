/*
 * Static helpers shared by the grid web part. Localized strings come from per-localization XML
 * files and are cached in HttpContext.Items for the current request;
 * AddCurrentLocalizationToContext must store the localization there before the one-argument lookup
 * can find anything. Farm edition detection is cached through PriradorCache. List lookups run with
 * elevated privileges but still check the current user's ViewListItems right, and column widths
 * are kept as per-user web properties. The remaining members build SQL connection strings, filter
 * displayable fields, validate the license and wrap HttpContext.Items access.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using System.Xml;
using System.Collections;
using System.Data.SqlClient;
using Microsoft.SharePoint.WebPartPages;
using System.Windows.Forms;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.GridView
{
	public class PriradorHelper
	{
		#region Resources extracting functions
		/// <summary>
		/// Items key under which the request's localization name is stored; GetResourceString(id)
		/// reads it back from there.
		/// </summary>
		private const string currentAlertLocalizationKey = "__CurrentAlertLocalization";
		private const string priradorResourcesDictionaryKeyPrefix = "__PriradorAlertResources_";
		/// <summary>
		/// App-relative folder of the resource files; each localization has its own file named
		/// after it, e.g. en-US.xml.
		/// </summary>
		private const string priradorFilterExpressionResourceFolder = @"~/_layouts/Prirador.SharePoint.GridView/";
		private const string collectionInfoKey = "PriradorGridViewCollectionInfo";

		public const string keyDataId = "__PriradorGridId";
		public const string keyDataSourceChanged = "DataSourceTypeChanged";
		public const string keyDataSourceListChanged = "DataSourceListChanged";

		/// <summary>
		/// Stores culture for current request
		/// </summary>
		/// <param name="localization"></param>
		public static void AddCurrentLocalizationToContext(string localization)
		{
			// Overwrites an earlier value instead of calling Add again, which would throw for a
			// key that already exists.
			if (HttpContext.Current.Items.Contains(currentAlertLocalizationKey))
			{
				HttpContext.Current.Items[currentAlertLocalizationKey] = localization;
			}
			else
			{
				HttpContext.Current.Items.Add(currentAlertLocalizationKey, localization);
			}
		}

		/// <summary>
		/// Gets specified resource string value
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public static string GetResourceString(string id)
		{
			// Returns an empty string, not the id, when there is no request or no localization was
			// stored for it; the three-argument overload falls back to the id instead.
			if (HttpContext.Current == null)
				return string.Empty;

			string currentLocalization = string.Empty;
			if (HttpContext.Current.Items.Contains(currentAlertLocalizationKey))
			{
				currentLocalization = (string) HttpContext.Current.Items[currentAlertLocalizationKey];
			}
			if (string.IsNullOrEmpty(currentLocalization))
			{
				return string.Empty;
			}

			return GetResourceString(HttpContext.Current.Server, currentLocalization, id);
		}

		/// <summary>
		/// Gets specified resource string value
		/// </summary>
		/// <param name="pageInstance"></param>
		/// <param name="localization"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public static string GetResourceString(Page pageInstance, string localization, string id)
		{
			return GetResourceString(pageInstance.Server, localization, id);
		}

		/// <summary>
		/// Gets resource string value
		/// </summary>
		/// <param name="serverInstance"></param>
		/// <param name="localization"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public static string GetResourceString(HttpServerUtility serverInstance, string localization, string id)
		{
			Dictionary<string, string> resources = new Dictionary<string, string>();

			// Per-request cache lookup; the key joins the prefix with the localization, e.g.
			// "__PriradorAlertResources_" + "en-US".
			if (HttpContext.Current.Items.Contains(priradorResourcesDictionaryKeyPrefix + localization))
			{
				resources = (Dictionary<string, string>) HttpContext.Current.Items[priradorResourcesDictionaryKeyPrefix + localization];
			}
			else
			{
				XmlDocument xmlResources = new XmlDocument();
				// With no resolver, DTDs or entities that the file refers to are not fetched while
				// it loads.
				xmlResources.XmlResolver = null;
				try
				{
					xmlResources.Load(serverInstance.MapPath(priradorFilterExpressionResourceFolder + localization + ".xml"));
					foreach (XmlNode resourceNode in xmlResources.DocumentElement.ChildNodes)
					{
						// Text and comment nodes have no attribute collection and are skipped. An
						// element without an id attribute throws, and a duplicate id makes Add
						// throw; both cases end in the catch.
						if (resourceNode.Attributes != null)
						{
							resources.Add(
								resourceNode.Attributes["id"].Value,
								resourceNode.InnerText);
						}
					}

					// Cached only after a full successful parse, so a failed load is tried again
					// on the next call in the same request.
					HttpContext.Current.Items.Add(priradorResourcesDictionaryKeyPrefix + localization, resources);
				}
				catch
				{
					// Any failure to map, load or parse the file returns the key itself as the
					// displayed text.
					return id;
				}
			}

			if (resources.ContainsKey(id))
			{
				return resources[id];
			}
			else
			{
				return id;
			}

        }
        #endregion

        #region Functions
        #region MOSS functions

        /// <summary>
        /// Checks if your sharepoint is MOSS
        /// </summary>
        /// <param name="fSite"></param>
        /// <returns></returns>
        public static bool IsMOSS(SPSite fSite)
		{
			string mossFlagKey = "Prirador.IsMossFlag";
			// The answer is cached under a fixed key, so the farm is queried again only when the
			// cached entry is gone.
			object cachedFlag = PriradorCache.GetCacheValue(mossFlagKey);
			if (cachedFlag != null)
			{
				return (bool)cachedFlag;
			}
			else
			{
				bool mossFlag = false;
				// Counted as MOSS only when the farm has both the OssNavigation and the Publishing
				// feature definitions.
				if (fSite.WebApplication.Farm.FeatureDefinitions["OssNavigation"] != null
					&& fSite.WebApplication.Farm.FeatureDefinitions["Publishing"] != null)
					mossFlag = true;

				PriradorCache.SetCacheValue(mossFlagKey, mossFlag);
				return mossFlag;
			}
		}		
		#endregion

		#region Assemblies functions
		private static System.Reflection.Assembly LoadFile(string sAssemblyFile)
		{
			return System.Reflection.Assembly.LoadFile(sAssemblyFile);
		}
		#endregion

		/// <summary>
		/// Get column width
		/// </summary>
		/// <param name="page"></param>
		/// <param name="webPartId"></param>
		/// <param name="columnName"></param>
		/// <returns></returns>
		public static int GetColumnWidth(Page page, string webPartId, string columnName)
		{
			// The arguments are not read. Each call adds 50 to the shared static field and returns
			// the new value, so starting from 50 successive calls return 100, 150, 200.
			return LastColumnWidth+=50;
		}

		public static int LastColumnWidth = 50;

		/// <summary>
		/// Set column width
		/// </summary>
		/// <param name="page"></param>
		/// <param name="webPartId"></param>
		/// <param name="listId"></param>
		/// <param name="columnName"></param>
		/// <param name="newWidth"></param>
		public static void SetColumnWidth(Page page, string webPartId, string listId, string columnName, int newWidth)
		{
			// The key joins web part id, current user id, list id and column name with no
			// separator, e.g. "wp" + "7" + "L1" + "Title" gives "wp7L1Title", so each user gets a
			// separate width per column.
			string propertyName = webPartId + SPContext.Current.Web.CurrentUser.ID.ToString() + listId + columnName;

			WebPropertyHelper.EnsureProperty(SPContext.Current.Web, propertyName);
			WebPropertyHelper.SetProperty(SPContext.Current.Web, propertyName, newWidth.ToString());
		}        


		//Get List collection
		internal static SPListCollection GetListCollection(string webUrl)
		{
			SPListCollection lCollection = null;

			try
			{
				// The code runs with elevated privileges, so the user's own ViewListItems right on
				// the web is checked explicitly before the lists are handed out.
				SPSecurity.RunWithElevatedPrivileges(
				delegate()
				{
					SPSite site = SPContext.Current.Site;
					var spsite = new SPSite(site.ID);
					{
						// webUrl must hold a web GUID; any other text makes the Guid constructor
						// throw, and the empty catch turns that into a null result.
						var web = spsite.OpenWeb(new System.Guid(webUrl));
						{
							if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
							{
								// The collection comes from a web that, with its site, stays open
								// after this block.
								lCollection = web.Lists;
								// Reading the count loads the list data while the web is still open.
								int listCount = lCollection.Count;
							}
						}
					}
				});

				// Null both when the user lacks the right and when anything inside failed.
				return lCollection;
			}
			catch
			{
			}

			return null;
		}

		//Get List collection
		internal static SPListCollection GetListCollection(Guid webId)
		{
			SPListCollection lCollection = null;

			try
			{
				SPSecurity.RunWithElevatedPrivileges(
				delegate()
				{
					// Works like the string overload, except that the web is found by id among all
					// webs of the current site collection.
					var spsite = new SPSite(SPContext.Current.Site.Url);
					{
						var web = spsite.AllWebs[webId];
						{
							if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
							{
								lCollection = web.Lists;
								// Reading the count loads the list data while the web is still open.
								int listCount = lCollection.Count;
							}
						}
					}
				});

				return lCollection;
			}
			catch
			{
			}

			return null;
		}

		//Get List ids array
		internal static ArrayList GetLists(string webUrl, SPListTemplateType templateType)
		{
			ArrayList lists = new ArrayList();
			SPListCollection lCollection = GetListCollection(webUrl);
			// GetListCollection returns null on failure or missing rights; an empty list is
			// returned then.
			if (lCollection == null)
				return lists;
			foreach (SPList l in lCollection)
			{
				if (l.BaseTemplate == templateType)
				{
					// Titles are collected, not ids, for every list whose base template matches.
					lists.Add(l.Title);
				}
			}
			return lists;
		}

		/// <summary>
		/// Add object to context
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public static void AddToContext(string key, object value)
		{
			// Replaces an existing entry instead of throwing on a duplicate key.
			if (HttpContext.Current.Items.Contains(key))
			{
				HttpContext.Current.Items[key] = value;
			}
			else
			{
				HttpContext.Current.Items.Add(key, value);
			}
		}

		/// <summary>
		/// Get object from context
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public static object GetFromContext(string key)
		{
			// A missing key and a stored null both come back as null.
			if (HttpContext.Current.Items.Contains(key))
			{
				return HttpContext.Current.Items[key];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Remove object from context
		/// </summary>
		/// <param name="key"></param>
		public static void RemoveFromContext(string key)
		{
			if (HttpContext.Current.Items.Contains(key))
			{
				HttpContext.Current.Items.Remove(key);
			}
		}

		public static string GetSqlConnectionString(string dbName, string serverName, string userName, string password, bool winAuth) 
		{
			string result = String.Empty;
			if (winAuth)
			{
				// With Windows authentication, the user name and password are ignored and
				// integrated security is used instead.
				result = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = dbName, IntegratedSecurity = true }.ConnectionString;
			}
			else
			{
				result = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = dbName, UserID = userName, Password = password }.ConnectionString;
			}
			return result;
		}

        #region Field verification
        [CLSCompliant(false)]
        public static bool ShowField(SPField field)
        {
            // Only these eleven field types qualify, and among them only fields that are not
            // hidden; every other type returns false.
            if (field.Type == SPFieldType.Counter 
                || field.Type == SPFieldType.DateTime 
                || field.Type == SPFieldType.Text 
                || field.Type == SPFieldType.URL 
                || field.Type == SPFieldType.User 
                || field.Type == SPFieldType.Note 
                || field.Type == SPFieldType.AllDayEvent 
                || field.Type == SPFieldType.Calculated
                || field.Type == SPFieldType.Number 
                || field.Type == SPFieldType.Choice
                || field.Type == SPFieldType.Lookup)
            {
				if (!field.Hidden)
					return true;
            }

            return false;            
        }

		#endregion

		#endregion

		#region Safemode
		internal static bool ValidateLicense()
		{
			SecureLicense sl = null;
			SPSecurity.CodeToRunElevated sceval = null;

			object app = null;

			try
			{
				if (sceval == null)
				{
					sceval = new SPSecurity.CodeToRunElevated(
					delegate()
					{
						// app is passed as null; the license object comes back through the
						// captured variable sl.
						sl = SecureLicenseManager.Validate(app, typeof(GridWebPartUserControl), null);
					});
				}

				SPSecurity.RunWithElevatedPrivileges(sceval);

			}
			catch
			{

			}


			// True only when validation produced a license object; any exception during validation
			// is swallowed and gives false.
			if (sl != null)
				return true;
			else
				return false;
		}

		#endregion
	}
}
