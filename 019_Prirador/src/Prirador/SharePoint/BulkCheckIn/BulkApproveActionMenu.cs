/*
 * Adds a bulk approve item to a list view's actions menu. It walks up the parent chain to the
 * enclosing ListViewWebPart and loads that list from the current web. The item is added only when
 * content approval is enabled and the current user may approve items. Clicking it navigates to the
 * BulkApprove page, passing the list GUID, the current request URL as the return source, and the
 * view GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Prirador.Helpers;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.BulkCheckIn
{
	public class BulkApproveActionMenu : WebControl
	{
		protected override void OnLoad(EventArgs e)
		{
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			var clv = GetListViewWebPart(this.Parent);
			if (clv == null)
			{
				return;
			}
			string listGuid = clv.ListName;

			SPList currentList = SPContext.Current.Web.Lists[new Guid(listGuid)];

			if ((currentList.EnableModeration) &&
			(currentList.DoesUserHavePermissions(SPBasePermissions.ApproveItems)))
			{
				// The view GUID is passed only when that view has a title; a view with an empty
				// title yields an empty listView parameter.
				string viewGuid = string.IsNullOrEmpty(currentList.Views[new Guid(clv.ViewGuid)].Title) ? string.Empty : clv.ViewGuid;
				string source = HttpContext.Current.Request.Url.ToString();

				MenuItemTemplate ApproveList = new MenuItemTemplate();
				ApproveList.Text = ResourceHelper.GetLocalizedString("BulkApproveMenuItem_Text");
				ApproveList.Description = ResourceHelper.GetLocalizedString("BulkApproveMenuItem_Description");
				ApproveList.ImageUrl =
				"/_layouts/images/Prirador.SharePoint.BulkCheckIn/approve32.png";
				// The source URL is encoded so that its own query string stays inside the single
				// Source parameter value.
				ApproveList.ClientOnClickNavigateUrl =
				string.Format("~site/_layouts/Prirador.SharePoint.BulkCheckIn/BulkApprove.aspx?List={0}&Source={1}&listView={2}",
				listGuid,
				HttpUtility.UrlEncode(source),
				viewGuid);
				Controls.Add(ApproveList);
			}

			base.CreateChildControls();
		}

		/// <summary>
		/// Recursive walk up the Parent chain; returns null when no ancestor is a ListViewWebPart,
		/// and CreateChildControls then adds nothing.
		/// </summary>
		private ListViewWebPart GetListViewWebPart(Control c)
		{
			if (c is ListViewWebPart)
			{
				return (ListViewWebPart)c;
			}
			if (c.Parent == null)
			{
				return null;
			}
			return GetListViewWebPart(c.Parent);
		}
	}
}
