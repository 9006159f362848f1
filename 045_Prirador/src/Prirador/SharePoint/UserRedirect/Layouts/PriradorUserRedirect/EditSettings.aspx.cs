/*
 * Form page that creates or edits one redirect rule: source URL, users or groups to redirect, an
 * optional anonymous-user flag, destination URL, optional start and end dates and an enabled flag.
 * With a positive VRuleId in the request, the first load fills the form from Util.GetRedirectById.
 * Saving serializes the chosen principals to JSON, hands everything to Util.SaveRedirect and then
 * returns to URSettings.aspx. The form is shown only to site administrators and to users granted
 * by the allowed list in the web's property bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web;
using System.Collections;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.UserRedirect.Layouts.PriradorUserRedirect
{
	public class EditSettings : LayoutsPageBase
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl divLicCont;
		protected System.Web.UI.HtmlControls.HtmlTable tblForm;
		protected System.Web.UI.WebControls.Literal ltSourceUrl;
		protected System.Web.UI.WebControls.TextBox tbSourceUrl;
		protected System.Web.UI.WebControls.RequiredFieldValidator rfvSourceUrl;
		protected System.Web.UI.WebControls.Literal ltUsersToRedirect;
		protected Microsoft.SharePoint.WebControls.PeopleEditor peUsersToRedirect;
		protected System.Web.UI.WebControls.CheckBox cbAnonymousUser;
		protected System.Web.UI.WebControls.Literal ltDestinationUrl;
		protected System.Web.UI.WebControls.TextBox tbDestinationUrl;
		protected System.Web.UI.WebControls.RequiredFieldValidator rfvDestinationUrl;
		protected System.Web.UI.WebControls.Literal ltRedirectStartDate;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtRedirectStartDate;
		protected System.Web.UI.WebControls.Literal ltRedirectEndDate;
		protected Microsoft.SharePoint.WebControls.DateTimeControl dtRedirectEndDate;
		protected System.Web.UI.WebControls.CheckBox cbRedirectEnabled;
		protected System.Web.UI.WebControls.Button btnSave;
		protected System.Web.UI.WebControls.Button btnCancel;

		/// <summary>
		/// VRuleId is read from the request. The rule id is -1 when the parameter is absent, and
		/// int.Parse throws on text that is not an integer. Only a positive value makes Page_Load
		/// load a rule.
		/// </summary>
		protected int RuleId
		{
			get
			{
				if (Request["VRuleId"] != null)
				{
					return int.Parse(Request["VRuleId"]);
				}
				return -1;
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			this.btnCancel.Click += btnCancel_Click;
			this.btnSave.Click += btnSave_Click;
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			// Both URLs are required, and at least one resolved principal unless the anonymous box
			// is ticked. If either check fails, the click returns without saving and without
			// leaving the page.
			if (String.IsNullOrEmpty(tbSourceUrl.Text) || String.IsNullOrEmpty(tbDestinationUrl.Text))
			{
				return;
			}
			if (peUsersToRedirect.ResolvedEntities == null || peUsersToRedirect.ResolvedEntities.Count < 1)
			{
				if (!cbAnonymousUser.Checked)
				{
					return;
				}
			}
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			List<UserToRedirect> usersToRedirect = new List<UserToRedirect>();
			UserToRedirect userToRedirect;
			// Each entity is stored with its key as Login, its DisplayText and its PrincipalType,
			// which is the shape URSettings decodes for display and permission checks.
			foreach (PickerEntity entity in peUsersToRedirect.ResolvedEntities)
			{
				userToRedirect = new UserToRedirect();
				if (entity.EntityData["PrincipalType"] != null)
				{
					userToRedirect.UserType = (string) entity.EntityData["PrincipalType"];
				}
				userToRedirect.Login = entity.Key;
				userToRedirect.DisplayName = entity.DisplayText;
				usersToRedirect.Add(userToRedirect);
			}
			// Anonymous visitors are stored as a pseudo-user whose Login is VAnonymousUser.
			// SetRuleToUpdate recognises that login and ticks the box instead of putting it in the
			// picker.
			if (cbAnonymousUser.Checked)
			{
				UserToRedirect anonymUser = new UserToRedirect();
				anonymUser.UserType = "User";
				anonymUser.Login = "VAnonymousUser";
				anonymUser.DisplayName = "Anonymous User";
				usersToRedirect.Add(anonymUser);
			};
			// Both URLs are trimmed. A date stays null when its control is empty, so an open start
			// or end is passed to SaveRedirect as null.
			string sourceUrl = tbSourceUrl.Text.Trim();
			string userToRedirectJson = serializer.Serialize(usersToRedirect);
			string destUrl = tbDestinationUrl.Text.Trim();
			DateTime? startDate = null;
			if (!dtRedirectStartDate.IsDateEmpty)
			{
				startDate = dtRedirectStartDate.SelectedDate;
			};
			DateTime? endDate = null;
			if (!dtRedirectEndDate.IsDateEmpty)
			{
				endDate = dtRedirectEndDate.SelectedDate;
			};
			Util.SaveRedirect(sourceUrl, userToRedirectJson, destUrl, startDate, endDate, cbRedirectEnabled.Checked);
			Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/PriradorUserRedirect/URSettings.aspx", true);
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/PriradorUserRedirect/URSettings.aspx");
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			VLicense license = new VLicense();
			if (!license.CheckLicense(this, true))
			{
				this.tblForm.Visible = false;
			}
			// The rule is loaded only on the first request, so values the user changed are not
			// overwritten on postback.
			if (RuleId > 0 && !IsPostBack)
			{
				SetRuleToUpdate();
			};
			// Same permission rule as URSettings.SetUIcontrols. A SharePointUser entry needs an
			// exact login match, a SharePointGroup entry needs a site group with that name,
			// ignoring case, that contains the current user, and site administrators are always
			// allowed.
			if (!IsPostBack)
			{
				if (SPContext.Current.Web.CurrentUser != null)
				{
					string curuserLogin = SPContext.Current.Web.CurrentUser.LoginName;
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					string allowedUsersSerialized = null;
					List<UserToRedirect> allowedUsers = null;
					bool permissionsGranted = false;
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
						tblForm.Visible = true;
					}
					else
					{
						tblForm.Visible = false;
					}
					return;
				}
				tblForm.Visible = false;
			}
		}

		private void SetRuleToUpdate()
		{
			System.Data.DataTable dt = Util.GetRedirectById(RuleId);
			if (dt != null && dt.Rows.Count > 0)
			{
				System.Data.DataRow dr = dt.Rows[0];
				// The picker is cleared before UpdateEntities, so it shows only this rule's
				// principals.
				peUsersToRedirect.Entities.Clear();
				if (dr["VSourceUrl"] != null)
				{
					tbSourceUrl.Text = HttpUtility.UrlDecode(dr["VSourceUrl"].ToString());
				}
				if (dr["VUsersToRedirect"] != null)
				{					
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					List<UserToRedirect> usersToRedirect = serializer.Deserialize<List<UserToRedirect>>(dr["VUsersToRedirect"].ToString());
					ArrayList arr = new ArrayList();
					foreach (UserToRedirect user in usersToRedirect)
					{
						if (user.Login == "VAnonymousUser")
						{
							cbAnonymousUser.Checked = true;
						}
						else
						{
							PickerEntity arrValue = new PickerEntity();
							arrValue.Key = user.Login;
							arrValue = this.peUsersToRedirect.ValidateEntity(arrValue);
							arr.Add(arrValue);
						}
					};
					this.peUsersToRedirect.UpdateEntities(arr);
				}
				if (dr["VDestinationUrl"] != null)
				{
					tbDestinationUrl.Text = HttpUtility.UrlDecode(dr["VDestinationUrl"].ToString());
				}
				// A database null comes back as DBNull, which is not null but prints as an empty
				// string, so the string test is what skips a missing date. A present value is cast
				// straight to DateTime.
				if (dr["VRedirectStart"] != null && !String.IsNullOrEmpty(dr["VRedirectStart"].ToString()))
				{
					dtRedirectStartDate.SelectedDate = (DateTime)dr["VRedirectStart"];
				}
				if (dr["VRedirectEnd"] != null && !String.IsNullOrEmpty(dr["VRedirectEnd"].ToString()))
				{
					dtRedirectEndDate.SelectedDate = (DateTime)dr["VRedirectEnd"];
				}
				if (dr["VRedirectEnabled"] != null)
				{
					// The box is ticked only when the value's text is exactly "1".
					cbRedirectEnabled.Checked = dr["VRedirectEnabled"].ToString() == "1" ? true : false;
				}
			}
		}
	}
}
