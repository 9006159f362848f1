/*
 * Renders one editable value slot of a filter condition. CreateChildControls picks the editor from
 * Element.Type: a text box, a multi-select list box, a drop-down, or a custom control loaded from
 * a path or from a 'type,assembly' string. The editor starts hidden beside a label that, when
 * clicked, hides itself and reveals the editor. The chosen value lives in ViewState as Value and
 * is seeded with a default when empty. It is updated by change handlers that OnLoad wires after
 * EnsureChildControls, or by OnBubbleEvent for custom controls.
 */
namespace Prirador.SharePoint.FilterExpression {
	public class FilterExpressionConditionalHandler : System.Web.UI.WebControls.WebControl {
		/// <summary>
		/// Held only in a field, not ViewState, so it is set again whenever the control is
		/// constructed; it supplies the Page and the expression place and key passed to custom
		/// controls.
		/// </summary>
		private Prirador.SharePoint.FilterExpression.FilterExpressionBuilder builder;

		protected System.Web.UI.WebControls.TextBox tbValue;

		protected System.Web.UI.WebControls.DropDownList ddSingleSelect;

		protected System.Web.UI.WebControls.ListBox ddMultipleSelect;

		protected System.Web.UI.WebControls.RegularExpressionValidator intValidator;

		protected System.Web.UI.WebControls.Label lblValue;

		protected System.Web.UI.Control customControl;

		/// <summary>
		/// Stored in ViewState; reading it before it is set throws ArgumentNullException.
		/// </summary>
		public Prirador.SharePoint.FilterExpression.ConditionElement Element {
			get {
				if (this.ViewState["Element"] == null) {
					throw new System.ArgumentNullException("Element");
				}

				return (Prirador.SharePoint.FilterExpression.ConditionElement) this.ViewState["Element"];
			}
			set { this.ViewState["Element"] = value; }
		}

		public Prirador.SharePoint.FilterExpression.FilterExpressionNode NodeElement {
			get {
				if (this.ViewState["NodeElement"] == null) {
					throw new System.ArgumentNullException("NodeElement");
				}

				return (Prirador.SharePoint.FilterExpression.FilterExpressionNode) this.ViewState["NodeElement"];
			}
			set { this.ViewState["NodeElement"] = value; }
		}

		/// <summary>
		/// Its type depends on the editor: int 0 or a string for Integer, a string for Text and
		/// SingleSelect, a string[] for MultiSelect, or whatever a custom control reports.
		/// </summary>
		public object Value {
			get {
				if (this.ViewState["_value"] == null) {
					return null;
				}

				return this.ViewState["_value"];
			}
			set { this.ViewState["_value"] = value; }
		}

		private Prirador.SharePoint.FilterExpression.FilterExpressionBuilder Builder {
			get { return builder; }
			set { builder = value; }
		}

		public FilterExpressionConditionalHandler(Prirador.SharePoint.FilterExpression.ConditionElement c, Prirador.SharePoint.FilterExpression.FilterExpressionNode e, Prirador.SharePoint.FilterExpression.FilterExpressionBuilder m) {
			Element = c;
			NodeElement = e;
			Builder = m;
		}

		/// <summary>
		/// Each editor is added to Controls before the label, because the label's onclick script
		/// reveals this.previousSibling, which must be the editor.
		/// </summary>
		protected override void CreateChildControls() {
			lblValue = new System.Web.UI.WebControls.Label();
			lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
			lblValue.CssClass = "dropLabel";

			switch (Element.Type) {
				case ConditionElementType.Integer:
					tbValue = new System.Web.UI.WebControls.TextBox();
					tbValue.ID = "tbValue_Integer";
					this.Controls.Add(tbValue);
					tbValue.CssClass = "dropLabelText";
					tbValue.Attributes.Add("changeVisibility", "1");
					tbValue.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "none");
					tbValue.AutoPostBack = false;
					// Integer input does not auto post back; on blur it posts back only when
					// client validation of the intValidator group passes.
					tbValue.Attributes.Add("onblur", string.Format("if (Page_ClientValidate('intValidator')) {{ {0}; }}", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty)));
					if (Value != null) {
						tbValue.Text = Value.ToString();
					}

