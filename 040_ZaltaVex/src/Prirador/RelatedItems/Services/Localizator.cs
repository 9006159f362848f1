/*
 * Exposes the product's user-facing strings as static properties. Each property passes a fixed key
 * to GetLocalizedString, which resolves it from the PriradorRelatedItems resource file. Nothing is
 * cached, so every read performs a fresh lookup.
 */
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.RelatedItems.Services
{
	internal static class Localizator
	{
		/// <summary>
		/// The key is put in place of {0}. The file named in the prefix must stay the same as
		/// ResourceFile, or the expression and the file argument will disagree.
		/// </summary>
		private const string ResourceFmt = "$Resources:PriradorRelatedItems,{0}";
		private const string ResourceFile = "PriradorRelatedItems";

		private static string GetLocalizedString(string resString)
		{
			// Builds a "$Resources:PriradorRelatedItems,Key" expression and resolves it from the
			// PriradorRelatedItems resource file in the current request's language. Outside a
			// SharePoint request there is no context, so the thread culture's LCID is used instead.
			uint language = (uint)(SPContext.Current != null ? (int)SPContext.Current.Web.Language : CultureInfo.CurrentCulture.LCID);
			// SPUtility resolves the expression for the given language, which is the current web's
			// language or the thread culture's LCID, so one key can give different text on webs in
			// different languages.
			return SPUtility.GetLocalizedString(string.Format(ResourceFmt, resString), ResourceFile, language);
		}

		/// <summary>
		/// Each property holds no state of its own, so the text follows whichever web or culture is
		/// current at the moment it is read.
		/// </summary>
		internal static string License
		{
			get { return GetLocalizedString("License"); }
		}
		internal static string RelatedList
		{
			get { return GetLocalizedString("RelatedList"); }
		}
		internal static string RelatedField
		{
			get { return GetLocalizedString("RelatedField"); }
		}
		internal static string RelatedView
		{
			get { return GetLocalizedString("RelatedView"); }
		}
		internal static string RelatedItemsPerPage
		{
			get { return GetLocalizedString("RelatedItemsPerPage"); }
		}
		internal static string RelatedListSection
		{
			get { return GetLocalizedString("RelatedListSection"); }
		}
		internal static string RelatedItemSection
		{
			get { return GetLocalizedString("RelatedItemSection"); }
		}
		internal static string RelatedItemAllowAdd
		{
			get { return GetLocalizedString("RelatedItemAllowAdd"); }
		}
		internal static string RelatedItemAllowAddDisp
		{
			get { return GetLocalizedString("RelatedItemAllowAddDisp"); }
		}
		internal static string RelatedItemNewLabel
		{
			get { return GetLocalizedString("RelatedItemNewLabel"); }
		}
		internal static string PriradorSectionTitle
		{
			get { return GetLocalizedString("PriradorSectionTitle"); }
		}
		internal static string PriradorSectionDescription
		{
			get { return GetLocalizedString("PriradorSectionDescription"); }
		}
		/// <summary>
		/// LicenseTrialMessage and LicenseExpiredMessage are looked up like every other key, so
		/// each language supplies its own wording.
		/// </summary>
		internal static string LicenseTrialMessage
		{
			get { return GetLocalizedString("LicenseTrialMessage"); }
		}
		internal static string LicenseExpiredMessage
		{
			get { return GetLocalizedString("LicenseExpiredMessage"); }
		}
		internal static string ProductName
		{
			get { return GetLocalizedString("ProductName"); }
		}
		/// <summary>
		/// The LicenseCss value is also drawn from the resource file, so it can differ from one
		/// language to another.
		/// </summary>
		internal static string LicenseCss
		{
			get { return GetLocalizedString("LicenseCss"); }
		}
	}
}
