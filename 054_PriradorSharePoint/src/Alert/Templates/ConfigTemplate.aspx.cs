/*
 * Lists the alert subscriptions stored in a SharePoint configuration list in a grid, and edits
 * them in a form with four tabs. OnInit creates the rich-text editors, wires the handlers and
 * binds the grid on every request. The Create and Edit postbacks hide the grid, fill every choice
 * list through the *_Initialization methods and, for Edit, load the stored item over those
 * defaults. ViewState carries three values across postbacks: the edited item id (-1 for a new
 * item), the selected tab and the recipient type. OnPreRender sets visibility from the final
 * control values, and Save writes the controls into a list item under elevated privileges.
 */
extern alias v1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using FreeTextBoxControls;
using System.Text;
using Prirador.SharePoint.AlertsReceivers;
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.FilterExpression;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using RecHelper = v1::Prirador.SharePoint.AlertsReceivers.RecHelper;


namespace Prirador.SharePoint.Alert.Templates
{
	/// <summary>
	/// The class uses SiteGroups and ShowAllAlerts without declaring them, so both are inherited
	/// from AlertTemplateBase. It also overrides that base type's SetDefaultVisibility and Refresh.
	/// </summary>
	[System.CLSCompliant(false)]
	public class ConfigTemplate : AlertTemplateBase
	{
        /// <summary>
        /// SPDataSource_DataBind sets this to false when the grid has at most one page. OnPreRender
        /// copies it to ddlPageIndex.Visible, so the page drop-down shows only when there are two
        /// or more pages.
        /// </summary>
        private bool _displayPager = true;

		#region Constructor
		public ConfigTemplate()
		{

		}
		#endregion

		#region Protected & Private fields, constants, structs

		/// <summary>
		/// Holds the id of the subscription being edited. It is -1 while a new item is being
		/// created, a positive list item id while an existing one is open, and null after Refresh.
		/// lbSave_Click and GetItemFromConfigWithElevatedPrivileges unbox it straight to int, so
		/// Create or Edit must set it before either of them runs.
		/// </summary>
		private const string EditItemIdViewStateKey = "__EditItemId";
		/// <summary>
		/// Holds the name of the visible tab: General, Recepients, Message or Options. OnPreRender
		/// shows only the matching panel, and while this is null it leaves tab styling and panel
		/// visibility as they are.
		/// </summary>
		private const string SelectedTabIdViewStateKey = "__SelectedTabId";
		/// <summary>
		/// OnPreRender stores the recipient type here while an item is open.
		/// ddRecipType_SelectedIndexChanged compares it with the new selection to decide whether
		/// the phone-field list must be rebuilt.
		/// </summary>
		private const string RecipTypeViewStateKey = "__RecipType";

		/// <summary>
		/// None of these protected controls is created in this class, so they must already be
		/// assigned from the template markup when OnInit runs.
		/// </summary>
		protected ToolBar toolBarCreate;
		protected ToolBar toolBarSaveBack;
		protected SPGridView grdMain;
		protected SPGridViewPager grdPagerTop;
		protected SPGridViewPager grdPager;
		protected DropDownList ddlPageIndex;
		protected HtmlGenericControl divPager;
		protected TextBox tbFind;
		protected LinkButton lbFind;
		protected LinkButton lbDeleteItem;
		protected LinkButton lbEditItem;
		protected HtmlTable tblEditItem;
		protected Literal ltrTitle;
		protected TextBox txtTitle;
		protected Literal ltrEnabled;
		protected RadioButtonList rbList;
		protected Literal ltrTargetWeb;
		protected DropDownList ddWebs;
		protected Literal ltrList;
		protected DropDownList ddLists;
		protected Literal ltrTrigger;
		protected DropDownList ddTriggerType;
		protected Literal ltrEmailFreq;
		protected DropDownList ddEmailFreq;
		protected CheckBox cbCombineSumNotif;
		protected Literal ltrQueryType;
		protected RadioButtonList rbQueryType;
		protected Literal ltrRecipType;
		protected DropDownList ddRecipType;
		protected Label ltrRecipTypeHelp;
		protected HtmlTableRow trFixedRecepients;
		protected Literal ltrFixedRecip;
		protected TextBox txtFixedList;
		protected Label ltrFixedListMess;
		protected Literal ltrSpUsers;
		protected ListBox lbSpUsers;
		protected Button btnAddUser;
		protected Literal ltrMessTemplate;
		protected Literal ltrMessTemplateType;
		protected Literal ltrSubject;
		protected TextBox txtSubject;
		protected Literal ltrMessBody;
		protected Label lblHelp;
		protected Label lblErrorMessage;
		protected HtmlGenericControl tabGeneral;
		protected HtmlGenericControl tabRecepients;
		protected HtmlGenericControl tabMessage;
		protected HtmlGenericControl tabOptions;
		protected LinkButton GeneralLink;
		protected LinkButton RecepientsLink;
		protected LinkButton MessageLink;
		protected LinkButton OptionsLink;
		protected Panel GeneralPanel;
		protected Panel RecepientsPanel;
		protected Panel MessagePanel;
		protected Panel OptionsPanel;
		protected HtmlTableRow trContactsRecepientsSite;
		protected HtmlTableRow trContactsRecepientsList;
		protected HtmlTableRow trContactsRecepientsView;
		protected Literal ltrContactsListSite;
		protected Literal ltrContactsList;
		protected Literal ltrContactsListView;
		protected Label ltrContactsListViewWarning;
		protected DropDownList ddWebsContacts;
		protected DropDownList ddListsContacts;
		protected DropDownList ddViwesContacts;
		protected HtmlTableRow trAllGroupsRecepients;
		protected Literal ltrAllGroupsRecepients;
		protected DropDownList ddAllGroupRecepients;
		protected HtmlTableRow trAlertListViewRow;
		protected Literal ltrAlertListView;
		protected DropDownList ddAlertListView;
		protected PlaceHolder ftbEditorPlace;
		protected HtmlTableRow trAlertAdvancedFilter;
		protected FilterExpressionBuilder fBuilder;
		protected Literal ltrExternalHostPath;
		protected Label ltrExternalHostPathHelp;
		protected TextBox txtExternalHostPath;
		protected Literal ltrUseScheduling;
		protected Literal ltrStartTime;
		protected Literal ltrEndTime;
		protected Label ltrStartMessage;
		protected Label ltrEndMessage;
		protected CheckBox cbUseScheduling;
		protected DropDownList ddStartHour;
		protected DropDownList ddStartMin;
		protected DropDownList ddEndHour;
		protected DropDownList ddEndMin;
		protected Literal ltrQuickInsert;
		protected Literal ltrSelectCommunication;
		protected RadioButtonList rbCommType;
		protected DropDownList ddCommunications;
		protected HtmlTableRow trSubject1;
		protected HtmlTableRow trSubject2;
		protected TextBox txtSmsBody;
		protected HtmlTableRow trSmsPhoneField;
		protected Literal ltrSmsPhoneField;
		protected DropDownList ddSmsPhoneField;
		protected Label ltrSmsPhoneFieldHelp;
		protected HtmlTableRow trLookupRecipientsType;
		protected Literal ltrLookupRecipientsType;
		protected RadioButtonList rbLookupRecType;
		protected HtmlTableRow trLookupRecipientsField;
		protected Literal ltrLookupRecipientField;
		protected DropDownList ddLookupRecipientField;
		protected Label lblLookupRecFieldHelp;
		protected HtmlTableRow trRemindSettings;
		protected Literal ltrRemindSettings;
		protected DropDownList ddRemindType;
		protected TextBox txtRemindTime;
		protected CompareValidator cvRemindTime;
		protected Literal ltrRemindUnit;
		protected HtmlTableRow trRemindDueField;
		protected Literal ltrRemindDueField;
		protected DropDownList ddRemindDueField;
		protected Literal ltrWeekDays;
		protected CheckBoxList cbWeekDays;
		protected HtmlTableRow trRemindGeneralSettings;
		protected Literal ltrRemindGeneralType;
		protected DropDownList ddRemindGeneralType;
		protected HtmlTableRow trRemindTomorrow;
		protected Literal ltrRemindTomorrow;
		protected DropDownList ddTomHour;
		protected DropDownList ddTomMins;
		protected CheckBox cbIncludeAttachments;
		/// <summary>
		/// The three FreeTextBox editors are private and created in OnInit rather than declared in
		/// markup. They therefore exist only from OnInit onward. ftbEditor holds the SMTP message
		/// body, while the other communication types use txtSmsBody.
		/// </summary>
		private FreeTextBox ftbEditor;
		protected Literal ltrHeaderBody;
		protected PlaceHolder ftbHeaderEditorPlace;
		private FreeTextBox ftbHeaderEditor;
		protected Literal ltrFooterBody;
		protected PlaceHolder ftbFooterEditorPlace;
		private FreeTextBox ftbFooterEditor;

		#endregion

		#region Protected & Private methods

		protected override void OnInit(EventArgs e)
		{
            // The thread culture is switched to invariant while the three editors are constructed,
            // and the saved culture is restored right after. Everything later in the request runs
            // under the user's culture.
            CultureInfo currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = invariantCulture;

            // Each editor gets a fixed ID before it is added to its placeholder. This lets its
            // posted value map back to the same control on every postback.
            ftbEditor = new FreeTextBox();
			ftbEditor.ID = "ftbEditor";
			this.ftbEditorPlace.Controls.Add(this.ftbEditor);

            ftbHeaderEditor = new FreeTextBox();
            ftbHeaderEditor.ID = "ftbHeaderEditor";
            ftbHeaderEditor.Height = System.Web.UI.WebControls.Unit.Pixel(150);
            this.ftbHeaderEditorPlace.Controls.Add(this.ftbHeaderEditor);

            ftbFooterEditor = new FreeTextBox();
            ftbFooterEditor.ID = "ftbFooterEditor";
            ftbFooterEditor.Height = System.Web.UI.WebControls.Unit.Pixel(150);
            this.ftbFooterEditorPlace.Controls.Add(this.ftbFooterEditor);

            System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;

			// Handlers are wired before Grid_Initialization. That way grdMain_RowDataBound is
			// already attached when Grid_Initialization binds the grid for the first time.
			Events_Handlers_Assign();

			// Columns are rebuilt and the grid is bound on every request, postbacks included,
			// during OnInit.
			Grid_Initialization();

			base.OnInit(e);
		}

		/// <summary>
		/// Site administrators always pass. Any other user passes when the name of at least one of
		/// their groups is contained in SiteGroups. A null SiteGroups or a user without groups
		/// yields false. Example: a user in groups A and B, with SiteGroups holding B, returns true
		/// on the second group.
		/// </summary>
		private bool UserHasPermission()
		{
			SPUser CurrentUser = SPContext.Current.Web.CurrentUser;

			if (CurrentUser.IsSiteAdmin)
				return true;

			SPGroupCollection Groups = CurrentUser.Groups;
			bool hasGroups = false;
			foreach (SPGroup Group in Groups)
			{
				if (SiteGroups != null)
					if (SiteGroups.Contains(Group.Name))
					{
						hasGroups = true;
						break;
					}
			}

			return hasGroups;
		}

