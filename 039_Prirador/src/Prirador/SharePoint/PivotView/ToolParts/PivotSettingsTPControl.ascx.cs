/*
 * Lets the tool pane user pick the pivot's default view mode from a radio button list whose item
 * values are PivotViewMode names. GetViewMode and SetViewMode convert between that selection and
 * the enum.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.PivotView.Helpers;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    public class PivotSettingsTPControl : System.Web.UI.UserControl
    {
        protected Label lblPivotDfltView;
        protected RadioButtonList rblPivotDfltView;

        private void TranslateControls()
        {
            this.lblPivotDfltView.Text = ResourceHelper.GetLocalizedString("lblPivotDfltView");
        }

        protected override void OnInit(EventArgs e)
        {
            this.TranslateControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        #region Public methods

        /// <summary>
        /// Enum.Parse throws if no item is selected or if the selected value does not name a
        /// PivotViewMode member.
        /// </summary>
        internal PivotViewMode GetViewMode()
        {
            return (PivotViewMode)Enum.Parse(typeof(PivotViewMode),this.rblPivotDfltView.SelectedValue);
        }

        /// <summary>
        /// Selects the radio item whose value equals the enum name.
        /// </summary>
        internal void SetViewMode(PivotViewMode pivotMode)
        {
            WebHelper.SelectItem(this.rblPivotDfltView,pivotMode.ToString(),TextValueEnum.Value);
        }

        #endregion
    }
}
