/*
 * Hosts a Silverlight resource-utilization view for a SharePoint task list as a web part. The
 * stored list ID, site URL, data-source settings and view settings are resolved against the live
 * list at render time. Field GUIDs become internal names, and views, permissions, form URLs and
 * default values are filled in. The result is serialized, base64-encoded and passed as init
 * parameters to a client script that creates the control inside a host div. A connected filter
 * provider can supply a filter expression through the IFilterConsumer members; it is kept in view
 * state, turned into a CAML fragment and sent along with the other parameters. The list and its
 * SPSite and SPWeb are opened lazily once per instance and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.ResourceUtilization.Controls.ToolParts;
using Microsoft.SharePoint.WebPartPages.Communication;
using System.Xml;
using System.Collections;
using Microsoft.SharePoint.WebControls;
using System.Text;
using Microsoft.SharePoint.Taxonomy;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilization.Controls
{
    /// <summary>
    /// Web part that renders the client view, offers its own editor parts and consumes filters from
    /// a connected part.
    /// </summary>
    [Guid("CCFFDF5B-DCE0-4D2B-BFF0-025227FACDD3")]
    [CLSCompliant(false)]
    public class ResourceUtilizationWebPart : AjaxBasePart, IFilterConsumer
    {
        /// <summary>
        /// ID of the host div. CreateHost gives the div this ID and UpdateContent finds it by the
        /// same ID, so the two must agree.
        /// </summary>
        private const String c_contentDivId = "silverlightHost";
        /// <summary>
        /// Server path of the client package; UpdateContent appends the assembly file version to it
        /// as a query string.
        /// </summary>
        private const String c_silverlightUrl =
            "/_LAYOUTS/Prirador.ResourceUtilization/Prirador.SharePoint.ResourceUtilizationView.xap";

        /// <summary>
        /// Backing field for SiteName; it stays empty until personalization sets it or the getter
        /// fills it from the current web.
        /// </summary>
        private String m_siteName;

        /// <summary>
        /// Builds the configuration used before any personalization is stored; stored values set
        /// later replace these objects as a whole.
        /// </summary>
        public ResourceUtilizationWebPart()
        {
            // Define default values for the part
            DataSourceConfig defaultDataSourceConfig = new DataSourceConfig();
            defaultDataSourceConfig.FrozenColumnCount = 0;
            defaultDataSourceConfig.StartDateFieldName = "StartDate";
            defaultDataSourceConfig.EndDateFieldName = "DueDate";
            defaultDataSourceConfig.PercentCompletedFieldName = "PercentComplete";
            defaultDataSourceConfig.TaskNameFieldName = "Title";
            // An empty description field maps no description column; GetFieldInternalName returns
            // empty for it.
            defaultDataSourceConfig.TaksDescriptionFieldName = "";
            DataSourceConfig = defaultDataSourceConfig;

            ViewConfig defaultViewConfig = new ViewConfig();
            defaultViewConfig.Width = "100%";
            defaultViewConfig.Height = "500";
            defaultViewConfig.SplitterPosition = 50;
            defaultViewConfig.DefaultTimeScale = 2;
            ViewConfig = defaultViewConfig;
        }

        /* Web part Properties and attributes */

        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        [WebBrowsable(false)]
        public String SiteName
        {
            // Falls back to the URL of the current web when no site name is stored. Without a
            // SharePoint context the exception is caught and null is returned, and the lookup is
            // tried again on the next read.
            get
            {
                if (String.IsNullOrEmpty(m_siteName))
                {
                    try
                    {
                        m_siteName = SPContext.Current.Web.Url;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                return m_siteName;
            }
            set
            {
                m_siteName = value;
            }
        }

        /// <summary>
        /// Filter expression received from a connected provider in this request, in
        /// FilterFieldN=...&amp;FilterValueN=... form. When it is empty, CachedFilter is consulted
        /// instead.
        /// </summary>
        private String m_filter = String.Empty;

        /// <summary>
        /// GUID string of the task list in SiteName's web. List parses it with new Guid, so a
        /// missing or malformed value leaves List null.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        public String ListId { get; set; }
        [WebBrowsable(false)]
        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        public DataSourceConfig DataSourceConfig { get; set; }
        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        [WebBrowsable(false)]
        public ViewConfig ViewConfig { get; set; }

        // Cached list instance
        private SPList m_list;
        private SPSite m_site;
        private SPWeb m_web;
        /// <summary>
        /// Opens the site and web on first access and caches them together with the list. On any
        /// failure both are disposed and null is returned, so later reads try again; callers treat
        /// null as "no list configured".
        /// </summary>
        private SPList List
        {
            get
            {
                if (m_list == null)
                {
                    SPSite site = null;
                    SPWeb web = null;
                    try
                    {
                        site = new SPSite(SiteName);
                        web = site.OpenWeb();
                        // The Lists indexer throws when no list has this GUID, which leads to the
                        // catch.
                        m_list = web.Lists[new Guid(ListId)];
                        // Site and web are stored only after the list is found, so Dispose
                        // releases exactly the objects that back m_list.
                        m_site = site;
                        m_web = web;
                    }
                    catch
                    {
                        if (web != null)
                            web.Dispose();
                        if (site != null)
                            site.Dispose();
                    }
                }
                return m_list;
            }
        }

        /// <summary>
        /// Releases the web before the site it was opened from, then drops the cached list so it is
        /// not used after its web is gone.
        /// </summary>
        public override void Dispose()
        {
            if (m_web != null)
            {
                m_web.Dispose();
                m_web = null;
            }
            if (m_site != null)
            {
                m_site.Dispose();
                m_site = null;
            }
            m_list = null;
            base.Dispose();
        }

        /// <summary>
        /// Design mode and preview return early with a static placeholder, so no host, script or
        /// list access happens there. Otherwise the host div and startup script are added only when
        /// the license check passes; the placeholder is handed to that check.
        /// </summary>
        protected override void CreateChildControls()
        {
            PlaceHolder placeHolder = new PlaceHolder();
            Controls.Add(placeHolder);

            if (base.DesignMode)
            {
                HtmlGenericControl c = new HtmlGenericControl("div");
                c.ID = "divDesignMode";
                c.InnerHtml = string.Format(
                    "<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                    "Design Mode");
                // AddAt(0) puts the banner first in the placeholder.
                placeHolder.Controls.AddAt(0, c);
                return;
            }
            if (this.Parent is WebPartPreview)
            {
                HtmlGenericControl c = new HtmlGenericControl("div");
                c.ID = "divDesignMode";
                c.InnerHtml = String.Format(
                    "<img alt='{0}' title='{0}' src='{1}' border='0' />",
                    "Prirador WebPart Preview",
                    ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/Prirador.WebPart.Preview.PNG"));
                placeHolder.Controls.AddAt(0, c);
                return;
            }

            // CreateHost must run before UpdateContent, which looks up the host div by ID and
            // renders nothing if the div is missing.
            if (LicensePageBase.CheckLicense(new LicensePageBase(), placeHolder, true))
            {
                CreateHost();
                UpdateContent();
            }

            base.CreateChildControls();
        }

        /// <summary>
        /// The div is sized to 100% so the client control fills the part; its client ID becomes the
        /// container argument of the startup script.
        /// </summary>
        private void CreateHost()
        {
            HtmlGenericControl contentCtl = new HtmlGenericControl("div");
            contentCtl.ID = c_contentDivId;
            contentCtl.Style.Add(HtmlTextWriterStyle.Width, "100%");
            contentCtl.Style.Add(HtmlTextWriterStyle.Height, "100%");
            this.Controls.Add(contentCtl);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Skips scripts in design mode and preview, matching CreateChildControls, which emits no
        /// startup call there; base.OnPreRender is skipped in those modes too.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (base.DesignMode || this.Parent is WebPartPreview)
                return;

            RegisterScripts();
            base.OnPreRender(e);
        }

        /// <summary>
        /// Each include is registered under a fixed key so the script tags are emitted once even
        /// with several instances on a page. The registration order sets the order of the tags.
        /// </summary>
        private void RegisterScripts()
        {
            ClientScriptManager clientScript = this.Page.ClientScript;
            if (!clientScript.IsClientScriptIncludeRegistered("sl_javascript"))
            {
                clientScript.RegisterClientScriptInclude(this.GetType(), 
                    "sl_javascript", "/_LAYOUTS/Prirador.ResourceUtilization/Silverlight.js");
            }

            if (!clientScript.IsClientScriptIncludeRegistered("spsl_javascript"))
            {
                clientScript.RegisterClientScriptInclude(this.GetType(), 
                    "spsl_javascript", "/_LAYOUTS/Prirador.ResourceUtilization/SpSilverlight.js");
            }
        }

        /// <summary>
        /// Builds the startup call for the client control. Copies of the data-source and view
        /// settings are resolved against the live list and serialized. They are joined into a
        /// comma-separated init string with the site URL, list ID, list URL, locale ID and filter.
        /// When no list can be resolved, a message with a link that opens the tool pane is shown
        /// instead.
        /// </summary>
        private void UpdateContent()
        {
            HtmlGenericControl contentCtl = (HtmlGenericControl)FindControl(c_contentDivId);
            if (contentCtl != null)
            {
                if (List == null)
                {
                    Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to task list, "
                    + "<a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + ID + "');\">open the tool pane</a>"
                    + " and then select list.<p/></div>"));
                    return;
                }

                String filter = GetFilterXmlFromExpression();
                // Works on a resolved copy, so the persisted DataSourceConfig is left unchanged.
                DataSourceConfig dataSourceConfig = GetDataSourceConfigWithFields(DataSourceConfig, !string.IsNullOrEmpty(filter));
                ViewConfig viewConfig = GetViewConfigWithFirstDayOfWeek(ViewConfig);
                uint lcid = GetCurrentViewLcId();
                // Base64 keeps commas and markup in the serialized configs and the filter from
                // breaking the comma-separated parameter string.
                string dsConfigString = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataSourceConfig.Serialize()));
                string viewConfigString = Convert.ToBase64String(Encoding.UTF8.GetBytes(viewConfig.Serialize()));

                string filterstring = Convert.ToBase64String(Encoding.UTF8.GetBytes(filter));

                // The placeholders are not in order: listurl is {5}, built from SiteName plus the
                // list's root folder URL. For example, site URL S and root folder Lists/Tasks give
                // S/Lists/Tasks.
                string initParamsFormat = "siteurl={0},listurl={5},listid={1},isPriradorTaskList={4},lcid={2},configs={3},viewConfigs={6},filters={7}";
                string initParams =
                    string.Format(initParamsFormat, SiteName, ListId, lcid, dsConfigString,
                    PriradorTaskFields.IsPriradorTaskList(List), SiteName + "/" + List.RootFolder.Url, viewConfigString, filterstring);


                // Appending the assembly file version changes the package URL with each version,
                // so browsers do not reuse a cached package from another version.
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string version = fv.FileVersion.ToString();
                // createSL receives the host element ID, width, height, package URL and init
                // parameters, in that order.
                String scriptTxt =
                    "<script type=\"text/javascript\">createSL('{4}', '{2}', '{3}', '{0}', '{1}');</script>";

                // Width and height come from the persisted ViewConfig, falling back to 100% and
                // 500 when null.
                string scriptHtml = String.Format(scriptTxt, c_silverlightUrl + "?" + version, initParams,
                    ViewConfig.Width ?? "100%",
                    ViewConfig.Height ?? "500", contentCtl.ClientID);

                LiteralControl scriptHtmlCtl = new LiteralControl(scriptHtml);

                Controls.Add(scriptHtmlCtl);
            }
        }

        //Additional persisted property.
        public String CachedFilter
        {
            // Kept in view state so the last filter received survives postbacks. NoFilter restores
            // FilterExpression from it, and GetFilterXmlFromExpression falls back to it when no
            // new filter arrived.
            get { return (String)ViewState["CachedFilter"]; }
            set { ViewState["CachedFilter"] = value; }
        }

        /// <summary>
        /// Turns the provider's query-string-like expression into a CAML fragment. Pairs
        /// FilterField1/FilterValue1, FilterField2/FilterValue2 and so on are read until the first
        /// index that lacks either part, so a gap ends the scan. Each pair becomes an Eq on the
        /// field's internal name and type, or an IsNull when the value is empty. Fields that cannot
        /// be resolved are dropped, but the scan continues.
        /// </summary>
        private String GetFilterXmlFromExpression()
        {
            if (String.IsNullOrEmpty(m_filter) && !String.IsNullOrEmpty(CachedFilter))
                m_filter = CachedFilter;
            
            if (String.IsNullOrEmpty(m_filter))
                return String.Empty;

            StringBuilder ret = new StringBuilder();

            NameValueCollection nv = new NameValueCollection();
            String str = m_filter;
            // Parts without '=' are ignored; a repeated key keeps its last value because the
            // indexer replaces it.
            foreach (String s in str.Split('&'))
            {
                int pos = s.IndexOf('=');
                if (pos != -1)
                    nv[s.Substring(0, pos)] = s.Substring(pos + 1);
            }

            Queue<String> operations = new Queue<string>();

            String fa = "FilterField";
            String va = "FilterValue";
            // Pair indices start at 1.
            int maxIndex = 1;
            while (true)
            {
                String f = nv.Get(fa + maxIndex);
                String v = nv.Get(va + maxIndex);
                if (f == null || v == null)
                    break;

                // Names and values arrive URL-encoded.
                String fieName = SPHttpUtility.UrlKeyValueDecode(f);
                String fie = SPHttpUtility.UrlKeyValueDecode(v);
                try
                {
                    SPField field = List.Fields.GetField(fieName);
                    String type = field.TypeAsString;
                    // Date values are normalized for the field type and HTML-encoded so they can
                    // be embedded as XML text.
                    String encodeValue = Microsoft.SharePoint.Utilities.SPHttpUtility.HtmlEncode(FieldHelper.NormalizeDateValue(fie, field.Type));
                    if (String.IsNullOrEmpty(encodeValue))
                    {
                        operations.Enqueue(
                            String.Format(CultureInfo.InvariantCulture,
                            "<IsNull><FieldRef Name=\"{0}\"></FieldRef></IsNull>",
                            field.InternalName));
                    }
                    else
                    {
                        operations.Enqueue(
                            String.Format(CultureInfo.InvariantCulture,
                            "<Eq><FieldRef Name=\"{0}\"></FieldRef><Value Type=\"{1}\">{2}</Value></Eq>",
                            field.InternalName,
                            type,
                            encodeValue));
                    }
                }
                catch (Exception ex)
                { }
                maxIndex++;
            }

            // Nests the conditions to the right: an And is opened before every condition except
            // the last, and all of them are closed at the end. Conditions A, B, C give
            // <And>A<And>BC</And></And>. One condition gives no And, and none gives an empty
            // string.
            int operationCount = 0;
            while (operations.Count > 0)
            {
                if (operations.Count > 1)
                {
                    ret.Append("<And>");
                    operationCount++;
                }
                ret.Append(operations.Dequeue());
            }

            for (int i = 0; i < operationCount; i++)
            {
                ret.Append("</And>");
            }
            return ret.ToString();
        }

        /// <summary>
        /// Uses the locale of the current regional settings, or the web's language when those
        /// cannot be read.
        /// </summary>
        private uint GetCurrentViewLcId()
        {
            try
            {
                return SPContext.Current.RegionalSettings.LocaleId;
            }
            catch (Exception ex)
            {
                return SPContext.Current.Web.Language;
            }
        }

        /// <summary>
        /// Works on a deep copy so resolved names, views and URLs are never written back to the
        /// personalized config. Stored field GUIDs become internal names, or empty when unknown.
        /// Group-by and selected columns are filled from the list schema. Then views, permissions,
        /// form URLs, default values, additional sources, view ID and title format are resolved.
        /// </summary>
        private DataSourceConfig GetDataSourceConfigWithFields(DataSourceConfig dataSourceConfig, Boolean filtered)
        {
            DataSourceConfig ret = dataSourceConfig.DeepCopy();
            SPList list = List;

            ret.StartDateFieldName = GetFieldInternalName(list, ret.StartDateFieldName);
            ret.EndDateFieldName = GetFieldInternalName(list, ret.EndDateFieldName);
            ret.PercentCompletedFieldName = GetFieldInternalName(list, ret.PercentCompletedFieldName);
            ret.TaskNameFieldName = GetFieldInternalName(list, ret.TaskNameFieldName);
            ret.TaksDescriptionFieldName = GetFieldInternalName(list, ret.TaksDescriptionFieldName);
            ret.ResourceFieldName = GetFieldInternalName(list, ret.ResourceFieldName);

            //Check that the group by fields are valid and fill up the information.
            ToInitGroupBy(list, ret.GroupBy1);
            ToInitGroupBy(list, ret.GroupBy2);

            foreach (TaskColumnInfo column in ret.SelectedColumns)
            {
                try
                {
                    // Duration is a computed column, not a list field, so it gets fixed bracketed
                    // names and type. It is read-only when no start date field is configured; the
                    // check uses the stored setting because ret's value has already been replaced
                    // by an internal name.
                    if (column.ID == PriradorTaskFields.DurationFieldId)
                    {
                        column.InternalName = "[Task.Duration]";
                        column.DisplayName = "Duration";
                        column.Type = "[Task.Duration]";
                        column.SchemaXml = String.Empty;
                        column.ReadOnlyField = String.IsNullOrEmpty(dataSourceConfig.StartDateFieldName);
                    }
                    else
                    {
                        // Other columns take their name, title, display type, schema and read-only
                        // flag from the list. A column whose ID is not in the list keeps its
                        // stored values because the exception is caught.
                        SPField field = list.Fields[column.ID];
                        column.InternalName = field.InternalName;
                        column.DisplayName = field.Title;
                        column.Type = FieldHelper.GetDisplayTypeName(field);
                        column.SchemaXml = field.SchemaXml;
                        column.ReadOnlyField = field.ReadOnlyField;
                    }
                }
                catch
                { }
            }

            //Update views
            ret.Views = new List<ViewInfo>();
            // An entry with an empty ID and name goes first. An empty name compares lower than any
            // non-empty name, so the sort below keeps it at the top.
            ViewInfo imiDefaultView = new ViewInfo();
            imiDefaultView.ID = Guid.Empty;
            imiDefaultView.Name = String.Empty;
            ret.Views.Add(imiDefaultView);
            foreach (SPView view in list.Views)
            {
                // Only ordinary shared views are offered: hidden, client-integration, read-only
                // and personal views are left out.
                if (!view.Hidden && !view.RequiresClientIntegration && !view.ReadOnlyView && !view.PersonalView)
                {
                    ViewInfo info;
                    info = new ViewInfo();
                    info.ID = view.ID;
                    info.Name = view.Title;
                    info.Query = view.Query;
                    ret.Views.Add(info);
                }
            }
            ret.Views.Sort(delegate(ViewInfo left, ViewInfo right) { return String.Compare(left.Name, right.Name); });

            //Update permissions
            ret.Permissions = 0;
            // Permissions is a bit mask: 1 add, 2 edit, 4 delete. A user who may add and edit but
            // not delete gets 3.
            if (list.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                ret.Permissions |= 0x1;
            if (list.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                ret.Permissions |= 0x2;
            if (list.DoesUserHavePermissions(SPBasePermissions.DeleteListItems))
                ret.Permissions |= 0x4;
            ret.NewFormSchema = String.Empty;
            // NewFormMode 1 sends the list's field schema for a new-item form; any other mode
            // sends none.
            if (ret.NewFormMode == 1)
                ret.NewFormSchema = FieldSchemaHelper.BuildFieldsXml(List, false);
            ret.DefaultValues = GetListDefaultValues(ret.DefaultValues);

            // Form URLs are made root-relative, so Lists/Tasks/DispForm.aspx becomes
            // /Lists/Tasks/DispForm.aspx. A list without a given form keeps whatever URL the
            // config already had.
            if (list.Forms[PAGETYPE.PAGE_DISPLAYFORM] != null)
                ret.DispFormUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
            if (ret.DispFormUrl != null && !ret.DispFormUrl.StartsWith("/"))
                ret.DispFormUrl = "/" + ret.DispFormUrl;
            if (list.Forms[PAGETYPE.PAGE_EDITFORM] != null)
                ret.EditFormUrl = list.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl;
            if (ret.EditFormUrl != null && !ret.EditFormUrl.StartsWith("/"))
                ret.EditFormUrl = "/" + ret.EditFormUrl;
            if (list.Forms[PAGETYPE.PAGE_NEWFORM] != null)
                ret.NewFormUrl = list.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl;
            if (ret.NewFormUrl != null && !ret.NewFormUrl.StartsWith("/"))
                ret.NewFormUrl = "/" + ret.NewFormUrl;

            // Each additional source is opened in its own site and web, both disposed by the using
            // blocks. A source whose site or list cannot be opened is left as stored.
            if (ret.AdditionalTasks != null)
            {
                foreach (AdditionalDataSource dataSource in ret.AdditionalTasks)
                {
                    try
                    {
                        using (SPSite adSite = new SPSite(dataSource.SiteUrl))
                        using (SPWeb adWeb = adSite.OpenWeb())
                        {
                            SPList adList = adWeb.Lists[new Guid(dataSource.ListId)];
                            if (adList.Forms[PAGETYPE.PAGE_DISPLAYFORM] != null)
                                dataSource.DispFormUrl = adList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
                            if (dataSource.DispFormUrl != null && !dataSource.DispFormUrl.StartsWith("/"))
                                dataSource.DispFormUrl = "/" + dataSource.DispFormUrl;
                            if (adList.Forms[PAGETYPE.PAGE_EDITFORM] != null)
                                dataSource.EditFormUrl = adList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl;
                            if (dataSource.EditFormUrl != null && !dataSource.EditFormUrl.StartsWith("/"))
                                dataSource.EditFormUrl = "/" + dataSource.EditFormUrl;
                            if (adList.Forms[PAGETYPE.PAGE_NEWFORM] != null)
                                dataSource.NewFormUrl = adList.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl;
                            if (dataSource.NewFormUrl != null && !dataSource.NewFormUrl.StartsWith("/"))
                                dataSource.NewFormUrl = "/" + dataSource.NewFormUrl;

                            dataSource.NewFormSchema = String.Empty;
                            if (ret.NewFormMode == 1)
                                dataSource.NewFormSchema = FieldSchemaHelper.BuildFieldsXml(adList, false);
                            // A stored view ID is resolved again, falling back to the view name; a
                            // view that cannot be resolved becomes empty.
                            if (!String.IsNullOrEmpty(dataSource.ViewId))
                                dataSource.ViewId = GetViewId(adList, dataSource.ViewId, dataSource.ViewName);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            if (!String.IsNullOrEmpty(ret.ViewId))
                ret.ViewId = GetViewId(list, ret.ViewId, ret.ViewName);
            ret.TitleDisplayFormat = GetTitleDisplayFormat(ret.TitleDisplayFormat);
            return ret;
        }

        /// <summary>
        /// Looks up the view by GUID first and by name second, and returns its ID in the form
        /// FieldHelper.ToBracedUpper gives. Returns empty when neither lookup matches. The name
        /// fallback still finds a saved view whose GUID no longer matches, as long as a view with
        /// that title exists.
        /// </summary>
        private static String GetViewId(SPList list, String viewId, String viewName)
        {
            SPView view;
            try
            {
                view = list.Views[new Guid(viewId)];
                return FieldHelper.ToBracedUpper(view.ID);
            }
            catch (Exception ex)
            {
                if (!String.IsNullOrEmpty(viewName))
                {
                    try
                    {
                        view = list.Views[viewName];
                        return FieldHelper.ToBracedUpper(view.ID);
                    }
                    catch (Exception ex1)
                    { }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Input has one Field=value pair per line, after [QueryString:name] tokens are replaced.
        /// Each field name is turned into its internal name, and the pairs are rejoined with line
        /// breaks. Lines without '=' or naming an unknown field are dropped. With ?p=7, the line
        /// Project=[QueryString:p] becomes the Project field's internal name followed by =7.
        /// </summary>
        private String GetListDefaultValues(String str)
        {
            str = ReplaceQueryStringFieldValues(str);

            if (String.IsNullOrEmpty(str))
                return String.Empty;

            StringBuilder ret = new StringBuilder();

            String[] values = str.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (String s in values)
            {
                int pos = s.IndexOf('=');
                if (pos != -1)
                {
                    String fieldName = s.Substring(0, pos);
                    String value = s.Substring(pos + 1);
                    try
                    {
                        if (ret.Length > 0)
                            ret.AppendLine();
                        ret.AppendFormat("{0}={1}", List.Fields.GetField(fieldName).InternalName, value);
                    }
                    catch
                    { }
                }
            }

            return ret.ToString();
        }

        /// <summary>
        /// After query-string tokens are replaced, rewrites each [%Field%] token as
        /// [%InternalName;#DisplayType%]. A token that names an unknown field is removed, and
        /// whitespace around the name is trimmed.
        /// </summary>
        private string GetTitleDisplayFormat(String str)
        {
            str = ReplaceQueryStringFieldValues(str);

            if (String.IsNullOrEmpty(str))
                return String.Empty;

            str = Regex.Replace(str, @"\[%(?<fieldName>[^%]+)%]", new MatchEvaluator(ReplaceFieldNameWithInternalName));
            return str;
        }

        /// <summary>
        /// Replaces [QueryString:name] tokens, matched case-insensitively, with that request
        /// parameter. For example, [querystring:id] with ?id=12 becomes 12, and a missing parameter
        /// becomes empty. Null input gives an empty string.
        /// </summary>
        private static String ReplaceQueryStringFieldValues(string str)
        {
            if (String.IsNullOrEmpty(str))
                return String.Empty;

            return Regex.Replace(str, @"\[QueryString:(?<value>[^]]+)]", new MatchEvaluator(ReplaceQueryString), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Needs a current HTTP request to read the query string.
        /// </summary>
        private static String ReplaceQueryString(Match m)
        {
            string value = m.Groups["value"].Value;
            string queryStringValue = HttpContext.Current.Request.QueryString[value];
            if (queryStringValue == null)
                return string.Empty;

            return queryStringValue;
        }

        /// <summary>
        /// Works on a clone; -1 in FirstDayOfWeek or FirstWeekOfYear means "use the current
        /// regional settings".
        /// </summary>
        private ViewConfig GetViewConfigWithFirstDayOfWeek(ViewConfig viewConfig)
        {
            ViewConfig ret = viewConfig.CloneConfig();
            if (ret.FirstDayOfWeek == -1)
                ret.FirstDayOfWeek = (int)SPContext.Current.RegionalSettings.FirstDayOfWeek;
            if (ret.FirstWeekOfYear == -1)
                ret.FirstWeekOfYear = SPContext.Current.RegionalSettings.FirstWeekOfYear;
            return ret;
        }

        /// <summary>
        /// Wraps the fragment in a root element so several GroupBy elements parse as one document,
        /// then collects the IDs of the FieldRef fields by internal name. Malformed XML or an
        /// unknown field stops the parse and returns what was collected so far.
        /// </summary>
        private static List<Guid> ToInitGroupBy(SPList list, String sourceString)
        {
            List<Guid> unselected = new List<Guid>();
            if (!String.IsNullOrEmpty(sourceString))
            {
                try
                {
                    sourceString = "<prirador>" + sourceString + "</prirador>";
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(sourceString);
                    foreach (XmlElement element in doc.GetElementsByTagName("GroupBy"))
                    {
                        foreach (XmlElement child in element.GetElementsByTagName("FieldRef"))
                        {
                            unselected.Add(list.Fields.GetFieldByInternalName(child.GetAttribute("Name")).Id);
                        }
                    }
                }
                catch
                {
                }
            }
            return unselected;
        }

        /// <summary>
        /// An empty ID means grouping by data source name, a pseudo-column with fixed names and
        /// Text type. A GUID that no longer exists in the list is reset to Guid.Empty.
        /// </summary>
        private void ToInitGroupBy(SPList list, GroupColumnInfo groupColumnInfo)
        {
            if (groupColumnInfo.ID == Guid.Empty)
            {
                groupColumnInfo.DisplayName = "__DataSourceName";
                groupColumnInfo.InternalName = "__DataSourceName";
                groupColumnInfo.Type = "Text";
                groupColumnInfo.SchemaXml = String.Empty;
                return;
            }
            try
            {
                SPField field = list.Fields[groupColumnInfo.ID];
                groupColumnInfo.DisplayName = field.Title;
                groupColumnInfo.InternalName = field.InternalName;
                groupColumnInfo.Type = FieldHelper.GetDisplayTypeName(field);
                groupColumnInfo.SchemaXml = field.SchemaXml;
            }
            catch (Exception ex)
            {
                groupColumnInfo.ID = Guid.Empty;
            }
        }

        /// <summary>
        /// Expects a field GUID string; empty input, a malformed GUID or a field not in the list
        /// all give an empty string.
        /// </summary>
        private String GetFieldInternalName(SPList list, String id)
        {
            if (String.IsNullOrEmpty(id))
                return String.Empty;
            try
            {
                return list.Fields[new Guid(id)].InternalName;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same contract as GetFieldInternalName, but returns FieldHelper's display type name.
        /// </summary>
        private String FieldIdToFieldType(SPList list, String id)
        {
            if (String.IsNullOrEmpty(id))
                return String.Empty;
            try
            {
                return FieldHelper.GetDisplayTypeName(list.Fields[new Guid(id)]);
            }
            catch (Exception ex)
            {
                return String.Empty;
            }
        }

        #region EditorParts, ToolParts, Filters

        /// <summary>
        /// Returns the custom property tool part before the standard one.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            List<ToolPart> ret = new List<ToolPart>();
            WebPartToolPart standardToolPart = new WebPartToolPart();
            CustomPropertyToolPart customToolPart = new CustomPropertyToolPart();
            ret.Add(customToolPart);
            ret.Add(standardToolPart);
            return ret.ToArray();
        }

        /// <summary>
        /// IDs are prefixed with this part's ID so the editors of several instances on a page do
        /// not collide. The data source editor starts expanded and the others start minimized.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> parts = new List<EditorPart>();

            DataSourceToolPart dataSourceEditor =
                new DataSourceToolPart(base.ID + "DataSource", "Data source");
            dataSourceEditor.CollapseState = PartChromeState.Normal;
            parts.Add(dataSourceEditor);

            ChartSettingsToolPart gantSettings =
                new ChartSettingsToolPart(base.ID + "ChartSettings", "Gantt settings");
            gantSettings.CollapseState = PartChromeState.Minimized;
            parts.Add(gantSettings);

            AboutToolPart aboutSettings = new AboutToolPart(base.ID + "About", "About");
            aboutSettings.CollapseState = PartChromeState.Minimized;
            parts.Add(aboutSettings);

            return new EditorPartCollection(parts);
        }

        #endregion

        #region IFilterConsumer

        /// <summary>
        /// Raised from PartCommunicationInit to tell the provider which fields can be filtered.
        /// </summary>
        public event FilterConsumerInitEventHandler FilterConsumerInit;

        /// <summary>
        /// Set by PartCommunicationConnect once a connection is made on the consumer interface;
        /// PartCommunicationInit raises its event only when this is set.
        /// </summary>
        private Boolean consumerFilterEstablished = false;

        private String FilterExpression
        {
            get { return m_filter; }
            set { m_filter = value; }
        }

        private Boolean FirstTimeLoad
        {
            get { return consumerFilterEstablished; }
            set { consumerFilterEstablished = value; }
        }

        /// <summary>
        /// The interface name registered here is the one PartCommunicationConnect and
        /// GetInitEventArgs compare against, so all three must stay identical. Connections run on
        /// the server only, matching CanRunAt.
        /// </summary>
        public override void EnsureInterfaces()
        {
            RegisterInterface("VGVWPFilterConsumerInterface", "IFilterConsumer",
               -1, ConnectionRunAt.Server, this, "", "Get Filters From",
               "Consumes a Filter from another Web Part.", true);
        }

        public override ConnectionRunAt CanRunAt()
        {
            return ConnectionRunAt.Server;
        }

        public override void PartCommunicationConnect(string interfaceName, Microsoft.SharePoint.WebPartPages.WebPart connectedPart,
            string connectedInterfaceName, ConnectionRunAt runAt)
        {
            if (interfaceName == "VGVWPFilterConsumerInterface")
            {
                consumerFilterEstablished = true;
            }
        }

        /// <summary>
        /// Sends the list's filterable field names and display names. Both come from the same
        /// sorted field list, so index i in each array refers to the same field. Nothing is raised
        /// before a connection exists or when nothing is subscribed.
        /// </summary>
        public override void PartCommunicationInit()
        {
            if (consumerFilterEstablished && FilterConsumerInit != null)
            {
                FilterConsumerInitEventArgs filterArgs = new FilterConsumerInitEventArgs();
                filterArgs.FieldList = GetFilterFieldsNames();
                filterArgs.FieldDisplayList = GetFilterFieldsDisplayNames();
                FilterConsumerInit(this, filterArgs);
            }
        }

        /// <summary>
        /// Values of the sorted field pairs; empty when no list is configured.
        /// </summary>
        private String[] GetFilterFieldsDisplayNames()
        {
            List<String> ret = new List<string>();
            if(List != null)
            {
                foreach(KeyValuePair<String, String> pair in FieldHelper.GetSortedFields(List))
                {
                    ret.Add(pair.Value);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Keys of the sorted field pairs, in the same order as the display names; empty when no
        /// list is configured.
        /// </summary>
        private String[] GetFilterFieldsNames()
        {
            List<String> ret = new List<string>();
            if (List != null)
            {
                foreach (KeyValuePair<String, String> pair in FieldHelper.GetSortedFields(List))
                {
                    ret.Add(pair.Key);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Supplies the same field lists on request, or null for any other interface name.
        /// </summary>
        public override InitEventArgs GetInitEventArgs(string interfaceName)
        {
            if (interfaceName == "VGVWPFilterConsumerInterface")
            {
                FilterConsumerInitEventArgs filterArgs = new FilterConsumerInitEventArgs();
                filterArgs.FieldList = GetFilterFieldsNames();
                filterArgs.FieldDisplayList = GetFilterFieldsDisplayNames();
                return filterArgs;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Clears both the current and the cached filter, so the next render sends no filter.
        /// </summary>
        public void ClearFilter(Object sender, EventArgs e)
        {
            FilterExpression = String.Empty;
            CachedFilter = string.Empty;
        }

        /// <summary>
        /// The provider sent no filter this time, so the filter cached in view state is reused.
        /// </summary>
        public void NoFilter(Object sender, EventArgs e)
        {
            FilterExpression = CachedFilter;
        }

        /// <summary>
        /// Stores the new expression and caches it in view state for later postbacks.
        /// </summary>
        public void SetFilter(Object sender, SetFilterEventArgs setFilterEventArgs)
        {
            FilterExpression = setFilterEventArgs.FilterExpression;
            CachedFilter = FilterExpression;
        }
        #endregion

        /// <summary>
        /// MatchEvaluator for GetTitleDisplayFormat. It trims the captured name, looks the field up
        /// in List and returns the token with the internal name and display type joined by ';#'.
        /// When the field is unknown it returns empty, so the token is dropped.
        /// </summary>
        private String ReplaceFieldNameWithInternalName(Match m)
        {
            string fieldName = m.Groups["fieldName"].Value.Trim();
            try
            {
                SPField field = List.Fields.GetField(fieldName);
                return String.Format("[%{0};#{1}%]", field.InternalName, FieldHelper.GetDisplayTypeName(field));
            }
            catch (Exception ex)
            {
            }

            return String.Empty;
        }



    }
}
