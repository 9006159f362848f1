/*
 * Provides the editor for a cross-site lookup column. The user picks a web by URL, then a list and
 * display column in it, plus optional extra columns and an optional filter: none, a list view, or
 * an advanced CAML expression. The user can also pick a parent column that makes this one
 * dependent. On the first call of an editor session, InitializeWithField fills every control,
 * either with defaults from the current web or with the existing field's saved properties.
 * Postback handlers then refill the dropdowns that depend on each change, always reopening the
 * chosen web through SelectedWebId. OnSaveChange copies the control state into the field and
 * writes its schema attributes through reflection, while a separate convert path turns an ordinary
 * lookup column of the current list into this field type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Cross_SiteLookupSelector.Helpers;
using SPExtensions;
using Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode;
using System.Security.Policy;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
	/// <summary>
	/// Editor control for the field type; the static CheckLicense on the LicenseFieldEditor base
	/// decides in OnLoad whether any editing section is shown.
	/// </summary>
	public class PriradorLookupSelectorFieldEditor : LicenseFieldEditor, IFieldEditor
	{
		#region Controls declaration

		protected InputFormControl ifcSiteUrl;
		protected InputFormControl ifcConvert;
		protected InputFormControl ifcFilterExpr;
		protected InputFormControl ifcShowOtherColumns;
		protected InputFormControl ifcDepend;
		protected InputFormControl ifcList;
		protected InputFormControl ifcDispColumn;
		protected LinkButton lbtnConvert;
		protected TextBox tbxSiteUrl;
		protected TextBox tbxLogin;
		protected TextBox tbxPassword;
		protected Label lblLogin;
		protected Label lblPassword;
		protected Label lblFilter;
		protected Label lblTrigger;
		protected Label lblTriggerColumnGroup;
		protected Label lblError;
		protected Label lblConvert;
		protected Label lblShowAdditionalFields;
		protected DropDownList ddlLookupFieldTargetList;
		protected DropDownList ddlDisplayColumn;
		protected DropDownList ddlFilter;
		protected DropDownList ddlTrigger;
		protected DropDownList ddlTriggerColumnGroup;
		protected DropDownList ddlShowOtherColumns;
		protected DropDownList ddlConvert;
		protected Button btnRefreshSiteUrl;
		protected Button btnAdd;
		protected Button btnUp;
		protected Button btnDown;
		protected Button btnRemove;
		protected Button btnConvert;
		protected CheckBox cbUseWebService;
		protected CheckBox cbDepend;
		protected CheckBox cbAllowMultiplevalues;
		protected CheckBox cbRmvDplItems;
		protected CheckBoxList cblShowAdditionalFields;
		protected Panel pnlLogin;
		protected Panel pnlDepend;		
		protected Panel pnlConvert;
		protected PlaceHolder phFE;
		protected PlaceHolder phLV;
		protected PlaceHolder phLicense;
		protected RadioButtonList rblFE;
		protected ListBox lbShowOtherColumns;

		#endregion

		#region IFieldEditor Members

		/// <summary>
		/// Reassigned by every InitializeWithField call and not kept in ViewState; null while a new
		/// column is being created, which turns off the self-reference checks in GetAvailableFields
		/// and FillComboColumnGroups.
		/// </summary>
		private PriradorLookupSelector SelectedField;		

		/// <summary>
		/// Returning false keeps the editor inside the standard column settings section instead of
		/// a section of its own.
		/// </summary>
		public bool DisplayAsNewSection
		{
			get { return false; }
		}

		/// <summary>
		/// Kept in ViewState and read as false until a value is stored; when true, the refresh,
		/// list-change and dependency handlers, the list buttons and the filter control builders
		/// all return without touching SharePoint.
		/// </summary>
		private bool HasError
		{
			get
            {
                if (ViewState["HasError"] == null)
                {
                    return false;
                }

                return (bool)ViewState["HasError"];
            }
			set { ViewState["HasError"] = value; }
		}

        /// <summary>
        /// Determines that first load is occurred when field editor is opened
        /// </summary>
        private bool IsFirstLoad
        {
            // A missing ViewState entry counts as true, so only the first InitializeWithField call
            // of an editor session fills the controls; later postbacks keep the user's edits,
            // which live in the controls' own ViewState.
            get
            {
                if (ViewState["IsFirstLoad"] == null)
                {
                    return true;
                }

                return (bool)ViewState["IsFirstLoad"];
            }
            set { ViewState["IsFirstLoad"] = value; }

        }

		/// <summary>
		/// Guid.Empty when nothing is selected; otherwise parses the selected value, so every item
		/// of this dropdown must carry a list ID string, as FillComboLists writes it.
		/// </summary>
		private Guid LookupList
		{
			get
			{
				if (ddlLookupFieldTargetList.SelectedIndex < 0)
				{
					return Guid.Empty;
				}

				return new Guid(ddlLookupFieldTargetList.SelectedValue);
			}
		}

		/// <summary>
		/// Id of web where is located lookup value source
		/// </summary>
		private Guid SelectedWebId
        {
            // Falls back to the current web until a web has been chosen; it is set by
            // InitializeWithField and by a successful refresh, and every handler reopens the web
            // through it.
            get
            {
                if (ViewState["SelectedWebId"] == null)
                {
                    return SPContext.Current.Web.ID;
                }
                return (Guid)ViewState["SelectedWebId"];
            }
            set { ViewState["SelectedWebId"] = value; }
        }

		/// <summary>
		/// Id of site where is located current container
		/// </summary>
		private Guid SiteId
		{
			// Every SPSite in this class is opened with this ID, so the chosen web is always
			// opened from the current site collection.
			get
			{
				return SPContext.Current.Site.ID;
			}
		}

		/// <summary>
		/// Captions and handlers are set up during Init so that the wired events can fire in the
		/// postback event stage that follows Load.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{		
			InitializeControls();
			RegisterEvents();
		}

		/// <summary>
		/// If the license check fails, every input section is hidden and no filter control is
		/// rebuilt. Otherwise the control for the selected filter mode is recreated on each load,
		/// because controls added in code are not kept across postbacks.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			//Check License before start
			if (!LicenseFieldEditor.CheckLicense(new FieldLicenseBaseControl(), phLicense, true))
			{
				ifcSiteUrl.Visible = false;
				ifcList.Visible = false;
				ifcConvert.Visible = false;
				ifcFilterExpr.Visible = false;
				ifcShowOtherColumns.Visible = false;
				ifcDepend.Visible = false;
				ifcDispColumn.Visible = false;

				return;
			}
			else
			{
				FillFEControl(rblFE);
			}
		}

		/// <summary>
		/// Initialize and localize Controls
		/// </summary>
		private void InitializeControls()
		{
			// Every caption is looked up by resource key on each Init, so labels always follow the
			// resources available to the current request.
			ifcSiteUrl.LabelText = ResourceHelper.GetLocalizedString("SourceSiteUrl");
			ifcConvert.LabelText = ResourceHelper.GetLocalizedString("Convert");
			ifcFilterExpr.LabelText = ResourceHelper.GetLocalizedString("FiltersOptions");
			ifcShowOtherColumns.LabelText = ResourceHelper.GetLocalizedString("ShowOtherColumns");
			ifcDepend.LabelText = ResourceHelper.GetLocalizedString("FieldDependOptions");
			lbtnConvert.Text = ResourceHelper.GetLocalizedString("ConvertLink");
			lblLogin.Text = ResourceHelper.GetLocalizedString("WebServiceLogin");
			lblPassword.Text = ResourceHelper.GetLocalizedString("WebServicePassword");
			lblFilter.Text = ResourceHelper.GetLocalizedString("SourceListFilterColumn");
			lblTrigger.Text = ResourceHelper.GetLocalizedString("CurrentListTriggerColumn");
			lblTriggerColumnGroup.Text = ResourceHelper.GetLocalizedString("CurrentListTriggerColumnGroup");
			lblShowAdditionalFields.Text = ResourceHelper.GetLocalizedString("ShowAdditionalFields");
			btnRefreshSiteUrl.Text = ResourceHelper.GetLocalizedString("Refresh");
			btnAdd.Text = ResourceHelper.GetLocalizedString("Add");
			btnUp.Text = ResourceHelper.GetLocalizedString("Up");
			btnDown.Text = ResourceHelper.GetLocalizedString("Down");
			btnRemove.Text = ResourceHelper.GetLocalizedString("Remove");
			btnConvert.Text = ResourceHelper.GetLocalizedString("ConvertButton");
			cbUseWebService.Text = ResourceHelper.GetLocalizedString("UseWebService");
			cbAllowMultiplevalues.Text = ResourceHelper.GetLocalizedString("AllowMultipleValues");
			cbDepend.Text = ResourceHelper.GetLocalizedString("MakeThisDependColumn");
			cbRmvDplItems.Text = ResourceHelper.GetLocalizedString("RemoveDuplicateItems");	 
		}

		/// <summary>
		/// Register controls events
		/// </summary>
		private void RegisterEvents()
		{
			// Handlers must be attached on every request, because ASP.NET does not keep delegates
			// across postbacks; without this the buttons and checkboxes would do nothing.
			lbtnConvert.Click += new EventHandler(lbtnConvert_Click);
			btnConvert.Click += new EventHandler(btnConvert_Click);
			cbUseWebService.CheckedChanged += new EventHandler(cbUseWebService_CheckedChanged);
			cbDepend.CheckedChanged += new EventHandler(cbDepend_CheckedChanged);
			ddlLookupFieldTargetList.SelectedIndexChanged += new EventHandler(ddlLookupFieldTargetList_SelectedIndexChanged);
			ddlTriggerColumnGroup.SelectedIndexChanged += new EventHandler(ddlTriggerColumnGroup_SelectedIndexChanged);
			btnRefreshSiteUrl.Click += new EventHandler(btnRefreshSiteUrl_Click);
			btnAdd.Click += new EventHandler(btnAdd_Click);
			btnUp.Click += new EventHandler(btnUp_Click);
			btnDown.Click += new EventHandler(btnDown_Click);
			btnRemove.Click += new EventHandler(btnRemove_Click);
			rblFE.SelectedIndexChanged += new EventHandler(rblFE_SelectedIndexChanged);
		}

		/// <summary>
		/// Check if Item contained in all items that is "hidden"
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		private bool IsHidden(string item)
		{
			// Exact, case-sensitive comparison; FillComboColumnGroups uses it to leave the group
			// named _Hidden out of the group dropdown.
			return item == "_Hidden";
		}

		/// <summary>
		/// Load list of fields group for current list
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void ddlTriggerColumnGroup_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Rebinds the trigger dropdown to every field available on the current web whose group
			// equals the chosen group text. The group dropdown is only visible when there is no
			// current list; FillComboColumnGroups uses the same binding.
			var triggeringColumns = SPContext.Current.Web.AvailableFields.Cast<SPField>().Where(f => ddlTriggerColumnGroup.SelectedItem.Text.Equals(f.Group));
			ddlTrigger.DataSource = triggeringColumns;
			ddlTrigger.DataTextField = "Title";
			ddlTrigger.DataValueField = "InternalName";
			ddlTrigger.DataBind();
		}

		/// <summary>
		/// Convert selected lookup column to PriradorLookupSelector and return to the list settings
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnConvert_Click(Object sender, EventArgs e)
		{
			// Runs elevated with new SPSite and SPWeb objects opened by ID, because objects taken
			// from SPContext keep the current user's rights. Unsafe updates are allowed for the
			// update and restored to their old value in finally.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (var site = new SPSite(SPContext.Current.Site.ID))
				{
					using (var web = site.OpenWeb(SPContext.Current.Web.ID))
					{
						bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
						web.AllowUnsafeUpdates = true;
						try
						{
							SPList list = web.Lists[SPContext.Current.ListId];
							// The dropdown value is the field ID written by lbtnConvert_Click; a
							// field that is not a lookup gives null and nothing is changed.
							SPFieldLookup lookupField = list.Fields[new Guid(ddlConvert.SelectedValue)] as SPFieldLookup;
							if (lookupField != null)
							{
								bool isMultivalue = lookupField.AllowMultipleValues;
								Type fieldType = lookupField.GetType();
								// SetFieldBoolValue and SetFieldAttributeValue are non-public
								// members reached through reflection; they write the Mult and Type
								// schema attributes directly, and that is what turns the column
								// into this field type.
								MethodInfo method = fieldType.GetMethod("SetFieldBoolValue", BindingFlags.NonPublic | BindingFlags.Instance);
								method.Invoke(lookupField, new object[] { "Mult", isMultivalue });
								lookupField.AllowMultipleValues = isMultivalue;
								method = fieldType.GetMethod("SetFieldAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);
								// A lookup with AllowMultipleValues true becomes
								// PriradorLookupSelectorMulti, any other becomes
								// PriradorLookupSelector; OnSaveChange applies the same rule.
								string type = isMultivalue ? "PriradorLookupSelectorMulti" : "PriradorLookupSelector";
								method.Invoke(lookupField, new object[] { "Type", type });
								// The custom properties are seeded from the old lookup: the
								// current web URL, the list GUID with its braces removed (for
								// example {guid} becomes guid) and the same display field.
								// Dependency, web service and duplicate removal are all switched
								// off.
								lookupField.SetCustomProperty("siteUrl", SPContext.Current.Web.Url);
								lookupField.SetCustomProperty("list", lookupField.LookupList.Replace("{", "").Replace("}", ""));
								lookupField.SetCustomProperty("displayColumn", lookupField.LookupField);
								lookupField.SetCustomProperty("enableRelationship", false.ToString());
								lookupField.SetCustomProperty("isMultivalue", lookupField.AllowMultipleValues);
								lookupField.SetCustomProperty("useWebService", false.ToString());
								lookupField.SetCustomProperty("rmvDplItems", false.ToString());
								lookupField.Update();
							}
						}
						catch (Exception ex)
						{
							// Failures are only logged, so the redirect below runs whether or not
							// the update succeeded.
							ErrorLogger.WriteError(ex.ToString());
						}
						finally
						{
							web.AllowUnsafeUpdates = allowUnsafeUpdates;
						}
					}
				}
			});

			// The list ID is URL-encoded into listedit.aspx; with UseSource, a Source query
			// parameter, when present, takes the place of this target.
			string redirectUrl = SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + HttpUtility.UrlEncode(SPContext.Current.ListId.ToString());
			SPUtility.Redirect(redirectUrl, SPRedirectFlags.UseSource, HttpContext.Current);
		}

		/// <summary>
		/// Loads list of lookup column titles and id that can be converted to PriradorLookupSelector
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void lbtnConvert_Click(object sender, EventArgs e)
		{
			// Only the first click does anything; once the panel is visible, later clicks return
			// and keep the current dropdown choice.
			if (!pnlConvert.Visible)
			{
				pnlConvert.Visible = true;
			}
			else
			{
				return;
			}
			ddlConvert.Items.Clear();
			var listOfFields = SPContext.Current.List.Fields;
			// Offers only the visible lookup columns of the current list, with each field ID as
			// the value.
			var listOfLookupFields = listOfFields.OfType<SPFieldLookup>().Where(f => !f.Hidden).Select(f => new ListItem(f.Title, f.Id.ToString()));
			if (listOfLookupFields.Any())
			{
				ddlConvert.Items.AddRange(listOfLookupFields.ToArray<ListItem>());
			}
			// Convert stays disabled when the list has no visible lookup column, so an enabled
			// Convert button always has a value to send.
			btnConvert.Enabled = ddlConvert.Items.Count > 0;
		}

		/// <summary>
		/// Load display columns and dependent fields for List from specifyed site
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void btnRefreshSiteUrl_Click(object sender, EventArgs e)
		{
			// The web is resolved and SelectedWebId stored before any combo is filled, because
			// FillComboColumns and the filter builders reopen the web through that property.
			if (HasError)
			{
				return;
			}

			SetError(false);

			// An address that cannot be resolved gives Guid.Empty; the localized error is shown
			// with the typed text, and the earlier selections stay as they were.
			Guid selectedWebId = ParseWebId(tbxSiteUrl.Text);
			if (selectedWebId == Guid.Empty)
			{
				SetError(true, tbxSiteUrl.Text);
				return;
			}
			// The box is rewritten with the web's full URL as SharePoint reports it, so a partial
			// address typed by the user is shown in normalized form.
			tbxSiteUrl.Text = GetWebUrl(selectedWebId);
            SelectedWebId = selectedWebId;

			using (var site = new SPSite(SiteId))
			{
				using (var web = site.OpenWeb(SelectedWebId))
				{
					// Reloading the lists selects the first one by default, so the display, filter
					// and extra-column pickers all follow it. FillFEControl(0) resets the filter
					// mode to None, because a saved view or CAML expression belongs to the
					// previous list.
					FillComboLists(ddlLookupFieldTargetList, web);
					FillComboColumns(ddlDisplayColumn, LookupList, null);
					FillComboColumns(ddlFilter, web, new Guid(ddlLookupFieldTargetList.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
					FillComboColumns(ddlShowOtherColumns, web, new Guid(ddlLookupFieldTargetList.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
					FillComboColumns(cblShowAdditionalFields, LookupList, "");
					FillFEControl(0);
					// Dependency choices are reloaded only when the checkbox is on. Trigger
					// columns come from the list being edited, or from the web's column groups
					// when there is no current list.
					pnlDepend.Enabled = cbDepend.Checked;
					if (cbDepend.Checked)
					{
						FillComboColumns(ddlFilter, web, LookupList, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
						if (SPContext.Current.List != null)
						{
							FillComboColumns(ddlTrigger, SPContext.Current.Web, SPContext.Current.List.ID, FieldTypes.WithoutHidden |
							FieldTypes.HideReadOnly | FieldTypes.Trigger);
						}
						else
						{
							FillComboColumnGroups();
						}
					}
				}		   
			}
		}

		/// <summary>
		/// Remove item in ListShowOtherColumns
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void btnRemove_Click(object sender, EventArgs e)
		{
			// After a removal the selection moves to the item that took the removed item's place,
			// or to the new last item. For example, removing index 2 of three items leaves two and
			// selects index 1.
			if (!HasError)
			{
				ListItem item = lbShowOtherColumns.SelectedItem;
				if (item != null)
				{
					int index = lbShowOtherColumns.Items.IndexOf(item);
					lbShowOtherColumns.Items.Remove(item);
					if (lbShowOtherColumns.Items.Count > 0)
					{
						if (lbShowOtherColumns.Items.Count <= index)
						{
							index = lbShowOtherColumns.Items.Count - 1;
						}
						lbShowOtherColumns.ClearSelection();
						lbShowOtherColumns.Items[index].Selected = true;
					}
				}
			}
		}

		/// <summary>
		/// Move down the item in ListShowOtherColumns
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void btnDown_Click(object sender, EventArgs e)
		{
			// Moves the selected item down by removing it and inserting it again at index plus
			// one; the last item stays in place. Order matters because OnSaveChange saves the
			// items in display order.
			if (!HasError)
			{
				ListItem item = lbShowOtherColumns.SelectedItem;
				if (item != null)
				{
					int index = lbShowOtherColumns.Items.IndexOf(item);
					if (index < lbShowOtherColumns.Items.Count - 1)
					{
						lbShowOtherColumns.Items.Remove(item);
						lbShowOtherColumns.Items.Insert(index + 1, item);
					}
				}
			}
		}

		/// <summary>
		/// Move up the item in ListShowOtherColumns
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void btnUp_Click(object sender, EventArgs e)
		{
			// Moves the selected item up one place; any index of 0 or less fails the test and
			// nothing moves.
			if (!HasError)
			{
				ListItem item = lbShowOtherColumns.SelectedItem;
				int index = lbShowOtherColumns.Items.IndexOf(item);
				if (index > 0)
				{
					lbShowOtherColumns.Items.Remove(item);
					lbShowOtherColumns.Items.Insert(index - 1, item);
				}
			}
		}

		/// <summary>
		/// Add selected item to ListShowOtherColumns
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void btnAdd_Click(object sender, EventArgs e)
		{
			// Adds the dropdown's selected item only if an equal item is not already listed, so
			// each column appears at most once; ListItem equality compares both text and value.
			// ClearSelection stops the list from holding several selected items, because the added
			// item can carry its selected state from the dropdown.
			if (!HasError)
			{
				ListItem item = ddlShowOtherColumns.SelectedItem;
				if (!lbShowOtherColumns.Items.Contains(item))
				{
					lbShowOtherColumns.Items.Add(item);
					lbShowOtherColumns.ClearSelection();
				}
			}
		}
                
		/// <summary>
		/// Turning the web service off blanks the login and password, so OnSaveChange saves empty
		/// credentials. In both directions ClearfieldValues resets the list, column and filter
		/// choices, so they must be loaded again with Refresh.
		/// </summary>
		void cbUseWebService_CheckedChanged(object sender, EventArgs e)
		{
			CheckBox checkbox = sender as CheckBox;
			pnlLogin.Visible = checkbox.Checked;
			if (!checkbox.Checked)
			{
				tbxLogin.Text = string.Empty;
				tbxPassword.Text = string.Empty;
			}
			ClearfieldValues();
		}

		/// <summary>
		/// Event handler for "Make it dependent column" CheckBox
		/// Load available fields in selected list that corresponding filtering
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void cbDepend_CheckedChanged(object sender, EventArgs e)
		{
			// Unchecking only disables the panel; OnSaveChange then writes empty filter and parent
			// values because the box is off.
			if (HasError)
			{
				return;
			}

			CheckBox checkbox = sender as CheckBox;
			pnlDepend.Enabled = checkbox.Checked;
			if (checkbox.Checked)
			{
				using ( var site = new SPSite(SiteId) )
				{
					using ( var web = site.OpenWeb(SelectedWebId) )
					{
						// Filter columns come from the lookup list in the chosen web, while
						// trigger columns come from the list being edited in the current web.
						FillComboColumns(ddlFilter, web, LookupList, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
						if (SPContext.Current.List != null)
						{
							FillComboColumns(ddlTrigger, SPContext.Current.Web, SPContext.Current.List.ID, FieldTypes.WithoutHidden |
								FieldTypes.HideReadOnly | FieldTypes.Trigger);
						}
						else
						{
							FillComboColumnGroups();
						}
					}	
				}							
			}			
		}
		
		/// <summary>
		/// Event handler for change selection for list used for referencing
		/// Recalculate fields that located in selected list
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void ddlLookupFieldTargetList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Reloads every column picker for the newly chosen list and resets the filter mode to
			// None, because a view or CAML expression of the old list no longer applies.
			DropDownList ddlList = sender as DropDownList;

			if (HasError)
			{
				return;
			}

			using ( var site = new SPSite(SiteId) )
			{
				using ( var web = site.OpenWeb(SelectedWebId) )
				{
					FillComboColumns(ddlDisplayColumn, new Guid(ddlList.SelectedValue), null);
					FillComboColumns(ddlFilter, web, new Guid(ddlList.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
					FillComboColumns(ddlShowOtherColumns, web, new Guid(ddlList.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
					Guid lookupListId = LookupList;
					FillComboColumns(cblShowAdditionalFields, lookupListId, "");
					FillFEControl(0);
				}
			}								
		}

		/// <summary>
		/// Event handler for type of FiterExpression selection RadioList
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void rblFE_SelectedIndexChanged(object sender, EventArgs e)
		{
			// FillFEControl keeps a control that is already in the placeholder, so calling it
			// again for the same mode adds nothing twice.
			RadioButtonList rblSender = sender as RadioButtonList;
			FillFEControl(rblSender);
		}

		/// <summary>
		/// Set FilterExpression selection for current state of RadioList
		/// </summary>
		/// <param name="rblSender"></param>
		private void FillFEControl(RadioButtonList rblSender)
		{
			// None empties both placeholders. The other modes build their control only when its
			// placeholder is empty, so repeated calls from OnLoad and from handlers are harmless.
			// Moving between ListView and Advanced leaves the other placeholder as it is;
			// OnSaveChange reads only the one that matches the mode.
			switch (rblSender.SelectedValue)
			{
				case "None":
					phFE.Controls.Clear();
					phLV.Controls.Clear();
					break;
				case "ListView":
					if (phLV.Controls.Count == 0)
						FillLVControl();
					break;
				case "Advanced":
					if (phFE.Controls.Count == 0)
						FillFEControl();
					break;
			}
		}

		/// <summary>
		/// Set FilterExpression selection for current state of RadioList by index
		/// </summary>
		/// <param name="rblIndex"></param>
		private void FillFEControl(int rblIndex)
		{
			//rblIndex = 0 - None,  1 - List view,  2 - Advanced
			if (rblIndex < 0 || rblIndex >= rblFE.Items.Count)
			{
				// An index outside the items falls back to None; with the three standard items,
				// both 3 and -1 become 0.
				rblIndex = 0;
			}
			rblFE.ClearSelection();
			rblFE.Items[rblIndex].Selected = true;
			FillFEControl(rblFE);
		}

		/// <summary>
		/// Load ListView list and create DropDown
		/// </summary>
		private void FillLVControl()
		{
			// Clearing first makes sure the view dropdown is rebuilt for the current list. The
			// fixed ID suffix lets InitializeWithField and OnSaveChange find the dropdown again
			// with FindControl.
			phLV.Controls.Clear();
			if (HasError)
			{
				return;
			}

			using ( var site = new SPSite(SiteId) )
			{
				using ( var web = site.OpenWeb(SelectedWebId) )
				{
					var lvFilter = new DropDownList();
                    lvFilter.ID = this.ID + "_ListViewFilter";
					
					// Retrieve the views for the list to which this lookup field points
					List<SPView> availableViews = GetViews(web, new Guid(ddlLookupFieldTargetList.SelectedValue));

					// Views are sorted by title with string.CompareTo, which compares using the
					// current culture. The item values are view IDs, which OnSaveChange stores as
					// feListView.
					availableViews.Sort((SPView first, SPView second) => first.Title.CompareTo(second.Title));
								   
					lvFilter.DataSource = availableViews;
					lvFilter.DataTextField = "Title";
					lvFilter.DataValueField = "ID";									
					lvFilter.DataBind();
					phLV.Controls.Add(lvFilter);
				}
			}
		}

		/// <summary>
		/// Create FilterExpression control
		/// </summary>
		private void FillFEControl()
		{
			phFE.Controls.Clear();
			if (HasError)
			{
				return;
			}

			var feBuilder = new FilterExpressionBuilder();
			feBuilder.ID = this.ID + "_filterExpression";
			// The builder joins the placeholder before its data source is set and bound, so it is
			// already part of the control tree when binding runs.
			phFE.Controls.Add(feBuilder);
			
			// Web ID and List Name (required by filterExpressionBuilder)			
			feBuilder.DataSource = SelectedWebId.ToString() + "#" + ddlLookupFieldTargetList.SelectedItem.Text + ";#";
			// For example, a web ID g and the list title Tasks give the source string g#Tasks;#,
			// which tells the builder which web and list to use.
			feBuilder.DataBind();
		}

		/// <summary>
		/// Load empty FilterExpressionControl
		/// </summary>
		/// <param name="feBuilder"></param>
		private void LoadFEControl(FilterExpressionBuilder feBuilder)
		{
			// Unlike FillFEControl, the source string here comes from
			// CamlFilterExpressionProvider.CreateExpressionPlace plus a trailing semicolon; it is
			// used only when a saved Advanced filter is reloaded.
			feBuilder.ClearNodeCollection();
			feBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(SelectedWebId.ToString(), ddlLookupFieldTargetList.SelectedItem.Text) + ";";
			feBuilder.DataBind();
		}

		/// <summary>
		/// Fill ListShowOtherColumns
		/// </summary>
		/// <param name="joinedValues"></param>
		private void FillLBSOC(string joinedValues)
		{
			// Null or empty input leaves the listbox as it is. Otherwise the #-separated names are
			// looked up among the items of ddlShowOtherColumns, so that dropdown must be filled
			// first, and names not found there are dropped. For example, Title#Price#Gone adds
			// only Title and Price when Gone is no longer offered.
			if (string.IsNullOrEmpty(joinedValues))
				return;
			lbShowOtherColumns.Items.Clear();
			string[] values = joinedValues.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string value in values)
			{
				ListItem item = ddlShowOtherColumns.Items.FindByValue(value);
				if (item != null)
					lbShowOtherColumns.Items.Add(item);
			}			
		}

		/// <summary>
		/// Populate dropdownlist with site lists.
		/// </summary>
		/// <param name="cmbControl"></param>
		/// <param name="targetWeb"></param>
		private void FillComboLists(DropDownList cmbControl, SPWeb targetWeb)
		{
			// Each list is read inside its own try, so a list that fails to load is logged and
			// skipped instead of stopping the fill. Hidden lists are left out, and each item's
			// value is the list ID that LookupList parses.
			SPListCollection availableLists = targetWeb.Lists;

			var items = new List<ListItem>();
			
			// Filling combo with lists
			for (int i = 0; i < availableLists.Count; i++)
			{
				try
				{
					SPList availableList = availableLists[i];

					if (!availableList.Hidden)
					{
						items.Add(new ListItem(availableList.Title, availableList.ID.ToString()));
					}
				}
				catch (Exception ex)
				{
					ErrorLogger.WriteException(ex);
				}
			}

			cmbControl.Items.Clear();
			cmbControl.Items.AddRange(items.ToArray());
		}

        /// <summary>
        /// Fill dropdownlist with list fields that can be used for filtering and for display column
		/// if FieldTypes.HideReadOnly fields - readonly are not loaded
		/// if FieldTypes.WithoutHidden - hidden are not loaded
		/// if FieldTypes.Trigger - fields that depend on the edited field are not loaded
		/// if FieldTypes.LookupAllowed - only fields that can be shown by a lookup are loaded
        /// </summary>
        /// <param name="cmbControl"></param>
        /// <param name="targetWeb">Web where there is field source list</param>
        /// <param name="listId"></param>        
        /// <param name="fieldTypes">Flags that define which fields are loaded</param>
        private void FillComboColumns(DropDownList cmbControl, SPWeb targetWeb, Guid listId, FieldTypes fieldTypes)
        {
			// The list must exist in the given web. Rows are sorted by title and keyed by internal
			// name, which is the form that filterColumn, parentColumnInternalName and
			// showOtherColumns store.
			SPList list = targetWeb.Lists[listId];

			List<SPField> availableFields = GetAvailableFields(list, fieldTypes);

			availableFields = availableFields.OrderBy(f => f.Title).ToList();
			cmbControl.DataSource = availableFields;
			cmbControl.DataTextField = "Title";
			cmbControl.DataValueField = "InternalName";
			cmbControl.DataBind();			  
        }																  

		/// <summary>
		/// Fill Mode (FieldEditor) radio list
		/// </summary>
		/// <param name="rblFE"></param>
		private void FillFEList(RadioButtonList rblFE)
		{
			// The values None, ListView and Advanced are the strings that FillFEControl matches
			// and that are saved as feType; their order also fixes the indices used by
			// FillFEControl(int).
			rblFE.Items.Clear();
			rblFE.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("None"), "None"));
			rblFE.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("ListView"), "ListView"));
			rblFE.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Advanced"), "Advanced"));
			rblFE.Items[0].Selected = true;
		}

		/// <summary>
		/// Hidden views and personal views are left out, so only public, visible views can be
		/// chosen as a filter.
		/// </summary>
		private List<SPView> GetViews(SPWeb targetWeb, Guid listId)
		{
			List<SPView> result = new List<SPView>();

			SPList list = targetWeb.Lists[listId];

			result = list.Views
				.Cast<SPView>()
				.Where(v => !v.Hidden && !v.PersonalView)
				.ToList();

			return result;
		}

		private List<SPField> GetAvailableFields(SPList list, FieldTypes fieldTypes)
		{
			List<SPField> availableFields = new List<SPField>();

			foreach (SPField spField in list.Fields)
			{
				// We're only interested in listing the text and number columns for the lookup
				// add more field types to the test clause when there's support for them.
				if (SelectedField != null && (spField.Id == SelectedField.Id || (((int)fieldTypes & (int)FieldTypes.Trigger) == (int)FieldTypes.Trigger && IsTriggeringColumn(spField))))
				{
					continue;
				}

				// Untitled fields and the attachments field are never offered, whatever the flags.
				if (string.IsNullOrEmpty(spField.Title) || spField.Type == SPFieldType.Attachments)
				{
					continue;
				}

				bool isCorrect = true;

				// if HideReadOnly fields are not available
				if (((int)fieldTypes & (int)FieldTypes.HideReadOnly) == (int)FieldTypes.HideReadOnly && spField.ReadOnlyField && spField.Type != SPFieldType.Calculated && !spField.InternalName.ToLower().Equals("id"))
				{
					isCorrect = false;
				}

				// The ID column survives even when it is hidden; the internal name is lowercased
				// before it is compared.
				if (((int)fieldTypes & (int)FieldTypes.WithoutHidden) == (int)FieldTypes.WithoutHidden && spField.Hidden && !spField.InternalName.ToLower().Equals("id"))
				{
					isCorrect = false;
				}

				if (((int)fieldTypes & (int)FieldTypes.ForLookup) == (int)FieldTypes.ForLookup)
				{
					// The types accepted for a lookup are Counter, Text, Number and DateTime, plus
					// computed fields with EnableLookup and calculated fields with Text output; a
					// Choice column, for example, is rejected.
					if (spField.Type != SPFieldType.Counter && spField.Type != SPFieldType.Text && spField.Type != SPFieldType.Number && spField.Type != SPFieldType.DateTime)
					{
						if (!(spField.Type == SPFieldType.Computed && ((SPFieldComputed)spField).EnableLookup) && !(spField.Type == SPFieldType.Calculated && ((SPFieldCalculated)spField).OutputType == SPFieldType.Text))
						{
							isCorrect = false;
						}
					}
				}

				if (isCorrect)
				{
					availableFields.Add(spField);
				}
			}

			return availableFields;
		}

		/// <summary>
		/// Set default values to controls
		/// </summary>
		private void ClearfieldValues()
		{
			// Empties the list and column pickers and sets the filter mode back to None; the
			// placeholders and the extra-field checkboxes are left as they are.
			ddlLookupFieldTargetList.Items.Clear();
			ddlDisplayColumn.Items.Clear();
			ddlFilter.Items.Clear();
			ddlTrigger.Items.Clear();
			ddlShowOtherColumns.Items.Clear();
			lbShowOtherColumns.ClearSelection();
			lbShowOtherColumns.Items.Clear();
			rblFE.ClearSelection();
			rblFE.Items[0].Selected = true;
		}

		private void SetError(bool hasError, string url = null)
		{
			// Only toggles the error label; url fills the format placeholder of the InvalidSiteUrl
			// resource text.
			if (hasError)
			{
				lblError.Visible = true;
				lblError.Text = String.Format(ResourceHelper.GetLocalizedString("InvalidSiteUrl"), url);
			}
			else
			{
				lblError.Visible = false;
			}
		}

		/// <summary>
		/// Determines that field is depend from self (recursion) need for ddlTrigger value filtering (Deep column)
		/// </summary>
		/// <param name="spField"></param>
		/// <returns></returns>
		private bool IsTriggeringColumn(SPField spField)
		{
			// Walks up the parent chain from spField. While the current column is this field type
			// and has enableRelationship true, it moves to the column named by parentColumnTitle
			// in the current list. It returns true when the chain reaches the edited field, and
			// stops on another type, a column without a relationship, or a failed lookup. For
			// example, if C's parent is B and B's parent is the edited field A, then C is
			// reported. Callers check first that SelectedField is not null.
			bool isDependentColumn = true;
			bool hasError = false;

			PriradorLookupSelector clsField = spField as PriradorLookupSelector;
			while (isDependentColumn)
			{
				if (clsField != null)
				{
					if (clsField.Id == SelectedField.Id)
					{
						isDependentColumn = false;
						hasError = true;
					}

					if (Boolean.Parse(clsField.enableRelationship))
					{
						try
						{
							clsField = SPContext.Current.List.Fields[clsField.parentColumnTitle] as PriradorLookupSelector;
						}
						catch
						{
							isDependentColumn = false;
						}
					}
					else
					{
						isDependentColumn = false;
					}
				}
				else
				{
					isDependentColumn = false;
				}
			}

			return hasError;
		}

		/// <summary>
		/// Get ID of Web with specified Url
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		private Guid ParseWebId(string url)
		{
			Guid webId = Guid.Empty;
			
			// The current site collection URL is removed from the input before OpenWeb, which is
			// called with requireExactUrl false so the closest matching web is opened. Any failure
			// is logged and Guid.Empty is returned, which the caller treats as an invalid URL.
			if (url.Contains(SPContext.Current.Site.Url))
			{
				url = url.Replace(SPContext.Current.Site.Url, "");
            }

			try
			{
				using (SPWeb web = SPContext.Current.Site.OpenWeb(url, false))
				{
					webId = web.ID;
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.WriteException(ex);
			}
			return webId;
		}

		private void FillComboColumns(ListControl cmbControl, Guid lookupListId, string selectedItemName, string[] notShowFields)
		{
			// Clearing first means repeated calls never duplicate items. This overload opens the
			// chosen web itself and lists the visible columns of the lookup list.
			cmbControl.Items.Clear();

			using ( var site = new SPSite(SiteId) )
			{
				using ( var web = site.OpenWeb(SelectedWebId) )
				{						
					SPList lookupList = web.Lists[lookupListId];

					foreach (SPField spField in lookupList.Fields)
					{
						if (!spField.Hidden)
						{
							if (notShowFields != null && Array.IndexOf(notShowFields, spField.InternalName) >= 0)
							{
								continue;
							}

							// External lists accept any column except the BDC internal ones (names
							// starting with bdil, and BdcIdentity); other lists accept only the
							// lookup-capable types. The item whose internal name equals
							// selectedItemName is preselected, and a null notShowFields excludes
							// nothing.
							if (lookupList.HasExternalDataSource)
							{
								if (!spField.InternalName.StartsWith("bdil", StringComparison.Ordinal) && spField.InternalName != "BdcIdentity")
								{
									AddCmbControlItem(cmbControl, spField, selectedItemName, null);
								}
							}
							else if (spField.Type == SPFieldType.Counter || spField.Type == SPFieldType.Text ||
								spField.Type == SPFieldType.Number || spField.Type == SPFieldType.DateTime ||
								(spField.Type == SPFieldType.Computed && ((SPFieldComputed)spField).EnableLookup) ||
								(spField.Type == SPFieldType.Calculated && ((SPFieldCalculated)spField).OutputType == SPFieldType.Text))
							{
								AddCmbControlItem(cmbControl, spField, selectedItemName, null);
							}
						}
					}
				}
			}
		}

		private void FillComboColumns(ListControl cmbControl, Guid lookupListId, string selectedItemName)
		{
			// Overload without an exclusion list.
			FillComboColumns(cmbControl, lookupListId, selectedItemName, null);
		}

		private void SetShowAdditionalFields(List<string> fieldNames)
		{
			// Only marks matching checkboxes as selected and never unmarks others, so it is called
			// right after the checkbox list is refilled; null or empty input changes nothing.
			if (fieldNames == null || fieldNames.Count == 0)
				return;
			foreach (ListItem item in cblShowAdditionalFields.Items)
			{
				if (fieldNames.Contains(item.Value))
				{
					item.Selected = true;
				}
			}
		}

		private List<string> GetShowAdditionalFields(PriradorLookupSelector field)
		{
			// Throws for a null field and also for a dependent lookup. Otherwise it splits the
			// #-joined names and drops empty parts, so A##B gives A and B.
			if (field == null || field.IsDependentLookup)
				throw new ArgumentNullException();
			string[] fieldNames = field.showAdditionalFields.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
			List<string> result = new List<string>(fieldNames);
			return result;
		}

		/// <summary>
		/// Add item in ListControl
		/// </summary>
		/// <param name="cmbControl"></param>
		/// <param name="spField"></param>
		/// <param name="selectedItemName"></param>
		private void AddCmbControlItem(ListControl cmbControl, SPField spField, string selectedItemName, string baseLookupTitle)
		{			
			ListItem tmpItem = new ListItem();
			// The text is the title, the authoring info and an optional base title joined with
			// spaces and trimmed; a field Title with empty authoring info gives Title.
			tmpItem.Text = spField.Title + " " + spField.AuthoringInfo +" ";
			if (!string.IsNullOrEmpty(baseLookupTitle))
			{
				tmpItem.Text += baseLookupTitle;
			}
			tmpItem.Text = tmpItem.Text.Trim();
			// Only checkbox list labels are HTML-encoded here, because CheckBoxList writes its
			// item text into the page as markup.
			if (cmbControl is CheckBoxList)
				tmpItem.Text = SPHttpUtility.HtmlEncode(tmpItem.Text);
			tmpItem.Value = spField.InternalName;
			if (spField.InternalName == selectedItemName)
			{
				tmpItem.Selected = true;
			}

			cmbControl.Items.Add(tmpItem);
		}

		/// <summary>
		/// Fill ddlTrigger and ddlTriggerColumnGroup
		/// </summary>
		private void FillComboColumnGroups()
		{			
			// DistinctBy keeps one field per group, so each option's value is the internal name of
			// a field that stands for that group, not the group name. The _Hidden group and empty
			// group names are left out, and groups are sorted by name.
			var availableColumnGroups = SPContext.Current.Web.AvailableFields.Cast<SPField>()
				.DistinctBy(f => f.Group)
				.Where(f => !String.IsNullOrEmpty(f.Group) && !IsHidden(f.Group))
				.OrderBy(f => f.Group);
						
			ddlTriggerColumnGroup.DataSource = availableColumnGroups;
			ddlTriggerColumnGroup.DataTextField = "Group";
			ddlTriggerColumnGroup.DataValueField = "InternalName";										   
			ddlTriggerColumnGroup.DataBind();

			String groupName;

			//triggering column
			if (SelectedField != null && !String.IsNullOrEmpty(SelectedField.parentColumnInternalName))
				groupName = SelectedField.parentColumnInternalName;
			else
				groupName = availableColumnGroups.ToList()[0].InternalName;

			// The chosen internal name must still be among the web's available fields, because
			// First requires a match.
			SPField spField = SPContext.Current.Web.AvailableFields.Cast<SPField>().First(f => f.InternalName.Equals(groupName));

			CalendarUtils.SelectItem(ddlTriggerColumnGroup, spField.Group, TextValueEnum.Text);

			// Same binding as ddlTriggerColumnGroup_SelectedIndexChanged; the two must stay in
			// step so a postback shows the same trigger columns.
			var triggeringColumns = SPContext.Current.Web.AvailableFields.Cast<SPField>().Where(f => ddlTriggerColumnGroup.SelectedItem.Text.Equals(f.Group));
			ddlTrigger.DataSource = triggeringColumns;
			ddlTrigger.DataTextField = "Title";
			ddlTrigger.DataValueField = "InternalName";
			ddlTrigger.DataBind();
			CalendarUtils.SelectItem(ddlTrigger, spField.InternalName, TextValueEnum.Value);
		}

		/// <summary>
		/// Populating tbxSiteUrl and defining some web-dependent objects
		/// </summary>
		/// <param name="field"></param>
		public void InitializeWithField(SPField field)
		{
			// SelectedField is refreshed on every call, but the controls are filled only on the
			// editor's first load; after that their ViewState carries the user's edits.
			SelectedField = field as PriradorLookupSelector; 

			if (IsFirstLoad)
			{
			    IsFirstLoad = false;
				// The group picker appears only when there is no list context; with a list,
				// trigger columns come from that list's own fields.
				ddlTriggerColumnGroup.Visible = SPContext.Current.List == null;
				lblTriggerColumnGroup.Visible = ddlTriggerColumnGroup.Visible;
				if (field == null)
				{
					// For a new column: use the current web, select its first visible list and
					// load that list's columns, with filter mode None and dependency off.
					tbxSiteUrl.Text = SPContext.Current.Web.Url;
					SelectedWebId = SPContext.Current.Web.ID;

                    using ( var site = new SPSite(SiteId) )
                    {
                        using ( var web = site.OpenWeb(SelectedWebId) )
                        {
                            FillComboLists(ddlLookupFieldTargetList, web);
                            ddlLookupFieldTargetList.SelectedIndex = 0;
                            FillComboColumns(ddlDisplayColumn, LookupList, null);
                            cbAllowMultiplevalues.Checked = false;
                            cbRmvDplItems.Checked = false;
							FillComboColumns(cblShowAdditionalFields, LookupList, null);
                            FillComboColumns(ddlShowOtherColumns, web, LookupList, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                            FillFEList(rblFE);
                            cbDepend.Checked = false;
                            pnlDepend.Enabled = false;
                        }
                    }									 
				}
				else
				{
				    // For an existing column, the web comes from the field's LookupWebId and every
				    // control is restored from saved properties. Order matters: each column picker
				    // needs the list selection made just before it, and FillLBSOC needs
				    // ddlShowOtherColumns to be filled.
				    SelectedWebId = SelectedField.LookupWebId;

					tbxSiteUrl.Text = GetWebUrl(SelectedWebId);

					using ( var site = new SPSite(SiteId) )
					{
						using ( var web = site.OpenWeb(SelectedWebId) )
						{
							FillComboLists(ddlLookupFieldTargetList, web);
							CalendarUtils.SelectItem(ddlLookupFieldTargetList, SelectedField.LookupList, TextValueEnum.Value);
							Guid lookupListId = LookupList;
							FillComboColumns(ddlDisplayColumn, lookupListId, SelectedField.LookupField);
							cbAllowMultiplevalues.Checked = SelectedField.AllowMultipleValues;
							bool rmvDplItems = false;
							// TryParse leaves false for a missing or malformed value, so an empty
							// value becomes false.
							Boolean.TryParse(SelectedField.rmvDplItems, out rmvDplItems);
							cbRmvDplItems.Checked = rmvDplItems;
							FillComboColumns(cblShowAdditionalFields, lookupListId, "");							
							// Saved names are joined with #, so Title#Price selects those two
							// checkboxes.
							string[] fieldNames = SelectedField.showAdditionalFields.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
							List<string> fieldList = new List<string>(fieldNames);
							SetShowAdditionalFields(fieldList);
							FillComboColumns(ddlShowOtherColumns, web, lookupListId, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
							FillLBSOC(SelectedField.showOtherColumns);
							FillFEList(rblFE);
							CalendarUtils.SelectItem(rblFE, SelectedField.feType, TextValueEnum.Value);
							// The saved filter mode decides which placeholder control is rebuilt;
							// for ListView, the saved view ID is then selected in the generated
							// dropdown.
							switch (rblFE.SelectedValue)
							{
								case "ListView":
									FillLVControl();
									var ddlListFilter = phLV.FindControl(this.ID + "_ListViewFilter") as DropDownList;
									CalendarUtils.SelectItem(ddlListFilter, SelectedField.feListView, TextValueEnum.Value);
									break;
								case "Advanced":
									var feBuilder = new FilterExpressionBuilder();
									feBuilder.ID = this.ID + "_filterExpression";
									phFE.Controls.Add(feBuilder);

									// The builder is first loaded with an empty expression place
									// and then given the saved CAML. If assigning the CAML throws,
									// an empty CAML source is used instead, and the node
									// collection is cleared in both cases.
									LoadFEControl(feBuilder);
									try
									{
										((CamlFilterExpressionProvider)feBuilder.Provider).CamlSource = SelectedField.feCAML;
										feBuilder.ClearNodeCollection();
									}
									catch (Exception)
									{
										((CamlFilterExpressionProvider)feBuilder.Provider).CamlSource = string.Empty;
										feBuilder.ClearNodeCollection();
									}
									break;
							}

							// Boolean.Parse needs enableRelationship to hold True or False. When
							// it is true, the dependency pickers are restored with the saved
							// filter column and parent column.
							cbDepend.Checked = Boolean.Parse(SelectedField.enableRelationship);
							pnlDepend.Enabled = cbDepend.Checked;
							if (cbDepend.Checked)
							{
								FillComboColumns(ddlFilter, web, LookupList, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
								CalendarUtils.SelectItem(ddlFilter, SelectedField.filterColumn, TextValueEnum.Value);
								if (SPContext.Current.List != null)
								{
									FillComboColumns(ddlTrigger, SPContext.Current.Web, SPContext.Current.List.ID, FieldTypes.WithoutHidden |
									FieldTypes.HideReadOnly | FieldTypes.Trigger);

									CalendarUtils.SelectItem(ddlTrigger, SelectedField.parentColumnInternalName, TextValueEnum.Value);
								}
								else
								{
									FillComboColumnGroups();
								}
							}
						}
					}
				}
			}			
		}

		private string GetWebUrl(Guid id)
		{
			string resultUrl = null;

			// Runs elevated and turns CatchAccessDeniedException off, so an access-denied error
			// while reading the URL is raised as an exception and logged instead of being handled
			// by SharePoint's own access-denied handling. The old setting is restored in finally,
			// and the method returns null when the read fails.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (var site = new SPSite(SiteId))
				{
					using (var web = site.OpenWeb(id))
					{
						bool catchAccessDenied = SPSecurity.CatchAccessDeniedException;
						SPSecurity.CatchAccessDeniedException = false;
						try
						{
							resultUrl = web.Url;
						}
						catch (Exception e)
						{
							ErrorLogger.WriteException(e);
						}
						finally
						{
							SPSecurity.CatchAccessDeniedException = catchAccessDenied;
						}
					}
				}
			});

			return resultUrl;
		}

		/// <summary>
		/// Save changes
		/// </summary>
		/// <param name="field"></param>
		/// <param name="bNewField"></param>
		public void OnSaveChange(SPField field, bool bNewField)
		{
			// Runs elevated. Credentials are stored only when the web service box is checked;
			// otherwise empty strings are written.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (var site = new SPSite(SiteId))
				{
					using (var web = site.OpenWeb(SelectedWebId))
					{
						PriradorLookupSelector priradorField = (PriradorLookupSelector)field;
						priradorField.IsNew = bNewField;
						priradorField.useWebService = cbUseWebService.Checked.ToString();
						priradorField.userLogin = (cbUseWebService.Checked) ? tbxLogin.Text : string.Empty;
						priradorField.userPassword = (cbUseWebService.Checked) ? tbxPassword.Text : string.Empty;
						priradorField.isMultivalue = cbAllowMultiplevalues.Checked.ToString();
						priradorField.rmvDplItems = cbRmvDplItems.Checked.ToString();
						string selectedItems = string.Empty;
						// Extra columns are saved in listbox order joined with #, so items Title
						// and Price give Title#Price. Checked extra fields are saved in checkbox
						// order; FillLBSOC and SetShowAdditionalFields read both back.
						selectedItems = string.Join("#", lbShowOtherColumns.Items.Cast<ListItem>().Select(l => l.Value).ToArray());
						priradorField.showOtherColumns = selectedItems;

						selectedItems = string.Join("#", cblShowAdditionalFields.Items.Cast<ListItem>().Where(l => l.Selected).Select(l => l.Value).ToArray());
						priradorField.showAdditionalFields = selectedItems;

						// The mode string is stored as feType. ListView and Advanced find their
						// generated controls by the same ID suffixes used when building them, and
						// Advanced calls Save on the builder before its CAML is read.
						switch (rblFE.SelectedItem.Value)
						{
							case "None":
								priradorField.feType = "None";
								break;
							case "ListView":
								priradorField.feType = "ListView";
								var ddlListFilter = phLV.FindControl(this.ID + "_ListViewFilter") as DropDownList;
								priradorField.feListView = ddlListFilter.SelectedValue;
								break;
							case "Advanced":
								priradorField.feType = "Advanced";
								var feBuilder = phFE.FindControl(this.ID + "_filterExpression") as FilterExpressionBuilder;
								feBuilder.Save();
								priradorField.feCAML = ((CamlFilterExpressionProvider)feBuilder.Provider).CamlSource;
								break;
						}

						// With dependency off, the filter and parent values are blanked, so a
						// later edit starts without them.
						priradorField.enableRelationship = cbDepend.Checked.ToString();
						priradorField.filterColumn = (cbDepend.Checked) ? ddlFilter.SelectedValue : string.Empty;
						priradorField.parentColumnInternalName = (cbDepend.Checked) ? ddlTrigger.SelectedValue : string.Empty;
						priradorField.parentColumnTitle = (cbDepend.Checked) ? ddlTrigger.SelectedItem.Text : string.Empty;
						priradorField.LookupField = ddlDisplayColumn.SelectedValue;
						priradorField.LookupList = ddlLookupFieldTargetList.SelectedValue;

						// The List and WebId schema attributes are written through the base type's
						// non-public SetFieldAttributeValue, which points the lookup at the chosen
						// list in the chosen web.
						MethodInfo mi = priradorField.GetType().BaseType.GetMethod("SetFieldAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);
						mi.Invoke(priradorField, new object[] { "List", ddlLookupFieldTargetList.SelectedValue });

						mi.Invoke(priradorField, new object[] { "WebId", SelectedWebId.ToString() });

						// Mult and Type are then written through the field's own type, as
						// btnConvert_Click does; allowing multiple values, for example, gives Type
						// PriradorLookupSelectorMulti.
						bool isMulti = Boolean.Parse(priradorField.isMultivalue);

						mi = priradorField.GetType().BaseType.GetMethod("SetFieldAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);
						Type sType = priradorField.GetType();
						mi = sType.GetMethod("SetFieldBoolValue", BindingFlags.NonPublic | BindingFlags.Instance);
						mi.Invoke(priradorField, new object[] { "Mult", isMulti });
						priradorField.AllowMultipleValues = isMulti;

						mi = sType.GetMethod("SetFieldAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);
						string type = isMulti ? "PriradorLookupSelectorMulti" : "PriradorLookupSelector";
						mi.Invoke(priradorField, new object[] { "Type", type });
					}
				}
			});
		}

		#endregion

		/// <summary>
		/// Update various properties.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPreRender(EventArgs e)
		{
			// Records the web service checkbox state in ViewState on every render.
			ViewState["UseWebService"] = cbUseWebService.Checked;
		}
	}
}
