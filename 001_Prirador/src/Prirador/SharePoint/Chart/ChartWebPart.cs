using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Prirador.SharePoint;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Prirador SharePoint jQuery Chart - Charts web part
    /// </summary>
    [CLSCompliant(false)]
    public class ChartWebPart : BaseWebPart
    {
        #region Constants
        /// <summary>
        /// Color for data set
        /// </summary>
        public const string VChDataSourceColor = "DataSourceColor";
        /// <summary>
        /// Is data set visible on chart
        /// </summary>
        public const string VChDataSourceShowOnChart = "DataSourceShowOnChart";
        /// <summary>
        /// Chart type
        /// </summary>
        public const string VChChartType = "ChartType";
        /// <summary>
        /// Is chart zoom enabled
        /// </summary>
        public const string VChEnableChartZoom = "EnableChartZoom";
        /// <summary>
        /// Is values on chart enabled
        /// </summary>
        public const string VChShowValuesOnChart = "ShowValuesOnChart";
        /// <summary>
        /// Chart background color
        /// </summary>
        public const string VChChartBgColor = "ChartBgColor";
        /// <summary>
        /// Show chart title
        /// </summary>
        public const string VChShowChartTitle = "ShowChartTitle";
        /// <summary>
        /// Chart title
        /// </summary>
        public const string VChChartTitle = "ChartTitle";
        /// <summary>
        /// Chart title position
        /// </summary>
        public const string VChChartTitlePosition = "ChartTitlePosition";
        /// <summary>
        /// Show chart legend
        /// </summary>
        public const string VChShowChartLegend = "ShowChartLegend";
        /// <summary>
        /// Chart legend position
        /// </summary>
        public const string VChChartLegendPosition = "ChartLegendPosition";
        /// <summary>
        /// Data set name
        /// </summary>
        public const string VChDataSourceName = "DataSourceName";
        /// <summary>
        /// Data set type
        /// </summary>
        public const string VChDataSourceType = "DataSourceType";
        /// <summary>
        /// Web Id
        /// </summary>
        public const string VChWebId = "WebId";
        /// <summary>
        /// List Id
        /// </summary>
        public const string VChListId = "ListId";
        /// <summary>
        /// List filter type
        /// </summary>
        public const string VChListFilterType = "ListFilterType";
        /// <summary>
        /// List View Id
        /// </summary>
        public const string VChListViewId = "ListViewId";
        /// <summary>
        /// X axis field id
        /// </summary>
        public const string VChXAxisFieldId = "XAxisFieldId";
        /// <summary>
        /// X axis label
        /// </summary>
        public const string VChXAxisLabel = "XAxisLabel";
        /// <summary>
        /// X axis labels field
        /// </summary>
        public const string VChXAxisLabelsField = "XAxisLabelsField";
        /// <summary>
        /// X axis type
        /// </summary>
        public const string VChXAxisType = "XAxisType";
        /// <summary>
        /// Y axis label
        /// </summary>
        public const string VChYAxisLabel = "YAxisLabel";
        /// <summary>
        /// X axis color
        /// </summary>
        public const string VChXAxisColor = "XAxisColor";
        /// <summary>
        /// Y axis field id
        /// </summary>
        public const string VChYAxisFieldId = "YAxisFieldId";
        /// <summary>
        /// Y axis color
        /// </summary>
        public const string VChYAxisColor = "YAxisColor";
        /// <summary>
        /// Y axis grouping
        /// </summary>
        public const string VChYAxisGrouping = "YAxisGrouping";
        /// <summary>
        /// X axis date aggregation unit
        /// </summary>
        public const string VChXAxisDateAggregationUnit = "XAxisDateAggregationUnit";
        /// <summary>
        /// Chart color
        /// </summary>
        public const string VChChartColor = "ChartColor";
        /// <summary>
        /// Draw grid lines
        /// </summary>
        public const string VChDrawGridLines = "DrawGridLines";
        /// <summary>
        /// Grid lines color
        /// </summary>
        public const string VChGridLinesColor = "GridLinesColor";
        /// <summary>
        /// Grid border color
        /// </summary>
        public const string VChGridBorderColor = "GridBorderColor";
        /// <summary>
        /// X autoscale
        /// </summary>
        public const string VChXAxisAutoScale = "XAxisAutoscale";
        /// <summary>
        /// X min
        /// </summary>
        public const string VChXAxisMin = "XAxisMin";
        /// <summary>
        /// X max
        /// </summary>
        public const string VChXAxisMax = "XAxisMax";
        /// <summary>
        /// Y autoscale
        /// </summary>
        public const string VChYAxisAutoScale = "YAxisAutoscale";
        /// <summary>
        /// Y min
        /// </summary>
        public const string VChYAxisMin = "YAxisMin";
        /// <summary>
        /// Y max
        /// </summary>
        public const string VChYAxisMax = "YAxisMax";

        /// <summary>
        /// Grid border width
        /// </summary>
        public const string VChGridBorderWidth = "GridBorderWidth";

        /// <summary>
        /// Grid lines width
        /// </summary>
        public const string VChGridLineWidth = "GridLineWidth";

        /// <summary>
        /// Draw grid shadow
        /// </summary>
        public const string VChDrawGridShadow = "DrawGridShadow";

        /// <summary>
        /// Show markers
        /// </summary>
        public const string VChShowMarkers = "ShowMarkers";

        /// <summary>
        /// Marker type
        /// </summary>
        public const string VChMarkerType = "MarkerType";

        /// <summary>
        /// Pie chart diameter
        /// </summary>
        public const string VChPieChartDiameter = "PieChartDiameter";

        /// <summary>
        /// Pie chart slice margin
        /// </summary>
        public const string VChPieChartSliceMargin = "PieChartSliceMargin";
        
        /// <summary>
        /// Stacked chart
        /// </summary>
		public const string VChStackedChart = "StackedChart";
        
        /// <summary>
        /// Fill to zero
        /// </summary>
		public const string VChFillToZero = "FillToZero";
        
        /// <summary>
        /// Highlight data points
        /// </summary>
		public const string VChHighlightDataPoints = "HighlightDataPoints";
		
		/// <summary>
        /// Chart width
        /// </summary>
		public const string VChChartWidth = "ChartWidth";
        
        /// <summary>
        /// Chart height
        /// </summary>
        public const string VChChartHeight = "ChartHeight";

        /// <summary>
        /// Bar chart orientation
        /// </summary>
        public const string VChBarChartOrientation = "BarChartOrientation";

        /// <summary>
        /// Bar Width
        /// </summary>
        public const string VChBarWidth = "BarWidth";

        /// <summary>
        /// Bar Padding
        /// </summary>
        public const string VChBarPadding = "BarPadding";

        /// <summary>
        /// Bar Margin
        /// </summary>
        public const string VChBarMargin = "BarMarging";

        /// <summary>
        /// SQL Server
        /// </summary>
		public const string VChSQLServer = "SQLServer";
        
        /// <summary>
        /// SQL User
        /// </summary>
		public const string VChSQLUserName = "SQLUserName";
        
        /// <summary>
        /// SQL Password
        /// </summary>
		public const string VChSQLPassword = "SQLPassword";
        
        /// <summary>
        /// SQL Use trusted connection
        /// </summary>
		public const string VChSQLUseTrustedConnection = "SQLUseTrustedConnection";
        
        /// <summary>
        /// SQL Database
        /// </summary>
		public const string VChSQLDatabaseName = "SQLDatabaseName";
        
        /// <summary>
        /// SQL Table Name
        /// </summary>
		public const string VChSQLTableName = "SQLTableName";
        
        /// <summary>
        /// SQL Where Clause
        /// </summary>
		public const string VChSQLWhereClause = "SQLWhereClause";
        
        /// <summary>
        /// Xml File Path
        /// </summary>
		public const string VChXmlFilePath = "XmlFilePath";
        
        /// <summary>
        /// Xml Namespaces
        /// </summary>
		public const string VChXmlNamespaces = "XmlNamespaces";
        
        /// <summary>
        /// Xml Data Records Path
        /// </summary>
		public const string VChXmlDataRecordsPath = "XmlDataRecordsPath";

        /// <summary>
        /// Show X Axis Labels
        /// </summary>
        public const string VChShowXAxisLabels = "ShowXAxisLabels";

        /// <summary>
        /// Show Y Axis Labels
        /// </summary>
        public const string VChShowYAxisLabels = "ShowYAxisLabels";

        /// <summary>
        /// Enable Chart Printing
        /// </summary>
        public const string VChEnableChartPrinting = "EnableChartPrinting";

        /// <summary>
        /// Enable Chart Exporting
        /// </summary>
        public const string VChEnableChartExporting = "EnableChartExporting";

        /// <summary>
        /// Custom Highcharts styles
        /// </summary>
        public const string VChHCCS = "HCCS";

        /// <summary>
        /// Title font size
        /// </summary>
        public const string VChTitleFontSize = "TitleFontSize";

        /// <summary>
        /// Title font color
        /// </summary>
        public const string VChTitleFontColor = "TitleFontColor";

        /// <summary>
        /// Title position X
        /// </summary>
        public const string VChTitlePositionX = "TitlePositionX";

        /// <summary>
        /// Title position Y
        /// </summary>
        public const string VChTitlePositionY = "TitlePositionY";

        /// <summary>
        /// Legend font size
        /// </summary>
        public const string VChLegendFontSize = "LegendFontSize";

        /// <summary>
        /// Legend font color
        /// </summary>
        public const string VChLegendFontColor = "LegendFontColor";

        /// <summary>
        /// Legend position X
        /// </summary>
        public const string VChLegendPositionX = "LegendPositionX";

        /// <summary>
        /// Legend position Y
        /// </summary>
        public const string VChLegendPositionY = "LegendPositionY";

        /// <summary>
        /// X Axis Labels font size
        /// </summary>
        public const string VChXAxisFontSize = "XAxisFontSize";

        /// <summary>
        /// X Axis Labels font color
        /// </summary>
        public const string VChXAxisFontColor = "XAxisFontColor";

        /// <summary>
        /// X Axis Labels position X
        /// </summary>
        public const string VChXAxisLabelsPositionX = "XAxisLabelsPositionX";

        /// <summary>
        /// X Axis Labels position Y
        /// </summary>
        public const string VChXAxisLabelsPositionY = "XAxisLabelsPositionY";

        /// <summary>
        /// Y Axis Labels font size
        /// </summary>
        public const string VChYAxisFontSize = "YAxisFontSize";

        /// <summary>
        /// Y Axis Labels font color
        /// </summary>
        public const string VChYAxisFontColor = "YAxisFontColor";

        /// <summary>
        /// Y Axis Labels position X
        /// </summary>
        public const string VChYAxisLabelsPositionX = "YAxisLabelsPositionX";

        /// <summary>
        /// Y Axis Labels position Y
        /// </summary>
        public const string VChYAxisLabelsPositionY = "YAxisLabelsPositionY";

        /// <summary>
        /// Tooltip font size
        /// </summary>
        public const string VChTooltipFontSize = "TooltipFontSize";

        /// <summary>
        /// Tooltip font color
        /// </summary>
        public const string VChTooltipFontColor = "TooltipFontColor";

        /// <summary>
        /// Data labels font size
        /// </summary>
        public const string VChDataLabelsFontSize = "DataLabelsFontSize";

        /// <summary>
        /// Data labels font color
        /// </summary>
        public const string VChDataLabelsFontColor = "DataLabelsFontColor";

        /// <summary>
        /// Data labels position X
        /// </summary>
        public const string VChDataLabelsPositionX = "DataLabelsPositionX";

        /// <summary>
        /// Data labels position Y
        /// </summary>
        public const string VChDataLabelsPositionY = "DataLabelsPositionY";

        /// <summary>
        /// Query string parameters
        /// </summary>
        public const string VChQueryStringParams = "QueryStringParams";
        /// <summary>
        /// Current version of storage model
        /// </summary>
        public const string CurrentVersionPostfix = "";

        #endregion
		/// <summary>
		/// This field is set only in CreateChildControls outside design mode, and only when the
		/// license check does not stop loading.
		/// </summary>
		public ChartWebPartUserControl userControl = null;
        
        
        #region Properties

        /// <summary>
        /// Localization ID
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string Localization { get; set; } = "1033.English";

        /// <summary>
        /// Exporting and printing default to on, and both are always passed to the chart.
        /// </summary>
        private bool enableChartExporting = true;

        /// <summary>
        /// Enable chart exporting
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool EnableChartExporting
        {
            get { return enableChartExporting; }
            set { enableChartExporting = value; }
        }
        private bool enableChartPrinting = true;

        /// <summary>
        /// Enable Chart Printing
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool EnableChartPrinting
        {
            get { return enableChartPrinting; }
            set { enableChartPrinting = value; }
        }

        /// <summary>
        /// Data source settings
        /// </summary>
        [WebPartStorage(Storage.Shared), Personalizable(true)]
        [WebBrowsable(false)]
        public DataSourceConfig DSConfig { get; set; }

        /// <summary>
        /// Client data source configuration
        /// </summary>
        [WebPartStorage(Storage.Shared), Personalizable(true)]
        [WebBrowsable(false)]
        public ClientDataSourceConfig CDSConfig { get; set; }

        /// <summary>
        /// The bind step compares this value against "Pie" exactly, so stored values must keep this
        /// casing.
        /// </summary>
        private string chartType = "Line";

        /// <summary>
        /// Chart type
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string ChartType
        {
            get { return chartType; }
            set { chartType = value; }
        }

        private bool enableChartZoom = false;

        /// <summary>
        /// Allow zoom in chart
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool EnableChartZoom
        {
            get { return enableChartZoom; }
            set { enableChartZoom = value; }
        }

        /// <summary>
        /// Colours here are stored as CSS rgb() strings, unlike the font colours further down,
        /// which are stored as integers.
        /// </summary>
        private string chartBgColor = "rgb(255,255,255)";

        /// <summary>
        /// Chart background color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string ChartBgColor
        {
            get { return chartBgColor; }
            set { chartBgColor = value; }
        }

        private bool drawGridLines = true;

        /// <summary>
        /// Draw grid lines
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool DrawGridLines
        {
            get { return drawGridLines; }
            set { drawGridLines = value; }
        }

        private string gridLinesColor = "rgb(215,215,215)";

        /// <summary>
        /// Grid lines color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string GridLinesColor
        {
            get { return gridLinesColor; }
            set { gridLinesColor = value; }
        }

        private int gridLineWidth = 1;

        /// <summary>
        /// Grid lines width
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int GridLineWidth
        {
            get { return gridLineWidth; }
            set { gridLineWidth = value; }
        }

        private string gridBorderColor = "rgb(205,205,205)";

        /// <summary>
        /// Grid border color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string GridBorderColor
        {
            get { return gridBorderColor; }
            set { gridBorderColor = value; }
        }

        private int gridBorderWidth = 1;

        /// <summary>
        /// Grid border width
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int GridBorderWidth
        {
            get { return gridBorderWidth; }
            set { gridBorderWidth = value; }
        }

        private bool drawGridShadow;

        /// <summary>
        /// Draw Grid Shadow
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool DrawGridShadow
        {
            get { return drawGridShadow; }
            set { drawGridShadow = value; }
        }

        private bool showChartTitle = false;

        /// <summary>
        /// Show chart title
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool ShowChartTitle
        {
            get { return showChartTitle; }
            set { showChartTitle = value; }
        }

        private string chartTitleText = string.Empty;

        /// <summary>
        /// Chart title
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string ChartTitleText
        {
            get { return chartTitleText; }
            set { chartTitleText = value; }
        }

        private string chartTitlePosition = "center";

        /// <summary>
        /// Chart title position
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string ChartTitlePosition
        {
            get { return chartTitlePosition; }
            set { chartTitlePosition = value; }
        }

        private bool showChartLegend = false;

        /// <summary>
        /// Show legend on chart
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool ShowChartLegend
        {
            get { return showChartLegend; }
            set { showChartLegend = value; }
        }

        /// <summary>
        /// The default legend position is stored as a short text code and passed on as it stands.
        /// </summary>
        string chartLegendPosition = "nw";

        /// <summary>
        /// Get or set chart legend position
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string ChartLegendPosition
        {
            get { return chartLegendPosition; }
            set { chartLegendPosition = value; }
        }

        private string xAxisTickLabelFormat = string.Empty;

        /// <summary>
        /// Get or set x axis label format
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string XAxisTickLabelFormat
        {
            get { return xAxisTickLabelFormat; }
            set { xAxisTickLabelFormat = value; }
        }
        private bool showXAxisLabels = true;

        /// <summary>
        /// Get or set show x axis labels
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool ShowXAxisLabels
        {
            get { return showXAxisLabels; }
            set { showXAxisLabels = value; }
        }

        private bool xAxisAutoscale = true;

        /// <summary>
        /// Get or set X axis autoscale
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool XAxisAutoscale
        {
            get { return xAxisAutoscale; }
            set { xAxisAutoscale = value; }
        }

        /// <summary>
        /// Null means no fixed minimum. The axis limits are stored but are not part of the settings
        /// sent in BindUserControl.
        /// </summary>
        private double? xAxisMin;

        /// <summary>
        /// Get or set X axis min
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public double? XAxisMin
        {
            get { return xAxisMin; }
            set { xAxisMin = value; }
        }

        private double? xAxisMax;

        /// <summary>
        /// Get or set X axis max
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public double? XAxisMax
        {
            get { return xAxisMax; }
            set { xAxisMax = value; }
        }

        private bool showYAxisLabels = true;

        /// <summary>
        /// Get or set show y axis labels
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool ShowYAxisLabels
        {
            get { return showYAxisLabels; }
            set { showYAxisLabels = value; }
        }

        private bool yAxisAutoscale = true;

        /// <summary>
        /// Get or set Y axis autoscale
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool YAxisAutoscale
        {
            get { return yAxisAutoscale; }
            set { yAxisAutoscale = value; }
        }

        private double? yAxisMin;

        /// <summary>
        /// Get or set y axis min
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public double? YAxisMin
        {
            get { return yAxisMin; }
            set { yAxisMin = value; }
        }

        private double? yAxisMax;

        /// <summary>
        /// Get or set y axis max
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public double? YAxisMax
        {
            get { return yAxisMax; }
            set { yAxisMax = value; }
        }

        private string xAxisLabel = string.Empty;

        /// <summary>
        /// Get or set x axis label
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string XAxisLabel
        {
            get { return xAxisLabel; }
            set { xAxisLabel = value; }
        }

        private string yAxisLabel = string.Empty;

        /// <summary>
        /// Get or set Y axis label
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string YAxisLabel
        {
            get { return yAxisLabel; }
            set { yAxisLabel = value; }
        }

        private string xAxisColor = "rgb(125,125,125)";

        /// <summary>
        /// Get or set X axis color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string XAxisColor
        {
            get { return xAxisColor; }
            set { xAxisColor = value; }
        }

        private string yAxisColor = "rgb(125,125,125)";

        /// <summary>
        /// Get or set Y axis color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string YAxisColor
        {
            get { return yAxisColor; }
            set { yAxisColor = value; }
        }
        /// <summary>
        /// -1 marks "not set". Only positive values are sent to the chart.
        /// </summary>
        private int pieChartDiameter = -1;

        /// <summary>
        /// Get or set Pie chart diameter
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int PieChartDiameter
        {
            get { return pieChartDiameter; }
            set { pieChartDiameter = value; }
        }

        /// <summary>
        /// -1 marks "not set". Only positive values are sent, and only for pie charts.
        /// </summary>
        private int pieSliceMargin = -1;

        /// <summary>
        /// Get or set Pie chart slice margin
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int PieSliceMargin
        {
            get { return pieSliceMargin; }
            set { pieSliceMargin = value; }
        }

        private bool pieChartFill = true;

        /// <summary>
        /// Get or set pie chart fill property
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool PieChartFill
        {
            get { return pieChartFill; }
            set { pieChartFill = value; }
        }

        private bool stackedChart = false;

        /// <summary>
        /// Get or set whether chart is stacked
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool StackedChart
        {
            get { return stackedChart; }
            set { stackedChart = value; }
        }

        private bool fillToZero = false;

        /// <summary>
        /// Get or set whether fill chart to zero
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool FillToZero
        {
            get { return fillToZero; }
            set { fillToZero = value; }
        }

        private bool highlightDatapoints = false;

        /// <summary>
        /// Get or set whether to highlight data points on chart
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public bool HighlightDatapoints
        {
            get { return highlightDatapoints; }
            set { highlightDatapoints = value; }
        }

        /// <summary>
        /// -1 marks "not set". Unlike the pie values, it is still sent to the chart as -1.
        /// </summary>
        private int chartWidth = -1;

		/// <summary>
        /// Get or set chart width
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int ChartWidth
        {
            get { return chartWidth; }
            set { chartWidth = value; }
        }
        /// <summary>
        /// Same -1 convention as the width, and it is also always sent.
        /// </summary>
        private int chartHeight = -1;

		/// <summary>
        /// Get or set chart height
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int ChartHeight
        {
            get { return chartHeight; }
            set { chartHeight = value; }
        }

        private string barChartOrientation = "vertical";

		/// <summary>
        /// Get or set barchart orientation
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string BarChartOrientation
        {
			get { return barChartOrientation; }
            set { barChartOrientation = value; }
        }

        /// <summary>
        /// -1 marks "not set" and is sent as is.
        /// </summary>
        private int barWidth = -1;

		/// <summary>
        /// Get or set bar width for bar chart
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int BarWidth
        {
			get { return barWidth; }
            set { barWidth = value; }
        }

        /// <summary>
        /// A float, so fractional padding is possible. -1 marks "not set".
        /// </summary>
        private float barPadding = -1;

		/// <summary>
        /// Get or set bar padding for bar chart
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public float BarPadding
        {
			get { return barPadding; }
            set { barPadding = value; }
        }

        /// <summary>
        /// A float with the same -1 convention as the padding.
        /// </summary>
        private float barMargin = -1;

		/// <summary>
        /// Get or set bar margin for bar chart
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public float BarMargin
        {
			get { return barMargin; }
            set { barMargin = value; }
        }

        /// <summary>
        /// Null by default and sent under the HCCS key even when null.
        /// </summary>
        private string customHCS = null;

        /// <summary>
        /// Set or set custom highcarts style
        /// </summary>
		[WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string CustomHCS
        {
            get { return customHCS; }
            set { customHCS = value; }
        }

        /// <summary>
        /// Zero by default, which the receiver must read as "use the chart's default size".
        /// </summary>
        private int titleFontSize;

        /// <summary>
        /// Get or set title font size
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int TitleFontSize
        {
            get { return titleFontSize; }
            set { titleFontSize = value; }
        }

        /// <summary>
        /// Font colours are held as integers, not as the rgb() strings used for axis and grid
        /// colours.
        /// </summary>
        private int titleFontColor = 5592405;

        /// <summary>
        /// Get or set title font color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int TitleFontColor
        {
            get { return titleFontColor; }
            set { titleFontColor = value; }
        }

        /// <summary>
        /// Zero by default and always sent to the chart.
        /// </summary>
        private int titlePositionX;

        /// <summary>
        /// Get or set title position X (in percents)
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int TitlePositionX
        {
            get { return titlePositionX; }
            set { titlePositionX = value; }
        }

        private int titlePositionY;

        /// <summary>
        /// Get or set title position Y
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int TitlePositionY
        {
            get { return titlePositionY; }
            set { titlePositionY = value; }
        }

        private int legendFontSize;

        /// <summary>
        /// Get or set Legend font size
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int LegendFontSize
        {
            get { return legendFontSize; }
            set { legendFontSize = value; }
        }

        private int legendFontColor = 5592405;

        /// <summary>
        /// Get or set Legend font color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int LegendFontColor
        {
            get { return legendFontColor; }
            set { legendFontColor = value; }
        }

        private int legendPositionX;
        /// <summary>
        /// Get or set legend position X
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int LegendPositionX
        {
            get { return legendPositionX; }
            set { legendPositionX = value; }
        }

        private int legendPositionY;

        /// <summary>
        /// Get or set legend position Y
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int LegendPositionY
        {
            get { return legendPositionY; }
            set { legendPositionY = value; }
        }


        /// <summary>
        /// Sent under the XAxisFontSize key, not a key that includes "Labels".
        /// </summary>
        private int xAxisLabelsFontSize;
        /// <summary>
        /// Get or set x axis labels font size
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int XAxisLabelsFontSize
        {
            get { return xAxisLabelsFontSize; }
            set { xAxisLabelsFontSize = value; }
        }

        /// <summary>
        /// Sent under the XAxisFontColor key.
        /// </summary>
        private int xAxisLabelsFontColor = 5592405;

        /// <summary>
        /// Get or set x axis labels font color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int XAxisLabelsFontColor
        {
            get { return xAxisLabelsFontColor; }
            set { xAxisLabelsFontColor = value; }
        }

        private int xAxisLabelsPositionX;
        /// <summary>
        /// Get or set x axis labels position in percent horizontal
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int XAxisLabelsPositionX
        {
            get { return xAxisLabelsPositionX; }
            set { xAxisLabelsPositionX = value; }
        }

        private int xAxisLabelsPositionY;

        /// <summary>
        /// Get or set x axis labels position in percent vertical
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int XAxisLabelsPositionY
        {
            get { return xAxisLabelsPositionY; }
            set { xAxisLabelsPositionY = value; }
        }


        /// <summary>
        /// Sent under the YAxisFontSize key.
        /// </summary>
        private int yAxisLabelsFontSize;

        /// <summary>
        /// Get or set y axis labels font size
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int YAxisLabelsFontSize
        {
            get { return yAxisLabelsFontSize; }
            set { yAxisLabelsFontSize = value; }
        }

        /// <summary>
        /// Sent under the YAxisFontColor key.
        /// </summary>
        private int yAxisLabelsFontColor = 5592405;

        /// <summary>
        /// Get or set Y axis labels font color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int YAxisLabelsFontColor
        {
            get { return yAxisLabelsFontColor; }
            set { yAxisLabelsFontColor = value; }
        }

        private int yAxisLabelsPositionX;
        /// <summary>
        /// Get or set Y axis labels position X
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int YAxisLabelsPositionX
        {
            get { return yAxisLabelsPositionX; }
            set { yAxisLabelsPositionX = value; }
        }

        private int yAxisLabelsPositionY;
        /// <summary>
        /// Get or set Y axis labels position Y
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int YAxisLabelsPositionY
        {
            get { return yAxisLabelsPositionY; }
            set { yAxisLabelsPositionY = value; }
        }

        /// <summary>
        /// Tooltip font size and colour are sent, but there is no tooltip position setting.
        /// </summary>
        private int tooltipFontSize;

        /// <summary>
        /// Get or set tooltip font size
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int TooltipFontSize
        {
            get { return tooltipFontSize; }
            set { tooltipFontSize = value; }
        }
        private int tooltipFontColor = 5592405;

        /// <summary>
        /// Get or set tooltip font color
        /// </summary>
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public int TooltipFontColor
        {
            get { return tooltipFontColor; }
            set { tooltipFontColor = value; }
        }
        #endregion


        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Init"></see> event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
        protected override void OnInit(EventArgs e)
        {
            // Initializing the Web part
            base.OnInit(e);
            // Setting culture info according to localization ID
            ChartHelper.SetCurrentLocalization(Localization);
        }

        /// <summary>
        /// Controls to render for the Data Form Web Part.
        /// </summary>
        /// <remarks>You can override this method in derived classes to create your Data Form Web Part users interface.
        /// As a recommendation, you should ensure that the <list type="bullet"><item>the current web part is passed into the controls as web part property. If you don't do so, you may not be able to interact with your web part in the controls.</item>
        /// </list></remarks>
        protected override void CreateChildControls()
        {
            // In design mode only a placeholder panel is shown. No license check is made and no
            // user control is loaded, so userControl remains null.
            if (base.DesignMode)
            {
                HtmlGenericControl designModePanel = new HtmlGenericControl("div");
                designModePanel.ID = "divDesignMode";
                designModePanel.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Prirador jQuery Chart web part Design Mode");
                // AddAt(0) places the design-mode panel before any controls already in the
                // collection.
                Controls.AddAt(0, designModePanel);
            }
            else
            {
                // Base child controls are created before the license check, so they are present
                // even when the check stops the method early.
                base.CreateChildControls();

                // When the license check returns true, the method returns before the chart user
                // control is loaded. userControl then stays null, so BindUserControl and Refresh
                // do nothing for this request.
                if (ChartHelper.CheckLicense(this, true))
                    return;

                string priradorChartControlsPath = "/_controltemplates/PriradorChart/ChartWebPartUserControl.ascx";

                // The cast throws InvalidCastException if the control at this path is not a
                // ChartWebPartUserControl. LoadControl fails if the file is not deployed under
                // _controltemplates.
                userControl = (ChartWebPartUserControl)Page.LoadControl(priradorChartControlsPath);
                // The "N" format gives 32 hex digits without dashes. Because the ID is new on
                // every request, it keeps several charts on one page distinct, but it is not
                // stable across postbacks.
                userControl.ID =
                    string.Format("VChUserControl_{0}", Guid.NewGuid().ToString("N"));
                // Binding happens before the control is added to Controls, so its settings are in
                // place before it joins the page life cycle.
                BindUserControl();
                this.Controls.Add(userControl);
            }
        }


        /// <summary>
        /// Get the set of EditorPart controls to use when the WebPart is in an editable display mode
        /// </summary>
        /// <returns></returns>
        [CLSCompliant(false)]
        public override ToolPart[] GetToolParts()
        {
            // The array length must match the number of parts filled in below. The array order
            // sets the order of the parts in the tool pane.
            ToolPart[] customTools = new ToolPart[3];

            // Non-customized editor part
            customTools[0] = new ChartDataToolpart
            {
                Title = ChartHelper.GetLocalizedString("PriradorChartProperties")
            };
            
            // Create About Tool Part
            customTools[1] = new AboutToolPart();
            // Standard editing parts are web part creator and appearance
            customTools[2] = new WebPartToolPart();

            // The standard WebPartToolPart comes last, so the chart settings appear above the
            // common appearance settings.
            return customTools;
        }

        internal void Refresh()
        {
            // Localization is applied again before rebinding, so strings produced during the bind
            // follow a Localization value that was changed after OnInit.
            ChartHelper.SetCurrentLocalization(Localization);
            BindUserControl();
        }

        internal void BindUserControl()
        {
            // userControl is null before CreateChildControls has loaded it and after the license
            // check has stopped loading. In both cases binding is skipped without error.
            if (userControl != null)
            {
                // DSConfig is handed over even when it is null or empty, so the user control
                // always sees the current data source setup.
                userControl.DSConfig = DSConfig;
                // Everything below runs only when at least one data source is configured. With no
                // data sources, DSConfig is still handed over, but CDSConfig and Properties are
                // left as they were before this call.
                if ((DSConfig != null) && (DSConfig.DataSources != null) && (DSConfig.DataSources.Count > 0))
                {
                    // A new client configuration is built on every bind, replacing whatever value
                    // the personalizable CDSConfig property held. This also means the stored value
                    // changes whenever the page is rendered.
                    CDSConfig = new ClientDataSourceConfig();
                    CDSConfig.Localization = Localization;
                    // RawUrl keeps the path and query string as the browser requested them, so
                    // query string parameters reach the client configuration.
                    CDSConfig.PageUrl = System.Web.HttpContext.Current.Request.RawUrl;
					// SPContext.Current must be available, so this call depends on running inside
					// a SharePoint request.
					CDSConfig.WebId = SPContext.Current.Web.ID.ToString();
                    // StorageKey identifies this web part instance, so the client side can tell
                    // several charts on one page apart.
                    CDSConfig.StorageId = StorageKey;

                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    // The user control receives the client configuration as a JSON string, not as
                    // an object. Fields added to ClientDataSourceConfig must be serializable by
                    // JavaScriptSerializer to reach the page.
                    userControl.CDSConfig = ser.Serialize(CDSConfig);

                    // A fresh dictionary is created on every bind, so Refresh never hits
                    // duplicate-key errors from an earlier bind. Within one bind, Dictionary.Add
                    // throws on a repeated key, so each setting name may be added only once.
                    userControl.Properties = new Dictionary<string, object>();
                    userControl.Properties.Add(ChartWebPart.VChEnableChartZoom, EnableChartZoom);
                    userControl.Properties.Add(ChartWebPart.VChChartType, ChartType);
                    userControl.Properties.Add(ChartWebPart.VChEnableChartPrinting, EnableChartPrinting);
                    userControl.Properties.Add(ChartWebPart.VChEnableChartExporting, EnableChartExporting);

                    // The comparison is ordinal and case-sensitive. A stored value of "pie" would
                    // skip the pie-only settings.
                    if (ChartType == "Pie")
                    {
                        // The default of -1, and also 0, means "not set". The key is left out so
                        // the chart control uses its own size.
                        if (PieChartDiameter > 0)
                            userControl.Properties.Add(ChartWebPart.VChPieChartDiameter, PieChartDiameter);
                        // Same rule: only a positive slice margin is sent.
                        if (PieSliceMargin > 0)
                            userControl.Properties.Add(ChartWebPart.VChPieChartSliceMargin, PieSliceMargin);
                    }
                    bool valuesVisible = false;
                    string xAxisType = null;
                    // The loop stops at the first shown data source that also shows values.
                    // xAxisType is therefore read only from data sources up to and including that
                    // one. A later source's XAxisType is never looked at once the break is hit, so
                    // moving the break or reordering the checks changes which axis type is sent.
                    foreach (DataSourceSetting dss in DSConfig.DataSources)
                    {
                        // The first data source with a non-empty XAxisType wins. Later data
                        // sources with a different axis type are ignored.
                        if (string.IsNullOrEmpty(xAxisType))
                        {
                            if (dss.DataSourceParams.ContainsKey(VChXAxisType))
                            {
                                xAxisType = dss.DataSourceParams[VChXAxisType];
                            }
                        }
                        if (dss.DataSourceParams.ContainsKey(ChartWebPart.VChDataSourceShowOnChart))
                        {
                            // bool.Parse accepts only "True" or "False" (case-insensitive,
                            // surrounding white space allowed). Any other stored text throws a
                            // FormatException and stops the whole bind. A missing key is treated
                            // as not shown.
                            bool showDataSource = bool.Parse(dss.DataSourceParams[ChartWebPart.VChDataSourceShowOnChart]);
                            if (showDataSource)
                            {
                                if (dss.DataSourceParams.ContainsKey(ChartWebPart.VChShowValuesOnChart))
                                {
                                    // Same parsing rule as above. A data source that is hidden on
                                    // the chart never makes values visible, even when its own
                                    // ShowValuesOnChart is true.
                                    bool valueShow = bool.Parse(dss.DataSourceParams[ChartWebPart.VChShowValuesOnChart]);
                                    if (valueShow)
                                    {
                                        valuesVisible = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The key is added only when true. An absent ShowValuesOnChart entry stands
                    // for false on the user control side.
                    if (valuesVisible)
                    {
                        userControl.Properties.Add(ChartWebPart.VChShowValuesOnChart, valuesVisible);
                    }
                    // The key is added only when some data source supplied a non-empty axis type.
                    // Otherwise the user control gets no XAxisType entry at all.
                    if (!string.IsNullOrEmpty(xAxisType))
                    {
                        userControl.Properties.Add(ChartWebPart.VChXAxisType, xAxisType);
                    }


                    userControl.Properties.Add(ChartWebPart.VChStackedChart, this.StackedChart);
                    userControl.Properties.Add(ChartWebPart.VChFillToZero, this.FillToZero);
                    userControl.Properties.Add(ChartWebPart.VChHighlightDataPoints, this.HighlightDatapoints);
                    // Width and height are always sent, including the -1 default. The receiving
                    // side must treat -1 as "no fixed size".
                    userControl.Properties.Add(ChartWebPart.VChChartHeight, this.ChartHeight);
					userControl.Properties.Add(ChartWebPart.VChChartWidth, this.ChartWidth);

                    userControl.Properties.Add(ChartWebPart.VChBarChartOrientation, this.BarChartOrientation);
                    // Bar settings are sent for every chart type, and the -1 defaults are passed
                    // through unchanged.
                    userControl.Properties.Add(ChartWebPart.VChBarWidth, this.BarWidth);
                    userControl.Properties.Add(ChartWebPart.VChBarPadding, this.BarPadding);
                    userControl.Properties.Add(ChartWebPart.VChBarMargin, this.BarMargin);
                    userControl.Properties.Add(ChartWebPart.VChXAxisColor, this.XAxisColor);
                    userControl.Properties.Add(ChartWebPart.VChYAxisColor, this.YAxisColor);

                    // CustomHCS defaults to null and is added as null, so the receiver must accept
                    // a null entry under HCCS.
                    userControl.Properties.Add(ChartWebPart.VChHCCS, this.CustomHCS);

                    // Font sizes and positions default to 0 and are always sent. A zero value
                    // therefore arrives as a real entry, not as a missing key.
                    userControl.Properties.Add(ChartWebPart.VChTitleFontColor, this.TitleFontColor);
                    userControl.Properties.Add(ChartWebPart.VChTitleFontSize, this.TitleFontSize);
                    userControl.Properties.Add(ChartWebPart.VChTitlePositionX, this.TitlePositionX);
                    userControl.Properties.Add(ChartWebPart.VChTitlePositionY, this.TitlePositionY);
                    userControl.Properties.Add(ChartWebPart.VChLegendFontColor, this.LegendFontColor);
                    userControl.Properties.Add(ChartWebPart.VChLegendFontSize, this.LegendFontSize);
                    userControl.Properties.Add(ChartWebPart.VChLegendPositionX, this.LegendPositionX);
                    userControl.Properties.Add(ChartWebPart.VChLegendPositionY, this.LegendPositionY);
                    userControl.Properties.Add(ChartWebPart.VChXAxisFontColor, this.XAxisLabelsFontColor);
                    userControl.Properties.Add(ChartWebPart.VChXAxisFontSize, this.XAxisLabelsFontSize);
                    userControl.Properties.Add(ChartWebPart.VChXAxisLabelsPositionX, this.XAxisLabelsPositionX);
                    userControl.Properties.Add(ChartWebPart.VChXAxisLabelsPositionY, this.XAxisLabelsPositionY);
                    userControl.Properties.Add(ChartWebPart.VChYAxisFontColor, this.YAxisLabelsFontColor);
                    userControl.Properties.Add(ChartWebPart.VChYAxisFontSize, this.YAxisLabelsFontSize);
                    userControl.Properties.Add(ChartWebPart.VChYAxisLabelsPositionX, this.YAxisLabelsPositionX);
                    userControl.Properties.Add(ChartWebPart.VChYAxisLabelsPositionY, this.YAxisLabelsPositionY);
                    userControl.Properties.Add(ChartWebPart.VChTooltipFontColor, this.TooltipFontColor);
                    userControl.Properties.Add(ChartWebPart.VChTooltipFontSize, this.TooltipFontSize);
                }
            }
        }
    }
}
