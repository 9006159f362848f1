/*
 * Holds per-user data source settings for the bulk web parts: site URL, list, view and folder IDs,
 * and a redirect URL, all kept as strings. They are hidden from the browsable property grid and
 * persisted through personalization. Derived parts read them when building their UI. Every getter
 * returns an empty string instead of null, except SourceSiteUrl, which falls back to the current
 * web's URL.
 */
using System.Web;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;

using System.Web.Configuration;
using System.Web.Security;

namespace Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts
{
	public class BulkBaseWebPart : LicensePartBase
	{
		private string _libFolder = string.Empty;
		private string _siteName;
		private string _librarySource;
		private string _listViewSource;
		private string _redirectUrl;

		/// <summary>
		/// Personal storage lets each user's personalization keep its own value.
		/// </summary>
		[Personalizable(true), WebPartStorage(Storage.Personal)]
		[WebBrowsable(false)]
		public string SourceFolderId
		{
			get
			{
				if (!string.IsNullOrEmpty(this._libFolder))
				{
					return this._libFolder;
				}
				return string.Empty;
			}
			set
			{
				this._libFolder = value;
			}
		}

		[WebBrowsable(false)]
		[WebPartStorage(Storage.Personal), Personalizable(true)]
		public string SourceSiteUrl
		{
			get
			{
				// A null or empty value is replaced by SPContext.Current.Web.Url and cached in the
				// field, so this needs a SharePoint request context on first read.
				if (string.IsNullOrEmpty(this._siteName))
				{
					this._siteName = SPContext.Current.Web.Url;
				}
				return this._siteName;
			}
			set
			{
				this._siteName = value;
			}
		}

		[WebPartStorage(Storage.Personal)]
		[WebBrowsable(false)]
		[Personalizable(true)]
		public string SourceListId
		{
			get
			{
				if (!string.IsNullOrEmpty(this._librarySource))
				{
					return this._librarySource;
				}
				return string.Empty;
			}
			set
			{
				this._librarySource = value;
			}
		}

		[Personalizable(true), WebPartStorage(Storage.Personal)]
		[WebBrowsable(false)]
		public string SourceViewId
		{
			get
			{
				if (!string.IsNullOrEmpty(this._listViewSource))
				{
					return this._listViewSource;
				}
				return string.Empty;
			}
			set
			{
				this._listViewSource = value;
			}
		}

		[WebPartStorage(Storage.Personal), Personalizable(true)]
		[WebBrowsable(false)]
		public string RedirectUrl
		{
			get
			{
				if (!string.IsNullOrEmpty(this._redirectUrl))
				{
					return this._redirectUrl;
				}
				return string.Empty;
			}
			set
			{
				this._redirectUrl = value;
			}
		}

		/// <summary>
		/// Derived parts override this to let the data source editor part show more than document
		/// libraries.
		/// </summary>
		public virtual bool ShowOnlyLibrariesInEditToolPart
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// An empty hook; derived parts override it to build their controls.
		/// </summary>
		internal virtual void GenerateWebPartUI()
		{

		}
	}
}
