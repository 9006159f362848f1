/*
 * User control that renders a single hyperlink from a "url, description" string. UrlValue keeps
 * the string in ViewState so it survives postbacks. CreateChildControls splits it with
 * SPFieldUrlValue into NavigateUrl and Text, and Render outputs only the child link with no
 * wrapper markup.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.RelatedItems
{
    internal class UrlControl : UserControl
    {
        private string _urlValue;

        protected override void CreateChildControls()
        {
            var uri = new HyperLink();
            Controls.Add(uri);
            if (UrlValue != null)
            {
                var url = new SPFieldUrlValue(UrlValue);
                uri.NavigateUrl = url.Url;
                uri.Text = url.Description;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderChildren(writer);
        }

        public string UrlValue
        {
            get { return _urlValue ?? (_urlValue = (string)ViewState["UrlValue"]); }
            set
            {
                _urlValue = value;
                ViewState["UrlValue"] = value;
            }
        }
    }
}
