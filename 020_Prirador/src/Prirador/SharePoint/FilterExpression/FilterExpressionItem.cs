/*
 * Renders one row of a filter expression tree editor as a composite WebForms control, backed by a
 * FilterExpressionNode kept in view state. On each load CreateChildControls rebuilds the row's
 * controls from CurrentNode: an And/Or drop-down, field, function and condition drop-downs, a
 * condition editor, function parameters and add/delete image buttons. Postback handlers change
 * CurrentNode, or its parent's child list, and most then ask the shared FilterExpressionBuilder to
 * PerformControls. OnPreRender copies the editors' values back into the node and sets image URLs
 * and client script. The builder reference comes from the constructor, while the node and flags
 * live in view state.
 */
using System;
using System.Windows;
using System.Web;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Security.Permissions;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.CodeDom;
using System.Xml.Serialization;
using System.Web.Services;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// One instance edits one node; the Builder supplies the value Provider and the list of
    /// selectable fields shared by all rows.
    /// </summary>
    public class FilterExpressionItem : CompositeDataBoundControl
    {
        #region public
        /// <summary>
        /// When true the row is the "add" row: it shows only the add button, gets no And/Or or
        /// field drop-downs, and DetectCorners gives it one extra indent image.
        /// </summary>
        public bool AddElement
        {
            set { ViewState["_AddElement"] = value; }
            get
            {
                // An unset key reads as false, and the stored bool is read back through its
                // invariant-culture string form.
                if (ViewState["_AddElement"] == null)
                    return false;
                else
                    return Convert.ToBoolean(ViewState["_AddElement"].ToString(), CultureInfo.InvariantCulture);
            }
        }
        #endregion

        #region private
        /// <summary>
        /// Held only in a field, not in view state, so the constructor must supply it on every
        /// request before child controls are built.
        /// </summary>
        private FilterExpressionBuilder _builder;

        private FilterExpressionBuilder Builder
        {
            get { return _builder; }
            set { _builder = value; }
        }
        /// <summary>
        /// Passed to every Provider call for methods and conditions; it reads as an empty string
        /// until set.
        /// </summary>
        public string ExpressionPlace
        {
            get
            {
                if (ViewState[nameof(ExpressionPlace)] == null)
                    return String.Empty;
                else
                    return ViewState[nameof(ExpressionPlace)].ToString();
            }
            set
            {
                ViewState[nameof(ExpressionPlace)] = value;
            }
        }

        /// <summary>
        /// Set by ddFields_SelectedIndexChanged and cleared by ddConditions_SelectedIndexChanged,
        /// so a conditions change raised in the same postback as a field change is skipped.
        /// </summary>
        private bool FieldChanged
        {
            get
            {
                if (ViewState["_fieldChanged"] == null)
                    return false;
                else
                    return Convert.ToBoolean(ViewState["_fieldChanged"].ToString(), CultureInfo.InvariantCulture);
            }
            set { ViewState["_fieldChanged"] = value; }
        }

        /// <summary>
        /// The getter throws rather than return null when no node is stored. Handlers change the
        /// returned object in place, and because ViewState holds that same reference, the changes
        /// are saved with it.
        /// </summary>
        public FilterExpressionNode CurrentNode
        {
            get
            {
                if (ViewState["_CurrentNode"] == null)
                    throw new ArgumentNullException(nameof(CurrentNode));
                else
                    return (FilterExpressionNode)ViewState["_CurrentNode"];
            }
            set { ViewState["_CurrentNode"] = value; }
        }

        /// <summary>
        /// Read live from the builder; it is the field list for ddFields and the lookup that
        /// ddFields_SelectedIndexChanged uses to copy a field's metadata.
        /// </summary>
        public FilterExpressionNodeCollection NewElementsCollection
        {
            get { return Builder.NewElementsCollection; }
        }
        #endregion

        #region constructor
        /// <summary>
        /// Stores the builder and seeds CurrentNode with a node keyed by a fresh GUID string.
        /// </summary>
        public FilterExpressionItem(FilterExpressionBuilder container)
        {
            Builder = container;
            CurrentNode = new FilterExpressionNode(Guid.NewGuid().ToString());
        }
        #endregion

        protected ImageButton imgAdd;
        protected ImageButton imgDelete;
        protected Image imgCorner;
        protected DropDownList ddFields;
        protected DropDownList ddConditions;
        protected DropDownList ddFunctions;
        protected HtmlGenericControl lblFields;
        protected HtmlGenericControl lblConditions;
        protected HtmlGenericControl lblFunctions;
        protected Panel divMain;
        protected Panel divAdditional;

        protected DropDownList ddAndOr;
        protected HtmlGenericControl lblAndOr;
        protected FilterExpressionConditionalHandler ctrlCondition;
        protected FilterExpressionFunctionParams ctrlFuncParams;

        /// <summary>
        /// Fixed keys for the pseudo-entries that GetAdditionFilterDataSource puts in the field
        /// list; ddFields_SelectedIndexChanged compares SelectedValue against them.
        /// </summary>
        public const string filterOrBlock = "CDCBED98-E548-4fe3-A5B0-59AD4F8FD5B8";
        public const string filterAndBlock = "34792D28-2B1C-4519-892C-0E7386364142";
        /// <summary>
        /// A node with this key is a row where no field has been picked yet, and RegisterEvents
        /// shows its field drop-down open.
        /// </summary>
        public const string chooseBlock = "F8BA7413-CB13-4077-B67A-F238BBFF3A02";
        /// <summary>
        /// Marks drop-downs that swap with their label on the client.
        /// </summary>
        public const string changeVisibilityAttr = "changeVisibility";

        /// <summary>
        /// Writing nothing here and in RenderEndTag renders the children with no wrapping element.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        {
            writer.Write("");
        }

        public override void RenderEndTag(HtmlTextWriter writer)
        {
            writer.Write("");
        }

        /// <summary>
        /// Flags the control for binding and binds now, so the child controls are rebuilt from the
        /// current CurrentNode on every load and exist when postback change and click events are
        /// raised later.
        /// </summary>
        protected override void OnLoad(System.EventArgs e)
        {
            this.EnableViewState = true;
            this.RequiresDataBinding = true;
            this.EnsureChildControls();
            this.EnsureDataBound();
        }

        protected override void OnPreRender(EventArgs e)
        {
            // ctrlCondition exists only when the node has a condition, and ctrlFuncParams only for
            // MethodBlock rows.
            if (ctrlCondition != null)
            {
                CurrentNode.Value = ctrlCondition.Value;
            }
            if (ctrlFuncParams != null)
                CurrentNode.Method.Params = ctrlFuncParams.Value;
            // The flag only applies to the postback in which the field changed.
            FieldChanged = false;
            // Runs last, after the layout has been rebuilt by any event handler in this request,
            // so the styling reaches the final controls.
            RegisterEvents();
        }

        /// <summary>
        /// Sets image URLs from embedded web resources along with their hover swaps. Every
        /// DropDownList directly in divMain is hidden, and every HtmlGenericControl label becomes
        /// an inline div that, when clicked, shows its previous sibling and hides itself. The swap
        /// depends on each label being added to divMain right after its own drop-down, as
        /// CreateChildControls does.
        /// </summary>
        private void RegisterEvents()
        {
            imgAdd.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.addLight.png");
            imgDelete.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.deleteLightGray.png");
            imgDelete.Attributes.Add("onmouseover", string.Format("this.src = '{0}';",
                this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.delete.png")));
            imgDelete.Attributes.Add("onmouseout", string.Format("this.src = '{0}';",
                this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.deleteLightGray.png")));

            imgAdd.Attributes.Add("onmouseover", string.Format("this.src = '{0}'; ",
                this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.add.png")));
            imgAdd.Attributes.Add("onmouseout", string.Format("this.src = '{0}';",
                this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.addLight.png")));

            imgCorner.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.corner.gif");
            // Only direct children of divMain are touched; controls nested inside the condition or
            // parameter editors keep their own styling.
            foreach (Control c in divMain.Controls)
            {
                // Only the generated indent images have IDs starting with "corner"; imgCorner has
                // no ID, so it is skipped and keeps corner.gif.
                if (c is Image && c.ID != null && c.ID.StartsWith("corner"))
                {
                    ((Image)c).ImageUrl = this.Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.BulkEdit.FilterExpression.Images.cornerv.gif");
                }
                if (c is DropDownList)
                {
                    ((DropDownList)c).Style.Add(HtmlTextWriterStyle.Display, "none");
                    ((DropDownList)c).CssClass = "dropLabelSize";
                    ((DropDownList)c).Attributes.Add(changeVisibilityAttr, "1");
                }
                // On read-only nodes labels get no click handler, so the drop-down can never be
                // shown.
                if (c is HtmlGenericControl && !CurrentNode.ReadOnly)
                {
                    ((HtmlGenericControl)c).Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
                    ((HtmlGenericControl)c).TagName = "div";
                    ((HtmlGenericControl)c).Style.Add(HtmlTextWriterStyle.Display, "inline");
                }
            }
            // ddFields is null on rows built without field controls, such as the add row or an
            // And/Or row.
            if (CurrentNode.Key == chooseBlock && ddFields != null)
            {
                ddFields.Style.Add(HtmlTextWriterStyle.Display, "inline");
                lblFields.Style.Add(HtmlTextWriterStyle.Display, "none");
            }
            if (CurrentNode.ReadOnly)
                imgDelete.Visible = false;
        }
        /// <summary>
        /// Builds the whole row into divMain, in an order RegisterEvents relies on, and returns 1
        /// as the item count.
        /// </summary>
        protected override int CreateChildControls(System.Collections.IEnumerable dataSource, bool dataBinding)
        {
            divMain = new Panel();
            divMain.ID = "divMain";
            divMain.CssClass = "vs-expression-item";

            // Example: a node with a parent and a grandparent on a normal row gives 2, so corner_0
            // and corner_1 come before imgCorner; the add row would give 3.
            int corners = DetectCorners(CurrentNode);

            for (int i = 0; i < corners; i++)
            {
                Image corner = new Image { ID = string.Format("corner_{0}", i) };
                divMain.Controls.Add(corner);
            }
            imgCorner = new Image();
            divMain.Controls.Add(imgCorner);
            imgAdd = new ImageButton();
            imgAdd.ID = "imgAdd";
            imgAdd.CausesValidation = false;
            divMain.Controls.Add(imgAdd);
            imgDelete = new ImageButton();
            imgDelete.ID = "imgDelete";
            imgDelete.CausesValidation = false;
            divMain.Controls.Add(imgDelete);
            // Both buttons start hidden, and the branches below reveal at most one of them.
            imgAdd.Visible = false;
            imgDelete.Visible = false;
            // Ordinary nodes (not MethodParam or MethodBlock) that are not the add row get the
            // And/Or selector and a delete button. Otherwise the row gets the fixed "And" literal
            // when its key equals the Guid.Empty string and it is not the add row, only the add
            // button when it is the add row, and only the delete button in every other case.
            if (CurrentNode.NodeType != FilterExpressionNodeType.MethodParam && !AddElement && CurrentNode.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                ddAndOr = new DropDownList();
                ddAndOr.ID = "ddAndOr";
                ddAndOr.AutoPostBack = true;
                ddAndOr.CausesValidation = false;
                lblAndOr = new HtmlGenericControl();
                lblAndOr.ID = "lblAndOr";
                lblAndOr.TagName = "div";
                lblAndOr.Attributes.Add("class", "dropLabel dropLabelRed");
                ddAndOr.Items.Add(new ListItem("And", FilterExpressionNodeType.AndBlock.ToString()));
                ddAndOr.Items.Add(new ListItem("Or", FilterExpressionNodeType.OrBlock.ToString()));
                ddAndOr.DataBind();
                // Any node type other than AndBlock selects "Or".
                if (CurrentNode.NodeType == FilterExpressionNodeType.AndBlock)
                    ddAndOr.SelectedIndex = 0;
                else
                    ddAndOr.SelectedIndex = 1;

                lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
                // Changing And/Or only retypes the node in place, with no rebuild.
                ddAndOr.SelectedIndexChanged += new EventHandler(ddAndOr_SelectedIndexChanged);
                divMain.Controls.Add(ddAndOr);
                divMain.Controls.Add(lblAndOr);
                imgDelete.Visible = true;
            }
            else
                if (CurrentNode.Key == Guid.Empty.ToString() && !AddElement)
            {
                LiteralControl lt = new LiteralControl { Text = "And" };

                divMain.Controls.Add(lt);
            }
            else if (AddElement)
            {
                imgAdd.Visible = true;
            }
            else
            {
                imgDelete.Visible = true;
            }
            // Always created and bound, but shown only for MethodBlock nodes and added to divMain
            // only for a MethodBlock row that is not the add row.
            ddFunctions = new DropDownList();
            ddFunctions.ID = "ddFunctions";
            ddFunctions.DataTextField = "Name";
            ddFunctions.DataValueField = "Key";
            ddFunctions.AutoPostBack = true;
            ddFunctions.DataSource = Builder.Provider.GetElementMethods(ExpressionPlace, CurrentNode);
            ddFunctions.Visible = CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock;
            ddFunctions.DataBind();
            // Selects the item whose value equals the method key; when none matches, the drop-down
            // falls back to its first item.
            if (CurrentNode.Method != null)
            {
                foreach (ListItem i in ddFunctions.Items)
                {
                    i.Selected = false;
                    if (i.Value == CurrentNode.Method.Key)
                        i.Selected = true;
                }
            }
            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
            {
                lblFunctions = new HtmlGenericControl();
                lblFunctions.ID = "lblFunctions";
                lblFunctions.TagName = "div";
                lblFunctions.Visible = CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock;
                lblFunctions.Attributes.Add("class", "dropLabel dropLabelGreen");
                lblFunctions.InnerText = ddFunctions.SelectedItem.Text;
            }
            // Field, condition, function and parameter editors appear only for MethodParam or
            // MethodBlock nodes, never on the add row.
            if (!AddElement && (CurrentNode.NodeType == FilterExpressionNodeType.MethodParam || CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock))
            {
                ddFields = new DropDownList();
                ddFields.ID = "ddFields";
                lblFields = new HtmlGenericControl();
                lblFields.ID = "lblFields";
                lblFields.TagName = "div";
                lblFields.Attributes.Add("class", "dropLabel dropLabelBlue");
                FilterExpressionNodeCollection temp = new FilterExpressionNodeCollection();
                // An unnamed, newly added node lists the Choose, And and Or pseudo-entries before
                // the real fields, so indexes 0 to 2 are those entries and get italic and bold
                // styling below. Example: with four real fields there are seven items, and Count >
                // 2 holds.
                if (String.IsNullOrEmpty(CurrentNode.Name))
                    temp.AddRange(GetAdditionFilterDataSource());

                temp.AddRange(NewElementsCollection);

                ddFields.DataSource = temp;
                ddFields.DataTextField = "Name";
                ddFields.DataValueField = "Key";
                ddFields.CausesValidation = false;
                ddFields.DataBind();
                if (String.IsNullOrEmpty(CurrentNode.Name) && ddFields.Items.Count > 2)
                {
                    ddFields.Items[0].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontStyle, "italic");
                    ddFields.Items[1].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                    ddFields.Items[2].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                }
                // Selects the first item whose text equals the node name; for a new node nothing
                // matches, so the first item, "Choose", stays selected.
                ddFields.SelectedIndex = 0;
                foreach (ListItem i in ddFields.Items)
                {
                    i.Selected = false;
                    if (i.Text == CurrentNode.Name)
                    {
                        i.Selected = true;
                        break;
                    }
                }
                lblFields.InnerText = ddFields.SelectedItem.Text;
                ddFields.AutoPostBack = true;
                divMain.Controls.Add(ddFields);
                divMain.Controls.Add(lblFields);
                if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock && !AddElement)
                {
                    divMain.Controls.Add(ddFunctions);
                    divMain.Controls.Add(lblFunctions);
                }
                ddConditions = new DropDownList();
                ddConditions.ID = "ddConditions";
                ddConditions.CausesValidation = false;
                lblConditions = new HtmlGenericControl();
                lblConditions.ID = "lblConditions";
                lblConditions.TagName = "div";
                lblConditions.Attributes.Add("class", "dropLabel dropLabelGreen");
                // When Choose is selected the condition list stays empty, so SelectedItem is null
                // below and no label text or default condition is set.
                if (ddFields.SelectedValue != FilterExpressionItem.chooseBlock)
                {
                    ddConditions.DataSource = Builder.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    ddConditions.DataTextField = "Name";
                    ddConditions.DataValueField = "Key";
                    ddConditions.DataBind();
                }
                // Selects the item whose key equals the node's stored condition.
                if (CurrentNode.Condition != null)
                {
                    ddConditions.SelectedIndex = 0;
                    foreach (ListItem i in ddConditions.Items)
                    {
                        i.Selected = false;
                        if (i.Value == CurrentNode.Condition.Key)
                            i.Selected = true;
                    }
                }
                if (ddConditions.SelectedItem != null)
                {
                    lblConditions.InnerText = ddConditions.SelectedItem.Text;

                    // A node with no condition adopts the one matching the list's current
                    // selection (the first item by default), so the condition editor is built
                    // further down in this same pass.
                    if (CurrentNode.Condition == null)
                    {
                        foreach (ConditionElement condition in Builder.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue)))
                        {
                            if (condition.Key == ddConditions.SelectedValue)
                                CurrentNode.Condition = condition;
                        }
                    }
                }
                ddConditions.AutoPostBack = true;
                // Conditions are hidden until the node has a name, that is, until a real field has
                // been chosen.
                ddConditions.Visible = !String.IsNullOrEmpty(CurrentNode.Name);
                if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                {

                    // A MethodBlock with no method takes the one selected in ddFunctions, looked
                    // up by key in the Provider's method set.
                    if (CurrentNode.Method == null)
                        CurrentNode.Method = Builder.Provider.GetElementMethods(ExpressionPlace, this.CurrentNode)[this.ddFunctions.SelectedValue];
                    ctrlFuncParams = new FilterExpressionFunctionParams(Builder, CurrentNode);
                    ctrlFuncParams.ID = "ctrlFuncParams";
                    divMain.Controls.Add(ctrlFuncParams);
                    ctrlFuncParams.Value = CurrentNode.Method.Params;
                }
                divMain.Controls.Add(ddConditions);
                divMain.Controls.Add(lblConditions);
                // The editor ID joins this control's ID and the condition type, the same format
                // RemoveCondition and ddConditions_SelectedIndexChanged use to find or build it.
                // Example: ID "row1" and type T give "row1_condition_T".
                if (CurrentNode.Condition != null)
                {
                    ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, Builder);
                    ctrlCondition.Value = CurrentNode.Value;
                    ctrlCondition.ID = String.Format("{0}_condition_{1}", ID, CurrentNode.Condition.Type);
                    divMain.Controls.Add(ctrlCondition);
                }

                // Handlers are attached on every build because the drop-downs are new objects each
                // time; they exist only on rows that have field controls.
                ddFields.SelectedIndexChanged += new EventHandler(ddFields_SelectedIndexChanged);
                ddConditions.SelectedIndexChanged += new EventHandler(ddConditions_SelectedIndexChanged);
                ddFunctions.SelectedIndexChanged += new EventHandler(ddFunctions_SelectedIndexChanged);
            }
            this.Controls.Add(divMain);
            imgAdd.Click += new ImageClickEventHandler(imgAdd_Click);
            imgDelete.Click += new ImageClickEventHandler(imgDelete_Click);
            // The browser asks for confirmation first, and cancelling stops the postback and the
            // click handler.
            imgDelete.Attributes.Add("onclick", String.Format("return confirm('{0}');", "Delete"));
            return 1;
        }

        /// <summary>
        /// The Choose entry keeps the node constructor's default type, while And and Or carry their
        /// block types.
        /// </summary>
        private FilterExpressionNodeCollection GetAdditionFilterDataSource()
        {
            FilterExpressionNodeCollection collection = new FilterExpressionNodeCollection();
            FilterExpressionNode choose = new FilterExpressionNode(chooseBlock);
            choose.Name = "Choose";
            collection.Add(choose);
            choose = new FilterExpressionNode(filterAndBlock);
            choose.Name = "And";
            choose.NodeType = FilterExpressionNodeType.AndBlock;
            collection.Add(choose);
            choose = new FilterExpressionNode(filterOrBlock);
            choose.Name = "Or";
            choose.NodeType = FilterExpressionNodeType.OrBlock;
            collection.Add(choose);
            return collection;
        }

        /// <summary>
        /// Counts one step per ancestor by walking ParentNode up to the root, plus one for the add
        /// row.
        /// </summary>
        private int DetectCorners(FilterExpressionNode child)
        {
            int cornersCount = 0;
            if (AddElement)
                cornersCount++;
            while (child.ParentNode != null)
            {
                child = child.ParentNode;
                cornersCount++;
            }
            return cornersCount;
        }

        /// <summary>
        /// Does nothing on a root node; otherwise it drops this node from its parent's children and
        /// has the builder rebuild the rows.
        /// </summary>
        void imgDelete_Click(object sender, ImageClickEventArgs e)
        {
            if (CurrentNode.ParentNode != null)
            {
                CurrentNode.ParentNode.ChildNodes.Remove(CurrentNode);
                Builder.PerformControls();
            }
        }

        /// <summary>
        /// Appends an empty Choose child, creating the child list on first use, then rebuilds so
        /// the new row appears.
        /// </summary>
        void imgAdd_Click(object sender, ImageClickEventArgs e)
        {
            FilterExpressionNode newNode = new FilterExpressionNode(FilterExpressionItem.chooseBlock);
            if (CurrentNode.ChildNodes == null)
                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
            CurrentNode.ChildNodes.Add(newNode);
            Builder.PerformControls();
        }

        private void ddFunctions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Replaces the method by the newly selected key, then rebuilds the rows.
            CurrentNode.Method = Builder.Provider.GetElementMethods(ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
            Builder.PerformControls();
        }

        private void ddAndOr_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The item values are FilterExpressionNodeType names, so parsing gives back AndBlock
            // or OrBlock.
            FilterExpressionNodeType nodeType = (FilterExpressionNodeType)Enum.Parse(typeof(FilterExpressionNodeType), ddAndOr.SelectedValue);
            CurrentNode.NodeType = nodeType;
            lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
        }

        /// <summary>
        /// Choosing And or Or turns the node into a block with an empty child list. Choosing a
        /// field copies its name, key, attributes, description and type from NewElementsCollection,
        /// and a key missing there throws ArgumentException. In every case the old condition and
        /// value are cleared before the builder rebuilds the rows.
        /// </summary>
        private void ddFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            FieldChanged = true;
            if (ddFields.SelectedValue == filterOrBlock)
            {
                CurrentNode.NodeType = FilterExpressionNodeType.OrBlock;
                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
            }
            else if (ddFields.SelectedValue == filterAndBlock)
            {
                CurrentNode.NodeType = FilterExpressionNodeType.AndBlock;
                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
            }
            else
            {
                foreach (ListItem i in ddFields.Items)
                {
                    // Only the item whose value equals SelectedValue is copied into the node.
                    if (i.Value == ddFields.SelectedValue)
                    {
                        CurrentNode.Name = i.Text;
                        CurrentNode.Key = i.Value;
                        FilterExpressionNode temp = NewElementsCollection.Find(i.Value);
                        if (temp != null)
                        {
                            CurrentNode.Attributes = temp.Attributes;
                            CurrentNode.Description = temp.Description;
                            CurrentNode.NodeType = temp.NodeType;
                            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                            {
                                // A MethodBlock starts with an empty child list for its
                                // parameters.
                                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
                            }
                        }
                        else
                            throw new ArgumentException(String.Format("No element with key: {0}", i.Value));
                    }
                }
                // Reloads the conditions for the new field so the label below shows that field's
                // first condition.
                if (ddFields.SelectedValue != chooseBlock)
                {
                    ddConditions.DataTextField = "Name";
                    ddConditions.DataValueField = "Key";
                    ddConditions.DataSource = Builder.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    ddConditions.DataBind();
                    ddConditions.Visible = true;
                }
            }
            // Passing true also clears Value, since a value entered for the previous field or
            // condition does not carry over.
            RemoveCondition(true);
            if (ddConditions.SelectedItem != null)
                lblConditions.InnerText = ddConditions.SelectedItem.Text;
            lblFields.InnerText = ddFields.SelectedItem.Text;
            // The builder's element list is cleared before the rebuild.
            Builder.ClearNewElementsCollection();
            Builder.PerformControls();
        }

        /// <summary>
        /// When the field changed in this postback the field handler has already reset the
        /// condition and rebuilt, so this handler only clears the flag. Otherwise it removes the
        /// old editor but keeps Value, adopts the selected condition, and adds a new editor with
        /// the same ID format.
        /// </summary>
        private void ddConditions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (FieldChanged)
            {
                FieldChanged = false;
            }
            else
            {
                bool ommit = false;
                RemoveCondition(ommit);
                foreach (ListItem i in ddConditions.Items)
                {
                    if (!i.Selected)
                        continue;
                    // When several conditions share the key, the last one wins.
                    foreach (ConditionElement condition in Builder.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue)))
                    {
                        if (condition.Key == i.Value)
                            CurrentNode.Condition = condition;
                    }
                    lblConditions.InnerText = ddConditions.SelectedItem.Text;
                }

                ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, Builder);
                ctrlCondition.ID = String.Format("{0}_condition_{1}", ID, CurrentNode.Condition.Type);
                ctrlCondition.Value = CurrentNode.Value;
                divMain.Controls.Add(ctrlCondition);
            }
        }

        /// <summary>
        /// Finds the editor by the ID format used in CreateChildControls, removes it if present and
        /// clears the node's condition; Value is cleared only when asked, since
        /// ddConditions_SelectedIndexChanged keeps it for the new editor.
        /// </summary>
        private void RemoveCondition(bool setValueToNull)
        {
            ConditionElement temp = CurrentNode.Condition;
            if (temp != null)
            {
                Control control = divMain.FindControl(String.Format("{0}_condition_{1}", ID, CurrentNode.Condition.Type));
                if (control != null)
                {
                    divMain.Controls.Remove(control);
                }
                CurrentNode.Condition = null;
            }
            if (setValueToNull)
                CurrentNode.Value = null;
        }
    }
}
