/*
 * Edits the settings of one toolbar custom action: its name, URL or script, icon, display flags,
 * check text and tooltip, and two facet category names used as key and value. GetProperties reads
 * the form into a ToolbarCustomActionProperties object. SetProperties fills the form from one and
 * rebuilds both facet drop-downs from the owning tool part's current categories. The script text
 * is kept in hfActionScript1 and edited through a client-side dialog that OnLoad wires up.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    public class ToolbarCustomActionTPControl : UserControl
    {
        protected CheckBox cbShowTBActionBtn;
        protected CheckBox cbEnableMultipleSelection;
        protected Label lblIconUrl;
        protected Label lblToolBarCustomAction;
        protected Label lblActionName;
        protected Label lblActionType;
        protected Label lblFacetCategoryKey;
        protected Label lblFacetCategoryValue;
        protected Label lblCheckText1;
        protected Label lblCheckTooltip1;
        protected DropDownList ddlFacetCategoryKey;
        protected DropDownList ddlFacetCategoryValue;
        protected TextBox tbxActionName;
        protected TextBox tbxIconUrl;
        protected TextBox tbxActionUrl;
        protected TextBox tbxCheckText1;
        protected TextBox tbxCheckTooltip1;
        protected RadioButton rbtActionTypeScript;
        protected RadioButton rbtActionTypeUrl;
        protected Button btnActionScript1;
        protected HiddenField hfActionScript1;

        /// <summary>
        /// Owning tool part. SetProperties reads the facet categories from it, so it must be
        /// assigned before SetProperties is called.
        /// </summary>
        private PivotToolPart _toolPane;

        internal PivotToolPart ToolPane
        {
            get
            {
                return (this._toolPane);
            }
            set
            {
                this._toolPane = value;
            }
        }

        private void TranslateControls()
        {
            this.cbShowTBActionBtn.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_ShowTBActionBtn");
            this.cbEnableMultipleSelection.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_EnableMultipleSelection");
            this.lblIconUrl.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_IconUrl");

            this.lblToolBarCustomAction.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_TBCustomAction");
            this.lblActionName.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_ActionName");
            this.lblActionType.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_ActionType");
            this.lblFacetCategoryKey.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_FacetCategoryKey");
            this.lblFacetCategoryValue.Text = ResourceHelper.GetLocalizedString("ToolbarCustomActionTPControl_FacetCategoryValue");


            // The check text labels reuse the ActionsTPControl resource keys.
            this.lblCheckText1.Text = ResourceHelper.GetLocalizedString("ActionsTPControl_Action");
            this.lblCheckTooltip1.Text = ResourceHelper.GetLocalizedString("ActionsTPControl_Description");
            this.rbtActionTypeUrl.Text = ResourceHelper.GetLocalizedString("ActionUrl");
            this.rbtActionTypeScript.Text = ResourceHelper.GetLocalizedString("ActionScript");
        }


        private void InitControlEvents()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            this.TranslateControls();
            this.InitControlEvents();
        }

        /// <summary>
        /// The client script is rebuilt on every load because it embeds the hidden field's
        /// ClientID.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Opens the script editor dialog with the hidden field's current value and writes the
            // dialog's return value back into the field. The trailing return false stops the
            // button from posting back.
            string js = String.Format("getElementById('{0}').value = showModalDialog('/_layouts/15/Prirador.SharePoint.PivotView/ScriptEditor.htm',getElementById('{0}').value ); return false;", this.hfActionScript1.ClientID);
            btnActionScript1.OnClientClick = js;
        }

        #region Public methods

        /// <summary>
        /// The type is ActionUrl only when the URL radio button is checked, and ActionScript
        /// otherwise, including when neither is checked. An empty check text falls back to "Check
        /// item". A facet drop-down left on the not-set item yields an empty string.
        /// </summary>
        internal ToolbarCustomActionProperties GetProperties()
        {
            var tbCustomAction = new ToolbarCustomActionProperties
            {
                ActionName = this.tbxActionName.Text,
                ActionType = (this.rbtActionTypeUrl.Checked) ? ActionTypeEnum.ActionUrl : ActionTypeEnum.ActionScript,
                ActionScript = hfActionScript1.Value,
                ActionUrl = tbxActionUrl.Text,
                IconUrl = tbxIconUrl.Text,
                ShowToolbarActionButton = cbShowTBActionBtn.Checked,
                EnableMultipleSelection = cbEnableMultipleSelection.Checked,
                FacetCategoryKey = ddlFacetCategoryKey.SelectedValue,
                FacetCategoryValue = ddlFacetCategoryValue.SelectedValue,
                CheckText = string.IsNullOrEmpty(tbxCheckText1.Text) ? "Check item" : tbxCheckText1.Text,
                CheckToolTip = tbxCheckTooltip1.Text,
            };
            return tbCustomAction;
        }

        /// <summary>
        /// A null argument is ignored and the form keeps its current values.
        /// </summary>
        internal void SetProperties(ToolbarCustomActionProperties tbCustomActionProperties)
        {
            if (tbCustomActionProperties == null)
                return;
            
            tbxActionName.Text = tbCustomActionProperties.ActionName;
            tbxActionUrl.Text = tbCustomActionProperties.ActionUrl;

            // Exactly one radio button ends up checked for either stored action type.
            rbtActionTypeScript.Checked = tbCustomActionProperties.ActionType == ActionTypeEnum.ActionScript;
            rbtActionTypeUrl.Checked = tbCustomActionProperties.ActionType == ActionTypeEnum.ActionUrl;

            hfActionScript1.Value = tbCustomActionProperties.ActionScript;
            tbxCheckTooltip1.Text = tbCustomActionProperties.CheckToolTip;
            tbxCheckText1.Text = tbCustomActionProperties.CheckText;
            tbxIconUrl.Text = tbCustomActionProperties.IconUrl;

            cbShowTBActionBtn.Checked = tbCustomActionProperties.ShowToolbarActionButton;
            cbEnableMultipleSelection.Checked = tbCustomActionProperties.EnableMultipleSelection;

            // Both drop-downs are bound to the same category list, each using Name as both text
            // and value.
            List<FacetCategory> facetCategories = ToolPane.GetFacetCategories();
            ddlFacetCategoryKey.DataSource = facetCategories;
            ddlFacetCategoryKey.DataTextField = "Name";
            ddlFacetCategoryKey.DataValueField = "Name";
            ddlFacetCategoryValue.DataSource = facetCategories;
            ddlFacetCategoryValue.DataTextField = "Name";
            ddlFacetCategoryValue.DataValueField = "Name";
            ddlFacetCategoryKey.DataBind();
            ddlFacetCategoryValue.DataBind();

            // Each insert goes to index 0, so the final order is reversed: not set (empty value),
            // Description, Name, then the categories. With categories Color and Size, the list
            // reads not set, Description, Name, Color, Size.
            ddlFacetCategoryKey.Items.Insert(0, new ListItem("Name", "Name"));
            ddlFacetCategoryValue.Items.Insert(0, new ListItem("Name", "Name"));

            ddlFacetCategoryKey.Items.Insert(0, new ListItem("Description", "Description"));
            ddlFacetCategoryValue.Items.Insert(0, new ListItem("Description", "Description"));

            ddlFacetCategoryKey.Items.Insert(0, new ListItem(ResourceHelper.GetLocalizedString("Not_set"), String.Empty));
            ddlFacetCategoryValue.Items.Insert(0, new ListItem(ResourceHelper.GetLocalizedString("Not_set"), String.Empty));

            // The stored key and value are selected by value only after all items are in place. An
            // empty stored value therefore picks the not-set item.
            WebHelper.SelectItem(ddlFacetCategoryKey, tbCustomActionProperties.FacetCategoryKey, TextValueEnum.Value);
            WebHelper.SelectItem(ddlFacetCategoryValue, tbCustomActionProperties.FacetCategoryValue, TextValueEnum.Value);
        }

        #endregion
    }
}
