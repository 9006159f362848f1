namespace Prirador.CA.WLM {
    using System;
    using System.Collections.Specialized;
    using System.Text;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using WebPartPages = Microsoft.SharePoint.WebPartPages;

    /// <summary>
    /// Provides functionality to setup subscriptions configurations
    /// </summary>
    internal class SubscriptionListProvisioning : IDisposable {
        /// <summary>
        /// Gets a title of the script editor web part.
        /// </summary>
        private const string ScriptEditorWebPartTitle = "PriradorScriptEditorWebPart";

        /// <summary>
        /// Gets a list of view fields to filter/sort in the list.
        /// </summary>
        private StringCollection ViewFields => new StringCollection{ ProductFieldName, ServerFieldName, SerialNumberFieldName, ExpirationDateFieldName, StatusFieldName };

        /// <summary>
        /// Gets a Subscription List.
        /// </summary>
        public static readonly string ListTitle = "Prirador Subscriptions List";

        /// <summary>
        /// Gets a description Subscription List.
        /// </summary>
        public static readonly string ListDescription = "Actual information about Prirador products subscription statuses,  based on sales records.";

        /// <summary>
        /// Gets a column which will store a Prirador product name.
        /// </summary>
        public static readonly string ProductFieldName = "PriradorProduct";

        /// <summary>
        /// Gets a Prirador Product column title.
        /// </summary>
        private static readonly string ProductFieldTitle = "Prirador Product";

        /// <summary>
        /// Gets a column which will store a name of a server.
        /// </summary>
        public static readonly string ServerFieldName = "ServerName";

        /// <summary>
        /// Gets a Server Name column title.
        /// </summary>
        private static readonly string ServerFieldTitle = "Server Name";

        /// <summary>
        /// Gets a column which will store a number of a product serial.
        /// </summary>
        public static readonly string SerialNumberFieldName = "SerialNumber";

        /// <summary>
        /// Gets a Serial Number column title.
        /// </summary>
        private static readonly string SerialNumberFieldTitle = "Serial Number";

        /// <summary>
        /// Gets a column which will store a expiration date value.
        /// </summary>
        public static readonly string ExpirationDateFieldName = "ExperationDate";

        /// <summary>
        /// Gets a Subscription expiry date column title.
        /// </summary>
        private static readonly string ExpirationDateFieldTitle = "Subscription expiry date";

        /// <summary>
        /// Gets a column which will store a subscription status value.
        /// </summary>
        public static readonly string StatusFieldName = "Status";

        /// <summary>
        /// Gets a Status column title.
        /// </summary>
        private static readonly string StatusFieldTitle = "Status";

        /// <summary>
        /// Gets a column which will store a License type value.
        /// </summary>
        public static readonly string LicenseTypeFieldName = "LicType";

        /// <summary>
        /// Gets a License Type column title.
        /// </summary>
        private static readonly string LicenseTypeFieldTitle = "License Type";

        /// <summary>
        /// Gets an expired subscription status value.
        /// </summary>
        private static readonly string ExpiredStatus = "Expired";

        /// <summary>
        /// Gets an expiring subscription status value.
        /// </summary>
        private static readonly string ExpiringStatus = "Expire soon";

        /// <summary>
        /// Gets an active subscription status value.
        /// </summary>
        private static readonly string ActiveStatus = "Active";

        /// <summary>
        /// Gets a title of a view which displays expired subscriptions.
        /// </summary>
        private static readonly string ExpiredViewTitle = "Expired";

        /// <summary>
        /// Gets a title of a view which displays expring subscriptions.
        /// </summary>
        private static readonly string ExpiringViewTitle = "Expire soon";

        /// <summary>
        /// Gets a filter template.
        /// </summary>
        private static readonly string FilterTemplate = "<Where><Eq><FieldRef Name=\"{0}\"/><Value Type=\"Text\">{1}</Value></Eq></Where>";

        /// <summary>
        /// Gets a groping template.
        /// </summary>
        private static readonly string GroupByTemplate = string.Format("<GroupBy Collapse=\"FALSE\" GroupLimit=\"30\"><FieldRef Name=\"{0}\" Ascending=\"FALSE\" /><FieldRef Name=\"{1}\" /></GroupBy>", LicenseTypeFieldName, ProductFieldName);

        /// <summary>
        /// Current Subscription list.
        /// </summary>
        private SPList list;

        /// <summary>
        /// Current SP Site.
        /// </summary>
        private SPSite site;

        /// <summary>
        /// Current SP Web.
        /// </summary>
        private SPWeb web;

        /// <summary>
        /// Gets a current Subscription list
        /// </summary>
        private SPList SubscriptionList {
            get {
                // The list is looked up once and cached; after RemoveList the cached reference
                // still points at the deleted list.
                if (this.list == null) {
                    this.list = this.GetList(this.site);
                }

                return this.list;
            }
        }

        /// <summary>
        /// Allocates a new Subscription list provisioning object.
        /// </summary>
        /// <param name="provisionList">Indicates whether to setup a new feature.</param>
        internal SubscriptionListProvisioning(bool provisionList) {
            SPAdministrationWebApplication adminApplication = SPAdministrationWebApplication.Local;
            // The first site collection of the Central Administration web application is used; the
            // site is owned by this object and is disposed in Dispose.
            this.site = (adminApplication as SPWebApplication).Sites[0];
            this.web = this.site.RootWeb;
            if (provisionList) {
                // Provisioning runs only when requested, so read-only callers do not create or
                // alter the list.
                this.EnsureList(this.site);
            }
        }

        /// <summary>
        /// Removes a Subscription list from the web.
        /// </summary>
        internal void RemoveList() {
            if (this.SubscriptionList != null) {
                // Provisioning sets AllowDeletion to false, so it has to be turned back on and
                // saved before Delete will succeed.
                this.SubscriptionList.AllowDeletion = true;
                this.SubscriptionList.Update();
                this.SubscriptionList.Delete();
                this.web.Update();
            }
        }

        /// <summary>
        /// Gets a Subscription list by this web.
        /// </summary>
        /// <returns>Returns a Subscription list or null.</returns>
        private SPList GetList(SPSite currentSite) {
            try {
                // The URL is built from the list title, so renaming ListTitle changes the path and
                // earlier lists are no longer found.
                var path = string.Format("/Lists/{0}", ListTitle);
                // On a root web the server-relative URL is "/", and it is not prefixed, so the
                // path never starts with a double slash.
                var relativePath = web.ServerRelativeUrl != "/" ? (web.ServerRelativeUrl + path) : path;
                return this.web.GetList(relativePath);
            }
            catch (System.IO.FileNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// Tries to create a new Subscription list with all required metadata.
        /// </summary>
        private void EnsureList(SPSite currentSite) {
            // All provisioning steps run inside the helper call on this web; every step checks
            // before it adds, so a repeated run only fills in what is absent.
            Helpers.ʦ.ɐ(this.web, () => {
                var subscriptionList = this.GetList(currentSite);
                var updateRequired = false;
                if (subscriptionList == null) {
                    var listId = this.web.Lists.Add(ListTitle, ListDescription, SPListTemplateType.GenericList);
                    subscriptionList = this.web.Lists[listId];

                    // Hide the Linked Title column from list view
                    var defaultView = subscriptionList.DefaultView;
                    // The title column is removed only from the default view, and only in the run
                    // that creates the list.
                    if (defaultView.ViewFields.Exists("LinkTitle")) {
                        defaultView.ViewFields.Delete("LinkTitle");
                        defaultView.Update();
                    }

                    // ReadOnlyUI and AllowDeletion are set only on creation; they are saved by the
                    // single Update at the end.
                    subscriptionList.ReadOnlyUI = true;
                    subscriptionList.AllowDeletion = false;
                    updateRequired = true;
                }

                if (this.EnsureWebPart(subscriptionList)) {
                    updateRequired = true;
                }

                if (this.EnsureFields(subscriptionList)) {
                    updateRequired = true;
                }

                // EnsureFields runs before this line, so the serial number field already exists
                // here.
                var serialNumberField = subscriptionList.Fields.GetFieldByInternalName(SubscriptionListProvisioning.SerialNumberFieldName);
                var indexExists = false;
                foreach (SPFieldIndex fieldIndex in subscriptionList.FieldIndexes) {
                    // Only an index on the serial number field alone counts; a compound index
                    // containing it does not stop a new single-field index being added.
                    if (fieldIndex.FieldCount == 1 && subscriptionList.Fields[fieldIndex.GetField(0)].Id == serialNumberField.Id) {
                        indexExists = true;
                        break;
                    }
                }

                if (!indexExists) {
                    subscriptionList.FieldIndexes.Add(serialNumberField);
                    updateRequired = true;
                }

                if (!subscriptionList.Hidden) {
                    subscriptionList.Hidden = true;
                    updateRequired = true;
                }

                // EnsureViews runs after the fields exist because its views and filters refer to
                // the Status field.
                this.EnsureViews(subscriptionList);
                if (updateRequired) {
                    subscriptionList.Update();
                }
            });
        }

        /// <summary>
        /// Creates a web part to manage subscriptions on the home page.
        /// </summary>
        /// <param name="targetList">Current list.</param>
        /// <returns>Returns true in case the web part has been created.</returns>
        private bool EnsureWebPart(SPList targetList) {
            var createWebPart = true;
            var viewFile = this.web.GetFile(targetList.DefaultViewUrl);
            // When the default view page is missing, no web part is added, yet true is still
            // returned, which only causes an extra list update.
            if (viewFile != null && viewFile.Exists) {
                var webPartManager = viewFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                foreach (var part in webPartManager.WebParts) {
                    // The web part is found by its title, so changing ScriptEditorWebPartTitle
                    // makes the next run add a second script web part.
                    if ((part as WebPart).Title == ScriptEditorWebPartTitle) {
                        createWebPart = false;
                        break;
                    }
                }

                if (createWebPart) {
                    var scriptEditor = new WebPartPages.ScriptEditorWebPart {
                        Title = ScriptEditorWebPartTitle,
                        AllowEdit = false,
                        Content = "<script src=\"/15/_admin/Prirador.CA.WLM/Scripts/subscriptionList.js\"></script>"
                    };

                    // The part is added to zone "0" at index 0, which places it first on the view
                    // page.
                    webPartManager.AddWebPart(scriptEditor, "0", 0);

                    this.web.Update();
                }
            }

            return createWebPart;
        }

        /// <summary>
        /// Creates columns in case they were not found.
        /// </summary>
        /// <returns>Returns true in cases where new column was created.</returns>
        private bool EnsureFields(SPList targetList) {
            var fieldsAdded = false;
            if (!targetList.Fields.ContainsField(ProductFieldName)) {
                // Each text column uses its internal name as both Name and StaticName, and
                // AddFieldInternalNameHint keeps that name, so later lookups by internal name
                // work.
                var productFieldXml = string.Format("<Field Type=\"Text\" DisplayName=\"{0}\" Name=\"{1}\" StaticName=\"{1}\" Sortable=\"TRUE\" />", ProductFieldTitle, ProductFieldName);
                targetList.Fields.AddFieldAsXml(productFieldXml, true, SPAddFieldOptions.AddFieldInternalNameHint);
                fieldsAdded = true;
            }

            if (!targetList.Fields.ContainsField(ServerFieldName)) {
                var serverFieldXml = string.Format("<Field Type=\"Text\" DisplayName=\"{0}\" Name=\"{1}\" StaticName=\"{1}\" Sortable=\"TRUE\" />", ServerFieldTitle, ServerFieldName);
                targetList.Fields.AddFieldAsXml(serverFieldXml, true, SPAddFieldOptions.AddFieldInternalNameHint);
                fieldsAdded = true;
            }

            if (!targetList.Fields.ContainsField(SerialNumberFieldName)) {
                var serialNumberFieldXml = string.Format("<Field Type=\"Text\" DisplayName=\"{0}\" Name=\"{1}\" StaticName=\"{1}\" Sortable=\"TRUE\" />", SerialNumberFieldTitle, SerialNumberFieldName);
                targetList.Fields.AddFieldAsXml(serialNumberFieldXml, true, SPAddFieldOptions.AddFieldInternalNameHint);
                fieldsAdded = true;
            }

            if (!targetList.Fields.ContainsField(ExpirationDateFieldName)) {
                var expirationFieldXml = string.Format("<Field Type=\"DateTime\" DisplayName=\"{0}\" Name=\"{1}\" StaticName=\"{1}\" Sortable=\"TRUE\" />", ExpirationDateFieldTitle, ExpirationDateFieldName);
                // AddFieldAsXml returns the internal name, which is used to set the date-only
                // display format after the field is created.
                var expirationFieldName = targetList.Fields.AddFieldAsXml(expirationFieldXml, true, SPAddFieldOptions.AddFieldInternalNameHint);
                var expirationField = targetList.Fields.GetFieldByInternalName(expirationFieldName) as SPFieldDateTime;
                expirationField.DisplayFormat = SPDateTimeFieldFormatType.DateOnly;
                expirationField.Update();
                fieldsAdded = true;
            }

            if (!targetList.Fields.ContainsField(StatusFieldName)) {
                // The status column is calculated from the expiry date, so it is never written by
                // AddItem.
                var statusFieldName = targetList.Fields.Add(StatusFieldName, SPFieldType.Calculated, true);
                var statusField = targetList.Fields[statusFieldName] as SPFieldCalculated;
                statusField.Title = StatusFieldTitle;
                // The formula refers to the expiry column by display title, not internal name.
                // Expired when now is later than expiry; Active when more than 45 days remain;
                // otherwise "Expire soon". For example, 10 days left gives "Expire soon" and 60
                // days gives "Active".
                statusField.Formula = string.Format("=IF(NOW() > [{0}],\"{1}\",IF(DATEDIF(NOW(),[{0}],\"d\") > 45,\"{2}\",\"{3}\"))", ExpirationDateFieldTitle, ExpiredStatus, ActiveStatus, ExpiringStatus);
                statusField.OutputType = SPFieldType.Text;

                statusField.Update();

                var defaultView = targetList.DefaultView;
                defaultView.ViewFields.Add(statusField);
                defaultView.Update();
                fieldsAdded = true;
            }

            if (!targetList.Fields.ContainsField(LicenseTypeFieldName)) {
                var licenseTypeFieldXml = string.Format("<Field Type=\"Text\" DisplayName=\"{0}\" Name=\"{1}\" StaticName=\"{1}\" Sortable=\"TRUE\" />", LicenseTypeFieldTitle, LicenseTypeFieldName);
                // Unlike the other columns, the licence type is not added to the default view,
                // although the views group by it.
                targetList.Fields.AddFieldAsXml(licenseTypeFieldXml, false, SPAddFieldOptions.AddFieldInternalNameHint);
                fieldsAdded = true;
            }

            return fieldsAdded;
        }

        /// <summary>
        /// Groups the default view and adds views for expired and expiring subscriptions.
        /// </summary>
        private void EnsureViews(SPList targetList) {
            var views = targetList.Views;
            var expiredViewExists = false;
            var expiringViewExists = false;
            foreach (SPView view in views) {
                if (view.Title == ExpiringViewTitle) {
                    expiringViewExists = true;
                }

                if (view.Title == ExpiredViewTitle) {
                    expiredViewExists = true;
                }
            }

            // Group subscriptions by type
            if (!targetList.DefaultView.Query.Contains("GroupBy")) {
                var defaultView = targetList.DefaultView;
                defaultView.Query += GroupByTemplate;
                defaultView.Update();
            }

            // Adding views
            if (!expiredViewExists) {
                // The views filter on the computed status text, so the status strings here must
                // match those in the formula.
                var expiredQuery = string.Format(FilterTemplate, StatusFieldName, ExpiredStatus) + GroupByTemplate;
                // uint.MaxValue as row limit with paging keeps every matching item in the view,
                // and the final false leaves the default view unchanged.
                targetList.Views.Add(ExpiredViewTitle, this.ViewFields, expiredQuery, uint.MaxValue, true, false);
            }

            if (!expiringViewExists) {
                var expiringQuery = string.Format(FilterTemplate, StatusFieldName, ExpiringStatus) + GroupByTemplate;
                targetList.Views.Add(ExpiringViewTitle, this.ViewFields, expiringQuery, uint.MaxValue, true, false);
            }

            // The web is updated only when a view was added in this run.
            if (!expiredViewExists || !expiringViewExists) {
                this.web.Update();
            }
        }

        /// <summary>
        /// Adds the list item.
        /// </summary>
        internal void AddItem(Model.ʤ subscription) {
            // The subscription model is checked with the helper before any field is written.
            Helpers.ʩ.ɐ(subscription, "SubscriptionModel");

            var item = this.SubscriptionList.AddItem();
            item.Fields.GetFieldByInternalName(ProductFieldName).ParseAndSetValue(item, subscription.ɐ);
            item.Fields.GetFieldByInternalName(ServerFieldName).ParseAndSetValue(item, subscription.ɑ);
            item.Fields.GetFieldByInternalName(SerialNumberFieldName).ParseAndSetValue(item, subscription.ɒ);
            var expirationField = item.Fields.GetFieldByInternalName(ExpirationDateFieldName);
            // The expiry date is assigned directly as a value, while the text fields are parsed
            // from strings.
            item[expirationField.Id] = subscription.ɓ;
            // Every licence type other than Regular is stored as "Prirador ONE".
            if (subscription.ɔ == Model.ʧ.Regular) {
                item.Fields.GetFieldByInternalName(LicenseTypeFieldName).ParseAndSetValue(item, "Regular");
            }
            else {
                item.Fields.GetFieldByInternalName(LicenseTypeFieldName).ParseAndSetValue(item, "Prirador ONE");
            }

            item.Update();
        }

        /// <summary>
        /// Removes all current records.
        /// </summary>
        internal void ClearItems() {
            // An empty list is skipped, so no empty batch is sent.
            if (this.SubscriptionList.ItemCount > 0) {
                var query = new SPQuery();
                // RecursiveAll also includes items inside folders, so none are left behind.
                query.ViewAttributes = "Scope=\"RecursiveAll\"";
                var items = this.SubscriptionList.GetItems(query);

                var batch = new StringBuilder();
                batch.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
                // The doubled braces survive the first format as {0}, which the loop then fills
                // with each item ID.
                var deleteCommand = string.Format(
                            "<Method><SetList Scope=\"Request\">{0}</SetList><SetVar Name=\"ID\">{{0}}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>" , 
                            this.SubscriptionList.ID.ToString());
                foreach (SPListItem item in items) {
                    batch.Append(string.Format(deleteCommand, item.ID.ToString()));
                }

                batch.Append("</Batch>");

                // All items are deleted in one ProcessBatchData request instead of one call per
                // item.
                this.web.ProcessBatchData(batch.ToString());

                this.SubscriptionList.Update();
            }
        }

        /// <summary>
        /// Gets expiring subscription items.
        /// </summary>
        /// <returns>Returns a list items collection.</returns>
        private SPListItemCollection GetExpiringItems() {
            var query = new SPQuery();
            query.Query = string.Format(FilterTemplate, StatusFieldName, ExpiringStatus);
            query.ViewAttributes = "Scope=\"RecursiveAll\"";
            // Without this limit the query could return only part of the matching items.
            query.RowLimit = uint.MaxValue;
            return this.SubscriptionList.GetItems(query);
        }

        /// <summary>
        /// Checks whether there are expiring subscriptions.
        /// </summary>
        /// <returns>Returns true in case there are subscriptions.</returns>
        internal bool HasExpiringSubscriptions() {
            return this.GetExpiringItems().Count > 0;
        }

        /// <summary>
        /// Gets an url to the list view with expiring subscriptions.
        /// </summary>
        /// <returns>Returns the url to the list view.</returns>
        internal string GetExpiringViewUrl() {
            var view = this.SubscriptionList.Views[ExpiringViewTitle];
            // The view URL is relative to the web, so it is joined to the absolute web URL.
            return string.Format("{0}/{1}", this.web.Url, view.Url);
        }

        /// <summary>
        /// Gets expired subscription items.
        /// </summary>
        /// <returns>Returns a list items collection.</returns>
        private SPListItemCollection GetExpiredItems() {
            var query = new SPQuery();
            query.Query = string.Format(FilterTemplate, StatusFieldName, ExpiredStatus);
            query.ViewAttributes = "Scope=\"RecursiveAll\"";
            query.RowLimit = uint.MaxValue;
            return this.SubscriptionList.GetItems(query);
        }

        /// <summary>
        /// Checks whether there are expired subscriptions.
        /// </summary>
        /// <returns>Returns true in case there are subscriptions.</returns>
        internal bool HasExpiredSubscriptions() {
            return this.GetExpiredItems().Count > 0;
        }

        /// <summary>
        /// Gets an url to the list view with expired subscriptions.
        /// </summary>
        /// <returns>Returns the url to the list view.</returns>
        internal string GetExpiredViewUrl() {
            var view = this.SubscriptionList.Views[ExpiredViewTitle];
            return string.Format("{0}/{1}", this.web.Url, view.Url);
        }

        /// <summary>
        /// Disposes all SP objects.
        /// </summary>
        public void Dispose() {
            // Only the site is disposed; the root web taken from it is released together with the
            // site.
            if (this.site != null) {
                this.site.Dispose();
            }
        }
    }
}
