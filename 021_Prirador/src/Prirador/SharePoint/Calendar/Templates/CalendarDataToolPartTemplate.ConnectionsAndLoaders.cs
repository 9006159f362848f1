/*
 * Supplies the server-side helpers of the calendar's data source settings panel. It builds the
 * icon-plus-name labels for configured sources and opens SQL connections to read a table's primary
 * keys. It keeps SQL, Exchange and SharePoint web service passwords in ViewState across postbacks
 * so an empty password box can reuse the last one entered. It also fills the panel's dropdowns
 * from SharePoint site collections, webs, lists, fields and views. The SharePoint walks sit in
 * small nested classes: the caller sets their public fields (URL, ids, target DataTable), calls
 * the single load method, and reads back the filled table and the IsWithinLimit flag. The
 * DataTables must already have the column names each loader writes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.Calendar.Exchange;
using ListItem = System.Web.UI.WebControls.ListItem;

#pragma warning disable 3003
namespace Prirador.SharePoint.Calendar.Templates
{
    public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
    {
        /// <summary>
        /// Clearing CurrentSettingUid drops the link to the source being edited, so nothing still
        /// points at it once the panel is hidden.
        /// </summary>
        private void OnBtnCloseDSService(object sender, EventArgs e)
        {
            // hides DS config
            ViewState["CurrentSettingUid"] = null;
            panDataSourceConfig.Visible = false;
        }

        /// <summary>
        /// Builds HTML for a source name with its type icon in front. val picks the enabled icon
        /// and the DataToolPart_DSEnabled tooltip, or the grey icon and the DataToolPart_DSDisabled
        /// tooltip. sType must equal a DataSourceListType member name exactly: "Xml" with val false
        /// gives xml-grey.gif before the name.
        /// </summary>
        public string GetDSTitle(bool val, string sName, string sType)
        {
            if (sType == DataSourceListType.SharePointList.ToString())
            {
                if (val)
                { return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "spsource.gif")}' /> {sName}"; }
                else
                {
                    return $"<img alt='' align='absmiddle' title="
                           + $"'{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='"
                            + $"{Utilities.GetImageUrl(this.Page, "spsource_grey.gif")}' /> {sName}";
                }
            }
            else if (sType == DataSourceListType.SQLList.ToString())
            {
                if (val)
                { return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "sql_source.gif")}' /> {sName}"; }
                else
                {
                    return $"<img alt='' align='absmiddle' title="
                        + $"'{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='"
                        + $"{Utilities.GetImageUrl(this.Page, "sql_source_grey.gif")}' />"
                        + $" {sName}";
                }
            }
            else if (sType == DataSourceListType.Exchange.ToString())
            {
                if (val)
                { return $"<img alt='' align='absmiddle' title"
                    +$"='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "exchange.png")}' /> {sName}"; }
                else
                {
                    return $"<img alt='' align='absmiddle' title="
                    +$"'{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "exchange-grey.png")}' />"
                        + $" {sName}";
                }
            }

            else if (sType == DataSourceListType.Xml.ToString())
            {
                if (val)
                { return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "xml.gif")}' /> {sName}"; }
                else
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "xml-grey.gif")}' /> {sName}";
                }
            }

            else if (sType == DataSourceListType.Google.ToString())
            {
                if (val)
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "gcal.png")}' /> {sName}";
                }
                else
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "gcal-grey.png")}' /> {sName}";
                }
            }
            else if (sType == DataSourceListType.External.ToString())
            {
                if (val)
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "external.png")}' /> {sName}";
                }
                else
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "external-grey.png")}' /> {sName}";
                }
            }
            else if (sType == DataSourceListType.SPWebService.ToString())
            {
                if (val)
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "spws.png")}' /> {sName}";
                }
                else
                {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "spws-grey.png")}' /> {sName}";
                }
            }
            else if (sType == DataSourceListType.SalesForce.ToString()) {
                if (val) {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSEnabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "sf.png")}' /> {sName}";
                }
                else {
                    return $"<img alt='' align='absmiddle' title='{Utilities.GetLocalizedString("DataToolPart_DSDisabled")}' border='0' src='{Utilities.GetImageUrl(this.Page, "sf-grey.png")}' /> {sName}";
                }
            }
            // A type name that matches no branch, such as a misspelled one, gives the bare name
            // with no image.
            return sName;
        }

        /// <summary>
        /// Runs the sp_pkeys stored procedure for one table against the database chosen in the
        /// panel, using the panel's connection settings.
        /// </summary>
        public IDataReader ExecuteSpPKeys(string tableName)
        {
            // The table name goes in as a parameter, not as part of the command text.
            var oTableNameParam = new SqlParameter("@table_name", SqlDbType.NVarChar, 384);
            oTableNameParam.Value = tableName;
            var oConnection = new SqlConnection(GetConnectionString());
            oConnection.Open();
            SqlDataReader oSqlDataReader;
            try
            {
                var sCommand = new SqlCommand("sp_pkeys", oConnection)
                {
                    CommandType = CommandType.StoredProcedure,
                    Parameters =
                    {
                        oTableNameParam
                    }
                };
                // CommandBehavior.CloseConnection ties the connection's life to the reader. The
                // caller must close or dispose the returned reader, or the connection stays open.
                oSqlDataReader = sCommand.ExecuteReader(CommandBehavior.CloseConnection);
                // Detaches the parameter from the command once the reader is open. The reader does
                // not need it.
                sCommand.Parameters.Clear();
            }
            catch
            {
                // If the command fails, the connection is closed here because no reader exists to
                // close it, and the error goes on to the caller.
                oConnection.Close();
                throw;
            }

            return oSqlDataReader;
        }

        /// <summary>
        /// Same stored procedure call, but the server, login and database come from the passed
        /// credentials and name instead of the panel's controls. The returned reader again owns and
        /// closes the connection.
        /// </summary>
        public IDataReader ExecuteSpPKeys(Spfx.Credentials credentials, string dbName, string tableName)
        {
            var oTableNameParam = new SqlParameter("@table_name", SqlDbType.NVarChar, 384);
            oTableNameParam.Value = tableName;
            var oConnection = new SqlConnection(GetConnectionString(credentials, dbName));
            oConnection.Open();
                var sCommand = new SqlCommand("sp_pkeys", oConnection)
                {
                    CommandType = CommandType.StoredProcedure,
                    Parameters =
                    {
                        oTableNameParam
                    }
                };
            var oSqlDataReader = sCommand.ExecuteReader(CommandBehavior.CloseConnection);
            sCommand.Parameters.Clear();
            return oSqlDataReader;
        }

        /// <summary>
        /// Returns the SQL password, reusing the last entered one when the box comes back empty for
        /// the same server and user. The cache lives in ViewState, and the page is asked to encrypt
        /// its view state before that happens.
        /// </summary>
        private string GetPassword()
        {
            Page.RegisterRequiresViewStateEncryption();
            var pass = txtSqlPassword.Text;
            // On the first call, nothing is cached yet, so server, user and typed password are all
            // stored as they are and the typed text is returned.
            if (ViewState["__SqlServer"] != null && ViewState["__SqlUser"] != null)
            {
                // A changed server or user name replaces the whole cache and returns the new,
                // possibly empty, password. A password for one login is never reused for another.
                if ((string) ViewState["__SqlServer"] != txtServerName.Text ||
                    (string) ViewState["__SqlUser"] != txtUserName.Text)
                {
                    ViewState["__SqlServer"] = txtServerName.Text;
                    ViewState["__SqlUser"] = txtUserName.Text;
                    ViewState["__SqlPassword"] = txtSqlPassword.Text;
                }
                else
                {
                    // Same server and user with an empty box returns the cached password. With
                    // text in the box, that text replaces the cache. For example, typing "a",
                    // posting back with the box empty gives "a", and typing "b" then gives and
                    // stores "b".
                    if (string.IsNullOrEmpty(pass) && ViewState["__SqlPassword"] != null)
                    {
                        pass = (string) ViewState["__SqlPassword"];
                    }
                    else
                    {
                        ViewState["__SqlPassword"] = txtSqlPassword.Text;
                    }
                }
            }
            else
            {
                ViewState["__SqlServer"] = txtServerName.Text;
                ViewState["__SqlUser"] = txtUserName.Text;
                ViewState["__SqlPassword"] = txtSqlPassword.Text;
            }
            return pass;
        }

        /// <summary>
        /// Same caching rules as GetPassword, keyed on the Exchange URL and user name and kept
        /// under separate ViewState keys.
        /// </summary>
        private string GetExchangePassword()
        {
            var pass = ExchangePassword.Text;
            if (ViewState["__ExchangeServer"] != null && ViewState["__ExchangeUser"] != null)
            {
                if ((string)ViewState["__ExchangeServer"] != ExchangeUrl.Text ||
                    (string)ViewState["__ExchangeUser"] != ExchangeUserName.Text)
                {
                    ViewState["__ExchangeServer"] = ExchangeUrl.Text;
                    ViewState["__ExchangeUser"] = ExchangeUserName.Text;
                    ViewState["__ExchangePassword"] = ExchangePassword.Text;
                }
                else
                {
                    if (string.IsNullOrEmpty(pass) && ViewState["__ExchangePassword"] != null)
                    {
                        pass = (string)ViewState["__ExchangePassword"];
                    }
                    else
                    {
                        ViewState["__ExchangePassword"] = ExchangePassword.Text;
                    }
                }
            }
            else
            {
                ViewState["__ExchangeServer"] = ExchangeUrl.Text;
                ViewState["__ExchangeUser"] = ExchangeUserName.Text;
                ViewState["__ExchangePassword"] = ExchangePassword.Text;
            }
            return pass;
        }


        /// <summary>
        /// Same caching rules, keyed only on the SharePoint web service login, so a different login
        /// always starts a fresh cache entry.
        /// </summary>
        private string GetSPWSPassword()
        {
            var pass = tbSPWSPassword.Text;
            if (ViewState["__SPWSLogin"] != null)
            {
                if ((string)ViewState["__SPWSLogin"] != tbSPWSLogin.Text)
                {
                    ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
                    ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
                }
                else
                {
                    if (string.IsNullOrEmpty(pass) && ViewState["__SPWSPassword"] != null)
                    {
                        pass = (string)ViewState["__SPWSPassword"];
                    }
                    else
                    {
                        ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
                    }
                }
            }
            else
            {
                ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
                ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
            }
            return pass;
        }

        /// <summary>
        /// An empty override means the database selected in ddSqlDataBase.
        /// </summary>
        private string GetConnectionString()
        {
            return GetConnectionString(string.Empty);
        }


        /// <summary>
        /// dbOverride, when not empty, replaces the selected database, which allows connecting to a
        /// database other than the chosen one. SqlConnectionStringBuilder quotes each value, so
        /// characters like ';' in a name or password cannot split into extra keywords.
        /// </summary>
        private string GetConnectionString(string dbOverride)
        {
            string conn = string.Empty;
            var db = string.IsNullOrEmpty(dbOverride) ? ddSqlDataBase.SelectedValue : dbOverride;
            // With a trusted connection, no user or password goes into the string, and GetPassword
            // and its ViewState caching are not touched.
            if (cbUseTrustedConnection.Checked)
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = txtServerName.Text,
                    InitialCatalog = db,
                    IntegratedSecurity = true
                };
                conn = builder.ConnectionString;
            }
            else
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = txtServerName.Text,
                    InitialCatalog = db,
                    UserID = txtUserName.Text,
                    Password = GetPassword()
                };
                conn = builder.ConnectionString;
            }

            return conn;
        }


        /// <summary>
        /// Same two forms of connection string, built only from the credentials object and database
        /// name, with no panel controls or ViewState.
        /// </summary>
        private string GetConnectionString(Spfx.Credentials cred, string dbName)
        {
            var conn = string.Empty;
            if (cred.useTrustedConnection)
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = cred.serverName,
                    InitialCatalog = dbName,
                    IntegratedSecurity = true
                };
                conn = builder.ConnectionString;
            }
            else
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = cred.serverName,
                    InitialCatalog = dbName,
                    UserID = cred.userName,
                    Password = cred.password
                };
                conn = builder.ConnectionString;
            }
            return conn;
        }

        /// <summary>
        /// Returns the id, as a GUID string, of the web that the URL opens. SPSite.OpenWeb()
        /// without arguments opens the web addressed by the constructor URL, not always the root
        /// web.
        /// </summary>
        public string GetWebId(string siteUrl)
        {
            string wid = null;

            try
            {
                using (var spSite = new SPSite(siteUrl))
                {
                    using (var spWeb = spSite.OpenWeb())
                    {
                        wid = spWeb.ID.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with a VC GetWebId prefix and thrown again, so callers still
                // see the error.
                Logger.LogError("VC GetWebId: " + ex.ToString());
                throw ex;
            }

            return wid;
        }

        /// <summary>
        /// webId must be a GUID string. Otherwise new Guid throws, and that error is logged with
        /// the URL and id before being thrown again.
        /// </summary>
        private string GetWebUrl(string siteUrl, string webId)
        {
            string webUrl = null;

            try
            {
                using (var spSite = new SPSite(siteUrl))
                {
                    using (var spWeb = spSite.OpenWeb(new Guid(webId)))
                    {
                        webUrl = spWeb.Url;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("VC GetWebUrl, scurl '{0}', wid '{1}' : {2}", siteUrl, webId, ex.ToString()));
                throw ex;
            }

            return webUrl;
        }

        /// <summary>
        /// Fills the field pickers for the list selected in the panel. The site collection comes
        /// from the dropdown unless the free-text box panel is shown. The web comes from the site
        /// dropdown when visible, or is looked up from the URL. Items are appended, not replaced,
        /// so the controls must be cleared first to avoid doubled entries.
        /// </summary>
        private void FillListInfo()
        {
            SPList list = null;
            string url = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
            using (SPSite spSite = new SPSite(url))
            {
                string webId = pnSelectSite.Visible ? ddSelectSite.SelectedValue : GetWebId(url);
                using (SPWeb spWeb = spSite.OpenWeb(new Guid(webId)))
                {
                    // ddSelectList must hold a list GUID. A value that does not parse throws
                    // before any field is read.
                    list = spWeb.Lists[new Guid(ddSelectList.SelectedValue)];
                    if (list != null)
                    {
                        var fields = list.Fields;
                        for (int i = 0; i < fields.Count; i++)
                        {
                            // A field that throws while being read is skipped with an empty catch,
                            // and the remaining fields are still loaded.
                            try
                            {
                                object item = fields[i];
                                if (item is SPField)
                                {
                                    var field = item as SPField;
                                    if (ShowField(field))
                                    {
                                        // Text fields use the field title and values use
                                        // StaticName, so saved settings refer to the static name.
                                        ddDisplayField.Items.Add(new ListItem(field.Title, field.StaticName));
                                        ddToolTipField.Items.Add(new ListItem(field.Title, field.StaticName));
                                        lstMouseOverField.Items.Add(new ListItem(field.Title, field.StaticName));
                                        // Calculated fields count as date fields when their output
                                        // type is DateTime, so they can also serve as event start
                                        // or end.
                                        if (field.Type == SPFieldType.DateTime ||
                                            (field.Type == SPFieldType.Calculated &&
                                             (field as SPFieldCalculated).OutputType == SPFieldType.DateTime))
                                        {
                                            ddStartField.Items.Add(new ListItem(field.Title, field.StaticName));
                                            ddEndField.Items.Add(new ListItem(field.Title, field.StaticName));
                                        }
                                        if (field.Type == SPFieldType.Number)
                                        {
                                            ddPercent.Items.Add(new ListItem(field.Title, field.StaticName));
                                        }

                                        // Only Choice and User fields are offered for coloring
                                        // events.
                                        if (field.Type == SPFieldType.Choice || field.Type == SPFieldType.User)
                                        {
                                            ddEventColoringField.Items.Add(new ListItem(field.Title, field.StaticName));
                                        }

                                    }

                                    // Checked apart from ShowField, so a field can be offered on
                                    // the new form even when it is missing from the display
                                    // pickers, and the other way round.
                                    if (ShowOnNewFormField(field))
                                    {
                                        lbNewFormAvailableColumns.Items.Add(new ListItem(field.Title, field.StaticName));
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Runs only when the list was found, after the field pickers are filled.
                        LoadUserFilterColumns();
                    }
                }
            }
        }

        #region SPFunctions

        /// <summary>
        /// Fills SiteTable with the absolute URL of every site collection in the local farm (ID and
        /// Name both hold that URL), except the one equal to CurrentSiteUrl. Callers set
        /// CurrentSiteUrl and SiteTable first and read IsWithinLimit afterwards.
        /// </summary>
        private sealed class SiteCollectionLoader
        {
            /// <summary>
            /// Only ever set to false here. If the listing completes, the caller's starting value
            /// stays in place.
            /// </summary>
            public bool IsWithinLimit;
            public string CurrentSiteUrl;
            public DataRow SiteRow;
            public DataTable SiteTable;

            internal void LoadSiteCollections()
            {
                if (SPFarm.Local != null)
                {
                    SPServiceCollection services = SPFarm.Local.Services;
                    int iSpSiteCount = 0;
                    if (services != null)
                    {
                        //calculate count
                        foreach (SPService service in services)
                        {
                            if (service is SPWebService)
                            {
                                var webService = (SPWebService)service;
                                if (webService.WebApplications != null)
                                {
                                    foreach (var webApplication in webService.WebApplications)
                                    {
                                        if (webApplication.Sites != null)
                                        {
                                            iSpSiteCount += webApplication.Sites.Count;
                                        }
                                    }
                                }
                            }
                        }

                        // More than 500 sites in total stops before any row is added: three
                        // applications with 200 sites each give 600, so the table stays empty and
                        // IsWithinLimit becomes false. Exactly 500 is still listed.
                        if (iSpSiteCount > 500)
                        {
                            IsWithinLimit = false;
                            return;
                        }

                        foreach (SPService service in services)
                        {
                            if (service is SPWebService)
                            {
                                var webService = (SPWebService)service;
                                if (webService.WebApplications != null)
                                {
                                    foreach (var webApplication in webService.WebApplications)
                                    {
                                        //skip admin web application
                                        if (webApplication.IsAdministrationWebApplication) continue;

                                        foreach (SPSite site in webApplication.Sites)
                                        {
                                            try
                                            {
                                                // The match against CurrentSiteUrl ignores case, so
                                                // the current collection is left out even when the
                                                // letter case differs.
                                                if (site != null && !string.Equals(CurrentSiteUrl, site.PrimaryUri.AbsoluteUri, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    SiteRow = SiteTable.NewRow();
                                                    SiteRow["ID"] = site.PrimaryUri.AbsoluteUri;
                                                    SiteRow["Name"] = site.PrimaryUri.AbsoluteUri;
                                                    SiteTable.Rows.Add(SiteRow);

                                                    // Each row is committed straight away, so the table
                                                    // never holds pending added rows.
                                                    SiteTable.AcceptChanges();
                                                }
                                            }
                                            finally
                                            {
                                                // Every enumerated SPSite is disposed, including the
                                                // skipped current one.
                                                if (site != null)
                                                {
                                                    site.Dispose();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // A missing farm or services collection is only logged, and the table is
                        // left as it was.
                        Logger.LogError("VACC Site collections: SPFarm.Local.Services is null");
                        return;
                    }
                }
                else
                {
                    Logger.LogError("VACC Site collections: SPFarm.Local is null");
                }
            }
        }

        /// <summary>
        /// Adds each visible person field of one list to ddlListColumnUserFilter, using the field
        /// title as text and its Id GUID as value (not StaticName as FillListInfo does).
        /// </summary>
        private sealed class FilterColumnsContext
        {
            public string SiteUrl;
            public string WebId;
            public string ListId;
            public CalendarDataToolPartTemplate Template;

            internal void LoadUserFilterColumns()
            {
                using (var site = new SPSite(SiteUrl))
                {
                    using (var web = site.OpenWeb(new Guid(WebId)))
                    {
                        SPList list = null;
                        // If the list id is bad or the list is missing, the empty catch leaves
                        // list null and no items are added.
                        try
                        {
                            list = web.Lists[new Guid(ListId)];
                        }
                        catch
                        {
                        }

                        if (list != null)
                        {
                            foreach (SPField field in list.Fields)
                            {
                                if (field.Type == SPFieldType.User && !field.Hidden)
                                {
                                    Template.ddlListColumnUserFilter.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills WebTable with the webs of the current site collection that the current user can
        /// read items in. IsWithinLimit is false when there are more than 200 webs and true once
        /// the walk finishes.
        /// </summary>
        private sealed class CurrentSiteWebsLoader
        {
            public bool IsWithinLimit;
            public DataRow WebRow;
            public DataTable WebTable;

            internal void LoadCurrentSiteWebs()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    // If reading the web count throws, the error is logged and enumeration still
                    // goes ahead without the 200 limit.
                    try
                    {
                        // Exactly 200 webs are still listed. 201 return at once with nothing
                        // added.
                        if (site.AllWebs.Count > 200)
                        {
                            IsWithinLimit = false;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(@"SiteWebsEx inner: " + ex.ToString());
                    }

                    foreach (SPWeb web in site.AllWebs)
                    {
                        try
                        {
                            // Webs are checked against the current user's login with
                            // ViewListItems. When there is no current user, no web is added.
                            if (SPContext.Current.Web.CurrentUser != null && web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                            {
                                WebRow = WebTable.NewRow();
                                WebRow["ID"] = web.ID.ToString();
                                // A web with an empty name and no parent (the root web) gets the
                                // localized DataToolPart_HomeWebSite label instead of a blank
                                // name.
                                WebRow["Name"] = string.IsNullOrEmpty(web.Name) && web.ParentWeb == null ? Utilities.GetLocalizedString("DataToolPart_HomeWebSite") : web.Name;
                                WebTable.Rows.Add(WebRow);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format("VC SiteWebsException: {0}", ex.ToString()));
                        }
                        finally
                        {
                            // Each web from AllWebs is disposed, whether or not it was added.
                            if (web != null)
                            {
                                web.Dispose();
                            }
                        }

                    }

                    IsWithinLimit = true;
                }
            }
        }

        /// <summary>
        /// Same walk as CurrentSiteWebsLoader, but for the site collection at SiteUrl and for the
        /// given User rather than the current one. IsWithinLimit is only set to false, so callers
        /// must set it to true beforehand.
        /// </summary>
        private sealed class SiteWebsContext
        {
            public string SiteUrl;
            public bool IsWithinLimit;
            public SPUser User;
            public DataRow WebRow;
            public DataTable WebTable;

            internal void LoadUserSiteWebs()
            {
                using (SPSite site = new SPSite(SiteUrl))
                {
                    try
                    {
                        if (site.AllWebs.Count > 200)
                        {
                            IsWithinLimit = false;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("SiteWebs inner: " + ex.ToString());
                    }

                    foreach (SPWeb web in site.AllWebs)
                    {
                        try
                        {
                            // A null User adds no rows, without raising an error.
                            if (User != null && web.DoesUserHavePermissions(User.LoginName, SPBasePermissions.ViewListItems))
                            {
                                WebRow = WebTable.NewRow();
                                WebRow["ID"] = web.ID.ToString();
                                WebRow["Name"] = string.IsNullOrEmpty(web.Name) && web.ParentWeb == null ? Utilities.GetLocalizedString("DataToolPart_HomeWebSite") : web.Name;
                                WebTable.Rows.Add(WebRow);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format("VC SiteWebsException: {0}", ex.ToString()));
                        }
                        finally
                        {
                            if (web != null)
                            {
                                web.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills ListTable with the ids and titles of the visible lists in one web of the current
        /// site collection, if the current user can read items in that web.
        /// </summary>
        private sealed class LocalWebListsContext
        {
            public string WebId;
            public DataRow ListRow;
            public DataTable ListTable;

            internal void LoadWebLists()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(WebId)))
                    {
                        try
                        {
                            // Any failure here, including a missing current user, falls into the
                            // empty catch, and the table keeps whatever rows were already added.
                            if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                            {
                                foreach (SPList list in web.Lists)
                                {
                                    if (list.Hidden == false)
                                    {
                                        ListRow = ListTable.NewRow();
                                        ListRow["ID"] = list.ID.ToString();
                                        ListRow["Title"] = list.Title;
                                        ListTable.Rows.Add(ListRow);

                                        ListTable.AcceptChanges();
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (web != null)
                            {
                                web.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills FieldTable with one row per field that passes Template.ShowField. ID holds the
        /// internal name, and FieldType, Hidden and ReadOnlyField are stored as text such as
        /// "DateTime" or "False".
        /// </summary>
        private sealed class FieldsContext
        {
            public string SiteUrl;
            public string WebId;
            public string ListId;
            public CalendarDataToolPartTemplate Template;
            public DataRow FieldRow;
            public DataTable FieldTable;

            internal void LoadListFields()
            {
                SPList list = null;
                using (var site = new SPSite(SiteUrl))
                {
                    using (var web = site.OpenWeb(new Guid(WebId)))
                    {
                        // Unlike the per-field reads below, a bad list id or a missing list is not
                        // caught here and reaches the caller.
                        list = web.Lists[new Guid(ListId)];
                        if (list != null)
                        {
                            var fields = list.Fields;
                            for (int i = 0; i < fields.Count; i++)
                            {
                                try
                                {
                                    object item = fields[i];
                                    if (item is SPField)
                                    {
                                        var field = item as SPField;
                                        if (Template.ShowField(field))
                                        {
                                            FieldRow = FieldTable.NewRow();
                                            FieldRow["ID"] = field.InternalName;
                                            FieldRow["Name"] = field.Title;
                                            FieldRow["FieldType"] = field.Type.ToString();
                                            FieldRow["Hidden"] = field.Hidden.ToString();
                                            FieldRow["ReadOnlyField"] = field.ReadOnlyField.ToString();
                                            // Non-date fields are always marked DateOnly "True".
                                            // Date fields are marked by their display format, so
                                            // one showing date and time gets "False".
                                            FieldRow["DateOnly"] = "True";
                                            if (item is SPFieldDateTime)
                                            {
                                                FieldRow["DateOnly"] = ((item as SPFieldDateTime).DisplayFormat == SPDateTimeFieldFormatType.DateOnly).ToString();
                                            }
                                            FieldTable.Rows.Add(FieldRow);
                                            FieldTable.AcceptChanges();
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like LocalWebListsContext, but for the site at SiteUrl, and only for lists whose
        /// BaseTemplate appears in Template.listTemplateTypes.
        /// </summary>
        private sealed class ListsByTemplateLoader
        {
            public string SiteUrl;
            public string WebId;
            public CalendarDataToolPartTemplate Template;
            public DataRow ListRow;
            public DataTable ListTable;

            internal void LoadListsByTemplate()
            {
                using (SPSite site = new SPSite(SiteUrl))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(WebId)))
                    {
                        try
                        {
                            if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                            {
                                foreach (SPList list in web.Lists)
                                {
                                    // Hidden lists and lists of any template type not in
                                    // listTemplateTypes are left out.
                                    if (list.Hidden == false && Template.listTemplateTypes.Contains(list.BaseTemplate))
                                    {
                                        ListRow = ListTable.NewRow();
                                        ListRow["ID"] = list.ID.ToString();
                                        ListRow["Title"] = list.Title;
                                        ListTable.Rows.Add(ListRow);

                                        ListTable.AcceptChanges();
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (web != null)
                            {
                                web.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills ViewTable with the visible views of one list, then replaces it with a copy sorted
        /// by Title.
        /// </summary>
        private sealed class ListViewsContext
        {
            public string SiteUrl;
            public string WebId;
            public string ListId;
            public DataRow ViewRow;
            public DataTable ViewTable;

            internal void LoadListViews()
            {
                try
                {
                    using (var site = new SPSite(SiteUrl))
                    {
                        using (var web = site.OpenWeb(new Guid(WebId)))
                        {
                            var list = web.Lists[new Guid(ListId)];
                            if (list != null && list.Views != null)
                            {
                                foreach (SPView view in list.Views)
                                {
                                    if (view.Hidden == false)
                                    {
                                        ViewRow = ViewTable.NewRow();
                                        ViewRow["ID"] = view.ID.ToString();
                                        ViewRow["Title"] = view.Title;
                                        ViewTable.Rows.Add(ViewRow);

                                        ViewTable.AcceptChanges();
                                    }
                                }
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    Logger.LogError(@"VACC GetListViews: " + ex.ToString());
                }

                var dv = ViewTable.DefaultView;
                dv.Sort = "Title";
                // ToTable builds a new table, so after the call the caller must read ViewTable,
                // not the table it assigned before.
                ViewTable = dv.ToTable();
            }
        }

        /// <summary>
        /// Holds only the template, site URL and list id, and has no behavior of its own.
        /// </summary>
        private sealed class EventColoringContext
        {
            public CalendarDataToolPartTemplate Template;
            public string SiteUrl;
            public string ListId;
        }

        /// <summary>
        /// Holds only the site, web, list and view ids and a table, and has no behavior of its own.
        /// </summary>
        private sealed class ColoringValuesContext
        {
            public string SiteUrl;
            public string WebId;
            public string ListId;
            public string ViewId;
            public DataTable Table;
        }

        /// <summary>
        /// Clears HasNoFormsPages when the list selected in the panel opens its forms as pages. The
        /// site comes from SiteUrl, but the web id comes from the site dropdown or from the site
        /// collection text box.
        /// </summary>
        private sealed class FormsPagesChecker
        {
            public CalendarDataToolPartTemplate Template;
            public string SiteUrl;
            public bool HasNoFormsPages;

            internal void CheckFormsPages()
            {
                try
                {
                    using (var site = new SPSite(SiteUrl))
                    {
                        string webId = Template.pnSelectSite.Visible ? Template.ddSelectSite.SelectedValue : Template.GetWebId(Template.tbSiteCollection.Text.Trim());
                        using (var web = site.OpenWeb(new Guid(webId)))
                        {
                            var list = web.Lists[new Guid(Template.ddSelectList.SelectedValue)];
                            if (list != null)
                            {
                                // The &= can only turn the flag from true to false, so callers
                                // start it at true. A list that navigates to forms pages makes it
                                // false, and a failed lookup leaves it as it was.
                                HasNoFormsPages &= !list.NavigateForFormsPages;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so the caller sees no exception and the flag keeps
                    // its current value.
                    Logger.LogError(ex.ToString());
                }
            }
        }

        #endregion
    }
}
#pragma warning restore 3003
