/*
 * Edits the value of one condition in the filter builder. It keeps the condition definition, its
 * node and the current Value in view state. CreateChildControls builds a hidden editor (text box,
 * list box, drop-down or custom control) next to a label that shows the value and that client
 * script clicks to reveal the editor. Change events wired in OnLoad, and bubbled events from
 * custom controls, copy the edited value back into Value and the label. Missing values get
 * defaults on the first build.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Reflection;
using Prirador.SharePoint.FileCopyMove;
using Prirador.SharePoint.FileCopyMove.Helpers;

namespace Prirador.SharePoint.FilterExpression
{
	public class FilterExpressionConditionalHandler : WebControl
	{
		#region controls declare
		protected TextBox tbValue;
		protected DropDownList ddSingleSelect;
		protected ListBox ddMultipleSelect;
		protected RegularExpressionValidator intValidator;
		protected Label lblValue;
		protected Control customControl;
		#endregion
		#region Private variables
		private FilterExpressionBuilder _container;
		#endregion
		#region override

		public override void RenderBeginTag(HtmlTextWriter writer)
		{
		    writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "vsQueryItem");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
		}

		#endregion
		#region Public properties
		/// <summary>
		/// Throws when read before being set, so it must be assigned, as the constructor does,
		/// before child controls are built.
		/// </summary>
		public ConditionElement Element
    {
			get { 
				if(ViewState["Element"]==null)
					throw new ArgumentNullException("Element");
				return (ConditionElement) ViewState["Element"]; }
			set { ViewState["Element"] = value; }
		}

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

		/// <summary>
		/// Holds a number, a string or a string array of keys, depending on the element type, or
		/// whatever a custom control returns.
		/// </summary>
		public object Value
		{
			get
			{
				if (ViewState["_value"] == null)
				{
					return null;
				}
				else
				{
					return ViewState["_value"];
				}
			}
			set 
			{
				ViewState["_value"] = value;
			}
		}

	  /// <summary>
	  /// The owning builder. It supplies the Page for LoadControl and the place and key passed to
	  /// custom controls.
	  /// </summary>
	  private FilterExpressionBuilder Container
		{
			get { return _container; }
			set { _container = value; }
		}
		#endregion

	  public FilterExpressionConditionalHandler(ConditionElement Element, FilterExpressionNode Node, FilterExpressionBuilder Container)
	  {
		this.Element = Element;
		this.NodeElement = Node;
		this.Container = Container;
	  }

    protected override void CreateChildControls()
    {
		lblValue = new Label();
		// The client handler receives the label; the multi-select case swaps in a handler that
		// also passes true.
		lblValue.Attributes.Add("onclick", "Prirador.CopyMove.QueryBuilder.onCondClick(this)");
		lblValue.CssClass = "dropLabel";
      switch (Element.Type)
      {
        // No AutoPostBack here; the blur handler posts back only when the intValidator group
        // passes. Without a stored value the label shows "0" and Value becomes the int 0, so an
        // untouched field yields zero.
        case ConditionElementType.Integer:
          tbValue = new TextBox();
		  tbValue.ID = "tbValue_Integer";
          Controls.Add(tbValue);
          tbValue.CssClass = "vsTextBox";
          tbValue.Attributes.Add("changeVisibility", "1");
          tbValue.Hide();
          tbValue.AutoPostBack = false;
          tbValue.Attributes.Add("onblur", string.Format(@"if (Page_ClientValidate('intValidator')) {{ {0}; }}", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty)));
          if (Value != null)
            tbValue.Text = Value.ToString();
					if (Value == null)
					{
						lblValue.Text = "0";
						Value = 0;
					}
					else
					{
						lblValue.Text = Value.ToString();
					}
					lblValue.ID = "lblValue_Integer";
					Controls.Add(lblValue);
          intValidator = new RegularExpressionValidator();
          intValidator.ControlToValidate = "tbValue_Integer";
          intValidator.ErrorMessage = "*";
          intValidator.ValidationGroup = "intValidator";
          // Digits only; OnTextChanged checks the text again on the server with an anchored
          // pattern.
          intValidator.ValidationExpression = "[0-9]+";
          Controls.Add(intValidator);
          break;
        // Value is a string array of selected item keys. The label shows the first selected item's
        // name plus a count of the rest.
        case ConditionElementType.MultiSelect:
			lblValue.Attributes.Remove("onclick");
			lblValue.Attributes.Add("onclick", "Prirador.CopyMove.QueryBuilder.onCondClick(this,true)");
          ddMultipleSelect = new ListBox();
          ddMultipleSelect.ID = "ddMultipleSelect";
          Controls.Add(ddMultipleSelect);
          ddMultipleSelect.DataSource = Element.Items;
          ddMultipleSelect.DataTextField = "Name";
          ddMultipleSelect.DataValueField = "Key";
          ddMultipleSelect.DataBind();
          ddMultipleSelect.Attributes.Add("size", "4");
          ddMultipleSelect.Hide();
          ddMultipleSelect.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(ddMultipleSelect, string.Empty));
          ddMultipleSelect.Attributes.Add("changeVisibility", "1");
          ddMultipleSelect.SelectionMode = ListSelectionMode.Multiple;
          // A stored array selects every list item whose key it contains. Without one, the first
          // item is chosen and stored; nothing is chosen when the list is empty.
          if (Value != null && Value is string[])
          {
            List<string> selected = new List<string>();
            foreach (string val in (string[])Value)
              selected.Add(val);

            ddMultipleSelect.SelectedIndex = 0;
              foreach (ListItem item in ddMultipleSelect.Items)
              {
                  if (selected.Contains(item.Value))
                  {
                      item.Selected = true;
                  }
                  else
                  {
                      item.Selected = false;
                  }
              }
				ProcessMultipleSelectValue(selected);
          }
          else
          {
			  if (ddMultipleSelect.Items.Count > 0)
			  {
				  List<string> selected = new List<string>();
				  selected.Add(ddMultipleSelect.Items[0].Value);
				  Value = selected.ToArray();
				  lblValue.Text = ddMultipleSelect.Items[0].Text;
			  }
          }


		  	lblValue.ID = "lblValue_SingleSelect";
			Controls.Add(lblValue);
          break;
        // Posts back on change. A stored value selects the item with that key and shows its name;
        // if no item matches, the label text is left unset. Without a value, the first item
        // becomes the default.
        case ConditionElementType.SingleSelect:
          ddSingleSelect = new DropDownList();
		  ddSingleSelect.ID = "ddSingleSelect";
          ddSingleSelect.AutoPostBack = true;
          ddSingleSelect.DataSource = Element.Items;
          ddSingleSelect.DataTextField = "Name";
          ddSingleSelect.DataValueField = "Key";
          ddSingleSelect.DataBind();
          ddSingleSelect.Hide();
          ddSingleSelect.Attributes.Add("changeVisibility", "1");
          Controls.Add(ddSingleSelect);
          if (Value != null)
          {
            ddSingleSelect.SelectedIndex = 0;
            foreach (ListItem item in ddSingleSelect.Items)
            {
              item.Selected = false;
              if (item.Value == Value.ToString())
              {
                item.Selected = true;
                lblValue.Text = item.Text;
              }
            }
          }
          else
          {
		    if(ddSingleSelect.Items.Count > 0)
            {
				Value = ddSingleSelect.Items[0].Value;
				lblValue.Text = ddSingleSelect.Items[0].Text;
            }
          }
		  lblValue.ID = "lblValue_SingleSelect";
		  Controls.Add(lblValue);
          break;
        // The text box shows the HTML-decoded value and the label the HTML-encoded one. With no
        // value, the localized "text" string becomes both the label and the default Value.
        case ConditionElementType.Text:
          tbValue = new TextBox();
		  tbValue.ID = "tbValue_Text"; 
          Controls.Add(tbValue);
          tbValue.CssClass = "vsTextBox";
          tbValue.Attributes.Add("changeVisibility", "1");
          tbValue.Hide();
          tbValue.AutoPostBack = true;
          tbValue.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty));
          if (Value != null)
            tbValue.Text = HttpUtility.HtmlDecode(Value.ToString());
					if (Value == null)
					{
						lblValue.Text = ResourceHelper.GetLocalizedString("text");
						Value = lblValue.Text;
					}
					else
					{
						lblValue.Text = HttpUtility.HtmlEncode(Value.ToString());
					}
					lblValue.ID = "lblValue_Text";
					Controls.Add(lblValue);
					break;
				case ConditionElementType.Custom:
						// The label is hidden for custom conditions; only the custom control is
						// shown.
						lblValue.Visible = false;
						// Special processing of IsNull & IsNotNull condition operators
						if (Element.Key == "IsNull" || Element.Key == "IsNotNull")
							break;
						// Protocol for a loaded control: give it an ID derived from this control's
						// ID, push the current Value, add it to Controls, call BindData with the
						// builder's place and key, the node and the element, then read Value back
						// because BindData may change it.
						if (!string.IsNullOrEmpty(Element.CustomControlPath))
						{
							//control initialization
							customControl = Container.Page.LoadControl(Element.CustomControlPath);

							if (customControl is IConditionValue)
							{
								customControl.ID = this.ID + "_customControl";
								if (Value != null)
								{
									((IConditionValue)customControl).Value = Value;
								}
								Controls.Add(customControl);
								((IConditionValue)customControl).BindData(Container.expressionPlace, Container.expressionKey, NodeElement, Element);
								Value = ((IConditionValue)customControl).Value;
							}
							else
								throw new ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
						}

						// A type given as "type,assembly" is loaded by assembly name and created
						// through its parameterless constructor; it must derive from Control and
						// implement IConditionValue. When both a path and a type are set, both
						// controls are added and customControl refers to the second.
						if (!string.IsNullOrEmpty(Element.CustomControlType))
						{
							//get elements for control type
							string[] elements = GetTypeAndAssemblyNames( Element.CustomControlType);
							if (elements.Length < 2)
								throw new ArgumentException("Unable to parse type name.  Use 'type,assembly'");

							string assemblyName = elements[1].Trim();
							Assembly assembly = Assembly.Load(assemblyName);
							if (assembly == null)
								throw new ArgumentException("Unable to load assembly " + assemblyName);

							string typeName = elements[0].Trim();
							Type type = assembly.GetType(typeName);
							if (type == null)
								throw new ArgumentException("Unable to load type " + typeName);

							customControl = (Control)Activator.CreateInstance(type);
							if (customControl is IConditionValue)
							{
								customControl.ID = this.ID + "_customControl";
								if (Value != null)
								{
									((IConditionValue)customControl).Value = Value;
								}
								Controls.Add(customControl);
								((IConditionValue)customControl).BindData(Container.expressionPlace, Container.expressionKey, NodeElement, Element);
								Value = ((IConditionValue)customControl).Value;
							}
							else
								throw new ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));

						}

          break;
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      // Children are built first because the editors exist only after CreateChildControls.
      // Handlers are attached on every request because the controls are recreated each time.
      EnsureChildControls();
      if (tbValue != null)
      {
        tbValue.TextChanged += new EventHandler(OnTextChanged);
      }
      if (ddSingleSelect != null)
      {
        ddSingleSelect.SelectedIndexChanged += new EventHandler(OnSingleSelectedIndexChanged);
      }
      if(ddMultipleSelect != null)
      {
				ddMultipleSelect.SelectedIndexChanged += new EventHandler(OnMultipleSelectedIndexChanged);
			}
    }

	  /// <summary>
	  /// An event bubbled by a custom value control copies its Value here, and returning true stops
	  /// it from bubbling further. Events from other sources keep bubbling.
	  /// </summary>
	  protected override bool OnBubbleEvent(object source, EventArgs args)
	  {
		  if(source is IConditionValue)
		  {
				Value = ((IConditionValue)source).Value;
				return true;
		  }
		  return false;
	  }

    /// <summary>
    /// Does not call the base method, so PreRender handlers registered on this control are not
    /// raised.
    /// </summary>
    protected override void OnPreRender(EventArgs e)
    {
    }

		private void OnMultipleSelectedIndexChanged(
			object sender,
			EventArgs e)
		{
			// Collects the keys of all selected items in list order.
			List<string> selected = new List<string>();
			foreach (ListItem item in ddMultipleSelect.Items)
			{
				if (item.Selected)
				{
					selected.Add(item.Value);
				}
			}
			ProcessMultipleSelectValue(selected);
			Value = selected.ToArray();
		}

		private void ProcessMultipleSelectValue(List<string> selected)
		{
			// Label text by count: none gives "No Records", and one gives that item's name. Three
			// selected with the first named "A" gives "A (2 More...)". If the first key matches no
			// item, the label keeps its earlier text before the count is added.
			if (selected.Count == 0)
			{
				lblValue.Text = "No Records";
			}
			else
			{
				if (selected.Count >= 1)
				{
					foreach (ListItem item in ddMultipleSelect.Items)
					{
						if (item.Value == selected[0])
						{
							lblValue.Text = item.Text;
						}
					}
				}
			}
			if(selected.Count > 1)
			{
				lblValue.Text += string.Format(" ({0} {1}...)", selected.Count - 1, "More");
			
			}

		}
	  private void OnSingleSelectedIndexChanged(object sender, EventArgs e)
	  {
		// Uses the drop-down's currently selected item for both the label and the value.
		lblValue.Text = ddSingleSelect.SelectedItem.Text;
		Value = ddSingleSelect.SelectedItem.Value;
	  }

	  private void OnTextChanged(object sender, EventArgs e)
	  {
		// Text from the text box is stored as typed; the label shows it encoded.
		if (Element.Type == ConditionElementType.Integer && !System.Text.RegularExpressions.Regex.IsMatch(tbValue.Text, "^[0-9]*$"))
			return;
		// Integer text with anything but digits returns early above, so the previous Value and
		// label are kept.
		Value = tbValue.Text;
		lblValue.Text = HttpUtility.HtmlEncode(tbValue.Text);
	  }

	  /// <summary>
	  /// Get TypeName and AssemblyName parts from 'type, assembly' key
	  /// </summary>
	  /// <param name="typeName">The 'type, assembly' key.</param>
	  /// <returns>The type name and assembly name parts.</returns>
	  private static string[] GetTypeAndAssemblyNames(
	  string typeName)
	  {
		// When the last ']' comes before the last comma, the name is split at the first comma
		// after that ']' (or at the first comma when there is no ']'), so commas inside bracketed
		// generic arguments stay with the type. For example, "Ns.G`1[[Ns.X, A]], B" gives
		// "Ns.G`1[[Ns.X, A]]" and " B", and the caller trims both parts. With no comma only one
		// part is returned, which the caller rejects.
		List<string> result = new List<string>();
		int indx = typeName.LastIndexOf(',');
		if (indx < 0)
		{
		  result.Add(typeName);
		}
		else
		{
		  int genInd = typeName.LastIndexOf(']');
		  if (genInd > indx) //generic
		  {
			result.AddRange(typeName.Split(','));
		  }
		  int indx2 = typeName.IndexOf(',', genInd + 1);
		  result.Add(typeName.Substring(0, indx2));
		  result.Add(typeName.Substring(indx2 + 1));

		}
		return result.ToArray();
	  }
  }
}
