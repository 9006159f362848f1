/*
 * Script-callable web service behind a calendar data-source configuration UI. Most methods first
 * call CalendarHelpers.SetDefaultLocale, then have a fresh CalendarDataToolPartTemplate look up
 * sites, lists, fields, views, SQL, web service or external content type metadata and Google
 * calendars, and flatten the result through MapHelper into ListItem or FieldListItem arrays. When
 * a request sets usePasswordProperty, its password is replaced with the value saved in the stored
 * configuration, found by storageId, pageUrl and dataSourceID. The config lifecycle runs
 * GetInitialConfig (adds the web part and gets a storage id), then SaveAsDraft, then SaveConfig,
 * which copies the draft onto the live storage id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Calendar.Spfx;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Prirador.SharePoint.Calendar.Templates;

namespace Prirador.SharePoint.Calendar.DataSources
{
    /// <summary>
    /// ScriptService lets browser script call these web methods with JSON, and EnableSession on
    /// each method gives it access to the ASP.NET session.
    /// </summary>
    [WebService(Namespace = "http://schemas.calendarvendor.example/calendar/2009")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SpfxService : System.Web.Services.WebService
    {
        public SpfxService()
        {
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSPSiteCollections()
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            bool fixedList;
            // SiteCollections reports through fixedList whether its list is fixed, and that flag
            // goes to MapHelper with the items; the list, view and SQL methods below always pass
            // true instead.
            return MapHelper.ToListItems(template.SiteCollections(out fixedList), fixedList);
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSPSiteWebs(string siteCollection)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            bool fixedList;
            return MapHelper.ToListItems(template.SiteWebs(siteCollection, out fixedList), fixedList);
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSPLists(string siteCollection, string site)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            Guid tmpSite;
            // The site argument may be a GUID or another identifier that GetWebId resolves.
            // Guid.Parse throws FormatException if that result is not a GUID. Either way the id is
            // normalised, so "{0f8fad5b-d9cb-469f-a165-70867728950e}" is passed on as
            // "0f8fad5b-d9cb-469f-a165-70867728950e".
            if (!Guid.TryParse(site, out tmpSite))
                tmpSite = Guid.Parse(template.GetWebId(site));
            return MapHelper.ToListItems(template.WebLists(siteCollection, tmpSite.ToString()), true);
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetColoringValues(string siteCollection, string site, string list, string fieldName)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            Guid tmpSite;
            // Same site normalisation as GetSPLists, so the coloring lookup always receives a GUID
            // string.
            if (!Guid.TryParse(site, out tmpSite))
                tmpSite = Guid.Parse(template.GetWebId(site));
            return MapHelper.ToListItems(template.GetColoringValues(siteCollection, tmpSite.ToString(), list, fieldName), true);
        }

        [WebMethod(EnableSession = true)]
        public FieldListItem[] GetSPFields(string siteCollection, string site, string list)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            // Unlike GetSPLists, the site value is passed through unchanged here and in
            // GetSPViews.
            return MapHelper.ToFieldListItems(template.GetFields(siteCollection, site, list));
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSPViews(string siteCollection, string site, string list)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            return MapHelper.ToListItems(template.GetListViews(siteCollection, site, list), true);
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSqlDataBases(MsSqlQueryData queryData)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            // queryData is changed in place before the template sees it: the client's password is
            // overwritten with the saved "SqlUserPassword". If no config, matching data source or
            // key exists, the password becomes null.
            if (queryData.usePasswordProperty)
                queryData.password = GetPassword(queryData, "SqlUserPassword");
            return MapHelper.ToListItems(template.GetSqlDataBases(queryData), true);
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSqlTables(MsSqlQueryData queryData, string dbName)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            // Same stored-password substitution as GetSqlDataBases; each SQL method does it
            // separately because every call is independent.
            if (queryData.usePasswordProperty)
                queryData.password = GetPassword(queryData, "SqlUserPassword");
            return MapHelper.ToListItems(template.GetSqlTables(queryData, dbName), true);
        }

        [WebMethod(EnableSession = true)]
        public FieldListItem[] GetSqlFields(MsSqlQueryData queryData, string dbName, string tableName)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            if (queryData.usePasswordProperty)
                queryData.password = GetPassword(queryData, "SqlUserPassword");
            return MapHelper.ToFieldListItems(template.GetSqlFields(queryData, dbName, tableName));
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetSqlPrimaryKeys(MsSqlQueryData queryData, string dbName, string tableName)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            if (queryData.usePasswordProperty)
                queryData.password = GetPassword(queryData, "SqlUserPassword");
            return MapHelper.ToListItems(template.GetSqlPrimaryKeys(queryData, dbName, tableName), true);
        }


        [WebMethod(EnableSession = true)]
        public DataSourceConfigExt GetInitialConfig(string pageUrl)
        {
            // Builds a one-source default configuration, attaches it to a new CalendarWebPart, and
            // adds that part to the page at pageUrl.
            CalendarHelpers.SetDefaultLocale();
            var context = SPContext.Current;
            var cw = new CalendarWebPart();
            var result = new DataSourceConfigExt();
            // The default source is a SharePoint list with weight 1, and its parameters come from
            // the web part's initial settings.
            var ds = new DataSourceSetting
            {
                Name = "(default)",
                Weight = 1,
                DataSourceType = DataSourceListType.SharePointList.ToString(),
                DataSourceParams = cw.getInitialSettingSpfx()
            };
            // getSmallEditNewFieldsForm reads ds, so it must run after DataSourceParams is set.
            ds.NewFormFields = cw.getSmallEditNewFieldsForm(ds);
            result.DataSources = new List<DataSourceSetting> { ds };
            // The config is assigned before AddWebPartToPage so it is stored with the part; the
            // storage id that call returns is then written back to result for the client.
            cw.DataSourceConfig = result;
            result.StorageId = CalendarHelpers.AddWebPartToPage(pageUrl, cw, context);
            return result;
        }

        [WebMethod(EnableSession = true)]
        public string SaveAsDraft(string pageUrl, DataSourceConfigExt config)
        {
            CalendarHelpers.SetDefaultLocale();
            var context = SPContext.Current;
            // config.StorageId picks where the draft is written, and the helper's string result
            // goes straight back to the caller.
            return CalendarHelpers.SaveDataSourceConfig(config.StorageId, pageUrl, config, context);
        }

        [WebMethod(EnableSession = true)]
        public void SaveConfig(string pageUrl, Guid draftStorageId, Guid storageId)
        {
            CalendarHelpers.SetDefaultLocale();
            var context = SPContext.Current;
            // Copies whatever is stored under draftStorageId to storageId, so a draft must already
            // exist there from SaveAsDraft.
            CalendarHelpers.CopyDataSourceConfig(pageUrl, draftStorageId, storageId, context);
        }

        [WebMethod(EnableSession = true)]
        public FieldListItem[] GetExchangeFields(ExchangeQueryData queryData)
        {
            // The Exchange path never calls SetDefaultLocale, and its stored password key is
            // "ExchangeUserPassword".
            if (queryData.usePasswordProperty)
                queryData.password = GetPassword(queryData, "ExchangeUserPassword");
            // The nested initializer calls Add on the DataSourceParams dictionary that
            // DataSourceSetting already holds, so the keys must be distinct. winAuthProperty
            // becomes the string "True" or "False".
            var ex = new ExchangeHelper(new DataSourceSetting
            {
                DataSourceParams =
                {
                    {"ExchangeServerUrl", queryData.serverUrl},
                    {"ExchangeWinAuth", queryData.winAuthProperty.ToString()},
                    {"ExchangeVersion", queryData.version},
                    {"ExchangeUserName", queryData.userName},
                    {"ExchangeUserPassword", queryData.password},
                }
            });
            // The result of ResolveName is discarded, but any exception it throws reaches the
            // caller, so the field list is returned only after this call against the server
            // completes.
            ex.ResolveName("a");
            // The field list is fixed and is not read from the Exchange server; fieldType is
            // "Text" or "DateTime".
            return new[]
            {
                new FieldListItem { key = "Subject", text = "Subject", fieldType = "Text" }, 
                new FieldListItem { key = "Location", text = "Location", fieldType = "Text" }, 
                new FieldListItem { key = "StartTime", text = "StartTime", fieldType = "DateTime" }, 
                new FieldListItem { key = "EndTime", text ="EndTime", fieldType = "DateTime"}, 
                new FieldListItem { key = "Resources", text = "Resources", fieldType = "Text" }, 
                new FieldListItem { key = "Importance", text = "Importance", fieldType = "Text" }, 
                new FieldListItem { key = "Description", text = "Description", fieldType = "Text" }, 
                new FieldListItem { key = "Organizer", text = "Organizer", fieldType = "Text" }, 
                new FieldListItem { key = "Attendees", text = "Attendees", fieldType = "Text" }, 
            };
        }


        [WebMethod(EnableSession = true)]
        public ListItem[] GetSPWebServiceLists(SPWebServiceQueryData queryData)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            if (queryData.usePasswordProperty)
            {
                queryData.password = GetPassword(queryData, "SPWSPassword");
            }
            return MapHelper.ToListItems(template.GetSPWebServiceLists(queryData), true);
        }

        [WebMethod(EnableSession = true)]
        public FieldListItem[] GetSPWebServiceFields(SPWebServiceQueryData queryData, string list)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            if (queryData.usePasswordProperty)
            {
                queryData.password = GetPassword(queryData, "SPWSPassword");
            }
            return MapHelper.ToFieldListItems(template.GetSPWebServiceFields(queryData, list));
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetExternalContentTypes()
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            return MapHelper.ToListItems(template.GetExternalContentTypes(), true);
        }

        [WebMethod(EnableSession = true)]
        public FieldListItem[] GetExternalFields(string contentTypeName)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            return MapHelper.ToFieldListItems(template.GetExternalFields(contentTypeName));
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetExternalPrimaryKeys(string contentTypeName)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            return MapHelper.ToListItems(template.GetExternalPrimaryKeys(contentTypeName), true);
        }

        [WebMethod(EnableSession = true)]
        public ListItem[] GetGoogleCalendars(GoogleQueryData queryData)
        {
            CalendarHelpers.SetDefaultLocale();
            var template = new CalendarDataToolPartTemplate();
            // Starts from the saved data source when one matches the request; otherwise it uses an
            // empty setting.
            var ds = GetDataSourceSetting(queryData);
            if (ds == null)
                ds = new DataSourceSetting();
            // When usePasswordProperty is false, the client's access and refresh tokens override
            // the saved ones. When it is true, the saved tokens in ds are used, and an empty
            // setting has none.
            if (queryData.usePasswordProperty == false)
            {
                ds.DataSourceParams["GoogleAccessToken"] = queryData.accessToken;
                ds.DataSourceParams["GoogleRefreshToken"] = queryData.refreshToken;
            }
            return MapHelper.ToListItems(template.GetGoogleCalendars(ds), true);
        }

        [WebMethod(EnableSession = true)]
        public FieldListItem[] GetGoogleFields(GoogleQueryData queryData, string calendarName)
        {
            // Both arguments are ignored; the same two text fields are always returned.
            return new[]
            {
                new FieldListItem { key = "Subject", text = "Subject", fieldType = "Text" }, 
                new FieldListItem { key = "Location", text = "Location", fieldType = "Text" }, 
            };
        }

        [WebMethod(EnableSession = true)]
        public int GetCurentUserID()
        {
            // Reads the user from the current SharePoint web, so the call needs a signed-in user
            // in that context.
            var user = SPContext.Current.Web.CurrentUser;
            return user.ID;
        }

        /// <summary>
        /// Loads the saved configuration for the page and storage id, takes the first data source
        /// whose ID equals dataSourceID, and returns its value under key. It returns null when the
        /// config, the data source or the key is missing.
        /// </summary>
        private string GetPassword(IWebPartInfo problem, string key)
        {
            IWebPartInfo wp = problem;
            var _ctx = SPContext.Current;
            var config = CalendarHelpers.GetDataSourceConfig(wp.storageId, wp.pageUrl, _ctx);
            if (config != null)
            {
                // FirstOrDefault means that when two sources share an ID, only the first one's
                // credentials are used.
                var ds = config.DataSources.FirstOrDefault(x => x.ID == wp.dataSourceID);
                if (ds != null && ds.DataSourceParams.ContainsKey(key))
                {
                    return ds.DataSourceParams[key];
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetPassword, but it returns the whole matching DataSourceSetting, or
        /// null, so callers can reuse every saved parameter.
        /// </summary>
        private DataSourceSetting GetDataSourceSetting(IWebPartInfo problem)
        {
            IWebPartInfo wp = problem;
            var _ctx = SPContext.Current;
            var config = CalendarHelpers.GetDataSourceConfig(wp.storageId, wp.pageUrl, _ctx);
            if (config != null)
            {
                return config.DataSources.FirstOrDefault(x => x.ID == wp.dataSourceID);
            }
            return null;
        }

        [WebMethod(EnableSession = true)]
        public string GetDataSources(Guid storageId, string pageUrl)
        {
            CalendarHelpers.SetDefaultLocale();
            var context = SPContext.Current;
            // The helper builds the returned data-source script text from the configuration saved
            // under storageId on pageUrl.
            return CalendarHelpers.GetDataSourcesScript(storageId, pageUrl, context);
        }

        [WebMethod(EnableSession = true)]
        public string GetCurrentResource()
        {
            CalendarHelpers.SetDefaultLocale();
            // The locale is set first so GetLocaleJson returns resources for the default locale.
            return CalendarHelpers.GetLocaleJson();
        }

        [WebMethod(EnableSession = true)]
        public About GetAbout()
        {
            var template = new CalendarAboutToolPartTemplate();
            return new About()
            {
                Assembly = template.GetAssemblyInfo(),
                Copyright = template.GetCopyright(),
                License = template.GetLicenseInfo()
            };
        }
    }
}
