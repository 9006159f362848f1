using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Renders the expression tree as a flat list of FilterExpressionItem controls in itemsDiv. The
	/// tree and the addable elements live in view state between postbacks.
	/// </summary>
	public class FilterExpressionBuilder : CompositeDataBoundControl
	{
        /// <summary>
		/// The block key
		/// </summary>
        private const string filterExpressionBlock = "689736B5-5CB3-40ba-8854-5C4392D665DC";

        /// <summary>
		/// The provider
		/// </summary>
		private FilterExpressionProvider _provider;


		#region properties
		/// <summary>
		/// Gets or sets the provider name.
		/// </summary>
		/// <value>The provider's name.</value>
		public string ProviderName
		{
			get
			{
				// Empty when never set. Nothing shown here reads this value to choose a provider.
				return ((ViewState["_ProviderName"] != null) ? ViewState["_ProviderName"].ToString() : string.Empty);
			}
			set
			{
				ViewState["_ProviderName"] = value;
			}
		}

		/// <summary>
		/// Gets the filter expression provider.
		/// </summary>
		/// <value>The control's provider.</value>
		public FilterExpressionProvider Provider
		{
			get
			{
                // Created lazily on first use, always as the CAML provider.
                if (_provider == null)
                    _provider = new CamlFilterExpressionProvider();
					
				return _provider;
			}
		}

		/// <summary>
		/// Gets the expression place.
		/// </summary>
		/// <value>The expression place.</value>
		public string expressionPlace
		{
			get
			{
				// DataSource is expected as "place;key". With no ';' in the string, indexing [1]
				// in expressionKey throws.
				if (this.DataSource != null)
					return this.DataSource.ToString().Split(';')[0];

				return string.Empty;
			}
		}

		/// <summary>
		/// Gets the expression key.
		/// </summary>
		/// <value>The expression key.</value>
		public string expressionKey
		{
			get
			{
				if (this.DataSource != null)
					return this.DataSource.ToString().Split(';')[1];

				return string.Empty;
			}
		}

		/// <summary>
		/// Gets the node collection.
		/// </summary>
		/// <value>The node collection.</value>
		public FilterExpressionNodeCollection NodeCollection
		{
			get
			{
				if (ViewState["_nodeCollection"] == null)
				{
					// The synthetic root uses the empty Guid as its key, so later code can tell it
					// apart from loaded nodes.
					FilterExpressionNode root = new FilterExpressionNode(FilterExpressionNodeType.Expression, Guid.Empty.ToString());
					root.ReadOnly = true;

					FilterExpressionNodeCollection nodes = Provider.LoadFilters(expressionPlace, expressionKey);

					// When the provider already returns a rooted tree (first key is the empty Guid
					// or starts with '-'), it is kept as is. Otherwise the loaded nodes are
					// wrapped under the read-only root. Either way, index 0 is the root that Save
					// and CreateChildControls rely on.
					if (nodes.Count > 0 && (nodes[0].Key == Guid.Empty.ToString() || nodes[0].Key.StartsWith("-")))
						ViewState["_nodeCollection"] = nodes;
					else
					{
						root.ChildNodes.AddRange(nodes);
						ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(new FilterExpressionNode[] { root });
					}
				}

				return (FilterExpressionNodeCollection)ViewState["_nodeCollection"];

			}
		}

		/// <summary>
		/// Gets the new elements collection.
		/// </summary>
		/// <value>The new elements collection.</value>
		public FilterExpressionNodeCollection NewElementsCollection
		{
			get
			{
				if (ViewState["_NewElementsCollection"] == null)
				{
					// Fetched from the provider once and then kept in view state until
					// ClearNewElementsCollection.
					ViewState["_NewElementsCollection"] = Provider.GetNewElements(expressionPlace);
				}

				return (FilterExpressionNodeCollection)ViewState["_NewElementsCollection"];
			}
		}
		#endregion

		#region public methods
		/// <summary>
		/// Clears new elements collection.
		/// </summary>
		public void ClearNewElementsCollection()
		{
			this.ViewState["_NewElementsCollection"] = null;
		}

		/// <summary>
		/// Clears node collection.
		/// </summary>
		public void ClearNodeCollection()
		{
			// Forces the next NodeCollection read to reload from the provider.
			this.ViewState["_nodeCollection"] = null;
			this.ClearNewElementsCollection();
            // Rebinds only when a data source exists. Otherwise expressionPlace and expressionKey
            // would be empty.
            if (this.DataSource != null)
                PerformControls();
		}

		/// <summary>
		/// Save this instance.
		/// </summary>
		public void Save()
		{
			// Saves only the children of the root, so the synthetic root itself is never
			// persisted.
			Provider.SaveFilters(expressionPlace, expressionKey, NodeCollection[0].ChildNodes);
			// Clearing after saving makes the view show what the provider now returns, not the
			// edited view-state copy.
			ClearNodeCollection();
		}

		/// <summary>
		/// Raises the <see cref="E:System.Web.UI.Control.Load"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnLoad(EventArgs e)
		{
			// Forced on because the whole tree and every value live in view state.
			EnableViewState = true;
			base.OnLoad(e);

			System.Web.UI.ScriptManager.RegisterClientScriptInclude(this, GetType(), filterExpressionBlock, "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/FilterExpressionBuilder.js");
		}

		/// <summary>
		/// Registers the client script that attaches events to the main container.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// mainDiv exists only after child controls were built. Without this check, a request
			// that never built them would skip the client hookup.
			if (mainDiv != null)
				System.Web.UI.ScriptManager.RegisterClientScriptBlock(this, GetType(), filterExpressionBlock + "_block_" + mainDiv.ClientID, string.Format("if (typeof(attachEventToMainContainer) != 'undefined') attachEventToMainContainer('{0}');", mainDiv.ClientID), true);
		}

		/// <summary>
		/// Performs the controls.
		/// </summary>
		public void PerformControls()
		{
			DataBind();
		}

		/// <summary>
		/// When overridden in a derived class, creates the control hierarchy that is used to render the composite data-bound control, using the specified data source.
		/// </summary>
		/// <param name="dataSource">The data source that contains the values used to create the control hierarchy.</param>
		/// <param name="dataBinding">true to indicate the control hierarchy is being created in response to the <see cref="M:System.Web.UI.Control.DataBind"></see> method call; otherwise, false.</param>
		/// <returns>
		/// The number of top-level items contained in the control.
		/// </returns>
		protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
		{
			if (dataBinding)
			{
				// The "place;key" source is remembered so that postbacks without DataBind can
				// restore it.
				ViewState["_dataSource"] = dataSource;
			}
			else if (ViewState["_dataSource"] != null)
				this.DataSource = ViewState["_dataSource"].ToString();

			// Guards against building the hierarchy twice in one request. Only one top-level item
			// is ever reported.
			if (Controls.Count > 0)
				return 0;

			mainDiv = new Panel();
			mainDiv.ID = "mainDiv";

			itemsDiv = new Panel();
			itemsDiv.ID = "itemsDiv";
            mainDiv.Controls.Add(itemsDiv);
			mainDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");

			// IDs come from the visit order (fei_1, fei_2, ...). They must match between requests
			// for postback events to reach the same items.
			element_counter = 0;
			RenderNodes(NodeCollection[0]);

			Controls.Add(mainDiv);
			return 1;
		}
		#endregion

		#region protected vars
		protected Panel mainDiv;
		protected Panel itemsDiv;
		#endregion

		private int element_counter;

		#region private methods
		/// <summary>
		/// Depth-first walk: the node first, then its children, then an optional add-element item
		/// after them. So a node with two leaf children gets IDs fei_1, fei_2, fei_3, plus fei_4
		/// for its add item.
		/// </summary>
		private void RenderNodes(FilterExpressionNode node)
		{
			if (node == null)
				return;

			#region render node as control
			FilterExpressionItem feItem = new FilterExpressionItem(this);
			feItem.CurrentNode = node;
			element_counter++;
			feItem.ID = string.Format("fei_{0}", element_counter);
			feItem.ExpressionPlace = expressionPlace;
            feItem.DataBind();

            itemsDiv.Controls.Add(feItem);
			#endregion

			#region add nodes as controls
			if (node.ChildNodes != null)
			{
				foreach (FilterExpressionNode n in node.ChildNodes)
				{
					RenderNodes(n);
				}
			}
			#endregion
			#region add AddElement Node
			//Search node "container"
			if (node.NodeType != FilterExpressionNodeType.Expression || node.Key == Guid.Empty.ToString())
			{
				// This runs ChildNodes.Find before the null test below, so ChildNodes must not be
				// null here.
				FilterExpressionNode feNode = node.ChildNodes.Find("F8BA7413-CB13-4077-B67A-F238BBFF3A02", true);

				if (node.ChildNodes == null || feNode == null || feNode.NodeType != FilterExpressionNodeType.Expression)
				{
					FilterExpressionItem feItem1 = new FilterExpressionItem(this);
					feItem1.AddElement = true;
					feItem1.CurrentNode = node;
					feItem1.ExpressionPlace = expressionPlace;
					element_counter++;
					feItem1.ID = string.Format("fei_{0}", element_counter);
					feItem1.DataBind();

					itemsDiv.Controls.Add(feItem1);
				}
			}
			#endregion
		}
		#endregion
	}
}