		/// <summary>
		/// Both branches add the same trailing bound columns, so Alert Status is at cell index 4
		/// whether or not the user passes UserHasPermission, and grdMain_RowDataBound relies on
		/// that index. Users with permission get a title column carrying an Edit/Delete menu.
		/// Everyone else gets a plain title column, a hidden Create button and a red warning.
		/// </summary>
		private void Grid_Initialization()
		{
			string ItemIDColName = PriradorHelper.GetIDFieldName();
            // This method runs from OnInit and again from Refresh. Clearing first keeps columns
            // from piling up across calls on the same request.
            grdMain.Columns.Clear();

			if (UserHasPermission())
			{
				//грузим все

				//обмазка кнопок
				SPLinkButton lbCreate = (SPLinkButton)toolBarCreate.Buttons.FindControl("lbCreate");
				if (lbCreate != null)
					lbCreate.Text = PriradorHelper.GetResourceString("NewAlertSubscription");

				SPLinkButton lbSave = (SPLinkButton)toolBarSaveBack.Buttons.FindControl("lbSave");
				if (lbSave != null)
					lbSave.Text = PriradorHelper.GetResourceString("SaveSubscription");

				SPLinkButton lbBack = (SPLinkButton)toolBarSaveBack.Buttons.FindControl("lbBack");
				if (lbBack != null)
					lbBack.Text = PriradorHelper.GetResourceString("CancelSubscription");

				//строим меню
				bool needToCreate = false;
				// The menu template and its items are looked up by ID. They are created and added
				// only when the menu is not found. On a repeat call, such as from Refresh, the
				// existing controls are reused and only their texts and postback strings are set
				// again, so no duplicate ID is added.
				MenuTemplate myMenu = (MenuTemplate)this.FindControl("TitleListMenu");
				if (myMenu == null)
				{
					myMenu = new MenuTemplate();
					needToCreate = true;
				}
				myMenu.ID = "TitleListMenu";

				MenuItemTemplate myEditMenuItem = (MenuItemTemplate)myMenu.FindControl("editMenu");
				if (myEditMenuItem == null)
				{
					myEditMenuItem = new MenuItemTemplate(PriradorHelper.GetResourceString("EditItem"), this.Page.ResolveUrl("/_layouts/images/edit.gif"));
				}
				else
				{
					myEditMenuItem.Text = PriradorHelper.GetResourceString("EditItem");
				}
				myEditMenuItem.ID = "editMenu";
				// The postback string names lbEditItem and the row's ID token. Clicking Edit
				// therefore posts back to lbEditItem with the item id as __EVENTARGUMENT, which
				// lbEditItem_Click parses.
				myEditMenuItem.ClientOnClickUsingPostBackEvent = lbEditItem.ID + ",%" + ItemIDColName + "%";

				if (needToCreate)
					myMenu.Controls.Add(myEditMenuItem);

				MenuItemTemplate myDelMenuItem = (MenuItemTemplate)myMenu.FindControl("delMenu");
				if (myDelMenuItem == null)
				{
					myDelMenuItem = new MenuItemTemplate(PriradorHelper.GetResourceString("DeleteItem"), this.Page.ResolveUrl("/_layouts/images/delete.gif"));
				}
				else
				{
					myDelMenuItem.Text = PriradorHelper.GetResourceString("DeleteItem");
				}
				myDelMenuItem.ID = "delMenu";
				// Delete first shows a client-side confirmation, then posts back to lbDeleteItem
				// with the same item-id token as Edit.
				myDelMenuItem.ClientOnClickPostBackConfirmation = PriradorHelper.GetResourceString("DeleteSubscriptionWarning");

				myDelMenuItem.ClientOnClickUsingPostBackEvent = lbDeleteItem.ID + ",%" + ItemIDColName + "%";
				if (needToCreate)
					myMenu.Controls.Add(myDelMenuItem);

				if (needToCreate)
					this.Controls.Add(myMenu);

				//создаем колонки
				SPMenuField colTitle = new SPMenuField();
				colTitle.HeaderText = PriradorHelper.GetResourceString("TitleColumn");
				colTitle.TextFields = PriradorHelper.GetTitleFieldName();
				colTitle.MenuTemplateId = "TitleListMenu";
				// TokenNameAndValueFields maps the token name to the row's ID column. This
				// supplies the value that replaces the %ID% placeholders in both menu items'
				// postback strings.
				colTitle.TokenNameAndValueFields = ItemIDColName + "=" + ItemIDColName;
				colTitle.SortExpression = PriradorHelper.GetTitleFieldName();
				grdMain.Columns.Add(colTitle);
			}
			else
			{
				//кнопка создать - скрываем
				SPBoundField col1 = new SPBoundField();
				col1.DataField = PriradorHelper.GetTitleFieldName();
				col1.HeaderText = PriradorHelper.GetResourceString("TitleColumn");
				grdMain.Columns.Add(col1);

				SPLinkButton lbCreate = (SPLinkButton)toolBarCreate.Buttons.FindControl("lbCreate");
				if (lbCreate != null)
					lbCreate.Visible = false;

				//вывод ворнинга / инфы
				Label litWarning = (Label)toolBarCreate.Buttons.FindControl("litWarning");
				if (litWarning != null)
				{
					litWarning.ForeColor = Color.Red;
					litWarning.Text = PriradorHelper.GetResourceString("OnlySiteAdminWarning");
				}
			}

			// These DataField names must match field names of the configuration list exactly,
			// because binding reads them by name from each list item.
			SPBoundField col2 = new SPBoundField();
			col2.DataField = "Alert List Name";
			col2.HeaderText = PriradorHelper.GetResourceString("AlertListNameColumn");
			grdMain.Columns.Add(col2);

			SPBoundField col22 = new SPBoundField();
			col22.DataField = "Alert List Site Path";
			col22.HeaderText = PriradorHelper.GetResourceString("AlertListSitePathColumn");
			grdMain.Columns.Add(col22);

			SPBoundField col3 = new SPBoundField();
			col3.DataField = PriradorHelper.GetCreatedByFieldName();
			col3.HeaderText = PriradorHelper.GetResourceString("CreatedByColumn");
			grdMain.Columns.Add(col3);

			SPBoundField col4 = new SPBoundField();
			col4.DataField = "Alert Status";
			col4.HeaderText = PriradorHelper.GetResourceString("AlertStatusColumn");
			grdMain.Columns.Add(col4);

			SPBoundField col5 = new SPBoundField();
			col5.DataField = "Last Run Date";
			col5.HeaderText = PriradorHelper.GetResourceString("LastRunDateColumn");
			grdMain.Columns.Add(col5);

			SPBoundField col6 = new SPBoundField();
			col6.DataField = "Last Run Status";
			col6.HeaderText = PriradorHelper.GetResourceString("LastRunStatusColumn");
			grdMain.Columns.Add(col6);

			SPBoundField col7 = new SPBoundField();
			col7.DataField = PriradorHelper.GetIDFieldName();
			col7.HeaderText = PriradorHelper.GetResourceString("IDColumn");
			grdMain.Columns.Add(col7);

			// binding
			this.SPDataSource_DataBind();
		}

		/// <summary>
		/// Runs after OnInit has created the editors, so it can style all three. It clears last
		/// request's error text first. The header and footer heights of 150 set in OnInit are
		/// replaced here by 300.
		/// </summary>
		public void Page_Load(object sender, EventArgs e)
		{
			lblErrorMessage.Text = string.Empty;

			ftbEditor.Width = System.Web.UI.WebControls.Unit.Pixel(550);
			ftbEditor.Height = System.Web.UI.WebControls.Unit.Pixel(300);
			ftbEditor.BreakMode = BreakMode.LineBreak;
			ftbEditor.ButtonSet = ToolbarStyleConfiguration.Office2003;
			ftbEditor.DisableIEBackButton = true;
			ftbEditor.RemoveServerNameFromUrls = false;
			ftbEditor.TabMode = TabMode.Disabled;

			ftbHeaderEditor.Width = System.Web.UI.WebControls.Unit.Pixel(550);
			ftbHeaderEditor.Height = System.Web.UI.WebControls.Unit.Pixel(300);
			ftbHeaderEditor.BreakMode = BreakMode.LineBreak;
			ftbHeaderEditor.ButtonSet = ToolbarStyleConfiguration.Office2003;
			ftbHeaderEditor.DisableIEBackButton = true;
			ftbHeaderEditor.RemoveServerNameFromUrls = false;
			ftbHeaderEditor.TabMode = TabMode.Disabled;

			ftbFooterEditor.Width = System.Web.UI.WebControls.Unit.Pixel(550);
			ftbFooterEditor.Height = System.Web.UI.WebControls.Unit.Pixel(300);
			ftbFooterEditor.BreakMode = BreakMode.LineBreak;
			ftbFooterEditor.ButtonSet = ToolbarStyleConfiguration.Office2003;
			ftbFooterEditor.DisableIEBackButton = true;
			ftbFooterEditor.RemoveServerNameFromUrls = false;
			ftbFooterEditor.TabMode = TabMode.Disabled;
		}

