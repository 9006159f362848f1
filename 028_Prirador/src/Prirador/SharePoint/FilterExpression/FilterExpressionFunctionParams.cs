/*
 * WebControl that edits the parameters of a method node. It keeps the node, its MethodElement and
 * the current parameter value in ViewState. It loads the method's custom user control, which must
 * implement IFunctionValue, seeds it with the stored value, binds it to the builder's place, key
 * and node, and copies the value back. A bubbled event from an IFunctionValue child also updates
 * the stored value.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionFunctionParams : WebControl
    {
        private FilterExpressionBuilder _parentControl;
        protected Label lblValue;
        protected Control customControl;

        /// <summary>
        /// The getter throws ArgumentNullException when nothing is stored, instead of returning
        /// null. The constructor sets this value, and anything stored here must be serializable for
        /// ViewState.
        /// </summary>
        public FilterExpressionNode NodeElement
        {
            get
            {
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

        /// <summary>
        /// Never returns null. When nothing is stored it returns a new empty MethodElementParams
        /// without saving it, so the null test in CreateChildControls always passes.
        /// </summary>
        public MethodElementParams Value
        {
            get
            {
                if (ViewState["_value"] == null)
                {
                    return new MethodElementParams();
                }
                return ((MethodElementParams)ViewState["_value"]);
            }
            set
            {
                ViewState["_value"] = value;
            }
        }

        public FilterExpressionBuilder ControlContainer
        {
            get { return _parentControl; }
            set { _parentControl = value; }
        }

        protected override void CreateChildControls()
        {

            lblValue = new Label();
            lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
            lblValue.CssClass = "dropLabel";
            lblValue.Visible = false;
            
            // прорисовка дочерних элементов
            if (!string.IsNullOrEmpty(this.NodeMethodElement.CustomControlPath))
            {
                // The control is loaded through the builder's Page, so ControlContainer must
                // already be set and on a page. An empty CustomControlPath builds no editor.
                customControl = ControlContainer.Page.LoadControl(this.NodeMethodElement.CustomControlPath);
                if (customControl is IFunctionValue)
                {
                    customControl.ID = this.ID + "_customControl";
    
                    var editor = (IFunctionValue)customControl;
                    if (Value != null)
                    {
                        editor.Value = Value;
                    }

                    // The order is: seed Value, add the control to Controls, call BindData, then
                    // read Value back. Whatever BindData leaves in the editor becomes the stored
                    // value.
                    Controls.Add(customControl);
                    editor.BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement);

                    this.Value = editor.Value;
                }
                else
                {
                    throw new ArgumentException(string.Format("Primitive '{0}' must implement IFunctionValue ", NodeMethodElement.CustomControlPath));
                }
            }
        }

        /// <summary>
        /// Method is read from nodeElement before the node is stored, so a null nodeElement throws
        /// here. A null Method is stored, and the NodeMethodElement getter will throw later.
        /// </summary>
        public FilterExpressionFunctionParams(FilterExpressionBuilder parentControl, FilterExpressionNode nodeElement)
        {
            ControlContainer = parentControl;

            NodeMethodElement = nodeElement.Method;
            NodeElement = nodeElement;
        }

        protected override void OnLoad(EventArgs e)
        {
            // base.OnLoad is not called, so handlers attached to this control's Load event are not
            // raised.
            this.EnsureChildControls();
        }


        /// <summary>
        /// Returns true, stopping further bubbling, only for IFunctionValue sources. Other events
        /// continue upward.
        /// </summary>
        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            var ev = source as IFunctionValue;
            if (ev == null)
                return false;
            Value = ev.Value;
            return true;
        }
        
    }
}
