namespace Prirador.SharePoint.BulkCheckIn
{


    public partial class BulkCheckInControl
    {

        /// <summary>
        /// phTreeContent control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.PlaceHolder phTreeContent;

        /// <summary>
        /// phLicense1 control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.PlaceHolder phLicense1;

        /// <summary>
        /// ddlView control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList ddlView;

        /// <summary>
        /// btnCheckIn control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnCheckIn;

        /// <summary>
        /// btnCancel control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnCancel;

        /// <summary>
        /// btnCheckInCln control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnCheckInCln;

        /// <summary>
        /// btnCancelCln control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnCancelCln;

        /// <summary>
        /// btnDiscardCln control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnDiscardCln;

        /// <summary>
        /// btnDiscard control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnDiscard;

        /// <summary>
        /// priradorCheckInControl control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::Prirador.SharePoint.BulkCheckIn.PriradorCheckInControl priradorCheckInControl;

        /// <summary>
        /// priradorTree control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::Prirador.SharePoint.BulkCheckIn.PriradorTree priradorTree;

        /// <summary>
        /// pnlApproveAlert control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To change this field, edit the .designer file and remove the readonly keyword.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Panel pnlApproveAlert;
    }
}
