/*
 * Streams a zip archive of the files behind the list items named in the query string. OnLoad
 * checks the license and otherwise calls ExportFilesForSelectedItems. That method resolves the web
 * and list, sets the zip content type and attachment name, and builds the archive. Each selected
 * item adds either its whole folder tree, recursively, or its single file. The recursive helpers
 * end the response as soon as the client disconnects. Response.End at the close keeps page markup
 * from following the archive bytes.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Prirador.Helpers;
namespace Prirador.SharePoint.FileDownloader
{
	/// <summary>
	/// The layout page to export the files of selected list items as a zip archive.
	/// 
	/// This layout page is called with the query string parameters:
	///     Source: the url of the SPWeb that contains the list
	///     list: the guid of the list or document library
	///     items: a comma separated list of ids of items to export
	///     
	/// When the temporary folder can be written to, the archive is first built in a
	/// temporary file which is then sent in chunks; otherwise the archive is written
	/// directly to the response stream.
	/// </summary>
	public class Downloader : LayoutsPageBase
	{
		#region Constructors

		#endregion

		#region Override Properties

		/// <summary>
		/// Returning true lets LayoutsPageBase serve this page without requiring the user to sign
		/// in.
		/// </summary>
		protected override bool AllowAnonymousAccess
		{
			get
			{
				return true;
			}
		}

		#endregion

		#region Override Methods

		#endregion

		#region Event Handlers

		protected string SourceSiteUrl
		{
			get
			{
				return Page.Request.QueryString["Source"];
			}
		}

		/// <summary>
		/// Request's indexer looks at the query string first, then form fields, cookies and server
		/// variables. A missing value gives Guid.Empty, and a malformed one throws FormatException.
		/// </summary>
		protected Guid SourceListId
		{
			get
			{
				string sourceList = Request["list"];
				if (!string.IsNullOrEmpty(sourceList))
				{
					return new Guid(sourceList);
				}
				else
				{
					return Guid.Empty;
				}
			}
		}

		/// <summary>
		/// Re-parses the query string on every access; AddListItemFilesToZip reads it once per
		/// export.
		/// </summary>
		protected List<int> SelectedItems
		{
			get
			{
				string items = Page.Request.QueryString["items"];
                return SharePointUtilities.ParseIdList(items);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// When the check fails, Response.Redirect ends the response, so the export below is
			// never reached.
			bool licenseValid = LicensePartBase.RenderLicenseMessage(new LicensePartBase(), null, false);
			if (!licenseValid)
			{
				Response.Redirect("~/_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?" + Request.QueryString);
			}
			
			ExportFilesForSelectedItems();
		}

		void ExportFilesForSelectedItems()
		{
			Response.Clear();

			using (SPSite site = new SPSite(SourceSiteUrl))
			{
				using (SPWeb web = site.OpenWeb())
				{
					SPList list = web.Lists[SourceListId];
					Response.ContentType = "application/zip";
					string zipName = list.Title;
					string attachmentNameUnicode = zipName + ".zip";
					// For IE the file name is URL-encoded and "+" (UrlEncode's form of a space) is
					// replaced with "%20", so "My Files.zip" becomes "My%20Files.zip". Other
					// browsers receive the list title unencoded.
					if (Request.Browser.Browser == "IE")
					{

						attachmentNameUnicode = Server.UrlEncode(attachmentNameUnicode);
						if (attachmentNameUnicode != null) attachmentNameUnicode = attachmentNameUnicode.Replace("+", "%20");

					}
					Response.AddHeader("Content-Disposition", "attachment; filename=\"" + attachmentNameUnicode + "\";");

					if (TempDownloadFile.CanWriteTempFolder())
                    {
                        // A new GUID per request gives each export its own temporary file name.
                        var tempFile = TempDownloadFile.BuildTempFilePath(Guid.NewGuid());
                        using (var outputStream = File.Open(tempFile, FileMode.Create))
                        {
                            using (ZipOutputStream zipOutput = new ZipOutputStream(outputStream))
                            {
                                // Level 9 is SharpZipLib's strongest compression.
                                zipOutput.SetLevel(9);
                                AddListItemFilesToZip(list, zipOutput);
                                // Finish writes the zip central directory, without which the
                                // archive cannot be opened.
                                zipOutput.Finish();
                                zipOutput.Close();
                            }
                        }

						// The zip streams are closed before sending, so the file is complete. A
						// failed delete is ignored and the file stays in the temporary folder.
						SendLockedFile(tempFile);
						try
						{
							File.Delete(tempFile);
						}
						catch
						{
						}
                    }
                    else
                    {

                        using (ZipOutputStream zipOutput = new ZipOutputStream(Response.OutputStream))
                        {
                            zipOutput.SetLevel(9);
                            AddListItemFilesToZip(list, zipOutput);
                            zipOutput.Finish();
                            zipOutput.Close();
                        }
                        
                    }
				}
			}

			Response.End();
		}

		/// <summary>
		/// Copies the file to the response in 64 KB chunks, flushing after each so the client
		/// receives data as it goes. If the client disconnects, size is forced to -1 to leave the
		/// loop early. FileShare.Read lets other readers open the file meanwhile.
		/// </summary>
		void SendLockedFile(string file)
		{
			byte[] buffer = new byte[65536]; // Read in 64k chunks.
			int bytesRead;
			Stream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				long size = fs.Length;
				while (size > 0)
				{
					if (this.Response.IsClientConnected)
					{
						bytesRead = fs.Read(buffer, 0, 0x10000);
						Response.OutputStream.Write(buffer, 0, bytesRead);
						Response.Flush();
						size -= bytesRead;
					}
					else
					{
						size = -1;
					}
				}
			}
			finally
			{
				((IDisposable)fs).Dispose();
			}

		}

		/// <summary>
		/// An item with a folder contributes its whole folder tree, and an item with a file
		/// contributes that file. An item with neither adds nothing. An id not present in the list
		/// makes GetItemById throw.
		/// </summary>
		void AddListItemFilesToZip(SPList list, ZipOutputStream outputStream)
		{
			foreach (int itemId in this.SelectedItems)
			{
				SPListItem currentListItem = list.GetItemById(itemId);
                if (currentListItem.Folder != null)
                {
                    AddFolderContent(currentListItem.Folder, null, outputStream);
                }
                else if (currentListItem.File != null)
                {
                    AddFileContent(currentListItem.File, null, outputStream);
                }	
			}
		}

        /// <summary>
        /// The entry name is the parent path plus the folder name plus "/", for example p "A/" and
        /// folder "B" give "A/B/". The trailing slash marks a directory entry. Subfolders named
        /// "_w" and "_t" are skipped, along with their content.
        /// </summary>
        void AddFolderContent(SPFolder folder, string p, ZipOutputStream zipOutput)
        {
            if (!this.Response.IsClientConnected)
                this.Response.End();
            string folderUrl = (p ?? "") + folder.Name + "/";
            ZipEntry entry = new ZipEntry(folderUrl);
            entry.IsUnicodeText = true;
            entry.DateTime = DateTime.Now;
            zipOutput.PutNextEntry(entry);
            foreach (SPFolder f in folder.SubFolders)
            {
                if (!f.Name.Equals("_w") && !f.Name.Equals("_t"))
                    this.AddFolderContent(f, folderUrl, zipOutput);
            }
            foreach (SPFile f in folder.Files)
            {
                this.AddFileContent(f, folderUrl, zipOutput);
            }
        }

		/// <summary>
		/// The entry size is taken from SPFile.Length before any bytes are written. The copy loop's
		/// final pass writes zero bytes, which adds nothing to the entry.
		/// </summary>
		void AddFileContent(SPFile file, string folderUrl, ZipOutputStream zipOutput)
		{
			if (!this.Response.IsClientConnected)
				this.Response.End();
			if (file == null)
			{
				return;
			}
			
			byte[] buffer = new byte[4096];
			
			string fullName = folderUrl + file.Name;
			ZipEntry zipEntry = new ZipEntry(fullName);
			zipEntry.Size = file.Length;
			zipEntry.DateTime = DateTime.Now;
			zipEntry.IsUnicodeText = true;
			zipOutput.PutNextEntry(zipEntry);
			
			int bytesRead;
			using (Stream input = file.OpenBinaryStream())
			{
				do
				{
					bytesRead = input.Read(buffer, 0, buffer.Length);
					zipOutput.Write(buffer, 0, bytesRead);
				} while (bytesRead > 0);
			}
		}
		#endregion
    }
}
