/*
 * Tool part for editing a TabsWebPart. It loads the ToolpartTemplate user control and seeds it
 * with the selected web part's current tab settings. When changes are applied, it copies back the
 * values the template returns. CreateChildControls must run before ApplyChanges so that the
 * template exists. ApplyChanges then rebuilds both the web part and this tool part, so the editor
 * shows the saved state.
 */
using System.Collections.Generic;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Tabs {
    [System.CLSCompliant(false)]
    public class DataToolpart: ToolPart {
        TabsWebPart _webpartToEdit;
        ToolpartTemplate ctlTemplate;

        #region ToolpartMethods

        public override void ApplyChanges() {

            _webpartToEdit = (TabsWebPart)ParentToolPane.SelectedWebPart;

            if (ctlTemplate != null) {
                // Each key present in the returned state overwrites the matching web part
                // property, and a missing key leaves it unchanged. The casts throw if a value has
                // another type, except TabsOptions, which becomes null through as.
                Dictionary<string, object> uctlState = ctlTemplate.GetUpdatedState();
                //Check if something changed in the template
                
                if (uctlState.ContainsKey("TabsOptions")) { 
                    _webpartToEdit.TabsOptions = uctlState["TabsOptions"] as List<TabSettings>;
                }
                if (uctlState.ContainsKey("TakeWebPartsFrom")) {
                    _webpartToEdit.TakeWebPartsFrom = (int)uctlState["TakeWebPartsFrom"];
                }
                if (uctlState.ContainsKey("TabsTheme")) {
                    _webpartToEdit.TabsTheme = (string)uctlState["TabsTheme"];
                }
                if (uctlState.ContainsKey("HSS")) {
                    _webpartToEdit.HideSplashScreen = (bool)uctlState["HSS"];
                }

                // Refresh rebuilds the web part's child controls so the new settings render in
                // this same request.
                _webpartToEdit.Refresh();
                
                //Refresh the toollpart:
                base.ChildControlsCreated = false;
                // With ChildControlsCreated cleared just above, this runs CreateChildControls
                // again, which reloads the template from the updated web part.
                EnsureChildControls();
            }
            
            base.ApplyChanges();
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();

            // The template is loaded by absolute path, and the cast throws if the control there is
            // not a ToolpartTemplate.
            ctlTemplate = (ToolpartTemplate)Page.LoadControl("/_controltemplates/PriradorTabs/ToolpartTemplate.ascx");
            ctlTemplate.ID = "PropertiesControl";

            //Get selected webpart:
            _webpartToEdit = (TabsWebPart)ParentToolPane.SelectedWebPart;
            // With no selected web part, the template keeps its own defaults.
            if (_webpartToEdit != null) {
                ctlTemplate.TabsOptions = _webpartToEdit.TabsOptions;
                ctlTemplate.TakeWebPartsFrom = _webpartToEdit.TakeWebPartsFrom;
                ctlTemplate.TabsTheme = _webpartToEdit.TabsTheme;
                ctlTemplate.HideSplashScreen = _webpartToEdit.HideSplashScreen;
            }

            Controls.Add(ctlTemplate);
        }
        #endregion
    }
}
