/*
 * Static helpers for the alert pages. They read localized strings from per-language XML files
 * under the layouts folder and cache them for the request in HttpContext.Items. They also check
 * the license and site feature and insert a warning banner into a license control, and run
 * elevated SharePoint queries for webs, lists, users, groups and field titles. A caller must store
 * a localization with AddCurrentLocalizationToContext before the one-argument GetResourceString
 * returns anything, while the other overloads take the localization directly. The SharePoint
 * lookups reopen the current site by ID or URL inside RunWithElevatedPrivileges so the elevated
 * identity applies, and pass results out through local variables captured by the delegate.
 */
extern alias v1;
using System;
using System.Collections;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Xml;
using System.Web;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Reflection;
using Prirador.SharePoint.AlertsReceivers;
using Prirador.SharePoint.Alert.Templates;
using System.Web.UI;
using System.Data.SqlClient;
using RecHelper = v1::Prirador.SharePoint.AlertsReceivers.RecHelper;

namespace Prirador.SharePoint.Alert {
	internal class PriradorHelper {
		/// <summary>
		/// Key in HttpContext.Items that holds the localization name chosen for the current
		/// request.
		/// </summary>
		const string currentLocalizationKey = "__CurrentAlertLocalization";
		/// <summary>
		/// Prefix for the per-request string cache; the localization name is appended, so
		/// localization "x" is cached under prefix + "x" and each language gets its own dictionary.
		/// </summary>
		const string priradorResourcesKey = "__PriradorAlertResources_";

		/// <summary>
		/// Requires HttpContext.Current. Items.Add throws on an existing key, so a second call in
		/// the same request goes through the indexer and overwrites the earlier value.
		/// </summary>
		public static void AddCurrentLocalizationToContext( string localization ) {
			if( HttpContext.Current.Items.Contains( currentLocalizationKey ) ) {
				HttpContext.Current.Items[ currentLocalizationKey ] = localization;
			} else {
				HttpContext.Current.Items.Add( currentLocalizationKey, localization );
			}
		}

		/// <summary>
		/// Unlike the three-argument overload, which falls back to the id, this returns an empty
		/// string when there is no HTTP context or no localization has been stored for the request.
		/// </summary>
		public static string GetResourceString( string id ) {
			if( HttpContext.Current == null ) {
				return string.Empty;
			}

			string localization = string.Empty;

			if( HttpContext.Current.Items.Contains( currentLocalizationKey ) ) {
				localization = ( string )HttpContext.Current.Items[ currentLocalizationKey ];
			}

			if( String.IsNullOrEmpty( localization ) ) {
				return string.Empty;
			}
			
			return GetResourceString( HttpContext.Current.Server, localization, id );
		}

		/// <summary>
		/// Uses the page's server object only for MapPath; the cache is still the request-wide
		/// HttpContext.Items.
		/// </summary>
		public static string GetResourceString( Page pageInstance, string localization, string id ) {
			return GetResourceString( pageInstance.Server, localization, id );
		}

		/// <summary>
		/// Builds a dictionary of id to text from the localization's XML file once per request and
		/// localization, then answers every later call from the cached copy.
		/// </summary>
		public static string GetResourceString( HttpServerUtility serverInstance, string localization, string id ) {
			Dictionary<string, string> hash = new Dictionary< string, string >();

			if( HttpContext.Current.Items.Contains( priradorResourcesKey + localization ) ) {
				hash = ( Dictionary<string, string> )HttpContext.Current.Items[ priradorResourcesKey + localization ];
			} else {
				// Each child of the root element with attributes adds the pair id attribute ->
				// inner text; text and comment nodes have null Attributes and are skipped.
				XmlDocument myXmlDocument = new XmlDocument();
				try {
					// MapPath turns layoutsFolderPathKey + localization + ".xml" into a physical
					// path. A missing or malformed file, a child element without an id attribute,
					// or a repeated id all throw into the catch below.
					myXmlDocument.Load( serverInstance.MapPath( layoutsFolderPathKey + localization + ".xml" ) );
			
					foreach( XmlNode node in myXmlDocument.DocumentElement.ChildNodes ) {
						if( node.Attributes != null ) {
							hash.Add( node.Attributes[ "id" ].Value, node.InnerText );
						}
					}
					
					// The dictionary is cached only after the whole file parsed. After a failure
					// nothing is cached, so the file is read again on the next call.
					HttpContext.Current.Items.Add( priradorResourcesKey + localization, hash );
				} catch {
					// On any load or parse failure the caller gets the id itself back as the
					// displayed text.
					return id;
				}
			}

			// An id absent from the file also falls back to the id, so the page shows the key
			// rather than a blank.
			if( hash.ContainsKey( id ) ) {
				return hash[ id ];
			}

			return id;
		}

