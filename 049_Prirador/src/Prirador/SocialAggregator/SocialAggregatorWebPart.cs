/*
 * A web part that renders a feed aggregator, where per-user personalized data sources, display
 * count, localization, XSL and CSS decide what is shown. OnInit stores the localization for the
 * request, and OnLoad adds either inline CSS or the default stylesheet to the page header.
 * OnPreRender registers the part as an ASP.NET AJAX script control along with the feed web
 * service, and Render then emits the client component descriptor. RenderContents turns the
 * configuration into XML, runs it through the custom or default XSLT, and writes the result when
 * the license check passes.
 */
using System;
using System.ComponentModel;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using Prirador.SocialAggregator.Configuration;
using Prirador.SocialAggregator.Dto;
using System.Reflection;
using System.Xml;
using Prirador.SocialAggregator.Caching;
using Prirador.SocialAggregator.Helpers;
using Microsoft.SharePoint.WebPartPages.Communication;

namespace Prirador.SocialAggregator
{
    /// <summary>
    /// Prirador News and Feeds Aggregator web part.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class SocialAggregatorWebPart : BaseWebPart, IScriptControl
    {
        /// <summary>
        /// Set in OnPreRender and read in Render. It stays null in design mode, which is why Render
        /// checks it.
        /// </summary>
        private ScriptManager _scriptManager;
        private String _configXsl;
        private String _configCss;
        /// <summary>
        /// Full assembly name used to locate the embedded client scripts in GetScriptReferences.
        /// </summary>
        private string _assemblyName = Assembly.GetExecutingAssembly().FullName;

        /// <summary>
        /// Gets or sets The xslt template used to render the feeds of the SocialAggregatorWebPart.
        /// </summary>
        /// <value>
        /// The Xslt.
        /// </value>
        [Category("Miscellaneous"),
            Browsable(false),
            WebPartStorage(Storage.Personal),
            Description("Global layout xslt"),
            FriendlyNameAttribute("Xslt")]
        public String ConfigXsl
        {
            get { return _configXsl; }
            set { _configXsl = value; }
        }

        /// <summary>
        /// Gets or sets The css used on the SocialAggregatorWebPart.
        /// </summary>
        /// <value>
        /// The Css.
        /// </value>
        [FriendlyNameAttribute("Css"),
            Description("Global layout css"),
            Browsable(false),
        WebPartStorage(Storage.Personal),
            Category("Miscellaneous")]
        public string ConfigCss
        {
            get { return _configCss; }
            set { _configCss = value; }
        }

        [WebBrowsable(false), WebPartStorage(Storage.Personal), Personalizable(true)]
        public FeedDataSources DataSources
        {
            get
            {
                // Each read copies MaxDisplayCount onto the stored sources. When nothing is
                // stored, sample sources from FeedDataSourceHelper are kept in the field and
                // returned.
                if (_dataSources != null)
                {
                    _dataSources.DisplayMax = MaxDisplayCount;
                }
                if (_dataSources == null)
                {
                    _dataSources = FeedDataSourceHelper.GetSampleDataSources();
                }
                return _dataSources;
            }

            set
            {
                _dataSources = value;
            }
        }

        private FeedDataSources _dataSources;

        [WebBrowsable(false), WebPartStorage(Storage.Personal), Personalizable(true)]
        public int MaxDisplayCount
        {
            get
            {
                return _maxDisplayCount;
            }
            set
            {
                _maxDisplayCount = value;
            }
        }

        /// <summary>
        /// Defaults to ten items and is pushed into DataSources.DisplayMax on every read of
        /// DataSources.
        /// </summary>
        private int _maxDisplayCount = 10;


        [WebBrowsable(false), WebPartStorage(Storage.Personal), Personalizable(true)]
        public string Localization
        {
            get
            {
                return _localization;
            }
            set
            {
                _localization = value;
            }
        }

        /// <summary>
        /// OnInit and Refresh pass this value to ResourceHelper.SetLocalization for the current
        /// request.
        /// </summary>
        private string _localization = "1033.English";

        public SocialAggregatorWebPart()
            : base()
        {
        }


        #region WebPart rendering

        protected override void OnPreRender(EventArgs e)
        {
            // Register the client control and the AJAX asmx web service with the ScriptManager.
            if (!DesignMode)
            {
                // The part cannot work without a ScriptManager on the page, so a missing one
                // raises an exception instead of being skipped.
                _scriptManager = ScriptManager.GetCurrent(Page);
                if (_scriptManager == null)
                {
                    throw new NullReferenceException("SciptManager is not registered");
                }
                _scriptManager.RegisterScriptControl(this);
                // For a web at /sites/a this yields
                // ~/sites/a/_vti_bin/Prirador.SocialAggregator/FeedWebService.asmx. A root web's
                // "/" is replaced by an empty string to avoid a double slash.
                string aspServices = string.Format("~{0}/_vti_bin/Prirador.SocialAggregator/FeedWebService.asmx",
                    SPContext.Current.Web.ServerRelativeUrl == "/" ? "" : SPContext.Current.Web.ServerRelativeUrl);
                _scriptManager.Services.Add(new ServiceReference(aspServices));
            }
            // jQuery is registered even in design mode, under the key "jQuery", so several
            // instances on one page include it only once.
            this.Page.ClientScript.RegisterClientScriptInclude("jQuery", "/_layouts/15/Prirador.SocialAggregator/scripts/jquery-1.4.2.min.js");
            base.OnPreRender(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                base.OnLoad(e);
                Control cssSheet = default(Control);
                // Custom CSS is written inline into a style element; otherwise the shipped
                // feed.css is linked. Either way the control goes into the page header. Any
                // exception here, including one from a page without a server-side header, replaces
                // the part's controls with the error message.
                if (!string.IsNullOrEmpty(ConfigCss))
                {
                    LiteralControl literalCss = new LiteralControl();
                    literalCss.Text = "<style type=\"text/css\">";
                    literalCss.Text += ConfigCss;
                    literalCss.Text += "</style>";
                    cssSheet = literalCss;
                }
                else
                {
                    HtmlLink cssLink = new HtmlLink();
                    cssLink.Attributes.Add("type", "text/css");
                    cssLink.Attributes.Add("rel", "stylesheet");

                    if (!DesignMode)
                    {
                        EnsureChildControls();
                    }
                    cssLink.Attributes.Add("href", "/_layouts/15/Prirador.SocialAggregator/Styles/feed.css");
                    cssSheet = cssLink;
                }
                Page.Header.Controls.Add(cssSheet);

            }
            catch (Exception ex)
            {
                RenderError(ex);
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Runs early so the localization is in HttpContext.Items before the request's load and
            // render code asks for it.
            ResourceHelper.SetLocalization(Localization);
        }

        private void RenderError(Exception ex)
        {
            // Existing child controls are dropped so that only the exception message is shown.
            this.Controls.Clear();
            this.Controls.Add(new LiteralControl(ex.Message));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Register client control script
            if (!DesignMode)
            {
                // ASP.NET AJAX needs RegisterScriptControl in PreRender before
                // RegisterScriptDescriptors in Render. The null check covers design mode and any
                // case where OnPreRender did not set the manager.
                if (_scriptManager != null)
                    _scriptManager.RegisterScriptDescriptors(this);
            }
            base.Render(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Render Html code
            if (_dataSources.DataSource == null)
            {
                // Without a configured data source, a prompt is rendered that links to the tool
                // pane, using this part's ID so the right pane opens.
                LiteralControl ltlErr = new LiteralControl("<div class=\"UserGeneric\">To link to an list, " +
                    "<a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool pane</a>" +
                    " and create new source.<p/></div>");
                ltlErr.RenderControl(writer);
            }
            else // Valid DataSource
            {
                // The client-side view of the data sources is turned into a FeedConfig and
                // serialized, giving the XML input for the transform.
                FeedConfig config = FeedDataSourceHelper.GetConfig(ClientDataSources);
                string serializedConfig = FeedHelper.Serialize(config);
                XslCompiledTransform xslt = new XslCompiledTransform();
                string xsl = ConfigXsl;
                string output = string.Empty;
                try
                {
                    // An empty ConfigXsl falls back to the default "config" template, while a
                    // custom one is compiled from the stored string. Load or transform errors
                    // become a description that is shown in place of the feed.
                    if (string.IsNullOrEmpty(xsl))
                        xslt = FeedHelper.LoadXsl("config");
                    else
                        xslt.Load(new XmlTextReader(new System.IO.StringReader(xsl)));

                    output = FeedHelper.Transform(serializedConfig, xslt);
                }
                catch (Exception ex)
                {
                    output = GetErrorDescription(ex);
                }

                PlaceHolder resultsPH = new PlaceHolder();
                // CheckLicense fills the placeholder in both outcomes. The transformed output is
                // written only when it returns true, and comes after the placeholder's content.
                bool licenseCheck = CheckLicense(this, resultsPH, true);
                if (licenseCheck)
                {
                    resultsPH.RenderControl(writer);
                    // A parameterless HtmlGenericControl renders as a span, and InnerHtml writes
                    // the XSLT result as markup without encoding.
                    HtmlGenericControl resultsLiteral = new HtmlGenericControl();
                    resultsLiteral.InnerHtml = output;
                    resultsLiteral.RenderControl(writer);
                }
                else
                {
                    resultsPH.RenderControl(writer);
                }
            }
        }

        #endregion

        public override ToolPart[] GetToolParts()
        {
            // The array order sets the editor panes: general settings, data source settings, then
            // the standard web part pane and the custom property pane. Only the first two get
            // localized titles.
            ToolPart[] toolparts = new ToolPart[4];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();

            // general
            toolparts[0] = new SettingsToolPart();
            toolparts[0].Title = Feed.GetLocalizedValueString("GeneralSettingsTitle");
            // data source
            toolparts[1] = new DataToolPart();
            toolparts[1].Title = Feed.GetLocalizedValueString("DataSourceSettingsTitle");
            toolparts[2] = wptp;
            toolparts[3] = custom;
            return toolparts;
        }

        internal void Refresh()
        {
            // Reapplies the localization for this request and empties FeedCache, so cached feed
            // entries are not reused.
            ResourceHelper.SetLocalization(Localization);
            FeedCache.Clear();
        }

        #region IScriptControl Members

        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            // Creates the client component PriradorFeeds.Manager with an id derived from ClientID,
            // so several parts on one page get distinct client instances. Its properties carry the
            // web service name and the data sources.
            ScriptComponentDescriptor descriptor = new ScriptComponentDescriptor("PriradorFeeds.Manager");
            descriptor.ID = ClientID + "_FeedsManager";
            descriptor.AddProperty("ClientId", this.ClientID);
            descriptor.AddProperty("WebServiceName", "Prirador.SocialAggregator.DataSources.FeedWebService");
            descriptor.AddProperty("DataSources", ClientDataSources);
            return new ScriptDescriptor[] { descriptor };
        }

        private ClientFeedDataSources ClientDataSources
        {
            get
            {
                // Built anew on each access. The helper's result is enriched with the web id, the
                // request's raw URL, the web URL used as the asmx base, and the part's StorageKey.
                ClientFeedDataSources result = FeedDataSourceHelper.GetClientDataSources(DataSources);
                if (result != null)
                {
                    result.WebId = SPContext.Current.Web.ID.ToString();
                    result.PageUrl = HttpContext.Current.Request.RawUrl;
                    result.AsmxPath = SPContext.Current.Web.Url;
                    result.StorageId = this.StorageKey;
                }
                result.ClientId = this.ClientID;
                return result;
            }
        }

        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            // Both scripts are embedded resources of this assembly, loaded by name through
            // _assemblyName.
            ScriptReference reference1 = new ScriptReference("Prirador.SocialAggregator.prirador.feeds.debug.js", _assemblyName);
            ScriptReference reference2 = new ScriptReference("Prirador.SocialAggregator.prirador.popup.debug.js", _assemblyName);
            return new ScriptReference[] { reference1, reference2 };
        }

        #endregion

        #region Members for HTML Designer Support

        //
        // The following members are required for enabling the Extension Authoring Tool
        //   design experience for your Extension when using VisualStudio 2010 and later 
        //   in advanced mode.

        /// <summary>
        /// An implicit operator which converts the type of this object to a TemplateControl.
        /// </summary>
        /// <remarks>
        /// Enables the Ext.Auth.Tool to host this object chrome in HTML Designer.
        /// For more details see http://go.microsoft.com/fwlink/?LinkID=225981
        /// </remarks>
        /// <param name="target">The object to convert.</param>
        /// <returns>The converted TemplateControl.</returns>
        public static implicit operator TemplateControl(SocialAggregatorWebPart target)
        {
            // A null part converts to null instead of throwing.
            return target == null ? null : target.TemplateControl;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeControl(SocialAggregatorWebPart templateControl)
        {
            // Called by the designer to create the controls.
        }

        private void __BuildControlTree()
        {
            // Called by the designer in Source View to construct the control hierarchy.
            this.InitializeControl(this);
            this.Load += new global::System.EventHandler(this.Page_Load);
        }

        private void Page_Load(object sender, EventArgs e)
        {
            // This method is called by the designer to populate the templateControl with its
            //   default state when it's created. 
        }

        /// <summary>
        /// A customized Eval for two-way binding defaults - defer implementation to base
        /// </summary>
        /// <param name="expression">A single of Eval </param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual object Eval(string expression)
        {
            // Evaluates against the page's current data item, so it only works inside a
            // data-binding context.
            return global::System.Web.UI.DataBinder.Eval(this.Page.GetDataItem(), expression);
        }

        /// <summary>
        /// A customized Eval for two-way binding defaults - defer implementation to base
        /// </summary>
        /// <param name="expression">A set Eval </param>
        /// <param name="format">The string representation</param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual string Eval(string expression, string format)
        {
            return global::System.Web.UI.DataBinder.Eval(this.Page.GetDataItem(), expression, format);
        }

        #endregion



    }
}
