/*
 * Edits the parameters of one filter expression function node. The constructor records the
 * builder, the node and the node's method, and the node, method and current parameter value are
 * kept in view state. When child controls are created and the method names a custom control path,
 * that user control is loaded through the builder's page, seeded with the stored value, bound to
 * the builder's expressionPlace, expressionKey and the node, and its value is copied back. Later
 * value changes arrive as events bubbled up from the custom control.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionFunctionParams : WebControl
    {
        protected Label lblValue;
        private FilterExpressionBuilder container;

        #region Properties

        public FilterExpressionNode NodeElement
        {
            get
            {
                // Throws instead of returning null; the constructor sets this before any other
                // member reads it.
                if (ViewState["NodeElement"] == null)
                {
                    throw new ArgumentNullException("NodeElement");
                }
                return (FilterExpressionNode)ViewState["NodeElement"];
            }
            set
            {
                ViewState["NodeElement"] = value;
            }
        }

        public MethodElement NodeMethodElement
        {
            get
            {
                if (ViewState["NodeMethodElement"] == null)
                {
                    throw new ArgumentNullException("NodeMethodElement");
                }
                return (MethodElement)ViewState["NodeMethodElement"];
            }
            set
            {
                ViewState["NodeMethodElement"] = value;
            }
        }

        public MethodElementParams Value
        {
            get
            {
                // A missing value yields a fresh empty MethodElementParams on each read without
                // storing it, so Value is never null.
                if (ViewState["_value"] == null)
                {
                    return new MethodElementParams();
                }
                return (MethodElementParams)ViewState["_value"];
            }
            set
            {
                ViewState["_value"] = value;
            }
        }

        public FilterExpressionBuilder ControlContainer
        {
            get { return container; }
            set { container = value; }
        }

        #endregion

        protected override void CreateChildControls()
        {
            lblValue = new Label();
            // The client-side click hides the label and shows the element rendered just before it.
            lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");

            lblValue.CssClass = "dropLabel";
            lblValue.Visible = false;

            // Without a custom control path, no child controls besides the label are created.
            if (!string.IsNullOrEmpty(NodeMethodElement.CustomControlPath))
            {
                customControl = ControlContainer.Page.LoadControl(NodeMethodElement.CustomControlPath);

                if (customControl is IFunctionValue)
                {
                    // The ID is derived from this control's ID so it stays unique per instance,
                    // e.g. "p1" gives "p1_customControl".
                    customControl.ID = ID + "_customControl";

                    // Since the Value getter never returns null, the stored value or an empty one
                    // is always passed in.
                    if (Value != null)
                    {
                        ((IFunctionValue)customControl).Value = Value;
                    }

                    Controls.Add(customControl);
                }
                else
                {
                    // A loaded control that does not implement IFunctionValue is rejected.
                    throw new ArgumentException(string.Format(
                        "Primitive '{0}' must implement IFunctionValue ", NodeMethodElement.CustomControlPath));
                }
                ((IFunctionValue)customControl).BindData(
                    ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement);

                // Captures the value after binding so that view state holds what the custom
                // control settled on.
                Value = ((IFunctionValue)customControl).Value;
            }
        }

        public FilterExpressionFunctionParams(FilterExpressionBuilder container, FilterExpressionNode element)
        {
            ControlContainer = container;
            // The method and node are stored in view state here, before CreateChildControls reads
            // them.
            NodeMethodElement = element.Method;
            NodeElement = element;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Creates the custom control during load, so its bubbled events and posted state can
            // be handled.
            EnsureChildControls();
        }

        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            // Only events from IFunctionValue sources are consumed, and returning true stops them
            // bubbling further; all other events continue up.
            if (source is IFunctionValue)
            {
                Value = ((IFunctionValue) source).Value;
                return true;
            }

            return false;
        }

        protected Control customControl;
    }
}
