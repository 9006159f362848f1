using System;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web.UI;
using Prirador.Helpers;
using Prirador.SharePoint.FileDownloader.Helpers;
using System.Linq;
using Prirador.SharePoint.FileDownloader.Model;

namespace Prirador.SharePoint.FileDownloader.ControlTemplates
{

	public partial class FDEditToolPart : UserControl
	{
		/// <summary>
		/// Controls get their captions and event handlers during Init, so the Click and
		/// SelectedIndexChanged handlers are attached before postback events are raised.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			InitializeControls();
			InitializeControlEvents();
		}

		private void InitializeControls()
		{
			lblSiteUrl.Text = ResourceHelper.GetLocalizedString("WebPart_Config_SiteUrlTitle");
			btnApplySite.Text = ResourceHelper.GetLocalizedString("WebPart_Config_SiteUrlBtn");
			lblList.Text = ResourceHelper.GetLocalizedString("WebPart_Config_ListTitle");
			lblView.Text = ResourceHelper.GetLocalizedString("WebPart_Config_ViewTitle");
			lblFilter.Text = ResourceHelper.GetLocalizedString("WebPart_Config_FilterViewTitle");
			cbEnableFilter.Text = ResourceHelper.GetLocalizedString("WebPart_Config_FilterEnable");
			lblFastSearch.Text = ResourceHelper.GetLocalizedString("WebPart_Config_FastSearchView");
			cbEnableFastSearch.Text = ResourceHelper.GetLocalizedString("WebPart_Config_FastSearchEnable");
			lblTaxonomyPicker.Text = ResourceHelper.GetLocalizedString("WebPart_Config_TaxonomyPickerView");
			cbTaxonomyPicker.Text = ResourceHelper.GetLocalizedString("WebPart_Config_TaxonomyPickerEnable");
			lblFileSize.Text = ResourceHelper.GetLocalizedString("WebPart_Config_FileSize");
			lblDisplayedFieldName.Text = ResourceHelper.GetLocalizedString("WebPart_Config_DisplayedField");
			cbEnableLink.Text = ResourceHelper.GetLocalizedString("WebPart_Config_Link");
			cbShowFileSize.Text = ResourceHelper.GetLocalizedString("Setting_Page_ShowFileSizeTitle");
			lblItemCount.Text = ResourceHelper.GetLocalizedString("WebPart_Config_ItemCount");
			lblAllowedViews.Text = ResourceHelper.GetLocalizedString("WebPart_Config_AllowedViews");
			lblFastSearchViews.Text = ResourceHelper.GetLocalizedString("FastSearch_View_Title");
		}

		private void InitializeControlEvents()
		{
			btnApplySite.Click += this.OnBtnApplySiteClicked;
			ddlList.SelectedIndexChanged += this.OnDdlListSelectedIndexChanged;
		}

		private const string POSTBACK_FLAG_SESSION_VARIABLE_NAME = "PriradorFileDownloaderPostBackFlag";
		/// <summary>
		/// The flag lives in ViewState, so it survives postbacks of this control. Any stored value,
		/// even false, makes it read as true; only the first load of the panel fills the inputs.
		/// </summary>
		private bool IsInitialPostBack
		{
			get { return (ViewState[POSTBACK_FLAG_SESSION_VARIABLE_NAME] != null); }
			set { ViewState[POSTBACK_FLAG_SESSION_VARIABLE_NAME] = value; }
		}

