/*
 * Renders and edits a tree of filter-expression nodes on a Web Forms page. FilterExpressionBuilder
 * reads "place;key" from its data source, loads the node tree through a provider, and keeps the
 * tree in ViewState. It draws one FilterExpressionItem per node plus add rows for blocks, and Save
 * writes the tree back and rebuilds. FilterExpressionConditionalHandler and
 * FilterExpressionFunctionParams render value editors for a condition or a method. Each keeps its
 * value in ViewState and updates it from postback events or from events bubbled by custom
 * controls. FilterExpressionDataSource resolves a provider through the static FilterExpression
 * registry, and DropDownListAdapter wraps list items into optgroup elements.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Security.Permissions;
using System.Web.Security;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls.Adapters;
using System.ComponentModel;
using System.Collections; 
namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// The data source's text is split at ';' into a place and a key. For example, "Orders;42"
    /// gives expressionPlace "Orders" and expressionKey "42". Those two values select which filters
    /// the provider loads and saves.
    /// </summary>
    public class FilterExpressionBuilder : CompositeDataBoundControl
    {
        /// <summary>
        /// The name is kept in ViewState so that it survives postbacks. It reads as an empty string
        /// when unset.
        /// </summary>
        public string ProviderName
        {
            get
            {
                if (ViewState["_ProviderName"] == null)
                    return String.Empty;
                else
                    return ViewState["_ProviderName"].ToString();
            }
            set
            {
                ViewState["_ProviderName"] = value;
                // Dropping the cached provider makes the Provider getter choose again using the
                // new name.
                _provider = null;
            }
        }

        /// <summary>
        /// Fixed key so the script include is registered once per page, however many builders it
        /// holds; each builder's startup block adds its own container ID to the key.
        /// </summary>
        private const string ScriptKey = "689736B5-5CB3-40ba-8854-5C4392D665DC";


        /// <summary>
        /// The provider is not kept in ViewState. It is chosen again from ProviderName on each
        /// request unless a caller assigns one.
        /// </summary>
        FilterExpressionProvider _provider;
        /// <summary>
        /// The CAML provider, or the SQL one when ProviderName is "Sql" (as 032's copy chose); callers may set another.
        /// </summary>
        public FilterExpressionProvider Provider
        {
            get
            {
                // The comparison is exact and case-sensitive. Any other value, including an empty
                // name or "sql", gives the CAML provider.
                if (_provider == null)
                    _provider = ProviderName == "Sql" ? (FilterExpressionProvider)new SqlFilterExpressionProvider() : new CamlFilterExpressionProvider();
                return _provider;
            }
            set { _provider = value; }
        }

        public string expressionPlace
        {
            get
            {
                // Only the text before the first ';' is used. For example, "Orders;42" gives
                // "Orders".
                if (DataSource != null)
                    return (DataSource.ToString().Split(';')[0]);
                else
                    return String.Empty;
            }
        }

        public string expressionKey
        {
            get
            {
                // The second segment is used. "a;b;c" gives "b", and a text without ';' throws
                // IndexOutOfRangeException here.
                if (DataSource != null)
                    return (DataSource.ToString().Split(';')[1]);
                else
                    return String.Empty;
            }
        }

        public FilterExpressionNodeCollection NodeCollection
        {
            get
            {
                // The tree is loaded once and then served from ViewState. Edits made to the nodes
                // therefore carry across postbacks until ClearNodeCollection drops them.
                if (ViewState["_nodeCollection"] == null)
                {
                    // This read-only AND block keyed by the empty GUID string becomes the root
                    // when the loaded nodes do not already carry one.
                    FilterExpressionNode rNode = new FilterExpressionNode(FilterExpressionNodeType.AndBlock, Guid.Empty.ToString());
                    rNode.ReadOnly = true;
                    FilterExpressionNodeCollection nCollection = Provider.LoadFilters(expressionPlace, expressionKey);
                    // The loaded collection counts as already rooted when its first node has the
                    // empty-GUID key or a key starting with '-'. In that case it is stored as is.
                    // Otherwise, including an empty load, the nodes become children of the new
                    // root. For example, two ordinary element nodes become one root with two
                    // children.
                    if (nCollection.Count > 0 && (nCollection[0].Key == Guid.Empty.ToString() || nCollection[0].Key.StartsWith("-")))
                    {
                        ViewState["_nodeCollection"] = nCollection;
                    }
                    else
                    {
                        rNode.ChildNodes.AddRange(nCollection);
                        ViewState["_nodeCollection"] = new FilterExpressionNodeCollection(new FilterExpressionNode[1] { rNode });
                    }
                }
                return (FilterExpressionNodeCollection)ViewState["_nodeCollection"];
            }
        }

        public FilterExpressionNodeCollection NewElementsCollection
        {
            get
            {
                if (ViewState["_NewElementsCollection"] == null)
                {
                    // These nodes depend only on the place, not the key. They are fetched once and
                    // cached in ViewState.
                    ViewState["_NewElementsCollection"] = Provider.GetNewElements(expressionPlace);
                }
                return (FilterExpressionNodeCollection)ViewState["_NewElementsCollection"];
            }
        }

        public void ClearNewElementsCollection()
        {
            ViewState["_NewElementsCollection"] = null;
        }

        /// <summary>
        /// Clearing both caches makes the next read reload from the provider. The rebuild runs only
        /// when DataSource is set, because place and key come from it.
        /// </summary>
        public void ClearNodeCollection()
        {
            ViewState["_nodeCollection"] = null;
            ClearNewElementsCollection();
            if (DataSource != null)
                PerformControls();
        }

        public void Save()
        {
            // The tree saved is the ViewState copy, including edits from earlier postbacks.
            // Clearing it afterwards makes the page show what the provider now returns.
            Provider.SaveFilters(expressionPlace, expressionKey, NodeCollection);
            ClearNodeCollection();
        }

        protected override void OnLoad(EventArgs e)
        {
            // View state is forced on because the tree, the provider name and the bound source all
            // live there. Without it, every postback would lose them.
            this.EnableViewState = true;
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The startup block is keyed by this builder's container ID, so each builder on a page
            // gets its own call. The typeof test skips the call when the client function is not
            // defined. mainDiv is null if the children were never built.
            if (mainDiv != null)
                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), ScriptKey + "_block_" + mainDiv.ClientID, string.Format("if (typeof(attachEventToMainContainer) != 'undefined') attachEventToMainContainer('{0}');", mainDiv.ClientID), true);
            base.OnPreRender(e);
        }

        protected Panel mainDiv, itemsDiv;

        /// <summary>
        /// Runs the base data binding, which rebuilds the children through CreateChildControls with
        /// dataBinding true.
        /// </summary>
        public void PerformControls()
        {
            base.DataBind();
        }

        /// <summary>
        /// Items are numbered in draw order as fei_1, fei_2 and so on. The count is reset on each
        /// build, so the same tree yields the same IDs on every request, and ViewState and postback
        /// data map back to the same items.
        /// </summary>
        int itemCount;
        protected override int CreateChildControls(System.Collections.IEnumerable dataSource, bool dataBinding)
        {
            // On a postback the base class passes a placeholder source with dataBinding false. The
            // "place;key" text is therefore stored during binding and restored from ViewState
            // here.
            if (dataBinding)
                ViewState["_dataSource"] = dataSource;
            else
                if (ViewState["_dataSource"] != null)
                    this.DataSource = ViewState["_dataSource"].ToString();

            // Children that already exist are kept rather than built a second time.
            if (this.Controls.Count > 0)
                return 0;

            mainDiv = new Panel();
            mainDiv.ID = "mainDiv";

            itemsDiv = new Panel();
            itemsDiv.ID = "itemsDiv";

            mainDiv.Controls.Add(itemsDiv);
            mainDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");

            Page.ClientScript.RegisterClientScriptInclude(ScriptKey, Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.FilterExpression.Scripts.FilterExpressionBuilder.js"));
            itemCount = 0;
            // Drawing starts at the first top-level node. The rest of the tree is reached only
            // through its children.
            DrawElement(NodeCollection[0]);
            this.Controls.Add(mainDiv);
            // The returned value is the item count that the base class records for recreating the
            // children on postback.
            return 1;
        }

        /// <summary>
        /// Walks depth first. A node's item is added before its children, and its add row after
        /// them. For example, a root with element children A and B gives fei_1 for the root, fei_2
        /// for A, fei_3 for B and fei_4 for the root's add row.
        /// </summary>
        void DrawElement(FilterExpressionNode nNode)
        {
            if (nNode == null)
                return;

            FilterExpressionItem item = new FilterExpressionItem(this);
            item.CurrentNode = nNode;
            itemCount++;
            item.ID = string.Format("fei_{0}", itemCount);
            item.ExpressionPlace = expressionPlace;
            item.DataBind();
            itemsDiv.Controls.Add(item);
            if (nNode.ChildNodes != null)
                foreach (FilterExpressionNode element in nNode.ChildNodes)
                {
                    DrawElement(element);
                }
            // Element nodes are skipped (the empty-GUID root aside), so every block gets an
            // add row unless it already has the special choose child.
            if (nNode.NodeType != FilterExpressionNodeType.Element || nNode.Key == Guid.Empty.ToString())
            {
                FilterExpressionNode nMethod = nNode.ChildNodes == null ? null : nNode.ChildNodes.Find("F8BA7413-CB13-4077-B67A-F238BBFF3A02", true);
                // A block with no child collection always gets an add row. The row is left out
                // only when the found child exists and is an Element node.
                if (nNode.ChildNodes == null || nMethod == null || nMethod.NodeType != FilterExpressionNodeType.Element)
                {
                    FilterExpressionItem endEefault = new FilterExpressionItem(this);
                    // The add row is bound to the block it adds into, not to a new node.
                    endEefault.AddElement = true;
                    endEefault.CurrentNode = nNode;
                    endEefault.ExpressionPlace = expressionPlace;
                    itemCount++;
                    endEefault.ID = string.Format("fei_{0}", itemCount);
                    endEefault.DataBind();
                    itemsDiv.Controls.Add(endEefault);
                }

            }
        }
    }
}

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Edits the value of one condition according to Element.Type. Each editor is a hidden input
    /// followed by a label showing the current value, and clicking the label hides it and shows the
    /// input through previousSibling. Element, NodeElement and Value live in ViewState. The
    /// container is passed in by the constructor on every request.
    /// </summary>
    public class FilterExpressionConditionalHandler : WebControl
    {
        protected TextBox tbValue;
        protected DropDownList ddSingleSelect;
        protected ListBox ddMultipleSelect;
        protected RegularExpressionValidator intValidator;
        protected Label lblValue;
        protected Control customControl;

        public ConditionElement Element
        {
            get
            {
                // Element is required. Reading it before it is set throws ArgumentNullException.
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

        FilterExpressionBuilder _container;
        FilterExpressionBuilder ControlContainer
        {
            get
            {
                return _container;
            }
            set
            {
                _container = value;
            }
        }

        public FilterExpressionConditionalHandler(ConditionElement Element, FilterExpressionNode Node, FilterExpressionBuilder Container)
        {
            this.Element = Element;
            NodeElement = Node;
            ControlContainer = Container;
        }

        protected override void CreateChildControls()
        {
            lblValue = new Label();
            // The onclick script uses previousSibling, so each case adds its input to Controls
            // before it adds the label.
            lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
            lblValue.CssClass = "dropLabel";

            switch (Element.Type)
            {
                case ConditionElementType.Integer:
                    tbValue = new TextBox();
                    tbValue.ID = "tbValue_Integer";
                    Controls.Add(tbValue);
                    tbValue.CssClass = "dropLabelText";
                    tbValue.Attributes.Add("changeVisibility", "1");
                    tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
                    tbValue.AutoPostBack = false;
                    // Integer input does not post back automatically. On blur it posts back only
                    // when client validation of the 'intValidator' group passes. The doubled
                    // braces are string.Format escapes.
                    tbValue.Attributes.Add("onblur", string.Format("if (Page_ClientValidate('intValidator')) {{ {0}; }}", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty)));
                    if (Value != null)
                        tbValue.Text = Value.ToString();
                    // A condition with no value starts at 0.
                    if (Value == null)
                    {
                        lblValue.Text = "0";
                        Value = 0;
                    }
                    else
                        lblValue.Text = Value.ToString();

                    lblValue.ID = "lblValue_Integer";
                    Controls.Add(lblValue);
                    intValidator = new RegularExpressionValidator();
                    intValidator.ControlToValidate = "tbValue_Integer";
                    intValidator.ErrorMessage = "*";
                    intValidator.ValidationGroup = "intValidator";
                    // The validator must match the whole text, so "12a" fails. Empty input is not
                    // checked by this validator, but the server-side test in tbValue_TextChanged
                    // accepts it too.
                    intValidator.ValidationExpression = @"[0-9]+";
                    Controls.Add(intValidator);
                    break;
                case ConditionElementType.MultiSelect:
                    lblValue.Attributes.Remove("onclick");
                    // Besides showing the list, the click makes it absolutely positioned, so the
                    // four-row list overlays the page instead of pushing content aside.
                    lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.previousSibling.style.position = 'absolute'; this.style.display = 'none';");
                    ddMultipleSelect = new ListBox();
                    ddMultipleSelect.ID = "ddMultipleSelect";
                    Controls.Add(ddMultipleSelect);
                    ddMultipleSelect.DataSource = Element.Items;
                    ddMultipleSelect.DataTextField = "Name";
                    ddMultipleSelect.DataValueField = "Key";
                    ddMultipleSelect.DataBind();
                    ddMultipleSelect.Attributes.Add("size", "4");
                    ddMultipleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
                    ddMultipleSelect.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(ddMultipleSelect, String.Empty));
                    ddMultipleSelect.Attributes.Add("changeVisibility", "1");
                    ddMultipleSelect.SelectionMode = ListSelectionMode.Multiple;
                    // A stored string[] restores the selection. If there is no stored value, the
                    // first item becomes the value. With no items and no value, Value stays null
                    // and the label is empty.
                    if (Value != null && Value is string[])
                    {
                        List<string> list = new List<string>();
                        foreach (string item in (string[])Value)
                            list.Add(item);
                        // Setting SelectedIndex to 0 is overridden by the loop, which sets every
                        // item's Selected from the stored keys.
                        ddMultipleSelect.SelectedIndex = 0;
                        foreach (ListItem item in ddMultipleSelect.Items)
                        {
                            if (list.Contains(item.Value))
                                item.Selected = true;
                            else
                                item.Selected = false;
                        }
                        ResetSelectstring(list);
                    }
                    else if (ddMultipleSelect.Items.Count > 0)
                    {
                        List<string> list = new List<string>();
                        list.Add(ddMultipleSelect.Items[0].Value);
                        Value = list.ToArray();
                        lblValue.Text = ddMultipleSelect.Items[0].Text;
                    }
                    lblValue.ID = "lblValue_SingleSelect";
                    Controls.Add(lblValue);
                    break;
                case ConditionElementType.SingleSelect:
                    ddSingleSelect = new DropDownList();
                    ddSingleSelect.ID = "ddSingleSelect";
                    Controls.Add(ddSingleSelect);
                    ddSingleSelect.AutoPostBack = true;
                    ddSingleSelect.DataSource = Element.Items;
                    ddSingleSelect.DataTextField = "Name";
                    ddSingleSelect.DataValueField = "Key";
                    ddSingleSelect.DataBind();

                    ddSingleSelect.Style.Add(HtmlTextWriterStyle.Display, "none");
                    ddSingleSelect.Attributes.Add("changeVisibility", "1");
                    // The stored value is matched to item values by its string form. If nothing
                    // matches, every item is deselected and the label stays empty.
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
                    else if (ddSingleSelect.Items.Count > 0)
                    {
                        Value = ddSingleSelect.Items[0].Value;
                        lblValue.Text = ddSingleSelect.Items[0].Text;
                    }


                    lblValue.ID = "lblValue_SingleSelect";
                    Controls.Add(lblValue);
                    break;
                case ConditionElementType.Text:
                    tbValue = new TextBox();
                    tbValue.ID = "tbValue_Text";
                    Controls.Add(tbValue);
                    tbValue.CssClass = "dropLabelText";
                    tbValue.Attributes.Add("changeVisibility", "1");
                    tbValue.Style.Add(HtmlTextWriterStyle.Display, "none");
                    tbValue.AutoPostBack = true;
                    tbValue.Attributes.Add("onblur", Page.ClientScript.GetPostBackEventReference(tbValue, string.Empty));
                    // The text box shows the HTML-decoded value. Label renders Text as raw markup,
                    // so the value is encoded for the label; for example "a<b" shows as text
                    // rather than as a tag.
                    if (Value != null)
                        tbValue.Text = System.Web.HttpUtility.HtmlDecode(Value.ToString());
                    if (Value == null)
                    {
                        // A text condition with no value starts with the literal value "Text".
                        lblValue.Text = "Text";
                        Value = "Text";
                    }
                    else
                        lblValue.Text = System.Web.HttpUtility.HtmlEncode(Value.ToString());

                    lblValue.ID = "lblValue_Text";
                    Controls.Add(lblValue);
                    break;
                case ConditionElementType.Custom:
                    {
                        // Custom conditions show no label. The IsNull and IsNotNull keys have no
                        // editor at all.
                        lblValue.Visible = false;
                        if (Element.Key == "IsNull" || Element.Key == "IsNotNull")
                            break;
                        if (!string.IsNullOrEmpty(Element.CustomControlPath))
                        {
                            // The loaded control must implement IConditionValue. Value is pushed
                            // into it before BindData and read back afterwards, so the control can
                            // set or adjust the value while binding.
                            customControl = ControlContainer.Page.LoadControl(Element.CustomControlPath);
                            if (customControl is IConditionValue)
                            {
                                customControl.ID = this.ID + "_customControl";
                                if (Value != null)
                                    ((IConditionValue)customControl).Value = Value;
                                // The control is added to the tree before BindData, so it has its
                                // Page and takes part in events while it binds.
                                this.Controls.Add(customControl);
                                ((IConditionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement, Element);
                                Value = ((IConditionValue)customControl).Value;
                            }
                            else
                                throw new ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
                        }

                        // When both a path and a type are set, a second control is created as
                        // well, and it replaces the first one in customControl.
                        if (string.IsNullOrEmpty(Element.CustomControlType))
                            break;
                        // split the string we were sent 
                        string[] parts = ParseAssemblyString(Element.CustomControlType);
                        if (parts.Length < 2)
                            throw new ArgumentException("Unable to parse type name.  Use 'type,assembly'");
                        // assemble the assembly element 
                        string assemblyName = parts[1].Trim();
                        Assembly assembly = Assembly.Load(assemblyName);
                        if (assembly == null)
                            throw new ArgumentException("Unable to load assembly " + assemblyName);
                        // assemble the type element 
                        string controlType = parts[0].Trim();
                        Type type = assembly.GetType(controlType);
                        if (type == null)
                            throw new ArgumentException("Unable to load type " + controlType);
                        // The type needs a public parameterless constructor for
                        // Activator.CreateInstance and must derive from Control for the cast.
                        customControl = (Control)Activator.CreateInstance(type);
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
                            throw new ArgumentException(string.Format("Primitive '{0}' must implement IConditionValue ", Element.CustomControlPath));
                    }
                    break;
                default:
                    break;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // The children must exist before the handlers are wired. Change events are raised
            // after Load, so handlers attached here still fire for this postback.
            EnsureChildControls();
            if (tbValue != null)
            {
                tbValue.TextChanged += new EventHandler(tbValue_TextChanged);
            }
            if (ddSingleSelect != null)
                ddSingleSelect.SelectedIndexChanged += new EventHandler(ddSingleSelect_SelectedIndexChanged);
            if (ddMultipleSelect != null)
                ddMultipleSelect.SelectedIndexChanged += new EventHandler(ddMultipleSelect_SelectedIndexChanged);
        }

        /// <summary>
        /// Events bubbled up from a custom value control copy its value into Value and stop there.
        /// Events from other sources keep bubbling.
        /// </summary>
        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            if (source is IConditionValue)
            {
                Value = ((IConditionValue)source).Value;
                return true;
            }
            return false;
        }

        protected override void OnPreRender(EventArgs e)
        {
        }
        /// <summary>
        /// Value becomes the keys of all selected items, in list order. An empty selection gives an
        /// empty array.
        /// </summary>
        void ddMultipleSelect_SelectedIndexChanged(Object sender, EventArgs e)
        {
            List<string> list = new List<string>();
            foreach (ListItem item in ddMultipleSelect.Items)
                if (item.Selected)
                    list.Add(item.Value);
            ResetSelectstring(list);
            Value = list.ToArray();
        }

        /// <summary>
        /// The label shows "No Records" when nothing is selected, otherwise the first selected
        /// item's text plus a count of the rest. For example, three selected with "Red" first gives
        /// "Red (2 More...)".
        /// </summary>
        void ResetSelectstring(List<string> list)
        {
            if (list.Count == 0)
                lblValue.Text = "No Records";
            else if (list.Count >= 1)
            {
                foreach (ListItem item in ddMultipleSelect.Items)
                    if (item.Value == list[0])
                        lblValue.Text = item.Text;
            }
            if (list.Count > 1)
                lblValue.Text = lblValue.Text + string.Format(" ({0} {1}...)", list.Count - 1, "More");
        }
        void ddSingleSelect_SelectedIndexChanged(Object sender, EventArgs e)
        {
            lblValue.Text = ddSingleSelect.SelectedItem.Text;
            this.Value = ddSingleSelect.SelectedItem.Value;
        }
        void tbValue_TextChanged(Object sender, EventArgs e)
        {
            // Integer text that is not all digits is ignored, which keeps the previous Value and
            // label. An empty string passes, and the value is stored as a string, not an int.
            if (Element.Type == ConditionElementType.Integer && !System.Text.RegularExpressions.Regex.IsMatch(tbValue.Text, "^[0-9]*$"))
                return;
            Value = tbValue.Text;
            lblValue.Text = System.Web.HttpUtility.HtmlEncode(tbValue.Text);
        }

        /// <summary>
        /// Splits a "type,assembly" string at its last comma. For example, "A.B, C" gives "A.B" and
        /// " C". A string with no comma gives a single part, which the caller rejects.
        /// </summary>
        static string[] ParseAssemblyString(string s)
        {
            List<string> list = new List<string>();
            int comma = s.LastIndexOf(',');
            if (comma < 0) // no commas found; just use what we were given 
                list.Add(s);
            else
            {
                if (s.LastIndexOf(']') > comma) // comma separators were inside array initializers 
                    list.AddRange(s.Split(','));
                int nextComma = s.IndexOf(',', s.LastIndexOf(']') + 1);
                list.Add(s.Substring(0, nextComma));
                list.Add(s.Substring(nextComma + 1));
            }
            return list.ToArray();
        }
    }
}

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// A data source whose provider comes from the static FilterExpression registry. The name
    /// stored through CacheDependencyKey selects a provider, and an empty name selects the
    /// registry's default provider.
    /// </summary>
    internal class FilterExpressionDataSource : HierarchicalDataSourceControl, IDataSource, IListSource
    {
        FilterExpressionProvider _provider;
        ICollection _viewNames;
        const string DefaultViewName = "DefaultView";
        #region IDataSource Members
        /// <summary>
        /// In design mode no list is produced.
        /// </summary>
        IList IListSource.GetList()
        {
            if (DesignMode)
                return null;

            return GetList();
        }
        bool IListSource.ContainsListCollection
        {
            get
            {
                if (DesignMode)
                    return false;

                return ContainsListCollection;
            }
        }

        DataSourceView IDataSource.GetView(string viewName)
        {
            return GetView(viewName);
        }

        ICollection IDataSource.GetViewNames()
        {
            return GetViewNames();
        }
        /// <summary>
        /// Handlers added through IDataSource go into the hierarchical DataSourceChanged event, so
        /// both interfaces share one subscriber list.
        /// </summary>
        event EventHandler IDataSource.DataSourceChanged
        {
            add
            {
                ((IHierarchicalDataSource)this).DataSourceChanged += value;
            }
            remove
            {
                ((IHierarchicalDataSource)this).DataSourceChanged -= value;
            }
        }
        /// <summary>
        /// There is one view name, DefaultView. The array is created on first use and then reused.
        /// </summary>
        public virtual ICollection GetViewNames()
        {
            if (_viewNames == null)
                _viewNames = new string[] { DefaultViewName };
            return _viewNames;
        }
        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual DataSourceView GetView(string viewName)
        {
            if (Provider == null)
                throw new HttpException("Default provider not found.");
            return null;
        }

        public virtual IList GetList()
        {
            return ListSourceHelper.GetList(this);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public virtual bool ContainsListCollection
        {
            get
            {
                return ListSourceHelper.ContainsListCollection(this);
            }
        }

        #endregion
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public FilterExpressionProvider Provider
        {
            get
            {
                // The provider is resolved on first use and cached. If the lookup yields null, an
                // HttpException is thrown instead of returning null.
                if (_provider == null)
                {
                    if (String.IsNullOrEmpty(CacheDependencyKey))
                    {

                        _provider = FilterExpression.Provider;

                        if (_provider == null)
                            throw new HttpException("Default provider not found.");
                    }
                    else
                    {
                        _provider = FilterExpression.Providers[CacheDependencyKey];
                        if (_provider == null)
                            throw new HttpException("Default provider not found.");
                    }
                }
                return _provider;
            }
            set
            {
                // Assigning the same provider again raises no change event.
                if (_provider != value)
                {
                    _provider = value;
                    OnDataSourceChanged(EventArgs.Empty);
                }
            }
        }

        [DefaultValue(""), Category("Behavior")]
        public virtual string CacheDependencyKey
        {
            get
            {
                // CacheDependencyKey holds a provider name and stores it under the ViewState key
                // "FilterExpressionProvider".
                string providerName = ViewState["FilterExpressionProvider"] as string;
                if (providerName != null)
                    return providerName;
                return string.Empty;
            }
            set
            {
                // A new name drops the cached provider, so the next read resolves it again, and it
                // raises DataSourceChanged.
                if (value != CacheDependencyKey)
                {
                    _provider = null;
                    ViewState["FilterExpressionProvider"] = value;
                    OnDataSourceChanged(EventArgs.Empty);
                }
            }
        }

    }

    /// <summary>
    /// A view that returns a fixed node collection. The single-node constructor wraps its node in a
    /// one-element collection.
    /// </summary>
    internal class FilterExpressionDataSourceView : DataSourceView
    {
        FilterExpressionNodeCollection _nodes;
        FilterExpressionDataSource _owner;

        public FilterExpressionDataSourceView(FilterExpressionDataSource owner, string viewName, FilterExpressionNode node)
            : base(owner, viewName)
        {
            _owner = owner;
            _nodes = new FilterExpressionNodeCollection(new FilterExpressionNode[1] { node });
        }

        public FilterExpressionDataSourceView(FilterExpressionDataSource owner, string viewName, FilterExpressionNodeCollection nodes)
            : base(owner, viewName)
        {
            _owner = owner;
            _nodes = nodes;
        }

        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            // RaiseUnsupportedCapabilitiesError throws when the arguments ask for sorting, paging
            // or a row count that the view does not support.
            arguments.RaiseUnsupportedCapabilitiesError(this);
            return _nodes;
        }

        protected override void OnDataSourceViewChanged(EventArgs e)
        {
            base.OnDataSourceViewChanged(e);
        }

        /// <summary>
        /// Exposes the protected ExecuteSelect so the nodes can be read outside a data-bound
        /// control.
        /// </summary>
        public IEnumerable InvokeSelectMethod(DataSourceSelectArguments arguments)
        {
            return ExecuteSelect(arguments);
        }
    }
}

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Edits the parameters of a method node, but only through a custom control named by the
    /// method's CustomControlPath that implements IFunctionValue. Without a path, nothing is
    /// rendered. The node, its method and the value are kept in ViewState.
    /// </summary>
    public class FilterExpressionFunctionParams : WebControl
    {
        protected Label lblValue;
        protected Control customControl;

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

        public MethodElement NodeMethodElement
        {
            get
            {
                if (ViewState["NodeMethodElement"] == null)
                    throw new ArgumentNullException("NodeMethodElement");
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
                // An unset value yields a new, unstored MethodElementParams. Changes made to that
                // object are lost unless it is assigned back.
                if (ViewState["_value"] == null)
                    return new MethodElementParams();
                return (MethodElementParams)ViewState["_value"];
            }
            set
            {
                ViewState["_value"] = value;
            }
        }

        FilterExpressionBuilder _container;
        public FilterExpressionBuilder ControlContainer
        {
            get
            {
                return _container;
            }
            set
            {
                _container = value;
            }
        }

        public FilterExpressionFunctionParams(FilterExpressionBuilder container, FilterExpressionNode element)
        {
            ControlContainer = container;
            // The node's Method must be set before the control is built, because
            // CreateChildControls reads NodeMethodElement and throws when it is null.
            NodeMethodElement = element.Method;
            NodeElement = element;
        }

        protected override void CreateChildControls()
        {
            lblValue = new Label();
            lblValue.Attributes.Add("onclick", "this.previousSibling.style.display = 'inline'; this.style.display = 'none';");
            lblValue.CssClass = "dropLabel";
            lblValue.Visible = false;

            if (!string.IsNullOrEmpty(NodeMethodElement.CustomControlPath))
            {
                customControl = ControlContainer.Page.LoadControl(NodeMethodElement.CustomControlPath);
                if (customControl is IFunctionValue)
                {
                    customControl.ID = this.ID + "_customControl";
                    // Value is never null, so an unset value still pushes an empty
                    // MethodElementParams into the control.
                    if (Value != null)
                        ((IFunctionValue)customControl).Value = Value;
                    this.Controls.Add(customControl);
                    ((IFunctionValue)customControl).BindData(ControlContainer.expressionPlace, ControlContainer.expressionKey, NodeElement);
                    Value = ((IFunctionValue)customControl).Value;
                }
                else
                    throw new ArgumentException(string.Format("Primitive '{0}' must implement IFunctionValue ", NodeMethodElement.CustomControlPath));
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
        }

        /// <summary>
        /// Bubbled events from an IFunctionValue control update Value and stop bubbling. All other
        /// events continue up the tree.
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
    }
}

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Writes a DropDownList's options, wrapping items that carry an OptionGroup attribute in
    /// optgroup elements. A group opens the first time its name appears and closes the group open
    /// before it. Later items with an already-seen name, and items without the attribute, go into
    /// whichever group is currently open. For example, A(g1), B(g1), C(g2) gives g1 holding A and
    /// B, then g2 holding C.
    /// </summary>
    public class DropDownListAdapter : WebControlAdapter
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            DropDownList list = Control as DropDownList;
            string currentgroup;
            List<string> groups = new List<string>();

            foreach (ListItem item in list.Items)
            {
                if (item.Attributes["OptionGroup"] == null)
                {
                    WriteOption(item, writer);
                }
                else
                {
                    currentgroup = item.Attributes["OptionGroup"];
                    if (groups.Contains(currentgroup))
                    {
                        WriteOption(item, writer);
                    }
                    else
                    {
                        if (groups.Count > 0)
                        {
                            FinishOptionGroup(writer);
                        }
                        NewOptionGroup(currentgroup, writer);
                        groups.Add(currentgroup);
                        WriteOption(item, writer);
                    }
                }
            }

            // Closes the last group that is still open.
            if (groups.Count > 0)
            {
                FinishOptionGroup(writer);
            }
        }

        private void NewOptionGroup(string s, HtmlTextWriter writer)
        {
            writer.WriteBeginTag("optgroup");
            writer.WriteAttribute("label", s);

            writer.Write(HtmlTextWriter.TagRightChar);
            writer.WriteLine();
        }

        private void FinishOptionGroup(HtmlTextWriter writer)
        {
            writer.WriteEndTag("optgroup");
            writer.WriteLine();
        }

        private void WriteOption(ListItem item, HtmlTextWriter writer)
        {
            writer.WriteBeginTag("option");
            // The value attribute is HTML-encoded. The selected attribute is written as
            // selected="selected".
            writer.WriteAttribute("value", item.Value, true);

            if (item.Selected)
            {
                writer.WriteAttribute("selected", "selected", false);
            }
            // Every attribute of the item is copied onto the option, including OptionGroup itself.
            foreach (string key in item.Attributes.Keys)
            {
                writer.WriteAttribute(key, item.Attributes[key]);
            }

            writer.Write(HtmlTextWriter.TagRightChar);
            // The item text is HTML-encoded straight into the writer.
            System.Web.HttpUtility.HtmlEncode(item.Text, writer);
            writer.WriteEndTag("option");
            writer.WriteLine();
        }
    }
}
