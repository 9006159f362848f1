/*
 * Supplies the data source settings panel of the calendar tool part, mostly as ID/Title DataTables
 * that are bound to dropdowns and repeaters. Business Data Connectivity entities, lists and fields
 * reached through a SharePoint web service, SQL primary keys and the distinct values of a list's
 * choice field are all flattened into such tables. External content types are identified by a
 * combined "name;#;namespace" string: GetExternalContentTypes produces it, and GetExternalFields
 * and GetExternalPrimaryKeys split it back apart. The new-source handler resets every control and
 * then binds the site collection, site, list, view, field and filter controls in that order,
 * because each step reads the selection made by the step before it. The delete and move handlers
 * work on a copy of ViewState["SourceGridTable"], renumber its Weight values, store the copy back,
 * clear CurrentSettingUid and rebind the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Calendar;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Services;
using System.Web.Script.Services;
using System.Web.Security;
using System.ServiceModel;
using Prirador.SharePoint.Calendar.Spfx;
using ListItem = System.Web.UI.WebControls.ListItem;

namespace Prirador.SharePoint.Calendar.Templates
{
    public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
    {
        #region External Data

        /// <summary>
        /// Lists every entity in the farm's database-backed BDC metadata catalog, reached through
        /// the service context of the current site collection. The ID column carries both name and
        /// namespace, so a single dropdown value is enough for the later field and key lookups.
        /// </summary>
        public DataTable GetExternalContentTypes()
        {
            // Two string columns, ID and Title. With no entities in the catalog the table is
            // returned with these columns and no rows.
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));

            // A separate SPSite is opened from the current site's primary URL and disposed when
            // the using block ends.
            using (SPSite site = new SPSite(SPContext.Current.Site.PrimaryUri.AbsoluteUri))
            {
                // While this scope is open, SPServiceContext.Current returns the context of the
                // site above; the next line depends on that and reads it inside the scope.
                using (SPServiceContextScope serviceCtx = new SPServiceContextScope(SPServiceContext.GetContext(site)))
                {
                    var serviceContext = SPServiceContext.Current;

                    // The farm-wide BdcService is looked up under the empty name.
                    var bdcService = SPFarm.Local.Services.GetValue<Microsoft.SharePoint.BusinessData.SharedService.BdcService>(string.Empty);

                    var dbBackedMetadataCatalog = bdcService.GetDatabaseBackedMetadataCatalog(serviceContext);

                    // The "*" filter asks the catalog for entities of any name.
                    foreach (IEntity ec in dbBackedMetadataCatalog.GetEntities("*"))
                    {
                        DataRow dr = resultTable.NewRow();
                        // For example, an entity named Customer in namespace Sales gets the ID
                        // "Customer;#;Sales", while its Title is just "Customer".
                        dr["ID"] = string.Format("{0};#;{1}", ec.Name, ec.Namespace);
                        dr["Title"] = ec.Name;
                        resultTable.Rows.Add(dr);
                        // Each row is committed as soon as it is added, so every returned row has
                        // state Unchanged.
                        resultTable.AcceptChanges();
                    }
                }
            }

            return resultTable;
        }

        /// <summary>
        /// Describes the fields of one external content type, with columns matching those
        /// GetSPWebServiceFields returns. The argument must have the "name;#;namespace" form
        /// produced by GetExternalContentTypes.
        /// </summary>
        public DataTable GetExternalFields(string contentTypeName)
        {
            DataTable resultTable = new DataTable();

            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));
            resultTable.Columns.Add(new DataColumn("FieldType", typeof(string)));
            // The three flag columns are bool, and each row below sets them to false.
            resultTable.Columns.Add(new DataColumn("Hidden", typeof(bool)));
            resultTable.Columns.Add(new DataColumn("ReadOnly", typeof(bool)));
            resultTable.Columns.Add(new DataColumn("DateOnly", typeof(bool)));

            DataRow dr;
            // RemoveEmptyEntries drops empty parts. "Customer;#;Sales" gives ["Customer",
            // "Sales"]; "Customer" alone, or a name with extra ";#;" separators, gives a different
            // count, and the method then returns the empty table without querying the BDC.
            var values = contentTypeName.Split(new string[] { ";#;" }, StringSplitOptions.RemoveEmptyEntries);

            if (values.Length == 2)
            {
                var itemType = values[0];
                var idEx = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
                var idNs = values[1];

                using (SPSite site = new SPSite(idEx))
                {
                    using (SPServiceContextScope serviceCtx = new SPServiceContextScope(SPServiceContext.GetContext(site)))
                    {
                        var serviceContext = SPServiceContext.Current;

                        var bdcService = SPFarm.Local.Services.GetValue<Microsoft.SharePoint.BusinessData.SharedService.BdcService>(string.Empty);

                        var dbBackedMetadataCatalog = bdcService.GetDatabaseBackedMetadataCatalog(serviceContext);

                        // GetEntity takes the namespace first and the entity name second, which is
                        // the reverse of their order in the ID string.
                        IEntity entity = dbBackedMetadataCatalog.GetEntity(idNs, itemType);
                        ILobSystemInstance instance = entity.GetLobSystem().GetLobSystemInstances()[0].Value;


                        // Fields come only from the entity's finder view named "Read List". Every
                        // field starts as Text; only the DateTime test below changes that.
                        foreach (IField entityItem in entity.GetFinderView("Read List").Fields)
                        {
                            dr = resultTable.NewRow();
                            dr["ID"] = entityItem.Name;
                            dr["Title"] = entityItem.Name;
                            dr["FieldType"] = "Text";
                            // The string "false" is converted to false by the bool-typed column.
                            dr["Hidden"] = "false";
                            dr["ReadOnly"] = "false";
                            dr["DateOnly"] = "false";

                            // This is a substring test against "System.DateTime", so nullable or
                            // assembly-qualified DateTime type names are also marked DateTime. Any
                            // other type, numbers included, stays Text.
                            if (entityItem.TypeDescriptor.TypeName.IndexOf(typeof(DateTime).ToString()) >= 0)
                            {
                                dr["FieldType"] = "DateTime";
                            }

                            resultTable.Rows.Add(dr);
                            resultTable.AcceptChanges();
                        }
                    }
                }
            }

            return resultTable;
        }

        /// <summary>
        /// Uses the same "name;#;namespace" parsing and BDC lookup as GetExternalFields, but keeps
        /// only the fields of the "Read List" view whose type descriptor contains an identifier. An
        /// entity without identifier fields yields an empty table.
        /// </summary>
        public DataTable GetExternalPrimaryKeys(string contentTypeName)
        {
            DataTable resultTable = new DataTable();

            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));

            DataRow dr;
            var values = contentTypeName.Split(new string[] { ";#;" }, StringSplitOptions.RemoveEmptyEntries);

            if (values.Length == 2)
            {
                var itemType = values[0];
                var idEx = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
                var idNs = values[1];

                using (SPSite site = new SPSite(idEx))
                {
                    using (SPServiceContextScope serviceCtx = new SPServiceContextScope(SPServiceContext.GetContext(site)))
                    {
                        var serviceContext = SPServiceContext.Current;

                        var bdcService = SPFarm.Local.Services.GetValue<Microsoft.SharePoint.BusinessData.SharedService.BdcService>(string.Empty);

                        var dbBackedMetadataCatalog = bdcService.GetDatabaseBackedMetadataCatalog(serviceContext);

                        IEntity entity = dbBackedMetadataCatalog.GetEntity(idNs, itemType);
                        ILobSystemInstance instance = entity.GetLobSystem().GetLobSystemInstances()[0].Value;

                        foreach (IField entityItem in entity.GetFinderView("Read List").Fields)
                        {
                            if (entityItem.TypeDescriptor.ContainsIdentifier)
                            {
                                dr = resultTable.NewRow();
                                dr["ID"] = entityItem.Name;
                                dr["Title"] = entityItem.Name;
                                resultTable.Rows.Add(dr);
                                resultTable.AcceptChanges();
                            }
                        }
                    }
                }
            }

            return resultTable;
        }

        /// <summary>
        /// Returns the lists of a remote SharePoint site as ID/Title rows, using the address and
        /// credentials supplied by the caller. A blank site URL returns the empty table without
        /// contacting anything.
        /// </summary>
        public DataTable GetSPWebServiceLists(SPWebServiceQueryData credentials)
        {
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));
            DataRow dr;

            var siteUrl = credentials.siteUrl.Trim();

            if (!string.IsNullOrEmpty(siteUrl))
            {
                if (siteUrl.Length > 1 & siteUrl.EndsWith("/"))
                {
                    siteUrl = siteUrl.TrimEnd('/');
                }

                var error = string.Empty;
                // A null dictionary signals failure, and error then holds the message. Keys become
                // ID values and dictionary values become titles.
                var webLists = SPWSDataSource.GetListDictionary(siteUrl, credentials.trustedConnection, credentials.userName,
                    credentials.password, credentials.authenticationType, out error);

                if (webLists != null)
                {
                    foreach (var key in webLists.Keys)
                    {
                        dr = resultTable.NewRow();
                        dr["ID"] = key;
                        dr["Title"] = webLists[key];
                        resultTable.Rows.Add(dr);
                        resultTable.AcceptChanges();
                    }
                }
                else
                {
                    // The failure reaches the caller as a plain Exception carrying the message
                    // from the data source.
                    throw new Exception(error);
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Builds field rows for one list of a remote SharePoint site by making two data source
        /// calls. The tooltip field options are added first as Text, then the date field options as
        /// DateTime.
        /// </summary>
        public DataTable GetSPWebServiceFields(SPWebServiceQueryData credentials, string list)
        {
            DataTable resultTable = new DataTable();

            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));
            resultTable.Columns.Add(new DataColumn("FieldType", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Hidden", typeof(bool)));
            resultTable.Columns.Add(new DataColumn("ReadOnly", typeof(bool)));
            resultTable.Columns.Add(new DataColumn("DateOnly", typeof(bool)));


            DataRow dr;
            var error = string.Empty;

            // The list argument and the site URL are passed exactly as received.
            var webListFields = SPWSDataSource.GetTooltipFieldOptions(credentials.siteUrl, list, credentials.trustedConnection, credentials.userName,
                credentials.password, credentials.authenticationType, out error);

            if (webListFields != null)
            {
                foreach (var key in webListFields.Keys)
                {
                    dr = resultTable.NewRow();
                    dr["ID"] = key;
                    dr["Title"] = webListFields[key];
                    dr["FieldType"] = "Text";
                    dr["Hidden"] = "false";
                    dr["ReadOnly"] = "false";
                    dr["DateOnly"] = "false";
                    resultTable.Rows.Add(dr);
                    resultTable.AcceptChanges();
                }
            }
            else
            {
                // A failure in either call throws, and rows already added from the first call are
                // discarded along with the table.
                throw new Exception(error);
            }

            //DateTime fields loading
            webListFields = SPWSDataSource.GetDateFieldOptions(credentials.siteUrl, list, credentials.trustedConnection, credentials.userName,
                credentials.password, credentials.authenticationType, out error);

            // A field returned by both calls appears twice, once as Text and once as DateTime.
            if (webListFields != null)
            {
                foreach (var key in webListFields.Keys)
                {
                    dr = resultTable.NewRow();
                    dr["ID"] = key;
                    dr["Title"] = webListFields[key];
                    dr["FieldType"] = "DateTime";
                    dr["Hidden"] = "false";
                    dr["ReadOnly"] = "false";
                    dr["DateOnly"] = "false";
                    resultTable.Rows.Add(dr);
                    resultTable.AcceptChanges();
                }
            }
            else
            {
                throw new Exception(error);
            }
            return resultTable;
        }

        /// <summary>
        /// Reads the primary key column names that ExecuteSpPKeys returns for one table of the
        /// given database. Each name is used as both ID and Title.
        /// </summary>
        public DataTable GetSqlPrimaryKeys(Credentials credentials, string dbName, string tableName)
        {
            DataTable resultTable = new DataTable();

            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));

            DataRow dr;

            // The using block disposes the reader even when a row fails to read.
            using (IDataReader fieldsReader = ExecuteSpPKeys(credentials, dbName, tableName))
            {
                while (fieldsReader.Read())
                {
                    var fieldName = (string)fieldsReader["COLUMN_NAME"];
                    dr = resultTable.NewRow();
                    dr["ID"] = fieldName;
                    dr["Title"] = fieldName;
                    resultTable.Rows.Add(dr);
                    resultTable.AcceptChanges();
                }
            }

            return resultTable;
        }

        #endregion

        #region EventColoring

        /// <summary>
        /// Fills the Exchange coloring field dropdown. A localized "none" entry with an empty value
        /// comes first, then four fixed fields.
        /// </summary>
        private void PopulateExchangeColoringFields()
        {
            ddExchangeColoringField.Items.Clear();
            ddExchangeColoringField.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_NoneViewSelected"), ""));
            ddExchangeColoringField.Items.Add(new ListItem("Subject", "Subject"));
            ddExchangeColoringField.Items.Add(new ListItem("Location", "Location"));
            ddExchangeColoringField.Items.Add(new ListItem("Importance", "Importance"));
            ddExchangeColoringField.Items.Add(new ListItem("Organizer", "Organizer"));

            // Category is offered only when an Exchange version is selected and that version is
            // not Exchange2007_SP1; with no selection it is left out.
            if (this.ExchangeVersionList != null && !string.IsNullOrEmpty(this.ExchangeVersionList.SelectedValue) &&
                this.ExchangeVersionList.SelectedValue != Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2007_SP1.ToString())
                ddExchangeColoringField.Items.Add(new ListItem("Category", "Category"));
        }

        /// <summary>
        /// Binds the event coloring repeater to the distinct values of the selected coloring field.
        /// It does so only when the SharePoint list panel is shown and both a coloring field and a
        /// list are selected; in every other case the repeater is bound to null, which empties it.
        /// </summary>
        private void LoadEventColoringValues(string selected)
        {
            if (this.panSPListDataSource.Visible && !string.IsNullOrEmpty(this.ddEventColoringField.SelectedValue) && !string.IsNullOrEmpty(this.ddSelectList.SelectedValue))
            {
                // The site collection URL comes from the dropdown or from the textbox, depending
                // on which of the two is shown. The same rule is applied in
                // InitializeFilterBuilder and OnNewDataSourceClick.
                var siteCollectionUrl = !this.pnSiteCollectionTextBox.Visible ? this.ddlSelectSiteCollection.SelectedValue : this.tbSiteCollection.Text.Trim();
                // With the site dropdown hidden, the web ID is resolved from the site collection
                // URL through GetWebId.
                var webId = this.pnSelectSite.Visible ? this.ddSelectSite.SelectedValue : this.GetWebId(siteCollectionUrl);

                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    this.repEventColoring.DataSource = GetColoringValues(siteCollectionUrl, webId,
                        ddSelectList.SelectedValue, ddEventColoringField.SelectedValue);
                    repEventColoring.DataBind();
                });
                return;
            }

            this.repEventColoring.DataSource = null;
            this.repEventColoring.DataBind();
        }

        /// <summary>
        /// Returns one row for each distinct value actually stored in the named field across all
        /// items of the list; ID and Title hold the same text. Only a field of type Choice produces
        /// rows. An unknown field name or a non-choice field returns the empty table.
        /// </summary>
        public DataTable GetColoringValues(string siteCollectionUrl, string webId, string listId, string fieldName)
        {
            DataTable resultTable = new DataTable();

            resultTable.Columns.Add(new DataColumn("ID", typeof(string)));
            resultTable.Columns.Add(new DataColumn("Title", typeof(string)));

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(siteCollectionUrl))
                {
                    // Guid.Parse throws on a malformed web or list ID, and the exception escapes
                    // the method.
                    using (SPWeb web = site.OpenWeb(Guid.Parse(webId)))
                    {
                        var calendar = new GoogleCalendar();
                        // The list is obtained through GoogleCalendar.GetList on the opened web.
                        SPList selectedList = calendar.GetList(web, Guid.Parse(listId));

                            foreach (SPField field in selectedList.Fields)
                            {
                                if (field.InternalName == fieldName)
                                {
                                    if (field.Type == SPFieldType.Choice)
                                    {
                                        SPFieldChoice fieldChoice = (SPFieldChoice)field;
                                        // An empty SPQuery fetches every item of the list, so the
                                        // values come from item data rather than from the choices
                                        // defined on the field.
                                        var itemsTable = field.ParentList.GetItems(new SPQuery()).GetDataTable();
                                        // Values are read with Convert.ToString, so an empty cell
                                        // becomes "". Items holding High, Low and High give the
                                        // two rows High and Low, in first-seen order.
                                        var choices = itemsTable == null ? new List<string>() : itemsTable.Rows.Cast<DataRow>().Select(x => { return Convert.ToString(x[fieldChoice.InternalName]); }).Distinct().ToList();
                                        foreach (var choice in choices)
                                        {
                                            AddColoringRow(resultTable, Convert.ToString(choice), Convert.ToString(choice));
                                        }
                                        resultTable.AcceptChanges();
                                    }
                                }
                            }

                    }
                }
            });

            return resultTable;
        }

        /// <summary>
        /// Appends one ID/Title row to the table and commits it at once.
        /// </summary>
        private void AddColoringRow(DataTable resultTable, string ID, string Title)
        {
            DataRow dr;
            dr = resultTable.NewRow();
            dr["ID"] = ID;
            dr["Title"] = Title;
            resultTable.Rows.Add(dr);
            resultTable.AcceptChanges();
        }

        #endregion

        #region Filters

        /// <summary>
        /// Points the filter builder at the currently selected list. The data source string is
        /// CreateExpressionPlace(site collection, web, list title) followed by ";". The list is
        /// passed by its display text, so a list must be selected before this runs.
        /// </summary>
        private void InitializeFilterBuilder()
        {
            fBuilder.ClearNodeCollection();

            // Dropdown mode uses the selected site collection and site values as they are.
            if (!this.pnSiteCollectionTextBox.Visible)
            {
                fBuilder.DataSource =
                Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider.CreateExpressionPlace(
                    this.ddlSelectSiteCollection.SelectedValue, this.ddSelectSite.SelectedValue,
                    this.ddSelectList.SelectedItem.Text) + ";";
            }
            else
            {
                // Textbox mode reads the URL from the textbox and resolves the web ID the same way
                // LoadEventColoringValues does.
                var webId = this.pnSelectSite.Visible ? this.ddSelectSite.SelectedValue : this.GetWebId(this.tbSiteCollection.Text.Trim());
                fBuilder.DataSource =
                Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider.CreateExpressionPlace(
                    this.tbSiteCollection.Text.Trim(), webId,
                    this.ddSelectList.SelectedItem.Text) + ";";
            }

            fBuilder.DataBind();
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// For each bound repeater item, the stored hex color in the hidden field is copied into
        /// the small color picker. Items lacking either control are skipped.
        /// </summary>
        private void OnColoringItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            var hfs = e.Item.FindControl("hfSmall") as System.Web.UI.WebControls.HiddenField;
            var small = e.Item.FindControl("smallColor") as SmallColorPicker;
            if (hfs != null && small != null)
            {
                small.HexValue = hfs.Value;
            }
        }

        private void OnEmptyEventHandler(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens the configuration panel for a new data source of type SharePoint list and resets
        /// every source-specific control to its default. The binding steps run in a fixed order,
        /// because each later step reads the selection made by the earlier one. Each step logs its
        /// own error and rethrows, and the outer catch logs again before rethrowing.
        /// </summary>
        private void OnNewDataSourceClick(Object sender, EventArgs e)
        {
            try
            {
                this.panDataSourceConfig.Visible = true;
                this.txtSourceName.Text = string.Empty;
                Utilities.SelectRadioItem(rbDataSourceType, Prirador.SharePoint.Calendar.DataSourceListType.SharePointList.ToString());
                Utilities.SelectRadioItem(rbFiltersType, "0");

                // Under a standard license the data source type choice and audience targeting are
                // both hidden.
                this.divAudienceTargeting.Visible = this.panDataSourceType.Visible = !LicensingHelper.IsStandardLicense();

                this.panSPListDataSource.Visible = this.DisplayFieldsPanel.Visible = this.panFilters.Visible = this.pnListColumnUserFilter.Visible = true;
                // Turns on the third filter type option; the list must contain at least three
                // items.
                this.rbFiltersType.Items[2].Enabled = true;

                this.panSQLListDataSource.Visible = this.ExchangeDataSourcePanel.Visible = this.GoogleDataSourcePanel.Visible = this.pnExternalDataSource.Visible = this.pnSPWSPanel.Visible = false;

                this.cbUseTrustedConnection.Checked = false;
                this.txtServerName.Text = string.Empty;
                this.txtUserName.Text = string.Empty;
                this.txtSqlPassword.Text = string.Empty;
                this.tbDatasourceIconUrl.Text = string.Empty;


                // Clears the SQL server, user and password kept in ViewState, so nothing from a
                // previously edited source carries over.
                this.ViewState["__SqlPassword"] = null;
                this.ViewState["__SqlServer"] = null;
                this.ViewState["__SqlUser"] = null;

                this.divDisableTooltip.Visible = true;
                this.cbHideEDLink.Checked = false;

                this.peUsersGroupsReadOnly.Entities.Clear();
                this.peExReadOnlyForUsersGroups.Entities.Clear();
                this.pnSalesForce.Visible = false;

                this.pnNewFormFields.Visible = true;

                this.cbShow.Checked = true;

                Logger.LogError("VACC new ds before binding site collections.");
                try
                {
                    // This binding decides whether the site collection dropdown or the textbox is
                    // shown, and the branch below depends on that.
                    this.BindSiteCollectionDropDown();
                }
                catch (Exception err)
                {
                    Logger.LogError("VACCNewDS Bind site collections: " + err.ToString());
                    throw;
                }
                Logger.LogError("VACC new ds after binding site collections.");

                if (!this.pnSiteCollectionTextBox.Visible)
                {
                    try
                    {
                        // In dropdown mode the sites are bound for the site collection the
                        // dropdown has just selected.
                        this.BindSiteDropDown(this.ddlSelectSiteCollection.SelectedValue);
                    }
                    catch (Exception err)
                    {
                        Logger.LogError("VACCNewDS Bind sites 1: " + err.ToString());
                        throw;
                    }
                    if (!this.pnSelectSite.Visible)
                    {
                        // When no site dropdown is shown, the textbox is set to the current web's
                        // URL.
                        this.tbSiteCollection.Text = Microsoft.SharePoint.SPContext.Current.Web.Url;
                    }
                }
                else
                {
                    // In textbox mode the textbox is seeded with the current site collection's
                    // primary URL before the sites are bound for it.
                    this.tbSiteCollection.Text = Microsoft.SharePoint.SPContext.Current.Site.PrimaryUri.AbsoluteUri;

                    try
                    {
                        this.BindSiteDropDown(this.tbSiteCollection.Text.Trim());
                    }
                    catch (Exception err)
                    {
                        Logger.LogError("VACCNewDS Bind sites 2: " + err.ToString());
                        throw;
                    }

                    if (!this.pnSelectSite.Visible)
                    {
                        this.tbSiteCollection.Text = Microsoft.SharePoint.SPContext.Current.Web.Url;
                    }
                }

                try
                {
                    // Lists, then views, then fields are bound; each one depends on the selection
                    // made by the previous binding.
                    this.LoadListDropDowns();
                }
                catch (Exception err)
                {
                    Logger.LogError("VACCNewDS Bind lists: " + err.ToString());
                    throw;
                }
				Logger.LogError("VACC new ds after binding lists.");

                try
                {
                    this.LoadViewDropDown();
                }
                catch (Exception err)
                {
                    Logger.LogError("VACCNewDS Bind views: " + err.ToString());
                    throw;
                }
				Logger.LogError("VACC new ds after binding views.");

                try
                {
                    this.LoadFieldDropDowns();
                }
                catch (Exception err)
                {
                    Logger.LogError("VACCNewDS Bind fields: " + err.ToString());
                    throw;
                }
				Logger.LogError("VACC new ds after binding fields.");

                try
                {
                    // The filter builder needs a selected list, so it is set up only after the
                    // list dropdown is bound.
                    this.InitializeFilterBuilder();
                }
                catch (Exception err)
                {
                    Logger.LogError("VACCNewDS Filters init: " + err.ToString());
                    throw;
                }
                Logger.LogError("VACC new ds after filters init.");

                //#EventColoring
                this.repEventColoring.DataSource = null;
                // No coloring field is chosen yet, so the repeater is emptied.
                this.repEventColoring.DataBind();

                // Exactly one of the two tooltip sections is shown, chosen by the license level.
                if (LicensingHelper.IsStandardLicense())
                {
                    this.divTooltipStd.Visible = true;
                    this.divTooltipPro.Visible = false;
                }
                else
                {
                    this.divTooltipStd.Visible = false;
                    this.divTooltipPro.Visible = true;
                }
                Logger.LogError("VACC new ds after lic check.");

                this.divAttachments.Visible = true;
                this.cbShowAttachments.Checked = this.cbShowOnlyPictures.Checked = this.cbShowPicturePreview.Checked = false;
                // The two picture options start disabled along with the unchecked attachments
                // option.
                this.cbShowOnlyPictures.Enabled = this.cbShowPicturePreview.Enabled = false;

                //#AudienceTargeting
                if (this.divAudienceTargeting.Visible)
                {
                    // Runs only when the section survived the license check. It stays visible only
                    // if the selected list has audience targeting enabled, and the site collection
                    // and web are found by the same dropdown or textbox rule as above.
                    if (!this.pnSiteCollectionTextBox.Visible)
                    {
                        this.divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(this.ddlSelectSiteCollection.SelectedValue, this.ddSelectSite.SelectedValue, this.ddSelectList.SelectedValue);
                    }
                    else
                    {
                        var webId = this.pnSelectSite.Visible ? this.ddSelectSite.SelectedValue : this.GetWebId(this.tbSiteCollection.Text.Trim());
                        this.divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(this.tbSiteCollection.Text.Trim(), webId, this.ddSelectList.SelectedValue);
                    }
                }
                Logger.LogError("VACC new ds after div audience.");

                //#Coloring on Exchange
                this.divExchangeColoring.Visible = false;

                // Event coloring and the task percent bar apply to SharePoint lists, so they are
                // shown, while Exchange coloring is hidden.
                this.divEventColoring.Visible = this.divTaskPercent.Visible = true;

                // All
                var backgroundColor = System.Drawing.Color.FromArgb(102, 140, 217).ToArgb();
                this.selectColorBackground.SetColor(backgroundColor);

                // The task percent bar defaults to black, and its height defaults to 4.
                var taskColor = System.Drawing.Color.FromArgb(0, 0, 0).ToArgb();
                this.selectPercentColor.SetColor(taskColor);

                this.txtPercentHeight.Text = "4";

                // Exchange source
                this.ExchangePassword.Text = string.Empty;
                this.ExchangeUserName.Text = string.Empty;
                this.ExchangeUrl.Text = string.Empty;
                this.ExchangeTrustedConnection.Checked = false;
                this.ExchangeUserMailbox.EnableBrowse = false;
                this.ExchangeUserMailbox.Enabled = false;
                // The mailbox picker is disabled and cleared until an Exchange connection is
                // configured.
                this.ExchangeUserMailbox.SelectedValue = string.Empty;
                this.ReadOnlyCheckBox.Enabled = true;
                this.ReadOnlyCheckBox.Checked = false;

                // XML file
                this.tbXmlFilePath.Text = this.tbTooltipsPath.Text = this.tbTitlePath.Text = this.tbStartDatePath.Text = this.tbItemsPath.Text = this.tbIsAllDayPath.Text = this.tbEndDatePath.Text = this.tbXmlNamespaces.Text = string.Empty;
                //Google Source
                this.tbGoogleUserName.Text = this.tbGoogleAccessToken.Text = this.tbGoogleRefreshToken.Text = string.Empty;
                // The Google calendar list is reset to a single localized "not selected" entry
                // with value "-1".
                this.ddlGoogleAvailableCalendars.Items.Clear();
                this.ddlGoogleAvailableCalendars.Items.Add(new ListItem(Utilities.GetLocalizedString("GoogleNotSelected"), "-1"));

                this.XmlDataSourcePanel.Visible = false;

                // The Guid.Empty string is used here; the delete and move handlers set the key to
                // null instead.
                this.ViewState["CurrentSettingUid"] = System.Guid.Empty.ToString();

                // Starts ExchangeFieldColors as an empty table with its schema already in place.
                this.CreateValueColorTableSchema();
                Logger.LogError("VACC new ds bind new ds.");
            }
            catch (Exception err)
            {
                // The log entry includes the assembly file version, the exception and any inner
                // exception before the exception is thrown again.
                Logger.LogError(String.Format("VACCNewDS {0}: {1} ", Utilities.GetAssemblyFileVersion(), err.ToString() + (err.InnerException != null ? err.InnerException.ToString() : "")));
                throw err;
            }
        }

        /// <summary>
        /// Creates the empty value-to-color table with columns ID, FieldValue, ValueColor and
        /// Visible, and assigns it to ExchangeFieldColors.
        /// </summary>
        private void CreateValueColorTableSchema()
        {
            DataTable resultTable = new DataTable();

            DataColumn dcID = new DataColumn("ID", typeof(string));
            DataColumn dcFieldValue = new DataColumn("FieldValue", typeof(string));
            DataColumn dcValueColor = new DataColumn("ValueColor", typeof(string));
            DataColumn dcVisible = new DataColumn("Visible", typeof(bool));


            resultTable.Columns.AddRange(new DataColumn[] { dcID, dcFieldValue, dcValueColor, dcVisible });
            resultTable.AcceptChanges();

            this.ExchangeFieldColors = resultTable;
        }

        /// <summary>
        /// Removes the clicked source from the grid table and closes up the Weight sequence behind
        /// it. The work is done on a copy, which is then stored back in ViewState before the grid
        /// is rebound.
        /// </summary>
        private void OnDeleteSourceCommand(object source, DataGridCommandEventArgs e)
        {
            this.panDataSourceConfig.Visible = false;
            DataTable dt = ((DataTable)ViewState["SourceGridTable"]).Copy();
            // The row is found by the grid's data key for the clicked item, compared as a quoted
            // string ID. When no row matches, nothing changes except that the config panel is
            // hidden.
            DataRow[] drs = dt.Select("ID='" + grdSources.DataKeys[e.Item.ItemIndex].ToString() + "'");
            if (drs.Length != 0)
            {
                // Every row whose weight is at least the deleted row's weight is decremented, the
                // deleted row included. With weights 0, 1, 2, 3, deleting weight 1 leaves 0, 1, 2.
                foreach (DataRow dr in dt.Rows)
                {
                    if ((int)dr["Weight"] >= (int)drs[0]["Weight"])
                    {
                        dr["Weight"] = (int)dr["Weight"] - 1;
                    }
                }
                dt.Rows.Remove(drs[0]);
                ViewState["SourceGridTable"] = dt;
                this.ViewState["CurrentSettingUid"] = null;
                this.BindSourceGrid();
            }
        }


        /// <summary>
        /// Loads the stored settings of the clicked source into the panel, using the grid's data
        /// key for that row.
        /// </summary>
        private void OnEditSourceCommand(object source, DataGridCommandEventArgs e)
        {
            this.LoadDataSourceSettings(grdSources.DataKeys[e.Item.ItemIndex].ToString());
        }

        /// <summary>
        /// Swaps the Weight of the clicked source with its neighbour, in both the Weight column and
        /// the serialized settings. The command argument is the clicked source's current weight as
        /// a string.
        /// </summary>
        private void OnMoveSourceCommand(object source, DataGridCommandEventArgs e)
        {
            bool moved = false;

            DataTable dt = ((DataTable)ViewState["SourceGridTable"]).Copy();

            // Up: the row one weight lower takes the clicked weight, and the clicked row drops by
            // one. With weight 2, the row at 1 becomes 2 and the row at 2 becomes 1. Each row is
            // tested once, against the weight it held before the loop.
            if (e.CommandName == "Up")
            {
                var weight = int.Parse((string)e.CommandArgument);
                foreach (DataRow dr in dt.Rows)
                {
                    var drInt = (int)dr["Weight"];
                    if (drInt + 1 == weight)
                    {
                        dr["Weight"] = weight;
                        // The weight inside the settings string is rewritten too, by
                        // deserializing, updating and serializing again.
                        var set = DataSourceSetting.Deserialize(dr["Settings"].ToString());
                        set.Weight = weight;
                        dr["Settings"] = set.Serialize();
                    }
                    if (drInt == weight)
                    {
                        dr["Weight"] = weight - 1;
                        var set = DataSourceSetting.Deserialize(dr["Settings"].ToString());
                        set.Weight = weight - 1;
                        dr["Settings"] = set.Serialize();
                    }
                }
                moved = true;
            }

            // Down mirrors Up: with weight 2, the row at 3 becomes 2 and the row at 2 becomes 3.
            if (e.CommandName == "Down")
            {
                var weight = int.Parse((string)e.CommandArgument);
                foreach (DataRow dr in dt.Rows)
                {
                    var drInt = (int)dr["Weight"];
                    if (drInt - 1 == weight)
                    {
                        dr["Weight"] = weight;
                        var set = DataSourceSetting.Deserialize(dr["Settings"].ToString());
                        set.Weight = weight;
                        dr["Settings"] = set.Serialize();
                    }
                    if (drInt == weight)
                    {
                        dr["Weight"] = weight + 1;
                        var set = DataSourceSetting.Deserialize(dr["Settings"].ToString());
                        set.Weight = weight + 1;
                        dr["Settings"] = set.Serialize();
                    }
                }
                moved = true;
            }

            // Command names other than Up and Down leave moved false, so the grid, ViewState and
            // panel stay untouched.
            if (moved)
            {
                this.panDataSourceConfig.Visible = false;
                ViewState["SourceGridTable"] = dt;
                this.ViewState["CurrentSettingUid"] = null;
                this.BindSourceGrid();
            }

        }

        #endregion

    }
}
