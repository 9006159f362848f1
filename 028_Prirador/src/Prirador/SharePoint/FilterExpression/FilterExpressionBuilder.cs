/*
 * Data-bound composite control that renders a filter expression tree as a flat list of
 * FilterExpressionItem controls. DataSource is a "place;key" string. The provider loads the nodes
 * for that pair, and the builder caches them in ViewState under a single root node.
 * CreateChildControls walks the tree depth-first, adding one item per node and, where needed, an
 * add item after a node's children. Save writes the root's children back through the provider,
 * clears the caches and rebinds. A client script file is registered on load, and a script block
 * that attaches it to the main panel is registered on prerender.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;


namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionBuilder : CompositeDataBoundControl
    {
        const string scriptKey = "689736B5-5CB3-40ba-8854-5C4392D665DC";
        /// <summary>
        /// Created on first access to Provider and never placed in ViewState, so each request gets
        /// a new CamlFilterExpressionProvider.
        /// </summary>
        private FilterExpressionProvider _data = null;
        protected Panel mainDiv;
        protected Panel itemsDiv;

        /// <summary>
        /// Numbers child IDs as fei_1, fei_2 and so on. It is reset before each build, so IDs
        /// repeat across postbacks while the tree keeps the same shape.
        /// </summary>
        private int elementId = 0;

        #region Public Properties
        public string ProviderName
        {
            get
            {
                if (ViewState["_ProviderName"] == null)
                    return string.Empty;
                return (string)ViewState["_ProviderName"];
            }
            set { ViewState["_ProviderName"] = value; }
        }
        public FilterExpressionProvider Provider
        {
            get
            {
                if (_data == null)
                {
                    _data = new CamlFilterExpressionProvider();
                }
                return _data;
            }
        }

        /// <summary>
        /// The place is the text before the first ';' and the key is the text after it. "Docs;42"
        /// gives place "Docs" and key "42". Without a ';', expressionKey throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string expressionPlace
        {
            get { return DataSource != null ? DataSource.ToString().Split(';')[0] : string.Empty; }
        }

        public string expressionKey
        {
            get { return DataSource != null ? DataSource.ToString().Split(';')[1] : string.Empty; }
        }

        /// <summary>
        /// Loaded once and then served from ViewState, so the collection must be serializable.
        /// Callers treat item [0] as the root.
        /// </summary>
        public FilterExpressionNodeCollection NodeCollection
        {
            get
            {
                if (ViewState["_nodeCollection"] == null)
                {
                    FilterExpressionNode root = new FilterExpressionNode(FilterExpressionNodeType.AndBlock, Guid.Empty.ToString()); ;
                    root.ReadOnly = true;
                    FilterExpressionNodeCollection blocks = Provider.LoadFilters(expressionPlace, expressionKey);
                    // Count is tested first, so an empty load skips the indexing. If the first
                    // block's key is the Guid.Empty text or starts with "-", the loaded collection
                    // is kept as it is. Otherwise every block is wrapped under the new read-only
                    // AndBlock root.
                    if (blocks.Count > 0 && (blocks[0].Key == Guid.Empty.ToString() || blocks[0].Key.StartsWith("-")))
                    {
                        ViewState["_nodeCollection"] = blocks;
                    }
                    else
                    {
                        root.ChildNodes.AddRange(blocks);
                        ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(root);
                    }
                }

                return (FilterExpressionNodeCollection)ViewState["_nodeCollection"];
            }
        }

        public FilterExpressionNodeCollection NewElementsCollection
        {
            get
            {
                if (ViewState["_NewElementsCollection"] == null)
                {
                    // Loaded for the place only; the key is not used here.
                    ViewState["_NewElementsCollection"] = Provider.GetNewElements(expressionPlace);
                }
                return (FilterExpressionNodeCollection)ViewState["_NewElementsCollection"];
            }
        }

        public void ClearNewElementsCollection()
        {
            ViewState["_NewElementsCollection"] = null;
        }

        /// <summary>
        /// Both cached collections are dropped so the next access reloads from the provider.
        /// Rebinding happens only when DataSource is set.
        /// </summary>
        public void ClearNodeCollection()
        {
            ViewState["_nodeCollection"] = null;
            ClearNewElementsCollection();
            if (DataSource != null)
            {
                PerformControls();
            }
        }

        public void Save()
        {
            // Only the root's children are passed, so the synthetic root is not saved. The cache
            // is then cleared so the saved state is reloaded.
            Provider.SaveFilters(this.expressionPlace, this.expressionKey, NodeCollection[0].ChildNodes);
            ClearNodeCollection();
        }
        #endregion


        #region override
        protected override void OnLoad(EventArgs e)
        {
            // EnableViewState is forced on because the tree, the new elements and the data source
            // are all kept in ViewState.
            this.EnableViewState = true;
            base.OnLoad(e);

            System.Web.UI.ScriptManager.RegisterClientScriptInclude(this, this.GetType(), scriptKey, "/_layouts/Prirador.SharePoint.FileDownloader/Scripts/FilterExpressionBuilder.js");
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Including mainDiv.ClientID in the registration key gives each builder on the page
            // its own attach call. The typeof guard skips the call if the script file has not
            // defined attachEventToMainContainer.
            if (mainDiv != null)
            System.Web.UI.ScriptManager.RegisterClientScriptBlock(this, this.GetType(), scriptKey + "_block_" + mainDiv.ClientID, string.Format("if (typeof(attachEventToMainContainer) != 'undefined') attachEventToMainContainer('{0}');", mainDiv.ClientID), true);
        }

        public void PerformControls()
        {
            this.DataBind();

        }

        /// <summary>
        /// When data binding, the data source is kept in ViewState. On a rebuild without binding,
        /// DataSource is restored as that value's string form. If Controls already has children,
        /// nothing is built and 0 is returned; otherwise one mainDiv is built and 1 is returned.
        /// </summary>
        protected override int CreateChildControls(System.Collections.IEnumerable dataSource, bool dataBinding)
        {
            if (dataBinding)
            {
                ViewState["_dataSource"] = dataSource;
            }
            else
            {
                if (ViewState["_dataSource"] != null)
                    DataSource = ViewState["_dataSource"].ToString();
            }

            if (Controls.Count > 0)
                return 0;


            mainDiv = new Panel();
            mainDiv.ID = "mainDiv";

            itemsDiv = new Panel();
            itemsDiv.ID = "itemsDiv";
            mainDiv.Controls.Add(itemsDiv);
            mainDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");

            elementId = 0;

            RecursionNode(NodeCollection[0]);

            this.Controls.Add(mainDiv);

            return 1;
        }

        #endregion


        /// <summary>
        /// Pre-order walk: an item for the node, then each child in turn, then possibly an add item
        /// that has the same CurrentNode and AddElement set. An Element whose key is the Guid.Empty
        /// text never gets an add item. Example: a leaf with null ChildNodes and any other key
        /// becomes fei_n, followed by its add item fei_n+1.
        /// </summary>
        protected void RecursionNode(FilterExpressionNode currentNode)
        {
            if (currentNode == null)
                return;

            FilterExpressionItem ctrl = new FilterExpressionItem(this);
            ctrl.CurrentNode = currentNode;
            ++elementId;
            ctrl.ID = string.Format("fei_{0}", elementId);
            ctrl.ExpressionPlace = this.expressionPlace;
            ctrl.DataBind();
            this.itemsDiv.Controls.Add(ctrl);
            if (currentNode.ChildNodes != null)
            {
                foreach (FilterExpressionNode childNode in currentNode.ChildNodes)
                {
                    RecursionNode(childNode);
                }
            }


            // если последний элемент не является AddElement - добавляем его
            if (currentNode.NodeType == FilterExpressionNodeType.Element &&
                currentNode.Key == Guid.Empty.ToString())
                return;

            // When the ChildNodes of a node that reaches this point is null, no search is made
            // and the add item is appended.
            var finalNode = currentNode.ChildNodes == null ? null : currentNode.ChildNodes.Find("F8BA7413-CB13-4077-B67A-F238BBFF3A02", true);
            // The add item is skipped only when the child search finds an Element under the fixed
            // key.
            if (currentNode.ChildNodes == null
                || finalNode == null
                || finalNode.NodeType != FilterExpressionNodeType.Element)
            {
                FilterExpressionItem ctrlLast = new FilterExpressionItem(this);
                ctrlLast.AddElement = true;
                ctrlLast.CurrentNode = currentNode;
                ctrlLast.ExpressionPlace = this.expressionPlace;
                ++elementId;
                ctrlLast.ID = string.Format("fei_{0}", elementId);
                ctrlLast.DataBind();
                this.itemsDiv.Controls.Add(ctrlLast);
            }

        }

        private void btnSave_Click(object sender, EventArgs e)
        {
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {

        }
    }

}
