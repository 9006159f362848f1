/*
 * Hosts a filter expression builder that turns a user-built filter into a CAML query string for
 * one SharePoint list. A caller sets SiteUrl and ListId, then calls RebindFilter to point the
 * builder at that list. GetCamlQuery later saves the builder and reads the CAML from its provider,
 * while SetCamlQuery loads an existing query back into the provider. OnLoad registers the client
 * scripts the builder UI needs on every load.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.SharePoint.FileCopyMove.Helpers;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FileCopyMove.AdvancedFilter
{
    public class CamlBuilderControl : UserControl
    {
        protected FilterExpressionBuilder fBuilder;
        private string currSide;
        private string listGuid;

        internal string SiteUrl { get => currSide; set => currSide = value; }
        internal string ListId { get => listGuid; set => listGuid = value; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            InitBuilder();

            Attributes.Add("class", "vsCamlBuilder");
        }


        internal string GetCamlQuery()
        {
            // With no expression place bound, for example when RebindFilter had no site and list
            // to use, there is nothing to save, so an empty string is returned without touching
            // the provider.
            if (string.IsNullOrEmpty(fBuilder.expressionPlace))
                return string.Empty;

            try
            {
                // Save must run before CamlSource is read so the provider holds the builder's
                // current state. Any failure here or in the provider cast falls through to the
                // catch, which also yields an empty string.
                fBuilder.Save();

                string source = ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource;
                if (string.IsNullOrEmpty(source))
                    return string.Empty;

                return source;
            }
            catch
            {
                return string.Empty;
            }
        
        }

        private void InitBuilder()
        {
            ScriptManager.RegisterClientScriptInclude(this.Page, Page.GetType(), "queryBuilder.js", "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/queryBuilder.js");

            // The localized hide and show captions are passed into the client init call as
            // single-quoted string arguments.
            string script = string.Format("<script>Prirador.CopyMove.QueryBuilder.init('{0}','{1}');</script>", ResourceHelper.GetLocalizedString("Caml_builder_hide"), ResourceHelper.GetLocalizedString("Caml_builder_show"));
            
            ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "HideShowScript", script, false);
            ScriptManager.RegisterClientScriptInclude(Page, Page.GetType(), "PriradorDatepicker.js", "/_layouts/15/datepicker.js");

        }

        internal void RebindFilter()
        {
            fBuilder.ClearNodeCollection();

            // Both values must be present; otherwise the builder stays cleared with no data
            // source. A ListId that is not a GUID makes new Guid throw, and that exception is not
            // caught here.
            if (!string.IsNullOrEmpty(SiteUrl) && !string.IsNullOrEmpty(ListId))
            {
                using (SPSite rootWeb = new SPSite(SiteUrl))
                using (SPWeb web = rootWeb.OpenWeb())
                {
                    // The data source is the expression place built from the site collection URL,
                    // the web URL and the list title, followed by a semicolon.
                    fBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(rootWeb.Url, web.Url, web.Lists[(new Guid(ListId))].Title) + ";";
                    fBuilder.DataBind();
                }
            }
        }

        internal void SetCamlQuery(string source)
        {
            ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = source;
            fBuilder.ClearNodeCollection();
        
        }
    }
}
