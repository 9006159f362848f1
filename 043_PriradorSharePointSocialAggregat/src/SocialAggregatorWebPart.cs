/*
 * Renders the social aggregator web part. On the server it emits styles, a licence check and an
 * XSLT-generated configuration view, while the feeds themselves are loaded in the browser by a
 * client component that calls FeedWebService. The part follows the IScriptControl sequence:
 * OnPreRender registers the part and the service proxy with the ScriptManager, and Render
 * registers its descriptors, which carry the client form of the data sources. OnInit and Refresh
 * put the part's localization into the request so ResourceHelper picks the matching resource file.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Xml.Xsl;

using Prirador.SharePoint.SocialAggregator.Configuration;
using Prirador.SharePoint.SocialAggregator.Dto;
using Prirador.SharePoint.SocialAggregator.DataSources;
using Prirador.SharePoint.SocialAggregator.Helpers;
using System.Collections;
using Prirador.SharePoint.SocialAggregator;


namespace Prirador.SharePoint.SocialAggregator
{
    public class SocialAggregatorWebPart : BaseWebPart, IScriptControl
    {
        #region Private Members

        /// <summary>
        /// Set only in OnPreRender outside design mode. Render uses it to register descriptors and
        /// skips that step when it is null.
        /// </summary>
        private ScriptManager sm;
        private string configXsl;
        private string configCss;
        private FeedDataSources dataSources;

        readonly string assemblyName = Assembly.GetExecutingAssembly().FullName;
        private int maxDisplayCount = 10;
        /// <summary>
        /// Also the base name of the resource file, so the default points ResourceHelper at
        /// "1033.English.xml".
        /// </summary>
        private string localization = "1033.English";

        #endregion

        #region Custom Properties

        /// <summary>
        /// Stored per user. When it is empty, RenderContents falls back to the built-in "config"
        /// stylesheet.
        /// </summary>
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), Description("Global layout xslt"), FriendlyName("Xslt")]
        public string ConfigXsl
        {
            get { return configXsl; }
            set { configXsl = value; }
        }

        /// <summary>
        /// Stored per user. When it is empty, OnLoad links the default feed.css instead of inlining
        /// this text.
        /// </summary>
        [WebPartStorage(Storage.Personal), Browsable(false), Category("Miscellaneous"), Description("Global layout css"), FriendlyName("Css")]
        public string ConfigCss
        {
            get { return configCss; }
            set { configCss = value; }
        }

        #endregion

        #region WebProperties

        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public FeedDataSources DataSources
        {
            // Copies MaxDisplayCount onto an existing collection on every read. A missing
            // collection is replaced by the helper's sample sources, which receive the limit on
            // the next read.
            get
            {
                if (dataSources != null)
                {
                    dataSources.DisplayMax = MaxDisplayCount;
                }

                if (dataSources == null)
                {
                    dataSources = FeedDataSourceHelper.GetSampleDataSources();
                }

                return dataSources;
            }
            set { dataSources = value; }
        }

        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public int MaxDisplayCount
        {
            get { return maxDisplayCount; }
            set { maxDisplayCount = value; }
        }

        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public string Localization
        {
            get { return localization; }
            set { localization = value; }
        }

        #endregion

        #region UI Methods

        protected override void OnPreRender(EventArgs e)
        {
            // For a web at "/sites/team", that server-relative URL fills the placeholder. For the
            // root web, "/" is replaced by an empty string so the path does not start with a
            // double slash.
            string relativeWebServiceUrlFormat = "~{0}/_vti_bin/Prirador.SocialAggregator/FeedWebService.asmx";

            if (!DesignMode)
            {
                sm = ScriptManager.GetCurrent(Page);

                if (sm != null)
                {
                    // Registration must happen before Render, where the descriptors of a
                    // registered control are written.
                    sm.RegisterScriptControl<SocialAggregatorWebPart>(this);

                    // Creating the web service path
                    var scriptPath = string.Format(relativeWebServiceUrlFormat, SPContext.Current.Web.ServerRelativeUrl == "/" ? "" : SPContext.Current.Web.ServerRelativeUrl);
                    sm.Services.Add(new ServiceReference(scriptPath));
                }
                else
                {
                    // The client component cannot work without a ScriptManager, so the page fails
                    // here instead of rendering a part that never loads feeds.
                    throw new NullReferenceException("SciptManager is not registered");
                }
            }

            // Registered under the key "jQuery", so several parts on one page include the script
            // only once.
            Page.ClientScript.RegisterClientScriptInclude("jQuery", "/_layouts/Prirador.SocialAggregator/scripts/jquery-1.4.2.min.js");
            base.OnPreRender(e);
        }

        /// <summary>
        /// Load
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(System.EventArgs e)
        {
            try
            {
                base.OnLoad(e);
                EnsureChildControls();
                var control = default(Control);

                // Adding styles
                if (!string.IsNullOrEmpty(this.ConfigCss))
                {
                    var stylesLiteral = new LiteralControl();
                    stylesLiteral.Text = "<style type=\"text/css\">";
                    stylesLiteral.Text += this.ConfigCss;
                    stylesLiteral.Text += "</style>";

                    control = stylesLiteral;
                }
                else
                {
                    // Path for the default CSS file
                    string css = "/_layouts/Prirador.SocialAggregator/Styles/feed.css";

                    HtmlLink link = new HtmlLink();
                    link.Attributes.Add("type", "text/css");
                    link.Attributes.Add("rel", "stylesheet");
                    link.Attributes.Add("href", css);

                    control = link;
                }

                Page.Header.Controls.Add(control);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Init - add current localization to the context
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            ResourceHelper.AddCurrentLocalizationToContext(Localization);
        }

        /// <summary>
        /// Show error
        /// </summary>
        /// <param name="ex"></param>
        private void ShowError(Exception ex)
        {
            // Replaces every child control with the bare exception message.
            Controls.Clear();
            Controls.Add(new LiteralControl(ex.Message));
        }

        /// <summary>
        /// Register the script - IScriptCotrol
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            if (!DesignMode && sm != null)
            {
                // Descriptors are written during Render, after the control was registered in
                // OnPreRender. The call is skipped in design mode or when no ScriptManager was
                // found.
                sm.RegisterScriptDescriptors(this);
            }

            base.Render(writer);
        }

        /// <summary>
        /// Render
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Without a configured data source, only a hint with a link that opens the tool pane
            // is rendered.
            if (dataSources.DataSource == null)
            {
                var errorInfo = new LiteralControl("<div class=\"UserGeneric\">To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" +
                    this.ID + "');\">open the tool pane</a> and create new source.<p/></div>");
                errorInfo.RenderControl(writer);

                return;
            }

            // The configuration is serialized to XML and run through either the user's stylesheet
            // or the built-in one. A load or transform error is shown in place of the result.
            FeedConfig config = FeedDataSourceHelper.GetConfig(ClientDataSources);
            string xmlRespons = FeedHelper.Serialize(config);
            XslCompiledTransform transform = new XslCompiledTransform();
            string xslSource = ConfigXsl;
            string resultTemplate = string.Empty;

            try
            {

                if (string.IsNullOrEmpty(xslSource))
                {
                    transform = FeedHelper.LoadXsl("config");
                }
                else
                {
                    // Setting XmlResolver to null keeps the reader from resolving external
                    // resources referenced by the user-supplied stylesheet.
                    transform.Load(new XmlTextReader(new StringReader(xslSource)) { XmlResolver = null });
                }

                resultTemplate = FeedHelper.Transform(xmlRespons, transform);
            }
            catch (Exception ex)
            {
                resultTemplate = GetErrorDescription(ex);
            }

            PlaceHolder licensePlaceHolder = new PlaceHolder();
            // The placeholder receives any licence notice. The transformed content is rendered
            // after it only when the check passes; otherwise the notice alone is shown.
            bool licensed = BaseWebPart.CheckLicense(this, licensePlaceHolder, true);

            if (licensed)
            {
                licensePlaceHolder.RenderControl(writer);
                HtmlGenericControl content = new HtmlGenericControl();
                content.InnerHtml = resultTemplate;
                content.RenderControl(writer);

                return;
            }

            licensePlaceHolder.RenderControl(writer);
        }

        /// <summary>
        /// Give options to edit in sharepoint standard way
        /// </summary>
        /// <returns></returns>
        public override ToolPart[] GetToolParts()
        {
            // Tool parts appear in this order: general settings, data source settings, then the
            // standard web part and custom property parts.
            var toolParts = new ToolPart[4];
            var standardToolsPart = new WebPartToolPart();
            var customPropertyToolsPart = new CustomPropertyToolPart();

            toolParts[0] = new SettingsToolPart { Title = "GeneralSettingsTitle" };
            toolParts[1] = new DataToolPart { Title = "DataSourceSettingsTitle" };
            toolParts[2] = standardToolsPart;
            toolParts[3] = customPropertyToolsPart;

            return toolParts;
        }

        /// <summary>
        /// Refresh
        /// </summary>
        internal void Refresh()
        {
            // Re-sets the localization and clears the feed cache, so the next load fetches fresh
            // data.
            ResourceHelper.AddCurrentLocalizationToContext(Localization);
            Prirador.SharePoint.SocialAggregator.Caching.FeedCache.Clear();
        }

        /// <summary>
        /// JavaScript part
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            // The component ID is ClientID plus "_FeedsManager", so each part on a page gets its
            // own client instance.
            ScriptComponentDescriptor descriptor = new ScriptComponentDescriptor("PriradorFeeds.Manager");
            descriptor.ID = this.ClientID + "_FeedsManager";
            descriptor.AddProperty("ClientId", this.ClientID);
            descriptor.AddProperty("WebServiceName", "Prirador.SharePoint.SocialAggregator.DataSources.FeedWebService");
            descriptor.AddProperty("DataSources", ClientDataSources);

            return new ScriptDescriptor[] { descriptor };
        }

        private ClientFeedDataSources ClientDataSources
        {
            get
            {
                // Besides the sources, the client object carries the storage key, web ID, raw page
                // URL and web URL. It is the same type that FeedWebService methods take as their
                // dataSources argument.
                ClientFeedDataSources result = FeedDataSourceHelper.GetClientDataSources(DataSources);

                if (result != null)
                {
                    result.StorageId = StorageKey;
                    result.WebId = SPContext.Current.Web.ID.ToString();
                    result.PageUrl = HttpContext.Current.Request.RawUrl;
                    result.AsmxPath = SPContext.Current.Web.Url;
                }

                result.ClientId = this.ClientID;

                return result;
            }
        }

        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            // Both scripts are embedded resources of this assembly, located by its full name.
            ScriptReference reference = new ScriptReference("Prirador.SharePoint.SocialAggregator.prirador.feeds.debug.js", assemblyName);
            ScriptReference popupReference = new ScriptReference("Prirador.SharePoint.SocialAggregator.prirador.popup.debug.js", assemblyName);

            return new ScriptReference[] { reference, popupReference };
        }

        #endregion
    }
}
