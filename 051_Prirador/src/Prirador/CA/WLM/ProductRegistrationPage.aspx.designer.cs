namespace Prirador.CA.WLM
{
    public partial class ProductRegistrationPage
    {
        protected global::System.Web.UI.WebControls.Label lblEnterpriseTitle;

        protected global::System.Web.UI.WebControls.Label lblEnterpriseWarning;

        protected global::System.Web.UI.WebControls.Label lblProductName;

        protected global::System.Web.UI.WebControls.Label lbLicStatus;

        protected global::System.Web.UI.WebControls.RadioButtonList rbtnlServers;

        protected global::System.Web.UI.WebControls.Label lbRegHint;

        protected global::System.Web.UI.WebControls.TextBox tbxSerialKey;

        protected global::System.Web.UI.WebControls.Label lbSerialNumber;

        protected global::System.Web.UI.WebControls.Label lbServerCode;

        protected global::System.Web.UI.WebControls.TextBox tbxActivationCode;

        protected global::System.Web.UI.WebControls.CustomValidator cvActivationCode;

        protected global::System.Web.UI.WebControls.Button btnActivate;

        protected global::System.Web.UI.WebControls.LinkButton lbShowOffline;

        protected global::System.Web.UI.WebControls.Button btnManualActivation;

        protected global::System.Web.UI.WebControls.Button btnDeactivate;

        protected global::System.Web.UI.WebControls.Label lblFullError;
    }
}
