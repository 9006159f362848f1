/*
 * Hosts a bulk edit page for one SharePoint list. It checks a license, then lets the user choose
 * items in one of several ways: a tree of a list view, a filtered view built from the Source query
 * string, a CAML builder, fast search or a taxonomy picker. Values from a field form are then
 * written to every chosen item. Settings, SourceSiteUrl and SourceListId must be set before
 * OnLoad, because InitializeControls binds the drop-down, tree and form from them. After a save,
 * the per-item log is kept in a static dictionary under a new Guid, and the redirect carries that
 * Guid and any validation failure back to the next OnLoad.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Prirador.SharePoint.BulkEdit.AdvancedFilter;
using Microsoft.SharePoint;
using System.Web;
using Prirador.Licensing.Helpers;
using System.Web.Script.Serialization;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkEdit {
    public class BulkEditUI : UserControl {
        #region Private Variable

        /// <summary>
        /// Set by Close when the request comes from a dialog; OnPreRender then registers the script
        /// that closes the modal dialog.
        /// </summary>
        private bool _reload = false;
        /// <summary>
        /// Not kept in ViewState, so it holds only for the current request; when it is non-null,
        /// BindTreeControlSettings uses it instead of SourceFolderUrl.
        /// </summary>
        private string _sourceFolderByQuery;
        /// <summary>
        /// Per-request flag; when true, OnLoad rebinds every control even on a postback.
        /// </summary>
        private bool _reBindUi;
        private SettingsListItem _settings;

        #endregion

        #region Properties

        /// <summary>
        /// Kept in ViewState and empty when never set; every bind and save step opens its SPSite
        /// from this URL.
        /// </summary>
        public string SourceSiteUrl {
            get {
                object o = ViewState["SourceSiteUrl"];
                return o == null ? string.Empty : (string) o;
            }
            set { ViewState["SourceSiteUrl"] = value; }
        }

        public string SourceFolderUrl {
            get {
                object o = ViewState["SourceFolderUrl"];
                return o == null ? string.Empty : (string) o;
            }
            set { ViewState["SourceFolderUrl"] = value; }
        }

        public string SourceFolderByQuery {
            get { return _sourceFolderByQuery; }
            set { _sourceFolderByQuery = value; }
        }

        public Guid SourceListId {
            get {
                object o = ViewState["SourceListId"];
                return o == null ? Guid.Empty : (Guid) o;
            }
            set { ViewState["SourceListId"] = value; }
        }

        /// <summary>
        /// Returns a new empty list when nothing is stored, so items added to that returned list
        /// are not kept unless the list is assigned back.
        /// </summary>
        public List<int> SelectedItems {
            get {
                object o = ViewState["SelectedItems"];
                return o == null ? new List<int>() : (List<int>) o;
            }
            set { ViewState["SelectedItems"] = value; }
        }

        /// <summary>
        /// The cancel buttons are shown only when this is non-empty, and Redirect URL-decodes it
        /// before redirecting.
        /// </summary>
        public string RedirectUrl {
            get {
                object o = ViewState["RedirectUrl"];
                return o == null ? string.Empty : (string) o;
            }
            set { ViewState["RedirectUrl"] = value; }
        }

        /// <summary>
        /// Reads the JSON that GetReturnUrl puts into vs-error after a failed save; returns null
        /// when the parameter is absent, and deserializes again on every access.
        /// </summary>
        public ValidateResult VSError {
            get {
                string error = Request.QueryString["vs-error"];
                if (!string.IsNullOrEmpty(error)) {
                    var s = new JavaScriptSerializer();
                    return s.Deserialize<ValidateResult>(error);
                }
                return null;
            }
        }

        public bool ReBindUI {
            get { return _reBindUi; }
            set { _reBindUi = value; }
        }

        /// <summary>
        /// Holds the drop-down index (not its value) that AddViewToQS writes after a save; -1 when
        /// the parameter is missing or not an integer, which makes BindSettings keep its default
        /// selection.
        /// </summary>
        public int SelectedView {
            get {
                int result;
                if (int.TryParse(Request.QueryString["selectedView"], out result)) {
                    return result;
                }
                return -1;
            }
        }

        /// <summary>
        /// Resolves the Source value against the current URL, so both relative and absolute values
        /// work, then parses that URL's query; null when there is no Source parameter. For example,
        /// Source=/l.aspx?FilterField1=Title&amp;FilterValue1=A yields one filter with value "A"
        /// and property "Title".
        /// </summary>
        private List<SimpleFilter> Filter {
            get {
                List<SimpleFilter> res = null;
                if (Request.QueryString["Source"] != null) {
                    Uri source = new Uri(Request.Url, Request.QueryString["Source"]);
                    res = ProcessQueryString(source.Query);
                }
                return res;
            }
        }

        public SettingsListItem Settings {
            get { return _settings; }
            set { _settings = value; }
        }

        #endregion

        #region Controls

        protected PlaceHolder phContent;
        protected Panel RootContainer;
        protected Literal BulkEditLog;
        protected PlaceHolder phLicense;
        protected PlaceHolder phTreeContent;
        protected DropDownList ddlView;
        protected Button btnOk;
        protected Button btnCancel;
        protected Button btnOkCln;
        protected Button btnCancelCln;
        protected Button btnApply;
        protected Button btnApplyCln;
        protected Panel panelTree;
        protected PriradorFormFieldList priradorFormFieldListView;
        protected PriradorTreeControl priradorTree;
        protected CheckBox cbCheckAll1;
        protected Literal checkBoxIDsArray;
        protected Panel pnlDest;
        protected Literal ltrWarningEmpty;
        protected Button btnCamlQuery;
        protected Button btnTaxonomy;
        protected CamlBuilderControl camlBuilderControl;
        protected Panel panelCamlBuilder;
        protected Panel panelFastSearch;
        protected FastSearchControl fastSearchControl;
        protected Panel panelTaxonomyControl;
        protected Literal vsError;

        #endregion

        #region Main

        /// <summary>
        /// Handlers are attached here, before postback events are raised, so clicks and the view
        /// change reach their handlers on the same request.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            InitControlEvents();
            InitControlsText();
        }

        /// <summary>
        /// When CheckLicense fails, the tree placeholder is replaced by the license placeholder and
        /// the method returns early, so no controls are bound and no log script is written.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            var res = LicensePartBase.CheckLicense(phLicense);
            if (res) {
                AppScripts.AddScript(this, AppScript.JQuery);

                // Field and Error come straight from the query string, so both are HTML-encoded
                // before they go into the literal.
                if (VSError != null) {
                    ValidateResult val = VSError;
                    var sb = new System.Text.StringBuilder();
                    sb.Append("<div class='vs-app-error'>");

                    if (!string.IsNullOrEmpty(val.Field)) {
                        sb.Append("<div class='vs-app-error-field'>");
                        sb.AppendFormat("Validation failed for Field: {0}", HttpUtility.HtmlEncode(val.Field));
                        sb.Append("</div>");
                    }

                    if (!string.IsNullOrEmpty(val.Error)) {
                        sb.Append("<div class='vs-app-error-details'>");
                        sb.Append(HttpUtility.HtmlEncode(val.Error));
                        sb.Append("</div>");
                    }

                    sb.Append("</div>");
                    vsError.Text = sb.ToString();
                    vsError.Visible = true;
                }

                // The first request binds everything; later postbacks keep the bound state from
                // ViewState unless ReBindUI asks for a full rebind.
                if (!IsPostBack || ReBindUI) {
                    InitializeControls();
                }

                // The taxonomy control is added at run time and is not recreated from ViewState.
                // It is added again on each postback while the taxonomy entry is still selected,
                // so its posted value is available to btnTaxonomy_Click.
                if (ViewState["AddTaxonomyControl"] != null) {
                    if (IsPostBack) {
                        if (ddlView.SelectedValue.Equals("F576FA0C-AB7C-4DA3-BF73-390257F6085E")) {
                            SetTaxonomyControls();
                        }
                    }
                }
            }
            else {
                phTreeContent.Controls.Clear();
                phTreeContent.Controls.Add(phLicense);
                return;
            }

            // LogData removes its entry when read, so the log reaches the client only once;
            // without vs-res, the script sets PriradorEdit.logData to null.
            this.BulkEditLog.Text = "<script>PriradorEdit.logData = " + LogData + ";</script>";
        }

        #endregion

        #region Bind controls

        /// <summary>
        /// The order is required. BindSettings fills and selects ddlView, and
        /// BindTreeControlSettings then reads ddlView.SelectedValue as a Guid. The tree is bound
        /// last with true, so no CAML query is copied from the builder.
        /// </summary>
        internal void InitializeControls() {
            BindSettings();
            BindTreeControlSettings();
            BindFormFieldList();
            BindTreeControl(true);
            btnCancel.Visible = !String.IsNullOrEmpty(this.RedirectUrl);
            btnCancelCln.Visible = btnCancel.Visible;
        }

        /// <summary>
        /// Clears the taxonomy marker every time; only SetTaxonomyControls sets it again. When
        /// needRreeRefresh is false, as on a view change, the builder's current query is copied
        /// into the tree first, so EnableCamlControl can show it again.
        /// </summary>
        void BindTreeControl(bool needRreeRefresh) {
            priradorTree.Visible = true;
            this.ViewState["AddTaxonomyControl"] = null;

            if (!needRreeRefresh) {
                priradorTree.CamlQuery = camlBuilderControl.GetCamlQuery();
            }

            // The comparisons are case-sensitive and match the upper-case values that BindSettings
            // gives to the builder, fast search, taxonomy and filtered view entries. Any other
            // value, including the Guid.Empty tree entry and list views, goes to EnableTreeControl
            // as a view id.
            if (ddlView.SelectedValue.Equals("E7578EA4-96F8-47D4-A701-26DEF53541B8")) {
                EnableCamlControl();
            }
            else if (ddlView.SelectedValue.Equals("9D1EA88D-112A-4D1C-B1A0-58C541410312")) {
                EnableFastSearchControl();
            }
            else if (ddlView.SelectedValue.Equals("F576FA0C-AB7C-4DA3-BF73-390257F6085E")) {
                SetTaxonomyControls();
            }
            else if (ddlView.SelectedValue.Equals("F674AAB6-FF39-48E7-969E-44E3B2EB1AE6")) {
                EnableFilteredViewControl();
            }
            else {
                EnableTreeControl();
            }
        }

        /// <summary>
        /// Builds the tree at once from the filters parsed out of the Source query string instead
        /// of from a list view.
        /// </summary>
        void EnableFilteredViewControl() {
            panelTree.Visible = true;
            panelCamlBuilder.Visible = false;
            panelFastSearch.Visible = false;
            panelTaxonomyControl.Visible = false;
            priradorTree.Filters = Filter;
            priradorTree.IsFilteredViewSelected = true;
            priradorTree.BuildTree();
        }

        /// <summary>
        /// The tree panel stays visible but is not rebuilt here; btnTaxonomy_Click fills it with
        /// matches. The last argument tells whether Settings.ListViewId equals the taxonomy entry
        /// value, and the ViewState marker makes OnLoad add the control again on later postbacks.
        /// </summary>
        void SetTaxonomyControls() {
            panelTaxonomyControl.Visible = true;
            panelCamlBuilder.Visible = false;
            panelTree.Visible = true;
            panelFastSearch.Visible = false;
            TaxonomyControlHelper.AddTaxonomyControl(Page, panelTaxonomyControl, SourceSiteUrl, SourceListId, Settings.ListViewId.Equals("F576FA0C-AB7C-4DA3-BF73-390257F6085E"));
            ViewState["AddTaxonomyControl"] = true;
        }

        /// <summary>
        /// Hides the tree panel and only registers the fast search start-up for the source list; no
        /// tree is built for this choice.
        /// </summary>
        void EnableFastSearchControl() {
            panelCamlBuilder.Visible = false;
            panelTree.Visible = false;
            panelTaxonomyControl.Visible = false;
            panelFastSearch.Visible = true;
            fastSearchControl.RegisterFastSearchInit(SourceSiteUrl, SourceListId);
        }

        /// <summary>
        /// Points the builder at the source list and restores the tree's last query, so a filter
        /// entered earlier is shown again after switching views and back.
        /// </summary>
        void EnableCamlControl() {
            panelCamlBuilder.Visible = true;
            panelTree.Visible = true;
            panelFastSearch.Visible = false;
            panelTaxonomyControl.Visible = false;
            this.camlBuilderControl.SiteUrl = SourceSiteUrl;
            this.camlBuilderControl.ListId = SourceListId.ToString();
            camlBuilderControl.RebindFilterSource();
            if (!string.IsNullOrEmpty(priradorTree.CamlQuery)) {
                camlBuilderControl.SetCamlSource(priradorTree.CamlQuery);
            }
        }

        /// <summary>
        /// Parses the selected value as a view id; the first entry passes Guid.Empty like any
        /// other.
        /// </summary>
        void EnableTreeControl() {
            panelCamlBuilder.Visible = false;
            panelFastSearch.Visible = false;
            panelTaxonomyControl.Visible = false;
            panelTree.Visible = true;
            priradorTree.SourceListViewId = new Guid(ddlView.SelectedValue);
            priradorTree.BuildTree();
        }

        /// <summary>
        /// Runs the builder's current query against the tree and rebuilds it.
        /// </summary>
        private void btSearch_Click(object sender, EventArgs e) {
            priradorTree.CamlQuery = camlBuilderControl.GetCamlQuery();
            priradorTree.BuildTree();
        }

        /// <summary>
        /// Replaces the tree's source items with the taxonomy matches read from the dynamically
        /// added control.
        /// </summary>
        private void btnTaxonomy_Click(object sender, EventArgs e) {
            priradorTree.SourceItems = TaxonomyControlHelper.GetTaxonomyMatches(panelTaxonomyControl);
            priradorTree.BuildTree();
        }

        /// <summary>
        /// After the rebind, an empty tree hides the destination panel and shows the warning;
        /// OnPreRender repeats this check on every request.
        /// </summary>
        private void ddlView_SelectedIndexChanged(object sender, EventArgs e) {
            var reload = false;
            BindTreeControl(reload);
            if (priradorTree.IsEmpty) {
                pnlDest.Visible = false;
                ltrWarningEmpty.Visible = true;
                return;
            }

            ltrWarningEmpty.Visible = false;
            pnlDest.Visible = true;
        }

        #endregion

        #region User controls events

        /// <summary>
        /// The referrer is read before the long operation starts, because it is the return target.
        /// A thrown save error becomes an invalid ValidateResult and is traced instead of
        /// propagating. In a dialog, a valid save closes the dialog with the log and ends the
        /// response. Otherwise the log is stored under a new Guid and the operation ends with a
        /// redirect that carries vs-res, any vs-error and selectedView.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e) {
            var referer = Page.Request.UrlReferrer.AbsoluteUri;

            var vsErr = new ValidateResult();
            using (var op = new SPLongOperation(Page)) {
                op.LeadingHTML = Settings.LongOperLeadingHtml;
                op.TrailingHTML = Settings.LongOperTrailingHtml;
                // Begin shows the leading and trailing HTML from Settings while the save runs; End
                // later sends the browser to the given URL.
                op.Begin();
                try {
                    vsErr = SaveFiles();
                }
                catch(Exception ex) {
                    vsErr.IsValid = false;
                    vsErr.Error = ex.Message;
                    PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                }
                finally {
                    var context = HttpContext.Current;
                    var serialiser = new JavaScriptSerializer();
                    if (vsErr.IsValid && context.Request.QueryString["IsDlg"] != null) {
                        string s = serialiser.Serialize(_log);
                        // The dialog callback receives 1 as its result and the serialized log as
                        // the return value.
                        var script = string.Format("<script>window.frameElement.commonModalDialogClose({0}, {1});</script>", 1, s);
                        context.Response.Write(script);
                        context.Response.Flush();
                        context.Response.End();
                    }
                    else {
                        _guid = Guid.NewGuid();
                        // The dictionary is static and shared by every request in the process, so
                        // additions and removals are locked.
                        lock (_dictionary) {
                            _dictionary.Add(_guid, serialiser.Serialize(_log));
                        }
                        var redirectUrl = GetReturnUrl(referer, vsErr);
                        op.End(AddViewToQS(redirectUrl));
                    }
                }
            }
        }

        /// <summary>
        /// Works like btnOk_Click but always redirects back, even in a dialog, so the page reloads
        /// and shows the log.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e) {
            var referer = Page.Request.UrlReferrer.AbsoluteUri;
            using (var op = new SPLongOperation(Page)) {
                op.LeadingHTML = Settings.LongOperLeadingHtml;
                op.TrailingHTML = Settings.LongOperTrailingHtml;
                op.Begin();
                var vsErr = new ValidateResult();
                try {
                    vsErr = SaveFiles();
                }
                catch (Exception ex) {
                    vsErr.IsValid = false;
                    vsErr.Error = ex.Message;
                    PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                }
                finally {
                    var serialiser = new JavaScriptSerializer();
                    _guid = Guid.NewGuid();
                    lock (_dictionary) {
                        _dictionary.Add(_guid, serialiser.Serialize(_log));
                    }
                    var redirectUrl = GetReturnUrl(referer, vsErr);
                    var res = AddViewToQS(redirectUrl);
                    System.Console.WriteLine(redirectUrl);
                    System.Console.WriteLine(res);
                    op.End(res);
                }
            }
        }

        /// <summary>
        /// Takes and removes the stored log in one locked step, so reloading the same URL later
        /// returns "null". A missing, malformed or unknown vs-res also yields the JavaScript
        /// literal "null".
        /// </summary>
        public string LogData {
            get {
                var logId = this.Page.Request.QueryString["vs-res"];
                if (!string.IsNullOrEmpty(logId)) {
                    Guid id;
                    if (Guid.TryParse(logId, out id)) {
                        lock (_dictionary) {
                            if (_dictionary.ContainsKey(id)) {
                                var value = _dictionary[id];
                                _dictionary.Remove(id);
                                return value;
                            }
                        }
                    }
                }

                return "null";
            }
        }

        /// <summary>
        /// Shared across all instances of the control; an entry leaves only when LogData reads it.
        /// </summary>
        private static Dictionary<Guid, string> _dictionary = new Dictionary<Guid, string>();
        /// <summary>
        /// Reset by DoSaveFiles and filled by DoUpdate during one save, then serialized to JSON.
        /// </summary>
        private AppLog _log = new AppLog();
        /// <summary>
        /// Assigned only by the save handlers, just before GetReturnUrl appends it.
        /// </summary>
        private Guid _guid = Guid.Empty;

        /// <summary>
        /// Old vs-error and vs-res values are removed first, so repeated saves don't pile up
        /// parameters. The new ones are appended with '&amp;', so rawUrl is expected to already
        /// have a query. For example, "p.aspx?List=1&amp;vs-res=X" becomes
        /// "p.aspx?List=1&amp;vs-res=&lt;new Guid&gt;".
        /// </summary>
        public string GetReturnUrl(string rawUrl, ValidateResult res) {
            string url = RemoveQueryStringByKey(rawUrl, "vs-error");
            url = RemoveQueryStringByKey(url, "vs-res");
            if (_guid != Guid.Empty) {
                url += string.Format("&vs-res={0:D}", _guid);
            }
            if (!res.IsValid) {
                var serialiser = new JavaScriptSerializer();
                string s = serialiser.Serialize(res);
                url += string.Format("&vs-error={0}", HttpUtility.UrlEncode(s));
            }
            return url;
        }


        /// <summary>
        /// Splits at the first '?' and rebuilds the URL from the pairs that remain, which
        /// ParseQueryString's collection re-encodes. A URL with no '?' or with '?' at index 0 comes
        /// back unchanged. For example, ("a.aspx?x=1&amp;vs-res=2", "vs-res") gives "a.aspx?x=1".
        /// </summary>
        public static string RemoveQueryStringByKey(string url, string key) {
            var index = url.IndexOf('?');
            if (index > 0) {
                var path = url.Substring(0, index);
                var qscoll = HttpUtility.ParseQueryString(url.Substring(index));
                qscoll.Remove(key);
                return string.Format("{0}?{1}", path, qscoll);
            }

            return url;
        }

        /// <summary>
        /// Replaces any selectedView with the current drop-down index, so SelectedView reselects
        /// the same entry after the redirect. rawUrl must be absolute, because it goes through new
        /// Uri.
        /// </summary>
        private string AddViewToQS(string rawUrl) {
            Uri url = new Uri(rawUrl);
            var qscoll = System.Web.HttpUtility.ParseQueryString(url.Query);
            qscoll.Remove("selectedView");
            qscoll.Add("selectedView", ddlView.SelectedIndex.ToString());
            var uriBuilder = new UriBuilder(url.AbsoluteUri);
            uriBuilder.Query = qscoll.ToString();
            return uriBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Returns at once for items without a file. Otherwise it collects each field's value as a
        /// repository property and skips fields whose conversion throws. Only when the current user
        /// is in the repository users group does it submit the file through
        /// OfficialFileCore.SubmitFile. The submission runs on a site opened inside
        /// RunWithElevatedPrivileges, so it uses the elevated identity.
        /// </summary>
        private void ApplyDocumentRecords(SPWeb web, SPListItem item) {
            OfficialFileResult result;
            string reason = null;
            var file1 = item.File;
            if (file1 == null) {
                return;
            }

            byte[] file = file1.OpenBinary();
            string documentContentTypeName = item.ContentType.Name;
            SPFieldCollection fields = item.Fields;
            List<RecordsRepositoryProperty> fieldValuesForRepository = new List<RecordsRepositoryProperty>();
            foreach (SPField field in fields) {
                try {
                    var fieldValue = Convert.ToString(field.GetFieldValue(Convert.ToString(item[field.Title])));
                    var rpp = new RecordsRepositoryProperty { Name = field.Title, Type = field.TypeAsString, Value = fieldValue };
                    fieldValuesForRepository.Add(rpp);
                }
                catch (Exception) {
                }
            }
            string absoluteUrl = (string) item[SPBuiltInFieldId.EncodedAbsUrl];

            if (!IsRecordsRepositoryUser(web)) {
                return;
            }

            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate() {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID)) {
                    using (SPWeb sweb = site.OpenWeb()) {
                        result = Microsoft.Office.RecordsManagement.RecordsRepository.OfficialFileCore.SubmitFile(sweb,
                            file, fieldValuesForRepository.ToArray(), documentContentTypeName, absoluteUrl, out reason);
                    }
                }
            });
        }

        /// <summary>Determines whether the current user belongs to the records repository users group of the web.</summary>
        /// <param name="site">The web site to check.</param>
        /// <returns><c>true</c> if the current user is a member of the repository users group; otherwise, <c>false</c>.</returns>
        internal static bool IsRecordsRepositoryUser(SPWeb site) {
            // Returns false for a null web, a missing group property or a FileNotFoundException.
            // The property holds a group id parsed with invariant culture, so a non-numeric value
            // throws a FormatException, which is not caught here.
            if (site == null) return false;

            var userCanSubmit = false;
            try {
                string grp = site.Properties["_dlc_RepositoryUsersGroup"];
                if (grp != null && !string.IsNullOrEmpty(grp))
                    userCanSubmit = site.IsCurrentUserMemberOfGroup(int.Parse(grp, System.Globalization.NumberFormatInfo.InvariantInfo));
            } catch (System.IO.FileNotFoundException) {
                userCanSubmit = false;
            }

            return userCanSubmit;
        }

        /// <summary>
        /// Close decides whether to close the dialog, redirect or reset the form.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// Nothing is written when the form fails validation, and the caller gets the same result
        /// either way. When WFAutoStartEnabled is set, item events are disabled for the whole save
        /// through DisabledItemEventsScope.
        /// </summary>
        private ValidateResult SaveFiles() {
            var validateResult = priradorFormFieldListView.Validate();
            if (validateResult.IsValid) {
                using (SPSite site = new SPSite(SourceSiteUrl)) {
                    using (SPWeb web = site.OpenWeb()) {
                        if (Settings.WFAutoStartEnabled) {
                            using (new DisabledItemEventsScope()) {
                                DoSaveFiles(web);
                            }
                        }
                        else {
                            DoSaveFiles(web);
                        }
                    }
                }
            }
            return validateResult;
        }

        /// <summary>
        /// Item ids come from the fast search control when it is visible, otherwise from the
        /// checked tree nodes. A plain item may get a new content type before DoUpdate, followed by
        /// a records submission. A folder has every item under it edited recursively, without those
        /// two steps. A failure on one id is traced and the loop goes on, and the web's
        /// AllowUnsafeUpdates is restored to the value read at the start.
        /// </summary>
        private void DoSaveFiles(SPWeb web) {
            List<Guid> itemIds = new List<Guid>();
            if (fastSearchControl.Visible) {
                itemIds = fastSearchControl.GetSelectedItemIds();
            }
            else {
                itemIds = priradorTree.GetCheckedItemIds();
            }

            List<Guid> fieldsIds = priradorFormFieldListView.GetSelectedFieldIds();
            SPList list = web.Lists[SourceListId];

            // The log is reset, so it describes only this save.
            _log.Init();
            _log.listName = list.Title;

            bool allowUnsafeUpdates = false;
            try {
                allowUnsafeUpdates = web.AllowUnsafeUpdates;

                foreach (var id in itemIds) {
                    try {
                        SPListItem item = list.GetItemByUniqueId(id);
                        if (item.Folder == null) {

                            // Changes the content type only when the list allows content types and
                            // the form's change option is on.
                            if (list.ContentTypesEnabled && priradorFormFieldListView.ChangeCT) {
                                item[SPBuiltInFieldId.ContentTypeId] = priradorFormFieldListView.ContentTypeId;
                            }
                            DoUpdate(item, fieldsIds);

                            ApplyDocumentRecords(web, item);
                        }
                        else {
                            // The folder query returns the items directly inside that folder;
                            // EditItems goes down into subfolders.
                            SPQuery query = new SPQuery {Folder = item.Folder};
                            SPListItemCollection items = list.GetItems(query);
                            EditItems(items, fieldsIds);
                        }
                    }
                    catch (Exception ex) {
                        PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                    }
                }
            }
            catch (Exception ex) {
                PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            }
            finally {
                web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Walks the items depth-first: folders are queried and walked again, and all other items
        /// are updated. Exceptions are not caught here, so one failure stops the rest of that
        /// folder and reaches the per-id catch in DoSaveFiles.
        /// </summary>
        void EditItems(SPListItemCollection items, List<Guid> fieldsIds) {
            foreach (SPListItem item in items) {
                if (item.Folder != null) {
                    SPFolder folder = item.Folder;
                    SPQuery query = new SPQuery();
                    query.Folder = folder;
                    SPListItemCollection subItems = items.List.GetItems(query);
                    EditItems(subItems, fieldsIds);
                }
                else {
                    DoUpdate(item, fieldsIds);
                }
            }
        }

        /// <summary>
        /// The log entry is created before any change, so failed items still appear. A file checked
        /// out by anyone is first checked in as a minor version, then checked out again and
        /// reloaded by id. Each selected field is then set from the form: taxonomy fields through
        /// TaxonomyFieldHelper with the value as a string, all others directly. The item is
        /// updated, and a file still checked out gets a major check-in; done becomes true only when
        /// this last step succeeds.
        /// </summary>
        private void DoUpdate(SPListItem item, List<Guid> fieldsIds) {
            var snapshotItem = item.File;
            LogItem logItem = _log.Add(item.UniqueId);
            logItem.id = item.ID;
            logItem.name = item.DisplayName;
            if (snapshotItem != null) {
                if (snapshotItem.CheckedOutByUser != null) {
                    snapshotItem.CheckIn("Prirador.BulkEdit", SPCheckinType.MinorCheckIn);
                    snapshotItem.Update();
                }
                snapshotItem.CheckOut();
                snapshotItem.Update();
                item = item.ParentList.GetItemById(item.ID);
            }

            foreach (Guid id in fieldsIds) {
                try {
                    object val = priradorFormFieldListView.GetFieldValue(id);
                    SPField field = item.Fields[id];
                    logItem.fields.Add(field.Title, val != null ? val.ToString() : null);
                    if (field.TypeAsString == "TaxonomyFieldType" || field.TypeAsString == "TaxonomyFieldTypeMulti") {
                        TaxonomyFieldHelper.SetTaxonomyValue(field, item, Convert.ToString(val));
                    }
                    else {
                        item[field.Id] = val;
                    }
                }
                catch (Exception ex) {
                    // A field error does not stop the other fields; only the last error message is
                    // kept on the log entry.
                    logItem.error = ex.Message;
                    logItem.errorDetails = ex.ToString();
                    PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                }
            }
            try {
                item.Update();
                if (snapshotItem != null && snapshotItem.CheckedOutByUser != null) {
                    snapshotItem.CheckIn("Prirador.BulkEdit", SPCheckinType.MajorCheckIn);
                    snapshotItem.Update();
                }

                logItem.done = true;
            }
            catch (Exception ex) {
                logItem.error = ex.Message;
                logItem.errorDetails = ex.ToString();
                PriradorTraceProvider.WriteLicensingTrace("item.update" + ex.ToString());
            }
        }

        /// <summary>
        /// Entries are added in this order: the tree view (Guid.Empty), the optional builder, fast
        /// search, taxonomy (which also needs taxonomy fields in the list), then the list's views
        /// from ListHelper. If the Source query gives filters, a filtered view entry is inserted at
        /// index 1 and selected; otherwise Settings.ListViewId is selected. A SelectedView index
        /// from an earlier save overrides both; for example, selectedView=2 selects the third entry
        /// again.
        /// </summary>
        void BindSettings() {
            ddlView.Items.Clear();
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            if (Settings.IsEnableCamlFilter) {
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), "E7578EA4-96F8-47D4-A701-26DEF53541B8"));
            }
            if (Settings.IsEnableFastSearch) {
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), "9D1EA88D-112A-4D1C-B1A0-58C541410312"));
            }
            if (HasTaxonomicFields() && Settings.IsEnableTaxonomy) {
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), "F576FA0C-AB7C-4DA3-BF73-390257F6085E"));
            }
            using (SPSite site = new SPSite(SourceSiteUrl)) {
                using (SPWeb web = site.OpenWeb()) {
                    SPList list = web.Lists[SourceListId];
                    ListHelper.FillViews(ddlView, list, true);
                }
            }

            if (Filter != null && Filter.Count > 0) {
                ddlView.ClearSelection();
                ListItem filter = new ListItem(ResourceHelper.GetLocalizedString("Filtered_view"), "F674AAB6-FF39-48E7-969E-44E3B2EB1AE6");
                ddlView.Items.Insert(1, filter);
                WebHelper.SelectByValueIgnoreCase(ddlView, filter.Value);
            }
            else {
                WebHelper.SelectByValueIgnoreCase(ddlView, Settings.ListViewId.ToString());
            }

            if (SelectedView != -1) {
                WebHelper.SelectByIndex(ddlView, SelectedView);
            }
        }

        /// <summary>
        /// Returns false when the site URL or list id is missing. Taxonomy fields report
        /// SPFieldType.Invalid as a custom type, so only those fields are checked by type name.
        /// </summary>
        bool HasTaxonomicFields() {
            if (string.IsNullOrEmpty(SourceSiteUrl) || SourceListId.Equals(Guid.Empty)) {
                return false;
            }
            Console.WriteLine(SourceSiteUrl);
            using (SPSite site = new SPSite(SourceSiteUrl)) {
                using (SPWeb web = site.OpenWeb()) {
                    SPList list = web.Lists[SourceListId];
                    if (list == null) {
                        return false;
                    }
                    foreach (SPField field in list.Fields) {
                        if (field.Type.Equals(SPFieldType.Invalid)) {
                            if (field.TypeAsString.Equals("TaxonomyFieldType") || field.TypeAsString.Equals("TaxonomyFieldTypeMulti")) {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// ddlView must already be bound, because the view id is parsed from its SelectedValue; the
        /// special entries are Guid strings, so they parse as well.
        /// </summary>
        private void BindTreeControlSettings() {
            priradorTree.SourceListId = SourceListId;
            priradorTree.SourceFolderUrl = SourceFolderByQuery != null ? SourceFolderByQuery : SourceFolderUrl;
            priradorTree.SourceSiteUrl = SourceSiteUrl;
            priradorTree.SourceListViewId = new Guid(ddlView.SelectedValue);
            priradorTree.SelectedItems = SelectedItems;
            priradorTree.TreeNodeCheckBoxState = Settings.TreeViewCheckBoxState;
            priradorTree.ViewLimit = Settings.LimitView;
        }

        /// <summary>
        /// Passes the source list and the field settings from Settings to the field form before it
        /// is shown.
        /// </summary>
        private void BindFormFieldList() {
            priradorFormFieldListView.SourceSiteUrl = SourceSiteUrl;
            priradorFormFieldListView.SourceListId = SourceListId;
            priradorFormFieldListView.FieldsSettings = Settings.SelectedFields;
            priradorFormFieldListView.CheckBoxCTChecked = Settings.ChangeCTEnabled;
        }


        #endregion

        #region Initialize controls

        /// <summary>
        /// Each OK, Apply and Cancel button has a second copy that shares the same handler. The OK
        /// and Apply buttons take their client script from fastSearchControl, and the cancel
        /// buttons close the modal dialog on the client.
        /// </summary>
        private void InitControlEvents() {
            ddlView.SelectedIndexChanged += ddlView_SelectedIndexChanged;
            btnOk.Click += btnOk_Click;
            btnOk.OnClientClick = fastSearchControl.GetDownloadScript();

            btnOkCln.Click += btnOk_Click;
            btnOkCln.OnClientClick = fastSearchControl.GetDownloadScript();

            btnCancelCln.Click += btnCancel_Click;

            btnCancel.Click += btnCancel_Click;
            btnCancel.OnClientClick = "window.frameElement.commonModalDialogClose(1, '');";
            btnCancelCln.OnClientClick = "window.frameElement.commonModalDialogClose(1, '');";

            btnApply.Click += btnApply_Click;
            btnApply.OnClientClick = fastSearchControl.GetDownloadScript();

            btnApplyCln.Click += btnApply_Click;
            btnApplyCln.OnClientClick = fastSearchControl.GetDownloadScript();

            btnCamlQuery.Click += btSearch_Click;
            btnTaxonomy.Click += btnTaxonomy_Click;
        }

        /// <summary>
        /// Runs in OnInit on every request, so the texts are set before the buttons render whether
        /// or not the request is a postback.
        /// </summary>
        private void InitControlsText() {
            btnOk.Text = ResourceHelper.GetLocalizedString("OK");
            btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");

            btnOkCln.Text = ResourceHelper.GetLocalizedString("OK");
            btnCancelCln.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            cbCheckAll1.Text = ResourceHelper.GetLocalizedString("Select_All");
            btnApply.Text = ResourceHelper.GetLocalizedString("Apply");
            btnApplyCln.Text = ResourceHelper.GetLocalizedString("Apply");
            ltrWarningEmpty.Text = ResourceHelper.GetLocalizedString("WarningEmpty");
            btnCamlQuery.Text = ResourceHelper.GetLocalizedString("Button_CamlQuery");
            btnTaxonomy.Text = ResourceHelper.GetLocalizedString("Button_Taxonomy");
        }

        #endregion

        #region Page

        /// <summary>
        /// Runs after all events. When Close flagged a dialog request, it registers a script that
        /// waits for sp.js and closes the dialog with OK. It then writes the client array
        /// CheckBoxSelectIDs, shows or hides the destination panel depending on whether the tree is
        /// empty, and registers ScriptResources when the taxonomy product is installed.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);

            if (_reload) {
                const string script = @"<script type=""text/javascript"">
                    ExecuteOrDelayUntilScriptLoaded(closeDialog, ""sp.js"");
                    function closeDialog()
{
                window.frameElement.commonModalDialogClose(SP.UI.DialogResult.OK, '');
}
</script>";
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "closeModalDialogKey", script,
                    false);

            }
            List<CheckBox> cbFieldList = priradorFormFieldListView.CbFieldList;
            var idList = new List<string>();
            // The select-all checkbox id is always the first element of the client array, followed
            // by one id for each field checkbox in list order.
            idList.Add("'" + cbCheckAll1.ClientID + "'");
            // TrueForAll returns true for an empty list, so with no field checkboxes the
            // select-all box is rendered checked.
            cbCheckAll1.Checked = cbFieldList.TrueForAll(checkBox => checkBox.Checked);
            cbCheckAll1.Attributes["onclick"] = "PriradorEdit.setCheckboxes(this.checked,CheckBoxSelectIDs);";
            for (int i = 0; i < cbFieldList.Count; i++) {
                cbFieldList[i].Attributes["onclick"] = "PriradorEdit.setHeader(CheckBoxSelectIDs)";
                idList.Add("'" + cbFieldList[i].ClientID + "'");
            }

            checkBoxIDsArray.Text = @"<script type=""text/javascript"">
<!--
var CheckBoxSelectIDs =  new Array(" + String.Join(",", idList.ToArray()) + @");
// -->
</script>";
            if (priradorTree.IsEmpty) {
                pnlDest.Visible = false;
                ltrWarningEmpty.Visible = true;
            }
            else {
                ltrWarningEmpty.Visible = false;
                pnlDest.Visible = true;
            }

            if (TaxonomyControlHelper.IsProductInstalled()) {
                Microsoft.SharePoint.WebControls.ScriptLink.RegisterScriptAfterUI(this.Page, "ScriptResources.resx", false, true);
            }
        }

        /// <summary>
        /// When IsDlg is present, closing is left to the script registered in OnPreRender.
        /// Otherwise the page redirects to RedirectUrl, or, when that is empty, rebinds all
        /// controls to reset the form.
        /// </summary>
        private void Close() {
            var isDialog = Request["IsDlg"];
            if (isDialog != null) {
                _reload = true;
            }
            else if (!string.IsNullOrEmpty(RedirectUrl)) {
                _reload = false;
                Redirect();
            }
            else {
                InitializeControls();
            }
        }

        /// <summary>
        /// Response.Redirect with one argument ends the current response, so nothing after it runs
        /// for this request.
        /// </summary>
        private void Redirect() {
            if (!string.IsNullOrEmpty(RedirectUrl)) {
                Response.Redirect(HttpUtility.UrlDecode(RedirectUrl));
            }
        }

        /// <summary>
        /// Splits the query on '&amp;' and each part on '=', and skips parts that don't form
        /// exactly one pair. Names containing FilterField, or equal to SortField, set the property;
        /// names containing FilterValue, or equal to SortDir, set the value. Once both are set, one
        /// SimpleFilter(value, property) is added and both are cleared. For example,
        /// "FilterField1=Title&amp;FilterValue1=A&amp;SortField=Modified&amp;SortDir=Desc" gives
        /// (A, Title) and (Desc, Modified). An empty query returns null; a query with no matches
        /// returns an empty list.
        /// </summary>
        private static List<SimpleFilter> ProcessQueryString(string queryString) {
            List<SimpleFilter> results = null;
            if (!string.IsNullOrEmpty(queryString)) {
                results = new List<SimpleFilter>();
                string[] fields = queryString.Split('&');
                string currentProperty = null;
                string currentValue = null;
                foreach (string field in fields) {
                    string[] namValuePair = field.Split('=');
                    if (namValuePair.Length == 2) {
                        if (namValuePair[0].Contains("FilterField") || namValuePair[0] == "SortField") {
                            currentProperty = HttpUtility.UrlDecode(namValuePair[1]);
                        }
                        else if (namValuePair[0].Contains("FilterValue") || namValuePair[0] == "SortDir") {
                            currentValue = HttpUtility.UrlDecode(namValuePair[1]);
                        }

                        if (!string.IsNullOrEmpty(currentProperty) && (!string.IsNullOrEmpty(currentValue))) {
                            results.Add(new SimpleFilter(currentValue, currentProperty));
                            currentProperty = null;
                            currentValue = null;
                        }
                    }
                }
            }
            return results;
        }

        #endregion
    }
}
