/*
 * Renders a license-gated file download control in SharePoint: CreateChildControls checks the
 * license and loads the user control, and OnPreRender turns the stored JSON settings into a
 * JSConfig, fills in site details and hands it to that control. The settings live as JSON in the
 * personalized JSConfigSrc; LoadConfig parses it and Save writes it back. When unlicensed, no
 * control or editor part is created and prerender stops early; with no settings, a prompt label
 * replaces the control.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.FileDownloader.Configuration;
using Prirador.SharePoint.FileDownloader.ControlTemplates;
using Prirador.SharePoint.FileDownloader.Model;

namespace Prirador.SharePoint.FileDownloader
{
	[ToolboxItem(false)]
	public class FileDownloadWebPart : WebPart
	{
		private const string _ascxPath = @"/_controltemplates/15/Prirador.SharePoint.FileDownloader/FileDownloadControl.ascx";

		private string _jsConfigSrc;

		private JSConfig _config;

		private FileDownloadControl FileDownloaderControl;

		/// <summary>
		/// Starts true, so the part counts as licensed until CreateChildControls runs the check.
		/// </summary>
		private bool _isLicensed = true;

		public FileDownloadWebPart()
		{
		}

		[WebBrowsable(false), Personalizable(true)]
		public string JSConfigSrc
		{
			get { return _jsConfigSrc; }
			set { _jsConfigSrc = value; }
		}

		public JSConfig Config
		{
			get { return _config; }
			set { _config = value; }
		}

		protected override void CreateChildControls()
		{
			var placeHolder = new PlaceHolder();
			this.Controls.Add(placeHolder);
			VLicense IDProvider = new VLicense();
			// CheckLicense may insert a notice into the placeholder, and it also returns true
			// during a trial, so the control still loads then.
			_isLicensed = IDProvider.CheckLicense(placeHolder);
			if (_isLicensed)
			{
				FileDownloaderControl = this.Page.LoadControl(_ascxPath) as FileDownloadControl;
				this.Controls.Add(FileDownloaderControl);
			}
		}


		public override EditorPartCollection CreateEditorParts()
		{
			if (_isLicensed)
			{
				// Create a collection of custom EditorParts
				var editors = new System.Collections.Generic.List<EditorPart>();

				// Create a new instance of the editor part and 
				// add it to the collection.
				var tp = new EditToolPart.SettingsEditorPart(this.ID + "FileDownloadEditPart", "Prirador Bulk File Download");

				tp.CollapseState = PartChromeState.Normal;
				editors.Add(tp);

				return new EditorPartCollection(editors);
			}

			return new EditorPartCollection();
		}

		protected override void OnPreRender(EventArgs e)
		{
			if (!_isLicensed)
				return;

			// Config is re-parsed from JSConfigSrc on each prerender; an empty JSConfigSrc keeps
			// whatever Config already holds.
			LoadConfig();
			base.OnPreRender(e);

			if (Config != null)
			{
				if (!string.IsNullOrEmpty(Config.SiteUrl))
				{
					using (SPSite site = new SPSite(Config.SiteUrl))
					{
						using (SPWeb web = site.OpenWeb())
						{
							using (var configManager = new Configuration.Configuration(Config.ListId, site, web.ID.ToString()))
							{
								ConfigItem configItem = configManager.Get();
								if (configItem != null)
								{
									Config.IsPreserveFolders = configItem.IsPreserveFolders;
								}
							}

							// An all-zero view ID text is swapped for the list's default view; new
							// Guid throws if ListId is not GUID text.
							if (Config.ViewID.Equals("00000000-0000-0000-0000-000000000000"))
							{
								SPList list = web.Lists[new Guid(Config.ListId)];
								Config.ViewID = list.DefaultView.ID.ToString();
							}

							Config.RelativeUrl = web.ServerRelativeUrl;
						}
					}
				}

				// Without a SiteUrl the parsed settings reach the control unchanged.
				FileDownloaderControl.Config = Config;
			}
			else
			{
				this.Controls.Remove(FileDownloaderControl);
				Label noContent = new Label
				{
					CssClass = "ms-list-emptyText-compact ms-textLarge",
					Text = "Please configure the web part"
				};
				this.Controls.Add(noContent);
			}
		}

		public void LoadConfig()
		{
			if (!string.IsNullOrEmpty(JSConfigSrc))
			{
				Config = JSConfig.FromJson(JSConfigSrc);
			}
		}

		public void Save()
		{
			if (Config != null)
			{
				JSConfigSrc = Config.ToJson();
			}
		}
	}
}
