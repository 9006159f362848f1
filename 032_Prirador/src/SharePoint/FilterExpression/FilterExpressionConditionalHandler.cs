/*
 * Renders one filter condition as a clickable label paired with a hidden editor (text box,
 * drop-down, multi-select list box or a loaded custom control), chosen by the condition's type.
 * The condition, its tree node and the current value live in ViewState; the editor reference does
 * not, so the constructor must supply it each time. CreateChildControls builds the editor and sets
 * a default value. OnLoad then attaches change handlers. Those handlers and OnBubbleEvent write
 * the user's choice back to Value and refresh the label text.
 */
namespace Prirador.SharePoint.FilterExpression
{
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Collections.Generic;
	using System.ComponentModel;

	/// <summary>
	/// Базовый класс для вида контролов отображения условия
	/// </summary>
	public class FilterExpressionConditionalHandler : WebControl
	{
		#region fields

		/// <summary>
		/// Held only in this field, not in ViewState; the Custom branch uses its Page,
		/// expressionPlace and expressionKey.
		/// </summary>
		private FilterExpressionBuilder dex;

		protected TextBox tbValue;
		protected DropDownList ddSingleSelect;
		protected ListBox ddMultipleSelect;
		protected RegularExpressionValidator intValidator;
		protected Label lblValue;
		protected Control customControl;
		#endregion

		/// <summary>Условие</summary>
		public ConditionElement Element
		{
			get
			{
				// A missing entry is treated as a usage error, so this getter throws rather than
				// returning null.
				if (this.ViewState["Element"] == null)
					throw new ArgumentNullException("Element");
				return (ConditionElement)this.ViewState["Element"];
			}
			set
			{
				this.ViewState["Element"] = value;
			}
		}

		/// <summary>Узел дерева</summary>
		public FilterExpressionNode NodeElement
		{
			get
			{
				if (this.ViewState["NodeElement"] == null)
					throw new ArgumentNullException("NodeElement");
				return (FilterExpressionNode)this.ViewState["NodeElement"];
			}
			set
			{
				this.ViewState["NodeElement"] = value;
			}
		}

		/// <summary>
		/// Значение выражения
		/// </summary>
		public object Value
		{
			// Holds an int (Integer default), a string (Text, SingleSelect or typed input), a
			// string[] of keys (MultiSelect) or whatever a custom control reports.
			get
			{
				if (this.ViewState["_value"] == null)
					return null;
				return this.ViewState["_value"];
			}
			set
			{
				this.ViewState["_value"] = value;
			}
		}

		FilterExpressionBuilder Editor
		{
			get { return this.dex; }
			set { this.dex = value; }
		}

		#region .ctor

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="element">Условие</param>
		/// <param name="nodeElement">Узел, к которому относится</param>
		/// <param name="editor">Редактор</param>
		public FilterExpressionConditionalHandler(ConditionElement element, FilterExpressionNode nodeElement, FilterExpressionBuilder editor)
		{
			this.Element = element;
			this.NodeElement = nodeElement;
			this.Editor = editor;
		}
		#endregion

