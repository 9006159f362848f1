/*
 * Edits a chart's settings and its ordered list of data series, each drawn from a SharePoint list,
 * a SQL Server table or view, or an XML file. On the first load it fills the fixed dropdowns,
 * copies chart settings from Properties into the controls and builds DataSourceTable from
 * Properties["DataSources"]; the table then lives in view state across postbacks. Handlers wired
 * in OnInit cascade choices (web, list, fields; server, database, table, columns), open a row in
 * the editor from its JSON Params and write the form back on save. BuildChartOptions and
 * ValidateAxisBounds let the host read and check chart-level settings, while SaveViewState and
 * LoadViewState keep SQL passwords out of view state.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Chart
{
    public class DataSourceTTemplate : UserControl
    {
        /// <summary>
        /// ASP.NET assigns each of these protected fields the child control whose ID matches the
        /// field name when the control tree is built. This class never creates them, so renaming a
        /// child control also means renaming its field, or the handlers wired in OnInit will fail.
        /// </summary>
        protected UpdatePanel upChartType;
        protected Literal ltChartType;
        protected DropDownList ddlChartType;
        protected CheckBox cbEnableChartPrinting;
        protected CheckBox cbEnableChartExporting;
        protected CheckBox cbEnableChartZoom;
        protected CheckBox cbDrawStackedChart;
        protected CheckBox cbFillToZero;
        protected Panel pnPieChartProps;
        protected Literal ltPieChartDiameter;
        protected TextBox tbPieChartDiameter;
        protected Literal ltPieChartSliceMargin;
        protected TextBox tbPieChartSliceMargin;
        protected Panel pnBarChartProps;
        protected Literal ltBarChartOrientation;
        protected DropDownList ddlBarChartOrientation;
        protected CheckBox cbShowValuesOnChart;
        /// <summary>
        /// Each collapsible section uses four controls. The clickable div receives the client-side
        /// toggle in _UITranslate, the image shows the plus or minus icon, the literal holds the
        /// localized caption and the panel is the body whose display style is switched.
        /// </summary>
        protected HtmlGenericControl divExpGridProp;
        protected Image imExpGridProp;
        protected Literal ltExpGridProp;
        protected Panel pnExpGridProp;
        protected UpdatePanel upGridProperties;
        protected ColorPicker cpChartBgColor;
        protected CheckBox cbDrawGridLines;
        protected ColorPicker cpGridLinesColor;
        protected Literal ltGridLineWidth;
        protected TextBox tbGridLineWidth;
        protected ColorPicker cpGridBorderColor;
        protected Literal ltGridBorderWidth;
        protected TextBox tbGridBorderWidth;
        protected HtmlGenericControl divExpAxesProp;
        protected Image imExpAxesProp;
        protected Literal ltExpAxesProp;
        protected Panel pnExpAxesProp;
        protected UpdatePanel upAxesProperties;
        protected HtmlGenericControl divExpFontProp;
        protected Image imExpFontProp;
        protected Literal ltExpFontProp;
        protected Panel pnExpFontProp;
        protected UpdatePanel upExpFontProp;
        protected CheckBox cbShowXAxisLabels;
        protected CheckBox cbShowYAxisLabels;
        protected HtmlGenericControl lgXAxisCommonProps;
        protected HtmlGenericControl lgYAxisCommonProps;
        protected CheckBox cbYAxisAutoscale;
        protected Panel pnYAxisBounds;
        protected Literal ltYAxisMin;
        protected TextBox tbYAxisMin;
        protected Literal ltYAxisMax;
        protected TextBox tbYAxisMax;
        protected CheckBox cbShowChartTitle;
        protected CheckBox cbDrawGridShadow;
        protected Literal ltChartTitleText;
        protected TextBox tbChartTitleText;
        protected Literal ltChartTitlePosition;
        protected DropDownList ddlChartTitlePosition;
        protected CheckBox cbShowChartLegend;
        protected Literal ltChartLegendPosition;
        protected DropDownList ddlChartLegendPosition;
        protected UpdatePanel upSources;
        protected HtmlGenericControl lgDataSourcesList;
        protected DataGrid dgSources;
        protected LinkButton lbCreateNewDS;
        protected UpdatePanel upConfig;
        protected Panel pnDataSourceConfig;
        protected Literal ltDataSourceName;
        protected TextBox tbDataSourceName;
        protected RequiredFieldValidator rfvDataSourceName;
        /// <summary>
        /// The checked state is written twice by _SaveDataSource: into the AllowShow column and
        /// into the DataSourceShowOnChart parameter. _FillDataSources reads AllowShow back from
        /// that parameter when it rebuilds rows from Properties, so both must stay in step.
        /// </summary>
        protected CheckBox cbShowOnChart;
        protected HtmlGenericControl lgDataSourceType;
        protected RadioButtonList rblDataSourceType;
        protected Panel pnSPListDS;
        protected HtmlGenericControl lgSPListDS;
        protected Literal ltSelectWeb;
        protected DropDownList ddlSelectWeb;
        protected Literal ltSelectList;
        protected DropDownList ddlSelectList;
        protected Literal ltListDSFilterOptions;
        protected RadioButtonList rblListDSFilterOptions;
        protected Literal ltListDSSelectView;
        protected DropDownList ddlListDSSelectView;
        protected Panel pnSQLDS;
        protected Panel pnXmlDS;
        protected Panel pnExternalDS;
        protected HtmlGenericControl lgXAxis;
        protected Literal ltSelectXAxis;
        protected DropDownList ddlSelectXAxis;
        protected Literal ltXAxisLabelDropDown;
        protected DropDownList ddlXAxisLabels;
        protected Literal ltXAxisLabelTextBox;
        protected TextBox tbXAxisLabels;
        protected RequiredFieldValidator rfvSelectXAxis;
        protected CheckBox cbXAxisAutoscale;
        protected Label lbXAxisMinValueError;
        protected Label lbXAxisMaxValueError;
        protected Label lbYAxisMinValueError;
        protected Label lbYAxisMaxValueError;
        protected Panel pnXAxisBounds;
        protected Literal ltXAxisMin;
        protected TextBox tbXAxisMin;
        protected Literal ltXAxisMax;
        protected TextBox tbXAxisMax;
        protected Literal ltXAxisLabel;
        protected TextBox tbXAxisLabel;
        protected ColorPicker cpXAxisColor;
        protected HtmlGenericControl lgYAxis;
        protected Literal ltSelectYAxis;
        protected Panel pnYAxisProps;
        protected DropDownList ddlSelectYAxis;
        protected RequiredFieldValidator rfvSelectYAxis;
        protected Literal ltYAxisLabel;
        protected TextBox tbYAxisLabel;
        protected CheckBox cbHighlightDataPoints;
        /// <summary>
        /// This panel's visibility decides whether _SaveDataSource stores XAxisDateAggregationUnit.
        /// For that reason each handler that changes the X axis field or type also shows the panel
        /// for a datetime axis and hides it otherwise.
        /// </summary>
        protected Panel pnListDSDateAggregationUnit;
        protected Literal ltListDSDateAggregationUnit;
        protected DropDownList ddlListDSDateAggregationUnit;
        protected ColorPicker cpYAxisColor;
        protected Literal ltYGroupingOptions;
        protected DropDownList ddlYGroupingOptions;
        protected ColorPicker cpChartColor;
        protected Button btnSave;
        protected Button btnCancel;
        protected Panel pnMarkerType;
        protected CheckBox cbShowMarkers;
        protected Literal ltMarkerType;
        protected DropDownList ddlMarkerType;
        protected Literal ltChartWidth;
        protected TextBox tbChartWidth;
        protected Literal ltChartHeight;
        protected TextBox tbChartHeight;
        protected Literal ltBarWidth;
        protected TextBox tbBarWidth;
        protected Literal ltBarPadding;
        protected TextBox tbBarPadding;
        protected Literal ltBarMargin;
        protected TextBox tbBarMargin;
        protected Literal ltSQLServerName;
        protected TextBox tbSQLServerName;
        protected Literal ltSQLUserName;
        protected TextBox tbSQLUserName;
        protected Literal ltSQLPassword;
        protected TextBox tbSQLPassword;
        protected Button btnBrowse;
        /// <summary>
        /// Only _FillDatabases writes connection errors here, and it clears the text at the start
        /// of each call. Table and column queries log their failures without showing them.
        /// </summary>
        protected Label lblError;
        protected Literal ltSQLDbName;
        protected DropDownList ddlSQLDbName;
        protected Literal ltSQLTableName;
        protected DropDownList ddlSQLTableName;
        protected CheckBox cbSQLUseTrustedConnection;
        protected RequiredFieldValidator rfvSQLServerName;
        protected HtmlGenericControl lgSQLDS;
        protected Literal ltSQLWhereClause;
        protected TextBox tbSQLWhereClause;
        protected HtmlGenericControl lgXmlDS;
        protected Literal ltXmlFilePath;
        protected TextBox tbXmlFilePath;
        protected RequiredFieldValidator rfvXmlFilePath;
        protected Literal ltXmlNamespaces;
        protected TextBox tbXmlNamespaces;
        protected Literal ltXmlDataRecordsPath;
        protected TextBox tbXmlDataRecordsPath;
        protected RequiredFieldValidator rfvXmlDataRecordsPath;
        protected Panel pnXAxisDropDown;
        protected Panel pnXAxisTextBox;
        protected TextBox tbSelectXAxis;
        protected RequiredFieldValidator rfvSelectXAxisTB;
        protected Literal ltXAxisType;
        protected RadioButtonList rblXAxisType;
        protected Panel pnYAxisDropDown;
        protected Panel pnYAxisTextBox;
        protected TextBox tbSelectYAxis;
        protected RequiredFieldValidator rfvSelectYAxisTB;
        protected TextEditorControl tecHCCS;
        protected HtmlGenericControl divExpAdvChProp;
        protected Image imExpAdvChProp;
        protected Literal ltExpAdvChProp;
        protected Panel pnAdvChOptions;
        /// <summary>
        /// fscXAxis, fscYAxis, fscTitle, fscLegend and fscTooltip hold chart-wide font settings
        /// that BuildChartOptions reads and _FillChartProperties restores. fscDataLabels is per
        /// data source: its values go into each source's Params, and the editor resets it whenever
        /// a source is opened or created.
        /// </summary>
        protected FontSettingsControl fscXAxis;
        protected FontSettingsControl fscYAxis;
        protected FontSettingsControl fscTitle;
        protected FontSettingsControl fscLegend;
        protected FontSettingsControl fscDataLabels;
        protected FontSettingsControl fscTooltip;

        /// <summary>
        /// Input settings supplied by the host. _FillChartProperties reads the chart keys,
        /// _FillDataSources(false) reads the DataSourceConfig under "DataSources", and
        /// LoadViewState falls back to that config for SQL passwords, so the dictionary must be
        /// filled before view state loads. This control only reads it; edits land in the controls
        /// and in DataSourceTable.
        /// </summary>
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// Kept in view state. A missing entry reads as false, so OnLoad's one-time initialization
        /// runs on the first request and is skipped for as long as the view state lasts.
        /// </summary>
        bool _isDataBind {
            get
            {
                return (ViewState["Chart_DSTT_IsBound"] != null && (bool)ViewState["Chart_DSTT_IsBound"]);
            }
            set
            {
                ViewState["Chart_DSTT_IsBound"] = value;
            }
        }

        /// <summary>
        /// The editable list of data sources, one row per series, kept in view state. Weight is the
        /// 1-based display order that Up, Down and Delete keep contiguous, Type holds a
        /// DataSourceType name and Params a JSON object of string settings. The getter hands out
        /// the stored table itself, so in-place row edits persist. When nothing is stored, it
        /// builds a fresh empty table that is not kept until it is assigned through the setter.
        /// </summary>
        internal DataTable DataSourceTable
        {
            get
            {
                if (ViewState["DataSources"] != null)
                    return (DataTable)ViewState["DataSources"];
                else
                {
                    // The same column list is built in _FillDataSources. Both must stay identical,
                    // because every method that indexes rows by column name may be working on
                    // either table.
                    DataTable dt = new DataTable();
                    dt.Columns.Add(new DataColumn("ID", typeof(Guid)));
                    dt.Columns.Add(new DataColumn("Weight", typeof(int)));
                    dt.Columns.Add(new DataColumn("Name", typeof(string)));
                    dt.Columns.Add(new DataColumn("Type", typeof(string)));
                    dt.Columns.Add(new DataColumn("ChartColor", typeof(string)));
                    dt.Columns.Add(new DataColumn("AllowShow", typeof(bool)));
                    dt.Columns.Add(new DataColumn("Params", typeof(string)));
                    return dt;
                }
            }
            set
            {
                ViewState["DataSources"] = value;
            }
        }

        /// <summary>
        /// Editor mode marker. It is null while the editor is closed, the string of Guid.Empty
        /// while a new source is being created, and otherwise the ID of the row being edited.
        /// _SaveDataSource, _GetXAxisType() and the password fallback in LoadViewState all branch
        /// on it.
        /// </summary>
        string _currentEditingDSId
        {
            get
            {
                if (ViewState["CurrentEditingDSId"] != null)
                    return ViewState["CurrentEditingDSId"].ToString();
                else
                    return null;
            }
            set
            {
                ViewState["CurrentEditingDSId"] = value;
            }
        }

        /// <summary>
        /// The SQL passwords, the one typed in the form and those in the data sources' parameters, are not
        /// written into the page's view state: they are held in the server's cache, under a key kept in the
        /// view state, until the next postback (30 minutes at most). If the cache has lost them, the data
        /// sources take their stored passwords again.
        /// </summary>
        protected override object SaveViewState()
        {
            // The form's password goes under the fixed key "__SqlPassword". That key cannot
            // collide with the Guid strings used for data source rows.
            var passwords = new Dictionary<string, string>();
            passwords["__SqlPassword"] = (string)ViewState["__SqlPassword"];
            // The password is removed before base.SaveViewState serializes the bag, so the typed
            // password is not part of the rendered view state. LoadViewState puts it back from the
            // cache.
            ViewState.Remove("__SqlPassword");
            var serializer = new JavaScriptSerializer();
            foreach (DataRow dr in DataSourceTable.Rows)
            {
                // The text test skips deserializing rows whose Params carry no password. That
                // includes rows whose Params text is empty, as when the column holds DBNull.
                Dictionary<string, string> props = dr["Params"].ToString().Contains("\"SQLPassword\"") ? serializer.Deserialize<Dictionary<string, string>>(dr["Params"].ToString()) : null;
                if (props == null || !props.ContainsKey("SQLPassword"))
                    continue;
                // The password moves into the cache dictionary under the row's ID string, and the
                // row's JSON is rewritten without it. The live row also lacks it for the rest of
                // this request.
                passwords[dr["ID"].ToString()] = props["SQLPassword"];
                props.Remove("SQLPassword");
                dr["Params"] = serializer.Serialize(props);
            }
            DataSourceTable.AcceptChanges();
            // The cache key is created once and then travels in view state. Each later save
            // therefore replaces the same cache entry instead of adding a new one.
            if (ViewState["__SqlPasswords"] == null)
                ViewState["__SqlPasswords"] = Guid.NewGuid().ToString();
            // Insert overwrites any entry under the key, and the 30-minute sliding expiration
            // restarts at each save. An open editor keeps its passwords as long as postbacks
            // arrive at least that often.
            HttpRuntime.Cache.Insert((string)ViewState["__SqlPasswords"], passwords, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
            return base.SaveViewState();
        }

        protected override void LoadViewState(object savedState)
        {
            // The base call must come first: the cache key and DataSourceTable can only be read
            // after the saved state is restored.
            base.LoadViewState(savedState);
            // The as-cast yields null when the key is absent or the cache entry has expired or
            // been evicted. Either case leads to the fallback below.
            var passwords = ViewState["__SqlPasswords"] == null ? null : HttpRuntime.Cache[(string)ViewState["__SqlPasswords"]] as Dictionary<string, string>;
            if (passwords == null)
            {
                passwords = new Dictionary<string, string>();
                // In the fallback, passwords come from the saved configuration in Properties,
                // keyed by source ID. Sources added since that configuration was saved get no
                // password back, and edited ones get the value stored there.
                if (Properties.ContainsKey("DataSources") && Properties["DataSources"] != null)
                    foreach (DataSourceSetting ds in ((DataSourceConfig)Properties["DataSources"]).DataSources)
                        if (ds.DataSourceParams != null && ds.DataSourceParams.ContainsKey("SQLPassword"))
                            passwords[ds.ID.ToString()] = ds.DataSourceParams["SQLPassword"];
                // The form's password is taken from the source open in the editor. In create mode
                // the Guid.Empty string matches no source, so nothing is restored.
                if (_currentEditingDSId != null && passwords.ContainsKey(_currentEditingDSId))
                    passwords["__SqlPassword"] = passwords[_currentEditingDSId];
            }
            if (passwords.ContainsKey("__SqlPassword"))
                ViewState["__SqlPassword"] = passwords["__SqlPassword"];
            var serializer = new JavaScriptSerializer();
            // Only rows with an entry are touched. Each one gets SQLPassword put back into its
            // Params JSON, so editing and saving see the full parameters again.
            foreach (DataRow dr in DataSourceTable.Rows)
            {
                if (!passwords.ContainsKey(dr["ID"].ToString()))
                    continue;
                Dictionary<string, string> props = serializer.Deserialize<Dictionary<string, string>>(dr["Params"].ToString());
                props["SQLPassword"] = passwords[dr["ID"].ToString()];
                dr["Params"] = serializer.Serialize(props);
            }
            DataSourceTable.AcceptChanges();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs only on the first request for this control. The fixed dropdown items must exist
            // before _FillChartProperties selects stored values among them, because setting
            // SelectedValue to a value missing from a filled list throws. Later postbacks rely on
            // view state instead.
            if (!_isDataBind)
            {
                UIPrepareChartTypeProperies();
                _FillChartProperties();
                _FillDataSources(false);

                _isDataBind = true;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Handlers are attached on every request because delegates are not kept in view state.
            // Attaching them in Init makes them ready before the change and click events that
            // ASP.NET raises after Load.
            dgSources.ItemCommand += new DataGridCommandEventHandler(dgSources_ItemCommand);
            lbCreateNewDS.Click += new EventHandler(lbCreateNewDS_Click);
            ddlSelectWeb.SelectedIndexChanged += new EventHandler(ddlSelectWeb_SelectedIndexChanged);
            ddlSelectList.SelectedIndexChanged += new EventHandler(ddlSelectList_SelectedIndexChanged);
            btnSave.Click += new EventHandler(btnSave_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            rblDataSourceType.SelectedIndexChanged += new EventHandler(rblDataSourceType_SelectedIndexChanged);
            cbXAxisAutoscale.CheckedChanged += new EventHandler(cbXAxisAutoscale_CheckedChanged);
            cbYAxisAutoscale.CheckedChanged += new EventHandler(cbYAxisAutoscale_CheckedChanged);
            rblListDSFilterOptions.SelectedIndexChanged += new EventHandler(rblListDSFilterOptions_SelectedIndexChanged);
            ddlListDSDateAggregationUnit.SelectedIndexChanged += new EventHandler(ddlListDSDateAggregationUnit_SelectedIndexChanged);
            ddlSelectXAxis.SelectedIndexChanged += new EventHandler(ddlSelectXAxis_SelectedIndexChanged);
            ddlChartType.SelectedIndexChanged += new EventHandler(ddlChartType_SelectedIndexChanged);
            cbSQLUseTrustedConnection.CheckedChanged += new EventHandler(OnTrustedConnectionOptionChanged);
            btnBrowse.Click += new EventHandler(OnBrowseClick);
            ddlSQLDbName.SelectedIndexChanged += new EventHandler(OnSQLDatabaseNameChanged);
            ddlSQLTableName.SelectedIndexChanged += new EventHandler(OnSQLTableNameChanged);
            rblXAxisType.SelectedIndexChanged += new EventHandler(rblXAxisType_SelectedIndexChanged);

            // Captions for the font editors come from localized resources. The title, axis, legend
            // and data-label editors show text-position inputs. The data-label editor hides its
            // color input because _SaveDataSource keeps only size and position for data labels,
            // and the tooltip editor gets no position captions.
            fscTitle.FontSizeTitle = ChartHelper.GetLocalizedString("TitleFontSize");
            fscTitle.ControlTitle = ChartHelper.GetLocalizedString("TitleFontSettings");
            fscTitle.ColorTitle = ChartHelper.GetLocalizedString("TitleFontColor");
            fscTitle.TextPositionTitle = ChartHelper.GetLocalizedString("TitleTextPosition");
            fscTitle.TextPositionXTitle = ChartHelper.GetLocalizedString("TextPositionX");
            fscTitle.TextPositionYTitle = ChartHelper.GetLocalizedString("TextPositionY");
            fscTitle.TextPositionVisible = true;

            fscXAxis.FontSizeTitle = ChartHelper.GetLocalizedString("FontSize");
            fscXAxis.ControlTitle = ChartHelper.GetLocalizedString("AxisFontSettings");
            fscXAxis.TextPositionTitle = ChartHelper.GetLocalizedString("AxisLabelsPosition");
            fscXAxis.ColorTitle = ChartHelper.GetLocalizedString("FontColor");
            fscXAxis.TextPositionXTitle = ChartHelper.GetLocalizedString("TextPositionX");
            fscXAxis.TextPositionYTitle = ChartHelper.GetLocalizedString("TextPositionY");
            fscXAxis.TextPositionVisible = true;

            fscYAxis.FontSizeTitle = ChartHelper.GetLocalizedString("FontSize");
            fscYAxis.ControlTitle = ChartHelper.GetLocalizedString("AxisFontSettings");
            fscYAxis.ColorTitle = ChartHelper.GetLocalizedString("FontColor");
            fscYAxis.TextPositionTitle = ChartHelper.GetLocalizedString("AxisLabelsPosition");
            fscYAxis.TextPositionXTitle = ChartHelper.GetLocalizedString("TextPositionX");
            fscYAxis.TextPositionYTitle = ChartHelper.GetLocalizedString("TextPositionY");
            fscYAxis.TextPositionVisible = true;

            fscLegend.FontSizeTitle = ChartHelper.GetLocalizedString("LegendFontSize");
            fscLegend.ControlTitle = ChartHelper.GetLocalizedString("ChartLegendFontSettings");
            fscLegend.ColorTitle = ChartHelper.GetLocalizedString("LegendFontColor");
            fscLegend.TextPositionTitle = ChartHelper.GetLocalizedString("LegendPosition");
            fscLegend.TextPositionXTitle = ChartHelper.GetLocalizedString("TextPositionX");
            fscLegend.TextPositionYTitle = ChartHelper.GetLocalizedString("TextPositionY");
            fscLegend.TextPositionVisible = true;

            fscDataLabels.FontSizeTitle = ChartHelper.GetLocalizedString("DataLabelsFontSize");
            fscDataLabels.ControlTitle = ChartHelper.GetLocalizedString("DataLabelsFontSettings");
            fscDataLabels.ColorTitle = ChartHelper.GetLocalizedString("DataLabelsFontColor");
            fscDataLabels.TextPositionTitle = ChartHelper.GetLocalizedString("DataLabelsPosition");
            fscDataLabels.TextPositionXTitle = ChartHelper.GetLocalizedString("TextPositionX");
            fscDataLabels.TextPositionYTitle = ChartHelper.GetLocalizedString("TextPositionY");
            fscDataLabels.FontColorVisible = false;
            fscDataLabels.TextPositionVisible = true;

            fscTooltip.FontSizeTitle = ChartHelper.GetLocalizedString("TooltipFontSize");
            fscTooltip.ControlTitle = ChartHelper.GetLocalizedString("TooltipFontSettings");
            fscTooltip.ColorTitle = ChartHelper.GetLocalizedString("TooltipFontColor");
        }

        /// <summary>
        /// Only XML sources show this radio list. A datetime axis shows the aggregation unit and
        /// disables and empties the labels text box, so such a source is saved with an empty
        /// XAxisLabelsField. A number axis re-enables the box without restoring its text.
        /// </summary>
        void rblXAxisType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rblXAxisType.SelectedValue == "datetime")
            {
                pnListDSDateAggregationUnit.Visible = true;
                tbXAxisLabels.Enabled = false;
                tbXAxisLabels.Text = "";
            }
            else
            {
                pnListDSDateAggregationUnit.Visible = false;
                tbXAxisLabels.Enabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the column lists for the newly chosen table. The X list is limited to the axis
        /// type the first data source already uses, as returned by _GetXAxisType().
        /// </summary>
        void OnSQLTableNameChanged(object sender, EventArgs e)
        {
            _ApplySQLTableInformation(_GetXAxisType());
        }

        /// <summary>
        /// The table list must be refreshed before the columns. Right after _FillTables, the
        /// placeholder with an empty value is selected, so the column step only resets the labels
        /// list to its None entry.
        /// </summary>
        void OnSQLDatabaseNameChanged(object sender, EventArgs e)
        {
            _FillTables();
            _ApplySQLTableInformation(_GetXAxisType());
        }

        void OnBrowseClick(object sender, EventArgs e)
        {
            // The password box comes back empty after a postback: left empty, it keeps the password held
            // for the same server and user.
            bool keepPassword = string.IsNullOrEmpty(tbSQLPassword.Text) && (string)ViewState["__SqlServer"] == tbSQLServerName.Text
                && (string)ViewState["__SqlUser"] == tbSQLUserName.Text;
            // The server and user are remembered so _GenerateSQLPassword can tell, on later
            // postbacks, whether the stored password still belongs to the credentials on screen.
            ViewState["__SqlServer"] = tbSQLServerName.Text;
            ViewState["__SqlUser"] = tbSQLUserName.Text;
            if (!keepPassword)
                ViewState["__SqlPassword"] = tbSQLPassword.Text;

            // Order matters here. Each step reads the selection the previous one produced:
            // databases come from the server, tables from the selected database and columns from
            // the selected table.
            _FillDatabases();
            _FillTables();
            _ApplySQLTableInformation(_GetXAxisType());
        }

        void OnTrustedConnectionOptionChanged(object sender, EventArgs e)
        {
            // With a trusted connection, the user and password boxes are emptied and disabled, and
            // _GetLocalConnectionString uses integrated security instead.
            if (cbSQLUseTrustedConnection.Checked)
                tbSQLUserName.Text = tbSQLPassword.Text = string.Empty;

            tbSQLUserName.Enabled = tbSQLPassword.Enabled = !cbSQLUseTrustedConnection.Checked;

            // The stored credentials are refreshed from the form, so the refresh below and later
            // postbacks connect with the values now on screen. The stored user and password are
            // left unchanged while the trusted option is on.
            ViewState["__SqlServer"] = tbSQLServerName.Text;
            if (!cbSQLUseTrustedConnection.Checked)
            {
                ViewState["__SqlUser"] = tbSQLUserName.Text;
                ViewState["__SqlPassword"] = tbSQLPassword.Text;
            }

            _FillDatabases();
            _FillTables();
            _ApplySQLTableInformation(_GetXAxisType());

        }

        void ddlChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Shows the panel with settings for pie or bar charts. Line charts and any other value
            // hide both panels.
            switch (ddlChartType.SelectedValue)
            {
                case "Pie":
                    pnPieChartProps.Visible = true;
                    pnBarChartProps.Visible = false;
                    break;
                case "Bar":
                    pnPieChartProps.Visible = false;
                    pnBarChartProps.Visible = true;
                    break;
                default: 
                    pnPieChartProps.Visible = false;
                    pnBarChartProps.Visible = false;
                    break;
            }
            // Changing the chart type also closes the data source editor and rebinds the grid from
            // DataSourceTable. Any unsaved edits in the editor are dropped.
            _FillDataSources(true);
            pnDataSourceConfig.Visible = false;
            _currentEditingDSId = null;
        }

        void ddlSelectXAxis_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The labels dropdown and the aggregation panel follow the type of the chosen X field.
            // For a list, the type comes from the field definition; an empty result, from a failed
            // lookup or a type that is neither number nor datetime, is handled like number.
            if (rblDataSourceType.SelectedValue == DataSourceType.SharePointList.ToString())
            {
                if (_GetXAxisType(ddlSelectWeb.SelectedValue, ddlSelectList.SelectedValue,ddlSelectXAxis.SelectedValue) == "datetime")
                {
                    pnListDSDateAggregationUnit.Visible = true;
                    // Value "0" is the None entry that heads the labels list, so a datetime axis
                    // is saved without a labels field.
                    ddlXAxisLabels.Enabled = false;
                    ChartHelper.SelectDropDownItem(ddlXAxisLabels, "0");
                }
                else
                {
                    ddlXAxisLabels.Enabled = true;
                    pnListDSDateAggregationUnit.Visible = false;
                }
            }
            else if (rblDataSourceType.SelectedValue == DataSourceType.SQLList.ToString())
            {
                // For SQL, the column's DATA_TYPE is queried. A null result, which occurs when the
                // query finds no column or fails, leaves the controls as they were.
                string temp = _GetSQLXAxisType(_GetLocalConnectionString(ddlSQLDbName.SelectedValue), 
                    ddlSQLTableName.SelectedValue,
                    ddlSelectXAxis.SelectedValue);
                if (!string.IsNullOrEmpty(temp))
                {
                    if (temp == "datetime")
                    {
                        ddlXAxisLabels.Enabled = false;
                        ChartHelper.SelectDropDownItem(ddlXAxisLabels, "0");
                        pnListDSDateAggregationUnit.Visible = true;
                    }
                    else
                    {
                        ddlXAxisLabels.Enabled = true;
                        pnListDSDateAggregationUnit.Visible = false;
                    }
                }

            }
        }

        void ddlListDSDateAggregationUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Date aggregation needs a grouping. Choosing a unit while grouping is "none" switches
            // grouping to "sum", whereas "month" with "average" keeps "average". Returning the
            // unit to "none" does not reset the grouping.
            if((ddlListDSDateAggregationUnit.SelectedValue != "none")&&(ddlYGroupingOptions.SelectedValue == "none"))
                ddlYGroupingOptions.SelectedValue = "sum";
        }

        void rblListDSFilterOptions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the listview option shows the view picker, and _SaveDataSource stores
            // ListViewId only for that option.
            switch (rblListDSFilterOptions.SelectedValue)
            {
                case "none":
                    { ltListDSSelectView.Visible = ddlListDSSelectView.Visible = false; break; }
                case "listview":
                    { ltListDSSelectView.Visible = ddlListDSSelectView.Visible = true; break; }
            }
        }

        void cbYAxisAutoscale_CheckedChanged(object sender, EventArgs e)
        {
            // The bounds inputs are shown only without autoscale. ValidateAxisBounds checks the
            // panel's visibility while BuildChartOptions checks the checkbox, so this handler
            // keeps the two in step.
            if (cbYAxisAutoscale.Checked)
            {
                pnYAxisBounds.Visible = false;
            }
            else
            {
                pnYAxisBounds.Visible = true;
            }
        }

        void cbXAxisAutoscale_CheckedChanged(object sender, EventArgs e)
        {
            // Same rule as the Y axis: the bounds panel is visible exactly when autoscale is off.
            if (cbXAxisAutoscale.Checked)
            {
                pnXAxisBounds.Visible = false;
            }
            else
            {
                pnXAxisBounds.Visible = true;
            }
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            // Edits live only in the editor controls until they are saved. Rebinding from
            // DataSourceTable and clearing the editing ID is therefore enough to discard them.
            _FillDataSources(true);
            pnDataSourceConfig.Visible = false;
            _currentEditingDSId = null;
        }

        void btnSave_Click(object sender, EventArgs e)
        {
            // Validation and storage happen in _SaveDataSource, which leaves the editor open when
            // the page is invalid.
            _SaveDataSource();
        }

        void ddlSelectList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The view list and field lists depend on the new list, so they are rebuilt first. The
            // aggregation panel then follows the type of the selected X field, which after the
            // refill is the first entry of the list.
            _FillListViews();
            _FillListFieldsForXYAxis(_GetXAxisType());
            if (_GetXAxisType(ddlSelectWeb.SelectedValue, ddlSelectList.SelectedValue, ddlSelectXAxis.SelectedValue) == "datetime")
            {
                pnListDSDateAggregationUnit.Visible = true;
            }
            else
            {
                pnListDSDateAggregationUnit.Visible = false;
            }
        }

        void ddlSelectWeb_SelectedIndexChanged(object sender, EventArgs e)
        {
            // _FillLists also refreshes the views for the first list of the new web. Fields and
            // the aggregation panel then follow, as they do for a list change.
            _FillLists();
            _FillListFieldsForXYAxis(_GetXAxisType());
            if (_GetXAxisType(ddlSelectWeb.SelectedValue, ddlSelectList.SelectedValue, ddlSelectXAxis.SelectedValue) == "datetime")
            {
                pnListDSDateAggregationUnit.Visible = true;
            }
            else
            {
                pnListDSDateAggregationUnit.Visible = false;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // _UITranslate collapses every section on each render, so this check must run after
            // it. When any axis bound error label is shown, the axes section opens with the minus
            // icon and the error stays visible.
            _UITranslate();

            if (lbXAxisMinValueError.Visible || lbXAxisMaxValueError.Visible || lbYAxisMinValueError.Visible || lbYAxisMaxValueError.Visible)
            {
                pnExpAxesProp.Style.Add(HtmlTextWriterStyle.Display, "block");
                imExpAxesProp.ImageUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/images/PriradorChart/minusxp.gif";
            }
        }

        void lbCreateNewDS_Click(object sender, EventArgs e)
        {
            // A new source starts as a SharePoint list source with dropdown axis pickers. The SQL,
            // XML and external panels and the free-text axis inputs are hidden.
            pnDataSourceConfig.Visible = pnSPListDS.Visible = pnXAxisDropDown.Visible = pnYAxisDropDown.Visible = true;
            pnSQLDS.Visible = pnXmlDS.Visible = pnExternalDS.Visible = pnXAxisTextBox.Visible = pnYAxisTextBox.Visible = false;
            cpChartColor.ApplyColor(System.Drawing.Color.Empty.ToArgb());
            // The Guid.Empty string puts the editor in create mode. _SaveDataSource turns that
            // into a new row with a fresh ID, and _GetXAxisType() uses it to apply the first
            // source's axis type.
            _currentEditingDSId = Guid.Empty.ToString();
            tbDataSourceName.Text = "";
            cbShowOnChart.Checked = true;
            cbShowMarkers.Checked = false;
            cbShowValuesOnChart.Checked = false;
            // Clearing the stored SQL server, user and password stops _GenerateSQLPassword from
            // reusing the credentials of a source edited earlier.
            ViewState["__SqlPassword"] = null;
            ViewState["__SqlServer"] = null;
            ViewState["__SqlUser"] = null;
            ltListDSSelectView.Visible = ddlListDSSelectView.Visible = false;
            rblListDSFilterOptions.SelectedValue = "none";
            // Webs, lists and fields are filled in that order because each step reads the
            // selection made by the one before. Fields are limited to the X axis type that the
            // existing sources use.
            _FillWebs();
            _FillLists();
            _FillListFieldsForXYAxis(_GetXAxisType());
            if (_GetXAxisType(ddlSelectWeb.SelectedValue, ddlSelectList.SelectedValue, ddlSelectXAxis.SelectedValue) == "datetime")
            {
                pnListDSDateAggregationUnit.Visible = true;
            }
            else
            {
                pnListDSDateAggregationUnit.Visible = false;
            }
            // Setting the radio in code raises no SelectedIndexChanged, so the panels set above
            // are what the user sees.
            rblDataSourceType.SelectedValue = DataSourceType.SharePointList.ToString();
            // The data-label editor is reset to zeros, so the new source does not inherit the
            // previous source's values.
            fscDataLabels.IsBound = false;
            fscDataLabels.FontColorVisible = false;
            fscDataLabels.TextPositionVisible = true;
            fscDataLabels.FontSize = 0;
            fscDataLabels.TextPositionX = 0;
            fscDataLabels.TextPositionY = 0;
        }

        void rblDataSourceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each type change starts from dropdown axis pickers and a labels dropdown; only the
            // XML case switches to free-text inputs.
            pnXAxisDropDown.Visible = true;
            pnYAxisDropDown.Visible = true;
            pnXAxisTextBox.Visible = false;
            pnYAxisTextBox.Visible = false;
            ddlXAxisLabels.Visible = true;
            tbXAxisLabels.Visible = false;
            switch (rblDataSourceType.SelectedValue)
            {
                case "SharePointList":
                    {
                        pnSPListDS.Visible = true;
                        pnExternalDS.Visible = false;
                        pnSQLDS.Visible = false;
                        pnXmlDS.Visible = false;
                        _FillWebs();
                        _FillLists();
                        // Resets filtering to its first item, which is the "none" option built in
                        // UIPrepareChartTypeProperies.
                        rblListDSFilterOptions.SelectedIndex = 0;
                        _FillListFieldsForXYAxis(_GetXAxisType());
                        break;
                    }
                case "SQLList":
                    {
                        pnSPListDS.Visible = false;
                        pnExternalDS.Visible = false;
                        pnSQLDS.Visible = true;
                        pnXmlDS.Visible = false;
                        _FillDatabases();
                        _FillTables();
                        // The axis lists are emptied first because _ApplySQLTableInformation
                        // refills them only after a successful column query. Without a server,
                        // database and table, they would otherwise keep the list fields of the
                        // previous type.
                        ddlSelectXAxis.Items.Clear();
                        ddlSelectYAxis.Items.Clear();
                        _ApplySQLTableInformation(_GetXAxisType());
                        break;
                    }
                case "Xml":
                    {
                        pnSPListDS.Visible = false;
                        pnExternalDS.Visible = false;
                        pnSQLDS.Visible = false;
                        pnXmlDS.Visible = true;
                        pnXAxisDropDown.Visible = false;
                        pnYAxisDropDown.Visible = false;
                        pnXAxisTextBox.Visible = true;
                        pnYAxisTextBox.Visible = true;
                        tbXAxisLabels.Visible = true;
                        ddlXAxisLabels.Visible = false;
                        
                        // If other sources already fix the X axis type, the radio is set to it and
                        // locked, so all series share one axis type. In that case the labels box
                        // is also disabled and emptied. With no fixed type, the user picks freely.
                        string s = _GetXAxisType();
                        if (string.IsNullOrEmpty(s))
                        {
                            rblXAxisType.Enabled = true;
                            tbXAxisLabels.Enabled = true;
                        }
                        else
                        {
                            rblXAxisType.SelectedValue = s;
                            rblXAxisType.Enabled = false;
                            tbXAxisLabels.Enabled = false;
                            tbXAxisLabels.Text = "";
                        }
                        break;
                    }
                case "External":
                    {
                        pnSPListDS.Visible = true;
                        pnExternalDS.Visible = false;
                        pnSQLDS.Visible = false;
                        pnXmlDS.Visible = false;
                        break;
                    }
            }
        }

        void dgSources_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            // The command argument is treated as the row's 1-based position, which matches Weight
            // while weights run 1 to n. Up swaps the weights of row i and the row above: for i=3,
            // the third row gets 2 and the second gets 3, and the sort by Weight then puts them in
            // their new order.
            if (e.CommandName == "Up")
            {
                int i = int.Parse(e.CommandArgument.ToString());
                if (DataSourceTable != null)
                    if (i > 1 && DataSourceTable.Rows.Count >= i)
                    {
                        DataSourceTable.Rows[i - 1]["Weight"] = i - 1;
                        DataSourceTable.Rows[i - 2]["Weight"] = i;
                        DataSourceTable.AcceptChanges();
                        var vw = new DataView(DataSourceTable);
                        vw.Sort = "Weight";
                        // ToTable returns a new, sorted table. It is stored through the setter so
                        // view state holds the new order.
                        DataSourceTable = vw.ToTable();
                        _FillDataSources(true);
                    }
            }
            if (e.CommandName == "Down")
            {
                // Down has no range check of its own; it relies on the grid hiding the Down button
                // on the last row. For i=1, the first row gets weight 2 and the second gets 1.
                int i = int.Parse(e.CommandArgument.ToString());
                if (DataSourceTable != null)
                {
                    DataSourceTable.Rows[i - 1]["Weight"] = i + 1;
                    DataSourceTable.Rows[i]["Weight"] = i;
                    DataSourceTable.AcceptChanges();
                    var vw = new DataView(DataSourceTable);
                    vw.Sort = "Weight";
                    DataSourceTable = vw.ToTable();
                    _FillDataSources(true);
                }
            }
            if (e.CommandName == "Edit")
            {
                // Edit fills the editor from row i. The editing ID is set before any call to
                // _GetXAxisType(), so the X axis filter is computed in edit mode.
                int i = int.Parse(e.CommandArgument.ToString());
                ddlXAxisLabels.Visible = true;
                tbXAxisLabels.Visible = false;
                if (DataSourceTable != null)
                {
                    // Webs must be listed before the stored WebId can be selected.
                    _FillWebs();
                    DataRow item = DataSourceTable.Rows[i - 1];
                    pnDataSourceConfig.Visible = true;
                    // Setting the radio in code raises no change event, so the branches below set
                    // the panels explicitly.
                    rblDataSourceType.SelectedValue = item["Type"].ToString();
                    var serializer = new JavaScriptSerializer();
                    _currentEditingDSId = item["ID"].ToString();
                    pnYAxisDropDown.Visible = pnXAxisDropDown.Visible = true;
                    pnYAxisTextBox.Visible = pnXAxisTextBox.Visible = false;
                    // Data-label settings are zeroed first. Stored values below replace them only
                    // when they parse.
                    fscDataLabels.IsBound = false;
                    fscDataLabels.TextPositionX = fscDataLabels.TextPositionY = fscDataLabels.FontSize = 0;
                    if (item["Type"].ToString() == DataSourceType.SharePointList.ToString())
                    {
                        pnExternalDS.Visible = pnSQLDS.Visible = pnXmlDS.Visible = false;
                        pnSPListDS.Visible = true;
                        tbDataSourceName.Text = item["Name"].ToString();
                        cbShowOnChart.Checked = bool.Parse(item["AllowShow"].ToString());
                        Dictionary<string, string> props = null;
                        // A Params text of "[]" is treated as having no parameters. Keys missing
                        // from Params leave their controls as they were; for example, the
                        // show-values and marker check boxes keep their previous state.
                        if (item["Params"] != null && item["Params"].ToString() != "[]")
                        {
                            props = serializer.Deserialize<Dictionary<string, string>>(item["Params"].ToString());
                        }
                        if (props != null)
                        {
                            if (props.ContainsKey("ShowValuesOnChart"))
                                cbShowValuesOnChart.Checked = bool.Parse(props["ShowValuesOnChart"]);
                            // Selections cascade. The web must be selected before _FillLists, the
                            // list before fields and views are filled, and the X field before its
                            // type decides the labels state.
                            if (props.ContainsKey("WebId"))
                                ChartHelper.SelectDropDownItem(ddlSelectWeb, props["WebId"]);
                            _FillLists();
                            if (props.ContainsKey("ListId"))
                                ChartHelper.SelectDropDownItem(ddlSelectList, props["ListId"]);
                            _FillListFieldsForXYAxis(_GetXAxisType());
                            _FillListViews();
                            if (props.ContainsKey("XAxisFieldId"))
                                ChartHelper.SelectDropDownItem(ddlSelectXAxis, props["XAxisFieldId"]);
                            if (props.ContainsKey("XAxisLabelsField"))
                                ChartHelper.SelectDropDownItem(ddlXAxisLabels, props["XAxisLabelsField"]);
                            // A datetime X field disables the labels dropdown and forces it to
                            // None, overriding any stored XAxisLabelsField.
                            if (_GetXAxisType(ddlSelectWeb.SelectedValue, ddlSelectList.SelectedValue, ddlSelectXAxis.SelectedValue) == "datetime")
                            {
                                ddlXAxisLabels.Enabled = false;
                                ChartHelper.SelectDropDownItem(ddlXAxisLabels, "0");
                                pnListDSDateAggregationUnit.Visible = true;
                            }
                            else
                            {
                                ddlXAxisLabels.Enabled = true;
                                pnListDSDateAggregationUnit.Visible = false;
                            }
                            // The stored aggregation unit is applied after the panel's visibility
                            // is decided, so the dropdown keeps the stored unit even while the
                            // panel stays hidden.
                            if (props.ContainsKey("XAxisDateAggregationUnit"))
                                ChartHelper.SelectDropDownItem(ddlListDSDateAggregationUnit, props["XAxisDateAggregationUnit"]);
                            if (props.ContainsKey("YAxisFieldId"))
                                ChartHelper.SelectDropDownItem(ddlSelectYAxis, props["YAxisFieldId"]);
                            if (props.ContainsKey("YAxisGrouping"))
                                ChartHelper.SelectDropDownItem(ddlYGroupingOptions, props["YAxisGrouping"]);
                            if (props.ContainsKey("ShowMarkers"))
                                cbShowMarkers.Checked = bool.Parse(props["ShowMarkers"]);
                            if (props.ContainsKey("MarkerType"))
                                ChartHelper.SelectDropDownItem(ddlMarkerType, props["MarkerType"]);
                            if (props.ContainsKey("DataSourceColor"))
                                cpChartColor.ApplyColor(ChartHelper.RgbStringToArgb(props["DataSourceColor"]));

                            if (props.ContainsKey("ListFilterType"))
                                rblListDSFilterOptions.SelectedValue = props["ListFilterType"];
                            // A stored view is shown only when the filter type is listview and a
                            // ListViewId exists; otherwise the view picker is hidden.
                            if (rblListDSFilterOptions.SelectedValue == "listview" && props.ContainsKey("ListViewId"))
                            {
                                ChartHelper.SelectDropDownItem(ddlListDSSelectView, props["ListViewId"]);
                                ltListDSSelectView.Visible = ddlListDSSelectView.Visible = true;
                            }
                            else
                            {
                                ltListDSSelectView.Visible = ddlListDSSelectView.Visible = false;
                            }

                            // For font size, a positive stored value is used and zero or a
                            // negative value becomes 0. Unparseable text leaves the 0 set above.
                            // For example, "12" gives 12 and "-3" gives 0.
                            if (props.ContainsKey("DataLabelsFontSize"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsFontSize"], out iValue))
                                {
                                    if (iValue > 0)
                                        fscDataLabels.FontSize = iValue;
                                    else
                                        fscDataLabels.FontSize = 0;
                                }
                            }
                            else
                                fscDataLabels.FontSize = 0;

                            // Positions accept any nonzero integer, negatives included, so "-5"
                            // gives -5. A missing or unparseable value leaves 0.
                            if (props.ContainsKey("DataLabelsPositionX"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsPositionX"], out iValue))
                                {
                                    if (iValue != 0)
                                        fscDataLabels.TextPositionX = iValue;
                                    else
                                        fscDataLabels.TextPositionX = 0;
                                }
                            }
                            else
                                fscDataLabels.TextPositionX = 0;

                            if (props.ContainsKey("DataLabelsPositionY"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsPositionY"], out iValue))
                                {
                                    if (iValue != 0)
                                        fscDataLabels.TextPositionY = iValue;
                                    else
                                        fscDataLabels.TextPositionY = 0;
                                }
                            }
                            else
                                fscDataLabels.TextPositionY = 0;
                        }
                    }
                    else if (item["Type"].ToString() == DataSourceType.SQLList.ToString())
                    {
                        // In the SQL branch, connection settings are restored before any list is
                        // queried, because _FillDatabases, _FillTables and the column query all
                        // connect with what the form and view state hold.
                        pnExternalDS.Visible = pnSPListDS.Visible = pnXmlDS.Visible = false;
                        pnSQLDS.Visible = true;
                        tbDataSourceName.Text = item["Name"].ToString();
                        cbShowOnChart.Checked = bool.Parse(item["AllowShow"].ToString());
                        Dictionary<string, string> props = null;
                        if (item["Params"] != null && item["Params"].ToString() != "[]")
                        {
                            props = serializer.Deserialize<Dictionary<string, string>>(item["Params"].ToString());
                        }
                        if (props != null)
                        {
                            if (props.ContainsKey("ShowValuesOnChart"))
                                cbShowValuesOnChart.Checked = bool.Parse(props["ShowValuesOnChart"]);
                            if (props.ContainsKey("ShowMarkers"))
                                cbShowMarkers.Checked = bool.Parse(props["ShowMarkers"]);
                            if (props.ContainsKey("MarkerType"))
                                ChartHelper.SelectDropDownItem(ddlMarkerType, props["MarkerType"]);
                            if (props.ContainsKey("DataSourceColor"))
                                cpChartColor.ApplyColor(ChartHelper.RgbStringToArgb(props["DataSourceColor"]));
                            // The server, user and password also go into view state.
                            // _GenerateSQLPassword then sees matching credentials and reuses the
                            // stored password when the password box posts back empty.
                            if (props.ContainsKey("SQLServer"))
                            {
                                tbSQLServerName.Text = props["SQLServer"];
                                ViewState["__SqlServer"] = props["SQLServer"];
                            }
                            if (props.ContainsKey("SQLUseTrustedConnection"))
                            {
                                // A trusted connection empties and disables the user and password
                                // boxes. Only SQL authentication restores them from Params.
                                cbSQLUseTrustedConnection.Checked = bool.Parse(props["SQLUseTrustedConnection"]);
                                if (cbSQLUseTrustedConnection.Checked)
                                    tbSQLUserName.Text = tbSQLPassword.Text = string.Empty;
                                tbSQLUserName.Enabled = tbSQLPassword.Enabled = !cbSQLUseTrustedConnection.Checked;
                                if (!cbSQLUseTrustedConnection.Checked)
                                {
                                    if (props.ContainsKey("SQLUserName"))
                                    {
                                        tbSQLUserName.Text = props["SQLUserName"];
                                        ViewState["__SqlUser"] = props["SQLUserName"];
                                    }
                                    if (props.ContainsKey("SQLPassword"))
                                    {
                                        tbSQLPassword.Text = props["SQLPassword"];
                                        ViewState["__SqlPassword"] = props["SQLPassword"];
                                    }
                                }
                            }
                            // Each list is filled before its stored choice is selected. Columns
                            // are loaded with the first source's X axis filter before the stored
                            // X, labels and Y columns are picked.
                            _FillDatabases();
                            if (props.ContainsKey("SQLDatabaseName"))
                                ChartHelper.SelectDropDownItem(ddlSQLDbName, props["SQLDatabaseName"]);
                            _FillTables();
                            if (props.ContainsKey("SQLTableName"))
                                ChartHelper.SelectDropDownItem(ddlSQLTableName, props["SQLTableName"]);
                            _ApplySQLTableInformation(_GetXAxisType());
                            if (props.ContainsKey("XAxisFieldId"))
                                ChartHelper.SelectDropDownItem(ddlSelectXAxis, props["XAxisFieldId"]);
                            if (props.ContainsKey("XAxisLabelsField"))
                                ChartHelper.SelectDropDownItem(ddlXAxisLabels, props["XAxisLabelsField"]);
                            if (props.ContainsKey("YAxisFieldId"))
                                ChartHelper.SelectDropDownItem(ddlSelectYAxis, props["YAxisFieldId"]);
                            // The type of the restored X column decides the labels state. When the
                            // query finds nothing, the controls keep the state set above.
                            string temp = _GetSQLXAxisType(_GetLocalConnectionString(ddlSQLDbName.SelectedValue), 
                                ddlSQLTableName.SelectedValue,
                                ddlSelectXAxis.SelectedValue);
                            if (!string.IsNullOrEmpty(temp))
                            {
                                if (temp == "datetime")
                                {
                                    ddlXAxisLabels.Enabled = false;
                                    ChartHelper.SelectDropDownItem(ddlXAxisLabels, "0");
                                    pnListDSDateAggregationUnit.Visible = true;
                                }
                                else
                                {
                                    ddlXAxisLabels.Enabled = true;
                                    pnListDSDateAggregationUnit.Visible = false;
                                }
                            }
                            if (props.ContainsKey("XAxisDateAggregationUnit"))
                                ChartHelper.SelectDropDownItem(ddlListDSDateAggregationUnit, props["XAxisDateAggregationUnit"]);
                            if (props.ContainsKey("YAxisGrouping"))
                                ChartHelper.SelectDropDownItem(ddlYGroupingOptions, props["YAxisGrouping"]);

                            if (props.ContainsKey("DataLabelsFontSize"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsFontSize"], out iValue))
                                {
                                    if (iValue > 0)
                                        fscDataLabels.FontSize = iValue;
                                    else
                                        fscDataLabels.FontSize = 0;
                                }
                            }
                            else
                                fscDataLabels.FontSize = 0;

                            if (props.ContainsKey("DataLabelsPositionX"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsPositionX"], out iValue))
                                {
                                    if (iValue != 0)
                                        fscDataLabels.TextPositionX = iValue;
                                    else
                                        fscDataLabels.TextPositionX = 0;
                                }
                            }
                            else
                                fscDataLabels.TextPositionX = 0;

                            if (props.ContainsKey("DataLabelsPositionY"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsPositionY"], out iValue))
                                {
                                    if (iValue != 0)
                                        fscDataLabels.TextPositionY = iValue;
                                    else
                                        fscDataLabels.TextPositionY = 0;
                                }
                            }
                            else
                                fscDataLabels.TextPositionY = 0;

                            // Unlike most keys, a missing where clause clears the box, so it does
                            // not carry over from a source edited earlier.
                            if (props.ContainsKey("SQLWhereClause"))
                                tbSQLWhereClause.Text = props["SQLWhereClause"];
                            else
                                tbSQLWhereClause.Text = string.Empty;
                        }
                    }
                    else if (item["Type"].ToString() == DataSourceType.Xml.ToString())
                    {
                        // XML sources use free-text axis inputs instead of dropdowns.
                        pnYAxisDropDown.Visible = pnXAxisDropDown.Visible = false;
                        pnYAxisTextBox.Visible = pnXAxisTextBox.Visible = true;
                        pnExternalDS.Visible = pnSPListDS.Visible = pnSQLDS.Visible = false;
                        pnXmlDS.Visible = true;
                        tbDataSourceName.Text = item["Name"].ToString();
                        cbShowOnChart.Checked = bool.Parse(item["AllowShow"].ToString());
                        tbXAxisLabels.Visible = true;
                        Dictionary<string, string> props = null;
                        if (item["Params"] != null && item["Params"].ToString() != "[]")
                        {
                            props = serializer.Deserialize<Dictionary<string, string>>(item["Params"].ToString());
                        }
                        if (props != null)
                        {
                            if (props.ContainsKey("ShowValuesOnChart"))
                                cbShowValuesOnChart.Checked = bool.Parse(props["ShowValuesOnChart"]);
                            if (props.ContainsKey("ShowMarkers"))
                                cbShowMarkers.Checked = bool.Parse(props["ShowMarkers"]);
                            if (props.ContainsKey("MarkerType"))
                                ChartHelper.SelectDropDownItem(ddlMarkerType, props["MarkerType"]);
                            if (props.ContainsKey("DataSourceColor"))
                                cpChartColor.ApplyColor(ChartHelper.RgbStringToArgb(props["DataSourceColor"]));
                            if (props.ContainsKey("XmlFilePath"))
                                tbXmlFilePath.Text = props["XmlFilePath"];
                            if (props.ContainsKey("XmlNamespaces"))
                                tbXmlNamespaces.Text = props["XmlNamespaces"];
                            if (props.ContainsKey("XmlDataRecordsPath"))
                                tbXmlDataRecordsPath.Text = props["XmlDataRecordsPath"];
                            // The stored axis type is applied first, then the radio is locked when
                            // other sources fix the type. The labels box is enabled only for the
                            // number type.
                            if (props.ContainsKey("XAxisType"))
                            {
                                rblXAxisType.SelectedValue = props["XAxisType"];
                                string s = _GetXAxisType();
                                if (string.IsNullOrEmpty(s))
                                    rblXAxisType.Enabled = true;
                                else
                                    rblXAxisType.Enabled = false;
                                if (rblXAxisType.SelectedValue == "number")
                                    tbXAxisLabels.Enabled = true;
                                else
                                {
                                    tbXAxisLabels.Enabled = false;
                                    tbXAxisLabels.Text = "";
                                }
                            }
                            if (props.ContainsKey("XAxisFieldId"))
                                tbSelectXAxis.Text = props["XAxisFieldId"];
                            if (props.ContainsKey("XAxisLabelsField"))
                                tbXAxisLabels.Text = props["XAxisLabelsField"];
                            if (props.ContainsKey("YAxisFieldId"))
                                tbSelectYAxis.Text = props["YAxisFieldId"];
                            if (props.ContainsKey("DataSourceColor"))
                                cpChartColor.ApplyColor(ChartHelper.RgbStringToArgb(props["DataSourceColor"]));

                            // This second check runs after the stored labels text has been loaded.
                            // A datetime axis therefore always ends with an empty, disabled labels
                            // box and the aggregation panel shown.
                            if (rblXAxisType.SelectedValue == "datetime")
                            {
                                pnListDSDateAggregationUnit.Visible = true;
                                tbXAxisLabels.Enabled = false;
                                tbXAxisLabels.Text = "";
                            }
                            else
                            {
                                pnListDSDateAggregationUnit.Visible = false;
                                tbXAxisLabels.Enabled = true;
                            }

                            if (props.ContainsKey("XAxisDateAggregationUnit"))
                                ChartHelper.SelectDropDownItem(ddlListDSDateAggregationUnit, props["XAxisDateAggregationUnit"]);

                            if (props.ContainsKey("YAxisGrouping"))
                                ChartHelper.SelectDropDownItem(ddlYGroupingOptions, props["YAxisGrouping"]);

                            if (props.ContainsKey("DataLabelsFontSize"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsFontSize"], out iValue))
                                {
                                    if (iValue > 0)
                                        fscDataLabels.FontSize = iValue;
                                    else
                                        fscDataLabels.FontSize = 0;
                                }
                            }
                            else
                                fscDataLabels.FontSize = 0;

                            if (props.ContainsKey("DataLabelsPositionX"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsPositionX"], out iValue))
                                {
                                    if (iValue != 0)
                                        fscDataLabels.TextPositionX = iValue;
                                    else
                                        fscDataLabels.TextPositionX = 0;
                                }
                            }
                            else
                                fscDataLabels.TextPositionX = 0;

                            if (props.ContainsKey("DataLabelsPositionY"))
                            {
                                int iValue = 0;
                                if (int.TryParse(props["DataLabelsPositionY"], out iValue))
                                {
                                    if (iValue != 0)
                                        fscDataLabels.TextPositionY = iValue;
                                    else
                                        fscDataLabels.TextPositionY = 0;
                                }
                            }
                            else
                                fscDataLabels.TextPositionY = 0;
                        }
                    }
                }
            }


            if (e.CommandName == "Delete")
            {
                // Delete removes row i and renumbers Weight from 1 to n, so the positions used by
                // Up, Down and Edit stay aligned. The browser asks for confirmation first, through
                // the onclick set in _FillDataSources.
                int i = int.Parse(e.CommandArgument.ToString());
                if (DataSourceTable != null)
                {
                    DataSourceTable.Rows.RemoveAt(i - 1);
                    DataSourceTable.AcceptChanges();
                    for (int j = 0; j < DataSourceTable.Rows.Count; j++)
                    {
                        DataSourceTable.Rows[j]["Weight"] = j + 1;
                    }
                    DataSourceTable.AcceptChanges();
                    _FillDataSources(true);
                }
            }
        }

        /// <summary>
        /// Returns ID and Name for each web of the site collection on which the current user can
        /// view list items.
        /// </summary>
        private DataTable _GetWebsTable()
        {
            DataTable returnTable = new DataTable();
            returnTable.Columns.Add(new DataColumn("ID", typeof(string)));
            returnTable.Columns.Add(new DataColumn("Name", typeof(string)));

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // A new SPSite opened inside the elevated delegate is what carries the elevated
                // identity; objects taken from SPContext keep the caller's rights.
                using (SPSite sitecollection = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPWeb web in sitecollection.AllWebs)
                    {
                        try
                        {
                            // Permissions are checked for the real user by login name, because the
                            // elevated code itself can see every web. With no signed-in user, no
                            // web is listed.
                            if ((SPContext.Current.Web.CurrentUser != null)
                                && web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                            {
                                DataRow dr = returnTable.NewRow();
                                dr["ID"] = web.ID.ToString();
                                // The root web, which has no parent and may have an empty name, is
                                // shown with a localized Home caption.
                                dr["Name"] = ((string.IsNullOrEmpty(web.Name)) && (web.ParentWeb == null)) ? ChartHelper.GetLocalizedString("Home") : web.Name;
                                returnTable.Rows.Add(dr);
                            }
                        }
                        finally
                        {
                            // AllWebs hands out a new SPWeb for each entry, and each must be
                            // disposed whether or not it was listed.
                            if (web != null)
                                web.Dispose();
                        }
                    }
                }
            });

            return returnTable;
        }

        private void _FillWebs()
        {
            // Binding leaves the first web selected, which _FillLists and _FillListViews then
            // read.
            ddlSelectWeb.DataSource = _GetWebsTable().DefaultView;
            ddlSelectWeb.DataValueField = "ID";
            ddlSelectWeb.DataTextField = "Name";
            ddlSelectWeb.DataBind();
        }

        private void _FillLists()
        {
            // Binds the lists of the web selected in ddlSelectWeb. The first list becomes the
            // selection that _FillListViews reads.
            ddlSelectList.DataSource = _GetAccessibleListCollection(ddlSelectWeb.SelectedValue);
            ddlSelectList.DataValueField = "ID";
            ddlSelectList.DataTextField = "Title";
            ddlSelectList.DataBind();
            _FillListViews();
        }

        private void _FillListViews()
        {
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
            {
                using (SPSite sitecollection = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = sitecollection.OpenWeb(new Guid(ddlSelectWeb.SelectedValue)))
                    {
                        try
                        {
                            // Fills the non-hidden views of the selected list by ID, headed by a
                            // None entry with value "0". Errors inside the try, such as a list
                            // that cannot be found, are swallowed and leave the view list empty.
                            ddlListDSSelectView.Items.Clear();
                            foreach (SPView item in web.Lists[new Guid(ddlSelectList.SelectedValue)].Views)
                            {
                                if (!item.Hidden)
                                    ddlListDSSelectView.Items.Add(new ListItem(item.Title, item.ID.ToString()));
                            }
                            ddlListDSSelectView.Items.Insert(0, new ListItem(ChartHelper.GetLocalizedString("None"), "0"));
                        }
                        catch
                        {
                            
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Returns the non-hidden lists of the given web, or null when there is no current user or
        /// that user lacks ViewListItems on the web. Lookup errors are swallowed.
        /// </summary>
        private List<SPList> _GetAccessibleListCollection(string webId)
        {
            List<SPList> returnLists = null;
            if (SPContext.Current.Web.CurrentUser != null)                
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // site and web stay open: the returned lists belong to them
                    SPSite sitecollection = new SPSite(SPContext.Current.Site.ID);
                    {
                        SPWeb web = sitecollection.OpenWeb(new Guid(webId));
                        {
                            try
                            {
                                if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                    returnLists = new List<SPList>();

                                foreach (SPList item in web.Lists)
                                {
                                    if (!item.Hidden)
                                    {
                                        returnLists.Add(item);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                });
            }
            return returnLists;
        }

        /// <summary>
        /// Fills the three field lists for the selected list. Every non-hidden field goes to the
        /// labels list after a None entry with value "0". The X list gets numeric, currency and
        /// date fields, including calculated fields with such output, narrowed by sType: "number"
        /// keeps numeric and currency, "datetime" keeps dates, and empty keeps both. The Y list
        /// gets only numeric and currency fields.
        /// </summary>
        private void _FillListFieldsForXYAxis(string sType)
        {
            // Does nothing unless the list panel is shown and both a web and a list are selected;
            // in that case the lists keep their previous items.
            if (pnSPListDS.Visible && !string.IsNullOrEmpty(ddlSelectWeb.SelectedValue) && !string.IsNullOrEmpty(ddlSelectList.SelectedValue))
            {
                SPList splist = null;
                // The list is found again by ID among the accessible lists rather than opened
                // directly. A list the user may not see is therefore never used.
                foreach (SPList list in _GetAccessibleListCollection(ddlSelectWeb.SelectedValue))
                {
                    Guid id = list.ID;
                    if (id.ToString() == ddlSelectList.SelectedValue)
                    {
                        splist = list;
                        break;
                    }
                }
                if (splist != null)
                {
                    SPFieldCollection listFieldss = splist.Fields;
                    ddlSelectXAxis.Items.Clear();
                    ddlSelectYAxis.Items.Clear();
                    ddlXAxisLabels.Items.Clear();
                    ddlXAxisLabels.Items.Add(new ListItem(ChartHelper.GetLocalizedString("None"), "0"));
                    foreach (SPField field in (SPBaseCollection)listFieldss)
                    {
                        if(!field.Hidden)
                            ddlXAxisLabels.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                        // For example, with Title (text), Amount (currency) and Due (date) and
                        // sType "datetime", X offers Due, Y offers Amount, and the labels list
                        // offers None, Title, Amount and Due among the other visible fields.
                        if (field.Type == SPFieldType.Integer || field.Type == SPFieldType.Number ||
                            field.Type == SPFieldType.Currency || field.Type == SPFieldType.DateTime ||
                            (field.Type == SPFieldType.Calculated &&
                                ((field as SPFieldCalculated).OutputType == SPFieldType.Integer ||
                                    (field as SPFieldCalculated).OutputType == SPFieldType.Number ||
                                    (field as SPFieldCalculated).OutputType == SPFieldType.Currency ||
                                    (field as SPFieldCalculated).OutputType == SPFieldType.DateTime)))
                        {
                            // Hidden fields never appear in any axis list.
                            if (!field.Hidden)
                            {
                                if (string.IsNullOrEmpty(sType))
                                {
                                    ddlSelectXAxis.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                                }
                                else
                                {
                                    if (sType == "number")
                                    {
                                        if (field.Type == SPFieldType.Integer || field.Type == SPFieldType.Number ||
                                            field.Type == SPFieldType.Currency || 
                                            (field.Type == SPFieldType.Calculated &&
                                                ((field as SPFieldCalculated).OutputType == SPFieldType.Integer ||
                                                    (field as SPFieldCalculated).OutputType == SPFieldType.Number ||
                                                    (field as SPFieldCalculated).OutputType == SPFieldType.Currency)))
                                        {
                                            ddlSelectXAxis.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                                        }
                                    }
                                    if (sType == "datetime")
                                    {
                                        if (field.Type == SPFieldType.DateTime ||
                                            (field.Type == SPFieldType.Calculated && (field as SPFieldCalculated).OutputType == SPFieldType.DateTime))
                                        {
                                            ddlSelectXAxis.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                                        }
                                    }
                                }
                            }

                            if (field.Type == SPFieldType.Integer || field.Type == SPFieldType.Number ||
                            field.Type == SPFieldType.Currency || field.Type == SPFieldType.Number ||
                            (field.Type == SPFieldType.Calculated &&
                                ((field as SPFieldCalculated).OutputType == SPFieldType.Integer ||
                                    (field as SPFieldCalculated).OutputType == SPFieldType.Number ||
                                    (field as SPFieldCalculated).OutputType == SPFieldType.Currency)))
                            {
                                if (!field.Hidden)
                                    ddlSelectYAxis.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                            }
                        }

                    }
                    // A datetime X axis allows no labels field, so the dropdown is locked on None.
                    if (sType == "datetime")
                    {
                        ddlXAxisLabels.Enabled = false;
                        ChartHelper.SelectDropDownItem(ddlXAxisLabels, "0");
                    }
                    else
                    {
                        ddlXAxisLabels.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a connection string from the form; an empty dbName means the database selected in
        /// ddlSQLDbName. The builder quotes values, so characters such as semicolons in a name or
        /// password cannot break the string.
        /// </summary>
        private string _GetLocalConnectionString(string dbName)
        {
            string connStr = string.Empty;
            dbName = string.IsNullOrEmpty(dbName) ? ddlSQLDbName.SelectedValue : dbName;
            if (cbSQLUseTrustedConnection.Checked)
                connStr = new SqlConnectionStringBuilder { DataSource = tbSQLServerName.Text, InitialCatalog = dbName, IntegratedSecurity = true }.ConnectionString;
            else
                connStr = new SqlConnectionStringBuilder { DataSource = tbSQLServerName.Text, InitialCatalog = dbName,
                    UserID = tbSQLUserName.Text, Password = _GenerateSQLPassword() }.ConnectionString;

            return connStr;
        }

        /// <summary>
        /// Chooses the password to connect with. If a stored server and user exist and match the
        /// form, an empty password box means the stored password is used, while a typed one
        /// replaces it. If they differ, or nothing is stored yet, the form's values replace the
        /// stored ones and the typed password, even if empty, is used. For example, a postback that
        /// keeps server and user but leaves the box empty returns the stored password.
        /// </summary>
        private string _GenerateSQLPassword()
        {
            var password = tbSQLPassword.Text;
            if ((ViewState["__SqlServer"] != null) && (ViewState["__SqlUser"] != null))
            {
                if (((string)ViewState["__SqlServer"] != tbSQLServerName.Text) || ((string)ViewState["__SqlUser"] != tbSQLUserName.Text))
                {
                    ViewState["__SqlServer"] = tbSQLServerName.Text;
                    ViewState["__SqlUser"] = tbSQLUserName.Text;
                    ViewState["__SqlPassword"] = tbSQLPassword.Text;
                }
                else
                {
                    if (string.IsNullOrEmpty(password) && ViewState["__SqlPassword"] != null)
                        password = (string)ViewState["__SqlPassword"];
                    else
                        ViewState["__SqlPassword"] = tbSQLPassword.Text;
                }
            }
            else
            {
                ViewState["__SqlServer"] = tbSQLServerName.Text;
                ViewState["__SqlUser"] = tbSQLUserName.Text;
                ViewState["__SqlPassword"] = tbSQLPassword.Text;
            }

            return password;
        }

        private void _FillDatabases()
        {
            lblError.Text = string.Empty;
            // Runs only while the SQL panel is shown and a server name has been typed. The
            // placeholder with an empty value always heads the list, so on failure it is the only
            // entry.
            if (pnSQLDS.Visible)
            {
                ddlSQLDbName.Items.Clear();
                ddlSQLDbName.Items.Add(new ListItem(ChartHelper.GetLocalizedString("SQLSelectDatabase"), string.Empty));
                if (!string.IsNullOrEmpty(tbSQLServerName.Text))
                {
                    // master is queried because it exists on every server and can list all
                    // databases before one has been chosen.
                    var connectionString = _GetLocalConnectionString("master");
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        var da = new SqlDataAdapter("SELECT [name] FROM sysdatabases", conn);
                        var schema = new DataSet();
                        try
                        {
                            da.Fill(schema);
                            foreach (DataRow row in schema.Tables[0].Rows)
                            {
                                ddlSQLDbName.Items.Add(new ListItem(row["name"].ToString(), row["name"].ToString()));
                            }
                            
                        }
                        catch(Exception ex)
                        {
                            // A failure to connect or list is shown to the user and logged,
                            // leaving only the placeholder.
                            lblError.Text = ex.Message;
                            TraceLogger.LogWebPartError(ex.ToString());
                        }
                        conn.Close();
                    }
                }
            }
        }

        private void _FillTables()
        {
            // Lists base tables and views of the selected database by name, after a placeholder
            // with an empty value. Without a server or a selected database only the placeholder
            // remains, and query errors are only logged.
            ddlSQLTableName.Items.Clear();
            ddlSQLTableName.Items.Add(new ListItem(ChartHelper.GetLocalizedString("SQLSelectTable"), string.Empty));
            if (!string.IsNullOrEmpty(tbSQLServerName.Text) && !string.IsNullOrEmpty(ddlSQLDbName.SelectedValue))
            {
                var connectionString = _GetLocalConnectionString(string.Empty);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    var da = new SqlDataAdapter(@"
SELECT [TABLE_NAME]
FROM [INFORMATION_SCHEMA].[TABLES]
WHERE [TABLE_TYPE] = 'BASE TABLE' OR [TABLE_TYPE] = 'VIEW'
ORDER BY [TABLE_NAME]", conn);
                    var schema = new DataSet();
                    try
                    {
                        da.Fill(schema);
                        foreach (DataRow row in schema.Tables[0].Rows)
                        {
                            ddlSQLTableName.Items.Add(new ListItem(row["TABLE_NAME"].ToString(), row["TABLE_NAME"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogWebPartError(ex.ToString());
                    }
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Classifies one column's SQL type as "number" or "datetime" for the X axis. It returns
        /// null when the column is not found, has another type or the query fails. The guard tests
        /// the form's server, database and table, not the arguments. Matching is by substring of
        /// DATA_TYPE, so bigint and smallmoney count as number and datetime2 and smalldatetime as
        /// datetime.
        /// </summary>
        private string _GetSQLXAxisType(string connectionString, string tableName, string columnName)
        {
            string retVal = null;

            if (!string.IsNullOrEmpty(tbSQLServerName.Text) && !string.IsNullOrEmpty(ddlSQLDbName.SelectedValue) &&
                    !string.IsNullOrEmpty(ddlSQLTableName.SelectedValue))
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    var da = new SqlDataAdapter(@"
SELECT [COLUMN_NAME], [DATA_TYPE]
FROM [INFORMATION_SCHEMA].[COLUMNS]
WHERE [TABLE_NAME] = @tableName AND [COLUMN_NAME] = @columnName", conn);
                    // Values are passed as parameters, so table and column names never enter the
                    // SQL text. Null arguments become empty strings, which match no row.
                    da.SelectCommand.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                    da.SelectCommand.Parameters.AddWithValue("@columnName", columnName ?? string.Empty);
                    var schema = new DataSet();
                    try
                    {
                        da.Fill(schema);
                        if ((schema.Tables != null) && (schema.Tables.Count > 0) &&
                            (schema.Tables[0].Rows != null) && (schema.Tables[0].Rows.Count > 0))
                        {
                            // Only the first matching row is read.
                            string sType = schema.Tables[0].Rows[0]["DATA_TYPE"].ToString();
                            if (sType.IndexOf("int") >= 0 || sType.IndexOf("decimal") >= 0 ||
                                 sType.IndexOf("float") >= 0 || sType.IndexOf("money") >= 0 ||
                                 sType.IndexOf("numeric") >= 0 || sType.IndexOf("real") >= 0)
                                retVal = "number";
                            // The date test runs after the number test, so it decides the result
                            // whenever both match.
                            if (sType.IndexOf("date") >= 0 && sType.IndexOf("datetimeoffset")<=0)
                                retVal = "datetime";
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reloads the column lists for the selected table. Every column goes to the labels list
        /// after a None entry with value "0", numeric and date columns go to the X list narrowed by
        /// type, and only numeric columns go to the Y list. For example, with Id int, Created
        /// datetime and Name nvarchar and no type, X offers Id and Created, Y offers Id, and labels
        /// offer None, Id, Created and Name.
        /// </summary>
        private void _ApplySQLTableInformation(string type)
        {
            // The labels list is reset even when no table is selected, but the X and Y lists are
            // cleared only after a successful query. Callers that switch types clear them first
            // when needed.
            ddlXAxisLabels.Items.Clear();
            ddlXAxisLabels.Items.Add(new ListItem(ChartHelper.GetLocalizedString("None"), "0"));
            if (!string.IsNullOrEmpty(tbSQLServerName.Text) && !string.IsNullOrEmpty(ddlSQLDbName.SelectedValue)
                && !string.IsNullOrEmpty(ddlSQLTableName.SelectedValue))
            {
                var connectionString = _GetLocalConnectionString(string.Empty);
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    var da = new SqlDataAdapter(@"
SELECT [COLUMN_NAME], [DATA_TYPE]
FROM [INFORMATION_SCHEMA].[COLUMNS]
WHERE [TABLE_NAME] = @tableName", conn);
                    da.SelectCommand.Parameters.AddWithValue("@tableName", ddlSQLTableName.SelectedValue);
                    var schema = new DataSet();
                    try
                    {
                        da.Fill(schema);
                        ddlSelectXAxis.Items.Clear();
                        ddlSelectYAxis.Items.Clear();
                        foreach (DataRow row in schema.Tables[0].Rows)
                        {
                            ddlXAxisLabels.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(), row["COLUMN_NAME"].ToString()));
                            // DATA_TYPE is lowercased here before the substring tests.
                            string s = row["DATA_TYPE"].ToString().ToLower();
                            if ((s.IndexOf("date") >= 0 && s.IndexOf("datetimeoffset")<0)
                                || s.IndexOf("int") >= 0 || s.IndexOf("decimal") >= 0 ||
                                 s.IndexOf("float") >= 0 || s.IndexOf("money") >= 0 ||
                                 s.IndexOf("numeric") >= 0 || s.IndexOf("real") >= 0)
                            {
                                if (string.IsNullOrEmpty(type))
                                {
                                    ddlSelectXAxis.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(), row["COLUMN_NAME"].ToString()));
                                }
                                else
                                {
                                    if (type == "number")
                                    {
                                        if (s.IndexOf("int") >= 0 || s.IndexOf("decimal") >= 0 ||
                                                s.IndexOf("float") >= 0 || s.IndexOf("money") >= 0 ||
                                                s.IndexOf("numeric") >= 0 || s.IndexOf("real") >= 0)
                                            ddlSelectXAxis.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(), row["COLUMN_NAME"].ToString()));
                                    }
                                    if (type == "datetime")
                                    {
                                        if (s.IndexOf("date") >= 0 && s.IndexOf("datetimeoffset") <= 0)
                                        ddlSelectXAxis.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(), row["COLUMN_NAME"].ToString()));
                                    }
                                }
                                if (s.IndexOf("int") >= 0 || s.IndexOf("decimal") >= 0 ||
                                                s.IndexOf("float") >= 0 || s.IndexOf("money") >= 0 ||
                                                s.IndexOf("numeric") >= 0 || s.IndexOf("real") >= 0)
                                    ddlSelectYAxis.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(), row["COLUMN_NAME"].ToString()));
                            }
                        }
                        // A datetime type locks the labels dropdown on None; any other type,
                        // including none, re-enables it.
                        if (type != "datetime")
                        {
                            ddlXAxisLabels.Enabled = true;
                        }
                        else
                        {
                            ddlXAxisLabels.Enabled = false;
                            ChartHelper.SelectDropDownItem(ddlXAxisLabels, "0");
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogWebPartError(ex.ToString());
                    }
                    conn.Close();
                }
            }
        }

        private void _UITranslate()
        {
            // Sets every localized caption on each render and wires each section header's click to
            // the client function VChart_CollapseExpand. The function receives the icon ID, the
            // panel ID and the image folder URL, and the icons start as the plus image from the
            // root web.
            ltChartType.Text = ChartHelper.GetLocalizedString("ChartType");
            ltExpGridProp.Text = ChartHelper.GetLocalizedString("GridProperties");
            ltExpAdvChProp.Text = ChartHelper.GetLocalizedString("AdvancedChartOptions");
            ltExpFontProp.Text = ChartHelper.GetLocalizedString("ChartFontsSettings");
            // Display is reset to none on every render, so a section the user opened closes again
            // after any postback that re-renders it. OnPreRender reopens the axes section when it
            // shows errors.
            pnExpGridProp.Style.Add(HtmlTextWriterStyle.Display, "none");
            pnExpAxesProp.Style.Add(HtmlTextWriterStyle.Display, "none");
            pnAdvChOptions.Style.Add(HtmlTextWriterStyle.Display, "none");
            pnExpFontProp.Style.Add(HtmlTextWriterStyle.Display, "none");
            imExpGridProp.ImageUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/images/PriradorChart/plusxp.gif";
            divExpGridProp.Attributes.Add("onclick", string.Format("VChart_CollapseExpand('{0}', '{1}', '{2}')",
                imExpGridProp.ClientID, pnExpGridProp.ClientID, SPContext.Current.Web.Url + "/_layouts/images/PriradorChart/"));
            imExpAxesProp.ImageUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/images/PriradorChart/plusxp.gif";
            divExpAxesProp.Attributes.Add("onclick", string.Format("VChart_CollapseExpand('{0}', '{1}', '{2}')",
                imExpAxesProp.ClientID, pnExpAxesProp.ClientID, SPContext.Current.Web.Url + "/_layouts/images/PriradorChart/"));
            imExpAdvChProp.ImageUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/images/PriradorChart/plusxp.gif";
            divExpAdvChProp.Attributes.Add("onclick", string.Format("VChart_CollapseExpand('{0}', '{1}', '{2}')",
                imExpAdvChProp.ClientID, pnAdvChOptions.ClientID, SPContext.Current.Web.Url + "/_layouts/images/PriradorChart/"));
            imExpFontProp.ImageUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/images/PriradorChart/plusxp.gif";
            divExpFontProp.Attributes.Add("onclick", string.Format("VChart_CollapseExpand('{0}', '{1}', '{2}')",
                imExpFontProp.ClientID, pnExpFontProp.ClientID, SPContext.Current.Web.Url + "/_layouts/images/PriradorChart/"));

            cbEnableChartZoom.Text = ChartHelper.GetLocalizedString("EnableChartZoom");
            cbShowValuesOnChart.Text = ChartHelper.GetLocalizedString("ShowValuesOnChart");
            cpChartBgColor.SelectColorCaption = ChartHelper.GetLocalizedString("ChartBgColor");
            cbShowChartTitle.Text = ChartHelper.GetLocalizedString("ShowChartTitle");
            ltChartTitleText.Text = ChartHelper.GetLocalizedString("ChartTitleText");
            ltChartTitlePosition.Text = ChartHelper.GetLocalizedString("ChartTitlePosition");
            cbShowChartLegend.Text = ChartHelper.GetLocalizedString("ShowChartLegend");
            ltChartLegendPosition.Text = ChartHelper.GetLocalizedString("ChartLegendPosition");
            lgDataSourcesList.InnerHtml = ChartHelper.GetLocalizedString("DataSourcesList");
            lbCreateNewDS.Text = ChartHelper.GetLocalizedString("CreateNewDS");
            ltDataSourceName.Text = ChartHelper.GetLocalizedString("DataSourceName");
            cbShowOnChart.Text = ChartHelper.GetLocalizedString("ShowOnChart");
            lgDataSourceType.InnerHtml = ChartHelper.GetLocalizedString("DataSourceType");
            lgSPListDS.InnerHtml = ChartHelper.GetLocalizedString("SPList");
            ltSelectWeb.Text = ChartHelper.GetLocalizedString("SelectSPSite");
            ltSelectList.Text = ChartHelper.GetLocalizedString("SelectSPList");
            ltSelectXAxis.Text = ChartHelper.GetLocalizedString("SelectXAxis");
            ltSelectYAxis.Text = ChartHelper.GetLocalizedString("SelectYAxis");
            lgXAxis.InnerHtml = ChartHelper.GetLocalizedString("XAxisProperties");
            ltXAxisLabel.Text = ChartHelper.GetLocalizedString("XAxisLabel");
            cpXAxisColor.SelectColorCaption = ChartHelper.GetLocalizedString("XAxisColor");
            cpChartColor.SelectColorCaption = ChartHelper.GetLocalizedString("ChartColor");
            lgYAxis.InnerHtml = ChartHelper.GetLocalizedString("YAxisProperties");
            ltYAxisLabel.Text = ChartHelper.GetLocalizedString("YAxisLabel");
            cpYAxisColor.SelectColorCaption = ChartHelper.GetLocalizedString("YAxisColor");
            btnSave.Text = ChartHelper.GetLocalizedString("Save");
            btnCancel.Text = ChartHelper.GetLocalizedString("Cancel");
            cbDrawGridLines.Text = ChartHelper.GetLocalizedString("DrawGridLines");
            cpGridLinesColor.SelectColorCaption = ChartHelper.GetLocalizedString("GridLinesColor");
            cpGridBorderColor.SelectColorCaption = ChartHelper.GetLocalizedString("GridBorderColor");
            ltGridBorderWidth.Text = ChartHelper.GetLocalizedString("GridBorderWidth");
            ltGridLineWidth.Text = ChartHelper.GetLocalizedString("GridLineWidth");
            cbDrawGridShadow.Text = ChartHelper.GetLocalizedString("DrawGridShadow");
            cbXAxisAutoscale.Text = ChartHelper.GetLocalizedString("AutoscaleAxis");
            ltXAxisMin.Text = ChartHelper.GetLocalizedString("XAxisMin");
            ltXAxisMax.Text = ChartHelper.GetLocalizedString("XAxisMax");
            ltExpAxesProp.Text = ChartHelper.GetLocalizedString("AxesProperties");
            lgXAxisCommonProps.InnerHtml = ChartHelper.GetLocalizedString("XAxis");
            lgYAxisCommonProps.InnerHtml = ChartHelper.GetLocalizedString("YAxis");
            cbYAxisAutoscale.Text = ChartHelper.GetLocalizedString("AutoscaleAxis");
            ltYAxisMin.Text = ChartHelper.GetLocalizedString("YAxisMin");
            ltYAxisMax.Text = ChartHelper.GetLocalizedString("YAxisMax");
            ltYGroupingOptions.Text = ChartHelper.GetLocalizedString("SelectYAxisGrouping");
            ltMarkerType.Text = ChartHelper.GetLocalizedString("MarkerType");
            cbShowMarkers.Text = ChartHelper.GetLocalizedString("ShowDataMarkers");
            ltListDSFilterOptions.Text = ChartHelper.GetLocalizedString("FilteringOptions");
            ltListDSSelectView.Text = ChartHelper.GetLocalizedString("SelectView");
            ltListDSDateAggregationUnit.Text = ChartHelper.GetLocalizedString("AggregationUnit");

            ltPieChartDiameter.Text = ChartHelper.GetLocalizedString("PieChartDiameter");
            ltPieChartSliceMargin.Text = ChartHelper.GetLocalizedString("PieChartSliceMargin");


            cbDrawStackedChart.Text = ChartHelper.GetLocalizedString("StackedChart");
            cbFillToZero.Text = ChartHelper.GetLocalizedString("FillChartToZero");
            cbHighlightDataPoints.Text = ChartHelper.GetLocalizedString("HighlightDataPoints");
            ltChartHeight.Text = ChartHelper.GetLocalizedString("ChartHeight");
            ltChartWidth.Text = ChartHelper.GetLocalizedString("ChartWidth");
            ltBarChartOrientation.Text = ChartHelper.GetLocalizedString("BarChartOrientation");
            ltBarWidth.Text = ChartHelper.GetLocalizedString("BarWidth");
            ltBarPadding.Text = ChartHelper.GetLocalizedString("BarPadding");
            ltBarMargin.Text = ChartHelper.GetLocalizedString("BarMargin");
            ltSQLServerName.Text = ChartHelper.GetLocalizedString("SQLServer");
            ltSQLUserName.Text = ChartHelper.GetLocalizedString("UserName");
            ltSQLPassword.Text = ChartHelper.GetLocalizedString("Password");
            btnBrowse.Text = ChartHelper.GetLocalizedString("Browse");
            ltSQLDbName.Text = ChartHelper.GetLocalizedString("DatabaseName");
            ltSQLTableName.Text = ChartHelper.GetLocalizedString("TableName");
            cbSQLUseTrustedConnection.Text = ChartHelper.GetLocalizedString("SQLUseTrustedConnection");
            lgSQLDS.InnerHtml = ChartHelper.GetLocalizedString("SQLServerProperties");
            ltSQLWhereClause.Text = ChartHelper.GetLocalizedString("SQLWhereClause");
            lgXmlDS.InnerHtml = ChartHelper.GetLocalizedString("XmlFileSettings");
            ltXmlFilePath.Text = ChartHelper.GetLocalizedString("XmlFilePath");
            ltXmlNamespaces.Text = ChartHelper.GetLocalizedString("XmlNamespaces");
            ltXmlDataRecordsPath.Text = ChartHelper.GetLocalizedString("XmlDataRecordsPath");
            ltXAxisType.Text = ChartHelper.GetLocalizedString("XAxisType");
            cbShowXAxisLabels.Text = ChartHelper.GetLocalizedString("ShowXAxisLabels");
            cbShowYAxisLabels.Text = ChartHelper.GetLocalizedString("ShowYAxisLabels");
            cbEnableChartExporting.Text = ChartHelper.GetLocalizedString("EnableChartExporting");
            cbEnableChartPrinting.Text = ChartHelper.GetLocalizedString("EnableChartPrinting");
            tecHCCS.ButtonText = ChartHelper.GetLocalizedString("EditChartTheme");
            ltXAxisLabelDropDown.Text = ChartHelper.GetLocalizedString("XAxisLabelsField");
            ltXAxisLabelTextBox.Text = ChartHelper.GetLocalizedString("XAxisLabelsField");
        }

        private void UIPrepareChartTypeProperies()
        {
            // ChartType
            ddlChartType.Items.Clear();
            // Builds the fixed option lists once, on the first load. Item values are what gets
            // stored and later selected by _FillChartProperties and the Edit command, so changing
            // a value breaks stored settings that use the old one.
            ddlChartType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("LineChart"), "Line"));
            ddlChartType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("BarChart"), "Bar"));
            ddlChartType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("PieChart"), "Pie"));

            // Chart Title Position
            ddlChartTitlePosition.Items.Clear();
            ddlChartTitlePosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Left"), "left"));
            ddlChartTitlePosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Center"), "center"));
            ddlChartTitlePosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Right"), "right"));

            // Chart Legend Position
            ddlChartLegendPosition.Items.Clear();
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("TopLeft"), "nw"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Top"), "n"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("TopRight"), "ne"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Right"), "e"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("BottomRight"), "se"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Bottom"), "s"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("BottomLeft"), "sw"));
            ddlChartLegendPosition.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Left"), "w"));

            // Grouping options
            ddlYGroupingOptions.Items.Clear();
            ddlYGroupingOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("None"), "none"));
            ddlYGroupingOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Sum"), "sum"));
            ddlYGroupingOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Average"), "average"));
            ddlYGroupingOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Amount"), "amount"));
            ddlYGroupingOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Percent"), "percent"));

            // Markers type
            ddlMarkerType.Items.Clear();
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("diamond"), "diamond"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("circle"), "circle"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("square"), "square"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("triangle"), "triangle"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("triangleDown"), "triangleDown"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("filledTriangle"), "filledTriangle"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("filledTriangleDown"), "filledTriangleDown"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("filledDiamond"), "filledDiamond"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("filledCircle"), "filledCircle"));
            ddlMarkerType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("filledSquare"), "filledSquare"));

            // Filtering options
            rblListDSFilterOptions.Items.Clear();
            rblListDSFilterOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("None1"), "none"));
            rblListDSFilterOptions.Items.Add(new ListItem(ChartHelper.GetLocalizedString("ListView"), "listview"));
            // The first option of each radio list is preselected, so filtering starts at none, the
            // X axis type at number and the data source type at SharePoint list.
            rblListDSFilterOptions.Items[0].Selected = true;
            rblXAxisType.Items.Clear();
            rblXAxisType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Number"), "number"));
            rblXAxisType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Datetime"), "datetime"));
            rblXAxisType.Items[0].Selected = true;

            // DataSourceType
            rblDataSourceType.Items.Clear();
            // These values are DataSourceType names, and the rest of the control compares the Type
            // column and the radio selection against them.
            rblDataSourceType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("SPList"), DataSourceType.SharePointList.ToString()));
            rblDataSourceType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("SQLServer"), DataSourceType.SQLList.ToString()));
            rblDataSourceType.Items.Add(new ListItem(ChartHelper.GetLocalizedString("XmlFile"), DataSourceType.Xml.ToString()));
            rblDataSourceType.Items[0].Selected = true;

            ddlListDSDateAggregationUnit.Items.Clear();
            ddlListDSDateAggregationUnit.Items.Add(new ListItem(ChartHelper.GetLocalizedString("None"), "none"));
            ddlListDSDateAggregationUnit.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Year"), "year"));
            ddlListDSDateAggregationUnit.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Month"), "month"));
            ddlListDSDateAggregationUnit.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Day"), "day"));
            ddlListDSDateAggregationUnit.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Hour"), "hour"));
            ddlListDSDateAggregationUnit.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Minute"), "minute"));
            ddlBarChartOrientation.Items.Clear();
            ddlBarChartOrientation.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Vertical"), "vertical"));
            ddlBarChartOrientation.Items.Add(new ListItem(ChartHelper.GetLocalizedString("Horizontal"), "horizontal"));
        }

        private void _SaveDataSource()
        {
            // Writes the editor into DataSourceTable. Page.Validate runs every validator on the
            // page, including the required-field checks. An invalid page returns before any change
            // and keeps the editor open, and nothing happens while no editor is open.
            Page.Validate();
            if (!Page.IsValid) return;

            if (!string.IsNullOrEmpty(_currentEditingDSId))
            {
                DataTable dt = this.DataSourceTable;
                DataRow currentDataSource = null;
                if (dt != null && dt.Rows != null)
                {
                    if (_currentEditingDSId == Guid.Empty.ToString())
                    {
                        // In create mode the new row gets a fresh ID and weight Count+1, for
                        // example 4 when three sources exist. It joins the table only after all
                        // its fields are set.
                        currentDataSource = dt.NewRow();
                        currentDataSource["ID"] = Guid.NewGuid();
                        currentDataSource["Weight"] = dt.Rows.Count + 1;
                    }
                    else
                    {
                        // In edit mode the row is found by comparing ID strings.
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (dr["ID"].ToString() == _currentEditingDSId)
                            {
                                currentDataSource = dr;
                                break;
                            }
                        }
                    }

                    // If the edited ID is no longer in the table, no row changes, but the grid is
                    // still rebound and the editor closes.
                    if (currentDataSource != null)
                    {
                        // Name, type, color and visibility are kept in columns for the grid. Color
                        // and visibility are repeated inside Params as DataSourceColor and
                        // DataSourceShowOnChart.
                        currentDataSource["Name"] = tbDataSourceName.Text.Trim();
                        currentDataSource["Type"] = rblDataSourceType.SelectedValue;
                        currentDataSource["ChartColor"] = cpChartColor.GetRgbString();
                        currentDataSource["AllowShow"] = cbShowOnChart.Checked;

                        // Params is rebuilt from scratch for the selected type, so keys the old
                        // JSON held but this method does not write are dropped on save.
                        Dictionary<string, string> dsParams = new Dictionary<string, string>();
                        if (rblDataSourceType.SelectedValue == DataSourceType.SharePointList.ToString())
                        {
                            dsParams.Add("WebId", ddlSelectWeb.SelectedValue);
                            dsParams.Add("ListId", ddlSelectList.SelectedValue);
                            dsParams.Add("ShowValuesOnChart", cbShowValuesOnChart.Checked.ToString());
                            dsParams.Add("XAxisFieldId", ddlSelectXAxis.SelectedValue);
                            dsParams.Add("XAxisLabelsField", ddlXAxisLabels.SelectedValue);
                            // XAxisType is derived from the field's definition and left out when
                            // it is neither number nor datetime. _GetXAxisType() later reads this
                            // key from the first row to filter the X fields of other sources.
                            string sTemp = _GetXAxisType(ddlSelectWeb.SelectedValue, ddlSelectList.SelectedValue, ddlSelectXAxis.SelectedValue);
                            if (!string.IsNullOrEmpty(sTemp))
                                dsParams.Add("XAxisType", sTemp);
                            dsParams.Add("YAxisFieldId", ddlSelectYAxis.SelectedValue);
                            dsParams.Add("YAxisGrouping", ddlYGroupingOptions.SelectedValue);
                            dsParams.Add("DataSourceShowOnChart", cbShowOnChart.Checked.ToString());
                            dsParams.Add("DataSourceColor", cpChartColor.GetRgbString());
                            dsParams.Add("ShowMarkers", cbShowMarkers.Checked.ToString());
                            dsParams.Add("MarkerType", ddlMarkerType.SelectedValue);
                            dsParams.Add("ListFilterType", rblListDSFilterOptions.SelectedValue);
                            if (rblListDSFilterOptions.SelectedValue == "listview")
                                dsParams.Add("ListViewId", ddlListDSSelectView.SelectedValue);

                            // The aggregation unit is saved only while its panel is visible, which
                            // the handlers tie to a datetime X axis.
                            if (pnListDSDateAggregationUnit.Visible)
                            {
                                dsParams.Add("XAxisDateAggregationUnit", ddlListDSDateAggregationUnit.SelectedValue);
                            }

                            // Only the keys the data-label editor returns are stored, under the
                            // DataLabels names that the Edit command reads back.
                            Dictionary<string, object> propsDataLabelsFont = fscDataLabels.BuildSettings();
                            if (propsDataLabelsFont != null)
                            {
                                if (propsDataLabelsFont.ContainsKey("FontSize"))
                                    dsParams.Add("DataLabelsFontSize", propsDataLabelsFont["FontSize"].ToString());
                                if (propsDataLabelsFont.ContainsKey("TextPositionX"))
                                    dsParams.Add("DataLabelsPositionX", propsDataLabelsFont["TextPositionX"].ToString());
                                if (propsDataLabelsFont.ContainsKey("TextPositionY"))
                                    dsParams.Add("DataLabelsPositionY", propsDataLabelsFont["TextPositionY"].ToString());
                            }
                        }
                        else if (rblDataSourceType.SelectedValue == DataSourceType.SQLList.ToString())
                        {
                            dsParams.Add("SQLServer", tbSQLServerName.Text.Trim());
                            dsParams.Add("SQLUseTrustedConnection", cbSQLUseTrustedConnection.Checked.ToString());
                            if (!cbSQLUseTrustedConnection.Checked)
                            {
                                dsParams.Add("SQLUserName", tbSQLUserName.Text.Trim());
                                // The password saved in Params comes from _GenerateSQLPassword, so
                                // an empty box with unchanged server and user keeps the stored
                                // password. SaveViewState later moves it into the cache before
                                // view state is written.
                                dsParams.Add("SQLPassword", _GenerateSQLPassword());
                            }
                            dsParams.Add("SQLDatabaseName", ddlSQLDbName.SelectedValue);
                            dsParams.Add("SQLTableName", ddlSQLTableName.SelectedValue);
                            dsParams.Add("XAxisFieldId", ddlSelectXAxis.SelectedValue);
                            dsParams.Add("XAxisLabelsField", ddlXAxisLabels.SelectedValue);
                            dsParams.Add("YAxisFieldId", ddlSelectYAxis.SelectedValue);
                            dsParams.Add("ShowValuesOnChart", cbShowValuesOnChart.Checked.ToString());
                            // The column type is queried with the form's connection after the axis
                            // choice, so XAxisType reflects the selected X column.
                            string sTemp = _GetSQLXAxisType(_GetLocalConnectionString(ddlSQLDbName.SelectedValue),
                                ddlSQLTableName.SelectedValue,
                                ddlSelectXAxis.SelectedValue);
                            if (!string.IsNullOrEmpty(sTemp))
                                dsParams.Add("XAxisType", sTemp);
                            dsParams.Add("YAxisGrouping", ddlYGroupingOptions.SelectedValue);
                            dsParams.Add("DataSourceShowOnChart", cbShowOnChart.Checked.ToString());
                            dsParams.Add("DataSourceColor", cpChartColor.GetRgbString());
                            dsParams.Add("ShowMarkers", cbShowMarkers.Checked.ToString());
                            dsParams.Add("MarkerType", ddlMarkerType.SelectedValue);
                            if (pnListDSDateAggregationUnit.Visible)
                            {
                                dsParams.Add("XAxisDateAggregationUnit", ddlListDSDateAggregationUnit.SelectedValue);
                            }

                            Dictionary<string, object> propsDataLabelsFont = fscDataLabels.BuildSettings();
                            if (propsDataLabelsFont != null)
                            {
                                if (propsDataLabelsFont.ContainsKey("FontSize"))
                                    dsParams.Add("DataLabelsFontSize", propsDataLabelsFont["FontSize"].ToString());
                                if (propsDataLabelsFont.ContainsKey("TextPositionX"))
                                    dsParams.Add("DataLabelsPositionX", propsDataLabelsFont["TextPositionX"].ToString());
                                if (propsDataLabelsFont.ContainsKey("TextPositionY"))
                                    dsParams.Add("DataLabelsPositionY", propsDataLabelsFont["TextPositionY"].ToString());
                            }

                            // An empty where clause is left out of Params entirely.
                            if (!string.IsNullOrEmpty(tbSQLWhereClause.Text))
                                dsParams.Add("SQLWhereClause", tbSQLWhereClause.Text.Trim());
                        }
                        else if (rblDataSourceType.SelectedValue == DataSourceType.Xml.ToString())
                        {
                            dsParams.Add("ShowValuesOnChart", cbShowValuesOnChart.Checked.ToString());
                            dsParams.Add("XmlFilePath", tbXmlFilePath.Text.Trim());
                            dsParams.Add("XmlNamespaces", tbXmlNamespaces.Text.Trim());
                            dsParams.Add("XmlDataRecordsPath", tbXmlDataRecordsPath.Text.Trim());
                            dsParams.Add("XAxisFieldId", tbSelectXAxis.Text.Trim());
                            dsParams.Add("XAxisLabelsField", tbXAxisLabels.Text.Trim());
                            // For XML, the axis type comes straight from the radio list, and the
                            // axis and label fields are free text.
                            dsParams.Add("XAxisType", rblXAxisType.SelectedValue);
                            dsParams.Add("YAxisFieldId", tbSelectYAxis.Text.Trim());
                            dsParams.Add("YAxisGrouping", ddlYGroupingOptions.SelectedValue);
                            dsParams.Add("DataSourceShowOnChart", cbShowOnChart.Checked.ToString());
                            dsParams.Add("DataSourceColor", cpChartColor.GetRgbString());
                            dsParams.Add("ShowMarkers", cbShowMarkers.Checked.ToString());
                            dsParams.Add("MarkerType", ddlMarkerType.SelectedValue);
                            if (pnListDSDateAggregationUnit.Visible)
                            {
                                dsParams.Add("XAxisDateAggregationUnit", ddlListDSDateAggregationUnit.SelectedValue);
                            }

                            Dictionary<string, object> propsDataLabelsFont = fscDataLabels.BuildSettings();
                            if (propsDataLabelsFont != null)
                            {
                                if (propsDataLabelsFont.ContainsKey("FontSize"))
                                    dsParams.Add("DataLabelsFontSize", propsDataLabelsFont["FontSize"].ToString());
                                if (propsDataLabelsFont.ContainsKey("TextPositionX"))
                                    dsParams.Add("DataLabelsPositionX", propsDataLabelsFont["TextPositionX"].ToString());
                                if (propsDataLabelsFont.ContainsKey("TextPositionY"))
                                    dsParams.Add("DataLabelsPositionY", propsDataLabelsFont["TextPositionY"].ToString());
                            }
                        }

                        var serializer = new JavaScriptSerializer();
                        currentDataSource["Params"] = serializer.Serialize(dsParams);

                    }

                    // Only in create mode is the row added to the table now; an edited row was
                    // changed in place.
                    if (_currentEditingDSId == Guid.Empty.ToString())
                    {
                        dt.Rows.Add(currentDataSource);
                    }
                    dt.AcceptChanges();
                    // Reassigning stores the table in view state. This matters when the getter had
                    // built a new empty table, as it does before the first source exists.
                    this.DataSourceTable = dt;
                    _FillDataSources(true);
                    _currentEditingDSId = null;
                    pnDataSourceConfig.Visible = false;
                }
            }
        }

        /// <summary>
        /// Checks manual axis bounds only for panels that are shown, using double.TryParse with the
        /// current culture. It stops at the first text that does not parse, shows that error label
        /// and returns false. Labels of inputs checked earlier are hidden; later ones keep their
        /// state. For example, a valid X minimum and an X maximum of "abc" hide the first error,
        /// show the second and skip Y.
        /// </summary>
        internal bool ValidateAxisBounds()
        {
            bool retVal = true;
            if (pnXAxisBounds.Visible)
            {
                double dblTemp = double.MaxValue;
                if (!double.TryParse(tbXAxisMin.Text.Trim(), out dblTemp))
                {
                    lbXAxisMinValueError.Visible = true;
                    return false;
                }
                else
                {
                    lbXAxisMinValueError.Visible = false;
                }
                dblTemp = double.MinValue;
                if (!double.TryParse(tbXAxisMax.Text.Trim(), out dblTemp))
                {
                    lbXAxisMaxValueError.Visible = true;
                    return false;
                }
                else
                {
                    lbXAxisMaxValueError.Visible = false;
                }
            }
            if (pnYAxisBounds.Visible)
            {
                double dblTemp = double.MaxValue;
                if (!double.TryParse(tbYAxisMin.Text.Trim(), out dblTemp))
                {
                    lbYAxisMinValueError.Visible = true;
                    return false;
                }
                else
                {
                    lbYAxisMinValueError.Visible = false;
                }
                dblTemp = double.MinValue;
                if (!double.TryParse(tbYAxisMax.Text.Trim(), out dblTemp))
                {
                    lbYAxisMaxValueError.Visible = true;
                    return false;
                }
                else
                {
                    lbYAxisMaxValueError.Visible = false;
                }
            }
            return retVal;
        }

        public string GetDSTitle(bool val, string sName, string sType)
        {
            // Builds the grid caption for a source: an icon chosen by type and enabled state, with
            // a localized Enabled or Disabled tooltip, followed by the name. The name is
            // HTML-encoded first because the result is emitted as markup, and an unknown type
            // returns the encoded name alone.
            sName = HttpUtility.HtmlEncode(sName);
            if (sType == DataSourceType.SharePointList.ToString())
            {
                if (val)
                {
                    return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ChartHelper.GetImageUrl(this.Page, "spsource.gif"),
                        sName,
                        ChartHelper.GetLocalizedString("Enabled"));
                }
                else
                {
                    return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ChartHelper.GetImageUrl(this.Page, "spsource_grey.gif"),
                        sName,
                        ChartHelper.GetLocalizedString("Disabled"));
                }
            }
            else if (sType == DataSourceType.SQLList.ToString())
            {
                if (val)
                {
                    return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ChartHelper.GetImageUrl(this.Page, "sql_source.gif"),
                        sName,
                        ChartHelper.GetLocalizedString("Enabled"));
                }
                else
                {
                    return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ChartHelper.GetImageUrl(this.Page, "sql_source_grey.gif"),
                        sName,
                        ChartHelper.GetLocalizedString("Disabled"));
                }
            }
            else if (sType == DataSourceType.Xml.ToString())
            {
                if (val)
                {
                    return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ChartHelper.GetImageUrl(this.Page, "xml.gif"),
                        sName,
                        ChartHelper.GetLocalizedString("Enabled"));
                }
                else
                {
                    return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ChartHelper.GetImageUrl(this.Page, "xml-grey.gif"),
                        sName,
                        ChartHelper.GetLocalizedString("Disabled"));
                }
            }
            return sName;
        }

        private void _FillDataSources(bool fromUI)
        {
            // Binds the sources grid. With fromUI, it rebinds the current DataSourceTable.
            // Otherwise rows are rebuilt from Properties["DataSources"], sorted by Weight and
            // stored as DataSourceTable, but only when at least one source exists, so an empty
            // configuration leaves table and grid as they were. In every case the row buttons then
            // get their icons and tooltips.
            if (fromUI)
            {
                dgSources.DataSource = DataSourceTable;
                dgSources.DataBind();
            }
            else if (Properties != null && Properties.ContainsKey("DataSources") 
                && Properties["DataSources"] != null)
            {
                DataSourceConfig listConfiguration = (DataSourceConfig)Properties["DataSources"];

                DataTable dt = new DataTable();
                dt.Columns.Add(new DataColumn("ID", typeof(Guid)));
                dt.Columns.Add(new DataColumn("Weight", typeof(int)));
                dt.Columns.Add(new DataColumn("Name", typeof(string)));
                dt.Columns.Add(new DataColumn("Type", typeof(string)));
                dt.Columns.Add(new DataColumn("ChartColor", typeof(string)));
                dt.Columns.Add(new DataColumn("AllowShow", typeof(bool)));
                dt.Columns.Add(new DataColumn("Params", typeof(string)));

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                foreach (DataSourceSetting ds in listConfiguration.DataSources)
                {
                    DataRow dr = dt.NewRow();
                    dr["ID"] = ds.ID;
                    dr["Weight"] = ds.Weight;
                    // The string column holds the type as text, and the rest of the control
                    // compares that text with DataSourceType names.
                    dr["Type"] = ds.DataSourceType;
                    dr["Name"] = ds.Name;
                    // props
                    if (ds.DataSourceParams != null)
                    {
                        // A missing color falls back to light gray "rgb(200,200,200)" and missing
                        // visibility falls back to shown. The full parameter set, SQL passwords
                        // included, is kept as JSON in Params.
                        if (ds.DataSourceParams.ContainsKey("DataSourceColor"))
                            dr["ChartColor"] = ds.DataSourceParams["DataSourceColor"];
                        else dr["ChartColor"] = "rgb(200,200,200)";
                        if (ds.DataSourceParams.ContainsKey("DataSourceShowOnChart"))
                            dr["AllowShow"] = bool.Parse(ds.DataSourceParams["DataSourceShowOnChart"]);
                        else
                            dr["AllowShow"] = true;
                        dr["Params"] = serializer.Serialize(ds.DataSourceParams);
                    }
                    else
                    {
                        // Without parameters, the same defaults apply and Params stays DBNull.
                        dr["ChartColor"] = "rgb(200,200,200)";
                        dr["AllowShow"] = true;

                    }
                    dt.Rows.Add(dr);
                }

                if (dt.Rows != null && dt.Rows.Count > 0)
                {
                    // Sorting by Weight makes row positions match the grid order that the Up,
                    // Down, Edit and Delete commands index into.
                    var vw = new DataView(dt);
                    vw.Sort = "Weight";
                    dt = vw.ToTable();

                    dgSources.DataSource = dt;
                    DataSourceTable = dt;
                    dgSources.DataBind();
                }
            }

            foreach (DataGridItem item in dgSources.Items)
            {
                // Buttons are looked up by their IDs lbEdit, lbDelete, lbDown and lbUp and may be
                // absent. Their text is replaced with image markup.
                var editBtn = (LinkButton)item.FindControl("lbEdit");
                if (editBtn != null)
                    editBtn.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                         ChartHelper.GetLocalizedString("Edit"), ChartHelper.GetImageUrl(this.Page, "edit.gif"));

                var deleteBtn = (LinkButton)item.FindControl("lbDelete");
                if (deleteBtn != null)
                {
                    deleteBtn.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                            ChartHelper.GetLocalizedString("Delete"), ChartHelper.GetImageUrl(this.Page, "delete.gif"));
                    // The delete button asks for confirmation in the browser and cancels the
                    // postback when the user declines.
                    deleteBtn.Attributes.Add("onclick", "if(!confirm('" + ChartHelper.GetLocalizedString("DeleteConfirm") + "')) return false;");
                }
                var downBtn = (LinkButton)item.FindControl("lbDown");
                if (downBtn != null)
                {
                    downBtn.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                            ChartHelper.GetLocalizedString("Down"), ChartHelper.GetImageUrl(this.Page, "arrowdown.png"));
                    // Hiding Down on the last row and Up on the first keeps those commands within
                    // the table's positions. Only visibility changes, so the buttons still take up
                    // their space.
                    if (item.ItemIndex == dgSources.Items.Count - 1)
                        downBtn.Style.Add("visibility", "hidden");
                }
                var upBtn = (LinkButton)item.FindControl("lbUp");
                if (upBtn != null)
                {
                    upBtn.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                            ChartHelper.GetLocalizedString("Up"), ChartHelper.GetImageUrl(this.Page, "arrowup.png"));
                    if (item.ItemIndex == 0)
                        upBtn.Style.Add("visibility", "hidden");
                }

            }
        }

        private string _GetXAxisType()
        {
            // Returns the X axis type the other sources impose, read from the first row's
            // XAxisType parameter. It returns null when no type is imposed: with no rows, or with
            // a single row while the editor is closed or editing that row. Three rows whose first
            // has "datetime" give "datetime", and a single row while a new source is created gives
            // that row's type.
            string retVal = null;
            if ((DataSourceTable == null) || (DataSourceTable.Rows.Count == 0) || (
                (DataSourceTable.Rows.Count == 1)&&(_currentEditingDSId != Guid.Empty.ToString())))
                return retVal;

            DataRow item = DataSourceTable.Rows[0];
            var serializer = new JavaScriptSerializer();
            if (item["Params"] != null)
            {
                Dictionary<string, string> props = serializer.Deserialize<Dictionary<string, string>>(item["Params"].ToString());
                if (props.ContainsKey("XAxisType"))
                    retVal = props["XAxisType"];
            }
            return retVal;
        }

        private string _GetXAxisType(string sWebId, string sListId, string sField)
        {
            // Classifies a list field by its definition. Integer and number fields, and calculated
            // fields with such output, give "number"; date fields and calculated dates give
            // "datetime". Other types, currency included, give an empty string, as does a failure
            // to find the list or field inside the try.
            string retVal = "";
            
            // Runs elevated; callers pass IDs taken from the web and list dropdowns, which were
            // filtered for the current user.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite sitecollection = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = sitecollection.OpenWeb(new Guid(sWebId)))
                    {
                        try
                        {
                            var list = web.Lists[new Guid(sListId)];
                            var field = list.Fields[new Guid(sField)];
                            if (field.Type == SPFieldType.Integer || field.Type == SPFieldType.Number ||
                                (field.Type == SPFieldType.Calculated &&
                                    ((field as SPFieldCalculated).OutputType == SPFieldType.Integer ||
                                        (field as SPFieldCalculated).OutputType == SPFieldType.Number)))
                                retVal = "number";
                            if (field.Type == SPFieldType.DateTime ||
                                (field.Type == SPFieldType.Calculated && (field as SPFieldCalculated).OutputType == SPFieldType.DateTime))
                                retVal = "datetime";
                        }
                        catch
                        {
                        }
                    }
                }
            });
            return retVal;

        }

        internal Dictionary<string, object> BuildChartOptions()
        {
            // Reads the chart-wide controls into the dictionary the host stores, and every key
            // here must match what _FillChartProperties reads. Values are stored as numbers or
            // booleans, except axis bounds and pie settings, which are stored as text.
            Dictionary<string, object> retVal = new Dictionary<string, object>();
            retVal.Add("ChartType", ddlChartType.SelectedValue);
            retVal.Add("ChartBgColor", cpChartBgColor.GetRgbString());
            retVal.Add("EnableChartPrinting", cbEnableChartPrinting.Checked);
            retVal.Add("EnableChartExporting", cbEnableChartExporting.Checked);
            retVal.Add("EnableChartZoom", cbEnableChartZoom.Checked);
            retVal.Add("ShowChartTitle", cbShowChartTitle.Checked);
            retVal.Add("ChartTitle", tbChartTitleText.Text.Trim());
            retVal.Add("ChartTitlePosition", ddlChartTitlePosition.SelectedValue);
            retVal.Add("ShowChartLegend", cbShowChartLegend.Checked);
            retVal.Add("ChartLegendPosition", ddlChartLegendPosition.SelectedValue);
            retVal.Add("DrawGridLines", cbDrawGridLines.Checked);
            retVal.Add("GridLinesColor", cpGridLinesColor.GetRgbString());
            retVal.Add("GridBorderColor", cpGridBorderColor.GetRgbString());
            int iTemp = -1;
            // int.TryParse sets iTemp to 0 when the text does not parse, so an empty width is
            // stored as 0. _FillChartProperties shows values of 0 or more and blanks negatives.
            int.TryParse(tbGridBorderWidth.Text.Trim(), out iTemp);
            retVal.Add("GridBorderWidth", iTemp);
            iTemp = -1;
            int.TryParse(tbGridLineWidth.Text.Trim(), out iTemp);
            retVal.Add("GridLineWidth", iTemp);
            retVal.Add("DrawGridShadow", cbDrawGridShadow.Checked);
            retVal.Add("ShowXAxisLabels", cbShowXAxisLabels.Checked);
            retVal.Add("XAxisAutoscale", cbXAxisAutoscale.Checked);
            retVal.Add("ShowYAxisLabels", cbShowYAxisLabels.Checked);
            retVal.Add("YAxisAutoscale", cbYAxisAutoscale.Checked);
            retVal.Add("XAxisColor", cpXAxisColor.GetRgbString());
            retVal.Add("YAxisColor", cpYAxisColor.GetRgbString());

            // Manual bounds are written only without autoscale and only when the text parses. They
            // are stored as text formatted in the current culture.
            if (!cbXAxisAutoscale.Checked)
            {
                double dblTemp = double.MaxValue;
                if (double.TryParse(tbXAxisMin.Text.Trim(), out dblTemp))
                    retVal.Add("XAxisMin", dblTemp.ToString());
                if (double.TryParse(tbXAxisMax.Text.Trim(), out dblTemp))
                    retVal.Add("XAxisMax", dblTemp.ToString());
            }
            if (!cbYAxisAutoscale.Checked)
            {
                double dblTemp = double.MaxValue;
                if (double.TryParse(tbYAxisMin.Text.Trim(), out dblTemp))
                    retVal.Add("YAxisMin", dblTemp.ToString());
                if (double.TryParse(tbYAxisMax.Text.Trim(), out dblTemp))
                    retVal.Add("YAxisMax", dblTemp.ToString());
            }
            retVal.Add("XAxisLabel", tbXAxisLabel.Text.Trim());
            retVal.Add("YAxisLabel", tbYAxisLabel.Text.Trim());
            // Add Pie Chart Specific Properties
            if (ddlChartType.SelectedValue == "Pie")
            {
                // Pie settings are saved only for pie charts and only when they parse to a
                // positive integer. The trimmed text is stored, so " 200 " becomes "200".
                iTemp = -1;
                if (int.TryParse(tbPieChartDiameter.Text.Trim(), out iTemp) && (iTemp > 0))
                    retVal.Add("PieChartDiameter", tbPieChartDiameter.Text.Trim());
                iTemp = -1;
                if (int.TryParse(tbPieChartSliceMargin.Text.Trim(), out iTemp) && (iTemp > 0))
                    retVal.Add("PieChartSliceMargin", tbPieChartSliceMargin.Text.Trim());
            }

            retVal.Add("StackedChart", cbDrawStackedChart.Checked);
            retVal.Add("FillToZero", cbFillToZero.Checked);
            retVal.Add("HighlightDataPoints", cbHighlightDataPoints.Checked);
            iTemp = -1;
            // Sizes follow one rule: unparseable text stores -1, a positive integer stores the
            // number, and zero or a negative value stores no key. For example, "" gives -1, "0"
            // gives nothing and "400" gives 400.
            if (int.TryParse(tbChartHeight.Text.Trim(), out iTemp))
            {
                if (iTemp > 0)
                    retVal.Add("ChartHeight", iTemp);
            }
            else
            {
                retVal.Add("ChartHeight", -1);
            }
            iTemp = -1;
            if (int.TryParse(tbChartWidth.Text.Trim(), out iTemp))
            {
                if (iTemp > 0)
                    retVal.Add("ChartWidth", iTemp);
            }
            else
            {
                retVal.Add("ChartWidth", -1);
            }
            retVal.Add("BarChartOrientation", ddlBarChartOrientation.SelectedValue);
            iTemp = -1;
            if (int.TryParse(tbBarWidth.Text.Trim(), out iTemp))
            {
                if (iTemp > 0)
                    retVal.Add("BarWidth", iTemp);
            }
            else
            {
                retVal.Add("BarWidth", -1);
            }
            iTemp = -1;
            float fTemp = -1;
            // Bar padding and margin accept fractions. Negative values store no key and
            // unparseable text stores -1. The margin key is spelled BarMarging here and in
            // _FillChartProperties, and both must keep the same spelling.
            if (float.TryParse(tbBarPadding.Text.Trim(), out fTemp))
            {
                if (fTemp >= 0)
                    retVal.Add("BarPadding", fTemp);
            }
            else
            {
                retVal.Add("BarPadding", -1);
            }
            fTemp = -1;
            if (float.TryParse(tbBarMargin.Text.Trim(), out fTemp))
            {
                if (fTemp >= 0)
                    retVal.Add("BarMarging", fTemp);
            }
            else
            {
                retVal.Add("BarMarging", -1);
            }
            // The theme text from the editor is stored as is under HCCS.
            retVal.Add("HCCS", tecHCCS.Text.Trim());
            // For each font editor, color is included only when the editor returns it, a missing
            // size becomes -1 and missing positions become 0. Values go through int.Parse, so the
            // editor must return integral values.
            Dictionary<string, object> propsTitle = fscTitle.BuildSettings();
            if (propsTitle != null)
            {
                if (propsTitle.ContainsKey("FontColor"))
                    retVal.Add("TitleFontColor", int.Parse(propsTitle["FontColor"].ToString()));
                if (propsTitle.ContainsKey("FontSize"))
                    retVal.Add("TitleFontSize", int.Parse(propsTitle["FontSize"].ToString()));
                else
                    retVal.Add("TitleFontSize", -1);
                if (propsTitle.ContainsKey("TextPositionX"))
                    retVal.Add("TitlePositionX", int.Parse(propsTitle["TextPositionX"].ToString()));
                else
                    retVal.Add("TitlePositionX", 0);
                if (propsTitle.ContainsKey("TextPositionY"))
                    retVal.Add("TitlePositionY", int.Parse(propsTitle["TextPositionY"].ToString()));
                else
                    retVal.Add("TitlePositionY", 0);
            }

            Dictionary<string, object> propsLegend = fscLegend.BuildSettings();
            if (propsLegend != null)
            {
                if (propsLegend.ContainsKey("FontColor"))
                    retVal.Add("LegendFontColor", int.Parse(propsLegend["FontColor"].ToString()));
                if (propsLegend.ContainsKey("FontSize"))
                    retVal.Add("LegendFontSize", int.Parse(propsLegend["FontSize"].ToString()));
                else
                    retVal.Add("LegendFontSize", -1);
                if (propsLegend.ContainsKey("TextPositionX"))
                    retVal.Add("LegendPositionX", int.Parse(propsLegend["TextPositionX"].ToString()));
                else
                    retVal.Add("LegendPositionX", 0);
                if (propsLegend.ContainsKey("TextPositionY"))
                    retVal.Add("LegendPositionY", int.Parse(propsLegend["TextPositionY"].ToString()));
                else
                    retVal.Add("LegendPositionY", 0);
            }

            // The tooltip editor contributes only color and size here.
            Dictionary<string, object> propsTooltip = fscTooltip.BuildSettings();
            if (propsTooltip != null)
            {
                if (propsTooltip.ContainsKey("FontColor"))
                    retVal.Add("TooltipFontColor", int.Parse(propsTooltip["FontColor"].ToString()));
                if (propsTooltip.ContainsKey("FontSize"))
                    retVal.Add("TooltipFontSize", int.Parse(propsTooltip["FontSize"].ToString()));
                else
                    retVal.Add("TooltipFontSize", -1);
            }

            Dictionary<string, object> propsXAxis = fscXAxis.BuildSettings();
            if (propsXAxis != null)
            {
                if (propsXAxis.ContainsKey("FontColor"))
                    retVal.Add("XAxisFontColor", int.Parse(propsXAxis["FontColor"].ToString()));
                if (propsXAxis.ContainsKey("FontSize"))
                    retVal.Add("XAxisFontSize", int.Parse(propsXAxis["FontSize"].ToString()));
                else
                    retVal.Add("XAxisFontSize", -1);
                if (propsXAxis.ContainsKey("TextPositionX"))
                    retVal.Add("XAxisLabelsPositionX", int.Parse(propsXAxis["TextPositionX"].ToString()));
                else
                    retVal.Add("XAxisLabelsPositionX", 0);
                if (propsXAxis.ContainsKey("TextPositionY"))
                    retVal.Add("XAxisLabelsPositionY", int.Parse(propsXAxis["TextPositionY"].ToString()));
                else
                    retVal.Add("XAxisLabelsPositionY", 0);
            }
            Dictionary<string, object> propsYAxis = fscYAxis.BuildSettings();
            if (propsYAxis != null)
            {
                if (propsYAxis.ContainsKey("FontColor"))
                    retVal.Add("YAxisFontColor", int.Parse(propsYAxis["FontColor"].ToString()));
                if (propsYAxis.ContainsKey("FontSize"))
                    retVal.Add("YAxisFontSize", int.Parse(propsYAxis["FontSize"].ToString()));
                else
                    retVal.Add("YAxisFontSize", -1);
                if (propsYAxis.ContainsKey("TextPositionX"))
                    retVal.Add("YAxisLabelsPositionX", int.Parse(propsYAxis["TextPositionX"].ToString()));
                else
                    retVal.Add("YAxisLabelsPositionX", 0);
                if (propsYAxis.ContainsKey("TextPositionY"))
                    retVal.Add("YAxisLabelsPositionY", int.Parse(propsYAxis["TextPositionY"].ToString()));
                else
                    retVal.Add("YAxisLabelsPositionY", 0);
            }
            return retVal;
        }

        private void _FillChartProperties()
        {
            // Copies stored chart settings into the controls on first load. Each key is optional,
            // and a missing key leaves the control's initial state. Values are parsed from their
            // text, except GridBorderWidth and GridLineWidth, which are cast and so must be boxed
            // ints, as BuildChartOptions stores them. Dropdown values must exist among the items
            // built by UIPrepareChartTypeProperies.
            if (Properties != null)
            {
                if (Properties.ContainsKey("ChartType"))
                    ddlChartType.SelectedValue = Properties["ChartType"].ToString();
                if (Properties.ContainsKey("EnableChartZoom"))
                    cbEnableChartZoom.Checked = bool.Parse(Properties["EnableChartZoom"].ToString());
                if (Properties.ContainsKey("EnableChartPrinting"))
                    cbEnableChartPrinting.Checked = bool.Parse(Properties["EnableChartPrinting"].ToString());
                if (Properties.ContainsKey("EnableChartExporting"))
                    cbEnableChartExporting.Checked = bool.Parse(Properties["EnableChartExporting"].ToString());
                if (Properties.ContainsKey("ChartBgColor"))
                    cpChartBgColor.ApplyColor(ChartHelper.RgbStringToArgb(Properties["ChartBgColor"].ToString()));
                if (Properties.ContainsKey("ShowChartTitle"))
                    cbShowChartTitle.Checked = bool.Parse(Properties["ShowChartTitle"].ToString());
                if (Properties.ContainsKey("ChartTitle"))
                    tbChartTitleText.Text = Properties["ChartTitle"].ToString();
                if (Properties.ContainsKey("ChartTitlePosition"))
                    ddlChartTitlePosition.SelectedValue = Properties["ChartTitlePosition"].ToString();
                if (Properties.ContainsKey("ShowChartLegend"))
                    cbShowChartLegend.Checked = bool.Parse(Properties["ShowChartLegend"].ToString());
                if (Properties.ContainsKey("ChartLegendPosition"))
                    ddlChartLegendPosition.SelectedValue = Properties["ChartLegendPosition"].ToString();
                if (Properties.ContainsKey("DrawGridLines"))
                    cbDrawGridLines.Checked = bool.Parse(Properties["DrawGridLines"].ToString());
                if (Properties.ContainsKey("GridLinesColor"))
                    cpGridLinesColor.ApplyColor(ChartHelper.RgbStringToArgb(Properties["GridLinesColor"].ToString()));
                if (Properties.ContainsKey("GridBorderColor"))
                    cpGridBorderColor.ApplyColor(ChartHelper.RgbStringToArgb(Properties["GridBorderColor"].ToString()));
                if (Properties.ContainsKey("GridBorderWidth"))
                {
                    // A negative stored width shows as an empty box.
                    int pValue = (int)Properties["GridBorderWidth"];
                    if (pValue >= 0)
                        tbGridBorderWidth.Text = pValue.ToString();
                    else
                        tbGridBorderWidth.Text = "";
                }
                if (Properties.ContainsKey("GridLineWidth"))
                {
                    int pValue = (int)Properties["GridLineWidth"];
                    if (pValue >= 0)
                        tbGridLineWidth.Text = pValue.ToString();
                    else
                        tbGridLineWidth.Text = "";
                }
                if (Properties.ContainsKey("DrawGridShadow"))
                    cbDrawGridShadow.Checked = bool.Parse(Properties["DrawGridShadow"].ToString());

                // Bounds are shown and filled only when autoscale is stored as off. With autoscale
                // on they are emptied and hidden, and without the key the panel keeps its initial
                // visibility.
                if (Properties.ContainsKey("XAxisAutoscale"))
                {
                    cbXAxisAutoscale.Checked = bool.Parse(Properties["XAxisAutoscale"].ToString());
                    if (cbXAxisAutoscale.Checked)
                    {
                        tbXAxisMin.Text = tbXAxisMax.Text = "";
                        pnXAxisBounds.Visible = false;
                    }
                    else
                    {
                        pnXAxisBounds.Visible = true;
                        if (Properties.ContainsKey("XAxisMin"))
                            tbXAxisMin.Text = Properties["XAxisMin"].ToString();
                        else
                            tbXAxisMin.Text = "";
                        if (Properties.ContainsKey("XAxisMax"))
                            tbXAxisMax.Text = Properties["XAxisMax"].ToString();
                        else
                            tbXAxisMax.Text = "";
                    }
                }
                if (Properties.ContainsKey("ShowXAxisLabels"))
                    cbShowXAxisLabels.Checked = bool.Parse(Properties["ShowXAxisLabels"].ToString());
                if (Properties.ContainsKey("ShowYAxisLabels"))
                    cbShowYAxisLabels.Checked = bool.Parse(Properties["ShowYAxisLabels"].ToString());
                if (Properties.ContainsKey("YAxisAutoscale"))
                {
                    cbYAxisAutoscale.Checked = bool.Parse(Properties["YAxisAutoscale"].ToString());
                    if (cbYAxisAutoscale.Checked)
                    {
                        tbYAxisMin.Text = tbYAxisMax.Text = "";
                        pnYAxisBounds.Visible = false;
                    }
                    else
                    {
                        pnYAxisBounds.Visible = true;
                        if (Properties.ContainsKey("YAxisMin"))
                            tbYAxisMin.Text = Properties["YAxisMin"].ToString();
                        else
                            tbYAxisMin.Text = "";
                        if (Properties.ContainsKey("YAxisMax"))
                            tbYAxisMax.Text = Properties["YAxisMax"].ToString();
                        else
                            tbYAxisMax.Text = "";
                    }
                }
                if (Properties.ContainsKey("XAxisLabel"))
                    tbXAxisLabel.Text = Properties["XAxisLabel"].ToString();
                if (Properties.ContainsKey("YAxisLabel"))
                    tbYAxisLabel.Text = Properties["YAxisLabel"].ToString();
                if (Properties.ContainsKey("XAxisColor"))
                    cpXAxisColor.ApplyColor(ChartHelper.RgbStringToArgb(Properties["XAxisColor"].ToString()));
                if (Properties.ContainsKey("YAxisColor"))
                    cpYAxisColor.ApplyColor(ChartHelper.RgbStringToArgb(Properties["YAxisColor"].ToString()));


                // The chart type panels are switched here as in ddlChartType_SelectedIndexChanged,
                // because no change event fires on the first load. Pie values are shown only when
                // positive, and the bar orientation only when it is stored.
                switch (ddlChartType.SelectedValue)
                {
                    case "Pie":
                        pnPieChartProps.Visible = true;
                        pnBarChartProps.Visible = false;
                        if (Properties.ContainsKey("PieChartDiameter") && int.Parse(Properties["PieChartDiameter"].ToString()) > 0)
                            tbPieChartDiameter.Text = Properties["PieChartDiameter"].ToString();
                        else
                            tbPieChartDiameter.Text = string.Empty;
                        if (Properties.ContainsKey("PieChartSliceMargin") && int.Parse(Properties["PieChartSliceMargin"].ToString()) > 0)
                            tbPieChartSliceMargin.Text = Properties["PieChartSliceMargin"].ToString();
                        else
                            tbPieChartSliceMargin.Text = string.Empty;
                        break;
                    case "Bar":
                        pnPieChartProps.Visible = false;
                        pnBarChartProps.Visible = true;
                        if (Properties.ContainsKey("BarChartOrientation"))
                            ChartHelper.SelectDropDownItem(ddlBarChartOrientation, Properties["BarChartOrientation"].ToString());
                        break;
                    default:
                        pnPieChartProps.Visible = false;
                        pnBarChartProps.Visible = false;
                        break;
                }

                if (Properties.ContainsKey("StackedChart"))
                    cbDrawStackedChart.Checked = bool.Parse(Properties["StackedChart"].ToString());
                if (Properties.ContainsKey("FillToZero"))
                    cbFillToZero.Checked = bool.Parse(Properties["FillToZero"].ToString());
                if (Properties.ContainsKey("HighlightDataPoints"))
                    cbHighlightDataPoints.Checked = bool.Parse(Properties["HighlightDataPoints"].ToString());

                // A stored -1 or 0 size shows as an empty box, which BuildChartOptions turns back
                // into -1 on the next save; a stored 400 shows as "400".
                if (Properties.ContainsKey("ChartHeight"))
                {
                    int pValue = int.Parse(Properties["ChartHeight"].ToString());
                    if (pValue > 0)
                        tbChartHeight.Text = pValue.ToString();
                    else
                        tbChartHeight.Text = "";
                }
                if (Properties.ContainsKey("ChartWidth"))
                {
                    int pValue = int.Parse(Properties["ChartWidth"].ToString());
                    if (pValue > 0)
                        tbChartWidth.Text = pValue.ToString();
                    else
                        tbChartWidth.Text = "";
                }
                if (Properties.ContainsKey("BarWidth"))
                {
                    int pValue = int.Parse(Properties["BarWidth"].ToString());
                    if (pValue > 0)
                        tbBarWidth.Text = pValue.ToString();
                    else
                        tbBarWidth.Text = "";
                }
                if (Properties.ContainsKey("BarPadding"))
                {
                    // Padding and margin of 0 or more are shown, while negatives leave the box
                    // empty. float.Parse uses the current culture, the same one that formatted the
                    // value.
                    float pValue = float.Parse(Properties["BarPadding"].ToString());
                    if (pValue >= 0)
                        tbBarPadding.Text = pValue.ToString();
                    else
                        tbBarPadding.Text = "";
                }
                if (Properties.ContainsKey("BarMarging"))
                {
                    float pValue = float.Parse(Properties["BarMarging"].ToString());
                    if (pValue >= 0)
                        tbBarMargin.Text = pValue.ToString();
                    else
                        tbBarMargin.Text = "";
                }
                // A missing or null theme clears the editor.
                if (Properties.ContainsKey("HCCS") && Properties["HCCS"] != null)
                    tecHCCS.Text = Properties["HCCS"].ToString();
                else
                    tecHCCS.Text = string.Empty;

                // Font settings are applied to the editors as stored, including the -1 and 0
                // defaults written by BuildChartOptions.
                if (Properties.ContainsKey("TitleFontColor"))
                    fscTitle.FontColor = int.Parse(Properties["TitleFontColor"].ToString());
                if (Properties.ContainsKey("TitleFontSize"))
                    fscTitle.FontSize = int.Parse(Properties["TitleFontSize"].ToString());
                if (Properties.ContainsKey("TitlePositionX"))
                    fscTitle.TextPositionX = int.Parse(Properties["TitlePositionX"].ToString());
                if (Properties.ContainsKey("TitlePositionY"))
                    fscTitle.TextPositionY = int.Parse(Properties["TitlePositionY"].ToString());
                if (Properties.ContainsKey("LegendFontColor"))
                    fscLegend.FontColor = int.Parse(Properties["LegendFontColor"].ToString());
                if (Properties.ContainsKey("LegendFontSize"))
                    fscLegend.FontSize = int.Parse(Properties["LegendFontSize"].ToString());
                if (Properties.ContainsKey("LegendPositionX"))
                    fscLegend.TextPositionX = int.Parse(Properties["LegendPositionX"].ToString());
                if (Properties.ContainsKey("LegendPositionY"))
                    fscLegend.TextPositionY = int.Parse(Properties["LegendPositionY"].ToString());
                if (Properties.ContainsKey("TooltipFontColor"))
                    fscTooltip.FontColor = int.Parse(Properties["TooltipFontColor"].ToString());
                if (Properties.ContainsKey("TooltipFontSize"))
                    fscTooltip.FontSize = int.Parse(Properties["TooltipFontSize"].ToString());
                if (Properties.ContainsKey("XAxisFontColor"))
                    fscXAxis.FontColor = int.Parse(Properties["XAxisFontColor"].ToString());
                if (Properties.ContainsKey("XAxisFontSize"))
                    fscXAxis.FontSize = int.Parse(Properties["XAxisFontSize"].ToString());
                if (Properties.ContainsKey("XAxisLabelsPositionX"))
                    fscXAxis.TextPositionX = int.Parse(Properties["XAxisLabelsPositionX"].ToString());
                if (Properties.ContainsKey("XAxisLabelsPositionY"))
                    fscXAxis.TextPositionY = int.Parse(Properties["XAxisLabelsPositionY"].ToString());
                if (Properties.ContainsKey("YAxisFontColor"))
                    fscYAxis.FontColor = int.Parse(Properties["YAxisFontColor"].ToString());
                if (Properties.ContainsKey("YAxisFontSize"))
                    fscYAxis.FontSize = int.Parse(Properties["YAxisFontSize"].ToString());
                if (Properties.ContainsKey("YAxisLabelsPositionX"))
                    fscYAxis.TextPositionX = int.Parse(Properties["YAxisLabelsPositionX"].ToString());
                if (Properties.ContainsKey("YAxisLabelsPositionY"))
                    fscYAxis.TextPositionY = int.Parse(Properties["YAxisLabelsPositionY"].ToString());
            }
        }
    }
}