					// With no stored value, Integer shows "0" and stores the int 0; after an edit,
					// tbValue_Changed stores the text instead.
					if (Value == null) {
						lblValue.Text = "0";
						Value = 0;
					}
					else {
						lblValue.Text = Value.ToString();
					}

					lblValue.ID = "lblValue_Integer";
					this.Controls.Add(lblValue);

					intValidator = new System.Web.UI.WebControls.RegularExpressionValidator();
					intValidator.ControlToValidate = "tbValue_Integer";
					intValidator.ErrorMessage = "*";
					intValidator.ValidationGroup = "intValidator";
					// The pattern needs at least one digit, so "12" passes and "1a" fails.
					intValidator.ValidationExpression = "[0-9]+";
					this.Controls.Add(intValidator);
					break;
				case ConditionElementType.MultiSelect:
					lblValue.Attributes.Remove("onclick");
					// The multi-select editor is also positioned absolutely when revealed, so the
					// four-row list box overlays the layout.
					lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.previousSibling.style.position = 'absolute'; this.style.display = 'none';");
					ddMultipleSelect = new System.Web.UI.WebControls.ListBox();
					ddMultipleSelect.ID = "ddMultipleSelect";
					this.Controls.Add(ddMultipleSelect);
					ddMultipleSelect.DataSource = Element.Items;
					ddMultipleSelect.DataTextField = "Name";
					ddMultipleSelect.DataValueField = "Key";
					ddMultipleSelect.DataBind();
					ddMultipleSelect.Attributes.Add("size", "4");
					ddMultipleSelect.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "none");
					ddMultipleSelect.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(ddMultipleSelect, string.Empty));
					ddMultipleSelect.Attributes.Add("changeVisibility", "1");
					ddMultipleSelect.SelectionMode = System.Web.UI.WebControls.ListSelectionMode.Multiple;

					// A stored string[] selects every item whose Key is in it and builds the label
					// text; any other value falls through to the default of the first item only.
					if (Value != null && Value is System.String[]) {
						System.Collections.Generic.List<string> selVals = new System.Collections.Generic.List<string>();
						string[] vals = (string[]) Value;
						foreach (string val in vals) {
							selVals.Add(val);
						}

						ddMultipleSelect.SelectedIndex = 0;
						foreach (System.Web.UI.WebControls.ListItem item in ddMultipleSelect.Items) {
							if (selVals.Contains(item.Value)) {
								item.Selected = true;
							}
							else {
								item.Selected = false;
							}
						}

						ddMultipleSelect_SelectedIndexChanged(selVals);
					}
					else {
						if (ddMultipleSelect.Items.Count > 0) {
							System.Collections.Generic.List<string> tempListOfVal = new System.Collections.Generic.List<string>();
							tempListOfVal.Add(ddMultipleSelect.Items[0].Value);
							// The default is kept as a one-element array so Value stays a string[]
							// for this type.
							Value = tempListOfVal.ToArray();
							lblValue.Text = ddMultipleSelect.Items[0].Text;
						}
					}

					lblValue.ID = "lblValue_SingleSelect";
					this.Controls.Add(lblValue);
					break;
				case ConditionElementType.SingleSelect:
					ddSingleSelect = new System.Web.UI.WebControls.DropDownList();
					ddSingleSelect.ID = "ddSingleSelect";
					this.Controls.Add(ddSingleSelect);
					ddSingleSelect.AutoPostBack = true;
					ddSingleSelect.DataSource = Element.Items;
					ddSingleSelect.DataTextField = "Name";
					ddSingleSelect.DataValueField = "Key";
					ddSingleSelect.DataBind();
					ddSingleSelect.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "none");
					ddSingleSelect.Attributes.Add("changeVisibility", "1");
					// Selects the item whose Key equals Value's text and copies its name into the
					// label; when no item matches, the label stays empty.
					if (Value != null) {
						ddSingleSelect.SelectedIndex = 0;
						foreach (System.Web.UI.WebControls.ListItem item in ddSingleSelect.Items) {
							item.Selected = false;
							if (item.Value == Value.ToString()) {
								item.Selected = true;
								lblValue.Text = item.Text;
							}
						}
					}
					else {
						if (ddSingleSelect.Items.Count > 0) {
							Value = ddSingleSelect.Items[0].Value;
							lblValue.Text = ddSingleSelect.Items[0].Text;
						}
					}

					lblValue.ID = "lblValue_SingleSelect";
					this.Controls.Add(lblValue);
					break;
				case ConditionElementType.Text:
					tbValue = new System.Web.UI.WebControls.TextBox();
					tbValue.ID = "tbValue_Text";
					this.Controls.Add(tbValue);
					tbValue.CssClass = "dropLabelText";
					tbValue.Attributes.Add("changeVisibility", "1");
					tbValue.Style.Add(System.Web.UI.HtmlTextWriterStyle.Display, "none");
					tbValue.AutoPostBack = true;
					tbValue.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty));
					if (Value != null) {
						// The text box gets the decoded value while the label gets the encoded
						// one, because Label.Text renders as raw HTML.
						tbValue.Text = System.Web.HttpUtility.HtmlDecode(Value.ToString());
					}

					// With no stored value, both the label and Value start as the literal "Text".
					if (Value == null) {
						lblValue.Text = "Text";
						Value = "Text";
					}
					else {
						lblValue.Text = System.Web.HttpUtility.HtmlEncode(Value.ToString());
					}

					lblValue.ID = "lblValue_Text";
					this.Controls.Add(lblValue);
					break;
				case ConditionElementType.Custom:
					lblValue.Visible = false;
					// IsNull and IsNotNull need no value, so no editor is built for them.
					if (Element.Key == "IsNull" || Element.Key == "IsNotNull") {
						return;
					}

					if (!string.IsNullOrEmpty(Element.CustomControlPath)) {
						customControl = Builder.Page.LoadControl(Element.CustomControlPath);
						// After BindData, Value is read back from the control so that any value
						// the control chose during binding is kept.
						if (customControl is Prirador.SharePoint.FilterExpression.IConditionValue) {
							customControl.ID = this.ID + "_customControl";
							if (Value != null) {
								((Prirador.SharePoint.FilterExpression.IConditionValue) customControl).Value = Value;
							}

							this.Controls.Add(customControl);
							((Prirador.SharePoint.FilterExpression.IConditionValue) customControl).BindData(Builder.expressionPlace, Builder.expressionKey, NodeElement, Element);
							Value = ((Prirador.SharePoint.FilterExpression.IConditionValue) customControl).Value;
						}
						else {
							throw new System.ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
						}
					}

					if (!string.IsNullOrEmpty(Element.CustomControlType)) {
						// Needs at least a type part and an assembly part, for example
						// "Ns.MyControl, MyAssembly"; a string with no comma parses to one part
						// and is rejected.
						string[] typeParam = ParseControlType(Element.CustomControlType);
						if (typeParam.Length < 2) {
							throw new System.ArgumentException("Unable to parse type name.  Use 'type,assembly'");
						}

						string assemblyName = typeParam[1].Trim();
						System.Reflection.Assembly assem = System.Reflection.Assembly.Load(assemblyName);
						if (assem == null) {
							throw new System.ArgumentException("Unable to load assembly " + assemblyName);
						}

						string typeName = typeParam[0].Trim();
						System.Type instanceType = assem.GetType(typeName);
						if (instanceType == null) {
							throw new System.ArgumentException("Unable to load type " + typeName);
						}

						customControl = (System.Web.UI.Control) System.Activator.CreateInstance(instanceType);
						if (customControl is Prirador.SharePoint.FilterExpression.IConditionValue) {
							customControl.ID = this.ID + "_customControl";
							if (Value != null) {
								((Prirador.SharePoint.FilterExpression.IConditionValue) customControl).Value = Value;
							}

							this.Controls.Add(customControl);
							((Prirador.SharePoint.FilterExpression.IConditionValue) customControl).BindData(Builder.expressionPlace, Builder.expressionKey, NodeElement, Element);
							Value = ((Prirador.SharePoint.FilterExpression.IConditionValue) customControl).Value;
						}
						else {
							throw new System.ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
						}
					}

					break;
				default:
					return;
			}
		}

		/// <summary>
		/// Handlers are wired only to the editors that CreateChildControls actually built; the
		/// others stay null.
		/// </summary>
		protected override void OnLoad(System.EventArgs e) {
			this.EnsureChildControls();
			if (tbValue != null) {
				tbValue.TextChanged += new System.EventHandler(tbValue_Changed);
			}

			if (ddSingleSelect != null) {
				ddSingleSelect.SelectedIndexChanged += new System.EventHandler(ddSingleSelect_SelectedIndexChanged);
			}

			if (ddMultipleSelect != null) {
				ddMultipleSelect.SelectedIndexChanged += new System.EventHandler(ddMultipleSelect_SelectedIndexChanged);
			}
		}

		/// <summary>
		/// Custom controls report changes by bubbling an event; the handler takes their current
		/// Value and returns true so the event goes no higher.
		/// </summary>
		protected override bool OnBubbleEvent(object source, System.EventArgs args) {
			if (source is Prirador.SharePoint.FilterExpression.IConditionValue) {
				Value = ((Prirador.SharePoint.FilterExpression.IConditionValue) source).Value;
				return true;
			}

			return false;
		}

		protected override void OnPreRender(System.EventArgs e) {
		}

		/// <summary>
		/// Collects every selected Key in list order, refreshes the label, and stores them as a
		/// string[].
		/// </summary>
		private void ddMultipleSelect_SelectedIndexChanged(object sender, System.EventArgs e) {
			System.Collections.Generic.List<string> selVals = new System.Collections.Generic.List<string>();
			foreach (System.Web.UI.WebControls.ListItem item in ddMultipleSelect.Items) {
				if (item.Selected) {
					selVals.Add(item.Value);
				}
			}

			ddMultipleSelect_SelectedIndexChanged(selVals);
			Value = selVals.ToArray();
		}

		/// <summary>
		/// With A, B and C selected, the label shows "A (2 More...)"; with none selected it shows
		/// "No Records".
		/// </summary>
		private void ddMultipleSelect_SelectedIndexChanged(System.Collections.Generic.List<string> selectedVals) {
			if (selectedVals.Count == 0) {
				lblValue.Text = "No Records";
			}
			else if (selectedVals.Count >= 1) {
				foreach (System.Web.UI.WebControls.ListItem item in ddMultipleSelect.Items) {
					if (item.Value == selectedVals[0]) {
						lblValue.Text = item.Text;
					}
				}
			}

			if (selectedVals.Count > 1) {
				lblValue.Text = lblValue.Text + string.Format(" ({0} {1}...)", selectedVals.Count - 1, "More");
			}
		}

		/// <summary>
		/// SelectedItem is taken as non-null here; the handler only runs after a selection change
		/// on this drop-down.
		/// </summary>
		private void ddSingleSelect_SelectedIndexChanged(object sender, System.EventArgs e) {
			lblValue.Text = ddSingleSelect.SelectedItem.Text;
			Value = ddSingleSelect.SelectedItem.Value;
		}

		private void tbValue_Changed(object sender, System.EventArgs e) {
			// Integer text with any non-digit is ignored, so Value and the label keep their
			// previous content.
			if (Element.Type == ConditionElementType.Integer && !System.Text.RegularExpressions.Regex.IsMatch(tbValue.Text, "^[0-9]*$"))
				return;
			Value = tbValue.Text;
			lblValue.Text = System.Web.HttpUtility.HtmlEncode(tbValue.Text);
		}

		/// <summary>
		/// For "Ns.MyControl, MyAssembly" there is no ']', so the search starts at index 0, finds
		/// the comma, and returns "Ns.MyControl" and " MyAssembly"; the caller trims both.
		/// </summary>
		private static string[] ParseControlType(string fullTypeName) {
			System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
			int indexOfComma = fullTypeName.LastIndexOf(',');
			if (indexOfComma < 0) {
				parts.Add(fullTypeName);
			}
			else {
				int indexOfLastCloseBracket = fullTypeName.LastIndexOf(']');
				if (indexOfLastCloseBracket > indexOfComma) {
					parts.AddRange(fullTypeName.Split(','));
				}

				int indexOfNextComma = fullTypeName.IndexOf(',', indexOfLastCloseBracket + 1);
				parts.Add(fullTypeName.Substring(0, indexOfNextComma));
				parts.Add(fullTypeName.Substring(indexOfNextComma + 1));
			}

			return parts.ToArray();
		}
	}
}
