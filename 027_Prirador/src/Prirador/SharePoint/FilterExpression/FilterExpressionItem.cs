/*
 * Server control that edits one node of a filter expression tree. The node is kept in ViewState as
 * CurrentNode. CreateChildControls builds a row for that node: indentation images, add and delete
 * buttons, and, depending on the node type, an And/Or dropdown or field, function and condition
 * dropdowns. Each dropdown is paired with a text label. Lists come from the builder's Provider and
 * its NewElementsCollection. The change and click handlers edit CurrentNode and then call the
 * builder's PerformControls. OnPreRender copies the condition and parameter values back into the
 * node and applies images and client-side show/hide scripts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using Microsoft.SharePoint;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.ComponentModel.Design;
using System.Web;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionItem : System.Web.UI.WebControls.CompositeDataBoundControl
    {
        /// <summary>
        /// When true the item is an "add" row: it shows only the add button, gets one extra
        /// indentation level, and builds no field, condition or function controls. Defaults to
        /// false when unset.
        /// </summary>
        public bool AddElement
        {
            get
            {
                if (ViewState["_AddElement"] == null) return false;
                return Convert.ToBoolean(ViewState["_AddElement"].ToString(), CultureInfo.InvariantCulture);
            }
            set { ViewState["_AddElement"] = value; }
        }
        /// <summary>
        /// The builder is held in a plain field, not in ViewState, so it must be passed to the
        /// constructor every time the control is created.
        /// </summary>
        FilterExpressionBuilder _Provider;
        private FilterExpressionBuilder Provider
        {
            get { return _Provider; }
            set { _Provider = value; }
        }

        /// <summary>
        /// Passed to the provider's GetElementMethods and GetElementConditions to choose which
        /// methods and conditions are offered. It is empty when never set.
        /// </summary>
        public string ExpressionPlace
        {
            get
            {
                if (this.ViewState["ExpressionPlace"] == null)
                {
                    return string.Empty;
                }
                return this.ViewState["ExpressionPlace"].ToString();
            }
            set
            {
                this.ViewState["ExpressionPlace"] = value;
            }
        }
        /// <summary>
        /// Set by the field change handler so that a condition change in the same postback does not
        /// build a second condition control. It is cleared again by the condition handler and in
        /// OnPreRender.
        /// </summary>
        private bool _fieldChanged
        {
            get
            {
            if (ViewState["_fieldChanged"] == null) return false;
                return Convert.ToBoolean(ViewState["_fieldChanged"].ToString(), CultureInfo.InvariantCulture);
            }
            set { ViewState["_fieldChanged"] = value; }
        }
        /// <summary>
        /// Throws when unset. The constructor always assigns a fresh node keyed by a new GUID, and
        /// the stored node travels with view state across postbacks.
        /// </summary>
        public FilterExpressionNode CurrentNode
        {
            get
            {
                if (this.ViewState["_CurrentNode"] == null)
                {
                    throw new ArgumentNullException("CurrentNode");
                }
                return (FilterExpressionNode)this.ViewState["_CurrentNode"];
            }
            set { this.ViewState["_CurrentNode"] = value; }
        }
        /// <summary>
        /// Keys of the pseudo-entries "Or", "And" and "Choose" that GetFilterOptions puts at the
        /// top of the field list. The handlers compare ddFields.SelectedValue against them.
        /// </summary>
        public const string filterOrBlock = "CDCBED98-E548-4fe3-A5B0-59AD4F8FD5B8";
        public const string filterAndBlock = "34792D28-2B1C-4519-892C-0E7386364142";
        public const string chooseBlock = "F8BA7413-CB13-4077-B67A-F238BBFF3A02";
        /// <summary>
        /// Set to "1" by RenderStyle on every dropdown inside divMain.
        /// </summary>
        public const string changeVisibilityAttr = "changeVisibility";
        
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
        /// Element nodes offered in the field list after the pseudo-entries. The field handler also
        /// searches this collection to copy a chosen element's metadata.
        /// </summary>
        public FilterExpressionNodeCollection NewElementsCollection
        {
            get
            {
                return Provider.NewElementsCollection;
            }
        }
        public FilterExpressionItem(FilterExpressionBuilder provider)
        {
            this.Provider = provider;
            CurrentNode = new FilterExpressionNode(Guid.NewGuid().ToString());
        }
        /// <summary>
        /// Forces a rebind on every load, so CreateChildControls(dataSource, dataBinding) rebuilds
        /// the row from the current CurrentNode.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            EnableViewState = true;
            RequiresDataBinding = true;
            EnsureChildControls();
            EnsureDataBound();
        }
        /// <summary>
        /// Runs after the postback event handlers, so the values the user typed into the condition
        /// and parameter controls are stored in the node before view state is saved.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (ctrlCondition != null)
            {
                CurrentNode.Value = ctrlCondition.Value;
            }
            if (ctrlFuncParams != null)
            {
                CurrentNode.Method.Params = ctrlFuncParams.Value;
            }
            // The flag only applies to the postback in which the field changed.
            _fieldChanged = false;
            RenderStyle();
        }
        /// <summary>
        /// Resolves every image from embedded web resources and swaps light and dark versions on
        /// hover. Each dropdown in divMain is hidden, and the label added right after it is shown.
        /// Clicking a label shows its previousSibling, so each dropdown must be added immediately
        /// before its label.
        /// </summary>
        private void RenderStyle()
        {
            imgAdd.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.addLight.png");
            imgDelete.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.deleteLightGray.png");

            imgDelete.Attributes.Add("onmouseover", string.Format("this.src = '{0}';", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.delete.png")));
            imgDelete.Attributes.Add("onmouseout", string.Format("this.src = '{0}';", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.deleteLightGray.png")));

            imgAdd.Attributes.Add("onmouseover", string.Format("this.src = '{0}'; ", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.add.png")));
            imgAdd.Attributes.Add("onmouseout", string.Format("this.src = '{0}';", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.addLight.png")));
            imgCorner.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.corner.gif");

            foreach (System.Web.UI.Control ctrl in divMain.Controls)
            {
                // Only the indentation images created with IDs "corner_0", "corner_1" and so on
                // get the vertical image. imgCorner has no ID and keeps corner.gif.
                if (ctrl is Image && ctrl.ID != null && ctrl.ID.StartsWith("corner"))
                {
                    ((Image)ctrl).ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FileDeleter.FilterExpression.Images.cornerv.gif");
                }
                if (ctrl is DropDownList)
                {
                    ((DropDownList)ctrl).Style.Add(HtmlTextWriterStyle.Display, "none");
                    ((DropDownList)ctrl).CssClass = "dropLabelSize";
                    ((DropDownList)ctrl).Attributes.Add(changeVisibilityAttr, "1");
                }
                // Read-only nodes get no click-to-edit script, so their labels cannot reveal the
                // dropdowns.
                if (ctrl is HtmlGenericControl && !CurrentNode.ReadOnly)
                {
                    ((HtmlGenericControl)ctrl).Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
                    ((HtmlGenericControl)ctrl).TagName = "div";
                    ((HtmlGenericControl)ctrl).Style.Add(HtmlTextWriterStyle.Display, "inline");
                }

            }
            // A node still keyed as "Choose" shows its field dropdown straight away, overriding
            // the hiding done in the loop above.
            if (CurrentNode.Key == chooseBlock)
            {
                if (ddFields != null)
                {
                    ddFields.Style.Add(HtmlTextWriterStyle.Display, "inline");
                    lblFields.Style.Add(HtmlTextWriterStyle.Display, "none");
                }
            }
            if(CurrentNode.ReadOnly)
            {
                imgDelete.Visible = false;
            }
        }

        /// <summary>
        /// Ignores dataSource and builds the whole row from CurrentNode and AddElement. It returns
        /// 1 as the count of created items.
        /// </summary>
        protected override int CreateChildControls(System.Collections.IEnumerable dataSource, bool dataBinding)
        {
            // Main container for condition control
            // Divs, images
            divMain = new Panel();
            divMain.ID = "divMain";
            divMain.Style.Add(HtmlTextWriterStyle.Height, "20px");

            // One indentation image per ancestor, plus one for an add row. Example: a node with a
            // parent and a grandparent gets 2 images, and an add row under that node gets 3.
            int cornerCount = CalculateLevel(CurrentNode);
            for (int i = 0; i < cornerCount; i++)
            {
                Image img = new Image();
                img.ID = string.Format("corner_{0}", i);
                divMain.Controls.Add(img);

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


            // Both buttons start hidden, and the branches below make at most one of them visible.
            imgAdd.Visible = false;
            imgDelete.Visible = false;

            // Any node type other than Normal or MethodBlock, except on an add row, is treated as
            // a logical block and shows the And/Or selector plus a delete button.
            if (CurrentNode.NodeType != FilterExpressionNodeType.Normal && !AddElement && CurrentNode.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                ddAndOr = new DropDownList();
                ddAndOr.ID = "ddAndOr";
                ddAndOr.AutoPostBack = true;
                ddAndOr.CausesValidation = false;

                lblAndOr = new HtmlGenericControl();
                lblAndOr.ID = "lblAndOr";
                lblAndOr.TagName = "div";
                lblAndOr.Attributes.Add("class", "dropLabel dropLabelRed");

                // The item values are enum names, so ddAndOr_SelectedIndexChanged can turn them
                // back into the node type with Enum.Parse.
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
                ddAndOr.SelectedIndexChanged += new EventHandler(ddAndOr_SelectedIndexChanged);
                divMain.Controls.Add(ddAndOr);
                divMain.Controls.Add(lblAndOr);
                imgDelete.Visible = true;
            }
            else
            {
                // A node keyed by the empty GUID string shows a fixed "And" text and neither
                // button.
                if (CurrentNode.Key == Guid.Empty.ToString() && !AddElement)
                {
                    LiteralControl ltrControl = new LiteralControl();
                    ltrControl.Text = "And";
                    divMain.Controls.Add(ltrControl);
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
            // function dropdownlist
            ddFunctions = new DropDownList();
            ddFunctions.ID = "ddFunctions";
            ddFunctions.DataTextField = "Name";
            ddFunctions.DataValueField = "Key";
            ddFunctions.AutoPostBack = true;
            ddFunctions.DataSource = this.Provider.Provider.GetElementMethods(ExpressionPlace, CurrentNode);
            ddFunctions.Visible = (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock);
            ddFunctions.DataBind();
            // Preselects the function whose key matches the node's stored method.
            if (CurrentNode.Method != null)
            {
                foreach (ListItem item in ddFunctions.Items)
                {
                    item.Selected = false;
                    if (item.Value == CurrentNode.Method.Key)
                    {
                        item.Selected = true;
                    }
                }
            }
            // function label
            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
            {
                lblFunctions = new HtmlGenericControl();
                lblFunctions.ID = "lblFunctions";
                lblFunctions.TagName = "div";
                lblFunctions.Visible = (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock);
                lblFunctions.Attributes.Add("class", "dropLabel dropLabelGreen");
                // If no item matched, DropDownList reports its first item as selected, so the
                // label shows the first function.
                lblFunctions.InnerText = ddFunctions.SelectedItem.Text;
            }
            // Add rows stop here, with only the indentation images and the add button.
            if (!AddElement)
            {

                // fields
                if (CurrentNode.NodeType == FilterExpressionNodeType.Normal || CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                {
                    ddFields = new DropDownList();
                    ddFields.ID = "ddFields";


                    lblFields = new HtmlGenericControl();
                    lblFields.ID = "lblFields";
                    lblFields.TagName = "div";
                    lblFields.Attributes.Add("class", "dropLabel dropLabelBlue");

                    FilterExpressionNodeCollection coll = new FilterExpressionNodeCollection();
                    // A node with no Name has not picked a field yet, so the Choose, And and Or
                    // pseudo-entries come before the real elements.
                    if (string.IsNullOrEmpty(CurrentNode.Name))
                    {

                        coll.AddRange(GetFilterOptions());
                    }
                    coll.AddRange(NewElementsCollection);
                    ddFields.DataSource = coll;
                    ddFields.DataTextField = "Name";
                    ddFields.DataValueField = "Key";
                    ddFields.CausesValidation = false;
                    ddFields.DataBind();
                    if (string.IsNullOrEmpty(CurrentNode.Name))
                    {
                        // With the pseudo-entries first, indexes 0 to 2 are Choose (italic), And
                        // and Or (bold).
                        if (ddFields.Items.Count > 2)
                        {
                            ddFields.Items[0].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontStyle, "italic");
                            ddFields.Items[1].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                            ddFields.Items[2].Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "bold");
                        }
                    }
                    // Matching is by display text against CurrentNode.Name, and the loop stops at
                    // the first match. If nothing matches, the dropdown still reports its first
                    // item as selected.
                    ddFields.SelectedIndex = 0;
                    foreach (ListItem item in ddFields.Items)
                    {
                        item.Selected = false;
                        if (item.Text == CurrentNode.Name)
                        {
                            item.Selected = true;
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

                    // condition

                    ddConditions = new DropDownList();
                    ddConditions.ID = "ddConditions";
                    ddConditions.CausesValidation = false;


                    lblConditions = new HtmlGenericControl();
                    lblConditions.ID = "lblConditions";
                    lblConditions.TagName = "div";
                    lblConditions.Attributes.Add("class", "dropLabel dropLabelGreen");
                    // While "Choose" is selected the condition list stays empty, so SelectedItem
                    // below is null and no condition control is built.
                    if (ddFields.SelectedValue != chooseBlock)
                    {
                        ddConditions.DataSource = this.Provider.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                        ddConditions.DataTextField = "Name";
                        ddConditions.DataValueField = "Key";
                        ddConditions.DataBind();
                    }
                    // Restores the stored condition by key.
                    if (CurrentNode.Condition != null)
                    {
                        ddConditions.SelectedIndex = 0;
                        foreach (ListItem items in ddConditions.Items)
                        {
                            items.Selected = false;
                            if (items.Value == CurrentNode.Condition.Key)
                            {
                                items.Selected = true;
                            }
                        }
                    }


                    if (ddConditions.SelectedItem != null)
                    {
                        lblConditions.InnerText = ddConditions.SelectedItem.Text;
                        // A node without a condition adopts the one matching the dropdown's
                        // default selection, so a condition control is created for a newly chosen
                        // field.
                        if (CurrentNode.Condition == null)
                        {
                            ConditionElementCollection con = this.Provider.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                            foreach (ConditionElement condEl in con)
                            {
                                if (condEl.Key == ddConditions.SelectedValue)
                                {
                                    CurrentNode.Condition = condEl;
                                }
                            }
                        }
                    }
                    ddConditions.AutoPostBack = true;
                    // Conditions stay hidden until the node has a field name.
                    ddConditions.Visible = !string.IsNullOrEmpty(CurrentNode.Name);




                    // function parameters
                    if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                    {
                        // A new method node takes the function currently selected in ddFunctions,
                        // looked up by key.
                        if (CurrentNode.Method == null)
                        {
                            CurrentNode.Method = this.Provider.Provider.GetElementMethods(ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
                        }
                        ctrlFuncParams = new FilterExpressionFunctionParams(Provider, CurrentNode);
                        ctrlFuncParams.ID = "ctrlFuncParams";
                        divMain.Controls.Add(ctrlFuncParams);
                        // The parameter control is added to the tree before its Value is assigned.
                        // For method nodes the row order is fields, functions, parameters,
                        // conditions.
                        ctrlFuncParams.Value = CurrentNode.Method.Params;
                    }

                    divMain.Controls.Add(ddConditions);
                    divMain.Controls.Add(lblConditions);
               
                    if (CurrentNode.Condition != null)
                    {
                        ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, Provider);
                        ctrlCondition.Value = CurrentNode.Value;
                        // CleanOldControl finds this control by the same "{ID}_condition_{Type}"
                        // pattern, so the two formats must stay identical.
                        ctrlCondition.ID = string.Format("{0}_condition_{1}", this.ID, CurrentNode.Condition.Type);
                        divMain.Controls.Add(ctrlCondition);
                    }
                    // Change handlers are wired only when the field row exists, since they read
                    // ddFields, ddConditions and the labels.
                    ddFields.SelectedIndexChanged += new EventHandler(ddFields_SelectedIndexChanged);
                    ddConditions.SelectedIndexChanged += new EventHandler(ddConditions_SelectedIndexChanged);
                    ddFunctions.SelectedIndexChanged += new EventHandler(ddFunctions_SelectedIndexChanged);
                }
            }
            Controls.Add(divMain);
            imgAdd.Click += new ImageClickEventHandler(imgAdd_Click);
            imgDelete.Click += new ImageClickEventHandler(imgDelete_Click);
            // The browser confirm runs before the postback, and declining it cancels the click.
            imgDelete.Attributes.Add("onclick", string.Format("return confirm('{0}');", "Delete"));

            return 1;
        }

        /// <summary>
        /// The order Choose, And, Or is what the styling of indexes 0 to 2 in CreateChildControls
        /// relies on.
        /// </summary>
        private FilterExpressionNodeCollection GetFilterOptions()
        {
            FilterExpressionNodeCollection coll = new FilterExpressionNodeCollection();
           
            FilterExpressionNode newNode = new FilterExpressionNode(chooseBlock);
            newNode.Name = "Choose";
            coll.Add(newNode);

            newNode = new FilterExpressionNode(filterAndBlock);
            newNode.Name = "And"; 
            newNode.NodeType = FilterExpressionNodeType.AndBlock;
            coll.Add(newNode);

            newNode = new FilterExpressionNode(filterOrBlock);
            newNode.Name = "Or"; 
            newNode.NodeType = FilterExpressionNodeType.OrBlock;
            coll.Add(newNode);
            return coll;
        }

        private int CalculateLevel(FilterExpressionNode node)
        {
            int result = 0;
            if (AddElement)
            {
                result++;
            }
            FilterExpressionNode testNode = node;
            while (testNode.ParentNode != null)
            {
                testNode = testNode.ParentNode;
                result++;
            }
            return result;
        }
      
        /// <summary>
        /// Only a node that has a parent can be removed. The builder's PerformControls is called
        /// only after the removal.
        /// </summary>
        void imgDelete_Click(object sender, ImageClickEventArgs e)
        {
            if (CurrentNode.ParentNode != null)
            {
                CurrentNode.ParentNode.ChildNodes.Remove(CurrentNode);
                this.Provider.PerformControls();
            }
        }
        /// <summary>
        /// Appends a new child keyed as "Choose", creating the child list on first use. The new row
        /// then opens with its field dropdown visible.
        /// </summary>
        void imgAdd_Click(object sender, ImageClickEventArgs e)
        {
            FilterExpressionNode newNode = new FilterExpressionNode(chooseBlock);
            if (CurrentNode.ChildNodes == null)
            {
                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
            }
            CurrentNode.ChildNodes.Add(newNode);

            this.Provider.PerformControls();
        }

        void ddFunctions_SelectedIndexChanged(object sender, EventArgs e)
        {
            CurrentNode.Method = this.Provider.Provider.GetElementMethods(ExpressionPlace, CurrentNode)[ddFunctions.SelectedValue];
            this.Provider.PerformControls();
        }
        /// <summary>
        /// Changes only the node type and the label text, without calling PerformControls.
        /// </summary>
        void ddAndOr_SelectedIndexChanged(object sender, EventArgs e)
        {
            FilterExpressionNodeType type = (FilterExpressionNodeType)Enum.Parse(typeof(FilterExpressionNodeType), ddAndOr.SelectedValue);
            CurrentNode.NodeType = type;
            lblAndOr.InnerText = ddAndOr.SelectedItem.Text;
        }

        /// <summary>
        /// Choosing And or Or turns the node into a logical block with an empty child list.
        /// Choosing an element copies its name, key, attributes, description and type from
        /// NewElementsCollection, and a key missing there throws ArgumentException. After that the
        /// conditions are rebound for the new field.
        /// </summary>
        void ddFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            _fieldChanged = true;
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
                FilterExpressionNode node;
                foreach (ListItem item in ddFields.Items)
                {
                    if (item.Value == ddFields.SelectedValue)
                    {
                        CurrentNode.Name = item.Text;
                        CurrentNode.Key = item.Value;


                        node = NewElementsCollection.Find(item.Value);
                        if (node != null)
                        {
                            CurrentNode.Attributes = node.Attributes;
                            CurrentNode.Description = node.Description;
                            CurrentNode.NodeType = node.NodeType;

                            // A method node starts with an empty child list.
                            if (CurrentNode.NodeType == FilterExpressionNodeType.MethodBlock)
                            {
                                CurrentNode.ChildNodes = new FilterExpressionNodeCollection();
                            }
                        }
                        else
                        {
                            throw new ArgumentException(string.Format("No element with key: {0}", item.Value));
                        }
                    }

                }
                if (ddFields.SelectedValue != chooseBlock)
                {
                    ddConditions.DataTextField = "Name";
                    ddConditions.DataValueField = "Key";
                    ddConditions.DataSource = this.Provider.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    ddConditions.DataBind();
                    ddConditions.Visible = true;
                }
            }
            // The old condition and its value belonged to the previous field, so both are dropped
            // before the labels are refreshed.
            CleanOldControl();
            if (ddConditions.SelectedItem != null)
            {
                lblConditions.InnerText = ddConditions.SelectedItem.Text;
            }
            lblFields.InnerText = ddFields.SelectedItem.Text;
            // The builder's new-elements collection is cleared before PerformControls is called.
            this.Provider.ClearNewElementsCollection();
            this.Provider.PerformControls();
        }
        /// <summary>
        /// Does nothing except reset the flag when the field changed earlier in this postback,
        /// because the field handler has already cleared the condition. Otherwise it replaces the
        /// condition control with one for the newly selected condition.
        /// </summary>
        void ddConditions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_fieldChanged)
            {
            CleanOldControl();
            foreach (ListItem item in ddConditions.Items)
            {
                if (item.Selected)
                {
                    // The condition list is fetched again for the current field, and the node
                    // takes the entry whose key matches the selected item.
                    ConditionElementCollection coll = this.Provider.Provider.GetElementConditions(ExpressionPlace, new FilterExpressionNode(ddFields.SelectedValue));
                    foreach (ConditionElement condEl in coll)
                    {
                        if (condEl.Key == item.Value)
                        {
                            CurrentNode.Condition = condEl;
                        }
                    }
                    lblConditions.InnerText = ddConditions.SelectedItem.Text;
                }
            }
            ctrlCondition = new FilterExpressionConditionalHandler(CurrentNode.Condition, CurrentNode, this.Provider);
            ctrlCondition.ID = string.Format("{0}_condition_{1}", this.ID, CurrentNode.Condition.Type);
            ctrlCondition.Value = CurrentNode.Value;
            divMain.Controls.Add(ctrlCondition);
            }
            else
            {
                _fieldChanged = false;
            }
        }
        
        /// <summary>
        /// Does nothing when the node has no condition. Otherwise it removes the matching condition
        /// control from divMain, if present, and clears the node's value and condition.
        /// </summary>
        private void CleanOldControl()
        {
            if (CurrentNode.Condition != null)
            {
                System.Web.UI.Control ctrl = divMain.FindControl(string.Format("{0}_condition_{1}", this.ID, CurrentNode.Condition.Type));
                if (ctrl != null)
                {
                    divMain.Controls.Remove(ctrl);
                }
                CurrentNode.Value = null;
                CurrentNode.Condition = null;
            }
        }
    }
}
