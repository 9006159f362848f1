/*
 * Renders a filter expression tree as a flat list of item controls inside a div. DataBind stores
 * the "place;key" data source in view state. CreateChildControls then loads the node tree from the
 * provider, caches it in view state and walks it depth first, adding one item per node plus an add
 * item after each group. Save writes the edited children back through the provider and clears the
 * caches, which rebinds and reloads the tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.FilterExpression
{
	public class FilterExpressionBuilder : CompositeDataBoundControl
	{
		#region Private fields
		private FilterExpressionProvider _provider;
		private int itemCounter = 0;
		#endregion
		#region Overrides
		public override void RenderBeginTag(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "vsQueryBuilder");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
		}
		#endregion
		#region Public variables

		public string ProviderName
		{
			get
			{
				if (ViewState["_ProviderName"] == null)
					return string.Empty;
				return (ViewState["_ProviderName"].ToString());
			}
			set { ViewState["_ProviderName"] = value; }
		}

		/// <summary>
		/// Created on first use; this getter always builds a CamlFilterExpressionProvider.
		/// </summary>
		public FilterExpressionProvider Provider
		{
			get
			{
				if (_provider == null)
				{
					_provider = new CamlFilterExpressionProvider();
				}
				return _provider;
			}
		}
		/// <summary>
		/// The data source text must have the form "place;key". For example, "Docs;42" gives place
		/// "Docs" and key "42".
		/// </summary>
		public string expressionPlace
		{
			get {
				if (DataSource != null)
				{
					return this.DataSource.ToString().Split(';')[0];
				}
				else
				{
					return string.Empty;
				}
			}
		}

		public string expressionKey
		{
			get
			{
				if (DataSource != null)
				{
					return this.DataSource.ToString().Split(';')[1];
				}
				else
				{
					return string.Empty;
				}
			}
		}

		public FilterExpressionNodeCollection NodeCollection
		{
			get
			{
				// Built once, then served from view state until ClearNodeCollection. The tree
				// always has one root. Loaded nodes are used as they are when their first node is
				// already a root (key Guid.Empty or starting with "-"). Otherwise they are placed
				// under a read-only group keyed Guid.Empty. An empty load gives just that group.
				if (this.ViewState["_nodeCollection"] == null)
				{
					// add implicit group for root
					FilterExpressionNode node = new FilterExpressionNode(FilterExpressionNodeType.Group, Guid.Empty.ToString());
					node.ReadOnly = true;

					FilterExpressionNodeCollection nodes = Provider.LoadFilters(expressionPlace, expressionKey);
					if (nodes.Count > 0)
					{
						if (nodes[0].Key == Guid.Empty.ToString() || nodes[0].Key.StartsWith("-"))
						{
							this.ViewState["_nodeCollection"] = nodes;
						}
						else
						{
							node.ChildNodes.AddRange(nodes);
							this.ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(new FilterExpressionNode[] { node });
						}
					}
					else
					{
						node.ChildNodes.AddRange(nodes);
						this.ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(new FilterExpressionNode[] { node });
					}


				}
				return (FilterExpressionNodeCollection)this.ViewState["_nodeCollection"];
			}
		}

		public FilterExpressionNodeCollection NewElementsCollection
		{
			get 
			{
				if (this.ViewState["_NewElementsCollection"] == null)
				{
					// Cached in view state the same way as the node tree; the second argument
					// passed to the provider is null.
					this.ViewState["_NewElementsCollection"] = Provider.GetNewElements(expressionPlace, null);
				}
				return (FilterExpressionNodeCollection)this.ViewState["_NewElementsCollection"];
			}
		}


		public void ClearNewElementsCollection()
		{
			this.ViewState["_NewElementsCollection"] = null;
		}

		/// <summary>
		/// Dropping both caches makes the next read reload from the provider. Rebinding happens
		/// only when a data source is set, because expressionPlace and expressionKey come from it.
		/// </summary>
		public void ClearNodeCollection()
		{
			this.ViewState["_nodeCollection"] = null;
			this.ClearNewElementsCollection();

			if (DataSource != null)
			{
				this.PerformControls();
			}
		}

		
		public void Save()
		{ 
			// Only the children of the single root node are passed to the provider. Clearing
			// afterwards reloads what the provider stored.
			Provider.SaveFilters(expressionPlace,this.expressionKey, this.NodeCollection[0].ChildNodes);
			this.ClearNodeCollection();
		}

		#endregion
		#region Constant expressions
		/// <summary>
		/// Prefix for the client script block key.
		/// </summary>
		private const string _constantGuid = "689736B5-5CB3-40ba-8854-5C4392D665DC";
		#endregion
		#region overrides

		protected override void OnLoad(EventArgs e)
		{
			// Forced on because the node tree, the new elements and the data source are kept only
			// in view state.
			EnableViewState = true;
			base.OnLoad(e);
		}
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
				// The script is attached only when items were created.
				if (this.Controls.Count > 0)
				{
					// The script block is registered once per builder, keyed by the constant Guid
					// and the builder's client ID.
					ScriptManager.RegisterClientScriptBlock(this, this.GetType(), _constantGuid + "_block_" + this.ClientID, string.Format(@"Prirador.CopyMove.QueryBuilder.attachEvents('{0}');", 
						this.ClientID), true);
				}
		}

		public void PerformControls()
		{
			DataBind();
		}

		#endregion

		#region Data Bind overrides
		
		protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
		{
			// On a DataBind call the source is saved. On later requests it is restored as text, so
			// expressionPlace and expressionKey still work.
			if (dataBinding)
			{
				this.ViewState["_dataSource"] = dataSource;
			}
			else if (this.ViewState["_dataSource"] != null)
			{
				this.DataSource = ViewState["_dataSource"].ToString();
			}
			// Existing children mean the tree is already built, so 0 is returned without
			// rebuilding.
			if (Controls.Count > 0)
				return 0;

			// Resetting the counter gives items the same IDs (fei_1, fei_2, ...) on every request,
			// which keeps view state and postback events matched to the right item.
			itemCounter = 0;
			ProcessNodeCollection(this.NodeCollection[0]);
			return 1;
		}

		/// <summary>
		/// Pre-order walk: one item for the node, then its children, then possibly an add item. For
		/// a root group with two conditions the IDs are fei_1 (root), fei_2 and fei_3 (conditions)
		/// and fei_4 (add item for the root), provided the fixed-key lookup finds no condition.
		/// </summary>
		private void ProcessNodeCollection(FilterExpressionNode parentNode)
		{
			if (parentNode == null)
				return;

			FilterExpressionItem itemBlock = new FilterExpressionItem(this);

			itemBlock.CurrentNode = parentNode;
			itemCounter += 1;
			itemBlock.ID = string.Format("fei_{0}", itemCounter);
			itemBlock.ExpressionPlace = expressionPlace;
			itemBlock.DataBind();
			Controls.Add(itemBlock);

			if (parentNode.ChildNodes != null)
			{
				foreach (FilterExpressionNode
					node in parentNode.ChildNodes)
				{
					ProcessNodeCollection(node);
				}
			}

			// Add items follow groups and the Guid.Empty root, never ordinary conditions. The add
			// item is skipped when the fixed key is found among the descendants as a condition
			// node.
			if (parentNode.NodeType != FilterExpressionNodeType.Condition || parentNode.Key == Guid.Empty.ToString())
			{
				FilterExpressionNode currentElement = parentNode.ChildNodes.Find("F8BA7413-CB13-4077-B67A-F238BBFF3A02", true);
				if (parentNode.ChildNodes == null || currentElement == null || currentElement.NodeType != FilterExpressionNodeType.Condition)
				{
					FilterExpressionItem plusItem = new FilterExpressionItem(this);
					plusItem.AddElement = true;

					plusItem.CurrentNode = parentNode;
					plusItem.ExpressionPlace = expressionPlace;
					itemCounter += 1;
					plusItem.ID = string.Format("fei_{0}", itemCounter);
					plusItem.DataBind();
					Controls.Add(plusItem);

				}
			}
		}
		#endregion
	}
}
