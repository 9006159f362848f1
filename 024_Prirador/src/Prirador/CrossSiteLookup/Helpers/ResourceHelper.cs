/*
 * Resolves text from the Prirador.SharePoint.CrossSiteLookup resources in the current web's
 * language, or in the thread culture outside a SharePoint request.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

namespace Prirador.CrossSiteLookup.Helpers
{
	public static class ResourceHelper
	{
		public static uint CurrentUICulture()
		{
			uint lcid = (uint)(SPContext.Current != null ? (int)SPContext.Current.Web.Language : CultureInfo.CurrentCulture.LCID);
			return lcid;
		}
		/// <summary>
		/// Resolves resString from the Prirador.SharePoint.CrossSiteLookup resources for that LCID.
		/// </summary>
		public static string GetLocalizedString(string resString)
		{
			uint resLCID = CurrentUICulture();
			// A key "Title" becomes "$Resources:Prirador.SharePoint.CrossSiteLookup,Title" before
			// the lookup.
			string ret = SPUtility.GetLocalizedString(
				string.Format("$Resources:Prirador.SharePoint.CrossSiteLookup,{0}", resString), "Prirador.SharePoint.CrossSiteLookup", resLCID);
			return ret;
		}
	}
}
