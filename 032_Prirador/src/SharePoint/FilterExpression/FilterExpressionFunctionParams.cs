/*
 * Hosts the parameter editor for one function node of a filter expression. The constructor records
 * the builder and the node, and child creation loads the editor user control named by the node's
 * method. It pushes the current parameter value into that control, lets it bind against the
 * builder's expression place and key, then reads the value back. Node, method and value live in
 * view state so they survive postbacks, while the builder reference is kept only in a field. Later
 * value changes from the loaded control arrive as bubbled events and overwrite the stored value.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionFunctionParams : WebControl
    {
        public FilterExpressionNode NodeElement
        {
            get
            {
                // Throws rather than returning null, so reading the node before it has been stored
                // fails at once.
                if (ViewState["NodeElement"] == null)
                    throw new ArgumentNullException("NodeElement");
                return (FilterExpressionNode) ViewState["NodeElement"];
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
                    throw new ArgumentNullException("NodeMethodElement");
                return
                    (MethodElement)ViewState["NodeMethodElement"];
            }
            set { ViewState["NodeMethodElement"] = value; }
        }

        public MethodElementParams Value
        {
            get
            {
                // An unset value yields a fresh empty params object instead of null, but that
                // object is not stored, so changes to it are lost unless it is assigned back.
                if (ViewState["_value"] == null)
                    return new MethodElementParams();
                return (MethodElementParams) ViewState["_value"];
            }
            set { ViewState["_value"] = value; }
        }

        /// <summary>
        /// Kept only in this field and not in view state, so it has to be supplied by the
        /// constructor on every request.
        /// </summary>
        private FilterExpressionBuilder controlContainer;

        public FilterExpressionBuilder ControlContainer
        {
            get { return controlContainer; }
            set { controlContainer = value; }
        }

        protected Label lblValue;

        protected Control customControl;

        protected override void CreateChildControls()
        {
            lblValue = new Label();
            // Clicking the label shows the element just before it in the DOM inline and hides the
            // label itself.
            lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
            lblValue.CssClass = "dropLabel";
            lblValue.Visible = false;

            // Without a control path no child control is created.
            if (!String.IsNullOrEmpty(NodeMethodElement.CustomControlPath))
            {
                customControl = ControlContainer.Page.LoadControl(NodeMethodElement.CustomControlPath);

                if (customControl is IFunctionValue)
                {
                    // Deriving the ID from this control's ID keeps it stable across postbacks, so
                    // posted data and view state map back to the same child.
                    customControl.ID = ID + "_customControl";
                    if (Value != null)
                    {
                        ((IFunctionValue)customControl).Value = Value;
                    }
                    // The child is added to the tree before BindData is called on it.
                    Controls.Add(customControl);
                    ((IFunctionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement);
                    // Reading the value back captures whatever BindData changed or defaulted.
                    Value = ((IFunctionValue)customControl).Value;
                }
                else
                {
                    throw new ArgumentException(string.Format("Primitive '{0}' must implement IFunctionValue ", NodeMethodElement.CustomControlPath));
                }
            }
        }

        public FilterExpressionFunctionParams(FilterExpressionBuilder fexprBuilder, FilterExpressionNode nodeElement)
        {
            ControlContainer = fexprBuilder;
            NodeMethodElement = nodeElement.Method;
            NodeElement = nodeElement;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Forces child creation during load, so the custom control exists before postback
            // events are raised and bubbled up from it.
            EnsureChildControls();
        }

        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            if (source is IFunctionValue )
            {
                // Returning true stops the bubble here, so parent controls do not receive it.
                Value = ((IFunctionValue)source).Value;
                return true;
            }
            return false;
        }
    }
}
