/*
 * Serves one script-callable web method that turns a stored chart configuration string into a
 * ClientChartData object for the browser. LoadChartData gets data sources and web part properties
 * from ChartHelper.GetChartProperties. It loads one series per visible data source through a
 * loader chosen by source type, pairing each loaded series with a ChartSeriesSettings at the same
 * list index. It then builds title, legend, cursor, general, axis, tooltip, pie, bar and grid
 * settings from the property strings. Exceptions are logged and swallowed, so the caller gets
 * whatever was built before the failure.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

using System.Web.Services;
using System.Web.Script.Services;

using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Security.AccessControl;
using Prirador.SharePoint.Chart;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Web service returning chart data and settings to the client.
    /// </summary>
    [WebService(Namespace = "http://microsoft.com/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    [System.ComponentModel.ToolboxItem(false)]
    public class PriradorChartWS : System.Web.Services.WebService
    {
        /// <summary>
        /// Marked as a web method on a ScriptService class, so ASP.NET AJAX clients can call it and
        /// receive the result serialized as JSON.
        /// </summary>
        [WebMethod]
        public ClientChartData LoadChartData(string cdsConfig)
        {
            // The outer list holds one entry per loaded series, each a list of point arrays, and
            // it grows alongside css so that index i of both describes the same series.
            List<List<object[]>> cd = new List<List<object[]>>();
            // Section settings start null and stay null when their section is switched off or
            // setup fails before reaching them; the client has to treat null as absent.
            var cts = default(ChartTitleSettings);
            // Grid settings and the axis list are created before the try block, so they are never
            // null in the result, even when configuration loading throws.
            var cgs = new ChartGridSettings();
            var cls = default(ChartLegendSettings);
            var ccs = default(ChartCursorSettings);
            var cps = default(ChartPieSettings);
            var cs = default(ChartSettings);
            var cbs = default(ChartBarSettings);
            var ctts = default(ChartTooltipSettings);
            // Stays null when the configuration has no data source settings, which differs from an
            // empty list, the result when sources exist but none load.
            var css = default(List<ChartSeriesSettings>);
            var cas = new List<ChartAxisSettings>();

            try
            {
                // A failure here, or in any unguarded parse below, jumps to the outer catch and
                // leaves every later setting at its initial value.
                ChartProperties properties = ChartHelper.GetChartProperties(cdsConfig);

                DataSourceConfig dsc = properties.DataSourceSettings;
                Dictionary<string, string> wpps = properties.WebPartProperties;
                string chartType = string.Empty;

                // The chart type defaults to empty text, which matches neither Pie nor Bar, so
                // neither special section is built.
                if (wpps != null && wpps.ContainsKey("ChartType"))
                {
                    chartType = wpps["ChartType"];
                }

                if (dsc != null)
                {
                    css = new List<ChartSeriesSettings>();

                    #region Load server data to client

                    // Sources are visited in configuration order, which sets the order of the
                    // series on the chart.
                    foreach (DataSourceSetting dss in dsc.DataSources)
                    {
                        // Missing keys fall back to defaults: shown, no value labels, no markers.
                        // bool.Parse throws for text other than true or false, and since that
                        // happens outside the per-source catch, it ends all loading through the
                        // outer catch.
                        bool showOnChar = true;
                        if (dss.DataSourceParams.ContainsKey("DataSourceShowOnChart"))
                        {
                            showOnChar = bool.Parse(dss.DataSourceParams[@"DataSourceShowOnChart"]);
                        }

                        bool showSeriesLabels = false;
                        if (dss.DataSourceParams.ContainsKey("ShowValuesOnChart"))
                        {
                            showSeriesLabels = bool.Parse(dss.DataSourceParams[@"ShowValuesOnChart"]);
                        }

                        bool showPointsMarkers = false;
                        // The marker type is read only when markers are on; otherwise it stays
                        // "plus" even when MarkerType is stored.
                        string markerType = "plus";
                        if (dss.DataSourceParams.ContainsKey("ShowMarkers"))
                        {
                            showPointsMarkers = bool.Parse(dss.DataSourceParams[@"ShowMarkers"]);
                        }
                        if (showPointsMarkers)
                        {
                            if (dss.DataSourceParams.ContainsKey("MarkerType"))
                                markerType = dss.DataSourceParams[@"MarkerType"];
                        }

                        // int.TryParse writes 0 on failure, so a bad font size or label offset
                        // becomes 0 instead of throwing.
                        int dataLabelsFontSize = 0;
                        if (dss.DataSourceParams.ContainsKey("DataLabelsFontSize"))
                        {
                            int.TryParse(dss.DataSourceParams[@"DataLabelsFontSize"], out dataLabelsFontSize);
                        }

                        int dataLabelsPositionX = 0;
                        if (dss.DataSourceParams.ContainsKey("DataLabelsPositionX"))
                        {
                            int.TryParse(dss.DataSourceParams[@"DataLabelsPositionX"], out dataLabelsPositionX);
                        }

                        int dataLabelsPositionY = 0;
                        if (dss.DataSourceParams.ContainsKey("DataLabelsPositionY"))
                        {
                            int.TryParse(dss.DataSourceParams[@"DataLabelsPositionY"], out dataLabelsPositionY);
                        }


                        // Hidden sources contribute neither data nor a series entry, and for Pie
                        // charts they do not count as the single processed source.
                        if (showOnChar)
                        {
                            // The type is compared with the enum member name, so the stored
                            // DataSourceType text must match that name exactly, including case.
                            if (dss.DataSourceType == DataSourceType.SharePointList.ToString())
                            {
                                // Saves SharePoint's access-denied handling flag and turns it off,
                                // so a permission failure surfaces as an exception in the catch
                                // below; the finally block restores the saved value in every case.
                                bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
                                SPSecurity.CatchAccessDeniedException = false;
                                // Any exception in this block, including a missing DataSourceColor
                                // key, is logged, and the loop moves on to the next source.
                                try
                                {
                                    // A null result adds nothing, so that source is left out of
                                    // both lists.
                                    List<object[]> arrayRecords = ChartSeriesBuilder.BuildChartSeries(dsc, dss.ID, chartType);
                                    if (arrayRecords != null)
                                    {
                                        cd.Add(arrayRecords);
                                        css.Add(new ChartSeriesSettings
                                        {
                                            SeriesLabel = dss.Name,
                                            SeriesColor = ChartHelper.RgbStringToHex(dss.DataSourceParams[@"DataSourceColor"]),
                                            ShowDataLabels = showSeriesLabels,
                                            ShowMarker = showPointsMarkers,
                                            MarkerType = markerType,
                                            FontSize = dataLabelsFontSize,
                                            DataLabelPositionX = dataLabelsPositionX,
                                            DataLabelPositionY = dataLabelsPositionY
                                        });
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    // do not do anything. Continue to retrieve data from next source.
                                    TraceLogger.LogWebPartError(ex1.ToString());
                                }
                                finally
                                {
                                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                                }
                            }
                            else if (dss.DataSourceType == DataSourceType.SQLList.ToString())
                            {
                                // Query string parameters are passed to the SQL loader only when
                                // the property exists; otherwise the loader receives null.
                                string queryStringParams = null;
                                if (wpps.ContainsKey("QueryStringParams"))
                                {
                                    queryStringParams = wpps["QueryStringParams"];
                                }

                                // Unlike the SharePoint branch, this call has no local catch, so
                                // an exception here ends the loop and the outer catch returns only
                                // the series loaded so far.
                                List<object[]> arrayData = ChartDataLoader.BuildSeries(dsc, dss.ID, chartType, queryStringParams);
                                if (arrayData != null)
                                {
                                    cd.Add(arrayData);
                                    css.Add(new ChartSeriesSettings
                                    {
                                        SeriesLabel = dss.Name,
                                        SeriesColor = ChartHelper.RgbStringToHex(dss.DataSourceParams[@"DataSourceColor"]),
                                        ShowDataLabels = showSeriesLabels,
                                        ShowMarker = showPointsMarkers,
                                        MarkerType = markerType,
                                        FontSize = dataLabelsFontSize,
                                        DataLabelPositionX = dataLabelsPositionX,
                                        DataLabelPositionY = dataLabelsPositionY
                                    });
                                }
                            }
                            else if (dss.DataSourceType == DataSourceType.Xml.ToString())
                            {
                                // XML sources follow the same pattern: a null result is skipped
                                // and an exception propagates to the outer catch.
                                List<object[]> xmlData = XmlChartSeriesBuilder.BuildChartSeries(dsc, dss.ID, chartType);
                                if (xmlData != null)
                                {
                                    cd.Add(xmlData);
                                    css.Add(new ChartSeriesSettings
                                    {
                                        SeriesLabel = dss.Name,
                                        SeriesColor = ChartHelper.RgbStringToHex(dss.DataSourceParams[@"DataSourceColor"]),
                                        ShowDataLabels = showSeriesLabels,
                                        ShowMarker = showPointsMarkers,
                                        MarkerType = markerType,
                                        FontSize = dataLabelsFontSize,
                                        DataLabelPositionX = dataLabelsPositionX,
                                        DataLabelPositionY = dataLabelsPositionY
                                    });
                                }
                            }

                            // A pie uses one series, so the loop stops after the first visible
                            // source even if that source loaded nothing. Example: with A hidden, B
                            // shown but returning null and C shown, the pie gets no data and C is
                            // never read.
                            if (chartType == "Pie")
                            { break; }
                        }
                    }

                    #endregion
                }

                #region Setting up 

                // Without web part properties every section below is skipped, so cs and ctts stay
                // null and the axis list stays empty.
                if (wpps != null)
                {
                    #region Setting up: Chart Title

                    bool showChartTitle = false;
                    if (wpps.ContainsKey("ShowChartTitle"))
                    {
                        // The title fields below are read by direct indexing, so once
                        // ShowChartTitle is true, all six related keys must exist and the numeric
                        // ones must parse.
                        showChartTitle = bool.Parse(wpps["ShowChartTitle"]);
                    }

                    if (showChartTitle)
                    {
                        cts = new ChartTitleSettings
                        {
                            ChartTitleText = wpps["ChartTitle"],
                            TextAlign = wpps["ChartTitlePosition"],
                            Color = ChartHelper.ArgbToHexString(int.Parse(wpps["TitleFontColor"])),
                            FontSize = wpps["TitleFontSize"],
                            TitlePositionX = int.Parse(wpps["TitlePositionX"]),
                            TitlePositionY = int.Parse(wpps["TitlePositionY"])
                        };
                    }

                    #endregion

                    #region Setting up: Chart Legend

                    bool showChartLegend = false;
                    if (wpps.ContainsKey("ShowChartLegend"))
                    {
                        // Legend settings follow the same rule: they are created only when
                        // ShowChartLegend parses as true, and then every legend key is required.
                        showChartLegend = bool.Parse(wpps["ShowChartLegend"]);
                    }

                    if (showChartLegend)
                    {
                        cls = new ChartLegendSettings
                        {
                            CLL = wpps["ChartLegendPosition"],
                            LFC = ChartHelper.ArgbToHexString(int.Parse(wpps["LegendFontColor"])),
                            LFS = int.Parse(wpps["LegendFontSize"]),
                            LPX = int.Parse(wpps["LegendPositionX"]),
                            LPY = int.Parse(wpps["LegendPositionY"])
                        };
                    }

                    #endregion

                    #region Setting up: Chart Cursor

                    // The cursor object exists only when EnableChartZoom is present and true;
                    // otherwise the client gets null.
                    bool enableChartZoom = false;
                    if (wpps.ContainsKey("EnableChartZoom"))
                    {
                        enableChartZoom = bool.Parse(wpps["EnableChartZoom"]);
                        if (enableChartZoom)
                        {
                            ccs = new ChartCursorSettings
                            {
                                SC = true,
                                ShowCrosshairReadout = true,
                                Z = true
                            };
                        }
                    }

                    #endregion

                    #region Setting up: Chart Settings

                    // General settings are always created once properties exist, and each flag
                    // keeps whatever ChartSettings starts with when its key is missing.
                    cs = new ChartSettings();

                    if (wpps.ContainsKey("StackedChart"))
                    {
                        cs.StackSeries = bool.Parse(wpps["StackedChart"]);
                    }

                    if (wpps.ContainsKey("FillToZero"))
                    {
                        cs.FillToZero = bool.Parse(wpps["FillToZero"]);
                    }

                    if (wpps.ContainsKey("HighlightDataPoints"))
                    {
                        cs.HighlightDataPoints = bool.Parse(wpps["HighlightDataPoints"]);
                    }

                    #endregion

                    #region Setting up: Chart X Axis

                    // Every X axis key is required: a missing key throws KeyNotFoundException and
                    // a bad number or flag throws a format error, which skips the Y axis, tooltip,
                    // pie, bar and grid setup.
                    ChartAxisSettings chartXAxisSettings = new ChartAxisSettings
                    {
                        SA = true,
                        AC = ChartHelper.RgbStringToHex(wpps["XAxisColor"]),
                        AL = wpps["XAxisLabel"],
                        AAS = bool.Parse(wpps["XAxisAutoscale"]),
                        SAL = bool.Parse(wpps["ShowXAxisLabels"]),
                        ALFC = ChartHelper.ArgbToHexString(int.Parse(wpps["XAxisFontColor"])),
                        ALFS = int.Parse(wpps["XAxisFontSize"]),
                        ALPX = int.Parse(wpps["XAxisLabelsPositionX"]),
                        ALPY = int.Parse(wpps["XAxisLabelsPositionY"])
                    };

                    // Fixed bounds are read only when autoscale is off. An absent key leaves the
                    // bound null; a present but unparseable key sets it to null. Example: XAxisMin
                    // "0" and XAxisMax "n/a" give AMin 0 and AMax null.
                    if (!chartXAxisSettings.AAS)
                    {
                        double xAxisValue = Double.MaxValue;

                        if (wpps.ContainsKey("XAxisMin"))
                        {
                            if (double.TryParse(wpps["XAxisMin"], out xAxisValue))
                                chartXAxisSettings.AMin = xAxisValue;
                            else
                                chartXAxisSettings.AMin = null;
                        }
                        if (wpps.ContainsKey("XAxisMax"))
                        {
                            if (double.TryParse(wpps["XAxisMax"], out xAxisValue))
                                chartXAxisSettings.AMax = xAxisValue;
                            else
                                chartXAxisSettings.AMax = null;
                        }
                    }

                    // The X axis is added first and the Y axis second, so clients find them at
                    // indexes 0 and 1.
                    cas.Add(chartXAxisSettings);

                    #endregion

                    #region Setting up: Chart Y Axis

                    // Built by the same rules as the X axis, using the Y-prefixed keys.
                    ChartAxisSettings chartYAxisSettings = new ChartAxisSettings
                    {
                        SA = true,
                        AC = ChartHelper.RgbStringToHex(wpps["YAxisColor"]),
                        AL = wpps["YAxisLabel"],
                        AAS = bool.Parse(wpps["YAxisAutoscale"]),
                        SAL = bool.Parse(wpps["ShowYAxisLabels"]),
                        ALFC = ChartHelper.ArgbToHexString(int.Parse(wpps["YAxisFontColor"])),
                        ALFS = int.Parse(wpps["YAxisFontSize"]),
                        ALPX = int.Parse(wpps["YAxisLabelsPositionX"]),
                        ALPY = int.Parse(wpps["YAxisLabelsPositionY"])
                    };

                    if (!chartYAxisSettings.AAS)
                    {
                        double yAxisValue = Double.MaxValue;

                        if (wpps.ContainsKey("YAxisMin"))
                        {
                            if (double.TryParse(wpps["YAxisMin"], out yAxisValue))
                                chartYAxisSettings.AMin = yAxisValue;
                            else
                                chartYAxisSettings.AMin = null;
                        }
                        if (wpps.ContainsKey("YAxisMax"))
                        {
                            if (double.TryParse(wpps["YAxisMax"], out yAxisValue))
                                chartYAxisSettings.AMax = yAxisValue;
                            else
                                chartYAxisSettings.AMax = null;
                        }
                    }
                    cas.Add(chartYAxisSettings);

                    #endregion

                    #region Setting up: Chart Tooltip

                    // Tooltip settings are always built here and require TooltipFontColor and
                    // TooltipFontSize as integers.
                    ctts = new ChartTooltipSettings
                    {
                        TooltipFontColor = ChartHelper.ArgbToHexString(int.Parse(wpps["TooltipFontColor"])),
                        TooltipFontSize = int.Parse(wpps["TooltipFontSize"])
                    };

                    #endregion

                    #region Setting up: Pie Chart

                    // Compared case-sensitively, so a stored "pie" does not match.
                    if (chartType == "Pie")
                    {
                        cps = new ChartPieSettings();

                        if (wpps.ContainsKey("PieChartDiameter"))
                            cps.PCD = int.Parse(wpps["PieChartDiameter"]);
                        if (wpps.ContainsKey("PieChartSliceMargin"))
                            cps.PCSM = int.Parse(wpps["PieChartSliceMargin"]);
                    }

                    #endregion

                    #region Setting up: Bar Chart

                    // Built only for chart type Bar. Orientation is copied as text, while padding
                    // and margin use float.Parse, which follows the current culture's decimal
                    // separator.
                    if (chartType == "Bar")
                    {
                        cbs = new ChartBarSettings();

                        if (wpps.ContainsKey("BarChartOrientation"))
                            cbs.CO = wpps["BarChartOrientation"];
                        if (wpps.ContainsKey("BarWidth"))
                            cbs.BW = int.Parse(wpps["BarWidth"]);
                        if (wpps.ContainsKey("BarPadding"))
                            cbs.BP = float.Parse(wpps["BarPadding"]);
                        if (wpps.ContainsKey("BarMarging"))
                            cbs.BM = float.Parse(wpps["BarMarging"]);
                    }

                    #endregion

                    // Grid values are assigned last, so any earlier failure leaves the grid object
                    // with its defaults; every key here is required.
                    cgs.GBgC = ChartHelper.RgbStringToHex(wpps["ChartBgColor"]);
                    cgs.GDgl = bool.Parse(wpps["DrawGridLines"]);
                    cgs.GLW = int.Parse(wpps["GridLineWidth"]);
                    cgs.GLC = ChartHelper.RgbStringToHex(wpps["GridLinesColor"]);
                    cgs.GBdrW = int.Parse(wpps["GridBorderWidth"]);
                    cgs.GBdrC = ChartHelper.RgbStringToHex(wpps["GridBorderColor"]);
                    cgs.GDShd = bool.Parse(wpps["DrawGridShadow"]);

                }
                #endregion
            }
            catch (Exception ex)
            {
                // The exception is logged and then ignored, so the client still receives the
                // partial result built so far.
                TraceLogger.LogWebPartError(ex.ToString());
                // do not do anything. Configuration failed.
            }
            // Null members mark sections that are turned off or were not reached, and ChartData
            // and CSS line up by index.
            return new ClientChartData
            {
                ChartData = cd,
                TitleSettings = cts,
                GridSettings = cgs,
                LegendSettings = cls,
                CSS = css,
                CursorSettings = ccs,
                AxesSettings = cas,
                PieSettings = cps,
                GeneralChartSettings = cs,
                BarSettings = cbs,
                TooltipSettings = ctts
            };
        }
    }
}