		/// <summary>
		/// Генерация необходимым контролов в зависимости тот типа условия
		/// </summary>
		protected override void CreateChildControls()
		{
			lblValue = new Label();
			// The label's onclick reveals its previous DOM sibling and hides itself, so each
			// editor must be added to Controls immediately before the label.
			lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
			lblValue.CssClass = "dropLabel";

			switch (this.Element.Type)
			{
				case ConditionElementType.Integer:
					#region Setup Integer
					tbValue = new TextBox();
					tbValue.ID = "tbValue_Integer";
					this.Controls.Add(tbValue);
					tbValue.CssClass = "dropLabelText";
					tbValue.Attributes.Add("changeVisibility", "1");
					tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
					tbValue.AutoPostBack = false;
					// On blur, the postback runs only if client validation of the 'intValidator'
					// group passes.
					tbValue.Attributes.Add("onblur", string.Format("if (Page_ClientValidate('intValidator')) {{ {0}; }}", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty)));

					if (this.Value != null)
					{
						this.tbValue.Text = this.Value.ToString();
					}

					// With no stored value, the integer label and Value default to 0.
					if (this.Value == null)
					{
						this.lblValue.Text = "0";
						Value = 0;
					}
					else
					{
						this.lblValue.Text = HttpUtility.HtmlEncode(this.Value.ToString());
					}

					this.lblValue.ID = "lblValue_Integer";
					this.Controls.Add(this.lblValue);

					this.intValidator = new RegularExpressionValidator();
					this.intValidator.ControlToValidate = "tbValue_Integer";
					this.intValidator.ErrorMessage = "*";
					this.intValidator.ValidationGroup = "intValidator";
					this.intValidator.ValidationExpression = "[0-9]+";
					this.Controls.Add(this.intValidator);
					#endregion
					break;
				case ConditionElementType.MultiSelect:
					#region Setup Multiple Select

					lblValue.Attributes.Remove("onclick");
					// Besides revealing the list box, this also positions it absolutely.
					lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.previousSibling.style.position = 'absolute'; this.style.display = 'none';");
					this.ddMultipleSelect = new ListBox();
					this.ddMultipleSelect.ID = "ddMultipleSelect";
					this.Controls.Add(this.ddMultipleSelect);
					this.ddMultipleSelect.DataSource = this.Element.Items;
					this.ddMultipleSelect.DataTextField = "Name";
					this.ddMultipleSelect.DataValueField = "Key";
					this.ddMultipleSelect.DataBind();
					this.ddMultipleSelect.Attributes.Add("size", "4");
					this.ddMultipleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
					this.ddMultipleSelect.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(ddMultipleSelect, string.Empty));
					this.ddMultipleSelect.Attributes.Add("changeVisibility", "1");
					this.ddMultipleSelect.SelectionMode = ListSelectionMode.Multiple;

					// The stored value is a string[] of item keys; each list item is selected only
					// if its key is in that array.
					if (this.Value != null && this.Value is string[])
					{
						List<string> keys = new List<string>();
						string[] keyArray = (string[])this.Value;
						foreach (string key in keyArray)
						{
							keys.Add(key);
						}

						this.ddMultipleSelect.SelectedIndex = 0;
						foreach (ListItem ls in this.ddMultipleSelect.Items)
						{
							if (keys.Contains(ls.Value))
								ls.Selected = true;
							else
								ls.Selected = false;
						}

						this.set_text(keys);
					}
					else if (this.ddMultipleSelect.Items.Count > 0)
					{
						List<string> newkeys = new List<string>();
						newkeys.Add(this.ddMultipleSelect.Items[0].Value);
						this.Value = newkeys.ToArray();
						this.lblValue.Text = this.ddMultipleSelect.Items[0].Text;
					}

					this.lblValue.ID = "lblValue_SingleSelect";
					this.Controls.Add(this.lblValue);
					#endregion
					break;
				case ConditionElementType.SingleSelect:
					#region Setup Single Select
					this.ddSingleSelect = new DropDownList();
					this.ddSingleSelect.ID = "ddSingleSelect";
					this.Controls.Add(this.ddSingleSelect);
					this.ddSingleSelect.AutoPostBack = true;
					this.ddSingleSelect.DataSource = this.Element.Items;
					this.ddSingleSelect.DataTextField = "Name";
					this.ddSingleSelect.DataValueField = "Key";
					this.ddSingleSelect.DataBind();
					ddSingleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
					this.ddSingleSelect.Attributes.Add("changeVisibility", "1");
					// Items are matched by comparing Value.ToString() with the item key; if
					// nothing matches, the label keeps no text.
					if (this.Value != null)
					{
						this.ddSingleSelect.SelectedIndex = 0;
						foreach (ListItem ls in this.ddSingleSelect.Items)
						{
							ls.Selected = false;

							if (ls.Value == this.Value.ToString())
							{
								ls.Selected = true;
								this.lblValue.Text = ls.Text;
							}
						}
					}
					else if (this.ddSingleSelect.Items.Count > 0)
					{
						this.Value = this.ddSingleSelect.Items[0].Value;
						this.lblValue.Text = this.ddSingleSelect.Items[0].Text;
					}

