/*
 * A web part that hosts the form extender user control. It holds three per-user personalized
 * display settings that are hidden from the tool pane. When child controls are created, it loads
 * the control from a fixed template path and copies those settings into it. The settings are
 * copied only at that moment, so changing a property after CreateChildControls has run does not
 * reach the loaded control.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Web;

namespace Prirador.SharePoint.FormExtender
{
    [CLSCompliant(false)]
    public class FormExtenderWebPart : BaseWebPart
    {
        #region Data
        public PriradorFormExtenderUserControl userControl;
        bool _PlaceFieldTitleOverFieldValue = false;
        string _TopBorderColorFieldCell = "";
        string _LeftBorderColorFieldCell = "";
        #endregion

        #region Properties

        /// <summary>
        /// Personalized per user and not editable in the tool pane, so the value can only be
        /// changed through the personalization store or code.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.User)]
        public bool PlaceFieldTitleOverFieldValue
        {
            get { return _PlaceFieldTitleOverFieldValue; }
            set { _PlaceFieldTitleOverFieldValue = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.User)]
        public string TopBorderColorFieldCell
        {
            get { return _TopBorderColorFieldCell; }
            set { _TopBorderColorFieldCell = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.User)]
        public string LeftBorderColorFieldCell
        {
            get { return _LeftBorderColorFieldCell; }
            set { _LeftBorderColorFieldCell = value; }
        }
        #endregion

        public FormExtenderWebPart()
        {
            // A fixed ID keeps the child control's client IDs stable. Two of these parts on one
            // page would share the same ID.
            this.ID = "PriradorFormExtender";
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The path under _controltemplates/15 points to the control template folder for this
            // SharePoint version. The cast below throws if the loaded control is not a
            // PriradorFormExtenderUserControl.
            string ctrlPath = "/_controltemplates/15/PriradorFormExtender/PriradorFormExtenderUserControl.ascx";
            userControl = (PriradorFormExtenderUserControl)this.Page.LoadControl(ctrlPath);
            // Setting an explicit ID before the control is added keeps its naming stable across
            // postbacks.
            userControl.ID = "__VFEUserControl";
            userControl.PlaceFieldTitleOverFieldValue = PlaceFieldTitleOverFieldValue;
            userControl.LeftBorderColorFieldCell = LeftBorderColorFieldCell;
            userControl.TopBorderColorFieldCell = TopBorderColorFieldCell;
            this.Controls.Add(userControl);
        }
    }
}
