/*
 * Renders one node of a filter expression tree as a single row of controls. The row holds indent
 * images by depth, add and delete buttons, an And/Or selector for block nodes, and for element or
 * method nodes a field list, a function list, a condition list and value editors. The node lives
 * in ViewState as a FilterExpressionNode, while the owning builder supplies the provider of
 * methods and conditions and the shared list of selectable elements. OnLoad builds the row before
 * postback events run, handlers change CurrentNode and usually call Builder.PerformControls to
 * redraw, and OnPreRender copies editor values back into the node and sets client-side images and
 * show/hide scripts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Xsl;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Represents a single point in the constructed filter expression tree.
    /// The FilterExpressionItem is rendered as a single row in a stack in the FilterExpressionBuilder control.
    /// </summary>   
    public class FilterExpressionItem : CompositeDataBoundControl
    {
        #region Constants
        /// <summary>
        /// Keys of the three pseudo entries that CreateBlockNodes puts at the top of the field list
        /// of an unnamed node. ddFields_SelectedIndexChanged compares the selection with
        /// filterOrBlock and filterAndBlock to turn the node into a block. imgAdd_Click keys each
        /// new child with chooseBlock, which ApplyClientAppearance treats as an unfilled row whose
        /// field list opens at once.
        /// </summary>
        public const string filterOrBlock = ("CDCBED98-E548-4fe3-A5B0-59AD4F8FD5B8");
        public const string filterAndBlock = ("34792D28-2B1C-4519-892C-0E7386364142");
        public const string chooseBlock = ("F8BA7413-CB13-4077-B67A-F238BBFF3A02");

        /// <summary>
        /// Attribute set to "1" on every dropdown in ApplyClientAppearance and rendered into the
        /// HTML; nothing in this class reads it back.
        /// </summary>
        public const string changeVisibilityAttr = ("changeVisibility");
        #endregion

        #region Fields
        /// <summary>
        /// Container control that holds the filters constructed by users
        /// </summary>   
        private FilterExpressionBuilder _builder;
        #endregion
        #region Controls

        #region Buttons
        /// <summary>
        /// Button that adds a child node.
        /// </summary>
        protected ImageButton imgAdd;

        /// <summary>
        /// Button that deletes the item.
        /// </summary>
        protected ImageButton imgDelete;
        #endregion

        /// <summary>
        /// Corner image in front of the item
        /// </summary>
        protected Image imgCorner;

        /// <summary>
        /// Drop down list to choose an item
        /// </summary>
        protected DropDownList ddFields;

        /// <summary>
        /// Drop down list for the filter expression conditional operator
        /// </summary>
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


        #endregion

        #region Public Properties

        /// <summary>
        /// ViewState-backed add-mode flag; unset reads as false. When true the row gets one extra
        /// indent step and shows only the add button, with no And/Or selector and no field,
        /// function or condition controls.
        /// </summary>
        public bool AddElement
        {
            get
            {
                if (null == ViewState["_AddElement"])
                {
                    return (false);
                }
                else
                {
                    // The stored bool is read back through its string form, "True" or "False",
                    // parsed with the invariant culture.
                    return Convert.ToBoolean(ViewState["_AddElement"].ToString(), CultureInfo.InvariantCulture);
                }
            }
            set
            {
                ViewState["_AddElement"] = value;
            }
        }

        /// <summary>
        /// Reference to the container control that manages operations (add, delete and save) filters constructed by users
        /// </summary>
        private FilterExpressionBuilder Builder
        {
            get { return _builder; }
            set { _builder = value; }
        }

        /// <summary>
        /// String representaion for hash
        /// </summary>
        public string ExpressionPlace
        {
            // Context passed to every provider call for methods and conditions; it is an empty
            // string when never set.
            get
            {
                if (null == ViewState["ExpressionPlace"])
                    return (String.Empty);

                else
                    return ViewState["ExpressionPlace"].ToString();
            }
            set
            {
                ViewState["ExpressionPlace"] = value;
            }
        }

        /// <summary>
        /// flag indicate when field and condition dropdown list have flipped
        /// </summary>
        private bool FieldChanged
        {
            // Set by ddFields_SelectedIndexChanged so that a ddConditions change raised in the
            // same postback is skipped once; OnPreRender clears it before the next request.
            get
            {
                if (null == ViewState["_fieldChanged"])
                {
                    return (false);
                }
                else
                {
                    return Convert.ToBoolean(ViewState["_fieldChanged"].ToString(), CultureInfo.InvariantCulture);
                }
            }
            set
            {
                ViewState["_fieldChanged"] = value;
            }
        }

        /// <summary>
        /// Read-only property for accessing data on the current node of the expression tree on which the user-constructed filter operations are based. This access is required for rendering and maintaining state for the FilterExpressionItem.
        /// </summary>
        public FilterExpressionNode CurrentNode
        {
            // Throws rather than returning null. The constructor always stores a node, and the
            // node must be serializable because it is kept in ViewState.
            get
            {
                if (null == ViewState["_CurrentNode"])
                {
                    throw new ArgumentNullException("CurrentNode");
                }
                return (FilterExpressionNode)ViewState["_CurrentNode"];
            }
            set
            {
                ViewState["_CurrentNode"] = value;
            }
        }

        public FilterExpressionNodeCollection NewElementsCollection
        {
            get
            {
                // Forwards to the builder. ddFields_SelectedIndexChanged looks the chosen key up
                // here and then calls Builder.ClearNewElementsCollection.
                return Builder.NewElementsCollection;
            }
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Required default constructor. This constructor is called by the routine that controls the dynamic construction and persistence of the FilterExpressionItem control when the FilterExpressionBuilder control is being built.
        /// </summary>
        /// <param name="container">Filter Expression Builder parent control</param>
        public FilterExpressionItem(FilterExpressionBuilder container)
        {
            // The builder reference is a plain field, not ViewState, so it must be supplied again
            // each time the item is constructed.
            Builder = container;
            // A fresh node with a new GUID key means CurrentNode can be read before any other node
            // is assigned.
            CurrentNode = new FilterExpressionNode(Guid.NewGuid().ToString());
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Verifies whether the composite control requires data binding.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            EnableViewState = true;
            RequiresDataBinding = true;
            // Building the child controls during Load ensures the dropdowns and buttons, with
            // their handlers, exist before ASP.NET raises postback events, which come after Load.
            EnsureChildControls();
            EnsureDataBound();
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The flag only applies to the postback in which the field changed.
            FieldChanged = false;
            // Handlers run before PreRender, so the editors found here are the final ones for this
            // request. Copying their values into CurrentNode before ViewState is saved keeps the
            // user's condition value and method parameters across postbacks.
            if (ctrlCondition != null)
            {
                CurrentNode.Value = ctrlCondition.Value;
            }
            if (ctrlFuncParams != null)
            {
                CurrentNode.Method.Params = ctrlFuncParams.Value;
            }
            ApplyClientAppearance();
        }
        /// <summary>
        /// Every image is an embedded web resource of this assembly. The add and delete buttons
        /// swap between a light and a full image on mouse over and mouse out.
        /// </summary>
        private void ApplyClientAppearance()
        {
            // images
            imgAdd.ImageUrl = Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.addLight.png");
            imgDelete.ImageUrl = Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.deleteLightGray.png");
            imgDelete.Attributes.Add("onmouseover", String.Format("this.src = '{0}';", Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.delete.png")));
            imgDelete.Attributes.Add("onmouseout", String.Format("this.src = '{0}';", Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.deleteLightGray.png")));
            imgAdd.Attributes.Add("onmouseover", String.Format("this.src = '{0}'; ", Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.add.png")));
            imgAdd.Attributes.Add("onmouseout", String.Format("this.src = '{0}';", Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.addLight.png")));
            imgCorner.ImageUrl = Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.corner.gif");
            // Each dropdown is hidden and its label div shown inline. A click on the label shows
            // the element just before it, which works because CreateChildControls adds every
            // dropdown immediately before its own label.
            foreach (Control c in divMain.Controls)
            {
                // The indent images have IDs corner_0 to corner_n-1 and get the vertical line
                // image. imgCorner has no ID, so it is skipped here and keeps corner.gif.
                if (c is Image && c.ID != null && c.ID.StartsWith("corner"))
                {
                    ((Image)c).ImageUrl = Page.ClientScript.GetWebResourceUrl(GetType(), "Prirador.SharePoint.FilterExpression.Images.cornerv.gif");
                }

                if (c is DropDownList)
                {
                    ((DropDownList)c).Style.Add(HtmlTextWriterStyle.Display, "none");
                    ((DropDownList)c).CssClass = "dropLabelSize";
                    ((DropDownList)c).Attributes.Add(changeVisibilityAttr, "1");
                }
                // Labels of read-only nodes get no click script, so their dropdowns can never be
                // shown and the row cannot be edited in the browser.
                if (c is HtmlGenericControl && !this.CurrentNode.ReadOnly)
                {
                    // Makes a link for DropDownList
                    ((HtmlGenericControl)c).Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
                    ((HtmlGenericControl)c).TagName = "div";
                    ((HtmlGenericControl)c).Style.Add(HtmlTextWriterStyle.Display, "inline");

                }

            }
            // Check for filter block for replace filter 
            if (CurrentNode.Key == chooseBlock && ddFields != null)
            {
                // A node still keyed chooseBlock has no field chosen yet, so its list is shown
                // open instead of the label. ddFields is null for block rows and in add mode.
                ddFields.Style.Add(HtmlTextWriterStyle.Display, "inline");
                lblFields.Style.Add(HtmlTextWriterStyle.Display, "none");
            }

            // This overrides the visibility set in CreateChildControls, so a read-only node can
            // never be deleted from its row.
            if (this.CurrentNode.ReadOnly)
            {
                imgDelete.Visible = false;
            }
        }

        #endregion

        #region Composite Control Methods
        /// <summary>
        /// Rebuilt on every request. It returns 1, the number of rows created, which
        /// CompositeDataBoundControl keeps as its item count.
        /// </summary>
        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            divMain = new Panel();
            divMain.ID = "divMain";
            divMain.Style.Add(HtmlTextWriterStyle.Height, "20px");
            divMain.Style.Add(HtmlTextWriterStyle.WhiteSpace, "nowrap");

            // Indent depth is the number of ancestors plus one in add mode. For example, a
            // grandchild of the root gets corner_0 and corner_1, or three images when AddElement
            // is set.
            int countCorner = GetNestingLevel(CurrentNode);
            for (int i = 0; i < countCorner; i ++)
            {
                Image im = new Image();
                im.ID = String.Format("corner_{0}", i);
                divMain.Controls.Add(im);
            }
            // add corner
            imgCorner = new Image();
            divMain.Controls.Add(imgCorner);
            // add button
            imgAdd = new ImageButton();
            imgAdd.ID = "imgAdd";
            imgAdd.CausesValidation = false;
            divMain.Controls.Add(imgAdd);
            // delete button
            imgDelete = new ImageButton();
            imgDelete.ID = "imgDelete";
            imgDelete.CausesValidation = false;
            divMain.Controls.Add(imgDelete);
            // first state
            imgAdd.Visible = false;
            imgDelete.Visible = false;

            // A block node outside add mode gets an And/Or selector. Its item values are enum
            // names, so ddAndOr_SelectedIndexChanged can turn them back into a node type with
            // Enum.Parse.
            if (CurrentNode.NodeType != FilterExpressionNodeType.Element && !AddElement && CurrentNode.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                // add dropLabel dropLabelRed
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
                // Any type other than AndBlock selects "Or".
                if (CurrentNode.NodeType == FilterExpressionNodeType.AndBlock)
                {
                    ddAndOr.SelectedIndex = 0;
                }
                else
                {
                    ddAndOr.SelectedIndex = 1;
                }
                lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
                ddAndOr.SelectedIndexChanged += ddAndOr_SelectedIndexChanged;
                divMain.Controls.Add(ddAndOr);
                divMain.Controls.Add(lblAndOr);
                imgDelete.Visible = true;

            }
            else
            {
                // Outside add mode, a non-block row whose key equals the Guid.Empty string shows
                // fixed text "And" and neither button; other non-block rows get the delete button.
                if (CurrentNode.Key == Guid.Empty.ToString() && !AddElement)
                {
                    LiteralControl l = new LiteralControl();
                    l.Text = "And";
                    divMain.Controls.Add(l);
                }
                else if (AddElement)
                {
                    imgAdd.Visible = true;
                }
                else
                {
                    imgDelete.Visible = true;
                }
            }

            // functions
            ddFunctions = new DropDownList();
            ddFunctions.ID = "ddFunctions";
            // If control has ddFunctions value it is Method block
            ddFunctions.DataTextField = "Name";
            ddFunctions.DataValueField = "Key";
            ddFunctions.AutoPostBack = true;
            // The method list is bound for every row but is visible only for MethodBlock nodes;
            // items carry method keys as values.
            ddFunctions.DataSource = Builder.Provider.GetElementMethods(this.ExpressionPlace, CurrentNode);
            ddFunctions.Visible = CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock;
            ddFunctions.DataBind();
            // Matching is by key. If nothing matches, every item is unselected and the dropdown
            // falls back to its first item.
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

            // The label is created only for method blocks and is added to divMain further down
            // only outside add mode.
            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
            {
                lblFunctions = new HtmlGenericControl();
                lblFunctions.ID = "lblFunctions";
                lblFunctions.TagName = "div";
                lblFunctions.Visible = CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock; ;
                lblFunctions.Attributes.Add("class", "dropLabel dropLabelGreen");
                lblFunctions.InnerText = ddFunctions.SelectedItem.Text;
            }

            if (!AddElement)
            {
                // Field, condition and editor controls exist only for Element and MethodBlock
                // rows; block rows stop at the And/Or selector.
                if (CurrentNode.NodeType == FilterExpressionNodeType.Element || CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                {
                    ddFields = new DropDownList();
                    ddFields.ID = "ddFields";
                    lblFields = new HtmlGenericControl();
                    lblFields.ID = "lblFields";
                    lblFields.TagName = "div";
                    lblFields.Attributes.Add("class", "dropLabel dropLabelBlue");

                    FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();
                    // An unnamed node is unfilled, so its list starts with Choose, And and Or
                    // ahead of the builder's elements; picking And or Or turns the node into a
                    // block.
                    if (String.IsNullOrEmpty(this.CurrentNode.Name))
                    {
                        nodes.AddRange(CreateBlockNodes());
                    }
                    nodes.AddRange(NewElementsCollection);
                    ddFields.DataSource = nodes;
                    ddFields.DataTextField = "Name";
                    ddFields.DataValueField = "Key";
                    ddFields.CausesValidation = false;
                    ddFields.DataBind();
                    // Choose is shown in italics and And and Or in bold. The count check guards
                    // index 2, and it always passes for an unnamed node, which has three pseudo
                    // entries.
                    if (String.IsNullOrEmpty(this.CurrentNode.Name) && ddFields.Items.Count > 2)
                    {
                        //Changes font style to italic
                        ddFields.Items[0].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontStyle, "italic");
                        //Changes font weight to bold
                        ddFields.Items[1].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                        ddFields.Items[2].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                    }
                    // Selection is matched on display text, not key, and stops at the first match,
                    // so two elements with the same Name both select the first one. An unnamed
                    // node matches nothing and shows Choose.
                    ddFields.SelectedIndex = 0;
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
                    divMain.Controls.Add(ddFields);
                    divMain.Controls.Add(lblFields);
                    // If control has ddFunctions value it is Method block
                    if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock && !AddElement)
                    {
                        divMain.Controls.Add(ddFunctions);
                        divMain.Controls.Add(lblFunctions);
                    }

                    // add conditions
                    ddConditions = new DropDownList();
                    ddConditions.ID = "ddConditions";
                    ddConditions.CausesValidation = false;
                    lblConditions = new HtmlGenericControl();
                    lblConditions.ID = "lblConditions";
                    lblConditions.TagName = "div";
                    lblConditions.Attributes.Add("class", "dropLabel dropLabelGreen");

                    // Conditions come from the provider for the selected field key. The Choose
                    // pseudo entry is skipped, which leaves the condition list empty.
                    if (ddFields.SelectedValue != chooseBlock)
                    {
                        ConditionElementCollection conds = Builder.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                        ddConditions.DataSource = conds;
                        ddConditions.DataTextField = "Name";
                        ddConditions.DataValueField = "Key";
                        ddConditions.DataBind();
                    }

                    // An existing condition is reselected by key; if none matches, the list shows
                    // its first item.
                    if (CurrentNode.Condition != null)
                    {
                        this.ddConditions.SelectedIndex = 0;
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
                        // A node without a condition takes the condition that is selected by
                        // default, which is the first listed one. This lets the editor below be
                        // created even if the user never touches the list.
                        if (CurrentNode.Condition == null)
                        {
                            // Hotfix for condition Empty and Not Empty
                            foreach (ConditionElement e in Builder.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue)))
                            {
                                if (e.Key == ddConditions.SelectedValue)
                                {
                                    CurrentNode.Condition = e;
                                }
                            }
                            // End Hotfix
                        }
                    }
                    ddConditions.AutoPostBack = true;
                    // Visible = false keeps the condition list out of the rendered page entirely
                    // for an unnamed node, not just hidden by style.
                    ddConditions.Visible = !String.IsNullOrEmpty(CurrentNode.Name);

                    if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                    {
                        if (CurrentNode.Method == null)
                        {
                            // Without a stored method, the node takes the provider's entry for the
                            // function list's current value, which is its first item when nothing
                            // matched.
                            CurrentNode.Method = Builder.Provider.GetElementMethods(this.ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
                        }
                        // add FilterExpressionFunctionParams
                        ctrlFuncParams = new FilterExpressionFunctionParams(Builder, CurrentNode);
                        // The parameter editor starts from the node's stored parameters, and
                        // OnPreRender copies its value back.
                        ctrlFuncParams.ID = "ctrlFuncParams";
                        divMain.Controls.Add(ctrlFuncParams);
                        ctrlFuncParams.Value = CurrentNode.Method.Params;
                    }

                    divMain.Controls.Add(ddConditions);
                    divMain.Controls.Add(lblConditions);

                    if (CurrentNode.Condition != null)
                    {
                        // The editor ID joins this item's ID with the condition Type. For example,
                        // an item with ID row1 and a condition whose Type prints as Text gives
                        // row1_condition_Text, and RemoveConditionControl rebuilds the same string
                        // to find it.
                        ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, Builder);
                        ctrlCondition.Value = CurrentNode.Value;
                        ctrlCondition.ID = String.Format("{0}_condition_{1}", this.ID, CurrentNode.Condition.Type);
                        divMain.Controls.Add(ctrlCondition);
                    }



                    // Handlers are attached on every rebuild because the dropdowns are new
                    // instances each request.
                    ddFields.SelectedIndexChanged += ddFields_SelectedIndexChanged;
                    ddConditions.SelectedIndexChanged += ddConditions_SelectedIndexChanged;
                    ddFunctions.SelectedIndexChanged += ddFunctions_SelectedIndexChanged;

                }
            }
            //
            // Add the container control to the composite control collection.
            //
            Controls.Add(divMain);
            //
            // Initialize the buttons.
            //
            imgAdd.Click += new ImageClickEventHandler(imgAdd_Click);
            imgDelete.Click += new ImageClickEventHandler(imgDelete_Click);
            // A browser confirm dialog with the text "Delete" runs first; returning false cancels
            // the postback.
            imgDelete.Attributes.Add("onclick", String.Format("return confirm('{0}');", "Delete"));
            return (1);
        }

        /// <summary>
        /// Choose keeps the default Element type while And and Or carry block types; each pseudo
        /// entry is keyed by one of the class constants.
        /// </summary>
        private FilterExpressionNodeCollection CreateBlockNodes()
        {
            FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();
            FilterExpressionNode node = new FilterExpressionNode(chooseBlock);
            node.Name = "Choose";
            nodes.Add(node);

            node = new FilterExpressionNode(filterAndBlock);
            node.Name = "And";
            node.NodeType = FilterExpressionNodeType.AndBlock;
            nodes.Add(node);

            node = new FilterExpressionNode(filterOrBlock);
            node.Name = "Or";
            node.NodeType = FilterExpressionNodeType.OrBlock;
            nodes.Add(node);
            return nodes;
        }

        /// <summary>
        /// Walks ParentNode up to the root and counts the steps, so the root returns 0 outside add
        /// mode.
        /// </summary>
        private int GetNestingLevel(FilterExpressionNode node)
        {
            int count = 0;
            if (AddElement)
            {
                count++;
            }
            FilterExpressionNode n = node;
            while (n.ParentNode != null)
            {
                n = n.ParentNode;
                count++;
            }
            return count;
        }
        #endregion

        #region Event Handlers
        private void imgDelete_Click(object sender, ImageClickEventArgs e)
        {
            //
            // Remove the containing control from the parent control
            //
            if (CurrentNode.ParentNode != null)
            {
                // The root, which has no parent, is never removed; otherwise the node leaves its
                // parent's children and the builder redraws every row.
                CurrentNode.ParentNode.ChildNodes.Remove(CurrentNode);

                Builder.PerformControls();
            }
        }

        private void imgAdd_Click(object sender, ImageClickEventArgs e)
        {
            FilterExpressionNode node = new FilterExpressionNode(chooseBlock);
            // The new child is keyed chooseBlock, so its row opens with the field list visible; a
            // child collection is created if the node has none.
            if (CurrentNode.ChildNodes == null)
            {
                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
            }
            CurrentNode.ChildNodes.Add(node);
            // Redraw FilterExpressionBuilder 
            Builder.PerformControls();
        }
        private void ddFunctions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The provider's entry for the chosen key replaces the method, and the redraw
            // recreates the parameter editor for it.
            this.CurrentNode.Method = Builder.Provider.GetElementMethods(this.ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
            Builder.PerformControls();
            return;
        }
        private void ddAndOr_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the type changes: children are kept, the label updates at once and no redraw is
            // requested.
            FilterExpressionNodeType nodeTypeFilter = (FilterExpressionNodeType)Enum.Parse(typeof(FilterExpressionNodeType), ddAndOr.SelectedValue);
            CurrentNode.NodeType = nodeTypeFilter;
            lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
        }
        /// <summary>
        /// Choosing And or Or turns the node into that block with a new empty child list. Choosing
        /// an element copies its name, key, attributes, description and type from the builder's
        /// list and rebinds the conditions. In every case the old condition and value are cleared,
        /// and the builder's element list is cleared before a redraw.
        /// </summary>
        private void ddFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            //flag: field and condition dropdown list flipped
            FieldChanged = true;
            // Hack for AND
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
                // Items are matched by value, and an item key missing from the builder's element
                // list throws ArgumentException.
                foreach (ListItem li in ddFields.Items)
                {
                    if (li.Value == ddFields.SelectedValue)
                    {
                        CurrentNode.Name = li.Text;
                        CurrentNode.Key = li.Value;

                        // Load type of node
                        FilterExpressionNode node = this.NewElementsCollection.Find(li.Value);
                        if (node != null)
                        {
                            CurrentNode.Attributes = node.Attributes;
                            CurrentNode.Description = node.Description;
                            CurrentNode.NodeType = node.NodeType;
                            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                            {
                                // A method block gets a new empty child list through the
                                // ChildNodes setter, which reparents the items.
                                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
                            }
                        }
                        else
                        {
                            throw new ArgumentException(String.Format("No element with key: {0}", li.Value));
                        }
                    }
                }
                if (ddFields.SelectedValue != chooseBlock)
                {
                    ConditionElementCollection conds = Builder.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    ddConditions.DataTextField = "Name";
                    ddConditions.DataValueField = "Key";
                    ddConditions.DataSource = conds;
                    ddConditions.DataBind();
                    ddConditions.Visible = true;
                }
            }
            // Finds old and removes
            RemoveConditionControl();

            // RemoveConditionControl has already cleared the node's condition, so the label shows
            // the first condition of the rebound list.
            if (ddConditions.SelectedItem != null)
            {
                lblConditions.InnerText = ddConditions.SelectedItem.Text;
            }
            lblFields.InnerText = ddFields.SelectedItem.Text;
            Builder.ClearNewElementsCollection();
            // Redraw FilterExpressionBuilder 
            Builder.PerformControls();
        }
        /// <summary>
        /// On a postback where the field changed, this consumes the flag and does nothing else.
        /// Otherwise it replaces the condition editor with one for the newly selected condition,
        /// looked up from the provider by key.
        /// </summary>
        private void ddConditions_SelectedIndexChanged(object sender, EventArgs e)
        {
            //
            // If dropdownlists have flipped, then do nothing
            //
            if (!FieldChanged)
            {
                // Find old and Remove
                RemoveConditionControl();
                foreach (ListItem li in ddConditions.Items)
                {
                    if (li.Selected == true)
                    {

                        foreach (ConditionElement e1 in Builder.Provider.GetElementConditions(this.ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue)))
                        {
                            if (e1.Key == li.Value)
                            {
                                CurrentNode.Condition = e1;
                            }
                        }
                        lblConditions.InnerText = ddConditions.SelectedItem.Text;
                    }
                }
                // The editor starts from CurrentNode.Value, which RemoveConditionControl has just
                // cleared to null.
                ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, Builder);
                ctrlCondition.ID = String.Format("{0}_condition_{1}", this.ID, CurrentNode.Condition.Type);
                ctrlCondition.Value = CurrentNode.Value;
                divMain.Controls.Add(ctrlCondition);
            }
            else
            {
                FieldChanged = false;
            }
        }



        /// <summary>
        /// Finds the editor by its rebuilt ID and removes it, then clears the node's Value and
        /// Condition; a node with no condition is left untouched.
        /// </summary>
        void RemoveConditionControl()
        {
            if (CurrentNode.Condition != null)
            {
                Control ctrl = divMain.FindControl(String.Format("{0}_condition_{1}", this.ID, CurrentNode.Condition.Type));
                if (ctrl != null)
                {
                    divMain.Controls.Remove(ctrl);
                }
                // Set properties to Null
                CurrentNode.Value = null;
                CurrentNode.Condition = null;
            }
        }
        #endregion
    }
}
