/*
 * User control that renders the tab strip on the client through ASP.NET AJAX. It registers itself
 * as a script control, can add a white full-page cover with a centred loading image, and supplies
 * two client components and their script files. The hosting web part fills TabOptions and
 * Properties before prerender. OnPreRender reads HSS and Act, and GetScriptDescriptors turns the
 * other keys into client properties. Registering in OnPreRender makes the ScriptManager ask for
 * references, and Render then registers descriptors. With no tabs, both methods return null, which
 * gives the ScriptManager nothing to emit.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.Tabs {
    public class TabsUserControl : UserControl, System.Web.UI.IScriptControl {
        private const string SCRIPT_H_FOLDER = "~/_layouts/PriradorTabs/Scripts/";
        private const string STYLE_H_FOLDER = "~/_layouts/PriradorTabs/Styles/";

        #region Controls
        protected Panel pnTabs;
        internal HtmlGenericControl _hgcSD;
        internal HtmlImage _himLoader;
        #endregion

        private ScriptManager _sm;
        private List<TabSettings> _tabOptions;
        /// <summary>
        /// Keys read here are HSS, Act, TabsTheme, WPId, PUrl, TWPF, WPMDM and FCFM. Values are
        /// boxed, and HSS and Act must be Boolean when present.
        /// </summary>
        public Dictionary<string, object> Properties;

        public List<TabSettings> TabOptions { get { return _tabOptions; } set { _tabOptions = value; } }

        #region ControlLifeCycle
        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();

        }

        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);

            // GetCurrent returns null when the page has no ScriptManager; in that case nothing is
            // registered and Render skips the descriptors.
            _sm = ScriptManager.GetCurrent(this.Page);
            if (_sm != null) {
                _sm.RegisterScriptControl<TabsUserControl>(this);
            }

            Boolean hideSplashScreen = false;
            if (Properties != null && Properties.ContainsKey("HSS") && Properties["HSS"] != null) {
                hideSplashScreen = (Boolean)Properties["HSS"];
            }

            // While the splash screen is shown, the cover and the image are created on every
            // prerender, but they join the control tree only when there is at least one tab.
            if (!hideSplashScreen) {
                _hgcSD = new HtmlGenericControl("DIV");
                _hgcSD.ID = this.ID + "_sd";
                _hgcSD.Style.Add(HtmlTextWriterStyle.Position, "absolute");
                _hgcSD.Style.Add(HtmlTextWriterStyle.Left, "0px");
                _hgcSD.Style.Add(HtmlTextWriterStyle.Top, "0px");
                // A fixed 2000 by 6000 pixel white layer at z-index 2000 hides the page content,
                // and the loader image sits one layer above it at 2001.
                _hgcSD.Style.Add(HtmlTextWriterStyle.Width, "2000px");
                _hgcSD.Style.Add(HtmlTextWriterStyle.Height, "6000px");
                _hgcSD.Style.Add(HtmlTextWriterStyle.BackgroundColor, "#ffffff");
                _hgcSD.Style.Add(HtmlTextWriterStyle.ZIndex, "2000");

                if (!this.Controls.Contains(_hgcSD) && TabOptions != null && TabOptions.Count > 0) {
                    this.Controls.Add(_hgcSD);
                }

                _himLoader = new HtmlImage();
                _himLoader.ID = this.ID + "_il";
                _himLoader.Style.Add(HtmlTextWriterStyle.Position, "absolute");
                _himLoader.Style.Add(HtmlTextWriterStyle.Left, "50%");
                _himLoader.Style.Add(HtmlTextWriterStyle.Top, "50%");
                _himLoader.Style.Add(HtmlTextWriterStyle.ZIndex, "2001");
                // The image URL is built from the current web's absolute URL, so an SPContext must
                // be available.
                _himLoader.Src = SPContext.Current.Web.Url + "/_layouts/images/PriradorTabs/ajax-loader.gif";

                if (!this.Controls.Contains(_himLoader) && TabOptions != null && TabOptions.Count > 0) {
                    this.Controls.Add(_himLoader);
                }

                // Act false hides both elements. Unlike the HSS check above, Properties is not
                // null-checked here, so it must be set when the splash screen is shown.
                if (Properties.ContainsKey("Act") && !(Boolean)Properties["Act"]) {
                    _hgcSD.Style.Add(HtmlTextWriterStyle.Display, "none");
                    _himLoader.Style.Add(HtmlTextWriterStyle.Display, "none");
                }
            }
        }

        protected override void Render(HtmlTextWriter writer) {
            if (_sm != null) {
                // Descriptors are registered at render time, after OnPreRender has registered this
                // control with the same ScriptManager.
                _sm.RegisterScriptDescriptors(this);
            }
            base.Render(writer);
        }
        #endregion

        #region IScriptControl Members

        public System.Collections.Generic.IEnumerable<ScriptDescriptor> GetScriptDescriptors() {

            // jQuery travels as its own JQPath property, and the jQuery UI file is the only entry
            // in ScriptsPaths.
            string jquery404 = this.ResolveUrl(SCRIPT_H_FOLDER + "jquery-1.6.4.min.js");
            var scriptsList = new List<string>();
            scriptsList.Add(this.ResolveUrl(SCRIPT_H_FOLDER + "jquery-ui-1.8.16.custom.min.js"));
            var stylesList = new List<string>();

            // The theme name selects a stylesheet in the Styles folder; for example, TabsTheme
            // Blue gives ~/_layouts/PriradorTabs/Styles/Blue.css resolved against this control. A
            // missing or null theme, or null Properties, falls back to Default.css.
            if (Properties != null) {
                if (Properties.ContainsKey("TabsTheme") && Properties["TabsTheme"] != null) {
                    stylesList.Add(this.ResolveUrl(String.Format("{0}{1}.css", STYLE_H_FOLDER, (String)Properties["TabsTheme"])));
                }
                else
                    stylesList.Add(this.ResolveUrl(STYLE_H_FOLDER + "Default.css"));
            }
            else
                stylesList.Add(this.ResolveUrl(STYLE_H_FOLDER + "Default.css"));



            List<ScriptDescriptor> descriptors = new List<ScriptDescriptor>();

            ScriptComponentDescriptor tabsLoader = new ScriptComponentDescriptor("Prirador.SharePoint.TabsScriptLoader");
            String loginPostfix = "vtbs_";
            if (SPContext.Current.Web.CurrentUser != null) {
                loginPostfix += SPContext.Current.Web.CurrentUser.LoginName;
            }

            ScriptComponentDescriptor tabsControl = new ScriptComponentDescriptor("Prirador.SharePoint.Tabs");
            Boolean isHideSpalshScreen = false;
            if (Properties != null) {
                if (Properties.ContainsKey("WPId")) {
                    tabsControl.AddProperty("WpId", Properties["WPId"]);
                    loginPostfix += Properties["WPId"] + "_";
                }
                if (Properties.ContainsKey("PUrl")) {
                    tabsControl.AddProperty("PUrl", Properties["PUrl"]);
                }
                if (Properties.ContainsKey("Act")) {
                    tabsControl.AddProperty("Act", Properties["Act"]);
                }
                if (Properties.ContainsKey("TWPF")) {
                    tabsControl.AddProperty("TWPF", Properties["TWPF"]);
                }
                if (Properties.ContainsKey("WPMDM")) {
                    tabsControl.AddProperty("WPMDM", Properties["WPMDM"]);
                }
                if (Properties.ContainsKey("FCFM")) {
                    tabsControl.AddProperty("FCFM", Properties["FCFM"]);
                }
                if (Properties.ContainsKey("HSS") && Properties["HSS"] != null) {
                    isHideSpalshScreen = (Boolean)Properties["HSS"];
                }
            }

            // The loader receives the client id of the tabs component, built from this.ID in the
            // same way as tabsControl.ID below.
            tabsLoader.ID = this.ID + "_TabsScriptLoader";
            tabsLoader.AddProperty("JQPath", jquery404);
            tabsLoader.AddProperty("ScriptsPaths", scriptsList.ToArray());
            tabsLoader.AddProperty("StylesPaths", stylesList.ToArray());
            tabsLoader.AddProperty("TabsClientID", this.ID + "_TabsControl");

            tabsControl.ID = this.ID + "_TabsControl";
            // TpId carries the client ID of the pnTabs panel declared in the control's markup.
            tabsControl.AddProperty("TpId", pnTabs.ClientID);
            tabsControl.AddProperty("Tabs", this.TabOptions);
            // When the splash screen is shown, the cover and loader created in OnPreRender pass
            // their client IDs so that client code can find them.
            if (!isHideSpalshScreen) {
                tabsControl.AddProperty("SDId", _hgcSD.ClientID);
                tabsControl.AddProperty("ILId", _himLoader.ClientID);
            }
            
            tabsControl.AddProperty("CN", loginPostfix);

            descriptors.Add(tabsLoader);
            descriptors.Add(tabsControl);

            // The descriptors are built before this check, but with no tabs none are returned.
            if (TabOptions == null || (TabOptions != null && TabOptions.Count == 0))
                return null;

            return descriptors;
        }

        public IEnumerable<ScriptReference> GetScriptReferences() {
            // This follows the same empty-tabs rule as GetScriptDescriptors, so references and
            // descriptors are emitted together or not at all.
            if (TabOptions == null || (TabOptions != null && TabOptions.Count == 0))
                return null;

            var result = new List<ScriptReference>();
            result.Add(new ScriptReference(this.ResolveUrl("~/_layouts/PriradorTabs/Scripts/ScriptLoader.js")));
            result.Add(new ScriptReference(this.ResolveUrl("~/_layouts/PriradorTabs/Scripts/PriradorTabs.js")));

            return result;
        }
        #endregion
    }
}
