/*
 * Shows the items of a related SharePoint list inside a field control as a sortable, pageable
 * SPGridView. In New mode the parent item does not exist yet, so pending child items live in a
 * static dictionary keyed by user, list and field. An ObjectDataSource reads them through the
 * static SelectData, and a multi-column sort string kept in ViewState orders them in memory. In
 * other modes an SPDataSource runs the chosen view's CAML query, with a condition added that the
 * lookup column points at the current item. The constructor clears pending items on the first
 * request and then builds the controls; the caller must invoke PreRender later so the grid is
 * data-bound.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Prirador.RelatedItems.Services;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Prirador.RelatedItems.Model
{
	internal class RelatedGrid
	{
		/// <summary>
		/// Static, so it is shared by every request and user in the application domain;
		/// GetSessionKey keeps entries apart per user, list and field, and only Init takes
		/// _dataLock while changing it.
		/// </summary>
		private static Dictionary<string, List<NewItem>> _data;
		private static readonly object _dataLock = new object();
		/// <summary>
		/// Separates the "Field DIR" entries of the stored sort string.
		/// </summary>
		private readonly char[] _sep = new char[] {','};
		/// <summary>
		/// Splits the stored filter string into its terms; it splits on bare "AND", so terms keep
		/// their surrounding spaces.
		/// </summary>
		private readonly string[] _ssep = new string[] { "AND" };
		/// <summary>
		/// Setter wraps the value in parentheses and appends it only if no stored term already
		/// contains it, then joins the terms with " AND ". Example: stored "" then set "a=1" gives
		/// "(a=1)"; setting "b=2" next gives "(a=1) AND (b=2)", which is wrapped to "((a=1) AND
		/// (b=2))" because it holds AND and does not end with "))".
		/// </summary>
		private string FilterExpression
		{
			get
			{
				// A missing entry becomes an empty string, so callers never get null and the
				// setter always finds a stored value.
				if (ViewState["FilterExpression"] == null)
					ViewState["FilterExpression"] = string.Empty;

				return (string)ViewState["FilterExpression"];
			}
			set 
			{
				var thisFilterExpression = "(" + value + ")";
				var expressions = new List<string>();
				if (ViewState["FilterExpression"] != null)
				{
					var oldFilterExp = ViewState["FilterExpression"].ToString().Split(_ssep,
						StringSplitOptions.RemoveEmptyEntries);
					expressions.AddRange(oldFilterExp);
					var idx = expressions.FindIndex(s => s.Contains(thisFilterExpression));
					if (idx == -1)
						expressions.Add(thisFilterExpression); 
				}
				else
					expressions.Add(thisFilterExpression);

				var filterExp = string.Empty;
				expressions.ForEach(s => filterExp += s + " AND ");

				filterExp = filterExp.Remove(filterExp.LastIndexOf(" AND "));
				if(!filterExp.EndsWith("))") && filterExp.Contains("AND"))
					filterExp = "("+filterExp+")";

				ViewState["FilterExpression"] = filterExp;
			}
		}

		/// <summary>
		/// Stored as comma-separated "Field ASC" or "Field DESC" entries, in the order the columns
		/// were first sorted. Setting a field already present flips its direction unless the value
		/// itself says DESC. Setting a new field appends it as ASC, or with the DESC value as
		/// given.
		/// </summary>
		private string SortExpression
		{
			get
			{
				if (ViewState["SortExpression"] == null)
					ViewState["SortExpression"] = string.Empty;

				return (string)ViewState["SortExpression"];
			}
			set
			{
				// The first word is the field name; a "Title DESC" value yields "Title".
				var fieldSortExp = value.Split(' ');
				var thisSortExpression = fieldSortExp[0];
				var expressions = new List<string>();
				if (ViewState["SortExpression"] != null)
				{
					var oldSortExp = ViewState["SortExpression"].ToString().Split(_sep);
					expressions.AddRange(oldSortExp);
					// Matching is by substring, so the first stored entry containing the field
					// name is the one changed.
					var idx = expressions.FindIndex(s => s.Contains(thisSortExpression));
					if (idx >= 0)
					{
						string newExpr;
						if (value.Contains("DESC"))
							newExpr = value;
						else
						{
							newExpr = expressions[idx];
							// Example: stored "Title ASC" and set "Title" gives "Title DESC";
							// setting "Title" again gives "Title ASC".
							newExpr = newExpr.Contains("ASC")
								? newExpr.Replace("ASC", "DESC")
								: newExpr.Replace("DESC", "ASC");
						}

						expressions[idx] = newExpr;

					}
					else
					{
						if (value.Contains("DESC"))
							expressions.Add(value);
						else
							expressions.Add(thisSortExpression + " ASC");
					}
				}
				else
				{
					if (value.Contains("DESC"))
						expressions.Add(value);
					else
						expressions.Add(thisSortExpression + " ASC");
				}

				// Entries are joined with no separator and a comma is then inserted after each
				// direction. Example: "Title DESC" + "Status ASC" becomes "Title DESCStatus ASC",
				// then "Title DESC,Status ASC,", and the trailing comma is removed. An empty
				// stored entry from splitting "" adds nothing.
				var sortExp = string.Empty;
				expressions.ForEach(s => sortExp += s);
				sortExp = sortExp.Replace(" ASC", " ASC,");
				sortExp = sortExp.Replace(" DESC", " DESC,");
				ViewState["SortExpression"] = sortExp.Remove(sortExp.LastIndexOf(','));
			}
		}

		/// <summary>
		/// Created on first use. The filter format writes a CAML Eq into the data source's
		/// SelectCommand, with {0} as the value and {1} as the field name. The doubled braces leave
		/// literal {FieldAdd} and {FieldType} placeholders, which PreRender fills. The DataSourceID
		/// matches both the SPDataSource and the ObjectDataSource; Create adds only one of them per
		/// request.
		/// </summary>
		private SPGridView GridView
		{
			get
			{
				return _gridView ?? (_gridView = new SPGridView
					{
						ID = "gridView",
						AutoGenerateColumns = false, 
						AllowSorting = true, 
						AllowFiltering = _isForm, 
						FilteredDataSourcePropertyName = "SelectCommand",
						FilteredDataSourcePropertyFormat = "<Query><Where><Eq><FieldRef Name='{1}' {{FieldAdd}}/><Value Type='{{FieldType}}'>{0}</Value></Eq></Where></Query>",
						DataSourceID = "_gridView_ds"
					});
			}
		}

		/// <summary>
		/// Created on first use; recursive scope includes items inside folders, and UseInternalName
		/// exposes columns by internal name.
		/// </summary>
		private SPDataSource DataSource
		{
			get
			{
				return _dataSource ?? (_dataSource = new SPDataSource
					{
						ID = "_gridView_ds", 
						Scope = SPViewScope.Recursive, 
						DataSourceMode = SPDataSourceMode.List,  
						UseInternalName = true
					});
			}
		}

		private SPGridView _gridView;
		private SPDataSource _dataSource;
		/// <summary>
		/// Only created in New mode, where it serves the in-memory pending items.
		/// </summary>
		private ObjectDataSource _tableSource;
		private readonly bool _isForm;
		private Control _container;
		/// <summary>
		/// Starts from the field settings and is replaced by the view chosen in the selector on
		/// postback.
		/// </summary>
		private Guid _viewId;
		/// <summary>
		/// CAML query built in Create; PreRender puts it back if the grid's filtering left
		/// SelectCommand empty.
		/// </summary>
		private string _query;
		/// <summary>
		/// Only exists when InitAddControls built the add controls; UpdateGrid reads it.
		/// </summary>
		private HiddenField _newItemData;

		internal SPControlMode ControlMode { get; private set; }
		internal RelatedItemsField RField { get; private set; }
		private StateBag ViewState { get; set; }

		/// <summary>
		/// Init runs only on the first request, so pending items survive postbacks of the same form
		/// but are reset each time the form is opened.
		/// </summary>
		internal RelatedGrid(Control container, RelatedItemsField field, SPControlMode controlMode, StateBag viewState, bool isForm)
		{
			RField = field;
			ControlMode = controlMode;
			ViewState = viewState;
			_isForm = isForm;
			_container = container;
			if (!container.Page.IsPostBack)
				Init(SPContext.Current.ListId, RField.Id);

			Create();
		}

		/// <summary>
		/// Does nothing when the related list cannot be resolved; PreRender checks for the same
		/// case.
		/// </summary>
		private void Create()
		{
			SPList relatedList = RField.GetRelatedList();
			if (relatedList == null)
				return;

			_viewId = RField.Settings.ViewId;
			// The view selector is only shown on forms whose settings enable it.
			if (_isForm && RField.Settings.ShowViewSelector)
			{
				var configTable = new HtmlGenericControl("table");
				var configTr = new HtmlGenericControl("tr");
				var td = new HtmlGenericControl("td")
				{
					InnerHtml = string.Format("<span class=\"ms-authoringcontrols\">{0}</span>", Localizator.RelatedView)
				};
				configTr.Controls.Add(td);
				var td2 = new HtmlGenericControl("td");

				var views = new DropDownList
				            	{ 
				            		CssClass = "ms-input",
				            		DataSource = relatedList.Views,
				            		DataValueField = "Id",
				            		AutoPostBack = true,
				            		DataTextField = "Title"
				            	};
				views.DataBind();
				td2.Controls.Add(views);
				configTr.Controls.Add(td2);
				configTable.Controls.Add(configTr);
				_container.Controls.Add(configTable);
				// The raw posted value is read because the dropdown was just created and is still
				// being added to the tree. This lets a newly chosen view take effect in this same
				// request.
				if (_container.Page.IsPostBack)
				{
					var postBackVal = _container.Page.Request.Form[views.UniqueID];
					if (!string.IsNullOrEmpty(postBackVal))
					{
						_viewId = new Guid(postBackVal);
					}
				}
				else
				{
					// On the first request the selector shows the view configured in the settings.
					views.SelectedValue = _viewId.ToString();
				}
			}

			SPView view = relatedList.Views[_viewId];
			string viewXml = view.GetViewXml();
			SPField lookupField = relatedList.Fields[RField.Settings.FieldId];

			// The client script context is written before the grid so script run for its rows can
			// find it.
			_container.Controls.Add(new LiteralControl(GetJsContext(relatedList, view)));

			if (ControlMode == SPControlMode.New)
			{
				// The ObjectDataSource creates this type by its assembly-qualified name and calls
				// the static SelectData. SortParameterName routes the grid's sort string into
				// SelectData's expression argument, and the listId and fieldId parameters rebuild
				// the storage key.
				_tableSource = new ObjectDataSource
				{
					ID = "_gridView_ds", 
					SelectMethod = "SelectData", 
					TypeName = GetType().AssemblyQualifiedName,
					EnableViewState = false
				};
				_tableSource.SortParameterName = "expression";
				_tableSource.SelectParameters.Add("listId", SPContext.Current.ListId.ToString());
				_tableSource.SelectParameters.Add("fieldId", RField.Id.ToString());
				_tableSource.FilterExpression = FilterExpression;
				_container.Controls.Add(_tableSource);

				// Grid filtering is turned off here because the CAML filter format has no meaning
				// for in-memory items.
				GridView.AllowFiltering = false;
				GridView.FilteredDataSourcePropertyName = string.Empty;
				GridView.FilteredDataSourcePropertyFormat = string.Empty;
				GridView.RowDataBound += GridViewRowDataBound;
				BuildColumns();
			}
			else
			{
				// The view's own OrderBy is dropped so that ordering comes from the grid's
				// sorting. Its Where is then ANDed with the lookup condition.
				var doc = new XmlDocument();
				doc.LoadXml(viewXml);
				var query = doc.DocumentElement.SelectSingleNode("Query");

				var orderBy = query.SelectSingleNode("OrderBy");
				if (orderBy != null)
				{
					query.RemoveChild(orderBy);
				}

				string queryString = query.InnerXml;
				// Restricts rows to items whose lookup column holds the current list item's ID.
				string lookupQuery = GetFieldQuery(lookupField.InternalName, SPContext.Current.ListItem.ID);

				if (string.IsNullOrEmpty(queryString))
				{
					queryString = string.Format("<Where>{0}</Where>", lookupQuery);
				}
				else
				{
					XmlNode whereNode = query.SelectSingleNode("Where");
					if (whereNode == null)
					{
						// A query that has other elements but no Where gets the lookup condition
						// appended as a new Where.
						queryString += string.Format("<Where>{0}</Where>", lookupQuery);
					}
					else
					{
						string whereString = whereNode.InnerXml;
						// Example: <Where><Eq>…</Eq></Where> becomes <Where><And>lookup
						// condition<Eq>…</Eq></And></Where>.
						whereString = string.Format("<And>{0}{1}</And>", lookupQuery, whereString);
						whereNode.InnerXml = whereString;
						queryString = query.InnerXml;
					}
				}

				query.InnerXml = queryString;
				_query = query.OuterXml;

				DataSource.List = relatedList;
				DataSource.SelectCommand = _query;
				_container.Controls.Add(DataSource);
				BuildFields(view,relatedList,lookupField.InternalName);
			}

			_container.Controls.Add(GridView);
			GridView.RowStyle.CssClass = "ms-itmHoverEnabled ms-itmhover";
			GridView.AlternatingRowStyle.CssClass = "ms-alternating ms-itmHoverEnabled ms-itmhover";
			GridView.Sorting += GridView_Sorting;
			// Paging is on only for a positive per-page setting; the pager finds the grid through
			// its ID.
			GridView.AllowPaging = RField.Settings.PerPage > 0;
			if (GridView.AllowPaging)
			{
				GridView.PageIndexChanging += GridView_PageIndexChanging;
				GridView.PageSize = RField.Settings.PerPage;
				var pager = new SPGridViewPager
				            	{
				            		GridViewId = GridView.ID,
				            	};
				_container.Controls.Add(pager);
			}

			// Adding needs AllowAdd and a form. In Display mode it also needs AllowAddDisp.
			if (RField.Settings.AllowAdd && _isForm)
				if (ControlMode == SPControlMode.Edit || ControlMode == SPControlMode.New ||
					RField.Settings.AllowAddDisp)
					InitAddControls(relatedList,lookupField);
		}

		/// <summary>
		/// Expects a DropDownList sender whose selected value parses as a Guid; anything else
		/// throws.
		/// </summary>
		private void ViewChanged(object sender, EventArgs e)
		{
			_viewId = new Guid(((DropDownList)sender).SelectedValue);
		}

		/// <summary>
		/// CAML that keeps items whose lookup is set and whose lookup ID, compared by ID rather
		/// than display text because of LookupId='TRUE', equals fieldId. Example: ("ProjectRef", 7)
		/// matches items pointing at item 7.
		/// </summary>
		private string GetFieldQuery(string fieldName, int fieldId)
		{
			return string.Format("<And><IsNotNull><FieldRef Name='{0}' /></IsNotNull><Eq><FieldRef Name='{0}' LookupId='TRUE'/><Value Type='Integer'>{1}</Value></Eq></And>", fieldName, fieldId);
		}

		/// <summary>
		/// Must run after Create and after postback events, because it binds the grid with the
		/// final data source state.
		/// </summary>
		internal void PreRender()
		{
			var list = RField.GetRelatedList();
			if(list == null)
				return;
			if (ControlMode != SPControlMode.New)
			{
				// When a grid filter is active, the SelectCommand produced from the filter format
				// still holds the placeholders. {FieldAdd} is emptied and {FieldType} becomes the
				// field's type string, for example "Text".
				if (!string.IsNullOrEmpty(GridView.FilterFieldValue))
				{
					var cmd = DataSource.SelectCommand;
					var fldAdd = string.Empty;
					var fld = list.Fields.GetFieldByInternalName(GridView.FilterFieldName);
					var type = fld.TypeAsString;
					cmd = cmd.Replace("{FieldAdd}", fldAdd);
					cmd = cmd.Replace("{FieldType}", type);
					DataSource.SelectCommand = cmd;
				}

				if (string.IsNullOrEmpty(DataSource.SelectCommand))
					DataSource.SelectCommand = _query;
			}
			list.ParentWeb.Dispose();

			GridView.DataBind();
		}

		/// <summary>
		/// Click handler of the hidden refresh button, which carries the data entered for one
		/// pending item in the hidden field. An item with no fields is ignored.
		/// </summary>
		protected void UpdateGrid(object sender, EventArgs e)
		{
			if (!string.IsNullOrEmpty(_newItemData.Value))
			{
				var newItem = Locator.Serializer.Deserialize<NewItem>(_newItemData.Value);
				if (newItem.Fields.Count > 0)
				{
					var oldItem = NewItems.FirstOrDefault(x => x.Id == newItem.Id);
					if (oldItem == null)
					{
						// A new item gets the current count as its ID, so IDs equal list
						// positions; OnItemDelete renumbers to keep that true.
						newItem.Id = NewItems.Count;
						NewItems.Add(newItem);
					}
					else
					{
						oldItem.Assign(newItem);	
					}
				}
				// Emptied so a later postback does not apply the same data again.
				_newItemData.Value = string.Empty;
			}
		}

		/// <summary>
		/// Adds a separator, then either the add link with its hidden field and refresh button, or
		/// a license message when Locator.License is null.
		/// </summary>
		private void InitAddControls(SPList list, SPField field)
		{

			var hlabel = new Literal
			             	{
			             		Text = "<hr />"
			             	};
			_container.Controls.Add(hlabel);
			if (Locator.License != null)
			{
				string newFormUrl = string.Format("{0}/_layouts/{1}/prirador.relateditems/addform.aspx?list={2}&ContentTypeId={3}",
						SPContext.Current.Web.Url, SPUtility.ContextCompatibilityLevel, list.ID, RField.Settings.ContentType);
				string refreshId = GetRefreshBtnId();
				// Filled into the onClick script below as {0} to {4}: encoded list title, encoded
				// lookup field name, current item ID, refresh button ID, and 0 for New mode or 1
				// otherwise.
				var parameters = new List<object>
								 {
									 SPEncode.ScriptEncode(list.Title), 
									 SPEncode.ScriptEncode(field.InternalName),
									 SPContext.Current.ListItem.ID,
									 refreshId,
									 ControlMode == SPControlMode.New ? 0 : 1,
								 };
				var hl = new HyperLink
						 {
							 Text = RField.Settings.NewLabel, CssClass = "ms-addnew", NavigateUrl = newFormUrl
						 };
				_container.Controls.Add(hl);
				// Static client IDs let script locate the hidden field and button by the fixed IDs
				// that GetItemDataId and GetRefreshBtnId produce.
				_newItemData = new HiddenField {ID = GetItemDataId(),ClientIDMode = ClientIDMode.Static};
				_container.Controls.Add(_newItemData);
				// The array is passed as the format arguments. Returning false keeps the browser
				// from following the link's URL.
				hl.Attributes.Add("onClick", string.Format("relManager.addItem(event, this, '{0}', '{1}', '{2}','{3}', {4}); return false;", parameters.ToArray()));
				var btn = new Button
						  {
							  ID = refreshId, CssClass = "ms-hidden", ClientIDMode = ClientIDMode.Static
						  };
				btn.Click += UpdateGrid;
				_container.Controls.Add(btn);
			}
			else
			{
				string msg = string.Format(Localizator.LicenseExpiredMessage, Localizator.ProductName);
				var div = new HtmlGenericControl("div");
				div.InnerHtml =
					string.Format(
						"<div class='prirador-license'><table class='block'><tr><td><img class='image' alt='' src='{1}' /></td><td>{0}</td></tr></table></div>",
						msg, Utils.ImageFolder + "Prirador.RelatedItems/attention.gif");
				_container.Controls.Add(div);
			}
		}

		/// <summary>
		/// The field ID in "N" format, 32 hex digits without hyphens, keeps this ID unique per
		/// field and equal across requests and across the templates that receive it.
		/// </summary>
		private string GetRefreshBtnId()
		{
			return string.Format("RefreshBtn_{0:N}", RField.Id);
		}
		private string GetItemDataId()
		{
			return string.Format("hf{0:N}", RField.Id);
		}

		/// <summary>
		/// Only New mode rewrites the sort. The merged multi-column string replaces the grid's
		/// single column, so SelectData receives all sort entries. Example: clicking Title and then
		/// Status sends "Title ASC,Status ASC".
		/// </summary>
		private void GridView_Sorting(object sender, GridViewSortEventArgs e)
		{
			if (ControlMode == SPControlMode.New)
			{
				string dir = e.SortDirection.ToString() == "Descending" ? " DESC" : string.Empty;
				SortExpression = e.SortExpression + dir;
				e.SortExpression = SortExpression;
				if(!string.IsNullOrEmpty(FilterExpression))
					_tableSource.FilterExpression = FilterExpression;
			}	
		}
		/// <summary>
		/// Builds one column per field of the view, skipping Parent, RequiredField, the lookup
		/// field itself, and Edit in Display mode. It chooses a template by field type. Errors for
		/// a single column are swallowed so the remaining columns still appear; other errors are
		/// logged.
		/// </summary>
		private void BuildFields(SPView view, SPList list, string lookupfield)
		{
			try
			{
				GridView.Columns.Clear();
				string contentType = RField.Settings.ContentType;

				var filterDataFields = new List<string>();
				var viewFields = new List<string>();
				
				foreach (string t in view.ViewFields)
				{
					string colName = t;
					if (!colName.Equals("Parent") && !colName.Equals("RequiredField"))
					{
						try
						{
							// Returns null for an unknown name; the member access below then
							// throws, and the empty catch skips that column.
							SPField spField = list.Fields.TryGetFieldByStaticName(colName);
							if (ControlMode == SPControlMode.Display && spField.InternalName == "Edit") continue;
							if (lookupfield == spField.InternalName) continue;
							
							var fld = new RiTemplateField
							          	{
							          		DataField = colName, 
											HeaderText = spField.Title
							          	};
							if (spField is SPFieldComputed && (colName.EndsWith("Menu")
								                                   || colName == "LinkTitle" || colName == "LinkFilename"))
							{
								fld.HeaderStyle.CssClass = "ms-vh2";
								// The display form URL ends in "?ID=" so the menu template can
								// append an item ID.
								string formUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl + "?ID=";
								fld.ItemTemplate = new MenuFieldTemplate(ListItemType.Item, formUrl ,colName);
							}
							else if (spField is SPFieldComputed && colName.Equals("DocIcon"))
							{
								fld.HeaderStyle.CssClass = "ms-vh-icon";
								fld.ItemTemplate = new IconFieldTemplate(ListItemType.Item, colName);
							}
							else if (spField is SPFieldAttachments || spField is SPFieldCrossProjectLink || spField is SPFieldRecurrence)
							{
								string img = Utils.ImageFolder + "blank.gif";
								if (spField is SPFieldAttachments)
									img = Utils.ImageFolder + "attachhd.gif";
								else if (spField is SPFieldCrossProjectLink)
									img = Utils.ImageFolder + "mtgicnhd.gif";
								else if (spField is SPFieldRecurrence)
									img = Utils.ImageFolder + "recurrence.gif";

								fld.HeaderStyle.CssClass = "ms-vh-icon";
								fld.ItemTemplate = new BooleanFieldTemplate(ListItemType.Item, colName, img);
								fld.HeaderImageUrl = img;
							}
							else
							{
								fld.HeaderStyle.CssClass = "ms-vh2";
								fld.ItemStyle.Width = new Unit(200, UnitType.Pixel);
								fld.ItemTemplate = new GenericFieldTemplate(ListItemType.Item, colName,
								                                            string.IsNullOrEmpty((string) null)
								                                            	? null
								                                            	: viewFields, false);
							}
							// Sorting uses the view column name, which is the value that reaches
							// the sort handlers.
							if(spField.Sortable)
								fld.SortExpression = colName;

							fld.ItemStyle.CssClass = "ms-cellstyle ms-vb2";
							GridView.Columns.Add(fld);
							// Only filterable fields that are not related-items, date or user
							// fields are offered in the grid's filter menu.
							if (!spField.TypeAsString.Equals("RelatedItemsField") && 
								!spField.TypeAsString.Equals("DateTime") && 
								!(spField is SPFieldUser) && 
								spField.Filterable)
								filterDataFields.Add(colName);
						}catch{}
					}
				}
				// The command column is added on forms in Edit or New mode, or in Display mode
				// when AllowAddDisp is set.
				if (_isForm)
				{
					if (ControlMode == SPControlMode.Edit || 
						ControlMode == SPControlMode.New ||
                        RField.Settings.AllowAddDisp)
					{
						var tfld = new RiTemplateField
						           	{
						           		DataField = string.Empty,
						           		HeaderText = string.Empty,
										ItemTemplate = new CommandTemplateEx(contentType, lookupfield, 
											SPContext.Current.ListItem.ID, GetItemDataId(), 
											GetRefreshBtnId(), OnItemDelete)};
						GridView.Columns.Add(tfld);
					}
				}

				GridView.FilterDataFields = string.Join(",", filterDataFields);
			}
			catch (Exception ex)
			{
				Locator.Logger.Trace(ex);
			}
		}

		private void GridView_PageIndexChanging(object sender, GridViewPageEventArgs e)
		{
			GridView.PageIndex = e.NewPageIndex;
		}


		/// <summary>
		/// Returns a script block that builds a client-side ContextInfo for the list and view. It
		/// stores the context as global "ctx" plus ctxId and in g_ctxDict, and maps the view ID to
		/// ctxId once. GUIDs use "B" format (braces); booleans are lower-cased to JavaScript true
		/// and false.
		/// </summary>
		internal static string GetJsContext(SPList list, SPView view)
		{
			SPWeb web = SPContext.Current.Web;

			string ctxId = FieldTemplate.GetCtxId(list);
			string ctx = "ctx" + ctxId;
			var sb = new StringBuilder();

			sb.AppendFormat("<script type='text/javascript'>");
			sb.AppendFormat("var ctx = new ContextInfo();\n");
			sb.AppendFormat("var existingHash = '';\n");			
			// Escaped braces in AppendFormat emit literal JavaScript braces.
			sb.AppendFormat("if (window.location.href.indexOf(\"#\") > -1){{ existingHash = window.location.href.substr(window.location.href.indexOf(\"#\"));}}\n");  			
			sb.AppendFormat("ctx.existingServerFilterHash = existingHash;\n");
			// A hash starting "#ServerFilter =" is converted into a query string and the page
			// reloads with it. Dashes become "&", and a doubled dash turns back into a dash.
			// Example: "a-b--c" becomes "a&b-c". The current RootFolder is added when the filter
			// lacks one.
			sb.AppendFormat("if (ctx.existingServerFilterHash.indexOf(\"ServerFilter =\") == 1){{\n");
			sb.AppendFormat("    ctx.existingServerFilterHash = ctx.existingServerFilterHash.replace(/-/g, '&').replace(/&&/g, '-');\n");
			sb.AppendFormat("    var serverFilterRootFolder = GetUrlKeyValue(\"RootFolder\", true, ctx.existingServerFilterHash);\n");
			sb.AppendFormat("    var currentRootFolder = GetUrlKeyValue(\"RootFolder\", true);\n");
			sb.AppendFormat("    if (\"\" == serverFilterRootFolder && \"\" != currentRootFolder)\n");
			sb.AppendFormat("    {{\n");
			sb.AppendFormat("        ctx.existingServerFilterHash += \" & RootFolder= \" + currentRootFolder;\n");
			sb.AppendFormat("    }}\n");
			sb.AppendFormat("    window.location.hash = '';\n");
			sb.AppendFormat("    window.location.search = '?' + ctx.existingServerFilterHash.substr(\"ServerFilter =\".length + 1);\n");
			sb.AppendFormat("}}\n");  
			
			sb.AppendFormat("ctx.listBaseType = {0}\n", (int)list.BaseType);
			sb.AppendFormat("ctx.NavigateForFormsPages = false;\n");
			sb.AppendFormat("ctx.displayFormUrl = \"{0}\";\n", UrlEncode(list.DefaultDisplayFormUrl));
			sb.AppendFormat("ctx.editFormUrl = \"{0}\";\n", UrlEncode(list.DefaultEditFormUrl));
			sb.AppendFormat("ctx.listTemplate = \"{0}\";\n", (int) list.BaseTemplate);
			sb.AppendFormat("ctx.listName = \"{0:B}\";\n", list.ID);
			sb.AppendFormat("ctx.view = \"{0:B}\";\n", view.ID);
			sb.AppendFormat("ctx.listUrlDir = \"{0}\";\n", UrlEncode(list.RootFolder.ServerRelativeUrl));
			sb.AppendFormat("ctx.HttpPath = \"/_vti_bin/owssvr.dll?CS=65001\";\n");
			sb.AppendFormat("ctx.HttpRoot = \"{0}\";\n", UrlEncode(web.Url));
			sb.AppendFormat("ctx.imagesPath = \"{0}\";\n", SPUtility.ContextImagesRoot);
			// Text values are JavaScript-string-encoded and URL values path-encoded, so quotes in
			// titles cannot break the script.
			sb.AppendFormat("ctx.PortalUrl = \"{0}\";\n", SPHttpUtility.EcmaScriptStringLiteralEncode(web.PortalUrl));
			sb.AppendFormat("ctx.SendToLocationName = \"{0}\";\n", SPHttpUtility.EcmaScriptStringLiteralEncode(list.SendToLocationName));
			sb.AppendFormat("ctx.SendToLocationUrl = \"{0}\";\n", SPHttpUtility.EcmaScriptStringLiteralEncode(list.SendToLocationUrl));
			sb.AppendFormat("ctx.RecycleBinEnabled = {0};\n", -1);
			sb.AppendFormat("ctx.OfficialFileName = \"\";\n");
			sb.AppendFormat("ctx.WriteSecurity = \"{0}\";\n", list.WriteSecurity);
			sb.AppendFormat("ctx.SiteTitle = \"{0}\";\n", SPHttpUtility.EcmaScriptStringLiteralEncode(web.Title));
			sb.AppendFormat("ctx.ListTitle = \"{0}\";\n", SPHttpUtility.EcmaScriptStringLiteralEncode(list.Title));
			sb.AppendFormat("if (ctx.PortalUrl == \"\") ctx.PortalUrl = null;\n");
			sb.AppendFormat("ctx.isWebEditorPreview = 0;\n");
			sb.AppendFormat("ctx.ctxId = \"{0}\";\n", ctxId);
			sb.AppendFormat("if (g_ViewIdToViewCounterMap[\"{0:B}\"] == null)\n", view.ID);
			sb.AppendFormat("    g_ViewIdToViewCounterMap[\"{0:B}\"] = \"{1}\";\n",
							view.ID, ctxId);
			sb.AppendFormat("ctx.CurrentUserId = {0};\n", web.CurrentUser.ID);
			sb.AppendFormat("ctx.isXslView = true;\n");
			sb.AppendFormat("ctx.isForceCheckout = {0};\n", list.ForceCheckout.ToString().ToLower());
			sb.AppendFormat("ctx.verEnabled = {0};\n", list.EnableVersioning.ToString().ToLower());
			sb.AppendFormat("ctx.WorkflowsAssociated = {0};\n", (list.WorkflowAssociations.Count > 0).ToString().ToLower());
			sb.AppendFormat("{0} = ctx;\n", ctx);
			sb.AppendFormat("g_ctxDict['{0}'] = ctx;\n",ctx);

			sb.AppendFormat("</script>");
			return sb.ToString();
		}

		/// <summary>
		/// Path encoding with false as the second argument to SPHttpUtility.UrlPathEncode.
		/// </summary>
		private static string UrlEncode(string src)
		{
			return SPHttpUtility.UrlPathEncode(src, false);
		}

		/// <summary>
		/// Indexes the dictionary directly, so it throws when Init has not created the entry for
		/// this user, list and field, or when Clear removed it.
		/// </summary>
		private List<NewItem> NewItems
		{
			get{
					string key = GetSessionKey(SPContext.Current.ListId, RField.Id);
					return _data[key];
			}
		}

		/// <summary>
		/// Returns null rather than throwing when nothing is stored.
		/// </summary>
		internal static List<NewItem> GetItems(Guid listId, Guid fieldId)
		{
			string key = GetSessionKey(listId, fieldId);
			return _data != null && _data.ContainsKey(key) ? _data[key] : null;
		}
		/// <summary>
		/// Creates the dictionary on first use, adds an empty list if needed, and clears it, so
		/// each freshly opened form starts with no pending items.
		/// </summary>
		internal void Init(Guid listId, Guid fieldId)
		{
			lock (_dataLock)
			{
				if (_data == null)
					_data = new Dictionary<string, List<NewItem>>();

				string key = GetSessionKey(listId, fieldId);
				if (!_data.ContainsKey(key))
				{
					_data.Add(key, new List<NewItem>());
				}
				NewItems.Clear();
			}
		}

		/// <summary>
		/// Removing a key that is absent is a no-op.
		/// </summary>
		internal static void Clear(Guid listId, Guid fieldId)
		{
			if(_data != null)
			{
				string key = GetSessionKey(listId, fieldId);
				if (_data.ContainsKey(key))
				{
					_data.Remove(key);
				}	
			}
		}
		/// <summary>
		/// Example: login, list ID and field ID joined with underscores, with GUIDs in "N" format.
		/// The same user with two forms for one list and field shares one entry.
		/// </summary>
		private static string GetSessionKey(Guid listId, Guid fieldId)
		{
			return string.Format("{0}_{1:N}_{2:N}", SPContext.Current.Web.CurrentUser.LoginName, listId, fieldId);
		}

		/// <summary>
		/// Public and static because the ObjectDataSource calls it by name; the parameter names
		/// match the select parameters and SortParameterName.
		/// </summary>
		public static IEnumerable<NewItem> SelectData(string listId, string fieldId, string expression)
		{
			var dataSource = GetItems(new Guid(listId), new Guid(fieldId));
			if (dataSource == null)
				return new List<NewItem>();

			// The expression is lower-cased, so the direction is compared as "asc" or "desc". The
			// field index comes from the first item, so all items are assumed to share field
			// order. Entries without a direction, or with an unknown field, are skipped.
			if (!string.IsNullOrEmpty(expression) && dataSource.Count > 0)
			{
				var sortFields = expression.ToLowerInvariant().Split(',');
				int idx = 0;
				// The initial order by ID is a tie-breaker. LINQ OrderBy is stable, so the first
				// applied key re-sorts while keeping ID order among equal values.
				IOrderedEnumerable<NewItem> ord = dataSource.OrderBy(f => f.Id);
				foreach (var fld in sortFields)
				{

					var f = fld.Split(' ');
					if (f.Length > 1)
					{
						string fieldName = f[0];
						string orderBy = f[1];
						// Declared inside the loop, so each deferred lambda captures its own index
						// until ToList runs.
						int fldId = dataSource[0].FindFieldIndex(fieldName);

						if (fldId > -1)
						{
							if (orderBy == "desc")
								if (idx == 0)
									ord = ord.OrderByDescending(x => x.Fields[fldId].Value);
								else
									ord = ord.ThenByDescending(x => x.Fields[fldId].Value);
							else
							if (idx == 0)
								ord = ord.OrderBy(x => x.Fields[fldId].Value);
							else
								ord = ord.ThenBy(x => x.Fields[fldId].Value);
							// Counts only applied keys, so the first matched field uses OrderBy
							// and later ones use ThenBy. Example: "title asc,status desc" becomes
							// OrderBy(title).ThenByDescending(status).
							++idx;
						}
					}
				}
				return ord.ToList();
			}


			// Without sorting, the stored list itself is returned instead of a copy.
			return dataSource;
		}

		/// <summary>
		/// New-mode column builder. It always uses the view from the settings, binds columns by
		/// internal name, and always appends the command column. It leaves the grid with no filter
		/// fields.
		/// </summary>
		private void BuildColumns()
		{
			SPList relatedList = RField.GetRelatedList();
			if (relatedList == null)
				return;
			var view = relatedList.Views[RField.Settings.ViewId];
			var field = relatedList.Fields[RField.Settings.FieldId];
			var contentType = RField.Settings.ContentType;
			var lookupDotField = field.InternalName;

			GridView.Columns.Clear();
			foreach (string viewField in view.ViewFields)
			{
				string colName = viewField;
				if (!colName.Equals("Parent") && !colName.Equals("RequiredField"))
				{
					var spField = relatedList.Fields.TryGetFieldByStaticName(colName);
					if (ControlMode == SPControlMode.Display && spField.InternalName == "Edit") continue;
					if (lookupDotField == spField.InternalName) continue;
					var fld = new RiTemplateField
					          	{
					          		DataField = spField.InternalName, 
									HeaderText = spField.Title
					          	};
					if ((spField is SPFieldComputed && colName.Equals("DocIcon")))
						fld.HeaderStyle.CssClass = "ms-vh-icon";
					if (spField is SPFieldAttachments || spField is SPFieldCrossProjectLink || spField is SPFieldRecurrence)
					{
						string img;
						if (spField is SPFieldAttachments)
							img = Utils.ImageFolder + "attachhd.gif";
						else if (spField is SPFieldCrossProjectLink)
							img = Utils.ImageFolder + "mtgicnhd.gif";
						else
							img = Utils.ImageFolder + "recurrence.gif";

						fld.HeaderStyle.CssClass = "ms-vh-icon";
						fld.ItemTemplate = new BooleanTemplate(relatedList, spField.InternalName, img);
						fld.HeaderImageUrl = img;
					}
					else
					{
						fld.HeaderStyle.CssClass = "ms-vh2";
						fld.ItemTemplate = new TextTemplate(relatedList, spField.InternalName);
					}
					if(spField.Sortable)
						fld.SortExpression = spField.InternalName;
					
					GridView.Columns.Add(fld);
				}
			}
			var tmpField = new RiTemplateField
			            	{
			            		DataField = string.Empty, 
								HeaderText = string.Empty,
								ItemTemplate = new CommandTemplate(relatedList, contentType, lookupDotField, 
											GetItemDataId(), GetRefreshBtnId(), OnItemDelete)
			            	};
			GridView.Columns.Add(tmpField);
			GridView.FilterDataFields = string.Empty;
		}

		/// <summary>
		/// The item ID is the text after the last "#" in the command argument; int.Parse throws if
		/// that text is not numeric.
		/// </summary>
		private void OnItemDelete(object sender, EventArgs e)
		{
			var btn = sender as LinkButton;
			if(btn == null)
				return;
			var t = btn.CommandArgument.Split('#').LastOrDefault();
			if (string.IsNullOrEmpty(t))
				return;
			var id = int.Parse(t);
			switch (ControlMode)
			{
				case SPControlMode.New:
					var newItem = NewItems.FirstOrDefault(x => x.Id == id);
					if (newItem != null)
					{
						NewItems.Remove(newItem);
						// Renumbering keeps IDs equal to positions. Example: deleting ID 1 from
						// 0,1,2 leaves 0,1, so the next added item gets 2.
						int i = 0;
						foreach (var item in NewItems)
						{
							item.Id = i++;
						}
					}
					break;
				case SPControlMode.Edit:
					var relatedList = RField.GetRelatedList();
					if (relatedList != null)
					{
						var lookupField = relatedList.Fields[RField.Settings.FieldId];
						var relatedItem = relatedList.GetItemById(id);
						// Deletes only when the related item's lookup points at the current item;
						// Display mode deletes nothing.
						if (IsChildOf(relatedItem, lookupField, SPContext.Current.ListItem.ID))
							relatedItem.Delete();
						relatedList.ParentWeb.Dispose();
					}
					break;
			}
		}

		/// <summary>
		/// Parses the stored lookup text, single or multi-valued, and checks whether any lookup ID
		/// equals parentId; an empty value counts as not a child.
		/// </summary>
		private static bool IsChildOf(SPListItem item, SPField lookupField, int parentId)
		{
			var value = Convert.ToString(item[lookupField.Id]);
			if (string.IsNullOrEmpty(value))
				return false;
			return new SPFieldLookupValueCollection(value).Any(v => v.LookupId == parentId);
		}

		/// <summary>
		/// Runs only for the header row in New mode. For each column whose sort expression appears
		/// in the stored sort string, it adds header text and a direction arrow to the first
		/// control of that header cell.
		/// </summary>
		private void GridViewRowDataBound(object sender, GridViewRowEventArgs e)
		{
			if (sender == null || e.Row.RowType != DataControlRowType.Header)
                return;

            var gridview = (GridView)sender;
            for (int x = 0; x < gridview.Columns.Count; x++)
            {
				if (string.IsNullOrEmpty(SortExpression))
					return;
	            DataControlField column = gridview.Columns[x];
				if (!string.IsNullOrEmpty(column.SortExpression) && SortExpression.Contains(column.SortExpression))
                {
					string img = SortImage(column);
					PlaceHolder imgPlaceholder = HeaderImages(column, img);
	                e.Row.Cells[x].Controls[0].Controls.Add(imgPlaceholder);
                }
            }
		}
		/// <summary>
		/// Uses the first stored entry that contains the column's sort expression: ASC gives the up
		/// arrow and anything else the down arrow. It returns an empty string when no entry
		/// matches.
		/// </summary>
		private string SortImage(DataControlField field)
		{
			string img = string.Empty;
			string[] expArr = SortExpression.Split(_sep);
			var expressions = new List<string>();
			expressions.AddRange(expArr);
			int idx = expressions.FindIndex(s => s.Contains(field.SortExpression));
			if (idx >= 0)
				img = expressions[idx].Contains("ASC") ? "_layouts/images/sortup.gif" : "_layouts/images/sortdown.gif";
			return img;
		}
		/// <summary>
		/// Adds a second arrow and narrows the margins when the column is both filtered and sorted.
		/// </summary>
		private PlaceHolder HeaderImages(DataControlField field, string imageUrl)
		{
			var img = new Image {ImageUrl = imageUrl};
			img.Style[HtmlTextWriterStyle.MarginLeft] = "2px";
			var lbl = new Literal {Text = field.HeaderText};
			var holder = new PlaceHolder();
			holder.Controls.Add(lbl);
			if(FilterExpression.Contains(field.SortExpression) && SortExpression.Contains(field.SortExpression))
			{
				string img2 = SortImage(field);
				var img3 = new Image { ImageUrl = img2 };
				img3.Style[HtmlTextWriterStyle.MarginLeft] = "1px";
				holder.Controls.Add(img3);
				img.Style[HtmlTextWriterStyle.MarginLeft] = "1px";
			}
			holder.Controls.Add(img);
			return holder;
		}
	}
}
