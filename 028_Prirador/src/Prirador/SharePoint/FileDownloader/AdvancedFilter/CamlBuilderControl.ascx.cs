/*
 * Wraps a FilterExpressionBuilder in a user control so a host can edit a filter for one list and
 * read it back as CAML. The host sets SiteId and ListId and calls Refresh, which binds the builder
 * to an expression place made from the site URL, web URL and list title. SetCamlCource pushes
 * existing CAML into the builder's CamlFilterExpressionProvider, and GetCamlSource saves the
 * builder and reads that provider's CamlSource back. On every load the control registers a script
 * that toggles the divFilterExpression element and includes the SharePoint date picker script.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FileDownloader.AdvancedFilter
{
    public class CamlBuilderControl : System.Web.UI.UserControl
    {
        #region Controls

        protected FilterExpressionBuilder fBuilder;
        protected Button btnCamlQuery;

        #endregion

        #region Private Fileds

        private string _siteId;
        private string _listId;
        #endregion

        #region Public Members

        internal string SiteId { get { return _siteId; } set { _siteId = value; } }
        internal string ListId { get { return _listId; } set { _listId = value; } }

        #endregion

        #region Standart Events

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            InitEvents();
        }

        #endregion

        #region Public Methods

        internal string GetCamlSource()
        {
            // Without an expression place there is nothing to save, so no CAML is produced.
            if (String.IsNullOrEmpty(fBuilder.expressionPlace))
            {
                return String.Empty;
            }

            // Any failure in Save or in the provider cast is swallowed and reported as an empty
            // string, the same result as having no filter.
            try
            {
                fBuilder.Save();
                var providerCaml =
                    (((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource);

                return String.IsNullOrEmpty(providerCaml) ? String.Empty : providerCaml;
            }
            catch
            {
                return String.Empty;
            }

        }

        #endregion

        #region Protected Methods

        private void InitEvents()
        {
             string scriptString = @"<script type =""text/javascript"">
                                function hideShow(idSender){
                                    if (!document.getElementById)
                                        return;
                                    var which = document.getElementById(""divFilterExpression"");
                                    if (which.style.display == ""block"")
                                        which.style.display = ""none"";
                                    else
                                        which.style.display = ""block"";
                                    var aShow = document.getElementById(""aShow"");
                                    if(idSender === ""aHide"")
                                    {
                                        aShow.style.display = ""block"";
                                    }
                                    else
                                        aShow.style.display = ""none"";
                                }
                            </script>";
             // Registration is keyed by type and name, so repeated loads or several instances on
             // one page emit each script once.
             ScriptManager.RegisterClientScriptBlock(this.Page, typeof(Page), "HideShowScript", scriptString, false);
             ScriptManager.RegisterClientScriptInclude(this.Page, this.Page.GetType(), "PriradorDatepicker.js",
                 "/_layouts/datepicker.js");
        }

        internal void Refresh()
        {
            // init expression builder
            fBuilder.ClearNodeCollection();
            // Nodes were cleared first, so without both ids the builder stays empty. SiteId goes
            // to the SPSite string constructor, so it must be a site URL, and ListId must parse as
            // the GUID of a list in the web OpenWeb returns.
            if (!String.IsNullOrEmpty(SiteId) && !String.IsNullOrEmpty(ListId))
            {
                using (var site = new SPSite(SiteId))
                {
                    using (var web = site.OpenWeb())
                    {
                        var expressionKey = CamlFilterExpressionProvider.CreateExpressionPlace(site.Url, web.Url,
                            web.Lists[new Guid(ListId)].Title);

                        fBuilder.DataSource = expressionKey + ";";
                        fBuilder.DataBind();
                    }
                }
            }
        }
        #endregion


        internal void SetCamlCource(string value)
        {
            ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = value;
            fBuilder.ClearNodeCollection();
        }
    }
}
