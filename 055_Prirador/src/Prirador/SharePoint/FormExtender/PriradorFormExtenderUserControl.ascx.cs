/*
 * Extends SharePoint list forms. During load it reads per-field and per-tab settings for the
 * current list and works out which fields and tabs the current user may see on the view, edit or
 * new form. It stores the results in FdsSettings, TabNames and TSettings. In pre-render it adds an
 * overlay div, registers itself with the page ScriptManager, queues a loader script with jQuery,
 * jQuery UI and theme CSS paths, and hides server-side field controls by walking the whole page
 * control tree. At render it registers script descriptors that pass the collected settings and
 * list-level options to the client component. The order OnInit, OnLoad, OnPreRender, Render
 * matters: the descriptors read state filled by OnLoad and the div created in OnPreRender.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Threading;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Remoting;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// A user control that is also an ASP.NET AJAX script control. After it is registered with the
    /// ScriptManager in OnPreRender and Render, the ScriptManager calls GetScriptDescriptors and
    /// GetScriptReferences to build the client component and load its script.
    /// </summary>
    public class PriradorFormExtenderUserControl : UserControl, System.Web.UI.IScriptControl
    {
        /// <summary>
        /// Separator between entries in the field-level allowed-group and allowed-user columns.
        /// Splitting drops empty entries, so a leading, trailing or doubled separator adds no blank
        /// name that could match a group or login.
        /// </summary>
        private const string _delimiter = "^#~#^";
        /// <summary>
        /// Separator for the same kind of lists at tab level. Tab lists and field lists are split
        /// on different separators, so a value stored with one separator is not split by the other
        /// and is read as one long name that matches nothing.
        /// </summary>
        private const string _tabDelimiter = "^#$#^";

        #region Variables

        /// <summary>
        /// Literal for the license or trial message and for the not-a-list-form warning. OnInit
        /// sets its visibility and, outside list forms, its text.
        /// </summary>
        protected Literal ltTrialMessage;
        /// <summary>
        /// Personalizable shared setting. OnInit passes it to VHelper.InitLocalization before any
        /// localized text is fetched. The backing field supplies the starting value when nothing is
        /// stored.
        /// </summary>
        [Personalizable(true), WebBrowsable(false), WebPartStorage(Storage.Shared)]
        public string Localization { get { return _localization; } set { _localization = value; } }
        private string _localization = "1033.English";

        /// <summary>
        /// Overlay div created in each OnPreRender. GetScriptDescriptors reads its ClientID as
        /// SDID, so descriptors can only be built after pre-render has run.
        /// </summary>
        HtmlGenericControl _scriptDiv;
        [CLSCompliant(false)]
        protected ScriptManager _sm;
        /// <summary>
        /// While this is null, both IScriptControl methods return null, so the client component and
        /// its script are not added to the page.
        /// </summary>
        protected internal object License { get; set; }
        /// <summary>
        /// One FieldSettings per settings row, in table row order. It is rebuilt from scratch in
        /// every OnLoad and sent to the client as FieldsSettings.
        /// </summary>
        public List<FieldSettings> FdsSettings { get; set; }
        /// <summary>
        /// Tab names in tab order. It stays null when the list has no field settings rows; in that
        /// case the descriptor sends an empty array instead.
        /// </summary>
        public List<string> TabNames { get; set; }
        /// <summary>
        /// Per-tab visibility for the view, edit and new forms. The list is created with the
        /// control instance, and OnLoad only appends to it.
        /// </summary>
        public List<TabSettings> TSettings { get { return _tSettings; } set { _tSettings = value; } }
        private List<TabSettings> _tSettings = new List<TabSettings>();

        public bool PlaceFieldTitleOverFieldValue { get; set; }
        public string TopBorderColorFieldCell { get { return _topBorderColorFieldCell; } set { _topBorderColorFieldCell = value; } }
        private string _topBorderColorFieldCell = "";

        public string LeftBorderColorFieldCell { get { return _leftBorderColorFieldCell; } set { _leftBorderColorFieldCell = value; } }
        private string _leftBorderColorFieldCell = "";

        /// <summary>
        /// The icon and service URLs are built from the current web URL, so they point into the
        /// layouts or _vti_bin path of whichever subsite the form is opened in.
        /// </summary>
        public string TooltipIconUrl
        {
            get { return SPContext.Current.Web.Url + "/_layouts/15/images/PriradorFormExtender/info.gif"; }
        }

        public string CloseIconUrl
        {
            get { return SPContext.Current.Web.Url + "/_layouts/15/images/PriradorFormExtender/close.gif"; }
        }

        /// <summary>
        /// Autocomplete service of the current web. OnPreRender adds it to ScriptManager.Services
        /// so a client proxy is generated, and the descriptor also sends the URL as WebServiceUrl.
        /// </summary>
        public string ACWebService
        {
            get { return SPContext.Current.Web.Url + "/_vti_bin/PriradorFormExtender/VFEAutocomplete.asmx"; }
        }

        /// <summary>
        /// Short date pattern of the current culture converted to the client date picker format.
        /// </summary>
        public string DateFormat
        {
            get
            {
                // Maps .NET short date tokens to the tokens sent to the client date picker. In the
                // target format y is a two-digit year and yy a four-digit year, m and mm are month
                // numbers, M and MM are month names, and D and DD are day names. Day-of-month
                // tokens d and dd pass through unchanged.
                string dateFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
                // Replace works on non-overlapping pairs from the left, so yyyy becomes yy and yy
                // becomes y. For example, dd.MM.yyyy ends as dd.mm.yy after the MM branch below.
                if (dateFormat.IndexOf("yy") >= 0)
                {
                    dateFormat = dateFormat.Replace("yy", "y");
                }
                // The dddd test keeps a full day name from being half rewritten here. The next
                // branch turns dddd into DD, while a three-letter ddd becomes D.
                if (dateFormat.IndexOf("ddd") >= 0 && dateFormat.IndexOf("dddd") < 0)
                {
                    dateFormat = dateFormat.Replace("ddd", "D");
                }
                if (dateFormat.IndexOf("dddd") >= 0)
                {
                    dateFormat = dateFormat.Replace("dddd", "DD");
                }
                // Each month branch first checks that no longer run of M exists, so only one
                // branch rewrites a pattern: MM to mm, single M to m, MMM to M, MMMM to MM. For
                // example, M/d/yyyy becomes M/d/yy, then m/d/yy in the single-M branch.
                if (dateFormat.IndexOf("MM") >= 0 && dateFormat.IndexOf("MMM") < 0 && dateFormat.IndexOf("MMMM") < 0)
                {
                    dateFormat = dateFormat.Replace("MM", "mm");
                }
                if (dateFormat.IndexOf("M") >= 0 && dateFormat.IndexOf("MM") < 0 && dateFormat.IndexOf("MMM") < 0 && dateFormat.IndexOf("MMMM") < 0)
                {
                    dateFormat = dateFormat.Replace("M", "m");
                }
                if (dateFormat.IndexOf("MMM") >= 0 && dateFormat.IndexOf("MMMM") < 0)
                {
                    dateFormat = dateFormat.Replace("MMM", "M");
                }
                if (dateFormat.IndexOf("MMMM") >= 0)
                {
                    dateFormat = dateFormat.Replace("MMMM", "MM");
                }
                return dateFormat;
            }
        }

        /// <summary>
        /// Returns Guid.Empty when there is no SharePoint context. Every settings lookup keys on
        /// ListId.ToString(), so such a request queries with the empty GUID text.
        /// </summary>
        public Guid ListId
        {
            get
            {
                if (SPContext.Current != null)
                {
                    return SPContext.Current.ListId;
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// True when one of the parent controls holds a list form web part.
        /// </summary>
        public bool IsListForm
        {
            get
            {
                // The result is recomputed on every access. It walks up the parent chain and scans
                // the controls at each level.
                bool isListForm = false;
                // Starts at the direct parent and climbs to the root. At each ancestor it scans
                // that ancestor's direct children, so a ListFormWebPart that is a sibling of any
                // ancestor counts. The first match ends both loops.
                for (Control parent = this.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent.Controls != null && parent.Controls.Count > 0)
                    {
                        foreach (Control child in parent.Controls)
                        {
                            if (child is ListFormWebPart)
                            {
                                isListForm = true;
                                break;
                            }
                        }
                        if (isListForm)
                        {
                            break;
                        }
                    }
                }
                return isListForm;
            }
        }

        #endregion

        /// <summary>
        /// Create all necessary objects.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // FdsSettings is replaced on each load, while TSettings keeps its existing list and is
            // appended to in the tab section below.
            FdsSettings = new List<FieldSettings>();
            DataTable fieldsTabSettingsTable = null;
            // Page-type flags come from the request URL. They decide which per-form user and group
            // checks run for fields and tabs further down.
            bool isViewPage = false;
            bool isEditPage = false;
            bool isNewPage = false;

            // Runs with elevated privileges, so reading the settings store does not depend on the
            // visitor's permissions. Results leave the delegate through captured local variables.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // If there is not View Form or there is not access it anyway needs to hide field
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    // This read opens the site's root web by ID, while the page-type check and
                    // later reads open the current web or call site.OpenWeb() with no argument.
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                    {
                        // One row per field setting for this list. The rows carry V-prefixed
                        // columns that are read by name throughout OnLoad; ApplyFieldVisibility
                        // reads the same rows again later.
                        fieldsTabSettingsTable = FormExtenderHelper.LoadTabFieldsWithNames(web, ListId.ToString());
                    }
                }
            });

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        var spList = web.Lists[ListId];
                        if (spList != null)
                        {
                            // Each flag is set only when the list has a form of that type and that
                            // form's URL appears as a substring of Request.RawUrl. Otherwise the
                            // flag stays false.
                            if (spList.Forms[PAGETYPE.PAGE_DISPLAYFORM] != null)
                            {
                                if (Request.RawUrl.Contains(spList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url))
                                {
                                    isViewPage = true;
                                }
                            }
                            if (spList.Forms[PAGETYPE.PAGE_EDITFORM] != null)
                            {
                                if (Request.RawUrl.Contains(spList.Forms[PAGETYPE.PAGE_EDITFORM].Url))
                                {
                                    isEditPage = true;
                                }
                            }
                            if (spList.Forms[PAGETYPE.PAGE_NEWFORM] != null)
                            {
                                if (Request.RawUrl.Contains(spList.Forms[PAGETYPE.PAGE_NEWFORM].Url))
                                {
                                    isNewPage = true;
                                }
                            }
                        }
                    }
                }

            });

            // With no field rows nothing below runs. TabNames then stays null and TSettings gets
            // no entries for this request.
            if (fieldsTabSettingsTable != null && fieldsTabSettingsTable.Rows.Count > 0)
            {
                // The non-elevated user of the request. Login comparisons use this user, and group
                // membership is tested through SPContext.Current.Web, so these checks reflect the
                // visitor rather than the elevated identity.
                var currentUser = SPContext.Current.Web.CurrentUser;
                foreach (DataRow fieldRow in fieldsTabSettingsTable.Rows)
                {
                    #region get settings
                    //try to get field name in elevated mode
                    string fieldTitle = string.Empty;
                    // Prefers the live field title from the list. If any step throws, such as bad
                    // GUID text in VListId or VFieldId or a missing list or field, the error is
                    // logged and the row's stored Title column is used with the same encoding
                    // order.
                    try
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            Guid listId = new Guid(fieldRow["VListId"].ToString());
                            Guid fieldId = new Guid(fieldRow["VFieldId"].ToString());
                            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                            {
                                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                                {
                                    SPList spList = web.Lists[listId];
                                    SPField spField = spList.Fields[fieldId];
                                    fieldTitle = spField.Title;
                                    // Encodes "&" first. If it ran after the other two, the "&"
                                    // inside "&#39;" and "&quot;" would be encoded again.
                                    if (fieldTitle.Contains("&"))
                                    {
                                        fieldTitle = fieldTitle.Replace("&", "&amp;");
                                    }
                                    if (fieldTitle.Contains("'"))
                                    {
                                        fieldTitle = fieldTitle.Replace("'", "&#39;");
                                    }
                                    if (fieldTitle.Contains("\""))
                                    {
                                        fieldTitle = fieldTitle.Replace("\"", "&quot;");
                                    }
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.LogFormExtenderMessage(ex.ToString());
                        fieldTitle = fieldRow["Title"].ToString();
                        if (fieldTitle.Contains("&"))
                        {
                            fieldTitle = fieldTitle.Replace("&", "&amp;");
                        }
                        if (fieldTitle.Contains("'"))
                        {
                            fieldTitle = fieldTitle.Replace("'", "&#39;");
                        }
                        if (fieldTitle.Contains("\""))
                        {
                            fieldTitle = fieldTitle.Replace("\"", "&quot;");
                        }
                    }

                    string tabName = "";

                    // Flag columns are text compared with "1". Any other value counts as false,
                    // including a database null, whose ToString is empty.
                    string fieldTooltip = fieldRow["VTooltip"].ToString();
                    bool fieldReplaceDatePicker = fieldRow["VReplaceDatePicker"].ToString() == "1";
                    bool useAutocomplete = fieldRow["VUseAutocomplete"].ToString() == "1";
                    // Autocomplete source details are read only when autocomplete is on. Otherwise
                    // empty strings are sent, whatever the columns hold.
                    string autocompleteListWebUrl = useAutocomplete ? fieldRow["VAutocompleteListWebUrl"].ToString() : "";
                    string autocompleteListId = useAutocomplete ? fieldRow["VAutocompleteListId"].ToString() : "";
                    string autocompleteFieldInternalName = useAutocomplete ? fieldRow["VAutocompleteFieldName"].ToString() : "";
                    bool viewForm = (fieldRow["VViewForm"].ToString() == "1");
                    bool editForm = (fieldRow["VEditForm"].ToString() == "1");
                    bool newForm = (fieldRow["VNewForm"].ToString() == "1");
                    // DataRow returns DBNull rather than null for an unset value, so the null test
                    // does not exclude it. The comparison with "1" is what decides the flag.
                    bool useAutosuggestion = ((fieldRow["VUseAutosuggestion"] != null) && (fieldRow["VUseAutosuggestion"].ToString() == "1"));

                    // IsNull separates an unset validator from a set one. Convert.ToInt32 throws
                    // if the column holds something that cannot be converted to an integer.
                    int? validatorForFieldId = fieldRow.IsNull("VValidatorId") ? (int?)null : Convert.ToInt32(fieldRow["VValidatorId"]);

                    bool showOnlyAllowedItems = (fieldRow["VShowOnlyAllowedItems"].ToString() == "1");

                    int tabId = default(int);
                    // VTabName holds a tab ID. A non-numeric or empty value leaves the field with
                    // an empty tab name, as does a numeric ID whose title lookup returns null.
                    if (!int.TryParse(fieldRow["VTabName"].ToString(), out tabId))
                    {
                        tabName = "";
                    }
                    else
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {

                            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                            {
                                using (SPWeb web = site.OpenWeb())
                                {
                                    var tName = FormExtenderHelper.GetTabTitle(web, tabId);
                                    if (tName != null)
                                    {
                                        tabName = tName;
                                    }
                                }
                            }

                        });
                    }
                    // Allowance is narrowed only for the form actually shown. For the other two
                    // forms the flags keep their raw column values and reach the client as stored.
                    if (viewForm && isViewPage)
                    {
                        // Despite the names, true means allowed. Both flags start true. A
                        // non-empty list of one kind sets both to false, and only a match in a
                        // list restores its flag, so the field shows when the user matches either
                        // list. Example: groups A and B with no users; the user flag is forced
                        // false, so a member of B sees the field and anyone else does not.
                        bool hideForGroups = true;
                        bool hideForUsers = true;

                        if (fieldRow["VViewAllowedGroups"] != null && fieldRow["VViewAllowedGroups"].ToString().Length > 0)
                        {
                            hideForGroups = false;
                            string[] parseViewAllowedGroups = fieldRow["VViewAllowedGroups"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
                            // With no current user the lists are never searched. Any non-empty
                            // list then leaves both flags false and the field hidden.
                            if (currentUser != null)
                            {
                                foreach (string group in parseViewAllowedGroups)
                                {
                                    // A lookup failure for one group name is swallowed, so that
                                    // name does not match. The loop moves on to the next name.
                                    try
                                    {
                                        SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                        if (spGroup != null)
                                        {
                                            if (spGroup.ContainsCurrentUser)
                                            {
                                                hideForGroups = true;
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        else if (fieldRow["VViewAllowedUsers"] != null && fieldRow["VViewAllowedUsers"].ToString().Length > 0)
                        {
                            hideForGroups = false;
                        }

                        if (fieldRow["VViewAllowedUsers"] != null && fieldRow["VViewAllowedUsers"].ToString().Length > 0)
                        {
                            hideForUsers = false;

                            string[] parseViewAllowedUsers = fieldRow["VViewAllowedUsers"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
                            if (currentUser != null)
                            {
                                foreach (string user in parseViewAllowedUsers)
                                {
                                    // Ordinal, case-sensitive equality against LoginName. The
                                    // stored entry must match the login text exactly.
                                    if (user == currentUser.LoginName)
                                    {
                                        hideForUsers = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (fieldRow["VViewAllowedGroups"] != null && fieldRow["VViewAllowedGroups"].ToString().Length > 0)
                        {
                            hideForUsers = false;
                        }

                        // Equal to viewForm && (hideForUsers || hideForGroups). A field switched
                        // off in its column stays off whatever the lists contain.
                        viewForm = viewForm && (hideForUsers ? true : hideForGroups);

                        // The CAML filter is evaluated against the current list item only after
                        // the user and group test has passed.
                        if (viewForm && fieldRow["VFieldViewCamlFilter"] != null)
                        {
                            viewForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, fieldRow["VFieldViewCamlFilter"].ToString());
                        }
                    }
                    // Same rules as the view branch, using the edit columns and the edit CAML
                    // filter.
                    if (editForm && isEditPage)
                    {
                        bool hideForGroups = true;
                        bool hideForUsers = true;

                        if (fieldRow["VEditAllowedGroups"] != null && fieldRow["VEditAllowedGroups"].ToString().Length > 0)
                        {
                            hideForGroups = false;
                            string[] parseAllowedGroups = fieldRow["VEditAllowedGroups"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
                            if (currentUser != null)
                            {
                                foreach (string group in parseAllowedGroups)
                                {
                                    try
                                    {
                                        SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                        if (spGroup != null)
                                        {
                                            if (spGroup.ContainsCurrentUser)
                                            {
                                                hideForGroups = true;
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        else if (fieldRow["VEditAllowedUsers"] != null && fieldRow["VEditAllowedUsers"].ToString().Length > 0)
                        {
                            hideForGroups = false;
                        }

                        if (fieldRow["VEditAllowedUsers"] != null && fieldRow["VEditAllowedUsers"].ToString().Length > 0)
                        {
                            hideForUsers = false;

                            string[] parseAllowedUsers = fieldRow["VEditAllowedUsers"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);

                            if (currentUser != null)
                            {
                                foreach (string user in parseAllowedUsers)
                                {
                                    if (user == currentUser.LoginName)
                                    {
                                        hideForUsers = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (fieldRow["VEditAllowedGroups"] != null && fieldRow["VEditAllowedGroups"].ToString().Length > 0)
                        {
                            hideForUsers = false;
                        }

                        editForm = editForm && (hideForUsers ? true : hideForGroups);

                        if (editForm && fieldRow["VFieldEditCamlFilter"] != null)
                        {
                            editForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, fieldRow["VFieldEditCamlFilter"].ToString());
                        }

                    }

                    // Same user and group rules for the new form. This branch evaluates no CAML
                    // filter.
                    if (newForm && isNewPage)
                    {
                        bool hideForGroups = true;
                        bool hideForUsers = true;

                        if (fieldRow["VNewAllowedGroups"] != null && fieldRow["VNewAllowedGroups"].ToString().Length > 0)
                        {
                            hideForGroups = false;
                            string[] parseNewAllowedGroups = fieldRow["VNewAllowedGroups"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
                            if (currentUser != null)
                            {
                                foreach (string group in parseNewAllowedGroups)
                                {
                                    try
                                    {
                                        SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                        if (spGroup != null)
                                        {
                                            if (spGroup.ContainsCurrentUser)
                                            {
                                                hideForGroups = true;
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        else if (fieldRow["VNewAllowedUsers"] != null && fieldRow["VNewAllowedUsers"].ToString().Length > 0)
                        {
                            hideForGroups = false;
                        }

                        if (fieldRow["VNewAllowedUsers"] != null && fieldRow["VNewAllowedUsers"].ToString().Length > 0)
                        {
                            hideForUsers = false;

                            string[] parseNewAllowedUsers = fieldRow["VNewAllowedUsers"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
                            if (currentUser != null)
                            {
                                foreach (string user in parseNewAllowedUsers)
                                {
                                    if (user == currentUser.LoginName)
                                    {
                                        hideForUsers = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (fieldRow["VNewAllowedGroups"] != null && fieldRow["VNewAllowedGroups"].ToString().Length > 0)
                        {
                            hideForUsers = false;
                        }

                        newForm = newForm && (hideForUsers ? true : hideForGroups);
                    }

                    string fieldDefaultValue = null;
                    string fieldCascadingLookupField = null;
                    bool isCascadingLookup = false;
                    // A validator ID makes the field a cascading lookup only when GetValidatorPair
                    // returns a pair. First becomes the default value and Second the cascading
                    // field, both converted to strings; otherwise all three stay null or false.
                    if (validatorForFieldId != null)
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                            {
                                using (SPWeb web = site.OpenWeb())
                                {
                                    var validatorPair = FormExtenderHelper.GetValidatorPair(web, (int)validatorForFieldId);
                                    if (validatorPair != null)
                                    {
                                        isCascadingLookup = true;
                                        fieldDefaultValue = validatorPair.First.ToString();
                                        fieldCascadingLookupField = validatorPair.Second.ToString();
                                    }
                                }
                            }
                        });
                    }

                    #region Row Index in Tab
                    // The row index and both column widths are passed through as text without
                    // parsing. An empty value means not set.
                    string rowIndexInTab = string.Empty;
                    if (fieldRow["VRowIndexInTab"] != null && fieldRow["VRowIndexInTab"].ToString().Length > 0)
                    {
                        rowIndexInTab = fieldRow["VRowIndexInTab"].ToString();
                    }
                    #endregion

                    #region Field Label Column Width
                    string fieldLabelColumnWidth = string.Empty;
                    if (fieldRow["VFieldLabelColumnWidth"] != null && fieldRow["VFieldLabelColumnWidth"].ToString().Length > 0)
                    {
                        fieldLabelColumnWidth = fieldRow["VFieldLabelColumnWidth"].ToString();
                    }
                    #endregion
                    #region Field Value Column Width
                    string fieldValueColumnWidth = string.Empty;
                    if (fieldRow["VFieldValueColumnWidth"] != null && fieldRow["VFieldValueColumnWidth"].ToString().Length > 0)
                    {
                        fieldValueColumnWidth = fieldRow["VFieldValueColumnWidth"].ToString();
                    }
                    #endregion


                    #region Client Script Condition

                    string fieldClientScriptConditionOnEditForm = string.Empty;
                    string fieldClientScriptConditionOnNewForm = string.Empty;

                    // Client script conditions are sent only for the form being shown: the edit
                    // condition on the edit page and the new condition on the new page. No
                    // condition is sent for the view form.
                    if (fieldRow["VFieldEditClientJSFilter"] != null && !string.IsNullOrEmpty(fieldRow["VFieldEditClientJSFilter"].ToString()))
                    {
                        if (isEditPage)
                        {
                            fieldClientScriptConditionOnEditForm = fieldRow["VFieldEditClientJSFilter"].ToString();
                        }
                    }
                    if (fieldRow["VFieldNewClientJSFilter"] != null && !string.IsNullOrEmpty(fieldRow["VFieldNewClientJSFilter"].ToString()))
                    {
                        if (isNewPage)
                        {
                            fieldClientScriptConditionOnNewForm = fieldRow["VFieldNewClientJSFilter"].ToString();
                        }
                    }

                    #endregion

                    // Arguments are positional, so their order must match the FieldSettings
                    // constructor parameter for parameter.
                    FdsSettings.Add(new FieldSettings(fieldTitle, tabName, fieldTooltip, fieldReplaceDatePicker, viewForm, newForm, editForm,
                         useAutocomplete, useAutosuggestion, autocompleteListWebUrl, autocompleteListId, autocompleteFieldInternalName, isCascadingLookup, fieldDefaultValue,
                         fieldCascadingLookupField, rowIndexInTab, showOnlyAllowedItems, fieldLabelColumnWidth, fieldValueColumnWidth,
                         fieldClientScriptConditionOnEditForm, fieldClientScriptConditionOnNewForm));
                    #endregion
                }

                TabNames = new List<string>();

                // Sorts by VListTabOrder and reduces the rows to distinct (VListTabName, VTabName)
                // pairs, giving each tab once in tab order. Two rows with the same name but
                // different tab IDs remain as separate pairs. This replaces the field rows table,
                // which is not needed any more.
                DataView view = new DataView(fieldsTabSettingsTable);
                view.Sort = "VListTabOrder";
                string[] columns = new string[] { "VListTabName", "VTabName" };
                fieldsTabSettingsTable = view.ToTable(true, columns);
                foreach (DataRow tabItem in fieldsTabSettingsTable.Rows)
                {
                    // Fields without a tab produce an empty name, which is skipped.
                    if (tabItem["VListTabName"].ToString().Length > 0)
                    {
                        TabNames.Add(tabItem["VListTabName"].ToString());
                    }
                }


                #region Tab Settings
                // Reloads the list's tab definitions into the same variable, replacing the
                // distinct pairs built above.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            fieldsTabSettingsTable = FormExtenderHelper.LoadTabsTableForList(web, ListId.ToString());
                        }
                    }
                });

                if (fieldsTabSettingsTable != null && fieldsTabSettingsTable.Rows.Count > 0)
                {
                    foreach (DataRow tabItem in fieldsTabSettingsTable.Rows)
                    {
                        // A tab with an empty title gets no TabSettings entry, and the client
                        // receives no visibility data for it.
                        if (tabItem["Title"] != null && tabItem["Title"].ToString().Length > 0)
                        {
                            // Reads this tab's fields by ID outside any elevated block. int.Parse
                            // throws if ID is not numeric. A null result or zero rows skips the
                            // tab, so only tabs holding at least one field get settings.
                            DataTable fieldsTable = FormExtenderHelper.LoadTabFieldTable(int.Parse(tabItem["ID"].ToString()));
                            if (fieldsTable != null)
                            {
                                if (fieldsTable == null || fieldsTable.Rows.Count != 0)
                                {
                                    string tabName = tabItem["Title"].ToString();

                                    // Each show flag starts true and is replaced by the column's
                                    // "1" test, so a present but empty value switches the tab off
                                    // for that form.
                                    bool showForViewForm = true;
                                    bool hideForGroups = true;
                                    bool hideForUsers = true;

                                    if (tabItem["VTabShowOnViewForm"] != null)
                                    {
                                        showForViewForm = (tabItem["VTabShowOnViewForm"].ToString() == "1");

                                        // The tab's group and user lists are consulted only when
                                        // the tab is enabled for the view form and the view page
                                        // is the one being shown.
                                        if (showForViewForm && isViewPage)
                                        {
                                            if (tabItem["VTabViewAllowedGroups"] != null && !string.IsNullOrEmpty(tabItem["VTabViewAllowedGroups"].ToString()))
                                            {
                                                hideForGroups = false;
                                                string[] parseViewAllowedGroups = tabItem["VTabViewAllowedGroups"].ToString().Split(new string[] { _tabDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentUser != null)
                                                {
                                                    foreach (string group in parseViewAllowedGroups)
                                                    {
                                                        try
                                                        {
                                                            SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                                            if (spGroup != null)
                                                            {
                                                                if (spGroup.ContainsCurrentUser)
                                                                {
                                                                    hideForGroups = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            else if (tabItem["VTabViewAllowedUsers"] != null && tabItem["VTabViewAllowedUsers"].ToString().Length > 0)
                                            {
                                                hideForGroups = false;
                                            }

                                            if (tabItem["VTabViewAllowedUsers"] != null && !string.IsNullOrEmpty(tabItem["VTabViewAllowedUsers"].ToString()))
                                            {
                                                hideForUsers = false;

                                                string[] parseViewAllowedUsers = tabItem["VTabViewAllowedUsers"].ToString().Split(new string[] { _tabDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentUser != null)
                                                {
                                                    foreach (string user in parseViewAllowedUsers)
                                                    {
                                                        if (user == currentUser.LoginName)
                                                        {
                                                            hideForUsers = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else if (tabItem["VTabViewAllowedGroups"] != null && tabItem["VTabViewAllowedGroups"].ToString().Length > 0)
                                            {
                                                hideForUsers = false;
                                            }

                                            // Allowed when the user matches the user list or the
                                            // group list. The edit and new branches write the same
                                            // OR with the operands swapped, which gives the same
                                            // result.
                                            showForViewForm = hideForUsers ? true : hideForGroups;
                                        }
                                    }

                                    bool showForEditForm = true;
                                    // Resets the allowance flags before each form, so one form's
                                    // result cannot carry over into the next.
                                    hideForGroups = true;
                                    hideForUsers = true;

                                    if (tabItem["VTabShowOnEditForm"] != null)
                                    {
                                        showForEditForm = (tabItem["VTabShowOnEditForm"].ToString() == "1");
                                        if (showForEditForm && isEditPage)
                                        {
                                            if (tabItem["VTabEditAllowedGroups"] != null && !string.IsNullOrEmpty(tabItem["VTabEditAllowedGroups"].ToString()))
                                            {
                                                hideForGroups = false;
                                                string[] parseEditAllowedGroups = tabItem["VTabEditAllowedGroups"].ToString().Split(new string[] { _tabDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentUser != null)
                                                {
                                                    foreach (string group in parseEditAllowedGroups)
                                                    {
                                                        try
                                                        {
                                                            SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                                            if (spGroup != null)
                                                            {
                                                                if (spGroup.ContainsCurrentUser)
                                                                {
                                                                    hideForGroups = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            else if (tabItem["VTabEditAllowedUsers"] != null && tabItem["VTabEditAllowedUsers"].ToString().Length > 0)
                                            {
                                                hideForGroups = false;
                                            }

                                            if (tabItem["VTabEditAllowedUsers"] != null && !string.IsNullOrEmpty(tabItem["VTabEditAllowedUsers"].ToString()))
                                            {
                                                hideForUsers = false;

                                                string[] parseEditAllowedUsers = tabItem["VTabEditAllowedUsers"].ToString().Split(new string[] { _tabDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentUser != null)
                                                {
                                                    foreach (string user in parseEditAllowedUsers)
                                                    {
                                                        if (user == currentUser.LoginName)
                                                        {
                                                            hideForUsers = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else if (tabItem["VTabEditAllowedGroups"] != null && tabItem["VTabEditAllowedGroups"].ToString().Length > 0)
                                            {
                                                hideForUsers = false;
                                            }

                                            showForEditForm = hideForGroups ? true : hideForUsers;
                                        }
                                    }

                                    bool showForNewForm = true;
                                    hideForGroups = true;
                                    hideForUsers = true;

                                    if (tabItem["VTabShowOnNewForm"] != null)
                                    {
                                        showForNewForm = (tabItem["VTabShowOnNewForm"].ToString() == "1");
                                        if (showForNewForm && isNewPage)
                                        {
                                            if (tabItem["VTabNewAllowedGroups"] != null && !string.IsNullOrEmpty(tabItem["VTabNewAllowedGroups"].ToString()))
                                            {
                                                hideForGroups = false;
                                                string[] parseNewAllowedGroups = tabItem["VTabNewAllowedGroups"].ToString().Split(new string[] { _tabDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentUser != null)
                                                {
                                                    foreach (string group in parseNewAllowedGroups)
                                                    {
                                                        try
                                                        {
                                                            SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                                            if (spGroup != null)
                                                            {
                                                                if (spGroup.ContainsCurrentUser)
                                                                {
                                                                    hideForGroups = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            else if (tabItem["VTabNewAllowedUsers"] != null && tabItem["VTabNewAllowedUsers"].ToString().Length > 0)
                                            {
                                                hideForGroups = false;
                                            }

                                            if (tabItem["VTabNewAllowedUsers"] != null && !string.IsNullOrEmpty(tabItem["VTabNewAllowedUsers"].ToString()))
                                            {
                                                hideForUsers = false;

                                                string[] parseNewAllowedUsers = tabItem["VTabNewAllowedUsers"].ToString().Split(new string[] { _tabDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                                                if (currentUser != null)
                                                {
                                                    foreach (string user in parseNewAllowedUsers)
                                                    {
                                                        if (user == currentUser.LoginName)
                                                        {
                                                            hideForUsers = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            else if (tabItem["VTabNewAllowedGroups"] != null && tabItem["VTabNewAllowedGroups"].ToString().Length > 0)
                                            {
                                                hideForUsers = false;
                                            }

                                            showForNewForm = hideForGroups ? true : hideForUsers;
                                        }
                                    }

                                    // The CAML filters narrow the view and edit results only on
                                    // their own pages. The new form has no tab CAML filter.
                                    if (showForViewForm && tabItem["VTabViewCamlFilter"] != null)
                                    {
                                        if (isViewPage)
                                        {
                                            showForViewForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, tabItem["VTabViewCamlFilter"].ToString());
                                        }
                                    }
                                    if (showForEditForm && tabItem["VTabEditCamlFilter"] != null)
                                    {
                                        if (isEditPage)
                                        {
                                            showForEditForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, tabItem["VTabEditCamlFilter"].ToString());
                                        }
                                    }

                                    // The tab name, not its ID, identifies the entry on the
                                    // client.
                                    TSettings.Add(new TabSettings(tabName, showForViewForm, showForEditForm, showForNewForm));
                                }
                            }

                        }
                    }
                }
                #endregion

            }


        }

        /// <summary>
        /// Check columns Allowed groups
        /// </summary>
        /// <param name="currentUser"></param>
        /// <param name="formColumnState"></param>
        /// <param name="mainColumnType"></param>
        /// <param name="allowedGroups"></param>
        /// <param name="allowedUsers"></param>
        /// <returns></returns>
        internal static bool IsAllowedForForm(SPUser currentUser, string formColumnState, string mainColumnType, string allowedGroups, string allowedUsers)
        {
            // Applies OnLoad's allowed-list rules to one form's column values. A state of "1", or
            // "true" in any letter case, enables the form; null, empty or anything else returns
            // false before the lists are read. With a null currentUser the lists are skipped and
            // the enabled state is returned as is. Example: state "True", no groups, users a and
            // b; the group flag is forced false, so only logins a and b get true.
            bool isShowField = true;

            // formColumnState may be boolean (true, false) and integer (1, 0)
            isShowField = (formColumnState == "1") || (!string.IsNullOrEmpty(formColumnState) ? (formColumnState.ToLower() == "true") : false);

            bool hideForGroups = true;

            bool hideForUsers = true;

            if (isShowField)
            {
                //validate check allowed users and groups
                if (currentUser != null)
                {
                    //first - group check
                    if (!string.IsNullOrEmpty(allowedGroups))
                    {
                        hideForGroups = false;
                        // mainColumnType is the separator to split on: _delimiter for field rows
                        // and _tabDelimiter for tab rows.
                        string[] parseAllowedGroups = allowedGroups.Split(new string[] { mainColumnType },
                             StringSplitOptions.RemoveEmptyEntries);

                        foreach (string group in parseAllowedGroups)
                        {
                            try
                            {

                                SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                if (spGroup != null)
                                {
                                    if (spGroup.ContainsCurrentUser)
                                    {
                                        hideForGroups = true;
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                    }
                    else if (!string.IsNullOrEmpty(allowedUsers))
                    {
                        hideForGroups = false;
                    }

                    //second - user check
                    if (!string.IsNullOrEmpty(allowedUsers))
                    {
                        hideForUsers = false;

                        string[] parseAllowedUsers = allowedUsers.Split(new string[] { mainColumnType },
                                                StringSplitOptions.RemoveEmptyEntries);

                        foreach (string user in parseAllowedUsers)
                        {
                            if (user == currentUser.LoginName)
                            {
                                hideForUsers = true;
                                break;
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(allowedGroups))
                    {
                        hideForUsers = false;
                    }

                    //compare checks results
                    isShowField = hideForUsers ? true : hideForGroups; // either for groups or for users
                }
            }

            return isShowField;

        }

        /// <summary>
        /// Check columns Allowed groups for the current user
        /// </summary>
        /// <param name="formColumnState"></param>
        /// <param name="mainColumnType"></param>
        /// <param name="allowedGroups"></param>
        /// <param name="allowedUsers"></param>
        /// <returns></returns>
        internal static bool IsAllowedByCurrentUser(string formColumnState, string mainColumnType, string allowedGroups, string allowedUsers)
        {
            // Same decision as IsAllowedForForm, but it takes the user from SPContext.Current.Web
            // rather than from a parameter, so it needs a SharePoint context.
            bool isShowField = true;

            // formColumnState may be boolean (true, false) and integer (1, 0)
            isShowField = (formColumnState == "1") || (!string.IsNullOrEmpty(formColumnState) ? (formColumnState.ToLower() == "true") : false);

            bool hideForGroups = true;

            bool hideForUsers = true;

            var currentUser = SPContext.Current.Web.CurrentUser;

            if (isShowField)
            {
                //validate check allowed users and groups
                if (currentUser != null)
                {
                    //first - group check
                    if (!string.IsNullOrEmpty(allowedGroups))
                    {
                        hideForGroups = false;
                        string[] parseAllowedGroups = allowedGroups.Split(new string[] { mainColumnType },
                             StringSplitOptions.RemoveEmptyEntries);

                        foreach (string group in parseAllowedGroups)
                        {
                            try
                            {

                                SPGroup spGroup = SPContext.Current.Web.SiteGroups[group];
                                if (spGroup != null)
                                {
                                    if (spGroup.ContainsCurrentUser)
                                    {
                                        hideForGroups = true;
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                    }
                    else if (!string.IsNullOrEmpty(allowedUsers))
                    {
                        hideForGroups = false;
                    }

                    //second - user check
                    if (!string.IsNullOrEmpty(allowedUsers))
                    {
                        hideForUsers = false;

                        string[] parseAllowedUsers = allowedUsers.Split(new string[] { mainColumnType },
                                                StringSplitOptions.RemoveEmptyEntries);

                        foreach (string user in parseAllowedUsers)
                        {
                            if (user == currentUser.LoginName)
                            {
                                hideForUsers = true;
                                break;
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(allowedGroups))
                    {
                        hideForUsers = false;
                    }

                    //compare checks results
                    isShowField = hideForUsers ? true : hideForGroups; // either for groups or for users
                }
            }

            return isShowField;

        }

        /// <summary>
        /// Hide fields for users in columns Allowed groups
        /// </summary>
        /// <param name="c"></param>
        /// <param name="tabNameTable"></param>
        /// <param name="formTabsFieldsTable"></param>
        internal void ApplyFieldVisibility(ControlCollection c, DataTable tabNameTable, DataTable formTabsFieldsTable)
        {
            // Depth-first walk over a control collection. Each field control whose field has a
            // settings row may be hidden, then the walk recurses into every child collection,
            // including those of controls it just hid. Nothing is done when either the collection
            // or the field table is null or empty.
            if (c != null && c.Count > 0 && tabNameTable != null && tabNameTable.Rows.Count > 0)
            {
                SPUser currentUser = SPContext.Current.Web.CurrentUser;

                foreach (Control currentControl in c)
                {
                    if (currentControl is BaseFieldControl)
                    {
                        BaseFieldControl spControl = currentControl as BaseFieldControl;
                        if (spControl.Field != null)
                        {
                            // Matches on the field GUID text. Only the first matching row is used.
                            DataRow[] finedtFieldRow = tabNameTable.Select(string.Format("VFieldId='{0}'", spControl.Field.Id.ToString()));
                            if (finedtFieldRow != null && finedtFieldRow.Length > 0)
                            {
                                var fieldRow = finedtFieldRow[0];

                                bool showFieldOnDefaultForm = true;
                                bool showFieldForTabForm = true;
                                DataRow[] finedtTabRow = null;
                                DataRow tabRow = null;
                                // The tab row is looked up by the numeric ID stored in VTabName.
                                // int.Parse throws here on a non-numeric value, whereas OnLoad
                                // uses TryParse. When no tab row is found, the tab result stays
                                // true.
                                if (formTabsFieldsTable != null && formTabsFieldsTable.Rows.Count > 0)
                                {
                                    if (fieldRow["VTabName"] != null && !string.IsNullOrEmpty(fieldRow["VTabName"].ToString()))
                                    {
                                        finedtTabRow = formTabsFieldsTable.Select(string.Format("ID={0}", int.Parse(fieldRow["VTabName"].ToString())));
                                        if (finedtTabRow != null && finedtTabRow.Length > 0)
                                        {
                                            tabRow = finedtTabRow[0];
                                        }
                                    }
                                }

                                // Display, New and Edit each check the field's own columns, then
                                // its tab's columns. Any other control mode leaves both results
                                // true, so the control is not touched.
                                switch (spControl.ControlMode)
                                {
                                    case SPControlMode.Display: //view form   
                                        showFieldOnDefaultForm = IsAllowedForForm(currentUser, fieldRow["VViewForm"].ToString(),
                                                                   _delimiter, fieldRow["VViewAllowedGroups"].ToString(), fieldRow["VViewAllowedUsers"].ToString());

                                        if (showFieldOnDefaultForm && fieldRow["VFieldViewCamlFilter"] != null)
                                        {
                                            showFieldOnDefaultForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, fieldRow["VFieldViewCamlFilter"].ToString());
                                        }
                                        // Tab group and user values fall back to empty strings. An
                                        // empty list places no restriction.
                                        if (tabRow != null && tabRow["VTabShowOnViewForm"] != null)
                                        {
                                            showFieldForTabForm = IsAllowedForForm(currentUser, tabRow["VTabShowOnViewForm"].ToString(),
                                                                                _tabDelimiter,
                                                                                tabRow["VTabViewAllowedGroups"] != null ? tabRow["VTabViewAllowedGroups"].ToString() : string.Empty,
                                                                                tabRow["VTabViewAllowedUsers"] != null ? tabRow["VTabViewAllowedUsers"].ToString() : string.Empty);

                                            if (showFieldForTabForm && tabRow["VTabViewCamlFilter"] != null)
                                            {
                                                showFieldForTabForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, tabRow["VTabViewCamlFilter"].ToString());
                                            }
                                        }
                                        break;
                                    // The new form checks no CAML filter for either the field or
                                    // the tab.
                                    case SPControlMode.New://new item                                          
                                        showFieldOnDefaultForm = IsAllowedForForm(currentUser, fieldRow["VNewForm"].ToString(),
                                                                   _delimiter, fieldRow["VNewAllowedGroups"].ToString(), fieldRow["VNewAllowedUsers"].ToString());
                                        if (tabRow != null && tabRow["VTabShowOnNewForm"] != null)
                                        {
                                            showFieldForTabForm = IsAllowedForForm(currentUser, tabRow["VTabShowOnNewForm"].ToString(),
                                                     _tabDelimiter, tabRow["VTabNewAllowedGroups"] != null ? tabRow["VTabNewAllowedGroups"].ToString() : string.Empty,
                                                     tabRow["VTabNewAllowedUsers"] != null ? tabRow["VTabNewAllowedUsers"].ToString() : string.Empty);
                                        }
                                        break;
                                    case SPControlMode.Edit://edit item                                          
                                        showFieldOnDefaultForm = IsAllowedForForm(currentUser, fieldRow["VEditForm"].ToString(),
                                                                   _delimiter, fieldRow["VEditAllowedGroups"].ToString(), fieldRow["VEditAllowedUsers"].ToString());

                                        if (showFieldOnDefaultForm && fieldRow["VFieldEditCamlFilter"] != null)
                                        {
                                            showFieldOnDefaultForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, fieldRow["VFieldEditCamlFilter"].ToString());
                                        }
                                        if (tabRow != null && tabRow["VTabShowOnEditForm"] != null)
                                        {
                                            showFieldForTabForm = IsAllowedForForm(currentUser, tabRow["VTabShowOnEditForm"].ToString(),
                                                                                _tabDelimiter,
                                                                                tabRow["VTabEditAllowedGroups"] != null ? tabRow["VTabEditAllowedGroups"].ToString() : string.Empty,
                                                                                tabRow["VTabEditAllowedUsers"] != null ? tabRow["VTabEditAllowedUsers"].ToString() : string.Empty);

                                            if (showFieldForTabForm && tabRow["VTabEditCamlFilter"] != null)
                                            {
                                                showFieldForTabForm &= FormExtenderHelper.IsItemInCamlView(SPContext.Current.ListItem, tabRow["VTabEditCamlFilter"].ToString());
                                            }
                                        }
                                        break;
                                }
                                // Hidden when the field or its tab denies access. This method
                                // never sets Visible back to true, so controls already hidden stay
                                // hidden.
                                bool showField = (!showFieldOnDefaultForm) ? false : showFieldForTabForm;
                                if (!showField)
                                {
                                    currentControl.Visible = false;
                                }
                            }
                        }
                    }
                    this.ApplyFieldVisibility(currentControl.Controls, tabNameTable, formTabsFieldsTable);
                }
            }
        }

        /// <summary>
        /// Render javascript on the page
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Full-size overlay, absolutely positioned at z-index 2000 with 70 percent opacity set
            // through the filter style, whose value also carries a background colour. Its ClientID
            // is sent to the client as SDID.
            _scriptDiv = new HtmlGenericControl("DIV");
            _scriptDiv.ID = this.ID + "_sd";
            _scriptDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            _scriptDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");
            _scriptDiv.Style.Add(HtmlTextWriterStyle.Height, "100%");
            _scriptDiv.Style.Add(HtmlTextWriterStyle.Left, "0px");
            _scriptDiv.Style.Add(HtmlTextWriterStyle.Top, "0px");
            _scriptDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "2000");
            _scriptDiv.Style.Add(HtmlTextWriterStyle.Filter, "alpha(opacity=70); BACKGROUND-COLOR: #182738");
            if (!this.Controls.Contains(_scriptDiv))
            {
                this.Controls.Add(_scriptDiv);
            }

            // RegisterScriptControl must run here in pre-render so that RegisterScriptDescriptors
            // in Render succeeds. Registration also makes the ScriptManager load
            // GetScriptReferences, and the added service reference gives the client an
            // autocomplete proxy.
            _sm = ScriptManager.GetCurrent(this.Page);
            if (_sm != null)
            {
                _sm.RegisterScriptControl<PriradorFormExtenderUserControl>(this);
                _sm.Services.Add(new ServiceReference(ACWebService));
                string jQueryUrl = SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/Scripts/jquery.min.js";
                string jQueryUIUrl = SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/Scripts/jquery-ui.min.js";
                //reference Jquery UI Css files for pages without theme
                string cssLocation = string.Empty;

                string cssLocationInStylesFolder = SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/Styles";
                string cssLocationDefaultPath = SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/Styles/Default";

                // The default CSS list, written directly as a JavaScript array literal. It is used
                // unless a theme is configured and its folder can be read.
                cssLocation = string.Format("['{0}/_layouts/15/PriradorFormExtender/Styles/Default/jquery-ui.min.css', '{0}/_layouts/15/PriradorFormExtender/Styles/Default/jquery-ui.structure.min.css', '{0}/_layouts/15/PriradorFormExtender/Styles/Default/jquery-ui.theme.min.css']", SPContext.Current.Web.Url);

                List<string> themeFileNames = new List<string>();

                string templateName = null;

                themeFileNames.Add(cssLocationDefaultPath + "/jquery-ui.min.css");
                themeFileNames.Add(cssLocationDefaultPath + "/jquery-ui.structure.min.css");
                themeFileNames.Add(cssLocationDefaultPath + "/jquery-ui.theme.min.css");

                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // The list-level settings item supplies the theme name. A missing item
                            // or a null VTabTheme keeps the default styles.
                            SPListItem listSettings = FormExtenderHelper.FindTabsSettingsItem(web, ListId.ToString());

                            if (listSettings != null && listSettings["VTabTheme"] != null)
                            {
                                templateName = listSettings["VTabTheme"].ToString();
                            }
                        }
                    }
                });

                // Clearing first means a readable theme folder replaces the defaults entirely,
                // without mixing default and theme files.
                if (!string.IsNullOrEmpty(templateName))
                {
                    themeFileNames.Clear();

                    try
                    {
                        // Maps the theme name to its physical layouts folder and collects every
                        // .css file in GetFiles order. The list is serialised to a JSON array for
                        // the startup script, and an empty folder yields an empty array. If the
                        // folder is missing or unreadable, the error is logged and cssLocation
                        // keeps the default array.
                        DirectoryInfo dir = new DirectoryInfo(HttpContext.Current.Server.MapPath(string.Format("~/_layouts/15/PriradorFormExtender/Styles/{0}", templateName)));
                        foreach (FileInfo fi in dir.GetFiles("*.css"))
                        {
                            themeFileNames.Add(string.Format(cssLocationInStylesFolder + "/{0}/{1}", templateName, fi.Name));
                        }

                        JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                        cssLocation = json_serializer.Serialize(themeFileNames);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.LogFormExtenderMessage(ex.ToString());
                    }

                }

                ScriptReference loaderScriptRef = new ScriptReference(SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/Scripts/ScriptLoader.js");
                _sm.Scripts.Add(loaderScriptRef);

                // The random key makes every registration unique, so it is never merged with an
                // earlier one. The last argument is the component ID also used in
                // GetScriptDescriptors, which ties the loader to the component. Paths go inside
                // single quotes, and cssLocation is inserted as an array literal.
                ScriptManager.RegisterStartupScript(this, typeof(PriradorFormExtenderUserControl), Guid.NewGuid().ToString(), "PriradorInstallAllScripts('" + jQueryUrl + "', '" + jQueryUIUrl + "', " + cssLocation + ", '" + this.ID + "_FormExtender');", true);
            }
            else
            {
                // Without a ScriptManager the control cannot work, so the request fails here,
                // before any field control is hidden.
                throw new ArgumentNullException("scriptManager");
            }

            // Hide fields for user
            DataTable tabNameTable = null;
            DataTable formTabsFieldsTable = null;

            // Loads both tables again instead of reusing OnLoad's results. The control tree walk
            // then starts at Page.Controls, so it reaches field controls anywhere on the page.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                // If there is not View Form or there is not access it anyway needs to hide field
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        tabNameTable = FormExtenderHelper.LoadTabFieldsWithNames(web, ListId.ToString());
                        formTabsFieldsTable = FormExtenderHelper.LoadTabsTableForList(web, ListId.ToString());
                    }
                }

            });

            this.ApplyFieldVisibility(this.Page.Controls, tabNameTable, formTabsFieldsTable);
        }

        /// <summary>
        /// Delegates to VLicense, passing this control and the message literal. OnInit uses the
        /// result only to show or hide that literal.
        /// </summary>
        internal bool CheckLicense()
        {
            VLicense license = new VLicense();
            return license.CheckLicense(this, ltTrialMessage);
        }

        protected override void OnInit(EventArgs e)
        {
            // Localization must be initialised before GetLocalization is called below.
            VHelper.InitLocalization(Localization);
            // A passing license hides the literal, and a failing one shows it with whatever text
            // VLicense has set.
            if (CheckLicense())
            {
                ltTrialMessage.Visible = false;
            }
            else
            {
                ltTrialMessage.Visible = true;
            }

            // Outside a list form the warning overrides the license result and is always shown.
            // The same condition makes both IScriptControl methods return null, so no client
            // component is created.
            if (!IsListForm)
            {
                ltTrialMessage.Visible = true;
                string shareText = VHelper.GetLocalization("NotListForm");
                ltTrialMessage.Text = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", shareText, SPContext.Current.Web.Url + "/_layouts/15/images/PriradorFormExtender/attention.gif");
            }

            base.OnInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Must follow the RegisterScriptControl call in OnPreRender, which also sets _sm.
            _sm.RegisterScriptDescriptors(this);
            base.Render(writer);
        }

        #region IScriptControl Members

        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            // Returns null, so no component is created, while License is null or the control is
            // not on a list form.
            if (License == null)
            {
                return null;
            }
            if (!IsListForm)
            {
                return null;
            }

            // The type name is the client class the descriptor creates. Its ID matches the one
            // given to PriradorInstallAllScripts in OnPreRender.
            ScriptComponentDescriptor descriptor = new ScriptComponentDescriptor("Prirador.SharePoint.FormExtender");
            descriptor.ID = this.ID + "_FormExtender";
            // Null lists become empty arrays, so the client always receives an array.
            descriptor.AddProperty("TabNames", TabNames != null ? TabNames.ToArray() : new List<string>().ToArray());
            descriptor.AddProperty("FieldsSettings", FdsSettings != null ? FdsSettings.ToArray() : new List<FieldSettings>().ToArray());
            descriptor.AddProperty("TooltipIconUrl", TooltipIconUrl);
            descriptor.AddProperty("CloseIconUrl", CloseIconUrl);
            descriptor.AddProperty("WebServiceUrl", ACWebService);
            descriptor.AddProperty("DateFormat", DateFormat);
            // TSettings is passed as the list itself rather than converted to an array. The
            // serializer sends either one as a JSON array.
            descriptor.AddProperty("TSettings", TSettings);

            bool placeFieldTitleOverValue = false;

            string topBorderColor = string.Empty;

            string leftBorderColor = string.Empty;

            // List-level display options from the settings item. VPFLOFV is cast straight to bool,
            // so it must hold a boolean. Each option keeps its default of false or empty when the
            // item or value is missing.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPListItem listSettings = FormExtenderHelper.FindTabsSettingsItem(web, ListId.ToString());

                        if (listSettings != null)
                        {
                            if (listSettings["VPFLOFV"] != null)
                            {
                                placeFieldTitleOverValue = (bool)listSettings["VPFLOFV"];
                            }
                            if (listSettings["VTopBorderColor"] != null)
                            {
                                topBorderColor = listSettings["VTopBorderColor"].ToString();
                            }
                            if (listSettings["VLeftBorderColor"] != null)
                            {
                                leftBorderColor = listSettings["VLeftBorderColor"].ToString();
                            }
                        }
                    }
                }

            });

            // These short names must match property names on the client component, so renaming one
            // here needs the same rename there.
            descriptor.AddProperty("PFTOFV", placeFieldTitleOverValue);

            descriptor.AddProperty("TBC", topBorderColor);

            descriptor.AddProperty("LBC", leftBorderColor);

            descriptor.AddProperty("ID", this.ID + "_FormExtender");

            // Relies on OnPreRender having created _scriptDiv.
            descriptor.AddProperty("SDID", _scriptDiv.ClientID);

            // ToString("N") writes the list GUID as 32 hex digits without hyphens. When a user is
            // known, the login name is appended, giving a name per list and per user.
            var clientName = "vfe_" + ListId.ToString("N");
            // A sample date pattern for this web, built from the given year, month and day tokens.
            // It is sent as SDP alongside the converted DateFormat.
            var datePattern = Microsoft.SharePoint.Utilities.SPUtility.GetExampleDateFormat(Microsoft.SharePoint.SPContext.Current.Web, "yyyy", "MM", "dd");
            descriptor.AddProperty("SDP", datePattern);

            if (SPContext.Current.Web.CurrentUser != null)
            {
                clientName += "_" + SPContext.Current.Web.CurrentUser.LoginName;
            }

            bool showTabsAsBlocks = false;

            bool hideEmptyTabs = false;

            // A second elevated read of the same settings item, this time for the tab layout
            // options, which default to false when missing.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPListItem listSettings = FormExtenderHelper.FindTabsSettingsItem(web, ListId.ToString());

                        if (listSettings != null)
                        {
                            if (listSettings["VTabAsBlock"] != null)
                            {
                                showTabsAsBlocks = (bool)listSettings["VTabAsBlock"];
                            }
                            if (listSettings["VHideEmptyTabs"] != null)
                            {
                                hideEmptyTabs = (bool)listSettings["VHideEmptyTabs"];
                            }
                        }
                    }
                }

            });

            descriptor.AddProperty("STAB", showTabsAsBlocks);

            descriptor.AddProperty("HET", hideEmptyTabs);

            descriptor.AddProperty("CName", clientName);

            return new ScriptDescriptor[] { descriptor };
        }

        /// <summary>
        /// Same gating as GetScriptDescriptors. When allowed, the ScriptManager adds one reference,
        /// to the form extender script of the current web.
        /// </summary>
        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            if (License == null)
            {
                return null;
            }
            if (!IsListForm)
            {
                return null;
            }

            ScriptReference reference = new ScriptReference(SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/Scripts/JSFormExtender_Inc.js");

            return new ScriptReference[] { reference };
        }

        #endregion
    }
}