		/// <summary>
		/// Reads the AssemblyFileVersion attribute of this assembly and returns an empty string
		/// when the attribute is absent.
		/// </summary>
		internal static string ProductVersionString()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			string versionNumber = string.Empty;
			if (attributes.Length > 0)
			{
				versionNumber = ((AssemblyFileVersionAttribute)(attributes[0])).Version;
			}
			versionNumber = versionNumber ?? ""; 
			return versionNumber;
		}

		/// <summary>
		/// App-relative folder holding the localization XML files; MapPath above resolves it
		/// against the current application.
		/// </summary>
		const string layoutsFolderPathKey = "~/_layouts/Prirador.Alert/";

		/// <summary>
		/// Before a fixed cutoff date this always returns true. After it, the license is validated
		/// under elevated privileges and the result is true only for a non-null trial license; a
		/// null license or any exception gives false.
		/// </summary>
		internal static bool IsTrial( LicenseControlBase lcb ) {
			SPSecurity.CodeToRunElevated codeToRun = null;
			DateTime expirationDate = new DateTime( 2015, 5, 15 );
			if( DateTime.Now < expirationDate ) {
				return true;
			}

			try {
				ZaltaVex.Licensing.v3.LicenseValidationRequestInfo requestInfo = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
				ZaltaVex.Licensing.v3.SecureLicense lic = null;
				// RunWithElevatedPrivileges runs the delegate synchronously, so lic is already
				// assigned when it is tested after the call.
				codeToRun = new SPSecurity.CodeToRunElevated( delegate() {
					lic = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate ( lcb, typeof( LicenseControlBase ), requestInfo );
				} );

				SPSecurity.RunWithElevatedPrivileges( codeToRun );

				if( lic != null && lic.IsTrial ) {
					return true;
				}
			} catch { }

			return false;

		}


