/*
 * Shows the grid of one related-items field read-only in a popup. The list id and internal field
 * name come from the query string; the field's title becomes the dialog title, and contentDiv is
 * handed to a RelatedGrid in Display mode. Stylesheets are registered just before rendering.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.RelatedItems.Services;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.UI.HtmlControls;

namespace Prirador.RelatedItems
{
    public class RelatedFieldList : Page
    {
        private Model.RelatedGrid _relatedGrid;

        protected PlaceHolder v4Css;
        protected HtmlForm aspnetForm;
        protected ScriptManager ScriptManager;
        protected PlaceHolder sp2010;
        protected HtmlGenericControl contentDiv;

        protected void Page_Load(object sender, EventArgs e)
        {
            // A static client id keeps the rendered id exactly "contentDiv", so client code can
            // find it.
            contentDiv.ClientIDMode = ClientIDMode.Static;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            
            var listId = new Guid(Request.QueryString["list"]);
            var fieldName = Request.QueryString["fld"];

            // binding a particular grid
            var list = SPContext.Current.Web.Lists[listId];
            // fld must name a RelatedItemsField on that list, because the title and the grid both
            // come from that field.
            var field = list.Fields.GetFieldByInternalName(fieldName) as RelatedItemsField;
            
            // change title on AJAX dialog
            var title = new HtmlGenericControl("title") {InnerHtml = field.Title};
            v4Css.Controls.Add(title);
            

            // The grid keeps its state in this page's ViewState and builds its controls inside
            // contentDiv.
            _relatedGrid = new Model.RelatedGrid(contentDiv, field, SPControlMode.Display, ViewState, false);

        }

        protected override void OnPreRender(EventArgs e)
        {
             Controls.Add(new CssRegistration { Name = "forms.css" });
             Controls.Add(new CssRegistration { Name = "dlgframe.css" });
             Controls.Add(new CssRegistration { Name = "Themable/corev15.css" });
            base.OnPreRender(e);
        }
    }
}
