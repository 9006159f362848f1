/*
 * Renders an editable tree of filter expression nodes as a flat run of FilterExpressionItem
 * controls inside one panel. DataSource is a string of the form 'place;key', which is split into
 * the place and key passed to a CAML filter expression provider. The node tree is loaded once from
 * the provider and cached in ViewState, wrapped under a read-only root when needed. Child controls
 * are rebuilt from that cache on each request. Save writes the root's children back through the
 * provider and clears the caches, so the next build reloads them.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Permissions;
using System.ComponentModel;
using System.Collections;
using System.Web.UI.HtmlControls;
using Prirador.SharePoint.BulkEdit;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Server control for building filter results and saving the information database.
    /// </summary>
    public class FilterExpressionBuilder : CompositeDataBoundControl
    {
        /// <summary>
        /// Created in CreateChildControls; OnPreRender uses its client ID to attach the client-side
        /// event handling, and skips that if no children were built.
        /// </summary>
        protected Panel mainDiv;

        /// <summary>
        /// Key prefix for the startup script; combined with the container's client ID so each
        /// builder on the page registers its own block.
        /// </summary>
        private const string scriptBlockKey = "689736B5-5CB3-40ba-8854-5C4392D665DC";

        /// <summary>
        /// Running counter that numbers the item IDs; reset before every build so the same tree
        /// yields the same IDs on each request.
        /// </summary>
        private int count = 0;

        #region Properties

        public string ProviderName
        {
            get
            {
                if (ViewState["_ProviderName"] == null)
                    return string.Empty;
                return ViewState["_ProviderName"].ToString();
            }
            set
            {
                ViewState["_ProviderName"] = value;
            }
        }

        private FilterExpressionProvider _provider;

        /// <summary>
        /// The getter always creates a CamlFilterExpressionProvider on first access; the instance
        /// is cached per control.
        /// </summary>
        public FilterExpressionProvider Provider
        {
            get 
            {
                if (_provider == null)
                    _provider = new CamlFilterExpressionProvider();                
                return _provider; 
            }            
        }

        /// <summary>
        /// Expects DataSource whose string form is 'place;key', e.g. 'Lists;42' gives 'Lists' here
        /// and '42' from expressionKey.
        /// </summary>
        public string expressionPlace
        {
            get
            {
                if (this.DataSource != null)
                {
                    string[] datasource = this.DataSource.ToString().Split(';');
                    return datasource[0];
                }
                return string.Empty;
            }
        }

        public string expressionKey
        {
            get
            {
                if (this.DataSource != null)
                {
                    string[] datasource = this.DataSource.ToString().Split(';');
                    return datasource[1];
                }
                return string.Empty;
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Load nodes from the provider database
        /// </summary>
        public FilterExpressionNodeCollection NodeCollection
        {
            get
            {
                // Cached in ViewState so later postbacks reuse the edited tree instead of
                // reloading it from the provider.
                if (this.ViewState["_nodeCollection"] == null)
                {
                    FilterExpressionNode root = new FilterExpressionNode(FilterExpressionNodeType.Group, Guid.Empty.ToString());

                    root.ReadOnly = true;

                    FilterExpressionNodeCollection nodeColl = Provider.LoadFilters(expressionPlace, expressionKey);

                    // A first node keyed with the empty GUID string or starting with '-' is taken
                    // to already be a root, so the loaded collection is kept as is; otherwise the
                    // loaded nodes are put under the new read-only group root. Either way, index 0
                    // is the root that Build and Save use.
                    if (nodeColl.Count > 0 && (nodeColl[0].Key == Guid.Empty.ToString() || nodeColl[0].Key.StartsWith("-")))
                        this.ViewState["_nodeCollection"] = nodeColl;
                    else
                    {
                        root.ChildNodes.AddRange(nodeColl);
                        this.ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(new FilterExpressionNode[] {root});
                    }
                }
                return (FilterExpressionNodeCollection)this.ViewState["_nodeCollection"];
            }
        }

        /// <summary>
        /// A list of expression elements for building filters
        /// </summary>
        public FilterExpressionNodeCollection NewElementsCollection
        {
            get
            {
                if (this.ViewState["_NewElementsCollection"] == null)
                    this.ViewState["_NewElementsCollection"] = Provider.GetNewElements(expressionPlace);
                return (FilterExpressionNodeCollection)this.ViewState["_NewElementsCollection"];
            }
        }

        public void ClearNewElementsCollection()
        {            
            this.ViewState["_NewElementsCollection"] = null;
        }

        /// <summary>
        /// Drops both caches so the next read reloads from the provider. It rebinds only when a
        /// data source is set, because expressionPlace and expressionKey depend on it.
        /// </summary>
        public void ClearNodeCollection()
        {
            this.ViewState["_nodeCollection"] = null;
            ClearNewElementsCollection();
            
            if (this.DataSource != null)
                PerformControls();
        }

        public void Save()
        {
            // Only the root's children are saved, so the wrapping root created in NodeCollection
            // is never persisted.
            Provider.SaveFilters(expressionPlace, expressionKey, NodeCollection[0].ChildNodes);

            ClearNodeCollection();
        }

        #endregion

        #region Events

        /// <summary>
        /// Writes nothing for the outer tag, so the control adds no wrapper element and only
        /// mainDiv's markup reaches the page.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        {
            writer.Write("");
        }

        public override void RenderEndTag(HtmlTextWriter writer)
        {
            writer.Write("");
        }

        #endregion

        #region Protected

        protected override void OnLoad(EventArgs e)
        {
            EnableViewState = true;
            base.OnLoad(e);
            AppScripts.AddScript(this, AppScript.ExpressionBuilder);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The key includes the panel's client ID, so each builder on a page gets its own call.
            // The typeof guard keeps the page working if the expression builder script has not
            // loaded.
            if (mainDiv != null)
                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), scriptBlockKey + "_block_" + mainDiv.ClientID, string.Format("if (typeof(attachEventToMainContainer) != 'undefined') attachEventToMainContainer('{0}');", mainDiv.ClientID), true);
            base.OnPreRender(e);
        }

        public void PerformControls()
        {
            this.DataBind();
        }

        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            //Для принудительного создание 
            if (dataBinding)
            {
                // The source is stored so that a later request, built without data binding, can
                // restore DataSource from it; a string source comes back unchanged through
                // ToString.
                this.ViewState["_dataSource"] = dataSource;
            }
            else if (this.ViewState["_dataSource"] != null)
            {
                this.DataSource = this.ViewState["_dataSource"].ToString();
            }

            // Children already built for this request are kept, and 0 is returned as the item
            // count.
            if (this.Controls.Count > 0)
                return 0;

            //Элемент содержащий все комманды
            mainDiv = new Panel();
            mainDiv.ID = "mainDiv";
            mainDiv.CssClass = "vs-expression-items";

            // Resetting here makes IDs start at fei_1 again, which keeps posted values and events
            // matched to the same items across postbacks.
            count = 0;

            Build(NodeCollection[0]);

            this.Controls.Add(mainDiv);
            return 1;
        }

        /// <summary>
        /// Depth-first: a node's own item, then its children, then an 'add' item for the node. For
        /// a root with two KeyCondition children that have non-empty keys, IDs run root fei_1,
        /// children fei_2 and fei_3, then the root's add item fei_4.
        /// </summary>
        private void Build(FilterExpressionNode node)
        {
            if (node == null)
                return;

            FilterExpressionItem item = new FilterExpressionItem(this);

            item.CurrentNode = node;
            count++;
            item.ID = string.Format("fei_{0}", count);
            item.ExpressionPlace = expressionPlace;
            item.DataBind();

            mainDiv.Controls.Add(item);

            //build child nodes
            if (node.ChildNodes != null) 
            foreach (FilterExpressionNode n in node.ChildNodes)
            {
                Build(n);
            }

            // A KeyCondition node with a real key is a leaf in the editor and gets no add item;
            // its children are still built above.
            if (node.NodeType == FilterExpressionNodeType.KeyCondition && node.Key != Guid.Empty.ToString())
                return;

            // If a KeyCondition node with this fixed key is found among the children, the node
            // gets no add item.
            FilterExpressionNode showResults = node.ChildNodes != null ? node.ChildNodes.Find("F8BA7413-CB13-4077-B67A-F238BBFF3A02", true) : null;
            if (showResults != null && showResults.NodeType == FilterExpressionNodeType.KeyCondition)
                return;

            //Place control element for adding new children elements
            FilterExpressionItem addItem = new FilterExpressionItem(this)
            {
                AddElement = true,
                CurrentNode = node,
                ExpressionPlace = expressionPlace,                    
            };

            count++;
            addItem.ID = string.Format("fei_{0}", count);
            addItem.DataBind();
            
            mainDiv.Controls.Add(addItem);
        }

        #endregion
    }
}