		/// <summary>
		/// First validates the license into lcb.License with license forms suppressed. Only when
		/// withAdd is true does it then add a banner div with ID divLicense as the first child of
		/// lcb. The banner shows LicenseNotFound for a missing license and TrialWarning for a
		/// trial. For a full license it appears only when the site feature is not active.
		/// </summary>
		internal static void CheckLicense( LicenseControlBase lcb, string localization, bool withAdd ) {
			ZaltaVex.Licensing.v3.LicenseValidationRequestInfo requestInfo = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
			requestInfo.DontShowForms = true;
			SPSecurity.CodeToRunElevated ctre = null;
			try {
				ctre = new SPSecurity.CodeToRunElevated( delegate() {
					lcb.License = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate ( lcb, typeof( LicenseControlBase ), requestInfo );
				} );

				// A failure inside validation is swallowed, leaving lcb.License at whatever value
				// it had before the call.
				SPSecurity.RunWithElevatedPrivileges( ctre );
			} catch { }

			if( !withAdd ) {
				return;
			}

			// Computed after validation, so a license left null by a swallowed exception counts as
			// not valid.
			bool notValid = lcb.License == null;
			bool featureIsActive = FeatureIsActivatedInCurrentSiteScope( new Guid( "04a03950-8f99-4ebd-9437-67be388e514c" ) );
			
			// Read through the request-context localization, so it is empty if
			// AddCurrentLocalizationToContext was not called earlier in the request.
			string featureNotActivatedMessage = GetResourceString( "Feature_Not_Activated" );

			// The cast is reached only when License is non-null, because the || stops at notValid.
			if( notValid || ( ( ZaltaVex.Licensing.v3.SecureLicense )lcb.License ).IsTrial ) {
				HtmlGenericControl divTrial;

				// An existing divLicense is reused, so repeated calls replace its text instead of
				// stacking a second banner.
				if( lcb.FindControl( "divLicense" ) == null ) {
					divTrial = new HtmlGenericControl( "div" );
					divTrial.ID = "divLicense";
					lcb.Controls.AddAt( 0, divTrial );
				} else {
					divTrial = lcb.FindControl( "divLicense" ) as HtmlGenericControl;
				}

					// Placeholder {2} adds the feature message after two line breaks only when the
					// feature is inactive; otherwise it is an empty string.
					if (notValid)
					{
						// This branch looks up its text with the localization argument, whereas
						// the trial branch below reads the localization stored in the request
						// context.
						divTrial.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}{2}</td></tr></table></blockquote></div></div>", GetResourceString(lcb.Page, localization, "LicenseNotFound"), lcb.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/attention.gif"), featureIsActive ? "" : "<br /><br />" + featureNotActivatedMessage);
					}
					else
					{
						divTrial.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}{2}</td></tr></table></blockquote></div></div>", GetResourceString("TrialWarning"), lcb.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/attention.gif"), featureIsActive ? "" : "<br /><br />" + featureNotActivatedMessage);
					}
			} else { //license
				// A full license with the feature active adds no banner at all.
				if( !featureIsActive ) {
					HtmlGenericControl divLicense;

					if( lcb.FindControl( "divLicense" ) == null ) {
						divLicense = new HtmlGenericControl( "div" );
						divLicense.ID = "divLicense";
						lcb.Controls.AddAt( 0, divLicense );
					} else {
						divLicense = lcb.FindControl( "divLicense" ) as HtmlGenericControl;
					}

					divLicense.InnerHtml = string.Format( "<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", featureNotActivatedMessage, lcb.Page.ResolveUrl( "~/_layouts/images/Prirador.Calendar/attention.gif" ) );
				}
			}
		}

		/// <summary>
		/// Opens the current site collection elevated by its ID and scans its activated features
		/// for a non-hidden definition with this id; returns false when none matches.
		/// </summary>
		internal static bool FeatureIsActivatedInCurrentSiteScope( Guid featureId ) {
			bool bResult = false;

			SPSecurity.RunWithElevatedPrivileges( delegate() {
				using( SPSite site = new SPSite( SPContext.Current.Site.ID ) ) {
					foreach( SPFeature feature in site.Features ) {
						if( feature.DefinitionId == featureId  && !feature.Definition.Hidden ) {
							bResult = true;
							break;
						}
					}
				}
			} );

			return bResult;
		}

		/// <summary>
		/// Uses an exact, case-sensitive title comparison and stops at the first match; false when
		/// no list has that title.
		/// </summary>
		internal static bool IsListExists( SPWeb web, string listName ) {
			bool bIsExists = false;
			foreach( SPList list in web.Lists ) {
				if(list.Title == listName)
				{
					bIsExists = true;
					break;
				}
			}
			return bIsExists;
		}

		/// <summary>
		/// The current selection is cleared first, so a null value or one matching no item leaves
		/// nothing selected.
		/// </summary>
		public static void SelectListItem( RadioButtonList list, object val ) {
			ListItem item = list.SelectedItem;
			if( item != null ) {
				item.Selected = false;
			}
			if( val != null ) {
				item = list.Items.FindByValue( val.ToString() );
				if( item != null ) {
					item.Selected = true;
				}
			}
		}

		/// <summary>
		/// Same steps as the RadioButtonList overload; an empty list returns before SelectedItem is
		/// touched.
		/// </summary>
		public static void SelectListItem( DropDownList list, object val ) {
			if( list.Items.Count == 0 ) {
				return;
			}
			ListItem item = list.SelectedItem;
			if( item != null ) {
				item.Selected = false;
			}
			if( val != null ) {
				item = list.Items.FindByValue( val.ToString() );
				if( item != null ) {
					item.Selected = true;
				}
			}

		}

		/// <summary>
		/// get CreatedByColumnName
		/// </summary>
		/// <returns></returns>
		internal static string GetCreatedByFieldName()
		{
			// Returns the display title of the built-in Author field of the subscription list, or
			// an empty string when RecHelper reports the configuration list absent.
			string retval=string.Empty;
			SPSecurity.RunWithElevatedPrivileges(delegate() {
				using( SPSite site =new SPSite(SPContext.Current.Site.ID)) {
					using(SPWeb web = site.OpenWeb()) {
						if(RecHelper.IsConfigListExists(web)) {
							SPList list = web.Lists[	"Prirador Alert Subscription List"];
							SPFieldUser column = list.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
							retval=column.Title;
						}
					}
				}
			});
			return retval;
		}

		/// <summary>
		/// Returns the display title of the built-in Title field, which can differ from its
		/// internal name, or an empty string under the same condition as GetCreatedByFieldName.
		/// </summary>
		internal static string GetTitleFieldName() {
			string retval=string.Empty;
			SPSecurity.RunWithElevatedPrivileges(delegate() {
				using( SPSite site =new SPSite(SPContext.Current.Site.ID)) {
					using(SPWeb web = site.OpenWeb()) {
						if(RecHelper.IsConfigListExists(web)) {
							SPList list = web.Lists[	"Prirador Alert Subscription List"];
							SPField column = list.Fields[SPBuiltInFieldId.Title];
							retval=column.Title;
						}
					}
				}
			});
			return retval;
		}

		/// <summary>
		/// Returns the display title of the built-in ID field of the subscription list, or an empty
		/// string when the configuration list is reported absent.
		/// </summary>
		internal static string GetIDFieldName() {
			string retval=string.Empty;
			SPSecurity.RunWithElevatedPrivileges(delegate() {
				using( SPSite site =new SPSite(SPContext.Current.Site.ID)) {
					using(SPWeb web = site.OpenWeb()) {
						if(RecHelper.IsConfigListExists(web)) {
							SPList list = web.Lists[	"Prirador Alert Subscription List"];
							SPField column = list.Fields[SPBuiltInFieldId.ID];
							retval=column.Title;
						}
					}
				}
			});
			return retval;
		}

		/// <summary>
		/// retreive all webs urls for current site collection
		/// </summary>
		/// <returns>collection of webs urls</returns>
		internal static ArrayList AllWebs() {
			// Collects the URLs of webs in the current site collection where the calling user, not
			// the elevated account, has ViewListItems. SPContext still refers to the caller inside
			// the elevated block.
			ArrayList al = new ArrayList();

			SPSecurity.RunWithElevatedPrivileges( delegate() {
				using( SPSite site = new SPSite( SPContext.Current.Site.Url ) ) {
					foreach( SPWeb web in site.AllWebs ) {
						try {
							if( web.DoesUserHavePermissions( SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems ) ) {
								al.Add( web.Url );
							}
						} finally {
							if( web != null ) {
								web.Dispose();
							}
						}
					}

				}
			} );

			return al;
		}

		internal static string GetRootWebUrl() {
			string rootWebUrl = String.Empty;

			SPSecurity.RunWithElevatedPrivileges( delegate() {
				// Opened by URL rather than by ID as in the feature and field lookups; either
				// reopens the site under the elevated identity.
				using( SPSite site = new SPSite( SPContext.Current.Site.Url ) ) {
					rootWebUrl = site.RootWeb.Url;
				}
			} );

			return rootWebUrl;
		}

		/// <summary>
		/// получает массив пользователей всех пользователей в учетной записи
		/// </summary>
		/// <returns>список пользователей в виде пары user name-user login</returns>
		internal static ListItem[] GetRootWebAllUsers() {
			// Each item pairs a display name as text with the login name as value.
			List<ListItem> users = new List<ListItem>();

			SPSecurity.RunWithElevatedPrivileges( delegate() {
				using( SPSite site = new SPSite( SPContext.Current.Site.Url ) ) {
					foreach( SPUser user in site.RootWeb.AllUsers ) {
						users.Add( new ListItem( user.Name, user.LoginName ) );
					}
				}
			} );

			return users.ToArray();
		}

		/// <summary>
		/// Group names serve as both text and value, since groups have no separate login.
		/// </summary>
		internal static ListItem[] GetRootWebSiteGroups() {
			List<ListItem> users = new List<ListItem>();

			SPSecurity.RunWithElevatedPrivileges( delegate() {
				using( SPSite site = new SPSite( SPContext.Current.Site.Url ) ) {
					foreach( SPGroup user in site.RootWeb.SiteGroups ) {
						users.Add( new ListItem( user.Name, user.Name ) );
					}
				}
			} );

			return users.ToArray();
		}

		/// <summary>
		/// Appends one row per displayable field of the root web's user information list. dt must
		/// already have ID and Title columns; ID receives the internal name and Title the display
		/// title, and existing rows are kept.
		/// </summary>
		internal static void LoadWssUserProfile( DataTable dt ) {
			SPSecurity.RunWithElevatedPrivileges( delegate() {
				using( SPSite site = new SPSite( SPContext.Current.Site.Url ) ) {
					SPList list = site.RootWeb.SiteUserInfoList;
					foreach( SPField field in list.Fields ) {
						if( ShowField( field ) ) {
							DataRow drow = dt.NewRow();
							drow[ "ID" ] = field.InternalName;
							drow[ "Title" ] = field.Title;
							dt.Rows.Add( drow );
						}
					}
				}
			} );
		}

		/// <summary>
		/// Returns the lists of the web at webUrl when the calling user has ViewListItems there.
		/// Returns null when the user lacks it or when anything throws, such as a bad URL.
		/// </summary>
		internal static SPListCollection WebLists( string webUrl ) {
			try {
				SPListCollection lists = null;

				SPSecurity.RunWithElevatedPrivileges( delegate() {
					SPSite site = new SPSite( webUrl ); {
						SPWeb web = site.OpenWeb(); {
							if( web.DoesUserHavePermissions( SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems ) ) {
								// The collection comes from a web that, with its site, stays open
								// after this block: reading the count loads the list data.
								lists = web.Lists;
								int listCount = lists.Count;
							}
						}
					}
				} );
				return lists;
			} catch { }
			return null;
		}

		/// <summary>
		/// Same contract as the URL overload, but the web is looked up by id within the current
		/// site collection; an unknown id throws and yields null.
		/// </summary>
		internal static SPListCollection WebLists(Guid webId) {
			try {
				SPListCollection lists = null;
				SPSecurity.RunWithElevatedPrivileges(delegate() {
					SPSite site = new SPSite(SPContext.Current.Site.Url); {
						SPWeb web = site.AllWebs[webId]; {
							if(web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems)) {
								lists = web.Lists;
								// Reading the count loads the list data while the web is still open.
								int listCount = lists.Count;
							}
						}
					}
				}
				);
				return lists;
			} catch { }
			return null;
		}


		/// <summary>
		/// Returns the titles of lists whose base template equals type. The result is empty when
		/// WebLists returns null for a missing permission or an error.
		/// </summary>
		internal static ArrayList WebLists( string webUrl, SPListTemplateType type ) {
			ArrayList al = new ArrayList();
			SPListCollection lists = WebLists( webUrl );
			if( lists == null ) {
				return al;
			}
			foreach( SPList list in lists ) {
				if( list.BaseTemplate == type ) {
					al.Add( list.Title );
				}
			}
			return al;
		}

		/// <summary>
		/// True only for non-hidden fields whose type is outside the excluded set;
		/// LoadWssUserProfile uses it to choose which user-info fields to list.
		/// </summary>
		internal static bool ShowField( SPField field ) {
			if( field.Type != SPFieldType.AllDayEvent &&
				field.Type != SPFieldType.Attachments &&
				field.Type != SPFieldType.ContentTypeId &&
				field.Type != SPFieldType.CrossProjectLink &&
				field.Type != SPFieldType.Error &&
				field.Type != SPFieldType.File &&
				field.Type != SPFieldType.GridChoice &&
				field.Type != SPFieldType.Invalid &&
				field.Type != (SPFieldType)33 &&
				field.Type != SPFieldType.ModStat &&
				field.Type != SPFieldType.PageSeparator &&
				field.Type != SPFieldType.Recurrence &&
				field.Type != SPFieldType.ThreadIndex &&
				field.Type != SPFieldType.Threading &&
				field.Type != SPFieldType.WorkflowEventType &&
				field.Type != SPFieldType.WorkflowStatus &&
				 !field.Hidden ) {
				return true;
			}
			return false;
		}
	}
}
