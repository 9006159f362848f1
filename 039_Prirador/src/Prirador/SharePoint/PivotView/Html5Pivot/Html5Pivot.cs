/*
 * Renders a SharePoint web part that, outside edit mode, emits a div for a client-side pivot
 * viewer script and points its data-collection attribute at a CxmlGenerator.cxml URL on the
 * current web. That URL's query identifies the page, this part and a reload token. OnLoad calls
 * EnsureChildControls, which runs CreateChildControls and so builds the markup. OnPreRender adds
 * the stylesheet and the viewer script. An exception caught in either build step replaces all
 * children with its message and sets initError, which makes later CreateChildControls and OnLoad
 * calls return at once.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;

namespace Prirador.SharePoint.PivotView.Html5Pivot
{
    /// <summary>
    /// WebPart 
    /// </summary>
    [System.Runtime.InteropServices.Guid("170450b8-b7fb-4222-8778-c5bf91b82f7e")]
    public class Html5Pivot
        : PivotBasePart
    {
        /// <summary>
        /// Set only by RenderError; once true, the exception message stays the part's only child
        /// for the rest of the request.
        /// </summary>
        bool initError = false;

        #region constructors

        public Html5Pivot()
        {
            // All lets every property, including ones marked sensitive, be written out when the
            // part is exported.
            this.ExportMode = WebPartExportMode.All;
        }

        #endregion

        #region methods

        protected override void CreateChildControls()
        {
            if (initError == true)
            {
                return;
            }
            try
            {
                // Either the web part page or the surrounding form being in edit mode shows a
                // placeholder instead of the viewer.
                if (WebPartManager.DisplayMode.Name == "Edit" || SPContext.Current.FormContext.FormMode == SPControlMode.Edit)
                {
                    // Stores a random token from 0 to 1,999,999 in WebPartReload, the value the
                    // collection URL carries as its WebPartReload parameter.
                    WebPartReload = new Random().Next(0, 2000000).ToString();

                    Controls.Add(new LiteralControl("Prirador PivotView WebPart in edit mode"));
                }
                else
                {
                    RenderHtml5Pivot();
                }


                // Runs after this part's own children are added, so the base class sees the
                // finished control tree.
                base.CreateChildControls();

            }
            catch (Exception ex)
            {
                RenderError(ex);
            }
        }

        private void RenderHtml5Pivot()
        {
            // Clearing first keeps a repeated call from adding a second viewer div.
            this.Controls.Clear();

            if (!string.IsNullOrEmpty(DataSourcesProps))
            {
                // GetLeftPart(Path) drops the query and fragment, so a request for
                // Page.aspx?PageView=Shared yields a URL ending in Page.aspx.
                string webPartUrl = this.Page.Request.Url.GetLeftPart(UriPartial.Path);
                // The page URL and web URL are URL-encoded; the part ID and reload token are
                // inserted as they are.
                string cxmlFile = SPContext.Current.Web.Url + "/CxmlGenerator.cxml" + "?webPartUrl=" + HttpUtility.UrlEncode(webPartUrl) + "&webPartId=" + this.ID + "&WebPartReload=" + WebPartReload + "&webUrl=" + HttpUtility.UrlEncode(SPContext.Current.Web.Url.ToString());
                bool enableMultiSelection = false;

                if (!string.IsNullOrEmpty(ToolBarCustomActionProps))
                {
                    // Multi-selection comes only from the toolbar JSON; without it the flag stays
                    // false.
                    enableMultiSelection = WebHelper.Deserjson<ToolbarCustomActionProperties>(ToolBarCustomActionProps).EnableMultipleSelection;
                }

                HtmlGenericControl control = new HtmlGenericControl("div");
                control.Attributes["class"] = "pivot_ajax_viewer";
                // ToString().ToLower() turns the bool into "true" or "false", the lowercase form
                // script expects.
                control.Attributes.Add("data-enable-multiple-selection", enableMultiSelection.ToString().ToLower());
                control.Attributes.Add("data-collection", cxmlFile);
                control.Attributes.Add("data-use-hash", "true");

                control.Style.Add(HtmlTextWriterStyle.Width, "100%");

                // An empty Height falls back to 550px; a set value is used verbatim, so it needs
                // its own unit.
                control.Style.Add(HtmlTextWriterStyle.Height, String.IsNullOrEmpty(this.Height) ? "550px" : this.Height);

                this.Controls.Add(control);
            }
            else
            {
                Controls.Add(new LiteralControl("Please configure webpart."));
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            if (initError == true)
            {
                return;
            }
            try
            {
                base.OnLoad(e);
                // Forces CreateChildControls during load, and this try block also catches what it
                // throws.
                this.EnsureChildControls();
            }
            catch (Exception ex)
            {
                this.RenderError(ex);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Registered on every request, including edit mode and after an error.
            CssRegistration.Register(SPContext.Current.Web.Url + "/_layouts/15/Prirador.SharePoint.PivotView/pvhtml5/PivotView.css");
            this.Page.ClientScript.RegisterClientScriptInclude(this.GetType(), "pv_html5", "/_layouts/15/Prirador.SharePoint.PivotView/pvhtml5/seadragon-pivot-standalone.js");
            base.OnPreRender(e);
        }

        /// <summary>
        /// Renders the error control.
        /// </summary>
        /// <param name="ex">The ex.</param>
        private void RenderError(Exception ex)
        {
            this.initError = true;
            this.Controls.Clear();
            Controls.Add(new LiteralControl(ex.Message));
        }

        #endregion

        #region overrides

        /// <summary>
        /// Two tool parts, custom properties first and the standard set second, both shown
        /// collapsed.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {

            ToolPart[] toolparts = new ToolPart[2];
            WebPartToolPart standardToolPart = new WebPartToolPart();
            CustomPropertyToolPart customToolPart = new CustomPropertyToolPart();

            customToolPart.ChromeState = PartChromeState.Minimized;
            standardToolPart.ChromeState = PartChromeState.Minimized;
            toolparts[0] = customToolPart;
            toolparts[1] = standardToolPart;

            return toolparts;
        }

        /// <summary>
        /// Adds, in order, the collection, facet-category and about editors, all collapsed.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            List<System.Web.UI.WebControls.WebParts.EditorPart> editors = new List<EditorPart>();
            

            CollectionToolPart pe_collection = new CollectionToolPart(this.ID + "ECollection", ResourceHelper.GetLocalizedString("tpCollection_ToolPartName"));
            PivotToolPart pe_facetCategories = new PivotToolPart(this.ID + "EFacetCategories", ResourceHelper.GetLocalizedString("tpFaceteCategories_ToolPartName"));
            // The facet-category editor is created with IsFreeware set to false.
            pe_facetCategories.IsFreeware = false;

            AboutToolPart pe_about    = new AboutToolPart(this.ID + "EAbout", "About Prirador PivotView");
            ActionsToolPart pe_actions = new ActionsToolPart("tpActions_ToolPartName", ResourceHelper.GetLocalizedString("tpActions_ToolPartName"));

            pe_collection.CollapseState = PartChromeState.Minimized;
            pe_facetCategories.CollapseState = PartChromeState.Minimized;
            pe_actions.CollapseState = PartChromeState.Minimized;
            pe_about.CollapseState = PartChromeState.Minimized;
            editors.Add(pe_collection);
            editors.Add(pe_facetCategories);
            LicensePageBase.CheckLicense(new LicensePageBase(), null, false);
            editors.Add(pe_about);
            return new EditorPartCollection(editors);
        }
        #endregion
    }
}
