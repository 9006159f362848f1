/*
 * Hosts a filter expression builder that lets the user compose a CAML query for one SharePoint
 * list. The host sets SiteUrl and ListId first and then calls BindExpressionBuilder, which turns
 * them into the builder's data source. SetCamlQuery loads an existing query into the provider.
 * GetCamlQuery saves the builder and reads the resulting CAML back, returning an empty string on
 * any failure. On every load the control also registers a client script that toggles the filter
 * panel, and it includes the date picker script.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FilterExpression;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter
{
    public class CamlBuilderControl : UserControl
    {
        /// <summary>
        /// Builder whose Provider is always cast to CamlFilterExpressionProvider in this class, so
        /// any other provider type makes those casts throw InvalidCastException.
        /// </summary>
        protected FilterExpressionBuilder fBuilder;
        protected System.Web.UI.WebControls.Button btnCamlQuery;
        private string siteUrl;
        private string listId;
        /// <summary>
        /// Url of SPWeb that contains the list.
        /// </summary>
        internal string SiteUrl { get { return siteUrl; } set { siteUrl = value; } }
        /// <summary>
        /// Id of list to filter.
        /// </summary>
        internal string ListId { get { return listId; } set { listId = value; } }
        /// <summary>
        /// OnLoad event realization. Register scripts for the control. 
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.RegisterScripts();
        }
        /// <summary>
        /// Returns Filter Expression in CAML format.
        /// </summary>
        /// <remarks>
        /// If Filter Expression is invalid or contains errors, then returns empty string.
        /// </remarks>
        /// <returns>Empty string or Filter Expression in CAML format. DEFAULT: empty string.</returns>
        internal string GetCamlQuery()
        {
            // With no expression place set there is nothing to save, so the empty result is
            // returned without touching the provider.
            if (string.IsNullOrEmpty(this.fBuilder.expressionPlace))
            {
                return string.Empty;
            }

            try
            {
                // Save runs before CamlSource is read, so the query reflects the builder's saved
                // state; any exception from saving, the cast or the read lands in the catch and
                // yields an empty string.
                this.fBuilder.Save();
                var camlQuery = ((CamlFilterExpressionProvider)this.fBuilder.Provider).CamlSource;
                return string.IsNullOrEmpty(camlQuery) ? string.Empty : camlQuery;
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Register scripts for the control.
        /// </summary>
        private void RegisterScripts()
        {
            StringBuilder builder = new StringBuilder();
            // Defines hideShow, which flips divFilterExpression between block and none. It shows
            // the aShow link only when the sender is "aHide" and hides it for any other sender.
            builder.Append("<script type =\"text/javascript\">\r\n                                function hideShow(idSender){\r\n                                    if (!document.getElementById)\r\n                                        return;\r\n                                    var which = document.getElementById(\"divFilterExpression\");\r\n                                    if (which.style.display == \"block\")\r\n                                        which.style.display = \"none\";\r\n                                    else\r\n                                        which.style.display = \"block\";\r\n                                    var aShow = document.getElementById(\"aShow\");\r\n                                    if(idSender === \"aHide\")\r\n                                    {\r\n                                        aShow.style.display = \"block\";\r\n                                    }\r\n                                    else\r\n                                        aShow.style.display = \"none\";\r\n                                }\r\n                            </script>");


            // The block is keyed on typeof(Page) and a fixed name, so it is emitted once per page
            // even if several instances of this control load.
            ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "HideShowScript", builder.ToString(), false);
            ScriptManager.RegisterClientScriptInclude(this.Page, this.Page.GetType(), "PriradorDatepicker.js", "/_layouts/datepicker.js");
        }
        /// <summary>
        /// Clears node collection and rebind control.
        /// </summary>
        internal void BindExpressionBuilder()
        {
            // Nodes are cleared even when SiteUrl or ListId is missing, so an unconfigured control
            // ends up with an empty builder rather than stale nodes.
            this.fBuilder.ClearNodeCollection();
            if (!string.IsNullOrEmpty(this.SiteUrl) && !string.IsNullOrEmpty(this.ListId))
            {
                using (SPSite currentSite = new SPSite(this.SiteUrl))
                {
                    using (SPWeb existingWeb = currentSite.OpenWeb())
                    {
                        // ListId must be a GUID string of a list in the web opened from SiteUrl; a
                        // malformed value makes new Guid throw FormatException. The place string
                        // combines the site URL, the web URL and the list title, and ends with a
                        // semicolon.
                        this.fBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(currentSite.Url, existingWeb.Url, existingWeb.Lists[new Guid(this.ListId)].Title) + ";";
                        this.fBuilder.DataBind();
                    }
                }
            }
        }
        /// <summary>
        /// Set Filter Expression place providing string in CAML format.
        /// </summary>
        /// <param name="camlQuery">CAML string</param>
        internal void SetCamlQuery(string camlQuery)
        {
            ((CamlFilterExpressionProvider)this.fBuilder.Provider).CamlSource = camlQuery;
            // Clearing follows the assignment, so no nodes from the earlier expression remain next
            // to the new CAML source.
            this.fBuilder.ClearNodeCollection();
        }
    }
}
