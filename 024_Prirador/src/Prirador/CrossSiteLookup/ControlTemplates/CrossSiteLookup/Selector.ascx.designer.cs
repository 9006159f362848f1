namespace Prirador.CrossSiteLookup.ControlTemplates.CrossSiteLookup
{
    public partial class Selector
    {
        protected global::System.Web.UI.WebControls.HiddenField hfValues;

        protected global::System.Web.UI.HtmlControls.HtmlSelect ddlx;

        protected global::System.Web.UI.WebControls.Image imgLoader;
    }
}
