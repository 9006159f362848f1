using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Serves a fixed node collection. A single node is wrapped into a one-element collection.
	/// </summary>
	internal class FilterExpressionDataSourceView : DataSourceView
	{
		private FilterExpressionNodeCollection _DataSource = null;
		private FilterExpressionDataSource _Owner = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionDataSourceView"/> class.
		/// </summary>
		/// <param name="owner">The owner.</param>
		/// <param name="viewName">Name of the view.</param>
		/// <param name="c">The c.</param>
		public FilterExpressionDataSourceView(FilterExpressionDataSource owner, string viewName, FilterExpressionNode c)
			: base(owner, viewName)
		{
			_Owner = owner;
			_DataSource = new FilterExpressionNodeCollection(new FilterExpressionNode[] { c });
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionDataSourceView"/> class.
		/// </summary>
		/// <param name="owner">The owner.</param>
		/// <param name="viewName">Name of the view.</param>
		/// <param name="c">The c.</param>
		public FilterExpressionDataSourceView(FilterExpressionDataSource owner, string viewName, FilterExpressionNodeCollection c)
			: base(owner, viewName)
		{
			_Owner = owner;
			_DataSource = c;
		}

		#region Public and Protected Methods

		/// <summary>
		/// When overridden in a derived class, executes a select query that uses the specified parameters against the underlying data storage and returns an enumerable object with the selected data.
		/// </summary>
		/// <param name="arguments">The arguments.</param>
		/// <returns>
		/// An <see cref="T:System.Collections.IEnumerable"></see> object that contains data returned from the underlying data source. No default value is provided.
		/// </returns>
		protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
		{

			// Rejects sorting, paging or any other capability requested in arguments, since none
			// is supported.
			arguments.RaiseUnsupportedCapabilitiesError(this);
			return _DataSource;
		}

		/// <summary>
		/// Raises the <see cref="E:System.Web.UI.DataSourceView.DataSourceViewChanged"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains event data.</param>
		protected override void OnDataSourceViewChanged(EventArgs e)
		{
			base.OnDataSourceViewChanged(e);

		}
		#endregion

		#region Public Helpers

		/// <summary>
		/// Obtains the data stored on the server by the data source control.
		/// </summary>
		/// <param name="arguments">The arguments.</param>
		/// <returns>
		/// An <see cref="T:IEnumerable"></see> interface that represents the data stored by the data source control.
		/// </returns>
		public IEnumerable GetSelectedNodes(DataSourceSelectArguments arguments)
		{
			return ExecuteSelect(arguments);
		}
		#endregion
	}

	/// <summary>
	/// Resolves a provider by name from the configured FilterExpression providers, or falls back to
	/// the default.
	/// </summary>
	internal class FilterExpressionDataSource : HierarchicalDataSourceControl, IDataSource, IListSource
	{
		#region datasource imeplementation
		private const string DEFAULT_VIEW = "DefaultView";

		private FilterExpressionProvider filterExpressionProvider = null;

		private ICollection _ViewNames = null;

		/// <summary>
		/// Gets a collection of <see cref="T:System.Collections.IList"/> objects that represent multiple lists of data that can be data-bound to a control that implements <see cref="T:System.Web.UI.IDataBindingsAccessor"/>.
		/// </summary>
		/// <returns>
		/// A collection of <see cref="T:System.Collections.IList"/> objects.
		/// </returns>
		System.Collections.IList IListSource.GetList()
		{
			// Returns null in the designer so that design-time binding sees no list.
			if (DesignMode == false)
				return GetList();

			return null;
		}

		/// <summary>
		/// Gets a value that indicates whether data-bound controls should be bound to the collection returned from <see cref="M:System.Collections.IListSource.GetList"/>.
		/// </summary>
		/// <returns>
		/// true if the collection contains multiple lists; otherwise, false.
		/// </returns>
		bool IListSource.ContainsListCollection
		{
			get
			{
				if (DesignMode == false)
					return ContainsListCollection;

				return false;
			}
		}

		/// <summary>
		/// Returns the specified view of data from the data source.
		/// </summary>
		/// <param name="viewName">The name of the view to return.</param>
		/// <returns></returns>
		DataSourceView IDataSource.GetView(string viewName)
		{
			return GetView(viewName);
		}
		/// <summary>
		/// Gets the view names.
		/// </summary>
		/// <returns></returns>
		ICollection IDataSource.GetViewNames()
		{
			return GetViewNames();
		}
		/// <summary>
		/// Occurs when the data represented by the data source control changes.
		/// </summary>
		event EventHandler IDataSource.DataSourceChanged
		{
			add { ((IHierarchicalDataSource)this).DataSourceChanged += value; }
			remove { ((IHierarchicalDataSource)this).DataSourceChanged -= value; }
		}

		/// <summary>
		/// Returns view names of the data source control.
		/// </summary>
		/// <returns></returns>
		public virtual ICollection GetViewNames()
		{
			// Built once and cached. Only "DefaultView" is exposed.
			if (_ViewNames == null)
				_ViewNames = new String[] { DEFAULT_VIEW };

			return _ViewNames;
		}

		/// <summary>
		/// When overridden in a derived class, returns a <see cref="T:System.Web.UI.HierarchicalDataSourceView"/> object over the specified path.
		/// </summary>
		/// <param name="viewPath">The path to query for a view into the hierarchical data.</param>
		/// <returns>
		/// A <see cref="T:System.Web.UI.HierarchicalDataSourceView"/> object over the hierarchical data source. No default implementation.
		/// </returns>
		protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Returns the specified view of data from the data source.
		/// </summary>
		/// <param name="viewName">The name of the view to return. The name cannot be <see langword="null"/>, but it can be empty.</param>
		/// <returns>
		/// The specified view of data from the data source.
		/// </returns>
		public virtual DataSourceView GetView(string viewName)
		{
			// Reading Provider throws when no provider resolves, so this check mainly forces that
			// lookup.
			if (this.Provider == null)
			{
				throw (new HttpException("Default provider not found."));
			}

			return null;
		}


		/// <summary>
		/// Gets a list of data sources that can be bound to a data-bound control.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.Collections.IList"/> used to bind to a data-bound control.
		/// </returns>
		public virtual IList GetList()
		{
			return ListSourceHelper.GetList(this);
		}

		/// <summary>
		/// Gets a value that indicates whether data-bound controls should be bound to the collection returned from <see cref="M:System.Web.UI.DataSourceControl.GetList"/>.
		/// </summary>
		/// <returns>
		/// true if the collection contains multiple lists; otherwise, false.
		/// </returns>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public virtual bool ContainsListCollection
		{
			get
			{
				return ListSourceHelper.ContainsListCollection(this);
			}
		}

		/// <summary>
		/// Gets the provider that is the default instance.
		/// </summary>
		/// <value>The default provider.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public FilterExpressionProvider Provider
		{
			get
			{
				if (this.filterExpressionProvider == null)
				{
					// An empty name means the default provider. A non-empty name must match a
					// registered provider, or this throws.
					if (string.IsNullOrEmpty(FilterExpressionProvider))
					{
						this.filterExpressionProvider = FilterExpression.Provider;

						if (filterExpressionProvider == null)
							throw (new HttpException("Default provider not found."));
					}
					else
					{
						filterExpressionProvider = FilterExpression.Providers[this.FilterExpressionProvider];

						if (filterExpressionProvider == null)
							throw (new HttpException("Default provider not found."));
					}
				}

				return this.filterExpressionProvider;
			}
			set
			{
				// Raises DataSourceChanged only on a real change, so assigning the same instance
				// does not rebind.
				if (this.filterExpressionProvider != value)
				{
					this.filterExpressionProvider = value;

                    OnDataSourceChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Gets or sets the provider
		/// </summary>
		/// <value>The provider.</value>
		[DefaultValue("")]
		[Category("Behavior")]
		public virtual string FilterExpressionProvider
		{
			get
			{
				string result = ViewState["FilterExpressionProvider"] as string;

				if (result != null)
				{
					return result;
				}

				return string.Empty;
			}
			set
			{
				// Changing the name drops the cached instance so the next Provider read resolves
				// it again.
				if (value != FilterExpressionProvider)
				{
					this.filterExpressionProvider = null;
					ViewState["FilterExpressionProvider"] = value;
					OnDataSourceChanged(EventArgs.Empty);
				}
			}
		}

		#endregion
	}
	#region Filter Expression Handler
	//----------------------
	//Info: Handler for ConditionElement
	//----------------------
	public class FilterExpressionConditionalHandler : WebControl
	{
		#region private members
		FilterExpressionBuilder _controlContainer;
		#endregion
		#region public properties

		/// <summary>
		/// Gets or sets the element.
		/// </summary>
		/// <value>The element.</value>
		/// <exception cref="T:System.ArgumentNullException"></exception>
		public ConditionElement Element
		{
			get
			{
				// Throws instead of returning null, so the constructor must always be given an
				// element.
				if (this.ViewState["Element"] == null)
					throw (new ArgumentNullException("Element"));

				return (ConditionElement)this.ViewState["Element"];
			}
			set
			{
				this.ViewState["Element"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the node element.
		/// </summary>
		/// <value>The node element.</value>
		/// <exception cref="T:System.ArgumentNullException"></exception>
		public FilterExpressionNode NodeElement
		{
			get
			{
				if (this.ViewState["NodeElement"] == null)
					throw (new ArgumentNullException("NodeElement"));

				return (FilterExpressionNode)this.ViewState["NodeElement"];
			}
			set
			{
				this.ViewState["NodeElement"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public object Value
		{
			// Holds an int or string for Integer and Text, a string key for SingleSelect, a
			// string[] of keys for MultiSelect, or whatever a custom control reports.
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

		private FilterExpressionBuilder ControlContainer
		{
			get
			{
				return _controlContainer;
			}
			set
			{
				_controlContainer = value;
			}
		}
		#endregion

		#region constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionConditionalHandler"/> class.
		/// </summary>
		/// <param name="c">The c.</param>
		/// <param name="e">The e.</param>
		/// <param name="m">The m.</param>
		public FilterExpressionConditionalHandler(ConditionElement c, FilterExpressionNode e, FilterExpressionBuilder m)
		{
			Element = c;
			NodeElement = e;
			ControlContainer = m;
		}
		#endregion

		#region protected vars
		protected TextBox tbValue;
		protected DropDownList ddSingleSelect;
		protected ListBox ddMultipleSelect;
		protected RegularExpressionValidator intValidator;
		protected Label lblValue;
		protected Control customControl;
		#endregion

		#region protected & public methods

		/// <summary>
		/// When overridden in a derived class, is called after the server control hierarchy (including any child controls) is created.
		/// </summary>
		protected override void CreateChildControls()
		{
			this.lblValue = new Label();
			// The label is rendered right after its editor. Clicking it shows the editor
			// (previousSibling) and hides the label, so the editor must be added before the label.
			this.lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
			this.lblValue.CssClass = "dropLabel";

			switch (Element.Type)
			{
				#region Integer
				case ConditionElementType.Integer:
					{
							this.tbValue = new TextBox();
							this.tbValue.ID = "tbValue_Integer";
							this.Controls.Add(tbValue);
							this.tbValue.CssClass = "dropLabelText";
                            
							this.tbValue.Attributes.Add("changeVisibility", "1");
							this.tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
							this.tbValue.AutoPostBack = false;
							// The postback runs only when the 'intValidator' group validates, so
							// text with no digits never posts back.
							this.tbValue.Attributes.Add("onblur", string.Format("if (Page_ClientValidate('intValidator')) {{ {0}; }}", this.Page.ClientScript.GetPostBackEventReference(this.tbValue, string.Empty)));

							if (Value != null)
								this.tbValue.Text = Value.ToString();

							// A missing value is stored as 0, so the node always has a number to
							// save.
							if (Value == null)
							{
								this.lblValue.Text = "0";
								Value = 0;
							}
							else
								this.lblValue.Text = Value.ToString();

							this.lblValue.ID = "lblValue_Integer";
							this.Controls.Add(lblValue);

							this.intValidator = new RegularExpressionValidator();
							// Must equal tbValue's ID, which is set above.
							this.intValidator.ControlToValidate = "tbValue_Integer";
							this.intValidator.ErrorMessage = "*";
							this.intValidator.ValidationGroup = "intValidator";
							// The validator tests a full match, so only unsigned digit strings
							// pass. Negative numbers and decimals are rejected.
							this.intValidator.ValidationExpression = @"[0-9]+";
							this.Controls.Add(intValidator);
							break;
					}
				#endregion
				#region Condition
				case ConditionElementType.MultiSelect:
					{
                        // The default onclick is replaced so that the open list is absolutely
                        // positioned and floats over the layout.
                        lblValue.Attributes.Remove("onclick");
						this.lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.previousSibling.style.position = 'absolute'; this.style.display = 'none';");
						this.ddMultipleSelect = new ListBox();
						this.ddMultipleSelect.ID = "ddMultipleSelect";
						this.Controls.Add(ddMultipleSelect);

						this.ddMultipleSelect.DataSource = Element.Items;
						this.ddMultipleSelect.DataTextField = "Name";
						this.ddMultipleSelect.DataValueField = "Key";
						this.ddMultipleSelect.DataBind();

						this.ddMultipleSelect.Attributes.Add("size", "4");
						this.ddMultipleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
						// Posting back on blur commits the selection once the list loses focus.
						this.ddMultipleSelect.Attributes.Add("onblur", this.Page.ClientScript.GetPostBackEventReference(this.ddMultipleSelect, string.Empty));
						this.ddMultipleSelect.Attributes.Add("changeVisibility", "1");
						this.ddMultipleSelect.SelectionMode = ListSelectionMode.Multiple;

						if (Value != null && Value is string[])
						{
							List<string> listValue = new List<string>();

							string[] condArray = (string[])Value;

							foreach (string v in condArray)
							{
								listValue.Add(v);
							}

							// Resets the selection first. The loop below then sets every item's
							// Selected flag from the stored keys.
							this.ddMultipleSelect.SelectedIndex = 0;

							foreach (ListItem li in ddMultipleSelect.Items)
							{

								if (listValue.Contains(li.Value))
								{
									li.Selected = true;									
								}
								else
								{
									li.Selected = false;									
								}
							}

							SetCountOfMultipleSelectedItems(listValue);
						}
						else if (ddMultipleSelect.Items.Count > 0)
						{
							List<string> newValue = new List<string>();
							newValue.Add(ddMultipleSelect.Items[0].Value);

							Value = newValue.ToArray();
							this.lblValue.Text = ddMultipleSelect.Items[0].Text;
						}

						// The multi-select case uses the same label ID as the single-select case.
						// Only one case runs per handler, so the IDs do not clash.
						this.lblValue.ID = "lblValue_SingleSelect";
						this.Controls.Add(lblValue);
						break;
					}
				case ConditionElementType.SingleSelect:
					{
						this.ddSingleSelect = new DropDownList();
						this.ddSingleSelect.ID = "ddSingleSelect";
						this.Controls.Add(ddSingleSelect);
						this.ddSingleSelect.AutoPostBack = true;

						this.ddSingleSelect.DataSource = Element.Items;
						this.ddSingleSelect.DataTextField = "Name";
						this.ddSingleSelect.DataValueField = "Key";
						this.ddSingleSelect.DataBind();

						this.ddSingleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
						this.ddSingleSelect.Attributes.Add("changeVisibility", "1");

						// A stored key that matches no item leaves the label empty and no item
						// selected.
						if (Value != null)
						{
							this.ddSingleSelect.SelectedIndex = 0;

							foreach (ListItem li in ddSingleSelect.Items)
							{
								li.Selected = false;

								if (li.Value == Value.ToString())
								{
									li.Selected = true;
									this.lblValue.Text = li.Text;
								}
							}
						}
						else if (ddSingleSelect.Items.Count > 0)
						{
							Value = ddSingleSelect.Items[0].Value;
							this.lblValue.Text = ddSingleSelect.Items[0].Text;
						}

						this.lblValue.ID = "lblValue_SingleSelect";
						this.Controls.Add(lblValue);
						break;
					}
				#endregion
                #region Text
                case ConditionElementType.Text:
                    {
                        this.tbValue = new TextBox();
                        this.tbValue.ID = "tbValue_Text";
                        this.Controls.Add(tbValue);
                        this.tbValue.CssClass = "dropLabelText";

                        this.tbValue.Attributes.Add("changeVisibility", "1");
                        this.tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
                        this.tbValue.AutoPostBack = true;
                        this.tbValue.Attributes.Add("onblur", this.Page.ClientScript.GetPostBackEventReference(this.tbValue, string.Empty));

                        // The stored text is held HTML-encoded. It is decoded for editing and
                        // encoded again for the label.
                        if (Value != null)
                            this.tbValue.Text = HttpUtility.HtmlDecode(Value.ToString());

                        if (Value == null)
                        {
                            // A missing value defaults to the literal "Text", which is then stored
                            // as the value.
                            this.lblValue.Text = "Text";
                            Value = "Text";
                        }
                        else
                            this.lblValue.Text = HttpUtility.HtmlEncode(Value.ToString());

                        this.lblValue.ID = "lblValue_Text";
                        this.Controls.Add(lblValue);
                        break;
                    }
                #endregion
				#region Custom
				case ConditionElementType.Custom:
					{
						this.lblValue.Visible = false;

						#region Null
						// IsNull and IsNotNull take no operand, so no editor is built and the
						// label stays hidden.
						if (Element.Key == "IsNull")
						{
							break;
						}
						#endregion
						#region Not Null
						else if (Element.Key == "IsNotNull")
						{
							break;
						}
						#endregion
						#region Any other
						else
						{
							if (!string.IsNullOrEmpty(Element.CustomControlPath))
							{
                                customControl = ControlContainer.Page.LoadControl(Element.CustomControlPath);

								// The value is pushed into the control before it is added and
								// bound. After BindData, the control's value is read back as the
								// authoritative one.
								if (customControl is IConditionValue)
								{
									customControl.ID = this.ID + "_customControl";

									if (Value != null)
										((IConditionValue)customControl).Value = Value;

									this.Controls.Add(customControl);
									((IConditionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement, Element);
									Value = ((IConditionValue)customControl).Value;
								}
								else
								{
									throw new System.ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
								}
							}

							if (!string.IsNullOrEmpty(Element.CustomControlType))
							{
								string[] typeParameters = ParseTypeName(Element.CustomControlType);
								// The type string must contain a comma ("type,assembly").
								// Otherwise it is rejected here.
								if (typeParameters.Length < 2)
								{
									throw new System.ArgumentException("Unable to parse type name.  Use 'type,assembly'");
								}

								string assemblyName = typeParameters[1].Trim();
								// Assembly.Load resolves the name through normal probing and
								// throws when it is not found, rather than returning null.
								Assembly asm = Assembly.Load(assemblyName);
								if (asm == null)
									throw new System.ArgumentException("Unable to load assembly " + assemblyName);

								string typeName = typeParameters[0].Trim();
								Type t = asm.GetType(typeName);
								if (t == null)
									throw new System.ArgumentException("Unable to load type " + typeName);

								
								// The type needs a public parameterless constructor and must
								// derive from Control, or this cast throws.
								customControl = (Control) Activator.CreateInstance(t);

								if (customControl is IConditionValue)
								{
									customControl.ID = this.ID + "_customControl";

									if (Value != null)
										((IConditionValue)customControl).Value = Value;

									this.Controls.Add(customControl);
									((IConditionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement, Element);
									Value = ((IConditionValue)customControl).Value;
								}
								else
								{
									// This message reports CustomControlPath even though the
									// control came from CustomControlType.
									throw new System.ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
								}
							}
						}
						#endregion
						break;
					}
				#endregion
                #region IsInSubTree
                case ConditionElementType.IsInSubTree:
                    break;
                #endregion
                #region ContainTranslationInLanguage
                case ConditionElementType.ContainsTranslationInLanguage:
                    break;
                #endregion
            }
		}

		/// <summary>
		/// Raises the <see cref="E:Load"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnLoad(EventArgs e)
		{
			// Child controls must exist before the handlers below are attached, so that postback
			// change events find them.
			this.EnsureChildControls();

			if (tbValue != null)
				tbValue.TextChanged += new EventHandler(this.OnValueTextChanged);

            if (ddSingleSelect != null)
				ddSingleSelect.SelectedIndexChanged += new EventHandler(this.OnSingleSelectChanged);

			if (ddMultipleSelect != null)
				ddMultipleSelect.SelectedIndexChanged += new EventHandler(this.OnMultipleSelectChanged);
		}

		/// <summary>
		/// When overridden in a derived class, determines whether the event for the server control is passed up the page's UI server control hierarchy.
		/// </summary>
		/// <param name="source">The source of the event.</param>
		/// <param name="args">An <see cref="T:System.EventArgs"></see> that contains the event data.</param>
		/// <returns>
		/// bool. true if the event has been canceled; otherwise, false. The default is false.
		/// </returns>
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			// Picks up a value raised by a custom control and stops it bubbling further.
			if (source is IConditionValue)
			{
				this.Value = ((IConditionValue)source).Value;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Skips raising the <see cref="E:System.Web.UI.Control.PreRender"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnPreRender(EventArgs e)
		{
		}
		#endregion

		#region private methods
		private void OnMultipleSelectChanged(object sender, EventArgs e)
		{
			List<string> ddList = new List<string>();

			foreach (ListItem li in ddMultipleSelect.Items)
			{
				if (li.Selected == true)
					ddList.Add(li.Value);
			}

			// Called before Value is set, so the label reflects the new selection even when it is
			// empty.
			SetCountOfMultipleSelectedItems(ddList);

			Value = ddList.ToArray();
		}

		/// <summary>
		/// Label shows the first selected key's text, plus the count of the rest. For example,
		/// three keys give "A (2 More...)", and none gives "No Records".
		/// </summary>
		private void SetCountOfMultipleSelectedItems(List<string> ddList)
		{
			if (ddList.Count == 0)
				lblValue.Text = "No Records";
			else if (ddList.Count >= 1)
			{
				foreach (ListItem li in this.ddMultipleSelect.Items)
				{
					if (li.Value == ddList[0])
						this.lblValue.Text = li.Text;
				}
			}

			if (ddList.Count > 1)
				lblValue.Text = lblValue.Text + string.Format(" ({0} {1}...)", (ddList.Count - 1), "More");
		}

		private void OnSingleSelectChanged(object sender, EventArgs e)
		{
			// SelectedItem is non-null here, since the event fires only after a choice among bound
			// items.
			this.lblValue.Text = ddSingleSelect.SelectedItem.Text;
			this.Value = ddSingleSelect.SelectedItem.Value;
		}

		private void OnValueTextChanged(object sender, EventArgs e)
		{
			// The raw text is stored as the value. The Integer case is not converted back to a
			// number here.
			if (this.Element.Type == ConditionElementType.Integer && !System.Text.RegularExpressions.Regex.IsMatch(this.tbValue.Text, "^[0-9]*$"))
				return;
			this.Value = this.tbValue.Text;
			this.lblValue.Text = HttpUtility.HtmlEncode(this.tbValue.Text);
		}

        /// <summary>
        /// Splits "type,assembly" at a comma that is not inside generic brackets. "NS.T, Asm" gives
        /// ["NS.T", " Asm"], and a name with no comma yields one element.
        /// </summary>
        private static string[] ParseTypeName(string name)
        {
            List<string> res = new List<string>();
            
            int idx1 = name.LastIndexOf(',');
            
            if (idx1 < 0)
            {
                res.Add(name);
            }
            else
            {
                int idx2 = name.LastIndexOf(']');
                if (idx2 > idx1)
                {
                    // When a ']' follows the last comma, comma-split pieces are added as well as
                    // the two parts below.
                    res.AddRange(name.Split(','));
                }
                int idx3 = name.IndexOf(',', idx2 + 1);
                res.Add(name.Substring(0, idx3));
                res.Add(name.Substring(idx3 + 1));
            }
            return res.ToArray();
        }
		#endregion
	}
	#endregion
	#region Filter Expression Function Container
	//----------------------
	//Info: Handler for Function Container
	//----------------------
	public class FilterExpressionFunctionParams : WebControl
	{
		#region private members
		FilterExpressionBuilder _controlContainer;
		#endregion
		#region public properties
		/// <summary>
		/// Gets or sets the node element.
		/// </summary>
		/// <value>The node element.</value>
		/// <exception cref="T:System.ArgumentNullException"></exception>
		public FilterExpressionNode NodeElement
		{
			get
			{
				if (this.ViewState["NodeElement"] == null)
					throw (new ArgumentNullException("NodeElement"));

				return (FilterExpressionNode)this.ViewState["NodeElement"];
			}
			set
			{
				this.ViewState["NodeElement"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the node method element.
		/// </summary>
		/// <value>The node method element.</value>
		/// <exception cref="T:System.ArgumentNullException"></exception>
		public MethodElement NodeMethodElement
		{
			get
			{
				if (this.ViewState["NodeMethodElement"] == null)
					throw (new ArgumentNullException("NodeMethodElement"));

				return (MethodElement)this.ViewState["NodeMethodElement"];
			}
			set
			{
				this.ViewState["NodeMethodElement"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public MethodElementParams Value
		{
			get
			{
				// Never returns null, so the null check in CreateChildControls always pushes a
				// value into the custom control.
				if (this.ViewState["_value"] == null)
					return new MethodElementParams();

				return (MethodElementParams)this.ViewState["_value"];
			}
			set
			{
				this.ViewState["_value"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the control container.
		/// </summary>
		/// <value>The control container.</value>
		public FilterExpressionBuilder ControlContainer
		{
			get
			{
				return _controlContainer;
			}
			set
			{
				_controlContainer = value;
			}
		}
		#endregion

		#region constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionFunctionParams"/> class.
		/// </summary>
		/// <param name="c">The c.</param>
		/// <param name="e">The e.</param>
		public FilterExpressionFunctionParams(FilterExpressionBuilder c, FilterExpressionNode e)
		{
			ControlContainer = c;
			// The method element is copied from the node at construction, and e.Method must be set
			// or the getter will throw later.
			NodeMethodElement = e.Method;
			NodeElement = e;
		}
		#endregion

		#region protected vars
		protected Label lblValue;
		protected Control customControl;
		#endregion

		#region protected and public methods
		/// <summary>
		/// When overridden in a derived class, is called after the server control hierarchy (including any child controls) is created.
		/// </summary>
		protected override void CreateChildControls()
		{
			this.lblValue = new Label();
			this.lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
			this.lblValue.CssClass = "dropLabel";
			// The label is always hidden, so only the custom control is shown.
			this.lblValue.Visible = false;

			#region Custom
			// With no control path, nothing is rendered and Value keeps what view state holds.
			if (!string.IsNullOrEmpty(NodeMethodElement.CustomControlPath))
			{
                customControl = ControlContainer.Page.LoadControl(NodeMethodElement.CustomControlPath) as Control;

				if (customControl is IFunctionValue)
				{
					customControl.ID = this.ID + "_customControl";
					if (Value != null)
						((IFunctionValue)customControl).Value = Value;

					this.Controls.Add(customControl);
					((IFunctionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement);
					Value = ((IFunctionValue)customControl).Value;
				}
				else
				{
					throw new System.ArgumentException(string.Format("Primitive '{0}' must implement IFunctionValue ", NodeMethodElement.CustomControlPath));
				}
			}
			#endregion
		}

		/// <summary>
		/// Raises the <see cref="E:System.Web.UI.Control.Load"></see> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"></see> object that contains the event data.</param>
		protected override void OnLoad(EventArgs e)
		{
			this.EnsureChildControls();
		}

		/// <summary>
		/// When overridden in a derived class, determines whether the event for the server control is passed up the page's UI server control hierarchy.
		/// </summary>
		/// <param name="source">The source of the event.</param>
		/// <param name="args">An <see cref="T:System.EventArgs"></see> that contains the event data.</param>
		/// <returns>
		/// bool. true if the event has been canceled; otherwise, false. The default is false.
		/// </returns>
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			if (source is IFunctionValue)
			{
				// Takes the parameters a child IFunctionValue raised and stops the bubble here.
				this.Value = ((IFunctionValue)source).Value;
				return true;
			}

			return false;
		}
		#endregion
	}
	#endregion
}
