/*
 * A SharePoint user control for editing which fields of a fieldset may be viewed, edited and
 * searched. On first load it fills the fieldset dropdown and binds the grid. Later postbacks
 * rebind only in response to the dropdown or a grid command. Grid commands toggle the edit row,
 * and a save writes the three permission checkboxes back through FieldDefinitionManager before the
 * grid is reloaded.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using System.Web;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ADConfigFeature
{
    public class FieldsetsOptions : System.Web.UI.UserControl
    {
        protected Microsoft.SharePoint.WebControls.ToolBar fsToolbar;
        protected System.Web.UI.WebControls.DropDownList ddlFieldsets;
        protected System.Web.UI.WebControls.Label lbFieldsets;
        protected System.Web.UI.WebControls.DataGrid dgFieldsetOptions;

        /// <summary>
        /// Kept in ViewState, so the flag survives postbacks of this control. Any assignment stores
        /// true, so the flag can be set but never cleared.
        /// </summary>
        public bool IsBound
        {
            get
            {
                if (this.ViewState["IsBound"] == null)
                    return false;
                else
                    return (bool)this.ViewState["IsBound"];
            }
            set
            {
                this.ViewState["IsBound"] = true;
            }
        }

        /// <summary>
        /// Header indexes 0 to 3 must follow the grid's declared column order: display name, view,
        /// edit, search.
        /// </summary>
        protected void ApplyLocalization()
        {
            ToolBarButton btn = fsToolbar.FindControl("idAddField") as ToolBarButton;
            if (btn != null)
            {
                btn.Text = ADConfigResources.ManageFields;
            }
            System.Web.UI.WebControls.Label lb = fsToolbar.FindControl("lbFieldsets") as System.Web.UI.WebControls.Label;
            if (lb != null)
            {
                lb.Text = ADConfigResources.Fieldsets;
            }
            dgFieldsetOptions.Columns[0].HeaderText = ADConfigResources.DisplayNameColumn;
            dgFieldsetOptions.Columns[1].HeaderText = ADConfigResources.AllowViewColumn;
            dgFieldsetOptions.Columns[2].HeaderText = ADConfigResources.AllowEditColumn;
            dgFieldsetOptions.Columns[3].HeaderText = ADConfigResources.AllowSearchColumn;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first request binds. On postbacks, the dropdown and grid are restored from
            // their own view state.
            if (!IsBound)
            {
                InitPageData();
                BindGrid();
                IsBound = true;
            }
        }

        protected void Page_Init(object sender, EventArgs e)
        {
            // Handlers are attached in Init so they are in place before postback events are
            // raised.
            ddlFieldsets.SelectedIndexChanged += new EventHandler(ddlFieldsets_SelectedIndexChanged);
            dgFieldsetOptions.ItemCommand += new DataGridCommandEventHandler(dgFieldsetOptions_ItemCommand);
        }

        void dgFieldsetOptions_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
        {
            if (e.CommandName == "Edit")
            {
                // Rebinding after changing EditItemIndex is needed for the row to render in its
                // edit template.
                dgFieldsetOptions.EditItemIndex = e.Item.ItemIndex;
                BindGrid();
            }
            if (e.CommandName == "Cancel")
            {
                dgFieldsetOptions.EditItemIndex = -1;
                BindGrid();
            }
            if (e.CommandName == "Save")
            {
                // The checkboxes exist only in the row being edited. If any is missing, nothing is
                // saved, but the row still leaves edit mode.
                CheckBox cb = e.Item.FindControl("cbAV") as CheckBox;
                CheckBox cb_e = e.Item.FindControl("cbAE") as CheckBox;
                CheckBox cb_s = e.Item.FindControl("cbAS") as CheckBox;
                if (cb_e != null && cb != null && cb_s != null)
                {
                    // CommandArgument must be an integer id, or int.Parse throws. The flags are
                    // passed in the order view, search, edit.
                    FieldDefinitionManager.UpdateFieldPermissions(int.Parse(e.CommandArgument.ToString()), cb.Checked, cb_s.Checked, cb_e.Checked);
                }
                dgFieldsetOptions.EditItemIndex = -1;
                BindGrid();
            }
        }

        void ddlFieldsets_SelectedIndexChanged(object sender, EventArgs e)
        {
            BindGrid();
        }

        void InitPageData()
        {
            // Text and value both use FieldSetUid, so the selected value is the fieldset id
            // itself.
            ddlFieldsets.DataTextField = "FieldSetUid";
            ddlFieldsets.DataValueField = "FieldSetUid";
            ddlFieldsets.DataSource = FieldDefinitionManager.GetFieldSetUids(true);
            ddlFieldsets.DataBind();
        }

        void BindGrid() 
        {
            if (ddlFieldsets.SelectedValue != null)
            {
                DataTable tbl = FieldDefinitionManager.GetFieldDefinitions(ddlFieldsets.SelectedValue);
                // When no table or no rows come back, the grid is not rebound and keeps what it
                // showed before.
                if (tbl != null && tbl.Rows.Count > 0)
                {
                    foreach (DataRow row in tbl.Rows)
                    {
                        // Stored values are compared with the localized Yes text and replaced by
                        // booleans for the checkbox columns. Anything other than that exact text
                        // becomes false.
                        if (row["AllowSearch"].ToString() == ADConfigResources.Yes)
                            row["AllowSearch"] = true;
                        else
                            row["AllowSearch"] = false;
                        if (row["AllowView"].ToString() == ADConfigResources.Yes)
                            row["AllowView"] = true;
                        else
                            row["AllowView"] = false;
                        if (row["AllowEdit"].ToString() == ADConfigResources.Yes)
                            row["AllowEdit"] = true;
                        else
                            row["AllowEdit"] = false;
                    }
                    tbl.AcceptChanges();
                    dgFieldsetOptions.DataSource = tbl;
                    dgFieldsetOptions.DataBind();
                    // Icon URLs are built from the site collection root, so they do not depend on
                    // the current subsite.
                    String siteUrl = SPContext.Current.Site.RootWeb.Url;
                    foreach (DataGridItem item in dgFieldsetOptions.Items)
                    {
                        // Controls absent from a row's current template are skipped by the null
                        // checks.
                        LinkButton btn = item.FindControl("lbEdit") as LinkButton;
                        if (btn != null)
                        {
                            btn.ToolTip = ADConfigResources.ClickFieldComment;
                            btn.Attributes.Add("title", ADConfigResources.ClickFieldComment);
                        }
                        ImageButton imgBtn = item.FindControl("imbSave") as ImageButton;
                        if (imgBtn != null)
                        {
                            imgBtn.ImageUrl = siteUrl + "/_layouts/15/images/ADConfigFeature/saveitem.gif";
                            imgBtn.ToolTip = ADConfigResources.Save;
                            imgBtn.Attributes.Add("title", ADConfigResources.Save);
                        }
                        imgBtn = item.FindControl("imbCancel") as ImageButton;
                        if (imgBtn != null)
                        {
                            imgBtn.ImageUrl = siteUrl + "/_layouts/15/images/ADConfigFeature/cancel.gif";
                            imgBtn.ToolTip = ADConfigResources.Cancel;
                            imgBtn.Attributes.Add("title", ADConfigResources.Cancel);
                        }
                    }
                }

            }

        }
    }
}
