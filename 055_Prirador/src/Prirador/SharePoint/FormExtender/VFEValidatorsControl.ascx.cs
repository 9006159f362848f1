/*
 * Runs two editable DataGrids: one for validators (title, message, regular expression) and one
 * that assigns a validator to a field of the list named by the ListId request value. OnInit wires
 * the grid and button events. OnLoad first checks access against a settings item read with
 * elevated privileges, then binds both grids on the first request only. Each command handler sets
 * the grid's edit row, calls FormExtenderHelper to read or write, and rebinds. Saving a new field
 * assignment also puts a FormExtenderWebPart on the list's display, edit and new forms.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Data;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Prirador.SharePoint.FormExtender
{
    public class VFEValidatorsControl : System.Web.UI.UserControl
    {
        protected DataGrid dgValidators;
        protected LinkButton lbNewValidator;
        protected DataGrid dgValidatedFields;
        protected LinkButton lbAddValidatedField;

        #region Get current list Id
        /// <summary>
        /// Same rule as on the hosting page: a missing value gives Guid.Empty, and text that is not
        /// a GUID throws.
        /// </summary>
        private Guid ListId
        {
            get //get
            {
                if (Request["ListId"] != null)
                {
                    return new Guid(Request["ListId"]);
                }
                return Guid.Empty;
            }//get
        }
        #endregion Get current list Id

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            bool IsAvailable = false;

            string strAllowedUsers = string.Empty, strAllowedGroups = string.Empty;

            // The delegate runs with elevated privileges and writes into the two captured locals,
            // so both strings hold values once the call returns. A missing settings item, or an
            // empty column, leaves the string empty.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                SPListItem itemSettings = FormExtenderHelper.GetTabsSettingsItemByTitle(this.ListId.ToString());

                if (itemSettings != null)
                {
                    if (itemSettings["VSettingsAllowedGroups"] != null)
                    {
                        strAllowedGroups = itemSettings["VSettingsAllowedGroups"].ToString();
                    }

                    if (itemSettings["VSettingsAllowedUsers"] != null)
                    {
                        strAllowedUsers = itemSettings["VSettingsAllowedUsers"].ToString();
                    }
                }
            });

            // The helper's answer is only the starting value, because the two checks below can
            // override it.
            IsAvailable = PriradorFormExtenderUserControl.IsAllowedByCurrentUser("1", "^#$#^", strAllowedGroups, strAllowedUsers);

            // When neither allowed users nor allowed groups are configured, access is denied
            // whatever the helper returned.
            if (string.IsNullOrEmpty(strAllowedUsers) && string.IsNullOrEmpty(strAllowedGroups))
            {
                IsAvailable = false;
            }

            // A site administrator is always allowed. This check runs last, so it overrides both
            // earlier results.
            if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                IsAvailable = true;
            }

            if (!IsAvailable)
            {
                // Throwing here stops the page, so neither grid is ever bound for a user who is
                // not allowed.
                throw new Exception("Access denied. Only site administrators are allowed to manage these settings.");
            }


            // On postbacks the grids are rebuilt from view state. Rebinding here would recreate
            // the rows before the command handlers read their edited controls, so the handlers
            // rebind themselves.
            if (!this.Page.IsPostBack)
            {
                BindValidatorsGrid();
                BindValidatedGrid();
            }
        }//protected override void OnLoad(EventArgs e)

        /// <summary>
        /// The handlers must be attached during Init, because ASP.NET raises postback command and
        /// click events after Load.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            this.dgValidators.ItemCommand += new DataGridCommandEventHandler(dgValidators_ItemCommand);
            this.lbNewValidator.Click += new System.EventHandler(this.lbNewValidator_Click);

            this.lbAddValidatedField.Click += new System.EventHandler(this.lbAddValidatedField_Click);

            this.dgValidatedFields.ItemCommand += new DataGridCommandEventHandler(dgValidatedFields_ItemCommand);
        }//protected override void OnInit(EventArgs e)

        /// <summary>
        /// Handles Edit, Delete, Save and Cancel for the field-assignment grid. The command name
        /// selects the branch, and each branch rebinds the grid from the helper's table.
        /// </summary>
        void dgValidatedFields_ItemCommand(object sender, DataGridCommandEventArgs e)
        {
            if (e.CommandName == "Edit")
            {
                int index = e.Item.ItemIndex;
                // The edit index has to be set before DataBind, so that the row at that index is
                // created from the edit template.
                this.dgValidatedFields.EditItemIndex = index;

                DataTable dt = FormExtenderHelper.LoadFieldValidatorTable(this.ListId.ToString());
                this.dgValidatedFields.DataSource = dt;
                this.dgValidatedFields.DataBind();

                DropDownList ddlFields = this.dgValidatedFields.Items[index].FindControl("ddlAvailableFields") as DropDownList;
                Label lbField = this.dgValidatedFields.Items[index].FindControl("lbField") as Label;

                // When an existing assignment is edited, the field is shown as a label and the
                // field drop-down stays hidden. Only the validator can be changed.
                if (ddlFields != null && lbField != null)
                {
                    lbField.Visible = true;
                    ddlFields.Visible = false;
                }

                DropDownList ddlValidatorList = this.dgValidatedFields.Items[index].FindControl("ddlValidators") as DropDownList;

                // Filled with every validator, using ID as the value and Title as the text. The
                // row's current validator is then preselected if it is in the list.
                ddlValidatorList.DataSource = FormExtenderHelper.LoadValidatorTable(false);
                ddlValidatorList.DataValueField = "ID";
                ddlValidatorList.DataTextField = "Title";
                ddlValidatorList.DataBind();

                // Guards against the table having fewer rows than the clicked index, for example
                // when assignments were removed since the grid was rendered.
                if (dt.Rows.Count > index)
                {
                    DataRow r = dt.Rows[index];
                    if (r["VValidatorId"] != null)
                    {
                        ListItem li = ddlValidatorList.Items.FindByValue(r["VValidatorId"].ToString());
                        if (li != null)
                        {
                            li.Selected = true;
                        }
                    }
                }
            }

            if (e.CommandName == "Delete")
            {
                // The command argument is the assignment's ID. int.Parse throws if it is not
                // numeric. Passing null for the validator removes the validator from that
                // assignment.
                int VFEId = int.Parse(e.CommandArgument.ToString());


                FormExtenderHelper.SetFieldValidatorId(VFEId, null);

                BindValidatedGrid();

            }

            // A positive ID updates an existing assignment. Any other ID is the blank row added by
            // lbAddValidatedField_Click, which is stored with ID -1, so a new assignment is
            // created.
            if (e.CommandName == "Save")
            {
                int itemIndex = e.Item.ItemIndex;
                int VFEId = int.Parse(e.CommandArgument.ToString());

                DropDownList ddlValidators = this.dgValidatedFields.Items[itemIndex].FindControl("ddlValidators") as DropDownList;
                DropDownList ddlAvailableFields = this.dgValidatedFields.Items[itemIndex].FindControl("ddlAvailableFields") as DropDownList;

                if (ddlValidators != null && !string.IsNullOrEmpty(ddlValidators.SelectedValue))
                {
                    int intValidatorId = -1;
                    // int.TryParse sets the out value to 0 when parsing fails, replacing the -1. A
                    // non-numeric selection therefore gives 0 and is rejected by the check that
                    // the value is greater than 0.
                    int.TryParse(ddlValidators.SelectedValue, out intValidatorId);

                    if (VFEId > 0)
                    {
                        if (intValidatorId > 0)
                        {
                            FormExtenderHelper.SetFieldValidatorId(VFEId, intValidatorId);
                        }
                    }
                    else
                    {
                        if (ddlAvailableFields != null && !string.IsNullOrEmpty(ddlAvailableFields.SelectedValue))
                        {
                            int intVFIdEF = -1;
                            // The validator ID is read from the validator drop-down again. The
                            // assignment stores the list ID, the selected field's value and
                            // display text, and that validator ID.
                            int.TryParse(ddlValidators.SelectedValue, out intVFIdEF);

                            if (intVFIdEF > 0)
                            {
                                FormExtenderHelper.AssignFieldValidator(this.ListId.ToString(), ddlAvailableFields.SelectedValue, ddlAvailableFields.SelectedItem.Text, intVFIdEF);

                                // After a new assignment, the list's forms get the extension web
                                // part if they do not already have it.
                                InitFVEForForm();

                            }

                        }
                    }
                }


                // Edit mode is left after every Save, including when nothing was written because
                // no validator was selected.
                dgValidatedFields.EditItemIndex = -1;
                BindValidatedGrid();
            }

            if (e.CommandName == "Cancel")
            {
                dgValidatedFields.EditItemIndex = -1;
                BindValidatedGrid();
            }
        }//void dgValidatedFields_ItemCommand(object sender, DataGridCommandEventArgs e)

        /// <summary>
        /// Check whether the list type is supported
        /// </summary>
        /// <param name="spList"></param>
        /// <returns></returns>
        internal bool IsSupportedList(SPList spList)
        {
            // A list passes if either its template or its base type matches. For example, any list
            // whose base type is GenericList passes even if its template is not named here.
            return (spList.BaseTemplate == SPListTemplateType.GenericList
                        || spList.BaseTemplate == SPListTemplateType.Events
                        || spList.BaseTemplate == SPListTemplateType.Tasks
                        || spList.BaseTemplate == SPListTemplateType.Contacts
                        || spList.BaseTemplate == SPListTemplateType.CustomGrid
                        || spList.BaseTemplate == SPListTemplateType.IssueTracking
                        || spList.BaseTemplate == SPListTemplateType.DocumentLibrary
                        || spList.BaseType == SPBaseType.DocumentLibrary
                        || spList.BaseType == SPBaseType.GenericList
                        || spList.BaseType == SPBaseType.Issue);
        }//internal bool IsSupportedList(SPList spList)

        private void InitFVEForForm()
        {
            // Runs the form changes with elevated privileges, because SetDefaultPageLayout opens
            // its own site and web objects.
            SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    this.SetDefaultPageLayout();
                });
        }//private void InitFVEForForm()

        void lbAddValidatedField_Click(object sender, EventArgs e)
        {
            DataTable dt = FormExtenderHelper.LoadFieldValidatorTable(this.ListId.ToString());
            // The helper can return null when no assignments exist. The table is then built with
            // the columns that the grid and the Save branch read.
            if (dt == null)
            {
                //если таблица null создадим её
                dt = new DataTable();

                dt.Columns.Add(new DataColumn("ID", typeof(int)));
                dt.Columns.Add(new DataColumn("VFieldId", typeof(string)));
                dt.Columns.Add(new DataColumn("VValidatorId", typeof(int)));
                dt.Columns.Add(new DataColumn("Title", typeof(string)));
                dt.Columns.Add(new DataColumn("VName", typeof(string)));
            }

            DataRow r = dt.NewRow();
            // ID -1 marks the row as new, and the Save branch handles any ID that is not positive
            // as an insert.
            r["ID"] = -1;
            r["VFieldId"] = string.Empty;
            r["Title"] = string.Empty;
            r["VName"] = string.Empty;
            r["VValidatorId"] = -1;

            //Add the blank row so DataGrid will be editable
            dt.Rows.Add(r);
            //Accept Changes
            dt.AcceptChanges();
            // The new row is always last. With three existing assignments, for example, blankRow
            // is 3.
            int blankRow = (dt.Rows.Count - 1);

            this.dgValidatedFields.EditItemIndex = blankRow;
            this.dgValidatedFields.DataSource = dt;
            this.dgValidatedFields.DataBind();

            Label lbField = this.dgValidatedFields.Items[blankRow].FindControl("lbField") as Label;
            DropDownList ddlFields = this.dgValidatedFields.Items[blankRow].FindControl("ddlAvailableFields") as DropDownList;
            DropDownList ddlValidatorList = this.dgValidatedFields.Items[blankRow].FindControl("ddlValidators") as DropDownList;

            if (lbField != null && ddlFields != null)
            {
                // For a new row the field must be chosen, so the label is hidden and the drop-down
                // is shown. The drop-down is filled from the fields of this list in the current
                // web, with ID as the value and FieldName as the text.
                lbField.Visible = false;
                ddlFields.Visible = true;

                Guid spWebId = SPContext.Current.Web.ID;

                DataTable dtFields = FormExtenderHelper.LoadFieldTypeTable(spWebId.ToString(), this.ListId.ToString());

                ddlFields.DataTextField = "FieldName";
                ddlFields.DataValueField = "ID";
                ddlFields.DataSource = dtFields;
                ddlFields.DataBind();

            }

            // The same validator list as in the Edit branch, with no preselection.
            ddlValidatorList.DataSource = FormExtenderHelper.LoadValidatorTable(false);
            ddlValidatorList.DataValueField = "ID";
            ddlValidatorList.DataTextField = "Title";
            ddlValidatorList.DataBind();

        }

        /// <summary>
        /// Appends a blank validator with ID -1 to the current table and puts the grid into edit
        /// mode on that last row. The Save branch of dgValidators_ItemCommand treats the argument
        /// "-1" as a new validator.
        /// </summary>
        void lbNewValidator_Click(object sender, EventArgs e)
        {
            //Load up the validators
            DataTable s = FormExtenderHelper.LoadValidatorTable(false);
            DataRow r = s.NewRow();
            r["ID"] = -1;
            r["Title"] = "";
            r["VValidatorRegex"] = "";
            r["VValidatorMessage"] = "";
            s.Rows.Add(r);
            s.AcceptChanges();
            //Set the DataGrid to Edit the blank row
            this.dgValidators.EditItemIndex = (s.Rows.Count - 1);
            this.dgValidators.DataSource = s;
            this.dgValidators.DataBind();
        }//void lbNewValidator_Click(object sender, EventArgs e)

        void dgValidators_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            // Rebinding with the new edit index creates the edit controls. The name text box is
            // then hidden in favour of its label for existing validators.
            if (e.CommandName == "Edit")
            {
                int index = e.Item.ItemIndex;
                this.dgValidators.EditItemIndex = index;
                BindValidatorsGrid();

                TextBox tb_Name = this.dgValidators.Items[this.dgValidators.EditItemIndex].FindControl("tbffName") as TextBox;
                Label lb_Name = this.dgValidators.Items[this.dgValidators.EditItemIndex].FindControl("lbffName") as Label;


                if (tb_Name != null && lb_Name != null)
                {
                    lb_Name.Visible = true;
                    tb_Name.Visible = false;
                }
            }
            // Save reads the three text boxes of the clicked row. If any of them is blank after
            // trimming, the method returns before edit mode is cleared, so the row stays open for
            // correction.
            if (e.CommandName == "Save")
            {
                TextBox tb_Name = e.Item.FindControl("tbffName") as TextBox;
                TextBox tb_Comment = e.Item.FindControl("tbffComment") as TextBox;
                TextBox tb_RegEx = e.Item.FindControl("tbffRegEx") as TextBox;

                if (tb_Name != null && tb_Comment != null && tb_RegEx != null)
                {
                    //EMPTY STRING
                    if (tb_Name.Text.Trim().Length == 0 || tb_RegEx.Text.Trim().Length == 0 || tb_Comment.Text.Trim().Length == 0)
                    {
                        return;
                    }

                    //new val
                    if (e.CommandArgument.ToString() == "-1")
                    {
                        FormExtenderHelper.AddValidator(tb_Name.Text.Trim(), tb_Comment.Text.Trim(), tb_RegEx.Text.Trim());
                    }
                    else//edit
                    {
                        FormExtenderHelper.UpdateValidator(int.Parse(e.CommandArgument.ToString()), tb_Name.Text.Trim(), tb_Comment.Text.Trim(), tb_RegEx.Text.Trim());
                    }
                }


                dgValidators.EditItemIndex = -1;
                this.BindValidatorsGrid();
            }

            if (e.CommandName == "Cancel")
            {
                dgValidators.EditItemIndex = -1;
                this.BindValidatorsGrid();
            }

            // Deletes by the ID in the command argument and rebinds. The edit index is not reset
            // here.
            if (e.CommandName == "Delete")
            {
                FormExtenderHelper.DeleteValidator(int.Parse(e.CommandArgument.ToString()));
                this.BindValidatorsGrid();
            }
        }//void dgValidators_ItemCommand(object source, DataGridCommandEventArgs e)

        /// <summary>
        /// Add FormExtenderWebPart to the display, edit and new forms of the list
        /// </summary>
        private void SetDefaultPageLayout()
        {
            // New SPSite and SPWeb objects are opened from the current URL inside the elevated
            // block, so the changes run with elevated rights. Both objects are disposed by the
            // using blocks.
            using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb spWeb = spSite.OpenWeb())
                {
                    try
                    {
                        // Set before any change to the form pages. It is set back to false at the
                        // normal end, on the early return and in the catch block.
                        spWeb.AllowUnsafeUpdates = true;
                        // A list ID that does not exist in this web throws here, and the catch
                        // block ends the method.
                        SPList spList = spWeb.Lists[this.ListId];

                        if (this.IsSupportedList(spList))//check on VFEFrameworks buisness rule
                        {
                            string sForm = spList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                            SPFile r = spWeb.GetFile(sForm);
                            // Shared scope changes the page for all users rather than one user's
                            // personal view.
                            SPLimitedWebPartManager m = r.GetLimitedWebPartManager(PersonalizationScope.Shared);

                            string sZoneId = String.Empty;
                            int icZoneIndex = 0;
                            bool hasExtension = false;

                            foreach (WebPart o in m.WebParts)
                            {
                                // A form that already has the extension is left as it is; the
                                // forms after it are still checked.
                                if (o is FormExtenderWebPart)
                                {
                                    hasExtension = true;
                                    break;
                                }
                            }

                            // Finds the zone and index of the first list form web part. The
                            // extension is inserted just after it, so a list form at index 1 in
                            // its zone puts the new part at index 2.
                            foreach (WebPart o in m.WebParts)
                            {
                                if (o is ListFormWebPart)
                                {
                                    sZoneId = m.GetZoneID(o);
                                    icZoneIndex = o.ZoneIndex;

                                    break;
                                }
                            }

                            // A web part is added only when the form has no extension yet and a
                            // list form web part was found. A page without a list form is left
                            // unchanged.
                            if (!hasExtension && !string.IsNullOrEmpty(sZoneId))
                            {
                                FormExtenderWebPart of = new FormExtenderWebPart();
                                m.AddWebPart(of, sZoneId, icZoneIndex + 1);
                            }

                            //////////////
                            // EDITFORM //
                            //////////////
                            sForm = spList.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                            // The display form's steps are repeated for the edit form. The zone,
                            // index and flag are reset first, so values from the display form are
                            // not carried over.
                            r = spWeb.GetFile(sForm);
                            m = r.GetLimitedWebPartManager(PersonalizationScope.Shared);

                            sZoneId = String.Empty;
                            icZoneIndex = 0;
                            hasExtension = false;

                            foreach (WebPart o in m.WebParts)
                            {
                                if (o is FormExtenderWebPart)
                                {
                                    hasExtension = true;
                                    break;
                                }
                            }

                            foreach (WebPart o in m.WebParts)
                            {
                                if (o is ListFormWebPart)
                                {
                                    sZoneId = m.GetZoneID(o);
                                    icZoneIndex = o.ZoneIndex;

                                    break;
                                }
                            }

                            if (!hasExtension && !string.IsNullOrEmpty(sZoneId))
                            {
                                FormExtenderWebPart of = new FormExtenderWebPart();
                                m.AddWebPart(of, sZoneId, icZoneIndex + 1);
                            }

                            //////////
                            // NEWFORM
                            /////////
                            sForm = spList.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                            r = spWeb.GetFile(sForm);
                            m = r.GetLimitedWebPartManager(PersonalizationScope.Shared);

                            sZoneId = String.Empty;
                            icZoneIndex = 0;

                            // The new form is processed last, so finding an extension here can end
                            // the whole method after resetting unsafe updates.
                            foreach (WebPart o in m.WebParts)
                            {
                                if (o is FormExtenderWebPart)
                                {
                                    spWeb.AllowUnsafeUpdates = false;
                                    return;
                                }
                            }

                            foreach (WebPart o in m.WebParts)
                            {
                                if (o is ListFormWebPart)
                                {
                                    sZoneId = m.GetZoneID(o);
                                    icZoneIndex = o.ZoneIndex;

                                    break;
                                }
                            }

                            // The flag is not needed here, because the loop above has already
                            // returned if an extension exists.
                            if (!string.IsNullOrEmpty(sZoneId))
                            {
                                FormExtenderWebPart of = new FormExtenderWebPart();
                                m.AddWebPart(of, sZoneId, icZoneIndex + 1);
                            }
                            //////////

                            spWeb.AllowUnsafeUpdates = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception stops the processing of the remaining forms and is not
                        // rethrown. The calling Save branch therefore still leaves edit mode and
                        // rebinds.
                        spWeb.AllowUnsafeUpdates = false;
                    }
                }//using (SPWeb spWeb = spSite.OpenWeb())
            }//using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
        }//private void SetDefaultPageLayout()

        /// <summary>
        /// Reloads all validators and binds them to the validator grid, using the edit index that
        /// is currently set.
        /// </summary>
        private void BindValidatorsGrid()
        {
            DataTable dt = FormExtenderHelper.LoadValidatorTable(false);
            this.dgValidators.DataSource = dt;
            this.dgValidators.DataBind();
        }

        /// <summary>
        /// Reloads this list's field assignments and binds them. A null table from the helper binds
        /// an empty grid.
        /// </summary>
        private void BindValidatedGrid()
        {
            DataTable dt = FormExtenderHelper.LoadFieldValidatorTable(this.ListId.ToString());
            this.dgValidatedFields.DataSource = dt;
            this.dgValidatedFields.DataBind();
        }
    }//VFEValidatorsControl
}
