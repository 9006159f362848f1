/*
 * Hosts the parameter editor for a function node of the filter builder. The node and its Method
 * element are kept in view state. When the method names a user control path, that control is
 * loaded, given the current parameters and bound with the builder's place and key. Its Value is
 * copied back after binding and again whenever the control bubbles an event.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.FilterExpression
{
	public class FilterExpressionFunctionParams : WebControl
	{
		public override void RenderBeginTag(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "vsQueryItem");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
		}
		#region Constructor Variables

		private FilterExpressionBuilder _controlContainer;

		#endregion

		#region Public properties
		public FilterExpressionNode NodeElement
		{
			get
			{
				if (ViewState["NodeElement"] == null)
					throw new ArgumentNullException("NodeElement");
				return (FilterExpressionNode)ViewState["NodeElement"];
			}
			set { ViewState["NodeElement"] = value; }
		}

		public MethodElement NodeMethodElement
		{
			get
			{
				if (ViewState["NodeMethodElement"] == null)
					throw new ArgumentNullException("NodeMethodElement");
				return (MethodElement)ViewState["NodeMethodElement"];
			}
			set { ViewState["NodeMethodElement"] = value; }
		}

		/// <summary>
		/// Never returns null. When nothing is stored, a new empty MethodElementParams is returned
		/// on each read without being kept, so the custom control always receives a parameters
		/// object.
		/// </summary>
		public MethodElementParams Value
		{
			get
			{
				if (ViewState["_value"] == null)
				{
					return new MethodElementParams();
				}
				else
				{
					return (MethodElementParams)ViewState["_value"];
				}
			}
			set
			{
				ViewState["_value"] = value;
			}
		}

		public FilterExpressionBuilder ControlContainer
		{
			get { return _controlContainer; }
			set { _controlContainer = value; }
		}
		#endregion

		#region Controls declare
		protected Control customControl;
		#endregion

		protected override void CreateChildControls()
		{
			// Without a control path, no child controls are created.
			if (!string.IsNullOrEmpty(NodeMethodElement.CustomControlPath))
			{
				//control initialization
				customControl = ControlContainer.Page.LoadControl(NodeMethodElement.CustomControlPath);

				// The loaded control must implement IFunctionValue; any other control raises an
				// ArgumentException. It goes through the same sequence as condition controls: ID,
				// Value, add, BindData, then read Value back.
				if (customControl is IFunctionValue)
				{
					customControl.ID = this.ID + "_customControl";
					if (Value != null)
					{
						((IFunctionValue)customControl).Value = Value;
					}
					Controls.Add(customControl);
					((IFunctionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement);
					Value = ((IFunctionValue)customControl).Value;
				}
				else
					throw new ArgumentException(string.Format("Primitive '{0}' must implement IFunctionValue ", NodeMethodElement.CustomControlPath));
			}
		}

		#region ctor
		public FilterExpressionFunctionParams(FilterExpressionBuilder container, FilterExpressionNode element)
		{
			this.ControlContainer = container;
			// Reads element.Method here; if it is null, null is stored and any later read of
			// NodeMethodElement throws.
			this.NodeMethodElement = element.Method;
			this.NodeElement = element;
		}
		#endregion

		#region overrides

		protected override void OnLoad(EventArgs e)
		{
			// Child controls are built during Load. base.OnLoad is not called, so Load handlers
			// registered on this control are not raised.
			this.EnsureChildControls();
		}

		/// <summary>
		/// An event bubbled by the IFunctionValue control copies its parameters into Value and
		/// stops there; events from other sources keep bubbling.
		/// </summary>
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			if (source is IFunctionValue)
			{
				Value = ((IFunctionValue)source).Value;
				return true;
			}
			return false;
		}
		#endregion
	}
}
