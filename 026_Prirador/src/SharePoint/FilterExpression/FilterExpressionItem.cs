/*
 * Renders one row of a filter expression builder as a web control, bound to a FilterExpressionNode
 * that is kept in view state. CreateChildControls builds the row's parts from the node's type and
 * the AddElement flag. A group row gets an AND/OR selector, and a field or method row gets a field
 * dropdown, a function dropdown with a parameter editor, and a condition dropdown with a value
 * editor. Add and delete image buttons are added as well. Dropdown and button postbacks are
 * handled here, the choice is written back into the node, and most handlers then ask the owning
 * FilterExpressionBuilder to rebuild its rows through PerformControls. At render time OnPreRender
 * copies the editors' values into the node, and DoPreRender sets the image URLs and hides each
 * dropdown behind a clickable label for the client QueryBuilder script.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileCopyMove;
using Prirador.SharePoint.FileCopyMove.Helpers;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// A composite data-bound control whose CreateChildControls ignores its data source and reads
    /// everything from CurrentNode and the container's Provider.
    /// </summary>
    public class FilterExpressionItem : CompositeDataBoundControl
    {
        /// <summary>
        /// Renders the row as a div with the ClientID as id and the vsQueryItem class, instead of
        /// the control's default outer tag, so client script and styles can find each row.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "vsQueryItem");
            writer.RenderBeginTag("div");
        }

        #region properties

        /// <summary>
        /// The place the expression is used in; it is passed to the provider whenever methods or
        /// conditions are looked up for a field. Reads as an empty string when never set.
        /// </summary>
        public string ExpressionPlace
        {
            get
            {
                if (this.ViewState["ExpressionPlace"] == null)
                    return string.Empty;
                return this.ViewState["ExpressionPlace"].ToString();
            }
            set { this.ViewState["ExpressionPlace"] = value; }
        }

        /// <summary>
        /// True for the add placeholder row, which shows only the add button and is indented one
        /// level deeper by GetNodeLevel. Defaults to false when view state holds no value.
        /// </summary>
        public bool AddElement
        {
            get
            {
                if (ViewState["_AddElement"] == null)
                    return false;
                return Convert.ToBoolean(ViewState["_AddElement"].ToString());
            }
            set { ViewState["_AddElement"] = value; }
        }

        /// <summary>
        /// Set by the field dropdown handler so that a condition change event in the same postback
        /// is skipped, and cleared again in OnPreRender.
        /// </summary>
        private bool _fieldChanged
        {
            get
            {
                if (ViewState["_fieldChanged"] == null)
                    return false;
                return Convert.ToBoolean(ViewState["_fieldChanged"].ToString());
            }
            set { ViewState["_fieldChanged"] = value; }
        }

        /// <summary>
        /// The node this row edits. The getter throws when view state holds none, so the row works
        /// only after the constructor or a caller has set it. Being kept in view state, the node
        /// must be storable there to survive a postback.
        /// </summary>
        public FilterExpressionNode CurrentNode
        {
            get
            {
                if (ViewState["_CurrentNode"] == null)
                    throw new ArgumentNullException("CurrentNode");
                return (FilterExpressionNode)ViewState["_CurrentNode"];
            }
            set { ViewState["_CurrentNode"] = value; }
        }

        /// <summary>
        /// The fields offered in the field dropdown, as held by the owning container.
        /// </summary>
        public FilterExpressionNodeCollection NewElementsCollection
        {
            get
            {
                return _container.NewElementsCollection;
            }
        }

        #endregion

        #region Field

        /// <summary>
        /// The owning builder, which supplies the Provider, the new elements list and
        /// PerformControls.
        /// </summary>
        private FilterExpressionBuilder _container;
        protected ImageButton imgAdd;
        protected ImageButton imgDelete;
        protected Image imgCorner;
        /// <summary>
        /// Each dropdown has a matching label showing its selected text; DoPreRender hides the
        /// dropdown and wires the label's click to the client script.
        /// </summary>
        protected DropDownList ddFields;
        protected DropDownList ddConditions;
        protected DropDownList ddFunctions;
        protected HtmlGenericControl lblFields;
        protected HtmlGenericControl lblConditions;
        protected HtmlGenericControl lblFunctions;

        protected DropDownList ddAndOr;
        protected HtmlGenericControl lblAndOr;
        /// <summary>
        /// Value editor for the node's condition. It exists only when the node has a condition, and
        /// its ID format is what removeConditionCtrl relies on to find it again.
        /// </summary>
        protected FilterExpressionConditionalHandler ctrlCondition;
        protected FilterExpressionFunctionParams ctrlFuncParams;
        #endregion

        /// <summary>
        /// Fixed keys of the choose, AND and OR entries that GetBlockOptions puts at the top of the
        /// field list. Selected values are compared with them to tell these entries apart from real
        /// fields.
        /// </summary>
        public const string filterOrBlock = "CDCBED98-E548-4fe3-A5B0-59AD4F8FD5B8";
        public const string filterAndBlock = "34792D28-2B1C-4519-892C-0E7386364142";
        public const string chooseBlock = "F8BA7413-CB13-4077-B67A-F238BBFF3A02";
        /// <summary>
        /// Attribute set to "1" on every dropdown in DoPreRender, as a marker for client script.
        /// </summary>
        public const string changeVisibilityAttr = "changeVisibility";

        #region build-in methods

        /// <summary>
        /// A new row starts with a fresh node keyed by a new GUID; callers may replace it through
        /// CurrentNode.
        /// </summary>
        public FilterExpressionItem(FilterExpressionBuilder container)
        {
            _container = container;
            CurrentNode = new FilterExpressionNode(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// EnsureChildControls builds the controls, and setting RequiresDataBinding makes
        /// EnsureDataBound bind again, so CreateChildControls runs against the current CurrentNode
        /// on every load. Postback event handlers run after Load, so the controls they touch exist
        /// by then.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            this.EnableViewState = true;
            this.RequiresDataBinding = true;
            this.EnsureChildControls();
            this.EnsureDataBound();
        }

        /// <summary>
        /// Runs after the event handlers. Copying the editors' values into the node here means the
        /// node saved in view state holds what the user typed on the next postback.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (ctrlCondition != null)
                CurrentNode.Value = ctrlCondition.Value;
            if (ctrlFuncParams != null)
                CurrentNode.Method.Params = ctrlFuncParams.Value;
            _fieldChanged = false;
            DoPreRender();
        }

        #endregion

        /// <summary>
        /// Sets client-side looks only; it changes nothing in the node.
        /// </summary>
        private void DoPreRender()
        {
            // The images are embedded web resources of this assembly; the hover attributes swap
            // each button between its light and full image.
            imgAdd.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.addLight.png");
            imgDelete.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.deleteLightGray.png");
            imgDelete.Attributes.Add("onmouseover", string.Format("this.src = '{0}';", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.delete.png")));
            imgDelete.Attributes.Add("onmouseout", string.Format("this.src = '{0}';", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.deleteLightGray.png")));
            imgAdd.Attributes.Add("onmouseover", string.Format("this.src = '{0}'; ", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.add.png")));
            imgAdd.Attributes.Add("onmouseout", string.Format("this.src = '{0}';", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.addLight.png")));
            imgCorner.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.corner.gif");
            // Walks only direct children. Indent images with IDs starting "corner" get the
            // vertical image, and every dropdown gets the vsDropdown class, is hidden and marked.
            // Labels get the click handler and a div tag unless the node is read-only.
            foreach (Control c in Controls)
            {
                if (c is Image && c.ID != null && c.ID.StartsWith("corner"))
                    ((Image)c).ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileCopyMove.FilterExpression.Images.cornerv.gif");
                if (c is DropDownList)
                {
                    ((DropDownList)c).AddClass("vsDropdown");
                    ((DropDownList)c).Hide();
                    ((DropDownList)c).Attributes.Add(changeVisibilityAttr, "1");
                }
                if ((c is HtmlGenericControl) && !CurrentNode.ReadOnly)
                {
                    ((HtmlGenericControl)c).Attributes.Add("onclick", "Prirador.CopyMove.QueryBuilder.onCondClick(this)");
                    ((HtmlGenericControl)c).TagName = "div";
                }
            }

            // A read-only node loses its delete button even when CreateChildControls made it
            // visible.
            if (CurrentNode.ReadOnly)
            {
                imgDelete.Visible = false;
            }
        }

        #region Create controls

        /// <summary>
        /// Builds the row's controls from CurrentNode; dataSource and dataBinding are not used. The
        /// returned 1 is the item count the base class keeps.
        /// </summary>
        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            // One indent image per level. For example, an add row under a node with two ancestors
            // has level 3 and gets corner_0, corner_1 and corner_2.
            for (int level = GetNodeLevel(CurrentNode), i = 0; i < level; i++)
            {
                Image ci = new Image();
                ci.ID = string.Format("corner_{0}", i);
                Controls.Add(ci);
            }
            // Has no ID, so the "corner" check in DoPreRender leaves it with the corner image.
            imgCorner = new Image();
            Controls.Add(imgCorner);

            imgAdd = new ImageButton();
            imgAdd.ID = "imgAdd";
            imgAdd.CausesValidation = false;
            Controls.Add(imgAdd);

            imgDelete = new ImageButton();
            imgDelete.ID = "imgDelete";
            imgDelete.CausesValidation = false;
            Controls.Add(imgDelete);

            // Both buttons start hidden; the branches below show at most one of them.
            imgAdd.Visible = false;
            imgDelete.Visible = false;

            // Any node type other than SimpleBlock or MethodBlock, outside add mode, is treated as
            // a group and gets the AND/OR selector plus the delete button.
            if (CurrentNode.NodeType != FilterExpressionNodeType.SimpleBlock && !AddElement &&
                CurrentNode.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                ddAndOr = new DropDownList();
                ddAndOr.ID = "ddAndOr";
                ddAndOr.AutoPostBack = true;
                ddAndOr.CausesValidation = false;

                lblAndOr = new HtmlGenericControl();
                lblAndOr.ID = "lblAndOr";
                lblAndOr.TagName = "div";
                lblAndOr.Attributes.Add("class", "dropLabel vsRed");

                ddAndOr.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_builder_and"), FilterExpressionNodeType.AndBlock.ToString()));
                ddAndOr.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_builder_or"), FilterExpressionNodeType.OrBlock.ToString()));
                ddAndOr.DataBind();
                // AndBlock selects index 0; every other type shows as OR.
                if (CurrentNode.NodeType == FilterExpressionNodeType.AndBlock)
                    ddAndOr.SelectedIndex = 0;
                else
                    ddAndOr.SelectedIndex = 1;
                lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
                lblAndOr.Attributes.Add("onclick", "Prirador.CopyMove.QueryBuilder.onCondClick(this)");

                // This handler only changes the node type and label, with no rebuild, since the
                // group's children stay valid.
                ddAndOr.SelectedIndexChanged += ddAndOr_SelectedIndexChanged;

                Controls.Add(ddAndOr);
                Controls.Add(lblAndOr);
                imgDelete.Visible = true;
            }
            else
            {
                // A node keyed with Guid.Empty, outside add mode, shows just the localized AND
                // text and neither button. Otherwise the placeholder shows add and any other row
                // shows delete.
                if (CurrentNode.Key == Guid.Empty.ToString() && !AddElement)
                {
                    LiteralControl l = new LiteralControl(ResourceHelper.GetLocalizedString("Caml_builder_and"));
                    Controls.Add(l);
                }
                else
                {
                    if (AddElement)
                        imgAdd.Visible = true;
                    else
                        imgDelete.Visible = true;
                }
            }

            #region functions

            // The function list is bound for every row, but it is shown and added to the controls
            // only for method nodes.
            ddFunctions = new DropDownList();
            ddFunctions.ID = "ddFunctions";
            ddFunctions.DataTextField = "Name";
            ddFunctions.DataValueField = "Key";
            ddFunctions.AutoPostBack = true;
            ddFunctions.DataSource = _container.Provider.GetElementMethods(ExpressionPlace, CurrentNode);
            ddFunctions.Visible = CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock;
            ddFunctions.DataBind();
            // Marks the function whose key matches the node's method and clears every other item.
            if (CurrentNode.Method != null)
            {
                foreach (ListItem li in ddFunctions.Items)
                {
                    li.Selected = false;
                    if (li.Value == CurrentNode.Method.Key)
                    {
                        li.Selected = true;
                    }
                }
            }

            // The label text comes from the selected function, so method nodes expect the provider
            // to return at least one method.
            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
            {
                lblFunctions = new HtmlGenericControl();
                lblFunctions.ID = "lblFunctions";
                lblFunctions.TagName = "div";
                lblFunctions.Visible = CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock;
                lblFunctions.Attributes.Add("class", "dropLabel vsGreen");
                lblFunctions.InnerText = ddFunctions.SelectedItem.Text;
            }


            #endregion

            // The field, function and condition section exists only for simple or method rows
            // outside add mode.
            if (!AddElement && (CurrentNode.NodeType == FilterExpressionNodeType.SimpleBlock || CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock))
            {
                ddFields = new DropDownList();
                ddFields.ID = "ddFields";

                lblFields = new HtmlGenericControl();
                lblFields.ID = "lblFields";
                lblFields.TagName = "div";
                lblFields.Attributes.Add("class", "dropLabel vsBlue");
                // A row with no name yet lists the choose, AND and OR entries before the fields,
                // so a new row can become a group; named rows list only fields.
                FilterExpressionNodeCollection dsList = new FilterExpressionNodeCollection();
                if (string.IsNullOrEmpty(CurrentNode.Name))
                    dsList.AddRange(GetBlockOptions());
                dsList.AddRange(_container.NewElementsCollection);
                ddFields.DataSource = dsList;
                ddFields.DataTextField = "Name";
                ddFields.DataValueField = "Key";
                ddFields.CausesValidation = false;
                ddFields.DataBind();
                // Set style for group items
                if (string.IsNullOrEmpty(CurrentNode.Name) && ddFields.Items.Count > 2)
                {
                    // These three items exist only when the block options were added: the choose
                    // entry is shown in italic, and the AND and OR entries in bold.
                    ddFields.Items[0].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontStyle, "italic");
                    ddFields.Items[1].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                    ddFields.Items[2].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                }
                ddFields.SelectedIndex = 0;
                // Matches on display text against the node's Name, not on key, and the first match
                // wins; two fields with the same name resolve to the first.
                foreach (ListItem li in ddFields.Items)
                {
                    li.Selected = false;
                    if (li.Text == CurrentNode.Name)
                    {
                        li.Selected = true;
                        break;
                    }
                }
                lblFields.InnerText = ddFields.SelectedItem.Text;
                ddFields.AutoPostBack = true;
                Controls.Add(ddFields);
                Controls.Add(lblFields);

                if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock && !AddElement)
                {
                    Controls.Add(ddFunctions);
                    Controls.Add(lblFunctions);
                }

                ddConditions = new DropDownList();
                ddConditions.ID = "ddConditions";
                ddConditions.CausesValidation = false;

                lblConditions = new HtmlGenericControl();
                lblConditions.ID = "lblConditions";
                lblConditions.TagName = "div";
                lblConditions.Attributes.Add("class", "dropLabel vsGreen");

                // For the choose entry no conditions are loaded, so the condition list stays empty
                // and no value editor appears.
                if (ddFields.SelectedValue != chooseBlock)
                {
                    ddConditions.DataSource = _container.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    ddConditions.DataTextField = "Name";
                    ddConditions.DataValueField = "Key";
                    ddConditions.DataBind();
                }
                // Restores the stored condition by key, clearing every other item.
                if (CurrentNode.Condition != null)
                {
                    ddConditions.SelectedIndex = 0;
                    foreach (ListItem li in ddConditions.Items)
                    {
                        li.Selected = false;
                        if (li.Value == CurrentNode.Condition.Key)
                        {
                            li.Selected = true;
                        }
                    }
                }

                if (ddConditions.SelectedItem != null)
                {
                    lblConditions.InnerText = ddConditions.SelectedItem.Text;

                    // A node without a condition takes the provider's condition that matches the
                    // dropdown's default selection, so a value editor appears at once.
                    if (CurrentNode.Condition == null)
                    {
                        foreach (ConditionElement condition in _container.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue)))
                        {
                            if (condition.Key == ddConditions.SelectedValue)
                            {
                                CurrentNode.Condition = condition;
                            }
                        }
                    }
                }
                ddConditions.AutoPostBack = true;
                // The condition dropdown is shown only once the node has a field name.
                ddConditions.Visible = !string.IsNullOrEmpty(CurrentNode.Name);


                // A method node with no method takes the provider's entry for the selected
                // function. The parameter editor is added to the controls before its Value is set
                // from the node's stored parameters.
                if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                {
                    if (CurrentNode.Method == null)
                        CurrentNode.Method = _container.Provider.GetElementMethods(this.ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
                    ctrlFuncParams = new FilterExpressionFunctionParams(_container, CurrentNode);
                    ctrlFuncParams.ID = "ctrlFuncParams";
                    this.Controls.Add(ctrlFuncParams);
                    ctrlFuncParams.Value = CurrentNode.Method.Params;
                }
                Controls.Add(ddConditions);
                Controls.Add(lblConditions);
                // The editor ID joins the item ID and condition type; for example, an item "q1"
                // with a condition of type "Text" gets "q1_condition_Text", the same format
                // removeConditionCtrl searches for.
                if (CurrentNode.Condition != null)
                {
                    ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, _container);
                    ctrlCondition.Value = CurrentNode.Value;
                    ctrlCondition.ID = String.Format("{0}_condition_{1}", ID, CurrentNode.Condition.Type);
                    Controls.Add(ctrlCondition);
                }
                // Handlers are attached to the newly created dropdowns, so each instance has them
                // once per build.
                ddFields.SelectedIndexChanged += ddFields_SelectedIndexChanged;
                ddConditions.SelectedIndexChanged += ddConditions_SelectedIndexChanged;
                ddFunctions.SelectedIndexChanged += ddFunctions_SelectedIndexChanged;
            }

            imgAdd.Click += imgAdd_Click;
            imgDelete.Click += imgDelete_Click;
            // The browser asks for confirmation with the fixed text "Delete"; cancelling stops the
            // postback.
            imgDelete.Attributes.Add("onclick", string.Format("return confirm('{0}');", "Delete"));
            return 1;
        }

        /// <summary>
        /// Builds the three pseudo-nodes keyed by the constants; the choose entry keeps its default
        /// node type.
        /// </summary>
        private FilterExpressionNodeCollection GetBlockOptions()
        {
            FilterExpressionNodeCollection dsList = new FilterExpressionNodeCollection();
            FilterExpressionNode homoda = new FilterExpressionNode(chooseBlock);
            homoda.Name = ResourceHelper.GetLocalizedString("Caml_builder_choose");
            dsList.Add(homoda);
            homoda = new FilterExpressionNode(filterAndBlock);
            homoda.Name = ResourceHelper.GetLocalizedString("Caml_builder_and");
            homoda.NodeType = FilterExpressionNodeType.AndBlock;
            dsList.Add(homoda);
            homoda = new FilterExpressionNode(filterOrBlock);
            homoda.Name = ResourceHelper.GetLocalizedString("Caml_builder_or");
            homoda.NodeType = FilterExpressionNodeType.OrBlock;
            dsList.Add(homoda);
            return dsList;
        }

        #endregion

        #region useful methods

        /// <summary>
        /// Counts the node's ancestors, plus one in add mode. A root gives 0, and a grandchild
        /// gives 2, or 3 in add mode.
        /// </summary>
        private int GetNodeLevel(FilterExpressionNode node)
        {
            int i = 0;
            if (AddElement) i++;
            var temp = node;
            while (temp.ParentNode != null)
            {
                temp = temp.ParentNode;
                i++;
            }
            return i;
        }

        #endregion

        #region event handling

        /// <summary>
        /// A node without a parent is left alone; otherwise it is detached from its parent and the
        /// container rebuilds every row.
        /// </summary>
        private void imgDelete_Click(object sender, ImageClickEventArgs e)
        {
            if (CurrentNode.ParentNode != null)
            {
                CurrentNode.ParentNode.ChildNodes.Remove(CurrentNode);
                _container.PerformControls();
            }
        }

        /// <summary>
        /// Appends a child keyed by chooseBlock, creating the child list when it is null, so the
        /// rebuilt tree shows a new row waiting for a choice.
        /// </summary>
        private void imgAdd_Click(object sender, ImageClickEventArgs e)
        {
            FilterExpressionNode homoda = new FilterExpressionNode(FilterExpressionItem.chooseBlock);
            if (CurrentNode.ChildNodes == null)
                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
            CurrentNode.ChildNodes.Add(homoda);
            _container.PerformControls();
        }

        /// <summary>
        /// Replaces the node's method with the provider's entry for the selected key, then rebuilds
        /// so the parameter editor matches the new method.
        /// </summary>
        private void ddFunctions_SelectedIndexChanged(object sender, EventArgs e)
        {
            CurrentNode.Method = _container.Provider.GetElementMethods(this.ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
            _container.PerformControls();
        }

        /// <summary>
        /// The item values are enum names, so parsing them gives back the AndBlock or OrBlock type.
        /// </summary>
        private void ddAndOr_SelectedIndexChanged(object sender, EventArgs e)
        {
            FilterExpressionNodeType type = (FilterExpressionNodeType)Enum.Parse(typeof(FilterExpressionNodeType), ddAndOr.SelectedValue);
            CurrentNode.NodeType = type;
            lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
        }

        /// <summary>
        /// Applies a field choice to the node, resets its condition and rebuilds all rows.
        /// </summary>
        private void ddFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Lets the condition handler skip a change raised in the same postback, since the
            // condition is reset here anyway.
            _fieldChanged = true;
            // Choosing AND or OR turns the node into an empty group of that type.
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
                // For a field entry, the node takes its name and key from the item, and its
                // attributes, description and type from the matching entry in
                // NewElementsCollection; a key missing from that collection throws
                // ArgumentException. A method node also gets an empty child list.
                foreach (ListItem li in ddFields.Items)
                {
                    if (li.Value == ddFields.SelectedValue)
                    {
                        CurrentNode.Name = li.Text;
                        CurrentNode.Key = li.Value;
                        FilterExpressionNode newNode = NewElementsCollection.Find(li.Value);
                        if (newNode != null)
                        {
                            CurrentNode.Attributes = newNode.Attributes;
                            CurrentNode.Description = newNode.Description;
                            CurrentNode.NodeType = newNode.NodeType;
                            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
                        }
                        else
                            throw new ArgumentException(string.Format("No element with key: {0}", li.Value));
                    }
                }
                // Reloads the conditions for the newly chosen field and shows the list.
                if (ddFields.SelectedValue != chooseBlock)
                {
                    ddConditions.DataTextField = "Name";
                    ddConditions.DataValueField = "Key";
                    ddConditions.DataSource = _container.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    ddConditions.DataBind();
                    ddConditions.Visible = true;
                }
            }

            // The old condition and value belong to the previous field, so both are dropped with
            // their editor.
            removeConditionCtrl();
            if (ddConditions.SelectedItem != null)
            {
                lblConditions.InnerText = ddConditions.SelectedItem.Text;
            }
            lblFields.InnerText = ddFields.SelectedItem.Text;
            // The container's new elements list is cleared before the rebuild.
            _container.ClearNewElementsCollection();
            _container.PerformControls();
        }

        /// <summary>
        /// Applies a condition choice, unless the field changed in the same postback, in which case
        /// only the flag is reset.
        /// </summary>
        private void ddConditions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_fieldChanged)
            {
                _fieldChanged = false;
            }
            else
            {
                removeConditionCtrl();
                // Finds the selected item, takes the provider's condition with the same key for
                // the node, and updates the label.
                foreach (ListItem li in ddConditions.Items)
                {
                    if (li.Selected)
                    {
                        foreach (ConditionElement condition in _container.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue)))
                            if (condition.Key == li.Value)
                                CurrentNode.Condition = condition;
                        lblConditions.InnerText = ddConditions.SelectedItem.Text;
                    }
                }
                // When a condition was already set, removeConditionCtrl cleared the node's value,
                // so the new editor starts empty.
                ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, _container);
                ctrlCondition.ID = String.Format("{0}_condition_{1}", ID, CurrentNode.Condition.Type);
                ctrlCondition.Value = CurrentNode.Value;
                Controls.Add(ctrlCondition);
            }

        }
        #endregion
        /// <summary>
        /// Finds the value editor by its ID format, removes it from the controls, and clears the
        /// node's value and condition; it does nothing when the node has no condition.
        /// </summary>
        private void removeConditionCtrl()
        {
            if (this.CurrentNode.Condition != null)
            {
                Control ctrlCond = FindControl(String.Format("{0}_condition_{1}", this.ID, this.CurrentNode.Condition.Type));
                if (ctrlCond != null)
                {
                    this.Controls.Remove(ctrlCond);
                }
                CurrentNode.Value = null;
                this.CurrentNode.Condition = null;
            }
        }
    }
}
