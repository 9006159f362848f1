namespace Prirador.CrossSiteLookup.ControlTemplates.CrossSiteLookup
{
    public partial class SelectorMulti
    {
        protected global::System.Web.UI.HtmlControls.HtmlSelect lbFrom;

        protected global::System.Web.UI.HtmlControls.HtmlInputButton btnAdd;

        protected global::System.Web.UI.HtmlControls.HtmlInputButton btnRemove;

        protected global::System.Web.UI.WebControls.HiddenField hfValues;

        protected global::System.Web.UI.HtmlControls.HtmlSelect lbTo;

        protected global::System.Web.UI.WebControls.PlaceHolder phScript;
    }
}
