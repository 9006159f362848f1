/*
 * A web control that edits the value of one condition in a filter expression tree. The input it
 * builds depends on the ConditionElement's Type, and its Value is written back to the
 * FilterExpressionNode. Element, NodeElement and Value live in ViewState, while the
 * FilterExpressionBuilder reference is used to load custom controls and to supply the place and
 * key. CreateChildControls builds the input and a clickable label that shows the current value,
 * and fills in a default Value when none is stored. OnLoad then wires change events, whose
 * handlers update the label, Value and NodeElement.Value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
    public class FilterExpressionConditionalHandler : WebControl
    {
        /// <summary>
        /// The owning builder; supplies the Page used by LoadControl and the expressionPlace and
        /// expressionKey passed to custom controls.
        /// </summary>
        private FilterExpressionBuilder expressionBuilder;
        

        #region Properties

        /// <summary>
        /// Throws ArgumentNullException instead of returning null when no element has been stored,
        /// so CreateChildControls cannot run on an unset element.
        /// </summary>
        public ConditionElement Element
        {
            get
            {
                if (ViewState["Element"] == null)
                    throw new ArgumentNullException("Element");
                return (ConditionElement)ViewState["Element"];
            }
            set
            {
                ViewState["Element"] = value;
            }
        }

        public FilterExpressionNode NodeElement
        {
            get
            {
                if (ViewState["NodeElement"] == null)
                    throw new ArgumentNullException("NodeElement");

                return (FilterExpressionNode)ViewState["NodeElement"];
            }
            set
            {
                ViewState["NodeElement"] = value;
            }
        }

        /// <summary>
        /// Holds a different type depending on Element.Type: a string or the int 0 default for
        /// Integer, a string for Text and SingleSelect, a string array for MultiSelect, and
        /// whatever the custom control reports for Custom.
        /// </summary>
        public object Value
        {
            get
            {
                if (ViewState["_value"] == null)
                    return null;
                return ViewState["_value"];
            }
            set
            {
                ViewState["_value"] = value;
            }
        }        

        #endregion

        #region Inits

        /// <summary>
        /// Keeps the three values the children need; nothing is built until CreateChildControls.
        /// </summary>
        public FilterExpressionConditionalHandler(ConditionElement Element, FilterExpressionNode Node, FilterExpressionBuilder Container)
        {
            this.Element = Element;
            this.NodeElement = Node;
            this.expressionBuilder = Container;
        }

        #endregion

        #region Controls

        protected TextBox tbValue;
        protected DropDownList ddSingleSelect;
        protected ListBox ddMultipleSelect;
        protected RegularExpressionValidator intValidator;
        protected Label lblValue;
        protected Control customControl;

        protected override void CreateChildControls()
        {
            lblValue = new Label();
            // Clicking the label hides it and shows the element just before it. This relies on
            // each case adding its input to Controls before the label, so the input renders
            // immediately before it.
            lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
            lblValue.CssClass = "dropLabel";

            switch (Element.Type)
            {
                case ConditionElementType.Integer:
                    tbValue = new TextBox();
                    tbValue.ID = "tbValue_Integer";
                    this.Controls.Add(tbValue);

                    tbValue.CssClass = "dropLabelText";
                    tbValue.Attributes.Add("changeVisibility", "1");
                    tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
                    tbValue.AutoPostBack = false;

                    // Posts back on blur only when the client-side 'intValidator' group passes, so
                    // non-digit text does not trigger a postback from the browser.
                    tbValue.Attributes.Add("onblur", string.Format("if (Page_ClientValidate('intValidator')) {{ {0}; }}", this.Page.ClientScript.GetPostBackEventReference(tbValue, String.Empty)));

                    //Leave the original value if the user does not change
                    if (Value != null)
                    {
                        tbValue.Text = Value.ToString();
                    }

                    // With no stored value, the label shows 0 and Value is set to the int 0, so a
                    // new Integer condition has a value before any edit.
                    if (Value == null)
                    {
                        lblValue.Text = "0";
                        Value = 0;
                    }
                    else
                        lblValue.Text = System.Web.HttpUtility.HtmlEncode(Value.ToString());

                    lblValue.ID = "lblValue_Integer";
                    this.Controls.Add(lblValue);

                    intValidator = new RegularExpressionValidator();
                    intValidator.ControlToValidate = "tbValue_Integer";
                    intValidator.ErrorMessage = "*";
                    intValidator.ValidationGroup = "intValidator";
                    // Client check for one or more digits; an empty box causes no validator error,
                    // and tbValue_TextChanged applies its own digit check on the server.
                    intValidator.ValidationExpression = @"[0-9]+";
                    this.Controls.Add(intValidator);
                    break;
                case ConditionElementType.MultiSelect:
                    //remove click event for lblValue
                    lblValue.Attributes.Remove("onclick");
                    // Same toggle as the default handler, but the list box is also positioned
                    // absolutely, so the four-row list floats over the row instead of pushing it
                    // down.
                    lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.previousSibling.style.position = 'absolute'; this.style.display = 'none';");

                    ddMultipleSelect = new ListBox();
                    ddMultipleSelect.ID = "ddMultipleSelect";
                    this.Controls.Add(ddMultipleSelect);
                    ddMultipleSelect.DataSource = Element.Items;
                    ddMultipleSelect.DataTextField = "Name";
                    ddMultipleSelect.DataValueField = "Key";
                    ddMultipleSelect.DataBind();

                    ddMultipleSelect.Attributes.Add("size", "4");

                    ddMultipleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
                    // Posting back on blur raises SelectedIndexChanged on the server when the
                    // selection changed, which runs ddMultipleSelect_SelectedIndexChanged.
                    ddMultipleSelect.Attributes.Add("onblur", this.Page.ClientScript.GetPostBackEventReference(ddMultipleSelect, string.Empty));
                    ddMultipleSelect.Attributes.Add("changeVisibility", "1");
                    ddMultipleSelect.SelectionMode = ListSelectionMode.Multiple;

                    //Set selected values
                    if (Value != null && Value is string[])
                    {
                        List<string> multiValuesForDiplay = new List<string>();
                        foreach (string v in (string[])Value)
                        {
                            multiValuesForDiplay.Add(v);
                        }

                        // Each item is then set to selected or not depending on whether its key is
                        // in the stored array, so the result matches the array exactly.
                        ddMultipleSelect.SelectedIndex = 0;

                        //set selected items in dropdown
                        foreach (ListItem item in ddMultipleSelect.Items)
                        {
                            if (multiValuesForDiplay.Contains(item.Value))
                                item.Selected = true;
                            else
                                item.Selected = false;
                        }

                        SetText(multiValuesForDiplay);
                    }
                    else
                        if (ddMultipleSelect.Items.Count > 0)
                        {
                            List<string> items = new List<string>();
                            items.Add(ddMultipleSelect.Items[0].Value);
                            Value = items.ToArray();
                            lblValue.Text = ddMultipleSelect.Items[0].Text;
                        }

                    lblValue.ID = "lblValue_SingleSelect";
                    this.Controls.Add(lblValue);
                    break;
                case ConditionElementType.SingleSelect:
                    ddSingleSelect = new DropDownList();
                    ddSingleSelect.ID = "ddSingleSelect";
                    this.Controls.Add(ddSingleSelect);
                    // With AutoPostBack, a change in the drop-down posts back at once and runs
                    // ddSingleSelect_SelectedIndexChanged.
                    ddSingleSelect.AutoPostBack = true;
                    
                    ddSingleSelect.DataSource = Element.Items;
                    ddSingleSelect.DataTextField = "Name";
                    ddSingleSelect.DataValueField = "Key";
                    ddSingleSelect.DataBind();
                    
                    ddSingleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
                    ddSingleSelect.Attributes.Add("changeVisibility", "1");

                    if (Value != null)
                    {
                        // All items are cleared and only the one whose key equals Value's string
                        // form is selected. If no key matches, none is marked and the label stays
                        // empty.
                        ddSingleSelect.SelectedIndex = 0;
                        foreach (ListItem i in ddSingleSelect.Items)
                        {
                            i.Selected = false;
                            if (i.Value == Value.ToString())
                            {
                                i.Selected = true;
                                lblValue.Text = i.Text;
                            }
                        }
                    }
                    else
                        if (ddSingleSelect.Items.Count > 0)
                        {
                            Value = ddSingleSelect.Items[0].Value;
                            lblValue.Text = ddSingleSelect.Items[0].Text;
                        }

                    lblValue.ID = "lblValue_SingleSelect";
                    this.Controls.Add(lblValue);
                    break;
                case ConditionElementType.Text:
                    tbValue = new TextBox();
                    tbValue.ID = "tbValue_Text";
                    this.Controls.Add(tbValue);

                    tbValue.CssClass = "dropLabelText";
                    tbValue.Attributes.Add("changeVisibility", "1");
                    tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
                    // Unlike the Integer box, this posts back on every change and has no client
                    // validation.
                    tbValue.AutoPostBack = true;
                    tbValue.Attributes.Add("placeholder","Enter text value");

                    //Leave the original value if the user does not change
                    if (Value == null)
                    {
                        lblValue.Text = "(Empty)";
                    }
                    else
                    {
                        // The box gets the decoded text and the label the encoded text, so markup
                        // typed by the user is shown literally in the label rather than rendered.
                        tbValue.Text = System.Web.HttpUtility.HtmlDecode(Value.ToString());
                        lblValue.Text = System.Web.HttpUtility.HtmlEncode(Value.ToString());
                    }

                    lblValue.ID = "lblValue_Text";
                    this.Controls.Add(lblValue);
                    break;
                case ConditionElementType.Custom:
                    {
                        lblValue.Visible = false;

                        // These two keys need no input, so no control is added and the label stays
                        // hidden.
                        if (Element.Key == "IsNull" || Element.Key == "IsNotNull")
                            break;

                        if (!String.IsNullOrEmpty(Element.CustomControlPath))
                        {
                            customControl = expressionBuilder.Page.LoadControl(Element.CustomControlPath);
                            if (customControl is IConditionValue)
                            {
                                customControl.ID = this.ID + "_customControl";
                                // A stored value is pushed into the control before BindData, so
                                // the control starts from the saved condition instead of its own
                                // default.
                                if (Value != null)
                                {
                                    ((IConditionValue)customControl).Value = Value;
                                }
                                this.Controls.Add(customControl);

                                ((IConditionValue)customControl).BindData(expressionBuilder.expressionPlace, expressionBuilder.expressionKey, NodeElement, Element);

                                // Read back after BindData, so the handler's Value matches
                                // whatever the control chose while binding.
                                Value = ((IConditionValue)customControl).Value;
                            }
                            else
                            {
                                throw new ArgumentException(String.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
                            }
                        }
                        if (!String.IsNullOrEmpty(Element.CustomControlType))
                        {
                            // For example, 'My.Ns.Picker, MyAssembly' yields 'My.Ns.Picker' and '
                            // MyAssembly', trimmed below; extra version parts after the assembly
                            // name stay in the second part and go to Assembly.Load.
                            string[] typeParts = ParseTypeName(Element.CustomControlType);
                            if (typeParts.Length < 2)
                                throw new ArgumentException("Unable to parse type name.  Use 'type,assembly'");

                            string assemblyName = typeParts[1].Trim();
                            System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(assemblyName);

                            if (assembly == null)
                                throw new ArgumentException("Unable to load assembly " + assemblyName);

                            string typeName = typeParts[0].Trim();
                            Type type = assembly.GetType(typeName);

                            if (type == null)
                                throw new ArgumentException("Unable to load type " + typeName);

                            // Requires a public parameterless constructor on the type, and the
                            // cast throws if the type is not a Control.
                            customControl = (Control)Activator.CreateInstance(type);

                            if (customControl is IConditionValue)
                            {
                                customControl.ID = this.ID + "_customControl";
                                if (Value != null)
                                {
                                    ((IConditionValue)customControl).Value = Value;
                                }
                                this.Controls.Add(customControl);

                                ((IConditionValue)customControl).BindData(expressionBuilder.expressionPlace, expressionBuilder.expressionKey, NodeElement, Element);

                                Value = ((IConditionValue)customControl).Value;
                            }
                            else
                            {
                                throw new ArgumentException(String.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
                            }
                        }
                        break;
                    }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Events are wired in OnLoad, which is early enough: ASP.NET raises postback change events
        /// after Load. EnsureChildControls guarantees the inputs exist first.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();

            if (tbValue != null)
            {
                tbValue.TextChanged += new EventHandler(tbValue_TextChanged);
            }

            if (ddSingleSelect != null)
            {
                ddSingleSelect.SelectedIndexChanged += new EventHandler(ddSingleSelect_SelectedIndexChanged);
            }

            if (ddMultipleSelect != null)
            {
                ddMultipleSelect.SelectedIndexChanged += new EventHandler(ddMultipleSelect_SelectedIndexChanged);
            }
        }

        /// <summary>
        /// A custom control can report a new value by bubbling an event with itself as the source.
        /// Value is then updated from it and true stops the bubbling, while NodeElement.Value is
        /// left as it was.
        /// </summary>
        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            IConditionValue icV = source as IConditionValue;
            if (icV != null)
            {
                Value = ((IConditionValue)source).Value;
                return true;
            }
            return false;
        }

        protected override void OnPreRender(EventArgs e)
        {

        }

        #endregion

        #region MultiDropDown functions

        /// <summary>
        /// Collects every selected key in list order, updates the label, and stores the array both
        /// in Value and on the node, so the tree cached by the builder sees the change.
        /// </summary>
        private void ddMultipleSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            List<string> selectedItemsValues = new List<string>(); // Selected items
            foreach (ListItem li in ddMultipleSelect.Items)
            {
                if (li.Selected)
                {
                    selectedItemsValues.Add(li.Value);
                }
            }

            SetText(selectedItemsValues);
            Value = selectedItemsValues.ToArray();
            NodeElement.Value = Value;
        }

        /// <summary>
        /// Shows the text of the item whose key equals the first value, plus a count of the rest.
        /// For example, keys a, b and c give 'A (2 More...)'. An empty list shows 'No Records', and
        /// a first key matching no item leaves the previous label text.
        /// </summary>
        private void SetText(List<string> multiValuesForDiplay)
        {
            
            //calculate selected values
            if (multiValuesForDiplay.Count <= 0)
                lblValue.Text = "No Records";
            else
            {
                if (multiValuesForDiplay.Count >= 1)
                {
                    foreach (ListItem li in ddMultipleSelect.Items)
                    {
                        if (li.Value == multiValuesForDiplay[0])
                        {
                            lblValue.Text = li.Text;
                        }
                    }
                }
            }

            if ((multiValuesForDiplay.Count) > 1)
                lblValue.Text = lblValue.Text + string.Format(" ({0} {1}...)", multiValuesForDiplay.Count - 1, "More");
        }       

        #endregion

        #region Single DropDown functions

        /// <summary>
        /// Runs after an auto postback. It copies the selected item's text to the label and its key
        /// to both Value and the node.
        /// </summary>
        void ddSingleSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            lblValue.Text = ddSingleSelect.SelectedItem.Text;
            Value = ddSingleSelect.SelectedItem.Value;
            NodeElement.Value = Value;
        }        

        #endregion

        #region TextBox events

        void tbValue_TextChanged(object sender, EventArgs e)
        {
            // Text that is not all digits is ignored for Integer elements, leaving Value and the
            // label unchanged. An empty box matches this pattern and is stored as an empty string.
            if (Element.Type == ConditionElementType.Integer && !System.Text.RegularExpressions.Regex.IsMatch(tbValue.Text, "^[0-9]*$"))
                return;
            string val = tbValue.Text;            
            lblValue.Text = System.Web.HttpUtility.HtmlEncode(tbValue.Text);
            // From here Value holds a string, even for Integer elements whose default was the int
            // 0.
            Value = val;
            NodeElement.Value = Value;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Splits 'type,assembly' at the first comma after the last ']'. For 'A, B' there is no
        /// ']', so the search starts at index 0 and returns 'A' and ' B'. A string without any
        /// comma comes back as a single part, which the caller rejects.
        /// </summary>
        private static string[] ParseTypeName(string typeNameStr)
        {
            List<string> parts = new List<string>();

            int lastComma = typeNameStr.LastIndexOf(',');
            if (lastComma >= 0)
            {
                int cbracket = typeNameStr.LastIndexOf(']');

                if (cbracket > lastComma)
                {
                    parts.AddRange(typeNameStr.Split(','));
                }

                int ni = typeNameStr.IndexOf(',', cbracket + 1);
                parts.Add(typeNameStr.Substring(0, ni));
                parts.Add(typeNameStr.Substring(ni + 1));
            }
            else
            {
                parts.Add(typeNameStr);
            }

            return parts.ToArray();
        }

        #endregion
    }

}
