/*
 * Plain serializable settings holders for a chart, each a set of get/set properties over private
 * fields with no logic or validation. ClientChartData gathers one instance of each settings type,
 * plus the series settings list, the axis settings list and the raw data, into a single object.
 * String fields start as String.Empty and numbers and flags as 0 and false. ClientChartData's own
 * members stay null until assigned, so readers must check them.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Marked [Serializable] so the runtime formatter copies every field, private ones included;
    /// renaming a field changes the serialized form.
    /// </summary>
    [Serializable]
    public class ChartTitleSettings
    {
        /// <summary>
        /// Each string starts as String.Empty, so a new instance reports empty text rather than
        /// null, though a setter can still store null.
        /// </summary>
        private string _chartTitleText = String.Empty;
        private string _fontFamily = String.Empty;
        /// <summary>
        /// Font size is kept as free text here, unlike the int sizes of the series and tooltip
        /// settings, so any unit suffix is stored unchecked.
        /// </summary>
        private string _fontSize = String.Empty;
        private string _textAlign = String.Empty;
        private string _color = String.Empty;
        private bool _show;
        /// <summary>
        /// Position values default to 0 and have no range check; negative numbers are stored as
        /// given.
        /// </summary>
        private int _titlePositionX;
        private int _titlePositionY;

        public string ChartTitleText
        {
            get { return _chartTitleText; }
            set { _chartTitleText = value; }
        }
        /// <summary>
        /// ShowChartTitle reads and writes the field _show, which is false on a new instance.
        /// </summary>
        public bool ShowChartTitle
        {
            get { return _show; }
            set { _show = value; }
        }
        public string FontFamily
        {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }
        public string FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }
        public string TextAlign
        {
            get { return _textAlign; }
            set { _textAlign = value; }
        }
        public string Color
        {
            get { return _color; }
            set { _color = value; }
        }
        public int TitlePositionX
        {
            get { return _titlePositionX; }
            set { _titlePositionX = value; }
        }
        public int TitlePositionY
        {
            get { return _titlePositionY; }
            set { _titlePositionY = value; }
        }
    }
    
    [Serializable]
    public class ChartSettings
    {
        private string _textColor = String.Empty;
        private string _fontFamily = String.Empty;
        private string _fontSize = String.Empty;
        /// <summary>
        /// All three flags start false, so a fresh ChartSettings asks for no stacking, no fill to
        /// zero and no highlighting.
        /// </summary>
        private bool _stackSeries;
        private bool _fillToZero;
        private bool _highlightDataPoints;

        public string TextColor
        {
            get { return _textColor; }
            set { _textColor = value; }
        }
        public string FontFamily
        {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }
        public string FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }
        public bool StackSeries
        {
            get { return _stackSeries; }
            set { _stackSeries = value; }
        }
        public bool FillToZero
        {
            get { return _fillToZero; }
            set { _fillToZero = value; }
        }
        public bool HighlightDataPoints
        {
            get { return _highlightDataPoints; }
            set { _highlightDataPoints = value; }
        }
    }

    [Serializable]
    public class ChartSeriesSettings
    {
        private string _seriesLabel = String.Empty;
        private string _seriesColor = String.Empty;
        /// <summary>
        /// LineWidth, FontSize and the data-label offsets start at 0 and are stored unchecked, so a
        /// width of 0 is kept as is.
        /// </summary>
        private int _lineWidth;
        private bool _showDataLabels;
        private bool _showMarker;
        /// <summary>
        /// MarkerType is free text starting empty; nothing here restricts it to particular marker
        /// names.
        /// </summary>
        private string _markerType = String.Empty;
        private int _fontSize;
        private int _dataLabelPositionX;
        private int _dataLabelPositionY;

        public string SeriesLabel
        {
            get { return _seriesLabel; }
            set { _seriesLabel = value; }
        }
        public string SeriesColor
        {
            get{ return _seriesColor; }
            set{ _seriesColor = value; }
        }
        public int LineWidth
        {
            get{ return _lineWidth; }
            set{ _lineWidth = value; }
        }
        public bool ShowDataLabels
        {
            get { return _showDataLabels; }
            set { _showDataLabels = value; }
        }
        public bool ShowMarker
        {
            get { return _showMarker; }
            set { _showMarker = value; }
        }
        public string MarkerType
        {
            get { return _markerType; }
            set { _markerType = value; }
        }
        public int FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }
        public int DataLabelPositionX
        {
            get { return _dataLabelPositionX; }
            set { _dataLabelPositionX = value; }
        }
        public int DataLabelPositionY
        {
            get { return _dataLabelPositionY; }
            set { _dataLabelPositionY = value; }
        }
    }

    [Serializable]
    public class ChartTooltipSettings
    {
        private string _tooltipFontColor = String.Empty;
        /// <summary>
        /// Tooltip font size is an int defaulting to 0, while the color is text starting empty.
        /// </summary>
        private int _tooltipFontSize;

        public string TooltipFontColor
        {
            get { return _tooltipFontColor; }
            set { _tooltipFontColor = value; }
        }
        public int TooltipFontSize
        {
            get { return _tooltipFontSize; }
            set { _tooltipFontSize = value; }
        }
    }

    [Serializable]
    public class ClientChartData
    {
        private ChartTitleSettings _cts;
        private ChartGridSettings _cgs;
        private ChartLegendSettings _cls;
        private List<ChartSeriesSettings> _seriesSettings;
        /// <summary>
        /// Three levels of nesting: an outer list, inner lists, and an object array per entry. The
        /// elements are typed as object, so any mix of values is accepted and nothing checks that
        /// the arrays share a length.
        /// </summary>
        private List<List<object[]>> _chartData;
        private ChartCursorSettings _ccs;
        private List<ChartAxisSettings> _chartAxesSettings;
        private ChartPieSettings _cps;
        private ChartSettings _cs;
        private ChartBarSettings _cbs;
        private ChartTooltipSettings _ctts;

        public ChartTitleSettings TitleSettings
        {
            get { return _cts; }
            set { _cts = value; }
        }
        public ChartGridSettings GridSettings
        {
            get { return _cgs; }
            set { _cgs = value; }
        }
        public ChartLegendSettings LegendSettings
        {
            get { return _cls; }
            set { _cls = value; }
        }
        /// <summary>
        /// CSS exposes the per-series settings list; nothing in this class ties its order or count
        /// to ChartData.
        /// </summary>
        public List<ChartSeriesSettings> CSS
        {
            get { return _seriesSettings; }
            set { _seriesSettings = value; }
        }
        public List<List<object[]>> ChartData
        {
            get { return _chartData; }
            set { _chartData = value; }
        }
        public ChartCursorSettings CursorSettings
        {
            get{ return _ccs; }
            set{ _ccs = value; }
        }
        public List<ChartAxisSettings> AxesSettings
        {
            get { return _chartAxesSettings; }
            set { _chartAxesSettings = value; }
        }
        public ChartPieSettings PieSettings
        {
            get { return _cps; }
            set { _cps = value; }
        }
        public ChartSettings GeneralChartSettings
        {
            get { return _cs; }
            set { _cs = value; }
        }
        public ChartBarSettings BarSettings
        {
            get { return _cbs; }
            set { _cbs = value; }
        }
        public ChartTooltipSettings TooltipSettings
        {
            get { return _ctts; }
            set { _ctts = value; }
        }
    }
}
