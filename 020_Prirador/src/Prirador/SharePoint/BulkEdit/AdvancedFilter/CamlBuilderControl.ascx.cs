using System;
using System.Web.UI;
using Microsoft.SharePoint;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.BulkEdit.AdvancedFilter
{
    /// <summary>
    /// The CAML filter of the tree: 027's FileDeleter CamlBuilderControl, taken in under the names BulkEditUI calls.
    /// </summary>
    public class CamlBuilderControl : UserControl
    {
        protected FilterExpressionBuilder fBuilder;

        internal string SiteUrl { get; set; }

        internal string ListId { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            AppScripts.AddScript(Page, AppScript.DatePicker);
        }

        /// <summary>The filter in CAML; empty when there is none or it is invalid.</summary>
        internal string GetCamlQuery()
        {
            if (string.IsNullOrEmpty(fBuilder.expressionPlace))
                return string.Empty;
            try
            {
                fBuilder.Save();
                return ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Clears the builder and binds it to the list.</summary>
        internal void RebindFilterSource()
        {
            fBuilder.ClearNodeCollection();
            if (!string.IsNullOrEmpty(SiteUrl) && !string.IsNullOrEmpty(ListId))
            {
                using (SPSite site = new SPSite(SiteUrl))
                using (SPWeb web = site.OpenWeb())
                {
                    fBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(site.Url, web.Url, web.Lists[new Guid(ListId)].Title) + ";";
                    fBuilder.DataBind();
                }
            }
        }

        internal void SetCamlSource(string camlQuery)
        {
            ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = camlQuery;
            fBuilder.ClearNodeCollection();
        }
    }
}
