/*
 * Builds layouts URLs and handles people: it splits person-field values into logins, ensures users
 * under the site's system account, and turns a user's stored login into a plain claim value or
 * Windows identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;

namespace Prirador.RelatedItems.Services
{
	internal static class Utils
	{
		internal static string ImageFolder
		{
			get { return LayoutsFolder + "images/"; }
		}

		internal static string LayoutsFolder
		{
			get
			{
				// The folder comes from the context compatibility level: a level of 15 gives
				// "/_layouts/15/", and ImageFolder then gives "/_layouts/15/images/".
				return String.Format("/_layouts/{0}/", SPUtility.ContextCompatibilityLevel);
			}
		}

		/// <summary>
		/// Written from its callers (defined nowhere): the logins a person field's value names, "login;login"
		/// or "id;#login;#id;#login" (the ids left out); each is ensured by the caller.
		/// </summary>
		internal static IEnumerable<string> GetUsersData(SPFieldUser field, string value)
		{
			// For "5;#alpha;#7;#beta", splitting on ";#" and ";" gives 5, alpha, 7 and beta. The
			// all-digit ids are dropped, leaving alpha and beta. A login made only of digits would
			// be dropped as well. A null value gives an empty sequence.
			return (value ?? string.Empty).Split(new[] { ";#", ";" }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => u.Length > 0 && !u.All(char.IsDigit));
		}

		/// <summary>
		/// The user is ensured through RunWithSystemAccountPrivileges, so the caller needs no
		/// rights of its own to add users. Any failure, including EnsureUser throwing, returns null
		/// instead of an exception.
		/// </summary>
		internal static SPPrincipal EnsurePeople(SPWeb web, string peopleName)
		{
			try
			{
				SPUser spuser = null;
				RunWithSystemAccountPrivileges(web, delegateWeb =>
				{
					delegateWeb.AllowUnsafeUpdates = true;
					spuser = delegateWeb.EnsureUser(peopleName);
					delegateWeb.AllowUnsafeUpdates = false;
				});
				return spuser;
			}
			catch
			{
				return null; 
			}
		}

		/// <summary>
		/// The user is ensured in the current web first. An encoded claim login returns the claim
		/// value, or the Windows identifier for Windows issuers. A plain login is returned as
		/// stored. A null or empty name, or one that cannot be ensured, comes back unchanged.
		/// </summary>
		internal static string GetDecodeUserName(string userName)
		{
			if (!string.IsNullOrEmpty(userName))
			{
				Console.WriteLine(SPClaimProviderManager.IsEncodedClaim(userName));
				var user = EnsurePeople(SPContext.Current.Web, userName);
				if (user != null)
				{
					var loginName = user.LoginName;
					if (SPClaimProviderManager.IsEncodedClaim(loginName))
					{
						var claim = SPClaimProviderManager.Local.DecodeClaim(loginName);
						switch (SPOriginalIssuers.GetIssuerType(claim.OriginalIssuer))
						{
							case SPOriginalIssuerType.Unknown:
							case SPOriginalIssuerType.ClaimProvider:
							case SPOriginalIssuerType.Forms:
							case SPOriginalIssuerType.SecurityTokenService:
							case SPOriginalIssuerType.TrustedProvider:
								userName = claim.Value;
								break;

							case SPOriginalIssuerType.Windows:
								userName = SPClaimProviderManager.Local.ConvertClaimToIdentifier(loginName);
								break;
						}
					}
					else
						userName = user.LoginName;
				}
			}
			return userName;
		}

		/// <summary>
		/// Inside elevated code, a new SPSite is opened by URL with the system account's token, so
		/// the action receives a web bound to that account rather than the caller's web. Unsafe
		/// updates are enabled while the action runs, and both the site and the web are disposed
		/// afterward, even if the action throws.
		/// </summary>
		internal static void RunWithSystemAccountPrivileges(SPWeb web, Action<SPWeb> action)
		{
			SPSecurity.RunWithElevatedPrivileges(() =>
			{
				using (var site = new SPSite(web.Url, web.Site.SystemAccount.UserToken))
				using (var webelevated = site.OpenWeb())
				{
					webelevated.AllowUnsafeUpdates = true;
					action.Invoke(webelevated);
					webelevated.AllowUnsafeUpdates = false;
				}
			});
		}
	}
}
