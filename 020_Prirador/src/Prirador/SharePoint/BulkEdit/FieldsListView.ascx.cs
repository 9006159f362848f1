/*
 * Displays a list of fields in a ListView, each row with two checkboxes and up/down buttons to
 * reorder it. The fields live in ViewState under "AddedFields", so their order and flags survive
 * postbacks. SetFields replaces the list, and RefreshFields binds it. Before each move and before
 * serializing, UpdateMyFields rebuilds the list from the rendered rows so checkbox changes are not
 * lost. At PreRender the header "all" boxes are synced, and a script is emitted with the client
 * IDs that the client-side checkbox functions use.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.Helpers;
using System.Linq;
using Prirador.Licensing.Helpers;
using System.Collections.Generic;
using System.Text;

namespace Prirador.SharePoint.BulkEdit
{
    /// <summary>
    /// Instances are kept in ViewState inside a List&lt;Field&gt;, which requires the type to be
    /// serializable.
    /// </summary>
    [Serializable]
    public class Field
    {
        /// <summary>
        /// UpdateMyFields fills this from the row's cbVisible checkbox.
        /// </summary>
        public bool Apply { get; set; }

        public string DisplayName { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// UpdateMyFields fills this from the row's cbChecked checkbox.
        /// </summary>
        public bool Checked { get; set; }
    }

    public class FieldsListView : UserControl
    {
        protected ListView lvFields;

        /// <summary>
        /// The getter creates an empty list in ViewState on first use, so callers get a list they
        /// can add to even before SetFields runs.
        /// </summary>
        private List<Field> FieldsWrapper
        {
            get
            {
                // Return an empty list if list is empty
                if (this.ViewState["AddedFields"] == null)
                {
                    this.ViewState["AddedFields"] = new List<Field>();
                }

                return this.ViewState["AddedFields"] as List<Field>;
            }
            set { this.ViewState["AddedFields"] = value; }
        }

        /// <summary>
        /// Checkbox controls in visible column
        /// </summary>
        private List<CheckBox> checkBoxVisible = new List<CheckBox>();

        /// <summary>
        /// Checkbox controls in checked column
        /// </summary>
        private List<CheckBox> checkBoxChecked = new List<CheckBox>();

        private void InitializeControls()
        {
        }

        private void InitializeFieldsListView()
        {
            // Handlers are attached in OnInit, before any binding, so ItemDataBound and
            // LayoutCreated fire for every DataBind.
            lvFields.ItemDataBound += new EventHandler<ListViewItemEventArgs>(this.LvFields_ItemDataBound);
            this.lvFields.LayoutCreated += LvFields_LayoutCreated;
        }

        protected override void OnInit(EventArgs e)
        {
            this.InitializeControls();
            InitializeFieldsListView();
        }

        protected override void OnLoad(EventArgs e)
        {

        }

        internal void RefreshFields()
        {
            this.BindData();
        }

        /// <summary>
        /// CommandArgument carries the field's GUID. The rows are read back first so that the swap
        /// keeps unsaved checkbox states. For example, [A, B, C] with Up on C: the index is 2, C
        /// swaps with B and the result is [A, C, B]. The first row's up button is disabled in
        /// ItemDataBound.
        /// </summary>
        protected void ibtnUp_Clicked(object sender, CommandEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                this.UpdateMyFields();
                var guid = new Guid(e.CommandArgument.ToString());
                var field = this.FieldWithId(guid);
                var move = this.FieldsWrapper.IndexOf(field);
                this.FieldsWrapper[move] = this.FieldsWrapper[move - 1];
                this.FieldsWrapper[move - 1] = field;
                this.BindData();
            }   
        }

        /// <summary>
        /// Mirror of ibtnUp_Clicked: the field swaps with the next one, so [A, B, C] with Down on A
        /// gives [B, A, C]. The last row's down button is disabled.
        /// </summary>
        protected void ibtnDown_Clicked(object sender, CommandEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                this.UpdateMyFields();
                var guid = new Guid(e.CommandArgument.ToString());
                var field = this.FieldWithId(guid);
                var move = this.FieldsWrapper.IndexOf(field);
                this.FieldsWrapper[move] = this.FieldsWrapper[move + 1];
                this.FieldsWrapper[move + 1] = field;
                this.BindData();
            }  
        }

        /// <summary>
        /// Disables the up button on the first row and the down button on the last row, and gives
        /// them a blank image; only enabled buttons get a tooltip.
        /// </summary>
        private void LvFields_ItemDataBound(object sender, ListViewItemEventArgs e)
        {
            var disableUpButton = false;
            var upButton = e.Item.FindControl("ibtnUp") as ImageButton;
            if (upButton != null)
            {
                var id = new Guid(upButton.CommandArgument.ToString());
                if (id.Equals(FieldsWrapper[0].Id))
                {
                    upButton.Enabled = false;
                    upButton.ImageUrl = "~/_layouts/15/images/Prirador.SharePoint.BulkEdit/blank16.png";
                    disableUpButton = true;
                }
                else
                {
                    upButton.Enabled = true;
                    upButton.ToolTip = ResourceHelper.GetLocalizedString("Up");
                }
            }

            var disableDownButton = false;
            var downButton = e.Item.FindControl("ibtnDown") as ImageButton;
            if (downButton != null)
            {
                var guid = new Guid(downButton.CommandArgument.ToString());
                if (guid.Equals(FieldsWrapper[FieldsWrapper.Count - 1].Id))
                {
                    downButton.Enabled = false;
                    downButton.ImageUrl = "~/_layouts/15/images/Prirador.SharePoint.BulkEdit/blank16.png";
                    disableDownButton = true;
                }
                else
                {
                    downButton.Enabled = true;
                    downButton.ToolTip = ResourceHelper.GetLocalizedString("Down");
                }
            }

            // Both are disabled only on a row that is both first and last, that is, when there is
            // a single field; both buttons are then hidden.
            if (disableDownButton && disableUpButton)
            {
                downButton.Visible = false;
                upButton.Visible = false;
            }
        }

        /// <summary>
        /// This method corresponds to LayoutCreated event for ListView
        /// </summary>
        private void LvFields_LayoutCreated(object sender, EventArgs e)
        {
            // Assign everything after initialization only to be sure these checkbox controls are present
            this.checkBoxChecked.Clear();
            // The lists are rebuilt each time the layout is created, so the header boxes found
            // here sit at index 0, ahead of the row boxes that OnPreRender adds.
            this.checkBoxVisible.Clear();

            // Get the header checkbox controls
            var cbVisibilityHeader = this.lvFields.FindControl("cbVisibleAll") as CheckBox;
            if (cbVisibilityHeader != null) this.checkBoxVisible.Add(cbVisibilityHeader);

            var cbCheckedHeader = this.lvFields.FindControl("cbCheckedAll") as CheckBox;
            if (cbCheckedHeader != null) this.checkBoxChecked.Add(cbCheckedHeader);
        }

        /// <summary>
        /// The rendered rows are reread first so the serialized list matches the current order and
        /// ticks.
        /// </summary>
        internal string SerializeFields()
        {
            UpdateMyFields();
            return SettingsListManager.SerializeFields(this.FieldsWrapper);
        }

        internal void SetFields(List<Field> fields)
        {
            this.FieldsWrapper = fields;
        }
        
        /// <summary>
        /// Rebuilds the list in display order from each row's hfId, lblField, cbChecked and
        /// cbVisible controls; hfId must hold a GUID string.
        /// </summary>
        private void UpdateMyFields()
        {
            FieldsWrapper.Clear();
            foreach (ListViewDataItem item in this.lvFields.Items)
            {
                var cbChecked = item.FindControl("cbChecked") as CheckBox;
                var cbVisible = item.FindControl("cbVisible") as CheckBox;
                var hfId = item.FindControl("hfId") as HiddenField;
                var label = item.FindControl("lblField") as Label;
                var ind = new Guid(hfId.Value);
                FieldsWrapper.Add(new Field() { Id = ind, DisplayName = label.Text, Checked = cbChecked.Checked, Apply = cbVisible.Checked });
            }
        }

        /// <summary>
        /// Gets field with {Id}
        /// </summary>
        private Field FieldWithId(Guid id)
        {
            return FieldsWrapper.FirstOrDefault(f => f.Id.Equals(id));
        }

        private void BindData()
        {
            // Binds the ViewState list itself, so later changes to FieldsWrapper show up on the
            // next BindData.
            this.lvFields.DataSource = this.FieldsWrapper;
            this.lvFields.DataBind();
        }

        /// <summary>
        /// Collects every row's checkboxes, sets each header box to ticked only when all of its
        /// rows are ticked, and wires the onclick handlers.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            try
            {
                var isCheckedAll1 = true;
                var isCheckedAll2 = true;

                // Fill all checkbox controls
                foreach (ListViewDataItem item in lvFields.Items)
                {
                    var cbVisible = item.FindControl("cbVisible") as CheckBox;
                    var cbChecked = item.FindControl("cbChecked") as CheckBox;

                    if (cbVisible != null && cbChecked != null)
                    {
                        checkBoxVisible.Add(cbVisible);
                        checkBoxChecked.Add(cbChecked);
                        // The flags start true, so with no rows both header boxes end up ticked.
                        if (isCheckedAll1 && !cbVisible.Checked) isCheckedAll1 = false;
                        if (isCheckedAll2 && !cbChecked.Checked) isCheckedAll2 = false;
                    }
                }

                var cbAll1 = lvFields.FindControl("cbVisibleAll") as CheckBox;
                var cbAll2 = lvFields.FindControl("cbCheckedAll") as CheckBox;

                if (cbAll1 != null && cbAll2 != null)
                {
                    cbAll1.Checked = isCheckedAll1;
                    cbAll2.Checked = isCheckedAll2;
                }

                var list1 = new List<string>();
                var list2 = new List<string>();

                // Set JS functions for checkbox controls
                list1.Add("'" + checkBoxVisible[0].ClientID + "'");
                // Index 0 has to be the header box found in LayoutCreated; if a list is empty the
                // indexing throws, the catch logs it, and no script is written.
                list2.Add("'" + checkBoxChecked[0].ClientID + "'");

                // Clicking a header box sets every box in its column; clicking a row box calls
                // setHeader to recompute that header.
                checkBoxVisible[0].Attributes["onclick"] = "PriradorEdit.setCheckboxes(this.checked,CheckBoxIDs);";
                checkBoxChecked[0].Attributes["onclick"] = "PriradorEdit.setCheckboxes(this.checked,CheckBoxCheckedIDs);";

                for (var i = 1; i < checkBoxVisible.Count; i++)
                {
                    checkBoxVisible[i].Attributes["onclick"] = "PriradorEdit.setHeader(CheckBoxIDs)";
                    checkBoxChecked[i].Attributes["onclick"] = "PriradorEdit.setHeader(CheckBoxCheckedIDs)";
                    list1.Add("'" + checkBoxVisible[i].ClientID + "'");
                    list2.Add("'" + checkBoxChecked[i].ClientID + "'");
                }

                
                var idsBuilder = new StringBuilder();
                idsBuilder.AppendLine("<script type='text/javascript'>");
                // Client IDs are written as a JavaScript array for PriradorEdit.setCheckboxes and
                // setHeader. Index 0 is the header box.
                idsBuilder.AppendFormat("var CheckBoxIDs=[{0}];\r\n", string.Join(",", list1));
                idsBuilder.AppendFormat("var CheckBoxCheckedIDs=[{0}];\r\n", string.Join(",", list2));
                idsBuilder.AppendLine("</script>");

                // Keyed by this control's type and "idsKey" so the block is emitted once. The
                // final false is needed because the text already contains its own script tags.
                ScriptManager.RegisterClientScriptBlock(this, GetType(), "idsKey", idsBuilder.ToString(), false);
            }
            catch (Exception exc)
            {
                // Errors are traced, not rethrown, so the page still renders, only without the
                // checkbox script.
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString());
            }
        }
    }
}