		internal JSConfig JSConfig { get; set; }

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (!IsInitialPostBack)
			{
				IsInitialPostBack = true;

				// A non-null JSConfig means existing settings are being edited, so the lists,
				// views and other inputs are rebuilt from the saved site and list. Otherwise they
				// come from the current web.
				if (JSConfig != null)
				{
					//in this case we are using this view for editing webpart properties
					//so we should fill list and view inputs according to selected 
					//site from Web part properties
					using (var site = new SPSite(JSConfig.SiteUrl))
					using (var web = site.OpenWeb())
					{
						//set site in the top text box
						txbSiteUrl.Text = web.Url;

						//fill lists
						FillWebLists(web, false);
						// The lists are filled without views because the views must come from the
						// saved list, not from the first list in the dropdown.
						FDUtility.SelectItemInDropdown(ddlList, JSConfig.ListId);

						//fill views
						var list = web.Lists[new Guid(JSConfig.ListId)];
						FillListViews(list);
						FDUtility.SelectItemInDropdown(ddlViews, JSConfig.ViewID);
						FDUtility.SelectItemInDropdown(ddlFastSearchViews, JSConfig.FastSearchViewID);
						FDUtility.SelectItemInDropdown(ddlDisplayedField, JSConfig.DisplayFieldName);

						//set other properties
						txbFileSize.Text = JSConfig.FileSize == long.MaxValue ? string.Empty : JSConfig.FileSize.ToString();
						// This reverses the save logic: int.MaxValue is stored when no count was
						// entered, and it is shown as an empty box instead of the raw maximum.
						txbItemCount.Text = JSConfig.ItemCount == int.MaxValue ? string.Empty : JSConfig.ItemCount.ToString();

						//set other properties
						cbEnableFastSearch.Checked = JSConfig.IsEnableFastSearchView;
						cbEnableFilter.Checked = JSConfig.IsEnableFilterView;
						cbTaxonomyPicker.Checked = JSConfig.IsEnableTaxonomyView;
						cbShowFileSize.Checked = JSConfig.IsFileSizeDisplayed;
						cbEnableLink.Checked = JSConfig.IsLinkEnable;

						((FieldsPicker)fieldsPicker).SelectedFields = JSConfig.FastSearchFields;
						((ViewsPicker)viewsPicker).SelectedViews = JSConfig.AllowedViews;
					}
				}
				else
				{
					//fill site text box
					txbSiteUrl.Text = CurrentWeb.Url;
					FillWebLists(CurrentWeb, true);
				}
			}
		}

		/// <summary>
		/// Handles the Click event of the BtnApplySite control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
		private void OnBtnApplySiteClicked(object sender, EventArgs e)
		{
			//fill lists
			txbSiteUrl.Text = CurrentWeb.Url;
			FillWebLists(CurrentWeb, true);
		}

		/// <summary>
		/// Handles the SelectedIndexChanged event of the DdlList control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
		private void OnDdlListSelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedValue holds the list GUID text written by FillWebLists. The list is looked
			// up in CurrentWeb, which follows the site URL text box.
			var selectedGuid = new Guid(ddlList.SelectedValue);
			var list = this.CurrentWeb.Lists[selectedGuid];
			FillListViews(list);
		}

		#region [ Support methods ]

		/// <summary>
		/// Gets the current web.
		/// </summary>
		/// <value>
		/// The current web.
		/// </value>
		private SPWeb CurrentWeb
		{
			get
			{
				// The web is resolved once per request and cached. If the text box is empty, or
				// opening the typed URL throws, the context web is used instead.
				if (currentWeb == null)
				{
					if (string.IsNullOrEmpty(txbSiteUrl.Text))
					{
						currentWeb = SPContext.Current.Web;
					}
					else
					{
						try
						{
							// The site and web stay open until the control unloads, since
							// callers use the web later in the same request.
							currentSite = new SPSite(txbSiteUrl.Text);
							currentWeb = currentSite.OpenWeb();
						}
						catch (Exception)
						{
							if (currentSite != null)
							{
								currentSite.Dispose();
								currentSite = null;
							}
							currentWeb = SPContext.Current.Web;
						}
					}
				}

				return currentWeb;
			}
		}

		/// <summary>
		/// The current web
		/// </summary>
		private SPWeb currentWeb;

		private SPSite currentSite;

		protected override void OnUnload(EventArgs e)
		{
			if (currentSite != null)
			{
				currentWeb.Dispose();
				currentSite.Dispose();
				currentSite = null;
				currentWeb = null;
			}
			base.OnUnload(e);
		}

		/// <summary>
		///   Fills the Web lists into DropDownList
		/// </summary>
		/// <param name = "web">The web.</param>
		/// <param name = "fillViews">if set to <c>true</c> [fill views].</param>
		private void FillWebLists(SPWeb web, bool fillViews)
		{
			var items = ddlList.Items;
			items.Clear();

			foreach (var list in web.Lists.Cast<SPList>().Where(l => !l.Hidden))
			{
				Guid id = list.ID;
				items.Add(new ListItem(list.Title, id.ToString()));
			}

			// With no lists in the dropdown, SelectedValue is empty and new Guid throws. Without
			// any explicit selection, the first list is used.
			if (fillViews)
			{
				//we should initialize first document library's views:
				var selectedGuid = new Guid(ddlList.SelectedValue);
				var list = web.Lists[selectedGuid];
				FillListViews(list);
			}
		}

		/// <summary>
		///   Fills the views in the dropdown list.
		/// </summary>
		/// <param name = "list">The list.</param>
		private void FillListViews(SPList list)
		{
			var itemsViewsInput = ddlViews.Items;
			var itemsViewsFastSearchInput = ddlFastSearchViews.Items;
			var itemsDisplayedInput = ddlDisplayedField.Items;

			itemsViewsInput.Clear();
			itemsViewsFastSearchInput.Clear();
			itemsDisplayedInput.Clear();

			// These fixed entries come before the list's own views, so a saved ViewID can refer
			// either to a built-in mode or to a real view GUID.
			ddlViews.Items.Add(new ListItem("[TreeView]", "caf8f1d8-14a3-40c7-913a-4e429ec196a7"));
			ddlViews.Items.Add(new ListItem("[CurrentView]", "00000000-0000-0000-0000-000000000000"));
			ddlViews.Items.Add(new ListItem("[FastSearch]", "bcdca24d-78e6-4bc3-bb6e-ddcee356c0be"));
			ddlViews.Items.Add(new ListItem("[FilterView]", "28399b91-b07a-4b78-8e6b-3d920c9b5275"));
			ddlViews.Items.Add(new ListItem("[TaxonomyPicker]", "b75cb393-ab4e-41c0-bb83-dfad0c45c793"));

			// The fast search dropdown always starts with this entry, so a value can still be
			// selected when the list has no visible views.
			ddlFastSearchViews.Items.Add(new ListItem("[Not selected]", "5692601b-f9cd-43ae-aadd-70262227130e"));

			foreach (var view in list.Views.Cast<SPView>().Where(View => !View.Hidden))
			{
				var itemView = new ListItem(view.Title, view.ID.ToString());
				ddlViews.Items.Add(itemView);
				var itemFastSearch = new ListItem(view.Title, view.ID.ToString());
				ddlFastSearchViews.Items.Add(itemFastSearch);
			}

			foreach (var field in list.Fields.Cast<SPField>().Where(f => !f.Hidden))
			{
				// Only Text and File fields are offered as the displayed field. Hidden fields are
				// skipped.
				if (field.Type == SPFieldType.Text || field.Type == SPFieldType.File)
				{
					var item = new ListItem(field.Title, field.InternalName.ToString());
					ddlDisplayedField.Items.Add(item);
				}
			}

			//set list object to fields picker control
			((FieldsPicker)fieldsPicker).List = list;

			//set list object to views picker control
			((ViewsPicker)viewsPicker).List = list;
		}

		#endregion

		/// <summary>
		/// Storing Web part properties
		/// </summary>
		internal void SaveChangedProperty()
		{
			if (JSConfig != null)
			{
				// An empty site box falls back to the context web's URL, so SiteUrl is never saved
				// empty.
				JSConfig.SiteUrl = (!string.IsNullOrEmpty(txbSiteUrl.Text)) ? txbSiteUrl.Text : SPContext.Current.Web.Url;
				JSConfig.ListId = ddlList.SelectedValue; //it is a List GUID
			}
			else
			{
				JSConfig = new JSConfig();
				JSConfig.SiteUrl = (!string.IsNullOrEmpty(txbSiteUrl.Text)) ? txbSiteUrl.Text : SPContext.Current.Web.Url;
				JSConfig.ListId = ddlList.SelectedValue; //it is a List GUID
			}

			long fileSize;
			// Text that does not parse, including an empty box, means no size limit: FileSize
			// becomes long.MaxValue and HasSizeLimit becomes false. An entered "0" parses and
			// still counts as a limit.
			if (long.TryParse(txbFileSize.Text, out fileSize))
			{
				JSConfig.FileSize = fileSize;
				JSConfig.HasSizeLimit = true;
			}
			else
			{
				JSConfig.FileSize = long.MaxValue;
				JSConfig.HasSizeLimit = false;
			}

			int itemCount;
			// Text that does not parse stores int.MaxValue. OnLoad shows that value as an empty box.
			if (int.TryParse(txbItemCount.Text, out itemCount))
			{
				JSConfig.ItemCount = itemCount;
			}
			else
			{
				JSConfig.ItemCount = int.MaxValue;
			}

			//Other properties
			JSConfig.IsEnableFastSearchView = cbEnableFastSearch.Checked;
			JSConfig.IsEnableFilterView = cbEnableFilter.Checked;
			JSConfig.IsEnableTaxonomyView = cbTaxonomyPicker.Checked;
			JSConfig.IsFileSizeDisplayed = cbShowFileSize.Checked;
			JSConfig.IsLinkEnable = cbEnableLink.Checked;
			JSConfig.ViewID = ddlViews.SelectedValue;
			JSConfig.FastSearchViewID = ddlFastSearchViews.SelectedValue;
			JSConfig.DisplayFieldName = ddlDisplayedField.SelectedValue;
			JSConfig.FastSearchFields = ((FieldsPicker)fieldsPicker).SelectedFields;
			JSConfig.AllowedViews = ((ViewsPicker)viewsPicker).SelectedViews;
			JSConfig.IsEnableTreeView = true; //this property is deprecated so we are setting it to TRUE
		}
	}
}
