/*
 * Lets a page editor change the chart settings of the selected ChartWebPart through a user control
 * loaded from DataSourceTTemplate.ascx. CreateChildControls copies the web part's current values
 * into that control's Properties dictionary under fixed string keys. ApplyChanges goes the other
 * way: it rebuilds the data source list from the control's DataSourceTable rows, reads every other
 * option from the dictionary returned by BuildChartOptions, parses each string into a bool, int,
 * float or double, and writes it back to the web part. The key strings must match in both
 * directions, including odd ones such as "HCCS", "ChartTitle" and "BarMarging" that differ from
 * the web part property they carry. SyncChanges refreshes the edited web part, and OnInit adds a
 * ScriptManager to the form when the page has none and the tool part is not inside a
 * WebPartPreview.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using System.Data;


namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Marked as not CLS-compliant. Hosts exactly one DataSourceTTemplate control and moves chart
    /// settings between it and the ChartWebPart being edited.
    /// </summary>
    [CLSCompliant(false)]
    public class ChartDataToolpart : ToolPart
    {
        

        /// <summary>
        /// The loaded settings control. CreateChildControls sets it, and ApplyChanges looks it up
        /// again by its ID "PropertiesControl" rather than relying on this field still being set.
        /// </summary>
        DataSourceTTemplate properties;

        /// <summary>
        /// Seeds the settings control from the web part. Each key is either added or overwritten,
        /// so a key already in the dictionary is replaced instead of being added a second time.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The selected web part must be a ChartWebPart; any other type makes this cast throw
            // InvalidCastException before the control is loaded.
            ChartWebPart pwp = (ChartWebPart)ParentToolPane.SelectedWebPart;

            // The format call resolves to the path
            // ~/_controltemplates/PriradorChart/DataSourceTTemplate.ascx, and the loaded control
            // must be a DataSourceTTemplate or the cast throws.
            properties = (DataSourceTTemplate)Page.LoadControl(string.Format("~/_controltemplates/PriradorChart/{0}", "DataSourceTTemplate.ascx"));
            // This ID is what FindControl searches for in ApplyChanges; changing it in one place
            // only makes ApplyChanges find nothing and save nothing.
            properties.ID = "PropertiesControl";
            // When the control exposes no Properties dictionary, no settings are copied, but the
            // control is still added to Controls below.
            if (properties.Properties != null)
            {
                // The DataSources entry gets the web part's DSConfig object itself, which may be
                // null after ApplyChanges saw an empty table. No serialization happens here.
                if (!properties.Properties.ContainsKey("DataSources"))
                    properties.Properties.Add("DataSources", pwp.DSConfig);
                else
                    properties.Properties["DataSources"] = pwp.DSConfig;

                if (!properties.Properties.ContainsKey("ChartType"))
                    properties.Properties.Add("ChartType", pwp.ChartType);
                else
                    properties.Properties["ChartType"] = pwp.ChartType;

                if (!properties.Properties.ContainsKey("EnableChartZoom"))
                    properties.Properties.Add("EnableChartZoom", pwp.EnableChartZoom);
                else
                    properties.Properties["EnableChartZoom"] = pwp.EnableChartZoom;

                if (!properties.Properties.ContainsKey("EnableChartPrinting"))
                    properties.Properties.Add("EnableChartPrinting", pwp.EnableChartPrinting);
                else
                    properties.Properties["EnableChartPrinting"] = pwp.EnableChartPrinting;

                if (!properties.Properties.ContainsKey("EnableChartExporting"))
                    properties.Properties.Add("EnableChartExporting", pwp.EnableChartExporting);
                else
                    properties.Properties["EnableChartExporting"] = pwp.EnableChartExporting;

                if (!properties.Properties.ContainsKey("ChartBgColor"))
                    properties.Properties.Add("ChartBgColor", pwp.ChartBgColor);
                else
                    properties.Properties["ChartBgColor"] = pwp.ChartBgColor;

                if (!properties.Properties.ContainsKey("ShowChartTitle"))
                    properties.Properties.Add("ShowChartTitle", pwp.ShowChartTitle);
                else
                    properties.Properties["ShowChartTitle"] = pwp.ShowChartTitle;

                // The key is "ChartTitle", but the value comes from ChartTitleText. ApplyChanges
                // reads the same key back into ChartTitleText.
                if (!properties.Properties.ContainsKey("ChartTitle"))
                    properties.Properties.Add("ChartTitle", pwp.ChartTitleText);
                else
                    properties.Properties["ChartTitle"] = pwp.ChartTitleText;

                if (!properties.Properties.ContainsKey("ChartTitlePosition"))
                    properties.Properties.Add("ChartTitlePosition", pwp.ChartTitlePosition);
                else
                    properties.Properties["ChartTitlePosition"] = pwp.ChartTitlePosition;

                if (!properties.Properties.ContainsKey("ShowChartLegend"))
                    properties.Properties.Add("ShowChartLegend", pwp.ShowChartLegend);
                else
                    properties.Properties["ShowChartLegend"] = pwp.ShowChartLegend;

                if (!properties.Properties.ContainsKey("ChartLegendPosition"))
                    properties.Properties.Add("ChartLegendPosition", pwp.ChartLegendPosition);
                else
                    properties.Properties["ChartLegendPosition"] = pwp.ChartLegendPosition;

                if (!properties.Properties.ContainsKey("DrawGridLines"))
                    properties.Properties.Add("DrawGridLines", pwp.DrawGridLines);
                else
                    properties.Properties["DrawGridLines"] = pwp.DrawGridLines;

                if (!properties.Properties.ContainsKey("GridLinesColor"))
                    properties.Properties.Add("GridLinesColor", pwp.GridLinesColor);
                else
                    properties.Properties["GridLinesColor"] = pwp.GridLinesColor;

                if (!properties.Properties.ContainsKey("GridBorderColor"))
                    properties.Properties.Add("GridBorderColor", pwp.GridBorderColor);
                else
                    properties.Properties["GridBorderColor"] = pwp.GridBorderColor;

                if (!properties.Properties.ContainsKey("GridBorderWidth"))
                    properties.Properties.Add("GridBorderWidth", pwp.GridBorderWidth);
                else
                    properties.Properties["GridBorderWidth"] = pwp.GridBorderWidth;

                if (!properties.Properties.ContainsKey("GridLineWidth"))
                    properties.Properties.Add("GridLineWidth", pwp.GridLineWidth);
                else
                    properties.Properties["GridLineWidth"] = pwp.GridLineWidth;

                if (!properties.Properties.ContainsKey("DrawGridShadow"))
                    properties.Properties.Add("DrawGridShadow", pwp.DrawGridShadow);
                else
                    properties.Properties["DrawGridShadow"] = pwp.DrawGridShadow;

                if (!properties.Properties.ContainsKey("XAxisLabel"))
                    properties.Properties.Add("XAxisLabel", pwp.XAxisLabel);
                else
                    properties.Properties["XAxisLabel"] = pwp.XAxisLabel;

                if (!properties.Properties.ContainsKey("ShowXAxisLabels"))
                    properties.Properties.Add("ShowXAxisLabels", pwp.ShowXAxisLabels);
                else
                    properties.Properties["ShowXAxisLabels"] = pwp.ShowXAxisLabels;

                if (!properties.Properties.ContainsKey("ShowYAxisLabels"))
                    properties.Properties.Add("ShowYAxisLabels", pwp.ShowYAxisLabels);
                else
                    properties.Properties["ShowYAxisLabels"] = pwp.ShowYAxisLabels;

                if (!properties.Properties.ContainsKey("XAxisColor"))
                    properties.Properties.Add("XAxisColor", pwp.XAxisColor);
                else
                    properties.Properties["XAxisColor"] = pwp.XAxisColor;

                if (!properties.Properties.ContainsKey("XAxisAutoscale"))
                    properties.Properties.Add("XAxisAutoscale", pwp.XAxisAutoscale);
                else
                    properties.Properties["XAxisAutoscale"] = pwp.XAxisAutoscale;

                // The "HCCS" key carries CustomHCS, and ApplyChanges maps it back the same way.
                if (!properties.Properties.ContainsKey("HCCS"))
                    properties.Properties.Add("HCCS", pwp.CustomHCS);
                else
                    properties.Properties["HCCS"] = pwp.CustomHCS;

                // X bounds are seeded only when autoscale is off and the bound has a value. The
                // Add branch stores .Value and the overwrite branch stores the nullable itself;
                // both end up as a boxed double, because boxing a nullable that has a value yields
                // the plain value. Any XAxisMin or XAxisMax key already present is left untouched
                // when autoscale is on or the bound is null.
                if (!pwp.XAxisAutoscale)
                {
                    if (pwp.XAxisMin != null)
                    {
                        if (!properties.Properties.ContainsKey("XAxisMin"))
                            properties.Properties.Add("XAxisMin", pwp.XAxisMin.Value);
                        else
                            properties.Properties["XAxisMin"] = pwp.XAxisMin;
                    }
                    if (pwp.XAxisMax != null)
                    {
                        if (!properties.Properties.ContainsKey("XAxisMax"))
                            properties.Properties.Add("XAxisMax", pwp.XAxisMax.Value);
                        else
                            properties.Properties["XAxisMax"] = pwp.XAxisMax;
                    }
                }

                if (!properties.Properties.ContainsKey("YAxisLabel"))
                    properties.Properties.Add("YAxisLabel", pwp.YAxisLabel);
                else
                    properties.Properties["YAxisLabel"] = pwp.YAxisLabel;

                if (!properties.Properties.ContainsKey("YAxisColor"))
                    properties.Properties.Add("YAxisColor", pwp.YAxisColor);
                else
                    properties.Properties["YAxisColor"] = pwp.YAxisColor;

                if (!properties.Properties.ContainsKey("YAxisAutoscale"))
                    properties.Properties.Add("YAxisAutoscale", pwp.YAxisAutoscale);
                else
                    properties.Properties["YAxisAutoscale"] = pwp.YAxisAutoscale;

                // Same rules as the X bounds: seeded only with autoscale off and a non-null bound,
                // and an existing key is not removed otherwise.
                if (!pwp.YAxisAutoscale)
                {
                    if (pwp.YAxisMin != null)
                    {
                        if (!properties.Properties.ContainsKey("YAxisMin"))
                            properties.Properties.Add("YAxisMin", pwp.YAxisMin.Value);
                        else
                            properties.Properties["YAxisMin"] = pwp.YAxisMin;
                    }
                    if (pwp.YAxisMax != null)
                    {
                        if (!properties.Properties.ContainsKey("YAxisMax"))
                            properties.Properties.Add("YAxisMax", pwp.YAxisMax.Value);
                        else
                            properties.Properties["YAxisMax"] = pwp.YAxisMax;
                    }
                }
                // The pie keys are seeded only when ChartType equals "Pie" exactly, as a
                // case-sensitive comparison. ApplyChanges stores -1 in both pie properties
                // whenever BuildChartOptions omits these keys.
                if (pwp.ChartType == "Pie")
                {
                    if (!properties.Properties.ContainsKey("PieChartDiameter"))
                        properties.Properties.Add("PieChartDiameter", pwp.PieChartDiameter);
                    else
                        properties.Properties["PieChartDiameter"] = pwp.PieChartDiameter;

                    if (!properties.Properties.ContainsKey("PieChartSliceMargin"))
                        properties.Properties.Add("PieChartSliceMargin", pwp.PieSliceMargin);
                    else
                        properties.Properties["PieChartSliceMargin"] = pwp.PieSliceMargin;
                }

                if (!properties.Properties.ContainsKey("StackedChart"))
                    properties.Properties.Add("StackedChart", pwp.StackedChart);
                else
                    properties.Properties["StackedChart"] = pwp.StackedChart;

                if (!properties.Properties.ContainsKey("FillToZero"))
                    properties.Properties.Add("FillToZero", pwp.FillToZero);
                else
                    properties.Properties["FillToZero"] = pwp.FillToZero;

                if (!properties.Properties.ContainsKey("HighlightDataPoints"))
                    properties.Properties.Add("HighlightDataPoints", pwp.HighlightDatapoints);
                else
                    properties.Properties["HighlightDataPoints"] = pwp.HighlightDatapoints;

                if (!properties.Properties.ContainsKey("ChartHeight"))
                    properties.Properties.Add("ChartHeight", pwp.ChartHeight);
                else
                    properties.Properties["ChartHeight"] = pwp.ChartHeight;

                if (!properties.Properties.ContainsKey("ChartWidth"))
                    properties.Properties.Add("ChartWidth", pwp.ChartWidth);
                else
                    properties.Properties["ChartWidth"] = pwp.ChartWidth;

                if (!properties.Properties.ContainsKey("BarChartOrientation"))
                    properties.Properties.Add("BarChartOrientation", pwp.BarChartOrientation);
                else
                    properties.Properties["BarChartOrientation"] = pwp.BarChartOrientation;

                if (!properties.Properties.ContainsKey("BarWidth"))
                    properties.Properties.Add("BarWidth", pwp.BarWidth);
                else
                    properties.Properties["BarWidth"] = pwp.BarWidth;

                if (!properties.Properties.ContainsKey("BarPadding"))
                    properties.Properties.Add("BarPadding", pwp.BarPadding);
                else
                    properties.Properties["BarPadding"] = pwp.BarPadding;

                // The key is spelled "BarMarging" here and in ApplyChanges; it carries the
                // BarMargin property.
                if (!properties.Properties.ContainsKey("BarMarging"))
                    properties.Properties.Add("BarMarging", pwp.BarMargin);
                else
                    properties.Properties["BarMarging"] = pwp.BarMargin;

                // From here on, font colors, sizes and positions are copied as the web part holds
                // them. ApplyChanges parses all of them back with int.Parse.
                if (!properties.Properties.ContainsKey("TitleFontColor"))
                    properties.Properties.Add("TitleFontColor", pwp.TitleFontColor);
                else
                    properties.Properties["TitleFontColor"] = pwp.TitleFontColor;

                if (!properties.Properties.ContainsKey("TitleFontSize"))
                    properties.Properties.Add("TitleFontSize", pwp.TitleFontSize);
                else
                    properties.Properties["TitleFontSize"] = pwp.TitleFontSize;

                if (!properties.Properties.ContainsKey("TitlePositionX"))
                    properties.Properties.Add("TitlePositionX", pwp.TitlePositionX);
                else
                    properties.Properties["TitlePositionX"] = pwp.TitlePositionX;

                if (!properties.Properties.ContainsKey("TitlePositionY"))
                    properties.Properties.Add("TitlePositionY", pwp.TitlePositionY);
                else
                    properties.Properties["TitlePositionY"] = pwp.TitlePositionY;

                if (!properties.Properties.ContainsKey("LegendFontColor"))
                    properties.Properties.Add("LegendFontColor", pwp.LegendFontColor);
                else
                    properties.Properties["LegendFontColor"] = pwp.LegendFontColor;

                if (!properties.Properties.ContainsKey("LegendFontSize"))
                    properties.Properties.Add("LegendFontSize", pwp.LegendFontSize);
                else
                    properties.Properties["LegendFontSize"] = pwp.LegendFontSize;

                if (!properties.Properties.ContainsKey("LegendPositionX"))
                    properties.Properties.Add("LegendPositionX", pwp.LegendPositionX);
                else
                    properties.Properties["LegendPositionX"] = pwp.LegendPositionX;

                if (!properties.Properties.ContainsKey("LegendPositionY"))
                    properties.Properties.Add("LegendPositionY", pwp.LegendPositionY);
                else
                    properties.Properties["LegendPositionY"] = pwp.LegendPositionY;

                // The "XAxisFontColor" and "XAxisFontSize" keys carry the XAxisLabels* properties.
                // The Y axis keys further down follow the same mapping.
                if (!properties.Properties.ContainsKey("XAxisFontColor"))
                    properties.Properties.Add("XAxisFontColor", pwp.XAxisLabelsFontColor);
                else
                    properties.Properties["XAxisFontColor"] = pwp.XAxisLabelsFontColor;

                if (!properties.Properties.ContainsKey("XAxisFontSize"))
                    properties.Properties.Add("XAxisFontSize", pwp.XAxisLabelsFontSize);
                else
                    properties.Properties["XAxisFontSize"] = pwp.XAxisLabelsFontSize;

                if (!properties.Properties.ContainsKey("XAxisLabelsPositionX"))
                    properties.Properties.Add("XAxisLabelsPositionX", pwp.XAxisLabelsPositionX);
                else
                    properties.Properties["XAxisLabelsPositionX"] = pwp.XAxisLabelsPositionX;

                if (!properties.Properties.ContainsKey("XAxisLabelsPositionY"))
                    properties.Properties.Add("XAxisLabelsPositionY", pwp.XAxisLabelsPositionY);
                else
                    properties.Properties["XAxisLabelsPositionY"] = pwp.XAxisLabelsPositionY;

                if (!properties.Properties.ContainsKey("YAxisFontColor"))
                    properties.Properties.Add("YAxisFontColor", pwp.YAxisLabelsFontColor);
                else
                    properties.Properties["YAxisFontColor"] = pwp.YAxisLabelsFontColor;

                if (!properties.Properties.ContainsKey("YAxisFontSize"))
                    properties.Properties.Add("YAxisFontSize", pwp.YAxisLabelsFontSize);
                else
                    properties.Properties["YAxisFontSize"] = pwp.YAxisLabelsFontSize;

                if (!properties.Properties.ContainsKey("YAxisLabelsPositionX"))
                    properties.Properties.Add("YAxisLabelsPositionX", pwp.YAxisLabelsPositionX);
                else
                    properties.Properties["YAxisLabelsPositionX"] = pwp.YAxisLabelsPositionX;

                if (!properties.Properties.ContainsKey("YAxisLabelsPositionY"))
                    properties.Properties.Add("YAxisLabelsPositionY", pwp.YAxisLabelsPositionY);
                else
                    properties.Properties["YAxisLabelsPositionY"] = pwp.YAxisLabelsPositionY;

                if (!properties.Properties.ContainsKey("TooltipFontColor"))
                    properties.Properties.Add("TooltipFontColor", pwp.TooltipFontColor);
                else
                    properties.Properties["TooltipFontColor"] = pwp.TooltipFontColor;

                if (!properties.Properties.ContainsKey("TooltipFontSize"))
                    properties.Properties.Add("TooltipFontSize", pwp.TooltipFontSize);
                else
                    properties.Properties["TooltipFontSize"] = pwp.TooltipFontSize;
            }
            // Added whether or not Properties was null, so the control always renders and
            // FindControl can locate it on postback.
            Controls.Add(properties);
        }

        /// <summary>
        /// Validation runs first and throws before anything is written. After that, data sources
        /// are saved, then every chart option, and base.ApplyChanges runs last.
        /// </summary>
        public override void ApplyChanges()
        {
            // Uses ParentToolPane.SelectedWebPart, the same source as CreateChildControls, so the
            // values are written to the part they were read from.
            ChartWebPart pwp = (ChartWebPart)ParentToolPane.SelectedWebPart;

            // The as-cast yields null if no control with this ID is found or it has another type.
            // In that case the whole block is skipped and only base.ApplyChanges runs, leaving the
            // web part unchanged.
            properties = FindControl("PropertiesControl") as DataSourceTTemplate;

            if (properties != null)
            {
                // If the axis bounds fail validation, the SPException stops the save before
                // DSConfig or any chart option is touched.
                if (!properties.ValidateAxisBounds())
                    throw new SPException("Invalid value in a chart axis limits.");

                // update datasource configuration
                if (properties.DataSourceTable != null && properties.DataSourceTable.Rows.Count > 0)
                {
                    // Reached only when the table has at least one row; a null or empty table
                    // instead sets DSConfig to null, removing all data sources. A fresh config
                    // replaces the old one completely, with settings in the same order as the
                    // table rows.
                    DataSourceConfig configObj = new DataSourceConfig();
                    configObj.DataSources = new List<DataSourceSetting>();
                    // One serializer is created and reused for the Params column of every row.
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    foreach (DataRow dr in properties.DataSourceTable.Rows)
                    {
                        DataSourceSetting setting = new DataSourceSetting();
                        // The ID column must hold a GUID string. A DBNull cell becomes an empty
                        // string, so new Guid throws FormatException, and the rows converted so
                        // far are discarded with configObj.
                        setting.ID = new Guid(dr["ID"].ToString());
                        // Weight must be an integer string; for example "10" becomes 10, while ""
                        // or "1.5" throws FormatException.
                        setting.Weight = int.Parse(dr["Weight"].ToString());
                        setting.Name = dr["Name"].ToString();
                        setting.DataSourceType = dr["Type"].ToString();
                        // Params must be a JSON object whose values are strings. For example,
                        // {"a":"1"} becomes a dictionary with one entry, "a" mapped to "1".
                        setting.DataSourceParams = jsSerializer.Deserialize<Dictionary<string, string>>(dr["Params"].ToString());
                        configObj.DataSources.Add(setting);
                    }
                    // Assigned only after every row has been converted, so a failing row leaves
                    // the previous DSConfig in place.
                    pwp.DSConfig = configObj;
                }
                else
                     pwp.DSConfig =null;

                // Each option is written only when its key is present; an absent key keeps the web
                // part's previous value. The exceptions are the axis bounds, pie and bar settings,
                // which are reset to null or -1. Values go through ToString and then Parse; for
                // example, a boxed true becomes "True", which bool.Parse accepts.
                Dictionary<string, object> configDict = properties.BuildChartOptions();

                // A parse failure on any key throws out of ApplyChanges at that point. Properties
                // assigned earlier in this sequence, and DSConfig above, keep their new values.
                if (configDict.ContainsKey("ChartType"))
                    pwp.ChartType = configDict["ChartType"].ToString();
                if (configDict.ContainsKey("EnableChartZoom"))
                    pwp.EnableChartZoom = bool.Parse(configDict["EnableChartZoom"].ToString());
                if (configDict.ContainsKey("EnableChartPrinting"))
                    pwp.EnableChartPrinting = bool.Parse(configDict["EnableChartPrinting"].ToString());
                if (configDict.ContainsKey("EnableChartExporting"))
                    pwp.EnableChartExporting = bool.Parse(configDict["EnableChartExporting"].ToString());
                if (configDict.ContainsKey("ChartBgColor"))
                    pwp.ChartBgColor = configDict["ChartBgColor"].ToString();
                if (configDict.ContainsKey("ShowChartTitle"))
                    pwp.ShowChartTitle = bool.Parse(configDict["ShowChartTitle"].ToString());
                if (configDict.ContainsKey("ChartTitle"))
                    pwp.ChartTitleText = configDict["ChartTitle"].ToString();
                if (configDict.ContainsKey("ChartTitlePosition"))
                    pwp.ChartTitlePosition = configDict["ChartTitlePosition"].ToString();
                if (configDict.ContainsKey("ShowChartLegend"))
                    pwp.ShowChartLegend = bool.Parse(configDict["ShowChartLegend"].ToString());
                if (configDict.ContainsKey("ChartLegendPosition"))
                    pwp.ChartLegendPosition = configDict["ChartLegendPosition"].ToString();
                if (configDict.ContainsKey("DrawGridLines"))
                    pwp.DrawGridLines = bool.Parse(configDict["DrawGridLines"].ToString());
                if (configDict.ContainsKey("GridLinesColor"))
                    pwp.GridLinesColor = configDict["GridLinesColor"].ToString();
                if (configDict.ContainsKey("GridBorderColor"))
                    pwp.GridBorderColor = configDict["GridBorderColor"].ToString();
                // int.Parse throws on a non-integer width such as "1.5". GridLineWidth just below
                // uses TryParse instead.
                if (configDict.ContainsKey("GridBorderWidth"))
                    pwp.GridBorderWidth = int.Parse(configDict["GridBorderWidth"].ToString());
                // The -1 start value never reaches the web part, because TryParse always assigns
                // its out argument. Text that is not an integer sets 0; for example, "abc" gives 0
                // and "3" gives 3.
                int gridLineWidth = -1;
                if (configDict.ContainsKey("GridLineWidth"))
                {
                    int.TryParse(configDict["GridLineWidth"].ToString(), out gridLineWidth);
                    pwp.GridLineWidth = gridLineWidth;
                }
                if (configDict.ContainsKey("DrawGridShadow"))
                    pwp.DrawGridShadow = bool.Parse(configDict["DrawGridShadow"].ToString());
                // Autoscale is updated before the check below, so the check sees the newly chosen
                // value rather than the old one.
                if (configDict.ContainsKey("XAxisAutoscale"))
                    pwp.XAxisAutoscale = bool.Parse(configDict["XAxisAutoscale"].ToString());
                // With autoscale on, XAxisMin and XAxisMax keep whatever values they had. With it
                // off, a missing key clears the bound to null. double.Parse uses the current
                // thread culture, so the decimal separator must match it.
                if (!pwp.XAxisAutoscale)
                {
                    if (configDict.ContainsKey("XAxisMin"))
                        pwp.XAxisMin = double.Parse(configDict["XAxisMin"].ToString());
                    else
                        pwp.XAxisMin = null;
                    if (configDict.ContainsKey("XAxisMax"))
                        pwp.XAxisMax = double.Parse(configDict["XAxisMax"].ToString());
                    else
                        pwp.XAxisMax = null;
                }
                // Same ordering as the X axis: the new YAxisAutoscale value decides whether the Y
                // bounds are read or left as they were.
                if (configDict.ContainsKey("YAxisAutoscale"))
                    pwp.YAxisAutoscale = bool.Parse(configDict["YAxisAutoscale"].ToString());
                if (!pwp.YAxisAutoscale)
                {
                    if (configDict.ContainsKey("YAxisMin"))
                        pwp.YAxisMin = double.Parse(configDict["YAxisMin"].ToString());
                    else
                        pwp.YAxisMin = null;
                    if (configDict.ContainsKey("YAxisMax"))
                        pwp.YAxisMax = double.Parse(configDict["YAxisMax"].ToString());
                    else
                        pwp.YAxisMax = null;
                }

                if (configDict.ContainsKey("ShowXAxisLabels"))
                    pwp.ShowXAxisLabels = bool.Parse(configDict["ShowXAxisLabels"].ToString());
                if (configDict.ContainsKey("ShowYAxisLabels"))
                    pwp.ShowYAxisLabels = bool.Parse(configDict["ShowYAxisLabels"].ToString());
                if (configDict.ContainsKey("XAxisLabel"))
                    pwp.XAxisLabel = configDict["XAxisLabel"].ToString();
                if (configDict.ContainsKey("XAxisColor"))
                    pwp.XAxisColor = configDict["XAxisColor"].ToString();
                if (configDict.ContainsKey("YAxisLabel"))
                    pwp.YAxisLabel = configDict["YAxisLabel"].ToString();
                if (configDict.ContainsKey("YAxisColor"))
                    pwp.YAxisColor = configDict["YAxisColor"].ToString();
                // -1 is stored whenever the key is missing, for example when CreateChildControls
                // did not seed it because ChartType was not "Pie".
                if (configDict.ContainsKey("PieChartDiameter"))
                    pwp.PieChartDiameter = int.Parse(configDict["PieChartDiameter"].ToString());
                else
                    pwp.PieChartDiameter = -1;
                if (configDict.ContainsKey("PieChartSliceMargin"))
                    pwp.PieSliceMargin = int.Parse(configDict["PieChartSliceMargin"].ToString());
                else
                    pwp.PieSliceMargin = -1;
                if (configDict.ContainsKey("StackedChart"))
                    pwp.StackedChart = bool.Parse(configDict["StackedChart"].ToString());
                if (configDict.ContainsKey("FillToZero"))
                    pwp.FillToZero = bool.Parse(configDict["FillToZero"].ToString());
                if (configDict.ContainsKey("HighlightDataPoints"))
                    pwp.HighlightDatapoints = bool.Parse(configDict["HighlightDataPoints"].ToString());
                if (configDict.ContainsKey("ChartHeight"))
                    pwp.ChartHeight = int.Parse(configDict["ChartHeight"].ToString());
                if (configDict.ContainsKey("ChartWidth"))
                    pwp.ChartWidth = int.Parse(configDict["ChartWidth"].ToString());
                if (configDict.ContainsKey("BarChartOrientation"))
                    pwp.BarChartOrientation = configDict["BarChartOrientation"].ToString();
                // Bar width, padding and margin each fall back to -1 when their key is absent.
                // Padding and margin use float.Parse, which depends on the current culture.
                if (configDict.ContainsKey("BarWidth"))
                    pwp.BarWidth = int.Parse(configDict["BarWidth"].ToString());
                else
                    pwp.BarWidth = -1;
                if (configDict.ContainsKey("BarPadding"))
                    pwp.BarPadding = float.Parse(configDict["BarPadding"].ToString());
                else
                    pwp.BarPadding = -1;
                if (configDict.ContainsKey("BarMarging"))
                    pwp.BarMargin = float.Parse(configDict["BarMarging"].ToString());
                else
                    pwp.BarMargin = -1;

                // "HCCS" is written back to CustomHCS as a string, without parsing.
                if (configDict.ContainsKey("HCCS"))
                    pwp.CustomHCS = configDict["HCCS"].ToString();

                // Font colors here are parsed as integers, unlike the string-valued ChartBgColor,
                // GridLinesColor and axis colors above.
                if (configDict.ContainsKey("TitleFontColor"))
                    pwp.TitleFontColor = int.Parse(configDict["TitleFontColor"].ToString());
                if (configDict.ContainsKey("TitleFontSize"))
                    pwp.TitleFontSize = int.Parse(configDict["TitleFontSize"].ToString());
                if (configDict.ContainsKey("TitlePositionX"))
                    pwp.TitlePositionX = int.Parse(configDict["TitlePositionX"].ToString());
                if (configDict.ContainsKey("TitlePositionY"))
                    pwp.TitlePositionY = int.Parse(configDict["TitlePositionY"].ToString());

                if (configDict.ContainsKey("LegendFontColor"))
                    pwp.LegendFontColor = int.Parse(configDict["LegendFontColor"].ToString());
                if (configDict.ContainsKey("LegendFontSize"))
                    pwp.LegendFontSize = int.Parse(configDict["LegendFontSize"].ToString());
                if (configDict.ContainsKey("LegendPositionX"))
                    pwp.LegendPositionX = int.Parse(configDict["LegendPositionX"].ToString());
                if (configDict.ContainsKey("LegendPositionY"))
                    pwp.LegendPositionY = int.Parse(configDict["LegendPositionY"].ToString());

                if (configDict.ContainsKey("TooltipFontColor"))
                    pwp.TooltipFontColor = int.Parse(configDict["TooltipFontColor"].ToString());
                if (configDict.ContainsKey("TooltipFontSize"))
                    pwp.TooltipFontSize = int.Parse(configDict["TooltipFontSize"].ToString());
                
                // "XAxisFontColor" and "XAxisFontSize" map to the XAxisLabels* properties,
                // mirroring CreateChildControls. The Y axis keys below follow the same mapping.
                if (configDict.ContainsKey("XAxisFontColor"))
                    pwp.XAxisLabelsFontColor = int.Parse(configDict["XAxisFontColor"].ToString());
                if (configDict.ContainsKey("XAxisFontSize"))
                    pwp.XAxisLabelsFontSize = int.Parse(configDict["XAxisFontSize"].ToString());
                if (configDict.ContainsKey("XAxisLabelsPositionX"))
                    pwp.XAxisLabelsPositionX = int.Parse(configDict["XAxisLabelsPositionX"].ToString());
                if (configDict.ContainsKey("XAxisLabelsPositionY"))
                    pwp.XAxisLabelsPositionY = int.Parse(configDict["XAxisLabelsPositionY"].ToString());

                if (configDict.ContainsKey("YAxisFontColor"))
                    pwp.YAxisLabelsFontColor = int.Parse(configDict["YAxisFontColor"].ToString());
                if (configDict.ContainsKey("YAxisFontSize"))
                    pwp.YAxisLabelsFontSize = int.Parse(configDict["YAxisFontSize"].ToString());
                if (configDict.ContainsKey("YAxisLabelsPositionX"))
                    pwp.YAxisLabelsPositionX = int.Parse(configDict["YAxisLabelsPositionX"].ToString());
                if (configDict.ContainsKey("YAxisLabelsPositionY"))
                    pwp.YAxisLabelsPositionY = int.Parse(configDict["YAxisLabelsPositionY"].ToString());
            }

            // Runs after all web part properties have been assigned, including when the settings
            // control was not found.
            base.ApplyChanges();
        }

       

        /// <summary>
        /// EnsureChildControls guarantees CreateChildControls has run before the web part is
        /// refreshed. The target here is WebPartToEdit, not ParentToolPane.SelectedWebPart, and
        /// nothing happens if it is not a ChartWebPart.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            ChartWebPart cwp = WebPartToEdit as ChartWebPart;
            if (cwp != null)
            {
                cwp.Refresh();
            }
        }
		
        /// <summary>
        /// A ScriptManager is created only when none is registered for the page and this tool part
        /// is not inside a WebPartPreview. The steps below, including the localization default, run
        /// only in that case.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // GetCurrent returns null when the page has no ScriptManager.
            ScriptManager sm = ScriptManager.GetCurrent(Page);
            bool wpContext = this.Parent is WebPartPreview;
            if (sm == null && !wpContext)
            {
                // You need a ScriptManager before you can use an UpdatePanel
                sm = new ScriptManager();
				
                // This will allow us to write any JavaScript to the response at the end of the postback so it will always run regardless if the UpdatePanel is refreshed.
				
                sm.EnablePartialRendering = true;
                // Script globalization and localization are switched on for the newly created
                // manager only; an existing manager keeps its own settings.
                sm.EnableScriptGlobalization = true;
                sm.EnableScriptLocalization = true;

                // The type and key pair AjaxBasePart/"UpdatePanelFixup" identifies the script, so
                // the same registration is emitted once per page. The final true asks the
                // ScriptManager to wrap the code in script tags. The code saves the form's current
                // action in _spOriginalFormAction and sets _spSuppressFormOnSubmitWrapper to true.
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup"
               , "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n" //This will prevent an exception from being thrown if the helper function is not defined
               , true);

                //Work around for IE
                if (Page.Form != null)
                {
                    // Only the exact handler text "return _spFormOnSubmitWrapper();" is rewritten.
                    // Dropping the return means the wrapper's result no longer cancels the form
                    // submission; any other onsubmit text is left as it is.
                    String fAction = Page.Form.Attributes["onsubmit"];
                    if (!String.IsNullOrEmpty(fAction) && fAction == "return _spFormOnSubmitWrapper();")
                    {
                        Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }
                    // Inserted at index 0 so the ScriptManager comes before every other control in
                    // the form. If Page.Form is null, the new manager is never added to the page.
                    Page.Form.Controls.AddAt(0, sm);

                    //
                    // Make localization resources available through HttpContext.
					//
					
                    if (!HttpContext.Current.Items.Contains("__CurrentChartLocalization"))
                    {
                        // The localization "1033.English" is set as a default only when
                        // HttpContext.Items lacks "__CurrentChartLocalization", so a value set
                        // earlier in the request is kept.
                        ChartHelper.SetCurrentLocalization("1033.English");
                    }
                }
            }
        }
    }
}
