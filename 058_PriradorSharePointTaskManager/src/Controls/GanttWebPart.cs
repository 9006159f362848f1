/*
 * Hosts a Silverlight Gantt chart on a SharePoint page. The web part finds a task list from its
 * shared settings, turns the stored data source and view settings into list-specific values, and
 * writes a script call that creates the Silverlight control with all of it packed into init
 * parameters. Connected filter providers push parameter dictionaries into _receivedFilterData, and
 * CreateFilter turns them into a CAML condition while the chart markup is built. _List opens its
 * own SPSite and SPWeb on first use and caches the list in _list; Render closes them and clears
 * the cache after writing output. Design mode and the gallery preview show static markup instead
 * of the chart.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.WebPartPages.Communication;
using Microsoft.SharePoint.WebControls;
using System.Globalization;
using System.ComponentModel;
using Prirador.SharePoint.TaskManager.Controls.ToolParts;
using System.Diagnostics;
using System.Reflection;

namespace Prirador.SharePoint.TaskManager.Controls
{
    public class GanttWebPart : AjaxBasePart
    {
        /// <summary>
        /// Lazily resolves the configured task list. A non-empty ListName is parsed as a list Guid,
        /// otherwise the older ListId is used. Any failure, such as a missing site, a ListName that
        /// is not a Guid, or a deleted list, is swallowed: _list stays null and null is returned.
        /// Each later access then retries the lookup. Callers such as RenderSilverlightControl and
        /// GetParamNames test for null before use.
        /// </summary>
        private SPList _List
        {
            get
            {
                if (_list == null)
                    try
                    {
                        // WebPart may by on different sites then Task List, we need open SPWeb with 'current' user credentials 
                        using (var site = new SPSite(SiteName))
                        using (var web = site.OpenWeb())
                        {
                            // The using blocks dispose site and web, so the list is taken from
                            // listSite/listWeb instead. These are opened in the current request's zone
                            // and stay open as long as _list refers to them. Render closes them
                            // and clears _list.
                            var listSite = new SPSite(site.ID, SPContext.Current.Site.Zone);
                            // web.ID selects the same web inside the newly opened listSite, so the
                            // list belongs to objects that outlive the using blocks.
                            var listWeb = listSite.OpenWeb(web.ID);
                            _list = listWeb.Lists[string.IsNullOrEmpty(ListName) ? ListId : new Guid(ListName)];
                        }
                    }
                    catch (Exception)
                    {
                    }
                return _list;
            }
        }

        #region Webpart Params

        /// <summary>
        /// Each entry is one dictionary delivered by a connected provider through GetFilterData. A
        /// null dictionary is skipped by CreateFilter.
        /// </summary>
        protected Collection<IDictionary> _receivedFilterData = new Collection<IDictionary>();
        /// <summary>
        /// Holds every provider passed to SetConnectedFilterProvider, including a null one, because
        /// it is added before the null check.
        /// </summary>
        protected Collection<IWebPartParameters> _connectedFilterProviders = new Collection<IWebPartParameters>();

        /// <summary>
        /// Sets the defaults a new instance starts with. Stored shared personalization replaces
        /// DataSourceConfig and ViewConfig when the part is loaded from a page.
        /// </summary>
        public GanttWebPart()
        {
            // Default datasource config
            var defaultDSConfig = new DataSourceConfig
            {
                FrozenColumnCount = 0,
                //'Internal names of StartDate, EndDate, PercentCompleted fields'
                StartDateFieldName = "StartDate",
                EndDateFieldName = "DueDate",
                PercentCompletedFieldName = "PercentComplete",
                TaskNameFieldName = "Title",
                TaksDescriptionFieldName = "",
            };
            DataSourceConfig = defaultDSConfig;

            // Default viewconfig
            var defaultViewConfig = new ViewConfig
            {
                Width = "100%",
                Height = "500",
                SplitterPosition = 50,
                DefaultTimeScale = 2
            };
            ViewConfig = defaultViewConfig;
        }

        /// <summary>
        /// When nothing is stored, the getter falls back to the current web's URL and caches it.
        /// With no SPContext, or if reading the URL throws, it returns null, and the SPSite
        /// constructor in _List then fails, leaving the list unresolved.
        /// </summary>
        [WebBrowsable(false), WebPartStorage(Storage.Shared), Personalizable(true)]
        public string SiteName
        {
            get
            {
                if (string.IsNullOrEmpty(siteName))
                {
                    if (SPContext.Current != null)
                    {
                        try
                        {
                            siteName = SPContext.Current.Web.Url;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return siteName;
            }
            set { siteName = value; }
        }
        private string siteName = null;

        /// <summary>
        /// Still read by _List when ListName is empty, so parts saved before ListName existed keep
        /// finding their list.
        /// </summary>
        [WebBrowsable(false), WebPartStorage(Storage.Shared), Personalizable(true), Obsolete("Use ListName property")]
        public Guid ListId
        {
            get { return listId; }
            set { listId = value; }
        }
        private Guid listId;

        /// <summary>
        /// Holds a list Guid as text, not a list title, because _List passes it to the Guid
        /// constructor.
        /// </summary>
        [WebBrowsable(false), WebPartStorage(Storage.Shared), Personalizable(true)]
        public string ListName
        {
            get { return listName; }
            set { listName = value; }
        }
        private string listName;


        /// <summary>
        /// Stored as entered in the editor parts. PrepareDatasourceConfig builds a per-request copy
        /// with field ids resolved, so this stored value is not the form sent to the client.
        /// </summary>
        [WebBrowsable(false), WebPartStorage(Storage.Shared), Personalizable(true)]
        public DataSourceConfig DataSourceConfig
        {
            get { return dataSourceConfig; }
            set { dataSourceConfig = value; }
        }
        private DataSourceConfig dataSourceConfig;

        [WebBrowsable(false), WebPartStorage(Storage.Shared), Personalizable(true)]
        public ViewConfig ViewConfig
        {
            get { return viewConfig; }
            set { viewConfig = value; }
        }

        private ViewConfig viewConfig;

        /// <summary>
        /// Backing cache for _List. It is set only by the _List getter and cleared in Render.
        /// </summary>
        private SPList _list;

        /// <summary>
        /// Chooses one of three outputs: a design-mode banner, a preview image, or, if the license
        /// check passes, the Silverlight host and its startup script. The two early returns skip
        /// base.CreateChildControls.
        /// </summary>
        protected override void CreateChildControls()
        {
            var childControlsHolder = new PlaceHolder();
            Controls.Add(childControlsHolder);

            if (DesignMode)
            {
                var designModeDiv = new HtmlGenericControl("div")
                {
                    ID = "divDesignMode",
                    InnerHtml =
                        "<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>" +
                        "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                        "<table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>" +
                        string.Format("{0}", "Design Mode") + "</td></tr></table></blockquote></div></div>"
                };
                childControlsHolder.Controls.AddAt(0, designModeDiv);
                return;
            }

            // In the web part gallery preview the part has a WebPartPreview parent, and a static
            // image stands in for the chart.
            if (Parent is WebPartPreview) // show preview
            {
                var designModeDiv = new HtmlGenericControl("div")
                {
                    ID = "divDesignMode",
                    InnerHtml = string.Format(
                        @"<img alt='{0}' title='{0}' src='{1}' border='0' />",
                        "Prirador WebPart Preview",
                        ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/Prirador.WebPart.Preview.PNG"))
                };
                childControlsHolder.Controls.AddAt(0, designModeDiv);

                return;
            }

            var license = new VLicense();
            //CHECK LICENSE
            if (license.CheckLicense(childControlsHolder))
            {
                //render html
                RenderSilverlightScriptHost();
                // Must follow RenderSilverlightScriptHost, because RenderSilverlightControl finds
                // the host div through FindControl and writes nothing if it is absent.
                RenderSilverlightControl();
            }

            base.CreateChildControls();
        }

        /// <summary>
        /// Server ID of the host div. Its ClientID is the target element passed to createSL.
        /// </summary>
        const string SilverlightHost = "silverlightHost";
        const string strXapPathRel = "/_layouts/15/Prirador.SharePoint.TaskManager/Prirador.SharePoint.GanttView.xap";

        /// <summary>
        /// Adds the div that the Silverlight control is created in. It fills its container, and the
        /// real size comes from the width and height passed to createSL.
        /// </summary>
        void RenderSilverlightScriptHost()
        {
            var hostdiv = new HtmlGenericControl("div");
            hostdiv.ID = SilverlightHost;
            hostdiv.Style.Add(HtmlTextWriterStyle.Width, "100%");
            hostdiv.Style.Add(HtmlTextWriterStyle.Height, "100%");
            Controls.Add(hostdiv);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Design mode and preview render no chart, so the script includes are not registered, and
        /// base.OnPreRender is skipped as well.
        /// </summary>
        protected override void OnPreRender(System.EventArgs e)
        {
            if (DesignMode || Parent is WebPartPreview) return;

            RegisterSilverlightClientScript();

            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The list objects are closed only after the base render has written child controls,
            // since the startup script has already been built from _List by then.
            base.Render(writer);

            #region ChartDefaultersAndtryKillSharePoint
            //PROBLEM IS HERE!!!
            //WORKARROUND: 
            //code create SPWeb and SPSite objects, and they left open in sharepoint (probably leaked from HTTPContext)
            //SharePoint runtime collect all leaked objects and log warning into ULS log. this was look like that:
            //Info    SPWeb.Dispose() was never called for request id:GET:/Lists/Tasks/gantt_vs2010.aspx??. This is a bug that should be fixed in referring code. It has been automatically disposed. 
            //Info    SPSite.Dispose() was never called for request id:GET:/Lists/Tasks/gantt_vs2010.aspx??. This is a bug that should be fixed in referring code. It has been automatically disposed. 

            //after some time, SharePoint process fault (probably out of native objects)
            //Error   Management Error: The Web has a maximum of 36 object(s) of type 'DefinitionView (6160)'. Cannot create object 'GanttView'. 
            //Loosing all filters and sorting in task lists, GanttView don't work as well

            try
            {
                if (_list != null)
                {
                    // The site is reached through ParentWeb, so it is fetched before the web is
                    // closed.
                    var site = _list.ParentWeb.Site;
                    var web = _list.ParentWeb;
                    web.Close();
                    site.Close(); // x64 modifications
                }
            }
            catch
            {
            }
            finally
            {
                // Clearing the cache in finally means the next _List access in a later request
                // reopens fresh objects, even if closing threw.
                _list = null;
            }
            #endregion
        }

        /// <summary>
        /// The IsClientScriptIncludeRegistered checks stop a second Gantt part on the same page
        /// from emitting the same includes twice. Silverlight.js is registered first, followed by
        /// SpSilverlight.js.
        /// </summary>
        void RegisterSilverlightClientScript()
        {
            var spg = Page.ClientScript;
            if (!spg.IsClientScriptIncludeRegistered("sl_javascript"))
            {
                spg.RegisterClientScriptInclude(GetType(), "sl_javascript", "/_layouts/15/Prirador.SharePoint.TaskManager/Silverlight.js");
            }
            if (!spg.IsClientScriptIncludeRegistered("spsl_javascript"))
            {
                spg.RegisterClientScriptInclude(GetType(), "spsl_javascript", "/_layouts/15/Prirador.SharePoint.TaskManager/SpSilverlight.js");
            }
        }

        /// <summary>
        /// Builds the createSL call. When the list cannot be resolved, it writes a prompt with a
        /// link that opens the tool pane for this part instead.
        /// </summary>
        void RenderSilverlightControl()
        {
            HtmlGenericControl hostdiv = (HtmlGenericControl)FindControl(SilverlightHost);
            if (hostdiv != null)
            {
                if (_List == null)
                {
                    //Error
                    Controls.Add(new LiteralControl(
                        "<div class=\"UserGeneric\">To link to task list, " + "<a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + ID + "');\">open the tool pane</a> and then select list.<p/>" +
                        "</div>"));
                }
                else
                {
                    // Read before the config is prepared because PrepareDatasourceConfig receives
                    // whether a filter exists.
                    var filter = CreateFilter();
                    //default datasource
                    var dsConfig = PrepareDatasourceConfig(DataSourceConfig, !string.IsNullOrEmpty(filter));
                    //default viewconfig
                    var viewConfig = PrepareViewConfig(ViewConfig);

                    var lcid = GetUserLCID();

                    // Base64 text contains no commas or quotes, so the serialized XML cannot break
                    // the comma-separated initparams string or the single-quoted script arguments.
                    var dsconfigs = Convert.ToBase64String(Encoding.UTF8.GetBytes(dsConfig.Serialize()));
                    var viewconfigs =
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(viewConfig.Serialize()));
                    var filters = Convert.ToBase64String(Encoding.UTF8.GetBytes(filter));


                    //prepare gantt initparams
                    var parentWeb = _List.ParentWeb.Url;
                    var initparams = string.Format(
                        "siteurl={0},listurl={5},listid={1},isPriradorTaskList={4},lcid={2},configs={3},viewConfigs={6},filters={7}",
                        parentWeb, //0
                        _List.ID, //1
                        lcid, //2
                        dsconfigs, //3
                        PriradorTaskFields.IsPriradorTaskList(_List), //4,
                        parentWeb + "/" + _List.RootFolder.Url, //5
                        viewconfigs, //6
                        filters //7
                        );

                    // The file version is appended as a query string to the xap URL, so a new
                    // build gets a new URL and browsers do not keep serving a cached package.
                    var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    var assemblyVersion = fvi.FileVersion.ToString();

                    // Argument order is host element id, width, height, xap URL, then init params.
                    // Width and height fall back to 100% and 500 when the stored ViewConfig has
                    // none.
                    var script =
                        string.Format(
                            "<script type=\"text/javascript\">createSL('{4}', '{2}', '{3}', '{0}', '{1}');</script>",
                            strXapPathRel + "?" + assemblyVersion, //0
                            initparams,
                            ViewConfig.Width ?? "100%", //2
                            ViewConfig.Height ?? "500", //3
                            hostdiv.ClientID); //4

                    var slRenderNowScript = new LiteralControl(script);

                    Controls.Add(slRenderNowScript);
                }
            }
        }

        /// <summary>
        /// Builds one CAML condition from every received key/value pair. An empty value becomes
        /// IsNull and anything else becomes Eq, typed by the field's TypeAsString. Keys that are
        /// not fields of the list are dropped silently. With no usable pairs it returns an empty
        /// string, which RenderSilverlightControl still base64-encodes.
        /// </summary>
        private string CreateFilter()
        {
            var filterTempList = new Queue<string>();
            foreach (var data in _receivedFilterData)
            {
                if (data != null)
                {
                    foreach (string key in data.Keys)
                    {
                        if (data[key] != null)
                        {
                            var value = data[key].ToString();
                            try
                            {
                                var field = _List.Fields.GetField(key);
                                var type = field.TypeAsString;
                                // Date values are normalized by field type, then HTML-encoded so
                                // the value can sit inside the CAML XML.
                                var strValue = SPHttpUtility.HtmlEncode(FieldHelper.NormalizeDateValue(value, field.Type));

                                if (string.IsNullOrEmpty(strValue))
                                {
                                    filterTempList.Enqueue(string.Format(CultureInfo.InvariantCulture,
                                                                         "<IsNull><FieldRef Name=\"{0}\"></FieldRef></IsNull>",
                                                                         field.InternalName));
                                }
                                else
                                {
                                    filterTempList.Enqueue(string.Format(CultureInfo.InvariantCulture,
                                                                         "<Eq><FieldRef Name=\"{0}\"></FieldRef><Value Type=\"{1}\">{2}</Value></Eq>",
                                                                         field.InternalName, type, strValue));
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            if (filterTempList.Count == 0)
                return string.Empty;

            // Nests conditions as a right-leaning And chain. For A, B and C: count 3 appends
            // <And>A, count 2 appends <And>B, count 1 appends C alone, and two closers give
            // <And>A<And>BC</And></And>. A single condition is returned without any And.
            var sb = new StringBuilder();
            var sbClose = 0;
            while (filterTempList.Count > 0)
            {
                if (filterTempList.Count > 1)
                {
                    sb.Append("<And>");
                    sbClose++;
                }
                sb.Append(filterTempList.Dequeue());
            }
            for (var i = 0; i < sbClose; i++)
            {
                sb.Append("</And>");
            }


            return sb.ToString();
        }

        /// <summary>
        /// Prefers the user's own regional locale. If reading it throws, the web's language is used
        /// instead.
        /// </summary>
        private uint GetUserLCID()
        {
            try
            {
                return SPContext.Current.RegionalSettings.LocaleId;
            }
            catch (Exception)
            {
                return SPContext.Current.Web.Language;
            }
        }

        /// <summary>
        /// Prepare data source configuration
        /// </summary>
        /// <param name="dsConfig"></param>
        /// <returns></returns>
        private DataSourceConfig PrepareDatasourceConfig(DataSourceConfig dsConfig, bool hasFilters)
        {
            // Every change below is made to res. The only value taken from the stored dsConfig
            // afterwards is StartDateFieldName, read for the Duration column.
            var res = ObjectCloner.Clone(dsConfig);
            var list = _List;
            // The stored settings hold field ids as Guid strings. Each is replaced by the list's
            // internal name, or by an empty string when it is blank, not a Guid, or not on this
            // list.
            res.StartDateFieldName = GetDateInternalFieldName(list, res.StartDateFieldName);
            res.EndDateFieldName = GetDateInternalFieldName(list, res.EndDateFieldName);
            res.PercentCompletedFieldName = GetDateInternalFieldName(list, res.PercentCompletedFieldName);
            res.TaskNameFieldName = GetDateInternalFieldName(list, res.TaskNameFieldName);
            res.TaksDescriptionFieldName = GetDateInternalFieldName(list, res.TaksDescriptionFieldName);
            res.ParentTaskFieldName = GetDateInternalFieldName(list, res.ParentTaskFieldName);
            res.PredecessorTaskFieldName = GetDateInternalFieldName(list, res.PredecessorTaskFieldName);
            res.ResourceFieldName = GetDateInternalFieldName(list, res.ResourceFieldName);
            // Fills display name, internal name, type and schema for each configured grouping, or
            // resets its ID to Guid.Empty if the field is gone.
            GetGroupingField(list, res.GroupBy1);
            GetGroupingField(list, res.GroupBy2);

            foreach (var col in res.SelectedColumns)
            {
                try
                {
                    // Duration and WBS are computed pseudo-columns, not list fields, so they get
                    // bracketed token names and no schema. Duration is editable only when a start
                    // date field id is configured, and WBS is always read-only.
                    if (col.ID == PriradorTaskFields.DurationFieldId)
                    {
                        col.InternalName = "[Task.Duration]";
                        col.DisplayName = "Duration";
                        col.Type = "[Task.Duration]";
                        col.SchemaXml = string.Empty;
                        col.ReadOnlyField = string.IsNullOrEmpty(dsConfig.StartDateFieldName);
                        continue;
                    }
                    if (col.ID == PriradorTaskFields.WBSFieldId)
                    {
                        col.InternalName = "[Task.WBS]";
                        col.DisplayName = "WBS";
                        col.Type = "[Task.WBS]";
                        col.SchemaXml = string.Empty;
                        col.ReadOnlyField = true;
                        continue;
                    }

                    // Ordinary columns take all metadata from the list field. If the field no
                    // longer exists, the exception is swallowed and the column keeps its stored
                    // values.
                    var f = _List.Fields[col.ID];
                    col.InternalName = f.InternalName;
                    col.DisplayName = f.Title;
                    col.Type = FieldHelper.GetDisplayTypeName(f);
                    col.SchemaXml = f.SchemaXml;
                    col.ReadOnlyField = f.ReadOnlyField;
                }
                catch
                {
                }
            }

            //Views
            res.Views = new List<ViewInfo>();
            // The empty entry has an empty name and sorts ahead of every named view. Only visible,
            // editable, public views that need no client integration are offered.
            res.Views.Add(new ViewInfo { ID = Guid.Empty, Name = string.Empty });
            foreach (SPView view in _List.Views)
            {
                if (view.Hidden == false && view.RequiresClientIntegration == false && view.ReadOnlyView == false && view.PersonalView == false)
                {
                    res.Views.Add(new ViewInfo { ID = view.ID, Name = view.Title, Query = view.Query });
                }
            }
            res.Views.Sort(delegate(ViewInfo x, ViewInfo y) { return string.Compare(x.Name, y.Name); });

            //Permissions
            res.Permissions = 0;
            // Permissions is a bit mask: add = 1, edit = 2, delete = 4. A user who may add and
            // edit but not delete gets 3.
            if (_List.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                res.Permissions = res.Permissions | 1;
            if (_List.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                res.Permissions = res.Permissions | 2;
            if (_List.DoesUserHavePermissions(SPBasePermissions.DeleteListItems))
                res.Permissions = res.Permissions | 4;
            
            //NewForm
            res.NewFormSchema = string.Empty;
            // AddAll builds the schema with false as the second argument. AddTitle and
            // AddContentType build it with true, and only when FolderIsParentTask is set. Any
            // other combination leaves NewFormSchema empty.
            if (res.NewFormMode == NewFormModeType.AddAll)
            {
                res.NewFormSchema = FieldSchemaHelper.BuildFieldsXml(_List, false);
            }
            else if (res.NewFormMode == NewFormModeType.AddTitle && res.FolderIsParentTask)
            {
                res.NewFormSchema = FieldSchemaHelper.BuildFieldsXml(_List, true);
            }
            else if (res.NewFormMode == NewFormModeType.AddContentType && res.FolderIsParentTask)
            {
                res.NewFormSchema = FieldSchemaHelper.BuildFieldsXml(_List, true);
            }
            res.DefaultValues = PrepareDefaultValues(res.DefaultValues);

            //GET custom forms
            if (_List.Forms[PAGETYPE.PAGE_DISPLAYFORM] != null)
                res.DispFormUrl = _List.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
            // Form URLs are forced to start with a slash, so a value like
            // Lists/Tasks/DispForm.aspx becomes /Lists/Tasks/DispForm.aspx.
            if (res.DispFormUrl != null && !res.DispFormUrl.StartsWith("/")) res.DispFormUrl = "/" + res.DispFormUrl;
            if (_List.Forms[PAGETYPE.PAGE_EDITFORM] != null)
                res.EditFormUrl = _List.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl;
            if (res.EditFormUrl != null && !res.EditFormUrl.StartsWith("/")) res.EditFormUrl = "/" + res.EditFormUrl;
            if (_List.Forms[PAGETYPE.PAGE_NEWFORM] != null)
                res.NewFormUrl = _List.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl;
            if (res.NewFormUrl != null && !res.NewFormUrl.StartsWith("/")) res.NewFormUrl = "/" + res.NewFormUrl;

            if (res.ColorCodings != null)
            {
                foreach (var coding in res.ColorCodings)
                {
                    if (coding.Conditions != null)
                    {
                        foreach (var condition in coding.Conditions)
                        {
                            // The original id is kept because FieldName is overwritten next, and
                            // the type lookup still needs the id.
                            var tmpFN = condition.FieldName;

                            condition.FieldName = GetDateInternalFieldName(list, tmpFN);
                            condition.FieldType = GetDateInternalFieldType(list, tmpFN);
                        }
                    }
                }
            }

            // A stored view that no longer exists by id is looked up again by its stored name.
            if (!string.IsNullOrEmpty(res.ViewId))
            {
                ValidateView(list, res);
            }

            res.TaskIndexFieldName = PriradorTaskFields.EnsureTaskIndexField(list);


            return res;
        }

        /// <summary>
        /// The indexer result is unused. Only whether the Guid lookup throws matters. On failure,
        /// ViewId and ViewName are cleared first, so they stay empty unless a view with the saved
        /// name is found, in which case only ViewId is restored, in braced upper-case form.
        /// </summary>
        private static void ValidateView(SPList list, DataSourceConfig res)
        {
            try
            {
                var view = list.Views[new Guid(res.ViewId)];
            }
            catch (Exception)
            {
                //views has been deleted or recreated
                var viewname = res.ViewName;
                res.ViewId = string.Empty;
                res.ViewName = string.Empty;
                if (!string.IsNullOrEmpty(viewname))
                {
                    try
                    {
                        var view = list.Views[viewname];
                        res.ViewId = FieldHelper.ToBracedUpper(view.ID);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Input is one name=value pair per line. [QueryString:x] tokens are replaced first, then
        /// each field name is turned into its internal name. For example, Priority=[QueryString:p]
        /// with ?p=High gives Priority=High. Lines without '=' or naming an unknown field are
        /// dropped.
        /// </summary>
        private string PrepareDefaultValues(string dv)
        {
            dv = ReplaceQueryStringMetaToken(dv);

            // each field/item distinct by '\r\n' separator 
            if (string.IsNullOrEmpty(dv))
                return string.Empty;

            var sb = new StringBuilder();
            // Splitting on both CR and LF with RemoveEmptyEntries accepts Windows or Unix line
            // endings without producing blank entries.
            foreach (var ddv in dv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = ddv.IndexOf('=');
                if (index != -1)
                {
                    var fieldname = ddv.Substring(0, index);
                    var value = ddv.Substring(index + 1);
                    try
                    {
                        if (sb.Length > 0)
                            sb.AppendLine();

                        const string startword = "[ParentItem:";
                        // A value like [ParentItem:Start Date] has its field name swapped for that
                        // field's internal name, keeping the token form. If the referenced field
                        // is missing, the whole line is dropped by the catch.
                        if (value.StartsWith(startword, StringComparison.OrdinalIgnoreCase) && value.LastIndexOf(']') != -1)
                        {
                            var fn = value.Substring(startword.Length, value.LastIndexOf(']') - startword.Length);
                            value = string.Format("[ParentItem:{0}]", _List.Fields.GetField(fn).InternalName);
                        }

                        sb.AppendFormat("{0}={1}",
                                        _List.Fields.GetField(fieldname).InternalName,
                                        value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Replaces every [QueryString:name] token, in any letter case, with the current request's
        /// query-string value, or with nothing when that parameter is absent.
        /// </summary>
        private static string ReplaceQueryStringMetaToken(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            string res = System.Text.RegularExpressions.Regex.Replace(s, @"\[QueryString:(?<value>[^]]+)]",
                                                 QueryStringMetaTokenMatchEvaluator,
                                                 System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return res;
        }

        private static string QueryStringMetaTokenMatchEvaluator(System.Text.RegularExpressions.Match match)
        {
            var name = match.Groups["value"].Value;
            var res = HttpContext.Current.Request.QueryString[name];
            if (res == null)
                return string.Empty;
            return res;
        }

        /// <summary>
        /// Prepare routines for viewconfig
        /// </summary>
        /// <param name="viewConfig"></param>
        /// <returns></returns>
        private ViewConfig PrepareViewConfig(ViewConfig viewConfig)
        {
            // A value of -1 in FirstDayOfWeek or FirstWeekOfYear means use the current site's
            // regional settings. Other values are kept as stored.
            var res = ObjectCloner.Clone(viewConfig);

            if (res.FirstDayOfWeek == -1)
                res.FirstDayOfWeek = (int)SPContext.Current.RegionalSettings.FirstDayOfWeek;

            if (res.FirstWeekOfYear == -1)
                res.FirstWeekOfYear = (int)SPContext.Current.RegionalSettings.FirstWeekOfYear;

            return res;
        }

        /// <summary>
        /// Wraps the fragment in a single root element so several sibling nodes load as one XML
        /// document, then collects the field ids of every FieldRef inside GroupBy elements. Any
        /// parse or lookup failure returns whatever was collected before it.
        /// </summary>
        private static List<Guid> GetGroupingFields(SPList list, string schemaxml)
        {
            var res = new List<Guid>();
            if (!string.IsNullOrEmpty(schemaxml))
            {
                try
                {
                    schemaxml = "<prirador>" + schemaxml + "</prirador>";

                    var doc = new XmlDocument();
                    doc.LoadXml(schemaxml);
                    foreach (XmlElement e in doc.GetElementsByTagName("GroupBy"))
                    {
                        foreach (XmlElement fref in e.GetElementsByTagName("FieldRef"))
                        {
                            res.Add(list.Fields.GetFieldByInternalName(fref.GetAttribute("Name")).Id);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return res;
        }
        
        /// <summary>
        /// Fills the grouping column in place from the list field. An ID of Guid.Empty means no
        /// grouping. If the field no longer exists, the ID is reset to Guid.Empty so the client
        /// treats it as unset.
        /// </summary>
        private void GetGroupingField(SPList list, GroupColumnInfo col)
        {
            if (col.ID == Guid.Empty)
                return;

            try
            {
                var f = list.Fields[col.ID];
                col.DisplayName = f.Title;
                col.InternalName = f.InternalName;
                col.Type = FieldHelper.GetDisplayTypeName(f);
                col.SchemaXml = f.SchemaXml;
            }
            catch (Exception)
            {
                col.ID = Guid.Empty;
            }
        } 

        /// <summary>
        /// Converts a stored field id string to the field's internal name. Blank input, a malformed
        /// Guid or a field missing from the list all yield an empty string.
        /// </summary>
        private string GetDateInternalFieldName(SPList list, string fieldid)
        {
            if (string.IsNullOrEmpty(fieldid))
                return string.Empty;
            try
            {
                return list.Fields[new Guid(fieldid)].InternalName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup as GetDateInternalFieldName but returns FieldHelper's display type name,
        /// with the same empty-string results on failure.
        /// </summary>
        private string GetDateInternalFieldType(SPList list, string fieldid)
        {
            if (string.IsNullOrEmpty(fieldid))
                return string.Empty;
            try
            {
                return FieldHelper.GetDisplayTypeName(list.Fields[new Guid(fieldid)]);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The custom property tool part is added first, so it appears above the standard web part
        /// tool part.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            var toolparts = new List<ToolPart>();
            var wptp = new WebPartToolPart();
            var customProperties = new CustomPropertyToolPart();
            toolparts.Add(customProperties);
            toolparts.Add(wptp);

            return toolparts.ToArray();
        }

        #endregion

        #region EditorParts

        /// <summary>
        /// Each editor ID is prefixed with this part's ID, keeping editors distinct when several
        /// Gantt parts share a page. Data source opens expanded, and the others open minimized.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            var editorParts = new List<EditorPart>();
            //"Data source" customize edit control
            var dataSourceEditor = new DataSourceToolPart(ID + "DataSource", "Data source")
                                        {
                                            CollapseState = PartChromeState.Normal
                                        };
            editorParts.Add(dataSourceEditor);

            //"Chart settings" Days,Months
            var chartSettingsEditor = new ChartToolPart(ID + "ChartSettings", "Gantt settings")
                                          {
                                              CollapseState = PartChromeState.Minimized
                                          };
            editorParts.Add(chartSettingsEditor);

            //"About..." dialog
            var aboutwindow = new AboutToolPart(ID + "About", "About")
                                  {
                                      CollapseState = PartChromeState.Minimized
                                  };
            editorParts.Add(aboutwindow);

            return new EditorPartCollection(editorParts);
        }
        #endregion

        public event FilterConsumerInitEventHandler FilterConsumerInit;

        private string errorMessages = string.Empty;
        private bool hasErrors = false;

        private string ErrorMessages
        {
            get { return errorMessages; }
            set { errorMessages = value; }
        }

        private bool HasErrors
        {
            get { return hasErrors; }
            set { hasErrors = value; }
        }


        /// <summary>
        /// Kept in ViewState, so the value round-trips with page postbacks.
        /// </summary>
        public string CachedFilter
        {
            get { return (string)ViewState["CachedFilter"]; }
            set { ViewState["CachedFilter"] = value; }
        }

        /// <summary>
        /// Accepts any number of filter providers. Each is given a schema built from the list's
        /// fields and asked to send its values to GetFilterData.
        /// </summary>
        [ConnectionConsumer("Get Filters From", "VGVWPFilterConsumerInterface", typeof(DataFormConsumerConnectionPoint), AllowsMultipleConnections = true)]
        public void SetConnectedFilterProvider(IWebPartParameters provider)
        {
            _connectedFilterProviders.Add(provider);
            if (provider != null)
            {
                // If the list cannot be resolved, both name arrays are empty and the provider
                // receives an empty schema.
                provider.SetConsumerSchema(BuildParams(GetParamNames(), GetParamFriendlyNames()));
                provider.GetParametersData(GetFilterData);
            }
        }

        /// <summary>
        /// Only collects the values. They are turned into CAML later by CreateFilter, which sees
        /// only dictionaries that have arrived by the time RenderSilverlightControl runs.
        /// </summary>
        public void GetFilterData(IDictionary parametersData)
        {
            _receivedFilterData.Add(parametersData);
        }


        /// <summary>
        /// Build a property collection of paremeters. These can either come
        /// from the incoming dynamically-attached connections, or directly
        /// from a DFWEbpart or AMLWebpart. This method is used by consumers 
        /// when they prepare list of available parameter names that can be used
        /// to configure filter
        /// </summary>
        /// <param name="paramNames">List of parameter names</param>
        /// <param name="paramFriendlyNames">List of parameter friendly names</param>
        /// <returns></returns>
        private static PropertyDescriptorCollection BuildParams(string[] paramNames, string[] paramFriendlyNames)
        {
            // Creates a throwaway DataTable with one column per parameter so TypeDescriptor can
            // produce a property descriptor for each name from a row view. The row is then
            // cleared, and each descriptor is wrapped with its friendly name, or with null when
            // the friendly-name array is shorter.
            DataTable table = null;
            PropertyDescriptorCollection returnCollection = new PropertyDescriptorCollection(null);
            PropertyDescriptorCollection propertyDescriptors = new PropertyDescriptorCollection(null);

            table = new DataTable();
            table.Locale = System.Globalization.CultureInfo.InvariantCulture;

            if (paramNames != null && paramNames.Length > 0)
            {
                for (int i = 0; i < paramNames.Length; i++)
                {
                    DataColumn dataColumn = new DataColumn();
                    dataColumn.ColumnName = paramNames[i];
                    table.Columns.Add(dataColumn);
                }
                DataRow tableRow = table.NewRow();
                table.Rows.Add(tableRow);

                // Descriptors come from the first row's view, so index i matches column i, which
                // matches paramNames[i].
                propertyDescriptors = TypeDescriptor.GetProperties(table.DefaultView[0]);

                table.Clear();

                for (int i = 0; i < paramNames.Length; i++)
                {
                    string friendlyName = null;

                    if ((paramFriendlyNames != null) && (i < paramFriendlyNames.Length))
                    {
                        friendlyName = paramFriendlyNames[i];
                    }

                    SpecialPropDescriptor fp = new SpecialPropDescriptor(propertyDescriptors[i], friendlyName);
                    returnCollection.Add(fp);
                }
            }
            return returnCollection;
        }

        /// <summary>
        /// Walks the same sorted field sequence as GetParamNames, taking the value side.
        /// BuildParams pairs the two arrays by index, so both must keep the same order.
        /// </summary>
        string[] GetParamFriendlyNames()
        {
            List<string> friendlyNames = new List<string>();
            if (_List != null)
            {
                foreach (var kvp in FieldHelper.GetSortedFields(_List))
                {
                    friendlyNames.Add(kvp.Value);
                }
            }
            return friendlyNames.ToArray();
        }

        /// <summary>
        /// Takes the key side of FieldHelper.GetSortedFields. These names become the schema columns
        /// a provider maps to, and they are the keys CreateFilter later passes to Fields.GetField.
        /// </summary>
        string[] GetParamNames()
        {
            List<string> paramNames = new List<string>();
            if (_List != null)
            {
                foreach (var kvp in FieldHelper.GetSortedFields(_List))
                {
                    paramNames.Add(kvp.Key);
                }
            }
            return paramNames.ToArray();
        }

    }
}
