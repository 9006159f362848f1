using System;
using System.Web.UI.WebControls;
using Prirador.SharePoint.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
	/// <summary>
	/// Tool part template user control
	/// </summary>
	public class ToolPartTemplate : System.Web.UI.UserControl
	{
		#region Controls

		protected Label lblScope1;
		protected RadioButton rbtnSiteColl;
		protected RadioButton rbtnSite;
		protected RadioButton rbtnList;
		protected DropDownList ddlList;
		protected Label lblPageSize;
		protected TextBox tbxPageSize;

		#endregion

		#region Events Handling

		#region Publics
		
		/// <summary>
		/// On Page Init
		/// </summary>
		/// <param name="sender">Object sender</param>
		/// <param name="e">EventArgs parameter</param>
		protected void Page_Init(object sender, EventArgs e)
		{
			this.AddLocalization();
			this.AddSubscription();
		}



		/// <summary>
		/// On Page load
		/// </summary>
		/// <param name="sender">Object sender</param>
		/// <param name="e">EventArgs parameter</param>
		protected void Page_Load(object sender, EventArgs e)
		{


		}
		#endregion

		#region AddLocalization
		
		/// <summary>
		/// Add localization to GUI
		/// </summary>
		private void AddLocalization()
		{
			lblScope1.Text = ResourceHelper.GetLocalizedString("Scope");
			this.rbtnSiteColl.Text = ResourceHelper.GetLocalizedString("rbtnSiteColl_Text");
			this.rbtnSite.Text = ResourceHelper.GetLocalizedString("rbtnSite_Text");
			this.rbtnList.Text = ResourceHelper.GetLocalizedString("rbtnList_Text");
			this.lblPageSize.Text = ResourceHelper.GetLocalizedString("PageSize");
		}

		#endregion

		#region AddSubscription
		
		/// <summary>
		/// Add subscription. Call this method only one on Page events.
		/// </summary>
		private void AddSubscription()
		{

		}

		#endregion
		#endregion

		#region Methods

		#region BindDdlList
		
		/// <summary>
		/// Bind lists data to control
		/// </summary>
		private void BindDdlList()
		{
			// On a postback the list still holds the items it was posted with.
			this.ddlList.Items.Clear();
			// Hidden lists are left out, so a saved ListId for a hidden list will find no matching
			// entry.
			foreach (Microsoft.SharePoint.SPList list in Microsoft.SharePoint.SPContext.Current.Web.Lists)
			{
				if (!list.Hidden)
				{
					this.ddlList.Items.Add(new ListItem(list.Title, list.ID.ToString()));
				}
			}

			// Sorted after filling so the order is by display text, not by the web's list order.
			WebHelper.SortDropDownList(ddlList);
		}

		#endregion
		#region SetValues
		
		/// <summary>
		/// Set ToolPart values to GUI
		/// </summary>
		/// <param name="config">WPConfig structure</param>
		internal void SetValues(WPConfig config)
		{
			// The list must be filled before selection, otherwise the saved ListId has nothing to
			// match.
			this.BindDdlList();
			// Any other SourceType leaves all radio buttons unchecked, which GetValues then reads
			// as SiteCollection.
			switch (config.SourceType)
			{
				case SourceTypeEnum.SiteCollection:
					rbtnSiteColl.Checked = true;
					break;
				case SourceTypeEnum.Site:
					this.rbtnSite.Checked = true;
					break;
				case SourceTypeEnum.List:
					this.rbtnList.Checked = true;
					WebHelper.SelectListControlItem(this.ddlList, config.ListId.ToString(), TextValueEnum.Value);
					break;
			}

			this.tbxPageSize.Text = config.PageSize.ToString();
		}

		#endregion

		#region GetValues
		
		/// <summary>
		/// Get values from GUI
		/// </summary>
		/// <returns>WPConfig structure</returns>
		internal WPConfig GetValues()
		{
			WPConfig config = new WPConfig();
			if (rbtnList.Checked)
			{
				config.SourceType = SourceTypeEnum.List;
				// Throws if no list is selected, since an empty value is not a valid Guid.
				config.ListId = new Guid(ddlList.SelectedValue);
			}
			else if (this.rbtnSite.Checked)
			{
				config.SourceType = SourceTypeEnum.Site;
			}
			else
			{
				// The fallback case, so no checked button means SiteCollection.
				config.SourceType = SourceTypeEnum.SiteCollection;
			}

			int pageSize;
			// Empty or non-numeric input silently becomes a page size of 50; zero and negatives
			// pass through unchanged.
			config.PageSize = int.TryParse(tbxPageSize.Text, out pageSize) ? pageSize : 50;
			return config;
		}

		#endregion
		#endregion
	}
}
