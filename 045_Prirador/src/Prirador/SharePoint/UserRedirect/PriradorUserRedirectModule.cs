/*
 * Redirects users to other pages after request state is released, according to rules returned by
 * Util.GetRedirects. Each rule row is checked in turn: the request URL must match its source, it
 * must be enabled, the current time must fall in its window, and it must not lead back to the page
 * the user just came from. The current user must also match the row's JSON user list, by login, by
 * the anonymous marker, or by SharePoint group membership checked with elevated rights. The first
 * row that passes sets a cookie with the current URL and redirects. Any exception is traced and
 * the request goes on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SharePoint.Administration;
using System.Collections;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using System.Web;

namespace Prirador.SharePoint.UserRedirect
{
	public class PriradorUserRedirectModule:IHttpModule
	{
		public void Dispose()
		{
		}

		public void Init(HttpApplication context)
		{
			// OnLogRequest has an empty body, so all redirect work happens in the
			// PostReleaseRequestState handler.
			context.LogRequest += OnLogRequest;
			context.PostReleaseRequestState += OnLogPreRequest;
		}

		void OnLogPreRequest(object source, EventArgs e)
		{
			try
			{
				var context = HttpContext.Current;
				var requestUrl = context.Request.Url.ToString();
				// Requests to owssvr.dll are passed through untouched.
				if(requestUrl.ToLower().Contains("owssvr.dll"))
					return;
				var spContext = SPContext.Current;
				var spUser = SPContext.Current.Web.CurrentUser;
				// A null table means there are no rules, and the request passes through.
				var dataTable = Util.GetRedirects();
				if(dataTable != null)
				{
					var serializer = new JavaScriptSerializer();
					string urlToRedirect = null;
					var redirectedFromCookie = context.Request.Cookies["PriradorRedirectedFrom"];
					// The cookie is read once and then expired at once, so it only affects the
					// request that directly follows a redirect.
					var redirectedFrom = redirectedFromCookie != null ? HttpUtility.UrlDecode(redirectedFromCookie.Value) : null;
					if(redirectedFromCookie != null)
						context.Response.Cookies.Set(new HttpCookie("PriradorRedirectedFrom") { Expires = DateTime.Now.AddDays(-1) });
					foreach(DataRow row in dataTable.Rows)
					{
						// A row matches if the request URL ends with the decoded source, or if the
						// URL-encoded request ends with the stored source as it is. For example, a
						// source of "%2fpages%2fa.aspx" decodes to "/pages/a.aspx", which matches
						// ".../pages/a.aspx".
						if(!(requestUrl.EndsWith(
							HttpUtility.UrlDecode(row["VSourceUrl"].ToString()),
							StringComparison.InvariantCultureIgnoreCase) ||
							 HttpUtility.UrlEncode(requestUrl).EndsWith(
							row["VSourceUrl"].ToString(),StringComparison.InvariantCultureIgnoreCase)))
							continue;
						// Only the text "1" enables a row.
						if(row["VRedirectEnabled"].ToString() != "1")
							continue;
						// An empty start or end keeps MinValue or MaxValue, so a missing bound
						// does not limit the window. Both bounds are inclusive.
						var redirStart = DateTime.MinValue;
						var redirEnd = DateTime.MaxValue;
						if(row["VRedirectStart"] != null && !string.IsNullOrEmpty(row["VRedirectStart"].ToString()))
						{
							redirStart = (DateTime)row["VRedirectStart"];
						}
						if(row["VRedirectEnd"] != null && !string.IsNullOrEmpty(row["VRedirectEnd"].ToString()))
						{
							redirEnd = (DateTime)row["VRedirectEnd"];
						}
						if(DateTime.Now < redirStart || DateTime.Now > redirEnd)
							continue;
						// Skips a row whose destination (full or relative, as the source) the page this
						// request was redirected from ends with, so two rows pointing at each other do not loop.
						if(!string.IsNullOrEmpty(redirectedFrom) &&
							redirectedFrom.EndsWith(HttpUtility.UrlDecode(row["VDestinationUrl"].ToString()), StringComparison.InvariantCultureIgnoreCase))
						{


							TraceHelper.TraceMessage(string.Format("PriradorUserRedirect. Cyclic redirect detected form '{0}' to '{1}' and vice versa.",requestUrl,HttpUtility.UrlDecode(row["VDestinationUrl"].ToString())));

							continue;
						}

							
						// VUsersToRedirect holds a JSON array of UserToRedirect objects.
						var usersToRedirectList =serializer.Deserialize<List<UserToRedirect>>(row["VUsersToRedirect"].ToString());
						// With no current user, only an entry whose Login is "VAnonymousUser"
						// matches, and group checks are skipped.
						if(spUser==null)
						{
							if(!usersToRedirectList.Where(osEl => osEl.Login == "VAnonymousUser").Any())
								continue;
							urlToRedirect = HttpUtility.UrlDecode(row["VDestinationUrl"].ToString());
							break;
						}
						// Only the text after the last "|" is compared, so a prefixed login and a
						// plain one match: "a|b|user" and "user" are both compared as "user".
						var lastVar = spUser.LoginName.Split(new[]{"|"},StringSplitOptions.RemoveEmptyEntries).Last();

						var redUserAndGr = usersToRedirectList.Where(osEl =>
						    osEl.Login.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries).Last() == lastVar);

						bool redirectRequired;
						if(redUserAndGr.Any())
						{
							urlToRedirect = HttpUtility.UrlDecode(row["VDestinationUrl"].ToString());
							redirectRequired = true;
						}
						else
						{
							redirectRequired = false;
						}

						if(!redirectRequired)
						{
							// For the group check, the site and web are opened by ID inside the
							// elevated delegate. Each SharePointGroup entry is looked up by name,
							// ignoring case, and membership is tested by user ID. The delegate
							// writes the captured redirectRequired.
							SPSecurity.CodeToRunElevated codeToElevate = null;
							IEnumerable<UserToRedirect> itUserToRed = usersToRedirectList.Where(osEl => osEl.UserType == "SharePointGroup");
							if(itUserToRed != null)
							{
								if(codeToElevate == null)
								{
									codeToElevate = delegate
									{

										using (var spSite = new SPSite(spContext.Site.ID))
										using (var spSubWeb = spSite.OpenWeb(spContext.Web.ID))
											redirectRequired = itUserToRed.Any(osEl => { var spGroup = spSubWeb.SiteGroups.Cast<SPGroup>().FirstOrDefault(g => String.Equals(g.Name, osEl.Login, StringComparison.OrdinalIgnoreCase));
												return spGroup != null && FindUserInGroupById(spGroup, spUser.ID); });
									};
								}
								// The delegate runs before this call returns, so redirectRequired
								// is already set on the next line.
								SPSecurity.RunWithElevatedPrivileges(codeToElevate);
							}
						}
						if(!redirectRequired)
							continue;
						{
							// The first row that matches wins, and break skips the rest.
							urlToRedirect = HttpUtility.UrlDecode(row["VDestinationUrl"].ToString());
							redirectRequired = true;
							break;
						}

					}
					// The encoded request URL stored here comes back on the next request as
					// redirectedFrom, where it is used for loop detection. Passing true ends the
					// response at this point.
					if(urlToRedirect != null)
					{
						context.Response.Cookies.Set(new HttpCookie("PriradorRedirectedFrom", HttpUtility.UrlEncode(requestUrl)));

						context.Response.Redirect(urlToRedirect,true);
					}
				}
			}
			catch(Exception ex)
			{
				// The exception is swallowed, so a failure leaves the request without a redirect.
				TraceHelper.TraceMessage("VUR: module exception - " + ex.ToString());

			}
		}

		/// <summary>
		/// GetByID throws when the user is not in the group, and the catch turns that into false.
		/// </summary>
		bool FindUserInGroupById(SPGroup grGroup,int id)
		{
			try
			{
				var spUser = grGroup.Users.GetByID(id);
				return spUser != null;
			}
			catch
			{
				return false;
			}
		}

		public  void OnLogRequest (Object source, EventArgs e)
		{
		}
	}
}
