/*
 * Renders a chart web part by registering itself with the page's ScriptManager as a script control
 * and handing the chart to client-side script components. OnLoad shows a "not configured" message
 * when DSConfig has no data sources. OnPreRender looks up the ScriptManager, registers the control
 * and adds a service reference to the chart web service under the current web's URL, then sizes
 * the chart panel from Properties. Render emits the client components built by
 * GetScriptDescriptors, which are a script loader given the charting script paths and a chart
 * component given the service path, CDSConfig, chart options and the client IDs of the rendered
 * panels and loader image. OnPreRender must run before Render because it sets _sm, and without a
 * ScriptManager no client components are emitted.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Prirador.SharePoint;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using System.Linq;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Код за пользовательским интерфейсом для веб-части диаграммы.
    /// </summary>
    public class ChartWebPartUserControl : System.Web.UI.UserControl, IScriptControl
    {
        #region const
        /// <summary>
        /// Application-relative folder for client scripts; each use goes through ResolveUrl so "~"
        /// becomes the application root.
        /// </summary>
        private const string JSFolder = "~/_layouts/PriradorChart/Scripts/";

        private const string StyleFolder = "~/_layouts/PriradorChart/Styles/";
        #endregion

        #region controls
        protected System.Web.UI.WebControls.Label lbMessage;
        /// <summary>
        /// The client IDs of both panels go to the chart component, and pnHCContent also receives
        /// the configured height and width.
        /// </summary>
        protected System.Web.UI.WebControls.Panel pnContent;
        protected System.Web.UI.WebControls.Panel pnHCContent;
        protected System.Web.UI.HtmlControls.HtmlImage LoaderImage;
        /// <summary>
        /// Set in OnPreRender and read in Render; it stays null when the page has no ScriptManager.
        /// </summary>
        [CLSCompliant(false)]
        protected ScriptManager _sm;
        #endregion

        #region public properties
        /// <summary>
        /// DSConfig is only checked for data sources, while CDSConfig is passed unchanged to the
        /// client as DSSettings; Properties values are read through ToString and parsed.
        /// </summary>
        public DataSourceConfig DSConfig { get; set; }
        public string CDSConfig { get; set; }
        public Dictionary<string, object> Properties { get; set; }
        #endregion

        #region private properties
        /// <summary>
        /// Get web service path
        /// </summary>
        private string CurrentWSPath
        {
            get
            {
                string spWebUrl = SPContext.Current.Web.Url;

                if (spWebUrl.Trim() == "/")
                {
                    return "/_vti_bin/PriradorChart/PriradorChartWS.asmx";
                }
                else
                {
                    return spWebUrl + "/_vti_bin/PriradorChart/PriradorChartWS.asmx";
                }
            }
        }
        /// <summary>
        /// Get handler path
        /// </summary>
        private string CurrentRHPath
        {
            get
            {
                // Follows the same root rule as CurrentWSPath, applied to the RH.ashx handler
                // path.
                string spWebUrl = SPContext.Current.Web.Url;

                if (spWebUrl.Trim() == "/")
                {
                    return "/_vti_bin/PriradorChart/RH.ashx";
                }
                else
                {
                    return spWebUrl + "/_vti_bin/PriradorChart/RH.ashx";
                }
            }
        }
        #endregion
        /// <summary>
        /// Обработка события загрузки
        /// </summary>
        /// <param name="e">Параметры события</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Hidden on every load and shown only when the configuration check below fails.
            lbMessage.Visible = false;
            // True when DSConfig is null, its DataSources is null, or DataSources is empty.
            if (DSConfig == null || (DSConfig != null && (DSConfig.DataSources == null || (DSConfig.DataSources != null && DSConfig.DataSources.Count == 0))))
            {
                lbMessage.Visible = true;
                lbMessage.Text = ChartHelper.GetLocalizedString("WebPartIsNotConfigured");
            }
        }

        /// <summary>
        /// Обработка события перед отрисовкой
        /// </summary>
        /// <param name="e">Параметры события</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // GetCurrent returns null when the page has no ScriptManager.
            _sm = ScriptManager.GetCurrent(Page);

            if (_sm != null)
            {
                // The ScriptManager requires this registration before RegisterScriptDescriptors is
                // called in Render; the service reference gives client script a proxy for the web
                // service.
                _sm.RegisterScriptControl(this);
                _sm.Services.Add(new ServiceReference(CurrentWSPath));
            }

            if (Properties != null)
            {
                if (Properties.ContainsKey("ChartHeight"))
                {
                    // A non-numeric value makes int.Parse throw; a positive height such as 400
                    // becomes "400px", and zero or a negative value becomes "auto".
                    int height = int.Parse(Properties["ChartHeight"].ToString());
                    if (height > 0)
                        pnHCContent.Style.Add(HtmlTextWriterStyle.Height, height.ToString() + "px");
                    else
                        pnHCContent.Style.Add(HtmlTextWriterStyle.Height, "auto");
                }
                if (Properties.ContainsKey("ChartWidth"))
                {
                    // Width follows the same rule as height.
                    int width = int.Parse(Properties["ChartWidth"].ToString());
                    if (width > 0)
                        pnHCContent.Style.Add(HtmlTextWriterStyle.Width, width.ToString() + "px");
                    else
                        pnHCContent.Style.Add(HtmlTextWriterStyle.Width, "auto");
                }
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (_sm != null)
            {
                // Makes the ScriptManager call GetScriptDescriptors and emit creation script for
                // the components it returns.
                _sm.RegisterScriptDescriptors(this);
            }
            base.Render(writer);
        }

        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            var jqueryPath = ResolveUrl(@"~/_layouts/PriradorChart/Scripts/jquery-1.4.4.min.js");
            var scriptPaths = new List<string>();
            var cType = String.Empty;
            // Defaults apply when a key is absent: chart type empty, X axis type "number",
            // printing and exporting enabled.
            var xAxisType = "number";
            var xAxisTextListFormula = string.Empty;
            //load highcharts scripts
            scriptPaths.Add(ResolveUrl(JSFolder + "highcharts.js"));
            scriptPaths.Add(ResolveUrl(JSFolder + "exporting.js"));
            bool enableChartPrinting = true;
            bool enableChartExporting = true;
            string HCCS = null;
            if (Properties != null)
            {
                if (Properties.ContainsKey("EnableChartPrinting"))
                {
                    // bool.Parse accepts "true" or "false" in any letter case and throws on
                    // anything else.
                    enableChartPrinting = bool.Parse(Properties["EnableChartPrinting"].ToString());
                }
                if (Properties.ContainsKey("EnableChartExporting"))
                {
                    enableChartExporting = bool.Parse(Properties["EnableChartExporting"].ToString());
                }
                // HCCS is sent to the client only when it is non-null and non-empty.
                if (Properties.ContainsKey("HCCS") && Properties["HCCS"] != null)
                {
                    HCCS = Properties["HCCS"].ToString();
                }
                if (Properties.ContainsKey("ChartType"))
                {
                    cType = Properties["ChartType"].ToString();
                }
                if (Properties.ContainsKey("XAxisType"))
                {
                    xAxisType = Properties["XAxisType"].ToString();
                }
            }

            
            var styePaths = new List<string>();
            var scriptDescriptors = new List<ScriptDescriptor>();

            // The loader gets the jQuery path, the charting script paths and the chart component's
            // client ID, which is the same ID given to chartControlDescr below.
            var scriptLoaderDescr = new ScriptComponentDescriptor("Prirador.SharePoint.ChartScriptLoader");
            // Client IDs are built from the control ID plus a suffix, so instances with different
            // IDs get separate client components.
            scriptLoaderDescr.ID = ID + "_ChartScriptLoader";
            scriptLoaderDescr.AddProperty("JQPath", jqueryPath);
            scriptLoaderDescr.AddProperty("ScriptsPaths", scriptPaths.ToArray());
            scriptLoaderDescr.AddProperty("StylesPaths", styePaths.ToArray());
            scriptLoaderDescr.AddProperty("ChartClientID", ID + "_ChartControl");
            scriptLoaderDescr.AddProperty("Sync", true);
            
            // The loader image is taken from the site collection's root web rather than the
            // current web.
            LoaderImage.Src = SPContext.Current.Site.RootWeb.Url + "/_layouts/images/PriradorChart/ajax-loader.gif";

            var chartControlDescr = new ScriptComponentDescriptor("Prirador.SharePoint.Chart");
            chartControlDescr.AddProperty("WSPath", CurrentWSPath);
            chartControlDescr.AddProperty("DSSettings", CDSConfig);
            chartControlDescr.AddProperty("ChartType", cType);
            if (!string.IsNullOrEmpty(xAxisTextListFormula)) chartControlDescr.AddProperty("XATLF", xAxisTextListFormula);
            chartControlDescr.AddProperty("XAType", xAxisType);
            chartControlDescr.AddProperty("PE", enableChartPrinting);
            chartControlDescr.AddProperty("EE", enableChartExporting);
            if (!string.IsNullOrEmpty(HCCS)) chartControlDescr.AddProperty("HCCS", HCCS);
            // Client IDs, not server IDs, are passed so client script can find the rendered panels
            // and image in the page.
            chartControlDescr.AddProperty("ContentId", pnContent.ClientID);
            chartControlDescr.AddProperty("HCContentId", pnHCContent.ClientID);
            chartControlDescr.AddProperty("LiId", LoaderImage.ClientID);
            chartControlDescr.ID = ID + "_ChartControl";
            // The loader descriptor is added before the chart descriptor.
            scriptDescriptors.Add(scriptLoaderDescr);
            scriptDescriptors.Add(chartControlDescr);

            return scriptDescriptors;

        }

        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            List<ScriptReference> scriptRef = new List<ScriptReference>();
            // The ScriptManager loads these two files directly, whereas the charting scripts are
            // passed to the loader component as paths.
            scriptRef.Add(new ScriptReference(ResolveUrl(JSFolder + "ScriptLoader.js")));
            scriptRef.Add(new ScriptReference(ResolveUrl(JSFolder + "PriradorChart.js")));
            return scriptRef;
        }
    }
}