		/// <summary>
		/// Fills ddCommunications with entries from CommunicationList at the root web whose
		/// ProviderType equals the selected rbCommType value, sorted by Title. The text is Title
		/// and the value is the item ID. SetDataToListItem stores that ID in the Communication
		/// field. With no matching entries the list is empty, and lbSave_Click then refuses to save
		/// an enabled alert.
		/// </summary>
		private void ListOfCommunicationsFromContext_Initialization()
		{
            SPQuery filter = new SPQuery();
            filter.Query = String.Format(
                @"<Where><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq></Where><OrderBy><FieldRef Name='{2}'/></OrderBy>",
                "ProviderType", rbCommType.SelectedValue, "Title");

            // The SPSite is created inside the elevated delegate, so the reads run under the
            // elevated account. The using blocks dispose the site and web opened here.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                {
                    using (SPWeb rootWeb = site.OpenWeb())
                    {
                        SPListItemCollection comCollection = CommunicationList.GetList(rootWeb).GetItems(filter);
                        ddCommunications.DataTextField = "Title";
                        ddCommunications.DataValueField = "ID";
                        ddCommunications.DataSource = comCollection;
                        ddCommunications.DataBind();

                    }
                }
            });
		}

        /// <summary>
        /// Disables the rbCommType option at index when CommunicationList holds no entry whose
        /// ProviderType equals type. The indexes SetEditCreateDefaults passes follow the order in
        /// which it adds the items: 1 is SMS, 2 and 3 are the two gateway types and 4 is HTTP. SMTP
        /// at index 0 is never checked, so it stays enabled.
        /// </summary>
        private void AddEmailHandler(string type, int index)
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    SPQuery filter = new SPQuery();
                    filter.Query = String.Format(
                        @"<Where><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq></Where>",
                        "ProviderType", type);

                    using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                    {
                        using (SPWeb rootWeb = site.OpenWeb())
                        {
                            SPListItemCollection comCollection = CommunicationList.GetList(rootWeb).GetItems(filter);
                            if (comCollection.Count == 0)
                            {
                                rbCommType.Items[index].Enabled = false;
                            }
                        }
                    }
                }
            );
        }

		/// <summary>
		/// Builds ID/Title pairs for ddSmsPhoneField from one of three sources. For recipient type
		/// 3 it uses the fields of the chosen contacts list that pass ShowField. Otherwise, when
		/// RecHelper.IsMOSS is true, it uses the profile properties from
		/// RecHelper.GetUserProfileProperties, and if not, whatever
		/// PriradorHelper.LoadWssUserProfile adds to the table. The rows are sorted by Title before
		/// binding.
		/// </summary>
		private void SmsPhoneField_Initialization()
		{
			DataTable dataTable = new DataTable();
			dataTable.Columns.Add(new DataColumn("ID", typeof(string)));
			dataTable.Columns.Add(new DataColumn("Title", typeof(string)));

			if (ddRecipType.SelectedValue == "3")
			{
				// If no contacts web or list is loaded, the table stays empty and ddSmsPhoneField
				// ends up with no items. SetDataToListItem then does not store a phone column.
				if (ddWebsContacts.Items.Count > 0 && ddListsContacts.Items.Count > 0)
				{
					SPList list = PriradorHelper.WebLists(ddWebsContacts.SelectedValue)[ddListsContacts.SelectedValue];
					foreach (SPField field in list.Fields)
					{
						if (PriradorHelper.ShowField(field))
						{
							DataRow row = dataTable.NewRow();
							row["ID"] = field.InternalName;
							row["Title"] = field.Title;
							dataTable.Rows.Add(row);
						}
					}
				}
			}
			else if (RecHelper.IsMOSS(SPContext.Current.Site))
			{
				// The server assembly path under _vti_bin is mapped to a disk path and passed in
				// together with the site URL. Each returned key becomes an option value, and the
				// key's mapped text becomes the option text.
				IDictionary<string, string> properties = RecHelper.GetUserProfileProperties(
					this.Page.Server.MapPath("~/_vti_bin/Microsoft.Office.Server.dll"), SPContext.Current.Site.Url);
				foreach (string key in properties.Keys)
				{
					DataRow row = dataTable.NewRow();
					row["ID"] = key;
					row["Title"] = properties[key];
					dataTable.Rows.Add(row);
				}
			}
			else
			{
				PriradorHelper.LoadWssUserProfile(dataTable);
			}

			DataView view = dataTable.DefaultView;
			view.Sort = "Title";
			ddSmsPhoneField.DataTextField = "Title";
			ddSmsPhoneField.DataValueField = "ID";
			ddSmsPhoneField.DataSource = view;
			ddSmsPhoneField.DataBind();
		}

		/// <summary>
		/// Fills the hour lists with 24 items valued 0 to 23 and the minute lists with 12 items
		/// valued 0, 5, … 55. Values are plain integers, so the loader can match them with
		/// Hour.ToString() and Minute.ToString().
		/// </summary>
		private void TimeLists_Initialization()
		{
			ddStartHour.Items.Clear();
			ddEndHour.Items.Clear();
			ddTomHour.Items.Clear();
			for (int hour = 0; hour < 24; hour++)
			{
				DateTime time = DateTime.MinValue.AddHours(hour);
				string fullText = time.ToString(CultureInfo.CurrentCulture);
				string text;
				// A formatted sample time is probed for 'am' or 'pm' to detect a 12-hour culture.
				// Example: hour 13 shows as '1 PM' under en-US and as '13' under a culture whose
				// formatted time has no such designator.
				if (fullText.ToLower().IndexOf("am") >= 0 || fullText.ToLower().IndexOf("pm") >= 0)
					text = time.ToString("h tt", CultureInfo.CurrentCulture);
				else
					text = time.Hour.ToString();

				ddStartHour.Items.Add(new ListItem(text, hour.ToString()));
				ddEndHour.Items.Add(new ListItem(text, hour.ToString()));
				ddTomHour.Items.Add(new ListItem(text, hour.ToString()));
			}

			ddStartMin.Items.Clear();
			ddEndMin.Items.Clear();
			ddTomMins.Items.Clear();
			// Minutes step by 5, so a stored time whose minute is not a multiple of 5 has no
			// matching item in these lists.
			for (int minute = 0; minute < 60; minute += 5)
			{
				ddStartMin.Items.Add(new ListItem(String.Format("{0:00}", minute), minute.ToString()));
				ddEndMin.Items.Add(new ListItem(String.Format("{0:00}", minute), minute.ToString()));
				ddTomMins.Items.Add(new ListItem(String.Format("{0:00}", minute), minute.ToString()));
			}
		}

		/// <summary>
		/// Turns null into the empty string and anything else into its ToString() text, so a boxed
		/// bool becomes 'True' or 'False'.
		/// </summary>
		private static string GetTextFieldValue(object value)
		{
			if (value == null)
				return string.Empty;
			return value.ToString();
		}

		/// <summary>
		/// Returns defaultValue for null or for text that is not an integer. Example: '-30' gives
		/// -30, while 'abc' gives the default, which the loader sets to 60.
		/// </summary>
		private static int GetIntFieldValue(object value, int defaultValue)
		{
			if (value == null)
				return defaultValue;
			int result;
			if (int.TryParse(value.ToString(), out result))
				return result;
			return defaultValue;
		}

		private void ListOfListsFromWeb_Initialization()
		{
			// The list title is used as both text and value. The stored Alert List value is
			// therefore a title, and it later indexes the web's list collection from
			// PriradorHelper.WebLists.
			ddLists.DataSource = PriradorHelper.WebLists(ddWebs.SelectedValue);
			ddLists.DataTextField = "Title";
			ddLists.DataValueField = "Title";
			ddLists.DataBind();
		}

		//Contacts
		private void ListOfListsFromWebTemplate2_Initialization()
		{
            // Offers only lists built on the Contacts template. Because this rebinding replaces
            // the items, callers afterwards pick index 0 or restore the stored list name.
            ddListsContacts.DataSource = PriradorHelper.WebLists(ddWebsContacts.SelectedValue, SPListTemplateType.Contacts);
			ddListsContacts.DataBind();
		}

		private void AlertListResources_Initialization()
		{
			// Views are bound only when both a web and a list are selected. The empty item is
			// inserted in every case, so index 0 always holds an entry with an empty value.
			if (ddWebs.SelectedItem != null && ddLists.SelectedItem != null)
			{
				ddAlertListView.DataSource = PriradorHelper.WebLists(ddWebs.SelectedValue)[ddLists.SelectedValue].Views;
				ddAlertListView.DataBind();
			}
			ddAlertListView.Items.Insert(0, new ListItem("", ""));
		}

		#region Lookup recipients

		/// <summary>
		/// Offers the non-hidden fields of the target list whose type is Lookup, Choice,
		/// MultiChoice, Note, Text or User, shown by title and valued by internal name. The blank
		/// first entry lets lbSave_Click spot an unchosen field when the recipient type is 6.
		/// </summary>
		private void LookupRecipientField_Initialization()
		{
			if (ddWebs.SelectedItem != null && ddLists.SelectedItem != null)
			{
                SPList list = PriradorHelper.WebLists(ddWebs.SelectedValue)[ddLists.SelectedValue];

				DataTable dataTable = new DataTable();
				dataTable.Columns.Add(new DataColumn("DisplayName", typeof(string)));
				dataTable.Columns.Add(new DataColumn("InternalName", typeof(string)));

				foreach (SPField field in list.Fields)
				{
                    if (!field.Hidden && (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.MultiChoice || field.Type == SPFieldType.Choice || field.Type == SPFieldType.Note ||
                        field.Type == SPFieldType.Text || field.Type == SPFieldType.User))
					{
                        DataRow row = dataTable.NewRow();
                        row["DisplayName"] = field.Title;
                        row["InternalName"] = field.InternalName;
                        dataTable.Rows.Add(row);
					}
				}
				ddLookupRecipientField.DataSource = dataTable.DefaultView;
				ddLookupRecipientField.DataTextField = "DisplayName";
				ddLookupRecipientField.DataValueField = "InternalName";
				ddLookupRecipientField.DataBind();
			}
			ddLookupRecipientField.Items.Insert(0, new ListItem("", ""));
		}

		#endregion

		/// <summary>
		/// Offers non-hidden DateTime fields plus calculated fields whose output type is DateTime.
		/// The Hidden test belongs only to the first operand of the OR, so hidden calculated date
		/// fields are listed too.
		/// </summary>
		private void RemindDueField_Initialization()
		{
			if (ddWebs.SelectedItem != null && ddLists.SelectedItem != null)
			{
                SPList list = PriradorHelper.WebLists(ddWebs.SelectedValue)[ddLists.SelectedValue];

                DataTable dataTable = new DataTable();
                dataTable.Columns.Add(new DataColumn("DisplayName", typeof(string)));
                dataTable.Columns.Add(new DataColumn("InternalName", typeof(string)));

                foreach (SPField field in list.Fields)
                {
                    if ((!field.Hidden && field.Type == SPFieldType.DateTime) ||
                        (field.Type == SPFieldType.Calculated && ((SPFieldCalculated)field).OutputType == SPFieldType.DateTime))
                    {
                        DataRow row = dataTable.NewRow();
                        row["DisplayName"] = field.Title;
                        row["InternalName"] = field.InternalName;
                        dataTable.Rows.Add(row);
                    }
                }
                ddRemindDueField.DataSource = dataTable.DefaultView;
                ddRemindDueField.DataTextField = "DisplayName";
                ddRemindDueField.DataValueField = "InternalName";
                ddRemindDueField.DataBind();
			}
			ddRemindDueField.Items.Insert(0, new ListItem("", ""));
		}

		/// <summary>
		/// Called whenever the target web or list changes, so the builder's fields follow the
		/// current list. It clears the existing nodes and then rebinds to the expression place for
		/// the selected web and list, with a ';' appended.
		/// </summary>
		private void FilterBuilder_Initialization()
		{
			fBuilder.ClearNodeCollection();
			fBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(ddWebs.SelectedValue, ddLists.SelectedValue) + ";";
			fBuilder.DataBind();
		}

		/// <summary>
		/// Called from OnPreRender, so every label reflects the trigger type and target list as
		/// they stand at the end of the request. Besides setting resource texts, it builds the
		/// quick-insert table of placeholder links. Each link calls the client-side InsertHTML
		/// function that OnPreRender registers.
		/// </summary>
		protected void ChangeLabels()
		{
			//list groups
			ltrTitle.Text = PriradorHelper.GetResourceString("AlertTitleLabel");
			ltrEnabled.Text = PriradorHelper.GetResourceString("StatusLabel");
			ltrTargetWeb.Text = PriradorHelper.GetResourceString("TargetWebLabel");
			ltrList.Text = PriradorHelper.GetResourceString("TargetListLabel");
			ltrTrigger.Text = PriradorHelper.GetResourceString("TriggerLabel");
			ltrEmailFreq.Text = PriradorHelper.GetResourceString("FrequencyLabel");
			cbCombineSumNotif.Text = " " + PriradorHelper.GetResourceString("CombineLabel");
			ltrQueryType.Text = PriradorHelper.GetResourceString("QueryTypeLabel");

			ltrRecipType.Text = PriradorHelper.GetResourceString("RecipientTypeLabel");
			ltrRecipTypeHelp.Text = PriradorHelper.GetResourceString("RecipientTypeHelpLabel");
			ltrFixedRecip.Text = PriradorHelper.GetResourceString("RecipientListLabel");
			ltrFixedListMess.Text = PriradorHelper.GetResourceString("FixedListHelpLabel");

			ltrSpUsers.Text = PriradorHelper.GetResourceString("SelectUsersLabel");
			btnAddUser.Text = PriradorHelper.GetResourceString("AddToListLabel");

			ltrMessTemplate.Text = PriradorHelper.GetResourceString("MessageTemplateLabel");
			ltrMessTemplateType.Text = "";

			// Trigger value 5 has a caption here and in the load and save switches, but
			// SetEditCreateDefaults never adds it to ddTriggerType. Any other value leaves the
			// template type text empty.
			switch (ddTriggerType.SelectedValue)
			{
				case "1":
					ltrMessTemplateType.Text = PriradorHelper.GetResourceString("TemplateTypeCreation");
					break;
				case "2":
					ltrMessTemplateType.Text = PriradorHelper.GetResourceString("TemplateTypeModification");
					break;
				case "3":
					ltrMessTemplateType.Text = PriradorHelper.GetResourceString("TemplateTypeCreateModification");
					break;
				case "4":
					ltrMessTemplateType.Text = PriradorHelper.GetResourceString("TemplateTypeRemind");
					break;
				case "5":
					ltrMessTemplateType.Text = PriradorHelper.GetResourceString("TemplateTypeColumnChange");
					break;
				case "6":
					ltrMessTemplateType.Text = PriradorHelper.GetResourceString("TemplateTypeDeletion");
					break;
			}

			ltrSubject.Text = PriradorHelper.GetResourceString("SubjectLabel");
			ltrMessBody.Text = PriradorHelper.GetResourceString("MessageLabel");
			// The resource string is formatted with four pairs of a javascript link target and
			// placeholder text, for sitelink, itemlink, itemurl and subject in that order.
			lblHelp.Text = String.Format(PriradorHelper.GetResourceString("MessageTemplateHelp"),
				"javascript:InsertHTML('{sitelink}')", "{sitelink}",
				"javascript:InsertHTML('{itemlink}')", "{itemlink}",
				"javascript:InsertHTML('{itemurl}')", "{itemurl}",
                "javascript:InsertHTML('{subject}')", "{subject}");

			ltrContactsListSite.Text = PriradorHelper.GetResourceString("ContactListLabel");
			ltrContactsList.Text = PriradorHelper.GetResourceString("ContactListNameLabel");
			ltrContactsListView.Text = PriradorHelper.GetResourceString("ContactListViewLabel");
			ltrContactsListViewWarning.Text = PriradorHelper.GetResourceString("ContactListViewWarning");

			ltrAllGroupsRecepients.Text = PriradorHelper.GetResourceString("GroupNameLabel");

			ltrAlertListView.Text = PriradorHelper.GetResourceString("ListViewLabel");

			// Edit Item tabs
			GeneralLink.Text = "<span class=\"additional-background\"><span class=\"menu-item-text\">" + PriradorHelper.GetResourceString("GeneralTab") + "</span></span>";

			// Like the General caption above, each tab caption wraps the resource text in two
			// spans carrying the menu CSS classes. LinkButton renders its Text as markup, so the
			// spans reach the page unchanged.
			RecepientsLink.Text = "<span class=\"additional-background\"><span class=\"menu-item-text\">" + PriradorHelper.GetResourceString("RecipientsTab") + "</span></span>";

			MessageLink.Text = "<span class=\"additional-background\"><span class=\"menu-item-text\">" + PriradorHelper.GetResourceString("MessageViewTab") + "</span></span>";

			OptionsLink.Text = "<span class=\"additional-background\"><span class=\"menu-item-text\">" + PriradorHelper.GetResourceString("OptionsTab") + "</span></span>";

			ltrExternalHostPath.Text = PriradorHelper.GetResourceString("ExternalHostPathLabel");
			ltrExternalHostPathHelp.Text = PriradorHelper.GetResourceString("ExternalHostPathHelpLabel");

			// Options
			ltrUseScheduling.Text = PriradorHelper.GetResourceString("AlertProcessingScheduleLabel");
			ltrStartTime.Text = PriradorHelper.GetResourceString("StartTimeLabel");
			ltrEndTime.Text = PriradorHelper.GetResourceString("EndTimeLabel");
			cbUseScheduling.Text = " " + PriradorHelper.GetResourceString("UseCustomScheduleLabel");
			ltrStartMessage.Text = PriradorHelper.GetResourceString("StartTimeHelpLabel");
			ltrEndMessage.Text = PriradorHelper.GetResourceString("EndTimeHelpLabel");

			//message template vars
			StringBuilder s = new StringBuilder();
			// The four general placeholders are always listed, followed by an empty spacer row.
			// List-specific links follow only when a target web and list are selected.
			s.AppendFormat(@"<table cellpadding='1' border='0'><tr><td colspan='2'>{0}</td></tr>", PriradorHelper.GetResourceString("UseTheseTemplatesLabel"));
			s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{sitelink}')"">{sitelink}</a></td><td></td></tr>");
			s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{itemlink}')"">{itemlink}</a></td><td></td></tr>");
			s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{itemurl}')"">{itemurl}</a></td><td></td></tr>");
            s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{subject}')"">{subject}</a></td><td></td></tr>");
			s.Append(@"<tr><td></td><td></td></tr>");

			if (this.ddWebs.SelectedItem != null && this.ddLists.SelectedItem != null)
			{
				SPList list = PriradorHelper.WebLists(this.ddWebs.SelectedValue)[this.ddLists.SelectedValue];
				// eventlink and eventurl are offered only for lists that contain a field named
				// fRecurrence. discussionThread is offered only for discussion-board lists.
				if (list.Fields.ContainsField("fRecurrence"))
				{
					s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{eventlink}')"">{eventlink}</a></td><td></td></tr>");
					s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{eventurl}')"">{eventurl}</a></td><td></td></tr>");
				}

                if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
                {
                    s.Append(@"<tr><td><a style='text-decoration:none' href=""javascript:InsertHTML('{discussionThread}')"">{discussionThread}</a></td><td></td></tr>");
                }

				// Every field passing ShowField gets a {InternalName} link. For trigger 2 or 3 a
				// second cell adds {InternalName/Old}. The tripled braces in the format give a
				// literal brace around the name, so a field Status inserts '{Status}' and
				// '{Status/Old}'.
				foreach (SPField fld in list.Fields)
				{
					if (PriradorHelper.ShowField(fld))
					{
						s.Append(@"<tr><td>");
						s.AppendFormat(@"<a style='text-decoration:none' href=""javascript:InsertHTML('{{{0}}}')"">{{{0}}}</a>", fld.InternalName);
						s.Append(@"</td><td>");
						//add {Col} and {Col/Old}
						if (this.ddTriggerType.SelectedValue == "2" || this.ddTriggerType.SelectedValue == "3")
						{
							s.AppendFormat(@"<a style='text-decoration:none' href=""javascript:InsertHTML('{{{0}/Old}}')"">{{{0}/Old}}</a>", fld.InternalName);
						}
						s.Append(@"</td></tr>");
					}
					else if (list.BaseTemplate == SPListTemplateType.DocumentLibrary && fld.InternalName == "EncodedAbsUrl")
					{
						// In a document library the EncodedAbsUrl field is listed even though
						// ShowField rejects it, using the same two-cell layout and the same
						// old-value rule.
						s.Append(@"<tr><td>");
						s.AppendFormat(@"<a style='text-decoration:none' href=""javascript:InsertHTML('{{{0}}}')"">{{{0}}}</a>", fld.InternalName);
						s.Append(@"</td><td>");
						//add {Col} and {Col/Old}
						if (this.ddTriggerType.SelectedValue == "2" || this.ddTriggerType.SelectedValue == "3")
						{
							s.AppendFormat(@"<a style='text-decoration:none' href=""javascript:InsertHTML('{{{0}/Old}}')"">{{{0}/Old}}</a>", fld.InternalName);
						}
						s.Append(@"</td></tr>");
					}
				}
			}
			s.Append(@"</table>");

			ltrQuickInsert.Text = s.ToString();

			ltrSelectCommunication.Text = PriradorHelper.GetResourceString("CommunicationTypeLabel");
			ltrSmsPhoneField.Text = PriradorHelper.GetResourceString("PhoneNumberFieldLabel");
			ltrSmsPhoneFieldHelp.Text = PriradorHelper.GetResourceString("PhoneNumberFieldHelpLabel");

			ltrLookupRecipientsType.Text = PriradorHelper.GetResourceString("LookupRecipientsType");
			ltrLookupRecipientField.Text = PriradorHelper.GetResourceString("LookupRecipientField");
			lblLookupRecFieldHelp.Text = PriradorHelper.GetResourceString("LookupRecipientFieldHelp");

			ltrRemindSettings.Text = PriradorHelper.GetResourceString("RemindTypeSettings");
			ltrRemindUnit.Text = PriradorHelper.GetResourceString("RemindTypeUnit");
			ltrRemindDueField.Text = PriradorHelper.GetResourceString("RemindField");
			ltrWeekDays.Text = PriradorHelper.GetResourceString("SchedWeekDays");
			ltrRemindGeneralType.Text = PriradorHelper.GetResourceString("GenRemindType");
			ltrRemindTomorrow.Text = PriradorHelper.GetResourceString("TomorrowRemindTime");

			cbIncludeAttachments.Text = " " + PriradorHelper.GetResourceString("IncludeAttachments");

			ltrHeaderBody.Text = PriradorHelper.GetResourceString("HeaderLabel");
			ltrFooterBody.Text = PriradorHelper.GetResourceString("FooterLabel");
		}

		#region Grid and DataSource

		/// <summary>
		/// Binds the grid inside an elevated delegate on a site opened by the current site
		/// collection's ID. It then rebuilds ddlPageIndex with one item per page, texts 1 through
		/// PageCount. The previous selection is kept when it still fits, and _displayPager is set
		/// from the new page count.
		/// </summary>
		private void SPDataSource_DataBind()
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb venueWeb = site.OpenWeb())
					{
						string ItemIDColName = PriradorHelper.GetIDFieldName();
						// DataKeyNames puts each row's item id into DataKeys. Render reads these
						// keys to register the ids for event validation.
						grdMain.DataKeyNames = new string[] { ItemIDColName };

						grdMain.DataSource = GetDataSource(venueWeb);

                        // If binding throws OverflowException, the page index is reset to 0 and
                        // the grid is bound once more. An exception from that second bind is not
                        // caught.
                        try
                        {
                            grdMain.DataBind();
                        }
                        catch (System.OverflowException)
                        {
                            grdMain.PageIndex = 0;
                            grdMain.DataBind();
                        }

                        // Example: the third page was selected (index 2) and only two pages now
                        // exist. Index 2 is out of range, so the rebuilt list keeps its default
                        // first item.
                        int i_prev_selected_value = ddlPageIndex.SelectedIndex;
                        ddlPageIndex.Items.Clear();
                        for (int i = 1; i <= grdMain.PageCount; i++)
                        {
                            ddlPageIndex.Items.Add(i.ToString());
                        }
                        if (i_prev_selected_value >= 0 && i_prev_selected_value < ddlPageIndex.Items.Count)
                            ddlPageIndex.SelectedIndex = i_prev_selected_value;

                        if (ddlPageIndex.Items.Count <= 1)
                            _displayPager = false;
                        else
                            _displayPager = true;

					}
				}
			});
		}

		/// <summary>
		/// Replaces the raw status in cell 4 with a localized caption: '1' shows as enabled and any
		/// other non-empty value as disabled. An empty status leaves the bound text unchanged. This
		/// depends on Grid_Initialization placing Alert Status at column index 4.
		/// </summary>
		private void grdMain_RowDataBound(object sender, GridViewRowEventArgs e)
		{
			if (e.Row.RowType == DataControlRowType.DataRow)
			{
				object dataItem = e.Row.DataItem;
				if (dataItem != null && dataItem is SPDataSourceViewResultItem)
				{
					SPListItem item = ((SPDataSourceViewResultItem)dataItem).ResultItem as SPListItem;
					if (item != null)
					{
						string status = GetTextFieldValue(item["Alert Status"]);
						if (!string.IsNullOrEmpty(status))
						{
							e.Row.Cells[4].Text = status == "1" ?
								PriradorHelper.GetResourceString("AlertStatusEnable") : PriradorHelper.GetResourceString("AlertStatusDisable");
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null when RecHelper.IsConfigListExists reports that the configuration list is
		/// missing, which leaves the grid with no rows. Otherwise it returns an SPDataSource over
		/// that list with a CAML SelectCommand chosen from the posted search text and the user's
		/// rights.
		/// </summary>
		private SPDataSource GetDataSource(SPWeb web)
		{
			SPDataSource SPDataSrc = null;
			if (RecHelper.IsConfigListExists(web))
			{
				SPList configList = web.Lists["Prirador Alert Subscription List"];
				SPView myView = configList.Views["Alert Subscription ListView"];

				SPDataSrc = new SPDataSource();
				SPDataSrc.DataSourceMode = SPDataSourceMode.List;
				SPDataSrc.List = configList;
				SPDataSrc.Scope = SPViewScope.Default;

                // The search text is read from the raw form post by the box's UniqueID. The grid
                // first binds during OnInit, before posted values are loaded into tbFind.Text, so
                // reading the form is the only way to see the text at that point.
                string sText = this.Page.Request.Form[tbFind.UniqueID];

				// Checking for search text is empty and if Showing only My Alerts
                if (string.IsNullOrEmpty(sText))
                {
                    // With no search text, site admins, and everyone when ShowAllAlerts is set,
                    // get no SelectCommand at all. Other users see only items whose Author lookup
                    // id equals their user id, ordered by ID.
                    if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin && !ShowAllAlerts)
                    {
                        SPDataSrc.SelectCommand = string.Format(
                            @"<Query><Where><Eq><FieldRef Name=""Author"" LookupId=""True"" /><Value Type=""User"">{0}</Value></Eq></Where><OrderBy><FieldRef Name=""ID"" Ascending=""TRUE""/></OrderBy></Query>",
                            SPContext.Current.Web.CurrentUser.ID);
                    }
                }
                else if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin && !ShowAllAlerts)
                {
                    // With search text, a restricted user needs both a Title containing the text
                    // and a matching Author. SecurityElement.Escape turns XML special characters
                    // into entities so the text can sit inside the CAML. Example: 'A&B' becomes
                    // 'A&amp;B'.
                    SPDataSrc.SelectCommand = string.Format(
                        @"<Query><Where><And><Contains><FieldRef ID=""{2}"" /><Value Type=""Text"">{1}</Value></Contains><Eq><FieldRef Name=""Author"" LookupId=""True"" /><Value Type=""User"">{0}</Value></Eq></And></Where><OrderBy><FieldRef Name=""ID"" Ascending=""TRUE""/></OrderBy></Query>",
                        SPContext.Current.Web.CurrentUser.ID, System.Security.SecurityElement.Escape(sText), SPBuiltInFieldId.Title.ToString("B"));
                }
                else
                {
                    // Admins, or any user when ShowAllAlerts is set, get only the Title-contains
                    // filter. The title field is referenced by its built-in GUID formatted with
                    // braces ('B').
                    SPDataSrc.SelectCommand = string.Format(
                        @"<Query><Where><Contains><FieldRef ID=""{1}"" /><Value Type=""Text"">{0}</Value></Contains></Where><OrderBy><FieldRef Name=""ID"" Ascending=""TRUE""/></OrderBy></Query>",
                        System.Security.SecurityElement.Escape(sText), SPBuiltInFieldId.Title.ToString("B"));
                }

			}
			return SPDataSrc;
		}

		/// <summary>
		/// Appends one FieldRef element per name, in the given order. No names give an empty
		/// string. Example: ('Title', 'ID') gives &lt;FieldRef Name='Title'/&gt;&lt;FieldRef
		/// Name='ID'/&gt;.
		/// </summary>
		public static string BuildViewFieldsXml(params string[] fieldNames)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string fieldName in fieldNames)
			{
				sb.AppendFormat("<FieldRef Name='{0:S}'/>", fieldName);
			}
			return sb.ToString();
		}
		#endregion

		#region Toggle visibility when Creating/Editing

		/// <summary>
		/// Shows the Create toolbar and hides the save toolbar and the edit table. It neither
		/// touches ViewState nor rebinds the grid.
		/// </summary>
		public override void SetDefaultVisibility()
		{
			toolBarSaveBack.Visible = false;
			tblEditItem.Visible = false;
			toolBarCreate.Visible = true;
		}


		/// <summary>
		/// Returns the page to grid mode and clears the edited-item and tab keys, so OnPreRender
		/// leaves tab styling alone. It then calls Grid_Initialization to rebuild the columns, menu
		/// captions and binding.
		/// </summary>
		public override void Refresh()
		{
			toolBarSaveBack.Visible = false;
			tblEditItem.Visible = false;
			toolBarCreate.Visible = true;
			SetListDefaultVisibility();

			ViewState[EditItemIdViewStateKey] = null;
			ViewState[SelectedTabIdViewStateKey] = null;

			Grid_Initialization();
		}

		#endregion

		/// <summary>
		/// Runs after every postback handler, so each visibility decision uses the final values of
		/// this request. Recipient type 2, 3, 4 and 6 each show their own rows. Query type 2 shows
		/// the view row and 3 the filter builder. Trigger 4 shows the reminder rows. SMTP shows the
		/// subject and rich editor, while other communication types show the phone field and plain
		/// body.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			ChangeLabels();
			// The Add button's client script appends the value of every selected option in
			// lbSpUsers to txtFixedList, separated by ';'. It returns false, so no postback
			// happens. Example: an empty box with options a and b selected ends as 'a;b'.
			btnAddUser.OnClientClick = String.Format(
				@"
		{{var objFrom = document.getElementById('{0}');
		var objTo = document.getElementById('{1}');
		for (var i = 0; i < objFrom.options.length; i++)
			if (objFrom.options[i].selected) {{
				var str = objFrom.options[i].value;
				if (objTo.value != '')
					str = ';' + str;
				objTo.value += str;
			}}
		return false;}}", lbSpUsers.ClientID, txtFixedList.ClientID);
			//switch all panels' visibility
			trFixedRecepients.Visible = ddRecipType.SelectedValue == "2";
			trContactsRecepientsSite.Visible = trContactsRecepientsList.Visible = trContactsRecepientsView.Visible =
				ddRecipType.SelectedValue == "3";
			trAllGroupsRecepients.Visible = ddRecipType.SelectedValue == "4";
            trLookupRecipientsType.Visible = trLookupRecipientsField.Visible = ddRecipType.SelectedValue == "6";

			trAlertListViewRow.Visible = rbQueryType.SelectedValue == "2";
			trAlertAdvancedFilter.Visible = rbQueryType.SelectedValue == "3";

			trRemindGeneralSettings.Visible = trRemindDueField.Visible = ddTriggerType.SelectedValue == "4";
			// Reminder general type 0 (single) shows the offset row and type 1 shows the
			// time-of-day row. Both apply only while the trigger is 4.
			trRemindSettings.Visible = ddTriggerType.SelectedValue == "4" && ddRemindGeneralType.SelectedValue == "0";
			trRemindTomorrow.Visible = ddTriggerType.SelectedValue == "4" && ddRemindGeneralType.SelectedValue == "1";

			// The schedule drop-downs and weekday checkboxes are editable only while custom
			// scheduling is checked. Their selections are still posted and saved either way.
			ddStartHour.Enabled = ddStartMin.Enabled = ddEndHour.Enabled = ddEndMin.Enabled =
				cbWeekDays.Enabled = cbUseScheduling.Checked;

			// SMTP is detected by comparing with the enum member's name as a string, which is also
			// the value that SetEditCreateDefaults gives the rbCommType items.
			trSubject1.Visible = trSubject2.Visible = (rbCommType.SelectedValue == CommunicationType.SMTP.ToString());
			trSmsPhoneField.Visible = (rbCommType.SelectedValue != CommunicationType.SMTP.ToString());
			txtSmsBody.Visible = (rbCommType.SelectedValue != CommunicationType.SMTP.ToString());
			ftbEditorPlace.Visible = rbCommType.SelectedValue == CommunicationType.SMTP.ToString();
			cbIncludeAttachments.Visible = (rbCommType.SelectedValue == CommunicationType.SMTP.ToString());

			// Remind settings
			if (ddTriggerType.SelectedValue == "4")
			{
				// With a reminder trigger the first frequency item is forced and summary
				// notification is unchecked and disabled. For single reminders SetDataToListItem
				// writes the signed offset into Email Frequency instead of this choice.
				ddEmailFreq.SelectedIndex = 0;
				ddEmailFreq.Enabled = false;
				cbCombineSumNotif.Checked = false;
				cbCombineSumNotif.Enabled = false;
			}
			else
			{
				ddEmailFreq.Enabled = true;
				cbCombineSumNotif.Enabled = true;
			}

			// Header and footer editors are shown only for an enabled and checked summary
			// notification with SMTP. SetDataToListItem keeps their text under the same condition
			// and otherwise stores empty strings.
			if (cbCombineSumNotif.Enabled && cbCombineSumNotif.Checked
				&& rbCommType.SelectedValue == CommunicationType.SMTP.ToString())
			{
				ltrHeaderBody.Visible = true;
				ftbHeaderEditorPlace.Visible = true;
				ltrFooterBody.Visible = true;
				ftbFooterEditorPlace.Visible = true;
			}
			else
			{
				ltrHeaderBody.Visible = false;
				ftbHeaderEditorPlace.Visible = false;
				ltrFooterBody.Visible = false;
				ftbFooterEditorPlace.Visible = false;
			}
			// save view state - not pretty but need to preserve after tab switching
			if (ViewState[EditItemIdViewStateKey] != null)
			{
				// While an item is open, the current recipient type is remembered so that the next
				// recipient-type change event can compare the old and new values.
				ViewState[RecipTypeViewStateKey] = ddRecipType.SelectedValue;
			}

			// Only while a tab is recorded: all tabs and links are reset to 'static' and all
			// panels hidden, then the named tab gets 'static selected' and its panel is shown. An
			// unrecognised name leaves every panel hidden.
			if (ViewState[SelectedTabIdViewStateKey] != null)
			{
				//tabs
				if (tabGeneral.Attributes["class"] != null)
					tabGeneral.Attributes["class"] = "static";
				else
					tabGeneral.Attributes.Add("class", "static");

				if (tabRecepients.Attributes["class"] != null)
					tabRecepients.Attributes["class"] = "static";
				else
					tabRecepients.Attributes.Add("class", "static");

				if (tabMessage.Attributes["class"] != null)
					tabMessage.Attributes["class"] = "static";
				else
					tabMessage.Attributes.Add("class", "static");

				if (tabOptions.Attributes["class"] != null)
					tabOptions.Attributes["class"] = "static";
				else
					tabOptions.Attributes.Add("class", "static");

				//menu items
				GeneralLink.CssClass = "static menu-item";
				RecepientsLink.CssClass = "static menu-item";
				MessageLink.CssClass = "static menu-item";
				OptionsLink.CssClass = "static menu-item";

				GeneralPanel.Visible =
					RecepientsPanel.Visible =
					MessagePanel.Visible =
					OptionsPanel.Visible = false;

				switch (GetTextFieldValue(ViewState[SelectedTabIdViewStateKey]))
				{
					case "General":
						tabGeneral.Attributes["class"] = "static selected";
						GeneralLink.CssClass = "static selected menu-item";
						GeneralPanel.Visible = true;
						break;
					case "Recepients":
						tabRecepients.Attributes["class"] = "static selected";
						RecepientsLink.CssClass = "static selected menu-item";
						RecepientsPanel.Visible = true;
						break;
					case "Message":
						tabMessage.Attributes["class"] = "static selected";
						MessageLink.CssClass = "static selected menu-item";
						MessagePanel.Visible = true;
						break;
					case "Options":
						tabOptions.Attributes["class"] = "static selected";
						OptionsLink.CssClass = "static selected menu-item";
						OptionsPanel.Visible = true;
						break;
				}
			}

			// A fresh GUID key registers the InsertHTML script on each render, and true makes the
			// script tags be added. The function looks up the rich editor in FTB_API by its client
			// id. When FTB_Browser.isIE is false, or the editor is in HTML mode, it switches modes
			// around InsertHtml. When no editor object is found it appends the text to the SMS
			// body box instead.
			Page.ClientScript.RegisterStartupScript(this.Page.GetType(), Guid.NewGuid().ToString("N"),
				String.Format(
@"
function InsertHTML(arg)
{{
	var mobj;
	try{{
		mobj = FTB_API['{0}'];
	}}
	catch(ex) {{ ; }}
	if(mobj)
	{{	
		if(mobj.mode != FTB_MODE_HTML)	
		{{
			if(!FTB_Browser.isIE && !mobj.hasFocus)
			{{
				mobj.GoToHtmlMode();
				mobj.GoToDesignMode();
			}}

			mobj.InsertHtml(arg);
			
			if(!FTB_Browser.isIE)
			{{
				mobj.GoToHtmlMode();
				mobj.GoToDesignMode();
			}}
		}}
		else
		{{
			mobj.GoToDesignMode();
			mobj.InsertHtml(arg);
			mobj.GoToHtmlMode();
		}}
	}}
	else
	{{
		mobj = document.getElementById('{1}');
		mobj.value = mobj.value + arg;
	}}
}}", ftbEditor.ClientID, txtSmsBody.ClientID), true);
            // Applies the pager flag computed by the most recent SPDataSource_DataBind of this
            // request.
            this.ddlPageIndex.Visible = _displayPager;

			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// RegisterForEventValidation may only be called during Render. Each row's key is
			// registered for both lbDeleteItem and lbEditItem, so a postback whose argument is a
			// displayed item id passes event validation.
			foreach (GridViewRow button in grdMain.Rows)
			{
				string dataKey = grdMain.DataKeys[button.RowIndex].Value.ToString();
                this.Page.ClientScript.RegisterForEventValidation(lbDeleteItem.UniqueID, string.Format("{0}", dataKey));
                this.Page.ClientScript.RegisterForEventValidation(lbEditItem.UniqueID, string.Format("{0}", dataKey));
			}

			base.Render(writer);
		}

		#region Events Handlers

		private void Events_Handlers_Assign()
		{
			// The toolbar buttons are found by ID inside the toolbars and wired only when present.
			// The same lookups give them their captions in Grid_Initialization.
			SPLinkButton lbCreate = (SPLinkButton)toolBarCreate.Buttons.FindControl("lbCreate");
			if (lbCreate != null)
			{
				lbCreate.Click += lbCreate_Click;
			}
			SPLinkButton lbSave = (SPLinkButton)toolBarSaveBack.Buttons.FindControl("lbSave");
			if (lbSave != null)
			{
				lbSave.Click += lbSave_Click;
			}
			SPLinkButton lbBack = (SPLinkButton)toolBarSaveBack.Buttons.FindControl("lbBack");
			if (lbBack != null)
			{
				lbBack.Click += lbBack_Click;
			}
			lbDeleteItem.Click += lbDeleteItem_Click;
			lbEditItem.Click += lbEditItem_Click;

			ddWebs.SelectedIndexChanged += ddWebs_SelectedIndexChanged;
			ddRecipType.SelectedIndexChanged += ddRecipType_SelectedIndexChanged;
			ddTriggerType.SelectedIndexChanged += ddTriggerType_SelectedIndexChanged;

			GeneralLink.Click += GeneralLink_Click;
			RecepientsLink.Click += RecepientsLink_Click;
			MessageLink.Click += MessageLink_Click;
			OptionsLink.Click += OptionsLink_Click;

			ddWebsContacts.SelectedIndexChanged += ddWebsContacts_SelectedIndexChanged;
			ddListsContacts.SelectedIndexChanged += ddListsContacts_SelectedIndexChanged;

			ddLists.SelectedIndexChanged += ddLists_SelectedIndexChanged;
			rbQueryType.SelectedIndexChanged += rbQueryType_SelectedIndexChanged;

			this.grdMain.RowDataBound += new GridViewRowEventHandler(grdMain_RowDataBound);

			//Options
			cbUseScheduling.CheckedChanged += new EventHandler(cbUseScheduling_CheckedChanged);
			rbCommType.SelectedIndexChanged += new EventHandler(rbCommType_SelectedIndexChanged);
			
			//Lookup recipients
            rbLookupRecType.SelectedIndexChanged += new EventHandler(rbLookupRecType_SelectedIndexChanged);
            ddRemindGeneralType.SelectedIndexChanged += new EventHandler(ddRemindGeneralType_SelectedIndexChanged);

            // Both pagers share the same next and previous handlers, so the top and bottom pagers
            // behave alike.
            this.grdPager.ClickNext += new EventHandler(ClickNext_EventHandler);
            this.grdPager.ClickPrevious += new EventHandler(ClickPrevious_EventHandler);
            this.grdPagerTop.ClickNext += new EventHandler(ClickNext_EventHandler);
            this.grdPagerTop.ClickPrevious += new EventHandler(ClickPrevious_EventHandler);
            ddlPageIndex.SelectedIndexChanged += new System.EventHandler(this.ddlPageIndex_SelectedIndexChanged);
            this.lbFind.Click += new EventHandler(lbFind_Click);
		}

        /// <summary>
        /// The handler has no body. Searching still takes effect because GetDataSource reads the
        /// posted search text whenever the grid binds, which happens in OnInit on this postback.
        /// </summary>
        private void lbFind_Click(object sender, EventArgs e)
        {
        }

        void ddlPageIndex_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The drop-down index is zero-based while its texts start at 1. Example: index 2,
            // showing '3', sets PageIndex 2, the third page.
            grdMain.PageIndex = ddlPageIndex.SelectedIndex;
            SPDataSource_DataBind();
        }

        private void ClickPrevious_EventHandler(object sender, EventArgs e)
        {
            // The grid is rebound first, then ddlPageIndex is set to the grid's resulting page
            // index so the two stay in step.
            SPDataSource_DataBind();
            ddlPageIndex.SelectedIndex = grdMain.PageIndex;
        }

        private void ClickNext_EventHandler(object sender, EventArgs e)
        {
            SPDataSource_DataBind();
            ddlPageIndex.SelectedIndex = grdMain.PageIndex;
        }

		void ddWebs_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Changing the target web reloads its lists first, then everything that depends on the
			// chosen list: filter builder, views, lookup fields and date fields. Those methods
			// read ddLists.SelectedValue, so the lists must be rebound before them.
			ListOfListsFromWeb_Initialization();
			FilterBuilder_Initialization();
			AlertListResources_Initialization();
			LookupRecipientField_Initialization();
			RemindDueField_Initialization();
		}

		//Contacts
		void ddListsContacts_SelectedIndexChanged(object sender, EventArgs e)
		{
            // Rebinds the views of the chosen contacts list. If either selection is missing, the
            // previous views stay as they were.
            if (ddWebsContacts.SelectedItem != null && ddListsContacts.SelectedItem != null)
			{
				ddViwesContacts.DataSource = PriradorHelper.WebLists(ddWebsContacts.SelectedValue)[ddListsContacts.SelectedValue].Views;
				ddViwesContacts.DataBind();
			}
		}

		void ddWebsContacts_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Reloads the contacts lists, selects the first one, then clears and rebinds the
			// views. This way the views never belong to a list from the previous web.
			ListOfListsFromWebTemplate2_Initialization();

			if (ddListsContacts.Items.Count > 0)
				ddListsContacts.SelectedIndex = 0;

			ddViwesContacts.Items.Clear();
            if (ddWebsContacts.SelectedItem != null && ddListsContacts.SelectedItem != null)
			{
				ddViwesContacts.DataSource = PriradorHelper.WebLists(ddWebsContacts.SelectedValue)[ddListsContacts.SelectedValue].Views;
				ddViwesContacts.DataBind();
			}
		}

		void ddLists_SelectedIndexChanged(object sender, EventArgs e)
		{
			// A list change keeps the web, so only the four list-dependent controls are rebuilt.
			FilterBuilder_Initialization();
			AlertListResources_Initialization();
			LookupRecipientField_Initialization();
			RemindDueField_Initialization();
		}

		void rbCommType_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Changing the communication type reloads the entries of the new provider type into
			// ddCommunications.
			ListOfCommunicationsFromContext_Initialization();
		}

		/// <summary>
		/// The handler has no body; OnPreRender applies the query-type visibility.
		/// </summary>
		void rbQueryType_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

        void ddRecipType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The phone list is rebuilt only for non-SMTP types, and only when the old or the new
            // recipient type is 3, because only type 3 draws its fields from the contacts list.
            // With no stored old value it always rebuilds. Example: changing from 2 to 4 keeps the
            // list, while changing from 2 to 3 rebuilds it.
            if (rbCommType.SelectedValue != CommunicationType.SMTP.ToString())
            {
                bool bDoFieldsInit = true;
                if (ViewState[RecipTypeViewStateKey] != null)
                {
                    string oldValue = (string)ViewState[RecipTypeViewStateKey];
                    string newValue = ddRecipType.SelectedValue;
                    if (oldValue != "3" && newValue != "3")
                    {
                        bDoFieldsInit = false;
                    }
                }

                if (bDoFieldsInit)
                {
                    SmsPhoneField_Initialization();
                }
            }
        }

		/// <summary>
		/// This handler and the next two have no body. OnPreRender derives the related visibility
		/// and enabled state from the controls.
		/// </summary>
		void rbLookupRecType_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

        void cbUseScheduling_CheckedChanged(object sender, EventArgs e)
        {
        }

        void ddRemindGeneralType_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

		void MessageLink_Click(object sender, EventArgs e)
		{
			// Each tab link only records the tab name in ViewState. OnPreRender turns the name
			// into CSS classes and panel visibility.
			ViewState[SelectedTabIdViewStateKey] = "Message";
		}

		void RecepientsLink_Click(object sender, EventArgs e)
		{
			ViewState[SelectedTabIdViewStateKey] = "Recepients";
		}

		void GeneralLink_Click(object sender, EventArgs e)
		{
			ViewState[SelectedTabIdViewStateKey] = "General";
		}

		void OptionsLink_Click(object sender, EventArgs e)
		{
			ViewState[SelectedTabIdViewStateKey] = "Options";
		}

		void ddTriggerType_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Subject, bodies, header and footer are cleared first. For a new item (-1) they stay
			// empty. For an open item (id above 0), the texts stored for the newly chosen trigger
			// are read back from the list.
			txtSubject.Text = "";
			ftbEditor.Text = "";
			txtSmsBody.Text = "";

            ftbHeaderEditor.Text = "";
            ftbFooterEditor.Text = "";

			if (ViewState[EditItemIdViewStateKey] != null)
			{
                int itemId = (int)ViewState[EditItemIdViewStateKey];
                if (itemId > 0)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                        {
                            using (SPWeb rootWeb = site.OpenWeb())
                            {
                                SPList configList = rootWeb.Lists["Prirador Alert Subscription List"];
                                SPListItem item = configList.GetItemById(itemId);
				
                                // This mapping matches GetItemFromConfigWithElevatedPrivileges.
                                // Trigger 3 reads the modify texts, which SetDataToListItem writes
                                // for trigger 3 along with the create texts.
                                switch (ddTriggerType.SelectedValue)
                                {
                                    case "1":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Create"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Create"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Create"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "2":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Modify"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Modify"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Modify"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "3":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Modify"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Modify"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Modify"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "4":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Alert"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Alert"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Alert"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "5":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Column Changes"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Column Changes"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Column Changes"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "6":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Delete"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Delete"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Delete"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                }
                            }
                        }
                    });
                }
			}
		}

		private void lbCreate_Click(object sender, EventArgs e)
		{
			// The order is: switch to the form, mark the item as new with -1, select the General
			// tab, then fill every control with defaults.
			SetEditCreateVisibility();

			//set as create
			ViewState[EditItemIdViewStateKey] = -1; // NEW
			ViewState[SelectedTabIdViewStateKey] = "General";
			SetEditCreateDefaults();
		}

		/// <summary>
		/// Validate Fixed Recipients List
		/// Check Contact List has more then 0 item
		/// </summary>
		private void lbSave_Click(object sender, EventArgs e)
		{
			// Validators in the alerts_config group run first, and any failure stops the save with
			// the general error message. The checks below return at the first problem they find.
			this.Page.Validate("alerts_config");

			if (!this.Page.IsValid)
			{
				lblErrorMessage.Text = PriradorHelper.GetResourceString("GeneralErrorMessage");
				return;
			}

			if (ddRecipType.SelectedValue == "2")
			{
				// Splitting on ';' drops empty entries, so ';;' or an empty box counts as no
				// recipients.
				string[] fixedUsers = txtFixedList.Text.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

				if (fixedUsers.Length == 0)
				{
					lblErrorMessage.Text = PriradorHelper.GetResourceString("RecipientsErrorMessage");
					return;
				}
			}

			if (ddRecipType.SelectedValue == "3")
			{
				if (ddListsContacts.Items.Count == 0)
				{
					lblErrorMessage.Text = PriradorHelper.GetResourceString("RecipientsContactsErrorMessage");
					return;
				}
			}

			if (ddRecipType.SelectedValue == "6")
			{
				// Index 0 of the lookup field list is the blank entry added by
				// LookupRecipientField_Initialization, so choosing it fails this check.
				if (ddLookupRecipientField.Items.Count == 0 || ddLookupRecipientField.SelectedValue == String.Empty)
				{
					lblErrorMessage.Text = PriradorHelper.GetResourceString("RecipientsLookupErrorMessage");
					return;
				}
			}

			//Recheck Date Type "Remind about" field
			if (ddTriggerType.SelectedValue == "4")
			{
				// As with lookup fields, the blank first entry of the date-field list counts as no
				// field chosen for a reminder trigger.
				if (ddRemindDueField.Items.Count == 0 || ddRemindDueField.SelectedValue == String.Empty)
				{
					lblErrorMessage.Text = PriradorHelper.GetResourceString("RemindFieldErrorMessage");
					return;
				}
			}

			//sms has no subject
			if (rbCommType.SelectedValue != CommunicationType.SMTP.ToString())
			{
				// Non-SMTP types get a fixed subject so the subject check below passes. That value
				// is then stored as the subject.
				txtSubject.Text = "message";
			}

			if (String.IsNullOrEmpty(txtSubject.Text))
			{
				lblErrorMessage.Text = PriradorHelper.GetResourceString("SubjectErrorMessage");
				return;
			}

			if (rbCommType.SelectedValue == CommunicationType.SMTP.ToString()
				&& String.IsNullOrEmpty(ftbEditor.Text))
			{
				lblErrorMessage.Text = PriradorHelper.GetResourceString("MailBodyErrorMessage");
				return;
			}

			if (rbCommType.SelectedValue != CommunicationType.SMTP.ToString()
				&& String.IsNullOrEmpty(txtSmsBody.Text))
			{
				lblErrorMessage.Text = PriradorHelper.GetResourceString("SmsBodyErrorMessage");
				return;
			}

			// An enabled alert (rbList value '1') needs at least one communication entry, while a
			// disabled alert may be saved without one.
			if (ddCommunications.Items.Count == 0 && rbList.SelectedValue == "1")
			{
				//to prevent enable alerts without Gateways selections or SMTP config
				lblErrorMessage.Text = PriradorHelper.GetResourceString("NoCommunicationErrorMessage");
				return;
			}

			// Unboxing requires that Create or Edit set the item id. The two flags are set inside
			// the elevated delegate, which returns early in those cases, and they are read after
			// it has finished.
			int itemId = (int)ViewState[EditItemIdViewStateKey];
			bool bTrial = false;
			bool bChanges = false;
            SPUser CurrentUser = SPContext.Current.Web.CurrentUser;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                {
                    using (SPWeb venueWeb = site.OpenWeb())
                    {
                        // If the configuration list is missing, nothing is written, neither flag
                        // is set, and the page returns to grid mode without an error.
                        if (RecHelper.IsConfigListExists(venueWeb))
                        {
                            venueWeb.AllowUnsafeUpdates = true;
                            SPList configList = venueWeb.Lists["Prirador Alert Subscription List"];

                            if (itemId > 0)
                            {
                                SPListItem item = configList.GetItemById(itemId);
                                SPUser CurUser = SPContext.Current.Web.CurrentUser;

                                // Non-admins may update an item only when its Author equals them
                                // by both ID and login name. The author value is rebuilt from the
                                // field's text through SPFieldUser.GetFieldValue.
                                bool allow = true;
                                if (!CurUser.IsSiteAdmin)
                                {
                                    allow = false;
                                    SPFieldUser AuthorInfoField =
                                        item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
                                    SPFieldUserValue AuthorInfoFieldValue =
                                        AuthorInfoField.GetFieldValue(GetTextFieldValue(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
                                    if (AuthorInfoFieldValue.User.ID == CurUser.ID && AuthorInfoFieldValue.User.LoginName == CurUser.LoginName)
                                        allow = true;
                                }

                                if (allow)
                                {
                                    SetDataToListItem(item, CurrentUser);

                                    // Editor is set explicitly to the request's user so the update
                                    // records that user rather than the elevated account that
                                    // opened the site.
                                    item[SPBuiltInFieldId.Editor] = SPContext.Current.Web.CurrentUser;
                                    item.Update();
                                }
                                else
                                {
                                    // On rejection the flag is set, unsafe updates are switched
                                    // off again, and return leaves the delegate. The message is
                                    // shown after the delegate completes.
                                    bChanges = true;
                                    venueWeb.AllowUnsafeUpdates = false;
                                    venueWeb.Update();
                                    return;
                                }
                            }
                            else
                            {
                                // When PriradorHelper.IsTrial is true and the list already holds
                                // more than one item, creation stops with the trial warning.
                                // Example: two existing items block a third.
                                if (PriradorHelper.IsTrial(this) && configList.Items.Count > 1)
                                {
                                    bTrial = true;
                                    venueWeb.AllowUnsafeUpdates = false;
                                    venueWeb.Update();
                                    return;
                                }

                                SPListItem item = configList.Items.Add();
                                SetDataToListItem(item, CurrentUser);
                                item[SPBuiltInFieldId.Author] = SPContext.Current.Web.CurrentUser;

                                // Only new items receive the Summary Text from resources; edits
                                // leave that field unchanged.
                                item["Summary Text"] = PriradorHelper.GetResourceString("SummarySubjectText");

                                item.Update();
                            }

                            configList.Update();

                            venueWeb.AllowUnsafeUpdates = false;
                            venueWeb.Update();
                        }
                    }
                }
            });

			if (bTrial)
			{
				lblErrorMessage.Text = PriradorHelper.GetResourceString("TrialErrorWarning");
				return;
			}
			else
			{
				if (bChanges)
				{
					lblErrorMessage.Text = "Only alert owner or site administrator can change this alert configuration!";
					return;
				}
				// A successful save, or a missing configuration list, switches back to grid mode,
				// and the grid is rebound there.
				SetListDefaultVisibility();
			}
		}

        /// <summary>
        /// Copies the form controls into the item's fields but does not call Update; the caller
        /// saves the item. The chosen list title is written into both Alert List and Alert List
        /// Name.
        /// </summary>
        private void SetDataToListItem(SPListItem item, SPUser CurrentUser)
        {
            item[SPBuiltInFieldId.Title] = txtTitle.Text;
            item["Alert Status"] = rbList.SelectedValue;
            item["Alert List Site Path"] = ddWebs.SelectedValue;
            item["Alert List"] = ddLists.SelectedValue;
            item["Alert List Name"] = ddLists.SelectedValue;
            item["Alert Event"] = ddTriggerType.SelectedValue;

            if (ddTriggerType.SelectedValue == "4")
            {

                if (ddRemindGeneralType.SelectedValue == "0")
                {
                    // single remind
                    int remindMinutes;
                    // Single reminder: the minutes come from txtRemindTime, or 60 when it is not
                    // an integer. They are signed by ddRemindType: after (1) keeps them positive
                    // and before (-1) negates them. Example: 30 minutes before stores '-30' in
                    // Email Frequency.
                    if (!int.TryParse(txtRemindTime.Text.Trim(), out remindMinutes))
                        remindMinutes = 60;

                    item["Email Frequency"] = (ddRemindType.SelectedValue == "1" ? remindMinutes : -1 * remindMinutes).ToString();

                    item["RemindDueField"] = ddRemindDueField.SelectedValue;
                    // A single reminder stores DateTime.MinValue. The loader treats any value not
                    // above MinValue as a single reminder.
                    item["RemindForDateDateTime"] = DateTime.MinValue.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // remind tomorrow
                    item["RemindDueField"] = ddRemindDueField.SelectedValue;

                    // Remind tomorrow: today's date plus the chosen hour and minute is converted
                    // to UTC, and only the UTC hour and minute are kept on the fixed date new
                    // DateTime(1, 1, 2). Example: 09:30 local at UTC+3 is stored as 06:30. Email
                    // Frequency is not written in this branch.
                    DateTime DateForRemind = DateTime.Today.AddHours(Int32.Parse(ddTomHour.SelectedValue)).AddMinutes(Int32.Parse(ddTomMins.SelectedValue));
                    DateForRemind = DateForRemind.ToUniversalTime();
                    DateTime RemindForDateFieldParser = new DateTime(1, 1, 2).AddHours(DateForRemind.Hour).AddMinutes(DateForRemind.Minute);

                    item["RemindForDateDateTime"] = RemindForDateFieldParser.ToString(CultureInfo.InvariantCulture);
                }

            }
            else
            {
                // Non-reminder triggers store the chosen frequency value, 1 to 4.
                item["Email Frequency"] = ddEmailFreq.SelectedValue;
            }

            item["Summary Notification"] = cbCombineSumNotif.Checked;
            // Attachments are stored as true only for SMTP with the box checked.
            item["IncludeAttachments"] = (rbCommType.SelectedValue == CommunicationType.SMTP.ToString() && cbIncludeAttachments.Checked);
            item["Query Type"] = rbQueryType.SelectedValue;
            item["Alert List View"] = ddAlertListView.SelectedValue;

            item["Recipient Type"] = ddRecipType.SelectedValue;

            // Only the fields of the chosen recipient type are written. On an existing item,
            // fields belonging to other types keep their earlier values.
            switch (ddRecipType.SelectedValue)
            {
                case "1": // Fixed List to All
                    break;
                case "2": //FixedRecipients
                    item["Recipient List"] = txtFixedList.Text;
                    break;
                case "3": // FromContacts
                    item["Recipient List Site Path"] = ddWebsContacts.SelectedValue;
                    item["Recipient Source Name"] = ddListsContacts.SelectedValue;
                    item["Recipient Contacts View"] = ddViwesContacts.SelectedValue;
                    break;
                case "4": // FromGrp
                    item["Recipient Source Name"] = ddAllGroupRecepients.SelectedValue;
                    break;
                case "5": // FromCurUser
                    break;
                case "6": // FromLookup
                    item["Recipient Lookup Type"] = rbLookupRecType.SelectedValue;
                    item["Recipient Lookup Alert Source"] = ddLookupRecipientField.SelectedValue;
                    break;
            }

            string sSubject = txtSubject.Text;
            // SMTP takes the body from the rich editor; every other type takes it from the plain
            // SMS text box.
            string sBody = rbCommType.SelectedValue == CommunicationType.SMTP.ToString() ? ftbEditor.Text : txtSmsBody.Text;
            
            string sHeader = String.Empty;
            string sFooter = String.Empty;
            if (cbCombineSumNotif.Enabled && cbCombineSumNotif.Checked && rbCommType.SelectedValue == CommunicationType.SMTP.ToString())
            {
                sHeader = ftbHeaderEditor.Text;
                sFooter = ftbFooterEditor.Text;
            }
            item["Message Alert Header"] = sHeader;
            item["Message Alert Footer"] = sFooter;

            // Trigger 3 writes the same subject and body into both the create and the modify
            // fields. Every other trigger writes only its own pair and leaves the item's other
            // templates untouched.
            switch (ddTriggerType.SelectedValue)
            {
                case "1":
                    item["Subject Create"] = sSubject;
                    item["Message Create"] = sBody;
                    break;
                case "2":
                    item["Subject Modify"] = txtSubject.Text;
                    item["Message Modify"] = sBody;
                    break;
                case "3":
                    item["Subject Create"] = sSubject;
                    item["Message Create"] = sBody;
                    item["Subject Modify"] = sSubject;
                    item["Message Modify"] = sBody;
                    break;
                case "4":

                    item["Subject Alert"] = sSubject;
                    item["Message Alert"] = sBody;
                    break;
                case "5":
                    item["Subject Column Changes"] = sSubject;
                    item["Message Column Changes"] = sBody;
                    break;
                case "6":
                    item["Subject Delete"] = sSubject;
                    item["Message Delete"] = sBody;
                    break;
            }
            item["External Host Path"] = txtExternalHostPath.Text;

            // The builder is saved before its provider's CamlSource is copied into the CAML Query
            // field.
            fBuilder.Save();
            item["CAML Query"] = ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource;

            #region проставим время запуска тикера

            item["Admin Use Custom Schedule"] = cbUseScheduling.Checked;

            // Start and end are converted from local time to UTC, and only hour and minute are
            // kept on the fixed date new DateTime(1, 1, 2). If the end then falls before the
            // start, a day is added so the window spans midnight. Example: 22:00 to 02:00 local
            // gives an end before the start, so the end moves to the following day.
            DateTime selectedTime = DateTime.Today.AddHours(Int32.Parse(ddStartHour.SelectedValue)).AddMinutes(Int32.Parse(ddStartMin.SelectedValue));
            selectedTime = selectedTime.ToUniversalTime();
            DateTime startTime = new DateTime(1, 1, 2).AddHours(selectedTime.Hour).AddMinutes(selectedTime.Minute);

            DateTime selectedTime2 = DateTime.Today.AddHours(Int32.Parse(ddEndHour.SelectedValue)).AddMinutes(Int32.Parse(ddEndMin.SelectedValue));
            selectedTime2 = selectedTime2.ToUniversalTime();
            DateTime endTime = new DateTime(1, 1, 2).AddHours(selectedTime2.Hour).AddMinutes(selectedTime2.Minute);
            if (endTime < startTime)
                endTime = endTime.AddDays(1);

            item["Admin Daily Start Time"] = startTime.ToString(CultureInfo.InvariantCulture);
            item["Admin Daily End Time"] = endTime.ToString(CultureInfo.InvariantCulture);

            // Selected weekday values, DayOfWeek numbers from 0 for Sunday to 6 for Saturday, are
            // joined with '_'. With none selected, '_' is stored; the loader splits that into
            // nothing and so checks no day.
            List<string> weekDays = new List<string>();
            foreach (ListItem day in cbWeekDays.Items)
            {
                if (day.Selected)
                {
                    weekDays.Add(day.Value);
                }
            }

            string sWeeks = String.Join("_", weekDays.ToArray());
            if (String.IsNullOrEmpty(sWeeks))
                sWeeks = "_";

            item["SchedulingWeekDays"] = sWeeks;
            #endregion

            item["CommunicationType"] = rbCommType.SelectedValue;
            // "-1" is stored when ddCommunications has no selected entry.
            item["Communication"] = ddCommunications.SelectedItem != null ?
                ddCommunications.SelectedValue : "-1";
            item["WebPart Added"] = true; // to indicate that only config is not enough

            // The phone column is stored only for non-SMTP types, and only when the phone list has
            // items.
            if (rbCommType.SelectedValue != CommunicationType.SMTP.ToString()
                && ddSmsPhoneField.Items.Count > 0)
            {
                item["Recipient Source Email Column"] = ddSmsPhoneField.SelectedValue;
            }
        }

        private void lbDeleteItem_Click(object sender, EventArgs e)
        {
            // The item id arrives in __EVENTARGUMENT from the grid menu postback. int.Parse throws
            // on non-numeric text.
            if (!String.IsNullOrEmpty(this.Page.Request["__EVENTARGUMENT"]))
            {
                int itemId = int.Parse(this.Page.Request["__EVENTARGUMENT"]);

                if (itemId > 0)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                        {
                            using (SPWeb venueWeb = site.OpenWeb())
                            {
                                if (RecHelper.IsConfigListExists(venueWeb))
                                {
                                    SPList configList = venueWeb.Lists["Prirador Alert Subscription List"];

                                    SPUser CurUser = SPContext.Current.Web.CurrentUser;

                                    bool allow = true;

                                    // Non-admins may delete only items they authored, matched by
                                    // ID and login name. Otherwise nothing is deleted and no
                                    // message is shown. In every case the page then returns to
                                    // grid mode and rebinds.
                                    if (!CurUser.IsSiteAdmin)
                                    {
                                        allow = false;
                                        SPListItem item = configList.GetItemById(itemId);
                                        SPFieldUser AuthorInfoField =
                                            item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
                                        SPFieldUserValue AuthorInfoFieldValue =
                                            AuthorInfoField.GetFieldValue(GetTextFieldValue(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
                                        if (AuthorInfoFieldValue.User.ID == CurUser.ID && AuthorInfoFieldValue.User.LoginName == CurUser.LoginName)
                                            allow = true;
                                    }

                                    if (allow)
                                    {
                                        venueWeb.AllowUnsafeUpdates = true;
                                        configList.Items.DeleteItemById(itemId);
                                        configList.Update();

                                        venueWeb.AllowUnsafeUpdates = false;
                                        venueWeb.Update();
                                    }
                                }
                            }
                        }
                    });
                }
            }

            SetListDefaultVisibility();
        }

		private void lbBack_Click(object sender, EventArgs e)
		{
			// Cancel discards the form without saving and goes back to the rebound grid.
			SetListDefaultVisibility();
		}

		/// <summary>
		/// Admins pass without reading the item. For anyone else the item is read under elevation
		/// and its author is compared by ID and login name. A null author value or null user counts
		/// as not the owner.
		/// </summary>
		private bool IsOwnerOrSiteAdmin(int itemId)
		{
			SPUser CurUser = SPContext.Current.Web.CurrentUser;
			if (CurUser.IsSiteAdmin)
				return true;

			bool allow = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
				{
					using (SPWeb venueWeb = site.OpenWeb())
					{
						SPList configList = venueWeb.Lists["Prirador Alert Subscription List"];
						SPListItem item = configList.GetItemById(itemId);
						SPFieldUser AuthorInfoField =
							item.Fields[SPBuiltInFieldId.Author] as SPFieldUser;
						SPFieldUserValue AuthorInfoFieldValue =
							AuthorInfoField.GetFieldValue(GetTextFieldValue(item[SPBuiltInFieldId.Author])) as SPFieldUserValue;
						if (AuthorInfoFieldValue != null && AuthorInfoFieldValue.User != null
							&& AuthorInfoFieldValue.User.ID == CurUser.ID && AuthorInfoFieldValue.User.LoginName == CurUser.LoginName)
							allow = true;
					}
				}
			});
			return allow;
		}

		private void lbEditItem_Click(object sender, EventArgs e)
		{
			if (!String.IsNullOrEmpty(this.Page.Request["__EVENTARGUMENT"]))
			{
				int itemId = int.Parse(this.Page.Request["__EVENTARGUMENT"]);

				// The order is: store the id and the General tab, switch to the form, fill
				// defaults into every control, then overwrite them with stored values. Loading
				// before the defaults would have the stored values wiped.
				if (itemId > 0 && IsOwnerOrSiteAdmin(itemId))
				{
					ViewState[EditItemIdViewStateKey] = itemId;
					ViewState[SelectedTabIdViewStateKey] = "General"; // to switch to General
					SetEditCreateVisibility();
					SetEditCreateDefaults();
					GetItemFromConfigWithElevatedPrivileges();
				}
			}
		}

		#endregion

		/// <summary>
		/// преключение между списками и дефолтными значениями
		/// </summary>
		private void SetListDefaultVisibility()
		{
			// The grid and pager are shown through CSS display rather than Visible, so they stay
			// rendered with their state. The grid is rebound so that saved or deleted items
			// appear.
			grdMain.Style.Add(HtmlTextWriterStyle.Display, "block");
			divPager.Style.Add(HtmlTextWriterStyle.Display, "block");
			toolBarSaveBack.Visible = false;
			tblEditItem.Visible = false;
			toolBarCreate.CssClass = "ms-menutoolbar"; // show toolbar (Create button)
			SPDataSource_DataBind();
		}

		/// <summary>
		/// Переключение между списками и редактированием
		/// </summary>
		private void SetEditCreateVisibility()
		{
            // Hiding the grid with display:none keeps its rows rendered, so Render still registers
            // their ids for event validation while the form is shown.
            grdMain.Style.Add(HtmlTextWriterStyle.Display, "none");
            divPager.Style.Add(HtmlTextWriterStyle.Display, "none");
            toolBarSaveBack.Visible = true;
            tblEditItem.Visible = true;
            toolBarCreate.CssClass = "ms-toolbarHide";// hide toolbar (Create button)
		}

		private void SetEditCreateDefaults()
		{
			// select first item 
			txtTitle.Text = "";
			// The items are added in a fixed order because AddEmailHandler disables them by index:
			// SMTP 0, SMS 1, the two gateways 2 and 3, HTTP 4. SMTP is selected by default.
			rbCommType.Items.Clear();
            rbCommType.Items.Add(new ListItem(CommunicationType.SMTP.ToString(), CommunicationType.SMTP.ToString()));
            rbCommType.Items.Add(new ListItem(CommunicationType.SMS.ToString(), CommunicationType.SMS.ToString()));
            rbCommType.Items.Add(new ListItem(PriradorHelper.GetResourceString("ClickatellGateway"), CommunicationType.Clickatell.ToString()));
            rbCommType.Items.Add(new ListItem(PriradorHelper.GetResourceString("OmsGateway"), CommunicationType.OMS.ToString()));
            rbCommType.Items.Add(new ListItem(CommunicationType.HTTP.ToString(), CommunicationType.HTTP.ToString()));
			rbCommType.SelectedIndex = 0;
			rbCommType.Enabled = true;

            AddEmailHandler(CommunicationType.SMS.ToString(), 1);
            AddEmailHandler(CommunicationType.Clickatell.ToString(), 2);
            AddEmailHandler(CommunicationType.OMS.ToString(), 3);
            AddEmailHandler(CommunicationType.HTTP.ToString(), 4);

			rbLookupRecType.Items.Clear();
			// The two lookup modes are stored by these literal values in Recipient Lookup Type,
			// and the loader restores the selection by the same values.
			rbLookupRecType.Items.Add(new ListItem(PriradorHelper.GetResourceString("LookupRecipientsType1"), "in SharePoint User Profiles"));
			rbLookupRecType.Items.Add(new ListItem(PriradorHelper.GetResourceString("LookupRecipientsType2"), "the Column contains the Column Address"));
			rbLookupRecType.SelectedIndex = 0;

			ListOfCommunicationsFromContext_Initialization();

			rbList.Items.Clear();
			rbList.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertStatusEnable"), "1"));
			rbList.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertStatusDisable"), "0"));
			rbList.SelectedIndex = 0;

			ddWebs.DataSource = PriradorHelper.AllWebs();
			ddWebs.DataBind();
			// The target web defaults to the current web and the contacts web to the root web.
			// Each parent is selected before the lists that depend on it are bound below.
			PriradorHelper.SelectListItem(ddWebs, SPContext.Current.Web.Url);

			ddWebsContacts.DataSource = PriradorHelper.AllWebs();
			ddWebsContacts.DataBind();
			PriradorHelper.SelectListItem(ddWebsContacts, PriradorHelper.GetRootWebUrl());

			ListOfListsFromWeb_Initialization();
			if (ddLists.Items.Count > 0)
				ddLists.SelectedIndex = 0;

			FilterBuilder_Initialization();
			AlertListResources_Initialization();
			LookupRecipientField_Initialization();
			PriradorHelper.SelectListItem(ddLookupRecipientField, "");
			RemindDueField_Initialization();
			PriradorHelper.SelectListItem(ddRemindDueField, "");

			ListOfListsFromWebTemplate2_Initialization(); // Contacts
			if (ddListsContacts.Items.Count > 0)
				ddListsContacts.SelectedIndex = 0;

			ddViwesContacts.Items.Clear();
			if (ddWebsContacts.SelectedItem != null && ddListsContacts.SelectedItem != null)
			{
				ddViwesContacts.DataSource = PriradorHelper.WebLists(ddWebsContacts.SelectedValue)[ddListsContacts.SelectedValue].Views;
				ddViwesContacts.DataBind();
			}

			// Trigger values 1 to 4 and 6 are offered; 5 has no entry here.
			ddTriggerType.Items.Clear();
			ddTriggerType.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertEventCreated"), "1"));
			ddTriggerType.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertEventModified"), "2"));
			ddTriggerType.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertEventCreatedModified"), "3"));
			ddTriggerType.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertRemindAbout"), "4"));
			ddTriggerType.Items.Add(new ListItem(PriradorHelper.GetResourceString("AlertEventDeleted"), "6"));
			ddTriggerType.SelectedIndex = 0;

            ddRemindGeneralType.Items.Clear();
			ddRemindGeneralType.Items.Add(new ListItem(PriradorHelper.GetResourceString("SingleReminder"), "0"));
			ddRemindGeneralType.Items.Add(new ListItem(PriradorHelper.GetResourceString("AllTomorrowReminder"), "1"));
			ddRemindGeneralType.SelectedIndex = 0;

			ddRemindType.Items.Clear();
			// The values -1 (before) and 1 (after) supply the sign that SetDataToListItem applies
			// to the reminder minutes.
			ddRemindType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RemindTypeBefore"), "-1"));
			ddRemindType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RemindTypeAfter"), "1"));
			ddRemindType.SelectedIndex = 0;

			txtRemindTime.Text = "60";

			ddEmailFreq.Items.Clear();
			ddEmailFreq.Items.Add(new ListItem(PriradorHelper.GetResourceString("EmailFreqImmediately"), "1"));
			ddEmailFreq.Items.Add(new ListItem(PriradorHelper.GetResourceString("EmailFreqHour"), "2"));
			ddEmailFreq.Items.Add(new ListItem(PriradorHelper.GetResourceString("EmailFreqDay"), "3"));
			ddEmailFreq.Items.Add(new ListItem(PriradorHelper.GetResourceString("EmailFreqWeek"), "4"));
			ddEmailFreq.SelectedIndex = 0;

			cbCombineSumNotif.Checked = false;

			rbQueryType.Items.Clear();
			rbQueryType.Items.Add(new ListItem(PriradorHelper.GetResourceString("QueryTypeAllItems"), "1"));
			rbQueryType.Items.Add(new ListItem(PriradorHelper.GetResourceString("QueryTypeViewItems"), "2"));
            rbQueryType.Items.Add(new ListItem(PriradorHelper.GetResourceString("QueryTypeAdvanced"), "3"));
			rbQueryType.SelectedIndex = 0;

			ddRecipType.Items.Clear();
			// Recipient type 1 is not offered here, and 5 is preselected when the recipient list
			// is rebuilt.
			ddRecipType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RecepientTypeFixedSet"), "2"));
			ddRecipType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RecepientTypeContactList"), "3"));
			ddRecipType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RecepientTypeMembers"), "4"));
			ddRecipType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RecepientTypeSendMe"), "5"));
            ddRecipType.Items.Add(new ListItem(PriradorHelper.GetResourceString("RecepientTypeLookup"), "6"));
            PriradorHelper.SelectListItem(ddRecipType, "5");

			txtFixedList.Text = "";
            lbSpUsers.Items.Clear();
            ListItem[] userItems = PriradorHelper.GetRootWebAllUsers();
            lbSpUsers.Items.AddRange(userItems);

            ddAllGroupRecepients.Items.Clear();
            ListItem[] groupsItems = PriradorHelper.GetRootWebSiteGroups();
            ddAllGroupRecepients.Items.AddRange(groupsItems);

			txtSubject.Text = "";
			ftbEditor.Text = "";
            ftbFooterEditor.Text = "";
            ftbHeaderEditor.Text = "";

			TimeLists_Initialization();
			// The phone-field choices are built after the recipient type and contacts list are
			// set, since both decide their source. WorkPhone is then selected when that value is
			// present.
			SmsPhoneField_Initialization();
			PriradorHelper.SelectListItem(ddSmsPhoneField, "WorkPhone");

			#region Начально подготовим форму выбора времени запуска тикера
			cbWeekDays.Items.Clear();
			DateTimeFormatInfo dtfi = CultureInfo.CurrentCulture.DateTimeFormat;
			// Day names start from the culture's first day of the week and wrap from 7 back to 0,
			// while the values stay DayOfWeek numbers. Example: with Monday (1) as first day the
			// values run 1, 2, 3, 4, 5, 6, 0.
			int j = (int)(dtfi.FirstDayOfWeek);
			for (int i = 1; i <= 7; i++)
			{
				if (j == 7)
					j = 0;
				cbWeekDays.Items.Add(new ListItem(dtfi.GetDayName((DayOfWeek)(j)), j.ToString()));
				j++;
			}
			#endregion
		}

        /// <summary>
        /// Loads the stored item into controls that SetEditCreateDefaults has already filled. Each
        /// dependent list is rebuilt right after its parent selection is restored: web, then lists,
        /// then the chosen list's filter, views, lookup fields and date fields, so each child
        /// selection matches its parent.
        /// </summary>
        private void GetItemFromConfigWithElevatedPrivileges()
        {
            int intCurrentItemID = (int)ViewState[EditItemIdViewStateKey];

            if (intCurrentItemID > 0)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                    {
                        using (SPWeb venueWeb = site.OpenWeb())
                        {
                            SPList configList = venueWeb.Lists["Prirador Alert Subscription List"];
                            SPListItem item = configList.GetItemById(intCurrentItemID);
                            txtTitle.Text = GetTextFieldValue(item[SPBuiltInFieldId.Title]);
                            PriradorHelper.SelectListItem(rbCommType, GetTextFieldValue(item["CommunicationType"]));
                            //to prevent rebinding wrong stuff on Type change - added to handle SMS/HTTP fileds
                            ListOfCommunicationsFromContext_Initialization();
                            // Disabling rbCommType keeps the communication type of an existing
                            // subscription fixed while it is edited.
                            rbCommType.Enabled = false; // only inefficient on later reconfiguration

                            if (item["Communication"] != null)
                            {
                                PriradorHelper.SelectListItem(ddCommunications, GetTextFieldValue(item["Communication"]));
                            }
                            if (item["Alert Status"] != null)
                            {
                                PriradorHelper.SelectListItem(rbList, GetTextFieldValue(item["Alert Status"]));
                            }
                            if (item["Alert List Site Path"] != null)
                            {
                                PriradorHelper.SelectListItem(ddWebs, GetTextFieldValue(item["Alert List Site Path"]));
                                ListOfListsFromWeb_Initialization();
                            }
                            if (item["Alert List"] != null)
                            {
                                PriradorHelper.SelectListItem(ddLists, GetTextFieldValue(item["Alert List"]));
                            }

                            //CAML query creator
                            FilterBuilder_Initialization();
                            // The stored CAML is given to the provider after the builder has been
                            // rebound for the restored list, and the node collection is cleared
                            // afterwards.
                            if (item["CAML Query"] != null)
                            {
                                ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = GetTextFieldValue(item["CAML Query"]);
								fBuilder.ClearNodeCollection();
                            }

                            AlertListResources_Initialization();
                            if (item["Alert List View"] != null)
                            {
                                PriradorHelper.SelectListItem(ddAlertListView, GetTextFieldValue(item["Alert List View"]));
                            }

                            if (item["Recipient Lookup Type"] != null)
                            {
                                PriradorHelper.SelectListItem(rbLookupRecType, GetTextFieldValue(item["Recipient Lookup Type"]));
                            }
                            LookupRecipientField_Initialization();
                            RemindDueField_Initialization();

                            if (item["RemindDueField"] != null)
                            {
                                PriradorHelper.SelectListItem(ddRemindDueField, GetTextFieldValue(item["RemindDueField"]));
                            }

                            if (item["Alert Event"] != null)
                            {
                                PriradorHelper.SelectListItem(ddTriggerType, GetTextFieldValue(item["Alert Event"]));
                            }

                            int iRemind;
                            if (item["Email Frequency"] != null)
                            {
                                // Whenever Email Frequency is present, the general reminder type
                                // starts at single (0). With trigger 4 the signed value is split
                                // into ddRemindType and absolute minutes. Example: -30 selects
                                // before and shows 30.
                                PriradorHelper.SelectListItem(ddRemindGeneralType, "0");

                                if (ddTriggerType.SelectedValue == "4")
                                {
                                    iRemind = GetIntFieldValue(item["Email Frequency"], 60);
                                    if (iRemind < 0)
                                    {
                                        PriradorHelper.SelectListItem(ddRemindType, "-1");
                                        txtRemindTime.Text = Math.Abs(iRemind).ToString();
                                    }
                                    else
                                    {
                                        PriradorHelper.SelectListItem(ddRemindType, "1");
                                        txtRemindTime.Text = iRemind.ToString();
                                    }
                                }
                                else
                                {
                                    PriradorHelper.SelectListItem(ddEmailFreq, GetTextFieldValue(item["Email Frequency"]));
                                }
                            }

                            // A stored time later than DateTime.MinValue means remind tomorrow, so
                            // type 1 is selected. The stored UTC hour and minute are placed on
                            // today's date and converted to local time. Example: a stored 06:30 at
                            // UTC+3 shows 09:30.
                            if (item["RemindForDateDateTime"] != null && ddTriggerType.SelectedValue == "4")
                            {
                                DateTime RemindForDate = DateTime.Parse(item["RemindForDateDateTime"].ToString(), CultureInfo.InvariantCulture);
                                if (RemindForDate > DateTime.MinValue)
                                {
                                    PriradorHelper.SelectListItem(ddRemindGeneralType, "1");
                                    DateTime tomorrow = DateTime.Today;
                                    DateTime RemindForDateParser = new DateTime(tomorrow.Year, DateTime.Today.Month, DateTime.Today.Day).AddHours(RemindForDate.Hour).AddMinutes(RemindForDate.Minute);
                                    RemindForDateParser = RemindForDateParser.ToLocalTime();
                                    PriradorHelper.SelectListItem(ddTomHour, RemindForDateParser.Hour.ToString());
                                    PriradorHelper.SelectListItem(ddTomMins, RemindForDateParser.Minute.ToString());
                                }
                            }

                            if (item["IncludeAttachments"] != null)
                            {
                                // These boolean fields are unboxed directly, so they must hold
                                // bool values whenever they are not null.
                                cbIncludeAttachments.Checked = (bool)item["IncludeAttachments"];
                            }
                            if (item["Summary Notification"] != null)
                            {
                                cbCombineSumNotif.Checked = (bool)item["Summary Notification"];
                            }
                            if (item["Query Type"] != null)
                            {
                                PriradorHelper.SelectListItem(rbQueryType, GetTextFieldValue(item["Query Type"]));
                            }

                            if (item["Recipient Type"] != null)
                            {
                                // The phone-field choices depend on the recipient type, so they
                                // are rebuilt right after it is selected. WorkPhone is the
                                // fallback until the stored column is applied for non-SMTP types.
                                PriradorHelper.SelectListItem(ddRecipType, GetTextFieldValue(item["Recipient Type"]));

                                SmsPhoneField_Initialization();
                                PriradorHelper.SelectListItem(ddSmsPhoneField, "WorkPhone");
                                if (rbCommType.SelectedValue != CommunicationType.SMTP.ToString()
                                    && item["Recipient Source Email Column"] != null)
                                {
                                    PriradorHelper.SelectListItem(ddSmsPhoneField, GetTextFieldValue(item["Recipient Source Email Column"]));
                                }
                            }

                            if (item["External Host Path"] != null)
                            {
                                txtExternalHostPath.Text = GetTextFieldValue(item["External Host Path"]);
                            }

                            if (item["Alert Event"] != null)
                            {
                                // The texts follow the stored Alert Event value, using the same
                                // mapping as ddTriggerType_SelectedIndexChanged.
                                switch (GetTextFieldValue(item["Alert Event"]))
                                {
                                    case "1":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Create"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Create"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Create"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "2":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Modify"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Modify"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Modify"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "3":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Modify"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Modify"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Modify"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "4":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Alert"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Alert"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Alert"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "5":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Column Changes"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Column Changes"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Column Changes"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                    case "6":
                                        txtSubject.Text = GetTextFieldValue(item["Subject Delete"]);
                                        ftbEditor.Text = GetTextFieldValue(item["Message Delete"]);
                                        txtSmsBody.Text = GetTextFieldValue(item["Message Delete"]);
                                        ftbHeaderEditor.Text = GetTextFieldValue(item["Message Alert Header"]);
                                        ftbFooterEditor.Text = GetTextFieldValue(item["Message Alert Footer"]);
                                        break;
                                }
                            }

                            #region Recepients

                            // The recipient switch reads the recipient type just restored above,
                            // so only the matching controls are filled.
                            switch (ddRecipType.SelectedValue)
                            {
                                case "1": // Fixed List to All
                                    break;
                                case "2": //FixedRecipients
                                    if (item["Recipient List"] != null)
                                    {
                                        txtFixedList.Text = GetTextFieldValue(item["Recipient List"]);
                                    }
                                    break;
                                case "3": // FromContacts
                                    if (item["Recipient List Site Path"] != null)
                                    {
                                        PriradorHelper.SelectListItem(ddWebsContacts, GetTextFieldValue(item["Recipient List Site Path"]));
                                        // For contacts, the stored web is selected before its
                                        // lists are rebound, and the stored list before its views
                                        // are bound. Stored view names are then matched against
                                        // the fresh items.
                                        ListOfListsFromWebTemplate2_Initialization();

                                        if (item["Recipient Source Name"] != null)
                                        {
                                            PriradorHelper.SelectListItem(ddListsContacts, GetTextFieldValue(item["Recipient Source Name"]));
                                        }
                                        ddViwesContacts.Items.Clear();
                                        if (ddListsContacts.Items.Count > 0)
                                        {
                                            ddViwesContacts.DataSource = PriradorHelper.WebLists(ddWebsContacts.SelectedValue)[ddListsContacts.SelectedValue].Views;
                                            ddViwesContacts.DataBind();
                                            if (item["Recipient Contacts View"] != null)
                                            {
                                                PriradorHelper.SelectListItem(ddViwesContacts, GetTextFieldValue(item["Recipient Contacts View"]));
                                            }
                                        }
                                    }
                                    break;
                                case "4": // FromGrp
                                    if (item["Recipient Source Name"] != null)
                                    {
                                        PriradorHelper.SelectListItem(ddAllGroupRecepients, GetTextFieldValue(item["Recipient Source Name"]));
                                    }
                                    break;
                                case "5": // FromCurUser
                                    break;
                                case "6": // FromLookup
                                    if (item["Recipient Lookup Alert Source"] != null)
                                    {
                                        PriradorHelper.SelectListItem(ddLookupRecipientField, GetTextFieldValue(item["Recipient Lookup Alert Source"]));
                                    }
                                    break;
                            }

                            #endregion

                            #region Options

                            if (item["Admin Use Custom Schedule"] != null)
                            {
                                cbUseScheduling.Checked = (bool)item["Admin Use Custom Schedule"];
                            }

                            // The stored UTC hour and minute are moved onto today's date and
                            // converted to local time for display, reversing SetDataToListItem.
                            // Example: a stored 20:00 at UTC+2 shows 22:00.
                            if (item["Admin Daily Start Time"] != null)
                            {
                                // only hours and min matter today (a dummy date)
                                DateTime start = DateTime.Parse(item["Admin Daily Start Time"].ToString(), CultureInfo.InvariantCulture);
                                DateTime startTemplate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day).AddHours(start.Hour).AddMinutes(start.Minute);
                                startTemplate = startTemplate.ToLocalTime();

                                PriradorHelper.SelectListItem(ddStartHour, ((int)startTemplate.Hour).ToString());
                                PriradorHelper.SelectListItem(ddStartMin, ((int)startTemplate.Minute).ToString());
                            }

                            if (item["Admin Daily End Time"] != null)
                            {
                                // only hours and min matter today (a dummy date)
                                DateTime start = DateTime.Parse(item["Admin Daily End Time"].ToString(), CultureInfo.InvariantCulture);
                                DateTime startTemplate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day).AddHours(start.Hour).AddMinutes(start.Minute);
                                startTemplate = startTemplate.ToLocalTime();

                                PriradorHelper.SelectListItem(ddEndHour, ((int)startTemplate.Hour).ToString());
                                PriradorHelper.SelectListItem(ddEndMin, ((int)startTemplate.Minute).ToString());
                            }

                            string sWeeks = String.Empty;
                            if (item["SchedulingWeekDays"] != null)
                            {
                                sWeeks = GetTextFieldValue(item["SchedulingWeekDays"]);
                            }
                            // A missing or empty weekday value means all seven days. Each stored
                            // value then checks its checkbox, and the defaults start with none
                            // checked.
                            if (String.IsNullOrEmpty(sWeeks))
                            {
                                List<String> weekDays = new List<string> { "0", "1", "2", "3", "4", "5", "6" };
                                sWeeks = String.Join("_", weekDays.ToArray());
                            }
                            string[] s = sWeeks.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string t in s)
                            {
                                ListItem li = cbWeekDays.Items.FindByValue(t);
                                if (li != null)
                                {
                                    if (!li.Selected)
                                        li.Selected = true;
                                }
                            }
                            #endregion
                        }
                    }
                });
            }
        }

		#endregion
	}
}
