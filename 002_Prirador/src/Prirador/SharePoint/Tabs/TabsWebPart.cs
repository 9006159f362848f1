/*
 * SharePoint web part that stores tab settings and renders them through TabsUserControl. Its
 * shared, personalizable properties hold the tabs, the web-part source setting, the theme, the
 * splash flag and the locale. DataToolpart edits these properties and then calls Refresh to
 * rebuild the controls. CreateChildControls shows a design-mode notice, stops if the license check
 * fails, or otherwise loads the user control and fills its Properties. OnInit sets the locale
 * first, and OnPreRender later adds the Act flag.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using System;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;


namespace Prirador.SharePoint.Tabs {

    [CLSCompliant(false)]
    public class TabsWebPart : BaseWebPart {
        #region Properties
        /// <summary>
        /// OnInit passes this locale string to TabUtilities until a different value is stored.
        /// </summary>
        private string _localization = "1033.English";
        [WebPartStorage(Storage.Shared)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string Localization { get { return _localization; } set { _localization = value; } }

        private List<TabSettings> _tabOptions;

        /// <summary>
        /// The tabs are hidden from designer serialization but kept as shared personalization, so
        /// every user sees the same tabs.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Personalizable(true)]
        [WebBrowsable(false)]
        [WebPartStorage(Storage.Shared)]
        public List<TabSettings> TabsOptions { get { return _tabOptions; } set { _tabOptions = value; } }

        private int _takeWebPartsFrom;
        [WebBrowsable(false)]
        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        public int TakeWebPartsFrom { get { return _takeWebPartsFrom; } set { _takeWebPartsFrom = value; } }

        private string _tabsTheme;
        [WebBrowsable(false)]
        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        public string TabsTheme { get { return _tabsTheme; } set { _tabsTheme = value; } }

        private Boolean _hideSplashScreen;
        [Personalizable(true)]
        [WebBrowsable(false)]
        [WebPartStorage(Storage.Shared)]
        public Boolean HideSplashScreen {get { return _hideSplashScreen; } set { _hideSplashScreen = value;}}

        #endregion

        #region Controls
        TabsUserControl _vTabsCtl;
        #endregion

        #region WebPart lifecycle methods

        protected override void CreateChildControls() {
            // In design mode only a static notice is inserted as the first control, and neither
            // the license check nor the user control runs.
            if (this.DesignMode) {
                var container = new HtmlGenericControl("div");
                container.ID = "divDesignMode";
                container.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Prirador jQuery Tabs web part Design Mode");
                this.Controls.AddAt(0, container);

                return;
            }

            base.CreateChildControls();
            //Check license
            if (!TabUtilities.CheckLicense(this, true)) {
                return;
            }

            
            string tLCtlPath = "/_controltemplates/PriradorTabs/TabsUserControl.ascx";
            this._vTabsCtl = (TabsUserControl)this.Page.LoadControl(tLCtlPath);
            this._vTabsCtl.ID = "VTbsUserControl";
            this._vTabsCtl.TabOptions = TabsOptions;
            // Dictionary.Add throws on a duplicate key, so the keys are added to a fresh
            // dictionary on each rebuild. WPId comes from StorageKey, and PUrl comes from the raw
            // request URL.
            this._vTabsCtl.Properties = new Dictionary<string, object>();
            this._vTabsCtl.Properties.Add("WPId", StorageKey.ToString());
            this._vTabsCtl.Properties.Add("PUrl", HttpContext.Current.Request.RawUrl);
            this._vTabsCtl.Properties.Add("TWPF", TakeWebPartsFrom);
            this._vTabsCtl.Properties.Add("TabsTheme", TabsTheme);
            this._vTabsCtl.Properties.Add("TWPFr", TakeWebPartsFrom); 
            this._vTabsCtl.Properties.Add("HSS", HideSplashScreen);

            this.Controls.Add(_vTabsCtl);
            
            // Marking the controls as created keeps later EnsureChildControls calls from
            // rebuilding until Refresh clears the flag.
            base.ChildControlsCreated = true;
        }

        /// <summary>
        /// Clearing the flag makes EnsureChildControls run CreateChildControls again with the
        /// current property values.
        /// </summary>
        internal void Refresh() {
            ChildControlsCreated = false;
            EnsureChildControls();
        }
        #endregion

        #region ToolpartWebpartMethods
        public override ToolPart[] GetToolParts() {
            // The three tool parts come in this order: the tabs property editor with a localized
            // title, the about part, and the standard web part tool part.
            ToolPart[] toolparts = new ToolPart[3];

            toolparts[0] = new DataToolpart();
            toolparts[0].Title = TabUtilities.LocalizeText("PriradorTabsProperties");
            toolparts[1] = new AboutToolPart();
            toolparts[2] = new WebPartToolPart();

            return toolparts;
        }
        #endregion

        #region ControlLifeCycle

        protected override void OnInit(EventArgs e) {
            base.OnInit(e);

            TabUtilities.SetCurrentLocale(Localization);
        }

        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);


            // Act is true only in Browse display mode on a form in Display or Invalid mode, so it
            // is false while the page or form is being edited. It is set or overwritten on every
            // prerender, before the user control's own OnPreRender reads it.
            if (_vTabsCtl != null) {
                if (!_vTabsCtl.Properties.ContainsKey("Act"))
                    _vTabsCtl.Properties.Add("Act", WebPartManager.DisplayMode.Name == "Browse" && ( SPContext.Current.FormContext.FormMode==SPControlMode.Display||SPContext.Current.FormContext.FormMode==SPControlMode.Invalid));
                else                
                    _vTabsCtl.Properties["Act"] = WebPartManager.DisplayMode.Name == "Browse" && (SPContext.Current.FormContext.FormMode == SPControlMode.Display || SPContext.Current.FormContext.FormMode == SPControlMode.Invalid);
            }
        }
        #endregion
    }
}
