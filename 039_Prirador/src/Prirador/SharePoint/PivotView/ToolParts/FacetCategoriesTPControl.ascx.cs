/*
 * Lets a tool pane user build and keep an ordered list of facet categories, each with a name, a
 * type, a display format and three display flags. The list is stored in ViewState through
 * FacetCategories, so every handler reads and writes that one list and then rebinds
 * lvFacetCategories from it. The Add link and the row edit buttons open pnlNewFacetCotegory, and
 * btnSave.CommandArgument carries the edited item's ID, or an empty string for a new item, until
 * SaveButton_Click creates or updates the entry. Row up, down and delete buttons reorder or remove
 * entries by ID. GetProperties and SetProperties move the list to and from the owning
 * PivotToolPart.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    public class FacetCategoriesTPControl : UserControl
    {
        protected Panel pnlFacetCategories;
        /// <summary>
        /// Editor form used both to add a new category and to edit an existing one. It is hidden
        /// again after a save, a cancel or a delete.
        /// </summary>
        protected Panel pnlNewFacetCotegory;
        protected Label lblName;
        protected Label lblType;
        protected Label lblFormat;
        protected Label lblFacetCategories;
        protected TextBox tbxName;
        protected TextBox tbxFormat;
        protected DropDownList ddlType;
        protected CheckBox cbIsTextFilter;
        protected CheckBox cbIsShowInInfoPane;
        protected CheckBox cbIsShowInFacetPane;
        protected LinkButton lbtnAddFacetCategory;
        protected Button btnSave;
        protected Button btnCancel;
        protected ListView lvFacetCategories;

        /// <summary>
        /// Owning tool part. It must be assigned before the Add, Edit or Delete handlers run,
        /// because they call ResetDependentControls on it without a null check.
        /// </summary>
        private PivotToolPart _toolPane;

        /// <summary>
        /// ViewState key under which the facet category list is kept between postbacks.
        /// </summary>
        private string _facetCategoriesListSessionKey = "FacetCategoriesList";

        internal List<FacetCategory> FacetCategories
        {
            get
            {
                // The first read creates an empty list and stores it in ViewState. Callers
                // therefore never get null, and items added to the returned list are still there
                // on the next postback.
                if (this.ViewState[this._facetCategoriesListSessionKey] == null)
                {
                    this.ViewState[this._facetCategoriesListSessionKey] = new List<FacetCategory>();
                }
                return (List<FacetCategory>)this.ViewState[this._facetCategoriesListSessionKey];
            }
            // Replaces the stored list as a whole. SetProperties uses this when the tool part
            // loads saved settings.
            set { this.ViewState[this._facetCategoriesListSessionKey] = value; }
        }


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

        /// <summary>
        /// Sets the localized captions from resource keys and then fills the type drop-down. OnInit
        /// calls it before the event handlers are wired.
        /// </summary>
        private void TranslateControls()
        {
            this.lblName.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_Name");
            this.lblFormat.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_Format");
            this.lblType.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_Type");
            this.lblFacetCategories.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_FacetCategoriesLabel");
            this.cbIsTextFilter.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_IsTextFilter");
            this.cbIsShowInInfoPane.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_IsShowInInfoPane");
            this.cbIsShowInFacetPane.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_IsShowInFacetPane");
            this.lbtnAddFacetCategory.Text = ResourceHelper.GetLocalizedString("tpFacetCategories_AddFacetCategoryButton");
            this.lbtnAddFacetCategory.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipAddFacetCategoryButton");
            this.btnSave.Text = ResourceHelper.GetLocalizedString("SaveButton");
            this.btnCancel.Text = ResourceHelper.GetLocalizedString("CancelButton");

            // The type options are rebuilt on every init, so the drop-down always has its five
            // items before any handler reads or sets its selection.
            this.BindFacetTypeData();
        }

        private void InitControlEvents()
        {
            // Save is wired to Command rather than Click so that its handler receives
            // CommandArgument, which holds the ID of the category being edited.
            this.btnSave.Command += new CommandEventHandler(this.SaveButton_Click);
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.lbtnAddFacetCategory.Click += new EventHandler(this.btnAddFacetCategory_Click);
            this.lvFacetCategories.ItemDataBound += new EventHandler<ListViewItemEventArgs>(lvFacetCategories_ItemDataBound);
        }

        /// <summary>
        /// Runs once for each row bound from FacetCategories. It sets tooltips and decides which
        /// reorder arrows the row shows, based on the row's position in the list.
        /// </summary>
        void lvFacetCategories_ItemDataBound(object sender, ListViewItemEventArgs e)
        {
            ImageButton myImageButton = e.Item.FindControl("ibtnEdit") as ImageButton;

            if (myImageButton != null)
            {
                myImageButton.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnEdit");
            }

            bool hideUp = false;
            ImageButton myImageUpButton = e.Item.FindControl("ibtnUp") as ImageButton;

            if (myImageUpButton != null)
            {
                // The button's CommandArgument is parsed as a Guid. The Guid constructor throws if
                // the argument is not in Guid format.
                Guid fcID = new Guid(myImageUpButton.CommandArgument.ToString());

                // Only the first item in the list cannot move up. Its button is disabled and its
                // image is replaced with a blank one, so the row keeps its layout.
                if (fcID.Equals(FacetCategories[0].ID))
                {
                    myImageUpButton.Enabled = false;
                    myImageUpButton.ImageUrl = "~/_layouts/15/images/Prirador.SharePoint.PivotView/blank16.png";
                    hideUp = true;
                }
                else
                {
                    myImageUpButton.Enabled = true;
                    myImageUpButton.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnUp");
                }
            }

            bool hideDown = false;
            ImageButton myImageDownButton = e.Item.FindControl("ibtnDown") as ImageButton;

            if (myImageDownButton != null)
            {
                Guid fcID = new Guid(myImageDownButton.CommandArgument.ToString());

                // Likewise, only the last item cannot move down.
                if (fcID.Equals(FacetCategories[FacetCategories.Count - 1].ID))
                {
                    myImageDownButton.Enabled = false;
                    myImageDownButton.ImageUrl = "~/_layouts/15/images/Prirador.SharePoint.PivotView/blank16.png";
                    hideDown = true;
                }
                else
                {
                    myImageDownButton.Enabled = true;
                    myImageDownButton.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnDown");
                }
            }

            // A row is both first and last only when the list holds exactly one item. For a list
            // [A], row A gets both arrows hidden instead of showing two blank images.
            if (hideUp && hideDown)
            {
                myImageDownButton.Visible = false;
                myImageUpButton.Visible = false;
            }

            myImageButton = e.Item.FindControl("ibtnDelete") as ImageButton;

            if (myImageButton != null)
            {
                myImageButton.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnDelete");
            }
        }

        /// <summary>
        /// Opens an empty editor with the type drop-down enabled. Clearing CommandArgument makes
        /// SaveButton_Click treat the next save as a new category.
        /// </summary>
        private void btnAddFacetCategory_Click(object sender, EventArgs e)
        {
            this.clearAddFacetForm();
            pnlNewFacetCotegory.Visible = true;
            ddlType.Enabled = true;
            btnSave.CommandArgument = "";
            // Notifies the tool part and passes this control's type, so it can react to the editor
            // opening here.
            ToolPane.ResetDependentControls(typeof(FacetCategoriesTPControl));
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.clearAddFacetForm();
            pnlNewFacetCotegory.Visible = false;
        }

        /// <summary>
        /// Reads the editor form, adjusts the flags for the chosen type, then either appends a new
        /// category or updates the one whose ID is in CommandArgument. Afterwards it rebinds the
        /// list and closes the editor.
        /// </summary>
        private void SaveButton_Click(object sender, CommandEventArgs e)
        {
            string fName = tbxName.Text;
            string fFormat = tbxFormat.Text;

            // The selected value is one of the enum names added by BindFacetTypeData, so
            // Enum.Parse maps it straight to DataSources.FacetType.
            DataSources.FacetType fType = (DataSources.FacetType)Enum.Parse(typeof(DataSources.FacetType), ddlType.SelectedValue);
            bool isTextFilter = cbIsTextFilter.Checked;
            bool isShowInInfoPane = cbIsShowInInfoPane.Checked;
            bool isShowInFacetPane = cbIsShowInFacetPane.Checked;

            // LongString and Link categories can be neither text filters nor shown in the facet
            // pane. For example, a Link saved with both boxes checked is stored with both set to
            // false, while IsShowInInfoPane keeps what the user chose.
            if (fType == DataSources.FacetType.LongString || fType == DataSources.FacetType.Link)
            {
                isTextFilter = false;
                isShowInFacetPane = false;
            }

            // An empty argument gives Guid.Empty, which means a new category. Any other argument
            // is looked up among the existing items.
            Guid fcID = !string.IsNullOrEmpty(e.CommandArgument.ToString()) ? new Guid(e.CommandArgument.ToString()) : Guid.Empty;
            FacetCategory fc = null;

            if (Guid.Empty.Equals(fcID))
            {
                fc = new FacetCategory();
                // The new item is added to the list first and then filled in below through the
                // same reference, so it ends up last in the list.
                this.FacetCategories.Add(fc);
            }
            else
            {
                fc = this.GetFacetById(fcID);
            }

            // fc is null when no category has the given ID. Nothing is changed in that case, but
            // the list is still rebound and the editor closed.
            if (fc != null)
            {
                fc.Name = fName;
                fc.FacetType = fType;
                fc.DisplayFormat = fFormat;
                fc.IsTextFilter = isTextFilter;
                fc.IsShowInFacetPane = isShowInFacetPane;
                fc.IsShowInInfoPane = isShowInInfoPane;
            }

            this.BindFacetCategoriesList();
            this.clearAddFacetForm();
            pnlNewFacetCotegory.Visible = false;
        }

        /// <summary>
        /// Opens the editor filled with the category whose ID is in the row button's
        /// CommandArgument. The type drop-down is disabled so the type cannot be changed while
        /// editing.
        /// </summary>
        protected void ibtnEdit_Clicked(object sender, CommandEventArgs e)
        {
            ddlType.Enabled = false;
            Guid fcID = new Guid(e.CommandArgument.ToString());
            FacetCategory fc = this.GetFacetById(fcID);

            if (fc != null)
            {
                this.clearAddFacetForm();
                pnlNewFacetCotegory.Visible = true;
                this.setAddControlValues(fc);
                // Storing the ID on Save makes SaveButton_Click update this category instead of
                // adding a new one.
                btnSave.CommandArgument = fcID.ToString();
            }
            // Runs even when the ID was not found and the editor stays closed.
            ToolPane.ResetDependentControls(typeof(FacetCategoriesTPControl));
        }

        /// <summary>
        /// Moves the category one place up and rebinds, so ItemDataBound recomputes which arrows
        /// each row shows.
        /// </summary>
        protected void ibtnUp_Clicked(object sender, CommandEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                Guid fcID = new Guid(e.CommandArgument.ToString());
                // A null result leaves the list unchanged, because IndexOf returns -1 and
                // upFacetItem only swaps when the index is above 0.
                FacetCategory fc = this.GetFacetById(fcID);

                this.upFacetItem(fc);
                this.BindFacetCategoriesList();
            }
        }

        /// <summary>
        /// Moves the category one place down and rebinds so the arrow states are recomputed.
        /// </summary>
        protected void ibtnDown_Clicked(object sender, CommandEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                Guid fcID = new Guid(e.CommandArgument.ToString());
                FacetCategory fc = this.GetFacetById(fcID);

                this.downFacetItem(fc);
                this.BindFacetCategoriesList();
            }
        }

        /// <summary>
        /// Closes the editor and notifies the tool part before removing the category by ID. An ID
        /// that is not found leaves the list unchanged, but the list is still rebound.
        /// </summary>
        protected void ibtnDelete_Clicked(object sender, CommandEventArgs e)
        {
            ToolPane.ResetDependentControls(typeof(FacetCategoriesTPControl));
            this.HideEditor();
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                Guid fcID = new Guid(e.CommandArgument.ToString());
                FacetCategory fc = this.GetFacetById(fcID);

                if (fc != null)
                {
                    this.FacetCategories.Remove(fc);
                }

                this.BindFacetCategoriesList();
            }
        }

        /// <summary>
        /// Captions and the type items are set up before the events are wired, and this runs on
        /// every request.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            this.TranslateControls();
            this.InitControlEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
        }

        private void BindFacetTypeData()
        {
            ddlType.Items.Clear();
            // Each item value is the exact FacetType name. SaveButton_Click parses it and
            // setAddControlValues matches on it, so the values and the enum names must stay in
            // step.
            ddlType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("faceCategoryTypeName_String"), "String"));
            ddlType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("faceCategoryTypeName_LongString"), "LongString"));
            ddlType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("faceCategoryTypeName_Number"), "Number"));
            ddlType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("faceCategoryTypeName_DateTime"), "DateTime"));
            ddlType.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("faceCategoryTypeName_Link"), "Link"));
            // String, the first item, is the default selection.
            ddlType.Items[0].Selected = true;
        }

        /// <summary>
        /// Resets the editor to an empty name and format, the String type and all three flags off.
        /// </summary>
        private void clearAddFacetForm()
        {
            this.tbxName.Text = "";
            this.tbxFormat.Text = "";
            this.ddlType.ClearSelection();
            this.ddlType.Items[0].Selected = true;
            this.cbIsTextFilter.Checked = false;
            this.cbIsShowInInfoPane.Checked = false;
            this.cbIsShowInFacetPane.Checked = false;
        }

        private void setAddControlValues(string name, string format, DataSources.FacetType type, bool isTextFilter, bool isShowInInfoPane, bool isShowInFacetPane)
        {
            tbxName.Text = name;
            tbxFormat.Text = format;

            // The item is matched by the enum name. If none matches, the previous selection is
            // kept.
            ListItem item = ddlType.Items.FindByValue(type.ToString());

            if (item != null)
            {
                ddlType.ClearSelection();
                item.Selected = true;
            }

            cbIsTextFilter.Checked = isTextFilter;
            cbIsShowInInfoPane.Checked = isShowInInfoPane;
            cbIsShowInFacetPane.Checked = isShowInFacetPane;
        }

        private void setAddControlValues(FacetCategory fc)
        {
            this.setAddControlValues(fc.Name, fc.DisplayFormat, fc.FacetType, fc.IsTextFilter, fc.IsShowInInfoPane, fc.IsShowInFacetPane);
        }

        /// <summary>
        /// Swaps the category with its predecessor. For example, [A, B, C] with C moved up becomes
        /// [A, C, B].
        /// </summary>
        private void upFacetItem(FacetCategory fc)
        {
            int index = FacetCategories.IndexOf(fc);

            // An index of 0, meaning the item is already first, or -1, meaning it is not found,
            // leaves the list as it is.
            if (index > 0)
            {
                FacetCategory tmpFacet = FacetCategories[index - 1];
                FacetCategories[index - 1] = fc;
                FacetCategories[index] = tmpFacet;
            }
        }

        /// <summary>
        /// Swaps the category with its successor when it is not already last. For example, [A, B,
        /// C] with A moved down becomes [B, A, C].
        /// </summary>
        private void downFacetItem(FacetCategory fc)
        {
            int index = FacetCategories.IndexOf(fc);

            if (index < FacetCategories.Count - 1)
            {
                FacetCategory tmpFacet = FacetCategories[index + 1];
                FacetCategories[index + 1] = fc;
                FacetCategories[index] = tmpFacet;
            }
        }

        /// <summary>
        /// Linear search that returns the first category with a matching ID, or null when there is
        /// none.
        /// </summary>
        private FacetCategory GetFacetById(Guid id)
        {
            foreach (FacetCategory fc in FacetCategories)
            {
                if (fc.ID.Equals(id))
                {
                    return fc;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebinding makes ItemDataBound run for every row again.
        /// </summary>
        private void BindFacetCategoriesList()
        {
            lvFacetCategories.DataSource = this.FacetCategories;
            lvFacetCategories.DataBind();
        }


        #region Public methods

        /// <summary>
        /// Closes and clears the editor. Delete calls it, and so can the owning tool part.
        /// </summary>
        internal void HideEditor()
        {
            this.clearAddFacetForm();
            pnlNewFacetCotegory.Visible = false;
        }

        /// <summary>
        /// Wraps the current ViewState list in a FacetCategoriesProperties for the tool part to
        /// save.
        /// </summary>
        internal FacetCategoriesProperties GetProperties()
        {
            var props = new FacetCategoriesProperties
            {
                FacetCategories = this.FacetCategories
            };

            return props;
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the stored list is replaced and the rows are
        /// rebuilt from it.
        /// </summary>
        internal void SetProperties(FacetCategoriesProperties facetCategoriesProperties)
        {
            if (facetCategoriesProperties == null)
                return;

            this.FacetCategories = facetCategoriesProperties.FacetCategories;
            this.BindFacetCategoriesList();
        }

        #endregion
    }
}