					this.lblValue.ID = "lblValue_SingleSelect";
					this.Controls.Add(this.lblValue);
					#endregion
					break;
				case ConditionElementType.Text:
					#region Setup Text Input
					tbValue = new TextBox();
					tbValue.ID = "tbValue_Text";
					tbValue.AutoPostBack = true;
					this.Controls.Add(tbValue);
					tbValue.CssClass = "dropLabelText";
					tbValue.Attributes.Add("changeVisibility", "1");
					tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
					tbValue.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty));

					// The text box shows the HTML-decoded value, while the label shows it
					// HTML-encoded.
					if (this.Value != null)
						tbValue.Text = HttpUtility.HtmlDecode(this.Value.ToString());

					// With no stored value, both label and Value default to the literal "Text".
					if (Value == null)
					{
						lblValue.Text = "Text";
						Value = "Text";
					}
					else
					{
						lblValue.Text = HttpUtility.HtmlEncode(Value.ToString());
					}
					lblValue.ID = "lblValue_Text";
					this.Controls.Add(lblValue);
					#endregion
					break;
				case ConditionElementType.Custom:
					#region Setup Custom
					lblValue.Visible = false;
					// These two keys take no input, so the switch ends with the label hidden and
					// no control added.
					if (this.Element.Key == "IsNull" || this.Element.Key == "IsNotNull")
						break;

					if (!string.IsNullOrEmpty(Element.CustomControlPath))
					{
						// The loaded control must implement IConditionValue. It receives the
						// stored value before BindData, and the value it holds after binding is
						// copied back into Value.
						customControl = Editor.Page.LoadControl(this.Element.CustomControlPath);
						if (customControl is IConditionValue)
						{
							customControl.ID = this.ID + "_customControl";
							if (this.Value != null)
								((IConditionValue)customControl).Value = this.Value;
							this.Controls.Add(customControl);
							((IConditionValue)customControl).BindData(Editor.expressionPlace, Editor.expressionKey, this.NodeElement, this.Element);
							this.Value = ((IConditionValue)customControl).Value;
						}
						else
							throw new ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
					}

					if (!string.IsNullOrEmpty(Element.CustomControlType))
					{
						#region create control from type
						// A path and a type name may both be set; each one creates and adds its
						// own control.
						string[] words = ParseTypeName(Element.CustomControlType);
						if (words.Length < 2)
						{
							// ParseTypeName returns a single element when the string has no comma,
							// so that case is rejected here.
							throw new ArgumentException("Unable to parse type name.  Use 'type,assembly'");
						}

						// Everything after the split comma is used, so version or culture parts
						// stay in the name passed to Assembly.Load.
						string assemblyName = words[1].Trim();
						System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(assemblyName);
						if (assembly == null)
						{
							throw new ArgumentException("Unable to load assembly " + assemblyName);
						}

						string typeName = words[0].Trim();
						Type formType = assembly.GetType(typeName);
						if (formType == null)
						{
							throw new ArgumentException("Unable to load type " + typeName);
						}

						customControl = (Control)Activator.CreateInstance(formType);
						if (customControl is IConditionValue)
						{
							customControl.ID = this.ID + "_customControl";
							if (this.Value != null)
								((IConditionValue)customControl).Value = this.Value;
							this.Controls.Add(customControl);
							((IConditionValue)customControl).BindData(Editor.expressionPlace, Editor.expressionKey, this.NodeElement, this.Element);
							this.Value = ((IConditionValue)customControl).Value;
						}
						else
							throw new ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
						#endregion
					}
					#endregion
					break;
			}
		}

		/// <summary>
		/// Переопределение OnLoad
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			// Child controls must exist before handlers are attached. Only the editor created for
			// this condition type is non-null, so only its handler is wired.
			EnsureChildControls();

			if (this.tbValue != null)
			{
				this.tbValue.TextChanged += new EventHandler(tbValue_TextChanged);
			}

			if (this.ddSingleSelect != null)
			{
				this.ddSingleSelect.SelectedIndexChanged += new EventHandler(ddSingleSelect_SelectedIndexChanged);
			}

			if (this.ddMultipleSelect != null)
			{
				this.ddMultipleSelect.SelectedIndexChanged += new EventHandler(ddMultipleSelect_SelectedIndexChanged);
			}
		}

		/// <summary>
		/// Переопределение OnBubbleEvent для обработки событий дочерних контролов
		/// </summary>
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			// A custom control that raises a bubbled event updates Value; returning true stops the
			// event from bubbling further.
			if (source is IConditionValue)
			{
				this.Value = ((IConditionValue)source).Value;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Переопределение OnPreRender
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
		}

		/// <summary>
		/// Изменение выделенных элементов в списке MultipleSelect
		/// </summary>
		void ddMultipleSelect_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The selection is gathered in list order, so the first selected item determines the
			// label text.
			List<string> selectedValue = new List<string>();
			foreach (ListItem ls in this.ddMultipleSelect.Items)
			{
				if (ls.Selected)
				{
					selectedValue.Add(ls.Value);
				}
			}

			// Дополнительная работа с текстом выделенных записей
			this.set_text(selectedValue);

			this.Value = selectedValue.ToArray();
		}

		/// <summary>
		/// Устанавливает текст выделенных записей в listbox
		/// </summary>
		/// <param name="selectedValue"></param>
		void set_text(List<string> selectedValue)
		{
			// Example: keys ["a","b","c"], where "a" has the text "Alpha", gives "Alpha (2
			// More...)". An empty list gives "No Records". If the first key matches no item, the
			// previous label text is kept before the suffix is added.
			if (selectedValue.Count == 0)
				this.lblValue.Text = "No Records";
			else if (selectedValue.Count >= 1)
			{
				foreach (ListItem ls in this.ddMultipleSelect.Items)
				{
					if (ls.Value == selectedValue[0])
					{
						this.lblValue.Text = ls.Text;
					}
				}
			}

			if (selectedValue.Count > 1)
			{
				this.lblValue.Text += string.Format(" ({0} {1}...)", selectedValue.Count - 1, "More");
			}
		}

		/// <summary>
		/// Изменяет значение в зависимости от выделенного элемента
		/// </summary>
		void ddSingleSelect_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.lblValue.Text = this.ddSingleSelect.SelectedItem.Text;
			this.Value = this.ddSingleSelect.SelectedItem.Value;
		}

		/// <summary>
		/// Изменяет значение в зависимости от текста в текстовом поле
		/// </summary>
		void tbValue_TextChanged(object sender, EventArgs e)
		{
			// The server repeats the digit check and silently ignores non-digit input, leaving
			// Value and the label unchanged. Accepted input is stored as a string, not an int.
			if (this.Element.Type == ConditionElementType.Integer && !System.Text.RegularExpressions.Regex.IsMatch(this.tbValue.Text, "^[0-9]*$"))
				return;
			this.Value = this.tbValue.Text;
			this.lblValue.Text = HttpUtility.HtmlEncode(this.tbValue.Text);
		}

		/// <summary>
		/// Разобрать строку с названием типа
		/// </summary>
		private static string[] ParseTypeName(string c)
		{
			List<string> ret = new List<string>();

			// Example: "A.B, Asm, Version=1.0" has no ']', so brPos is -1 and the split happens at
			// the first comma, giving "A.B" and " Asm, Version=1.0". Splitting after the last ']'
			// keeps commas inside generic type arguments from being used.
			int pos = c.LastIndexOf(',');
			if (pos < 0)
			{
				ret.Add(c);
				return ret.ToArray();
			}

			int brPos = c.LastIndexOf(']');
			if (brPos > pos)
			{
				ret.AddRange(c.Split(','));
			}

			// Since the assemblyname can contain a version number, we need to find out 
			// within the legitimate range of pos > cPos and contains at least one ','.
			int cPos = c.IndexOf(',', brPos + 1);
			ret.Add(c.Substring(0, cPos));
			ret.Add(c.Substring(cPos + 1));
			return ret.ToArray();
		}
	}
}
