/*
 * Settings page that lists redirect rules in a sortable, pageable grid and edits which users and
 * groups, besides site administrators, may manage those rules. The allowed list is kept as JSON of
 * UserToRedirect objects in the web's property bag under VUserRedirectAllowedUsers. The save
 * button writes that list, LoadAllowedUsers fills the people picker from it and SetUIcontrols
 * checks the current user against it. Rules come from Util as a DataTable whose user column holds
 * the same kind of JSON, which is turned into display text before binding. The sort column and
 * direction live in ViewState, so they survive postbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web;
using System.Collections;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.UserRedirect.Layouts.Prirador.SharePoint.UserRedirect
{
	public class URSettings : LayoutsPageBase
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl divLicCont;
		protected Microsoft.SharePoint.WebControls.PeopleEditor peAllowedUsers;
		protected System.Web.UI.WebControls.Button btnPermissionsSave;
		protected System.Web.UI.WebControls.HyperLink hlAddRedirectRule;
		protected System.Web.UI.WebControls.Image imgNewRule;
		protected System.Web.UI.WebControls.GridView gvSettings;

		private int pageIndex
		{
			get
			{
				 if(ViewState["URPI"] != null)
				 {
					 return int.Parse(ViewState["URPI"].ToString()); 
				 }
				 return 0;
			}
			set { ViewState["URPI"] = value;  }
		}

		/// <summary>
		/// Direction that the next click on the current sort column will use; it is ASC when
		/// ViewState holds nothing.
		/// </summary>
		private string sortDirection
		{
			get
			{
				if (ViewState["URSD"] != null)
				{
					return ViewState["URSD"].ToString();
				}
				return "ASC";
			}
			set { ViewState["URSD"] = value; }
		}

		/// <summary>
		/// Column the grid is sorted by; it is VSourceUrl until a header is clicked.
		/// </summary>
		private string sortExpression
		{
			get
			{
				if (ViewState["URSE"] != null)
				{
					return ViewState["URSE"].ToString();
				}
				return "VSourceUrl";
			}
			set { ViewState["URSE"] = value; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			this.gvSettings.RowCommand += this.gvSettings_RowCommand;
			this.gvSettings.RowDeleting += this.gvSettings_RowDeleting;
			this.gvSettings.RowDeleted += this.gvSettings_RowDeleted;
			this.gvSettings.PageIndexChanging += this.gvSettings_PageIndexChanging;
			this.gvSettings.Sorting += new System.Web.UI.WebControls.GridViewSortEventHandler(this.gvSettings_Sorting);
			this.btnPermissionsSave.Click += btnPermissionsSave_Click;
		}

		/// <summary>
		/// Only site administrators can save; for anyone else the click does nothing. Each resolved
		/// picker entity becomes a UserToRedirect whose Login is the entity key and whose UserType
		/// is its PrincipalType. SetUIcontrols later compares that type with SharePointUser and
		/// SharePointGroup. An empty picker stores an empty JSON array, which grants no one.
		/// </summary>
		private void btnPermissionsSave_Click(object sender, EventArgs e)
		{
			if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.IsSiteAdmin)
			{
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				List<UserToRedirect> allowedUsers = new List<UserToRedirect>();
				UserToRedirect userToRedirect;
				foreach (PickerEntity entity in this.peAllowedUsers.ResolvedEntities)
				{
					userToRedirect = new UserToRedirect();
					if (entity.EntityData["PrincipalType"] != null)
					{
						userToRedirect.UserType = (string)entity.EntityData["PrincipalType"];
					}
					userToRedirect.Login = entity.Key;
					userToRedirect.DisplayName = entity.DisplayText;
					allowedUsers.Add(userToRedirect);
				}
				if (SPContext.Current.Web.Properties.ContainsKey("VUserRedirectAllowedUsers"))
				{
					SPContext.Current.Web.Properties["VUserRedirectAllowedUsers"] = serializer.Serialize(allowedUsers);
					SPContext.Current.Web.Properties.Update();
				}
				else
				{
					SPContext.Current.Web.Properties.Add("VUserRedirectAllowedUsers", serializer.Serialize(allowedUsers));
					SPContext.Current.Web.Properties.Update();
				}
			}
		}

		/// <summary>
		/// Rebuilds the same display rows as gvSettings_LoadData and applies the clicked sort. When
		/// the clicked column is already the sort column, the stored direction is used and then
		/// flipped. For example, with VSourceUrl stored as ASC, a click on VSourceUrl sorts
		/// ascending and stores DESC, so the next click sorts descending. A different column is
		/// sorted with the DataView default, ascending, and becomes the stored column with ASC.
		/// </summary>
		private void gvSettings_Sorting(object sender, System.Web.UI.WebControls.GridViewSortEventArgs e)
		{
			System.Data.DataTable dt = Util.GetRedirects();
			if (dt != null)
			{
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				foreach (System.Data.DataRow dr in dt.Rows)
				{
					List<UserToRedirect> usersToRedirect = serializer.Deserialize<List<UserToRedirect>>(dr["VUsersToRedirect"].ToString());
					List<string> strUsers = new List<string>();
					foreach (UserToRedirect user in usersToRedirect)
					{
						strUsers.Add(user.DisplayName);
					}
					// The JSON list becomes the users' display names joined by "; ", so two users
					// A and B show as "A; B".
					dr["VUsersToRedirect"] = String.Join("; ", strUsers.ToArray());
					dr["VSourceUrl"] = HttpUtility.UrlDecode(dr["VSourceUrl"].ToString());
					dr["VDestinationUrl"] = HttpUtility.UrlDecode(dr["VDestinationUrl"].ToString());
					dr.AcceptChanges();
				}
				dt.AcceptChanges();
				System.Data.DataView dv = dt.AsDataView();
				if (e.SortExpression == sortExpression)
				{
					dv.Sort = e.SortExpression + " " + sortDirection;
					if (sortDirection == "ASC")
					{
						sortDirection = "DESC";
					}
					else
					{
						sortDirection = "ASC";
					}
				}
				else
				{
					dv.Sort = e.SortExpression;
					sortExpression = e.SortExpression;
					sortDirection = "ASC";
				}
				// Every sort starts again from the first page.
				this.gvSettings.PageIndex = 0;
				this.gvSettings.DataSource = dv;
				this.gvSettings.DataBind();
			}
		}

		/// <summary>
		/// The grid is not rebound from saved data on postback, so a page change must fetch and
		/// bind it again; gvSettings_LoadData reapplies the stored sort.
		/// </summary>
		private void gvSettings_PageIndexChanging(object sender, System.Web.UI.WebControls.GridViewPageEventArgs e)
		{
			this.gvSettings.PageIndex = e.NewPageIndex;
			gvSettings_LoadData();
		}

		private void gvSettings_RowDeleted(object sender, System.Web.UI.WebControls.GridViewDeletedEventArgs e)
		{

		}

		private void gvSettings_RowDeleting(object sender, System.Web.UI.WebControls.GridViewDeleteEventArgs e)
		{
			gvSettings_LoadData();
			this.gvSettings.PageIndex = 0;
		}

		private void gvSettings_RowCommand(object sender, GridViewCommandEventArgs e)
		{
			if (e.CommandName == "Delete")
			{
				Util.DeleteRedirect(int.Parse(e.CommandArgument.ToString()));
				// The page is asked for again: Mono's GridView goes on to look the command's argument (the rule's ID) up as a row index.
				Response.Redirect(Request.RawUrl);
			}
			// Edit passes the same argument to EditSettings.aspx as VRuleId, and that page loads
			// the rule on its first request.
			if (e.CommandName == "Edit")
			{
				Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/PriradorUserRedirect/EditSettings.aspx?VRuleId=" + e.CommandArgument.ToString());
			}
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			VLicense license = new VLicense();
			if (!license.CheckLicense(this, true))
			{
				this.gvSettings.Visible = false;
			}
			// Grid data, picker contents and control visibility are set only on the first request;
			// on postbacks they come back from ViewState.
			if (!IsPostBack)
			{
				gvSettings_LoadData();
				LoadAllowedUsers();
				SetUIcontrols();
			}
		}

		/// <summary>
		/// Shows the add-rule link and the grid to site administrators and to users the stored list
		/// allows, and hides both when there is no current user. A SharePointUser entry matches
		/// only when its Login equals the current login exactly, case included. A SharePointGroup
		/// entry matches when a site group with that name, compared ignoring case, contains the
		/// current user. The first matching group ends the search.
		/// </summary>
		private void SetUIcontrols()
		{
			if (SPContext.Current.Web.CurrentUser != null)
			{
				string curuserLogin = SPContext.Current.Web.CurrentUser.LoginName;
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				string allowedUsersSerialized = null;
				List<UserToRedirect> allowedUsers = null;
				bool permissionsGranted = false;
				// The property is read through a new SPSite opened by the current site's ID, with
				// the current user's rights, unlike the elevated read in LoadAllowedUsers.
				using (SPSite s = new SPSite(SPContext.Current.Site.ID))
				{
					using (var sw = s.OpenWeb())
					{
						if (sw.Properties.ContainsKey("VUserRedirectAllowedUsers"))
						{
							allowedUsersSerialized = sw.Properties["VUserRedirectAllowedUsers"];
						}
					}
				}
				if (!String.IsNullOrEmpty(allowedUsersSerialized))
				{
					allowedUsers = serializer.Deserialize<List<UserToRedirect>>(allowedUsersSerialized);
					var users = allowedUsers.Where(x => x.UserType == "SharePointUser" && x.Login == curuserLogin);
					if (users.Any())
					{
						permissionsGranted = true;
					}
					if (!permissionsGranted)
					{
						var groups = allowedUsers.Where(x => x.UserType == "SharePointGroup");
						if (groups != null)
						{
							foreach (UserToRedirect group in groups)
							{
								var spGroup = SPContext.Current.Web.SiteGroups.Cast<SPGroup>().FirstOrDefault(g => String.Equals(g.Name, group.Login, StringComparison.OrdinalIgnoreCase));
								if (spGroup != null)
								{
									if (spGroup.ContainsCurrentUser)
									{
										permissionsGranted = true;
										break;
									}
								}
							}
						}
					}
				}
				if (permissionsGranted || SPContext.Current.Web.CurrentUser.IsSiteAdmin)
				{
					hlAddRedirectRule.Visible = gvSettings.Visible = true;
				}
				else
				{
					hlAddRedirectRule.Visible = gvSettings.Visible = false;
				}
				return;
			}
			hlAddRedirectRule.Visible = false;
			gvSettings.Visible = false;
		}

		/// <summary>
		/// Fills the people picker from the stored list under elevated privileges. ValidateEntity
		/// turns each Login back into a resolved PickerEntity. Afterwards the picker is editable
		/// and the save button visible only for site administrators, which matches the check in
		/// btnPermissionsSave_Click.
		/// </summary>
		private void LoadAllowedUsers()
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite s = new SPSite(SPContext.Current.Site.ID))
				{
					using (var sw = s.OpenWeb())
					{
						string serializedAllowedUsers = null;
						if (sw.Properties.ContainsKey("VUserRedirectAllowedUsers"))
						{
							serializedAllowedUsers = sw.Properties["VUserRedirectAllowedUsers"];
						}
						if (!String.IsNullOrEmpty(serializedAllowedUsers))
						{
							JavaScriptSerializer serializer = new JavaScriptSerializer();
							List<UserToRedirect> allowedUsers = serializer.Deserialize<List<UserToRedirect>>(serializedAllowedUsers);
							ArrayList arr = new ArrayList();
							foreach (UserToRedirect user in allowedUsers)
							{
								PickerEntity arrValue = new PickerEntity();
								arrValue.Key = user.Login;
								arrValue = this.peAllowedUsers.ValidateEntity(arrValue);
								arr.Add(arrValue);
							}
							this.peAllowedUsers.UpdateEntities(arr);
						}
					}
				}
			});
			if (SPContext.Current.Web.CurrentUser != null)
			{
				if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
				{
					this.peAllowedUsers.Enabled = this.btnPermissionsSave.Visible = true;
				}
				else
				{
					this.peAllowedUsers.Enabled = this.btnPermissionsSave.Visible = false;
				}
				return;
			}
			this.peAllowedUsers.Enabled = this.btnPermissionsSave.Visible = false;
		}

		/// <summary>
		/// Binds the grid after turning each row's user JSON into joined display names and
		/// URL-decoding both URLs. Rows are sorted by the ViewState column and direction,
		/// "VSourceUrl ASC" by default. A null table leaves the grid as it was.
		/// </summary>
		private void gvSettings_LoadData()
		{
			System.Data.DataTable dt = Util.GetRedirects();
			if (dt != null)
			{
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				foreach (System.Data.DataRow dr in dt.Rows)
				{
					List<UserToRedirect> usersToRedirect = serializer.Deserialize<List<UserToRedirect>>(dr["VUsersToRedirect"].ToString());
					List<string> strUsers = new List<string>();
					foreach (UserToRedirect user in usersToRedirect)
					{
						strUsers.Add(user.DisplayName);
					}
					dr["VUsersToRedirect"] = String.Join("; ", strUsers.ToArray());
					dr["VSourceUrl"] = HttpUtility.UrlDecode(dr["VSourceUrl"].ToString());
					dr["VDestinationUrl"] = HttpUtility.UrlDecode(dr["VDestinationUrl"].ToString());
					dr.AcceptChanges();
				}
				dt.AcceptChanges();
				System.Data.DataView dv = new System.Data.DataView(dt);
				dv.Sort = sortExpression + " " + sortDirection;
				this.gvSettings.DataSource = dv;
				this.gvSettings.DataBind();
			}
		}
	}
}
