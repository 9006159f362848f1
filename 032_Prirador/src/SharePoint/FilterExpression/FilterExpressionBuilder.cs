/*
 * A data-bound ASP.NET control that edits a tree of filter expression nodes and saves it through a
 * provider. The bound data source string gives where the expression lives and, after a semicolon,
 * its key. A provider chosen by ProviderName (SQL, or CAML by default) loads the tree, lists the
 * elements that can be added, and saves the result. The loaded nodes sit under a read-only And
 * root cached in view state. CreateChildControls walks that tree depth first and emits one
 * FilterExpressionItem per node, plus add-element items where allowed; ClearNodeCollection drops
 * the caches and rebinds, and Save writes the root's children back.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Prirador.SharePoint.FilterExpression.Templates;
    using Prirador.SharePoint.FilterExpression.Providers;
    using System.Security.Cryptography;
    using System.Xml.Serialization;

    public class FilterExpressionBuilder : CompositeDataBoundControl
    {
        /// <summary>
        /// Used as the key of the script include, so it is registered once per page, and as the
        /// prefix of each instance's own startup block key.
        /// </summary>
        private const String AttachEventsJSClientKey = "689736B5-5CB3-40ba-8854-5C4392D665DC";
        /// <summary>
        /// The cached provider is not kept in view state, so it is rebuilt lazily on each request
        /// and reset when ProviderName changes.
        /// </summary>
        FilterExpressionProvider _provider;

        public string ProviderName
        {
            get
            {
                if (ViewState["_ProviderName"] == null)
                {
                    return string.Empty;
                }
                return (string)ViewState["_ProviderName"];
            }
            set
            {
                ViewState["_ProviderName"] = value;
                // Dropping the cached provider makes the next read of Provider create one that
                // matches the new name.
                _provider = null;
            }
        }

        public FilterExpressionProvider Provider
        {
            get
            {
                if (_provider == null)
                {
                    // Only the exact value "Sql" selects the SQL provider; an empty or any other
                    // name falls back to CAML.
                    if (ProviderName == "Sql")
                    {
                        _provider = new SqlFilterExpressionProvider();
                    }
                    else
                    {
                        _provider = new CamlFilterExpressionProvider();
                    }
                }
                return _provider;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            this.EnableViewState = true;
            base.OnLoad(e);
        }

        /// <summary>
        /// For the SQL provider the whole data source string is the place; otherwise it is the part
        /// before the first semicolon, e.g. "Lists/Tasks;abc" gives "Lists/Tasks".
        /// </summary>
        public string expressionPlace
        {
            get
            {
                if (DataSource != null) 
                {
                   if (ProviderName == "Sql")
                        return DataSource.ToString();
                   else
                       return DataSource.ToString().Split(';')[0];
                }
                else
                    return string.Empty ;
            }
        }

        /// <summary>
        /// The key is the part between the first and second semicolons of the data source string,
        /// e.g. "A;B;C" gives "B". It is read the same way for both providers.
        /// </summary>
        public string expressionKey
        {
            get
            {
                if (DataSource != null)
                {
                    return DataSource.ToString().Split(';')[1];
                }
                else
                    return string.Empty;
            }
        }

        public FilterExpressionNodeCollection NodeCollection
        {
            get
            {
                // The tree is built once and then cached in view state. The root's key is the
                // empty GUID, which RecursiveDataBinding treats as the root, and its children are
                // the filters the provider loaded.
                if (ViewState["_nodeCollection"] == null)
                {
                    FilterExpressionNode rootNode = new FilterExpressionNode(FilterExpressionNodeType.And, Guid.Empty.ToString());
                    rootNode.ReadOnly = true;
                    rootNode.ChildNodes.AddRange(Provider.LoadFilters(expressionPlace, expressionKey));
                    ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(new FilterExpressionNode[] { rootNode });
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
                    // Cached in view state, so the provider is asked only once until
                    // ClearNewElementsCollection or ClearNodeCollection resets it.
                    ViewState["_NewElementsCollection"] = Provider.GetNewElements(expressionPlace);
                }
                return (FilterExpressionNodeCollection)ViewState["_NewElementsCollection"];
            }
        }

        public void ClearNewElementsCollection()
        {
            ViewState["_NewElementsCollection"] = null;
        }

        public void ClearNodeCollection()
        {
            // Clearing both caches makes the next reads reload from the provider; the rebind runs
            // only when a data source is set.
            ViewState["_nodeCollection"] = null;
            ClearNewElementsCollection();
            if (DataSource != null)
                PerformControls();
        }

        public void Save()
        {
            // The read-only root itself is not saved; only its children go to the provider, under
            // the same place and key they were loaded from.
            Provider.SaveFilters(expressionPlace, expressionKey, NodeCollection[0].ChildNodes);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // mainDiv stays null until child controls are created. The block key includes the
            // panel's client ID, so each instance calls attachEventToMainContainer for its own
            // container, and the typeof check skips the call when the included script has not
            // defined it.
            if (mainDiv != null)
            Page.ClientScript.RegisterClientScriptBlock(this.GetType(), AttachEventsJSClientKey + "_block_" + mainDiv.ClientID,
                String.Format("if (typeof(attachEventToMainContainer) != 'undefined') attachEventToMainContainer('{0}');", mainDiv.ClientID),
                true);
        }

        public void PerformControls()
        {
            DataBind();
        }

        protected Panel mainDiv;
        protected Panel itemsDiv;
        int controlID;

        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            // On a data bind, the source is kept in view state; on a later postback without
            // binding, it is restored as a string so expressionPlace and expressionKey work again.
            if (dataBinding)
            {
                ViewState["_dataSource"] = dataSource;
            }
            else if (ViewState["_dataSource"] != null)
            {
                DataSource = ViewState["_dataSource"].ToString();
            }

            // Controls built earlier are kept as they are, and returning 0 reports that no new
            // item was created.
            if (Controls.Count > 0)
            {
                return 0;
            }

            mainDiv = new Panel();
            mainDiv.ID = "mainDiv";

            itemsDiv = new Panel();
            itemsDiv.ID = "itemsDiv";
            mainDiv.Controls.Add(itemsDiv);

            mainDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");

            Page.ClientScript.RegisterClientScriptInclude(AttachEventsJSClientKey,
                Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FilterExpression.Scripts.FilterExpressionBuilder.js"));

            // IDs restart at 1 on every build, so items get the same fei_N IDs across postbacks
            // and their view state and events stay matched.
            controlID = 0;
            // With no place there is nothing to load, so only the empty panels are rendered.
            if (!string.IsNullOrEmpty(expressionPlace))
            {
                RecursiveDataBinding(NodeCollection[0]);
            }
            Controls.Add(mainDiv);
            // Reports one item, the main panel, to the base class.
            return 1;
        }

        /// <summary>
        /// Emits items in pre-order: the node first, then its whole subtree, then a trailing
        /// add-element item for a non-condition node or the root.
        /// </summary>
        private void RecursiveDataBinding(FilterExpressionNode currentNode)
        {
            if (currentNode == null)
                return;

            FilterExpressionItem cntrl = new FilterExpressionItem(this);
            cntrl.CurrentNode = currentNode;
            // The counter is incremented before use, so the first item is fei_1 and the next is
            // fei_2.
            controlID++;
            cntrl.ID = "fei_" + controlID.ToString();
            cntrl.ExpressionPlace = expressionPlace;
           

            cntrl.DataBind();
            itemsDiv.Controls.Add(cntrl);

            if (currentNode.ChildNodes != null)
            {
                foreach (FilterExpressionNode childItem in currentNode.ChildNodes)
                {
                    RecursiveDataBinding(childItem);
                }
            }

            // Condition nodes get no add item, except the root, which is recognized by its
            // empty-GUID key.
            if (currentNode.NodeType != FilterExpressionNodeType.Condition || currentNode.Key == Guid.Empty.ToString())
            {
                // The add item is left out only when the deep search finds the node with this
                // fixed key and that node is a condition.
                FilterExpressionNode potentialAddingElement = currentNode.ChildNodes.Find("F8BA7413-CB13-4077-B67A-F238BBFF3A02", true);
                if ((currentNode.ChildNodes == null) || (potentialAddingElement == null) || (potentialAddingElement.NodeType != FilterExpressionNodeType.Condition))
                {
                    FilterExpressionItem last = new FilterExpressionItem(this);
                    last.AddElement = true;
                    last.CurrentNode = currentNode;
                    last.ExpressionPlace = expressionPlace;

                    controlID++;
                    last.ID = "fei_" + controlID.ToString();

                    last.DataBind();
                    itemsDiv.Controls.Add(last);
                }
            }
        }
    }
}
