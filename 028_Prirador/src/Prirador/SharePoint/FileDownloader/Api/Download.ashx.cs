/*
 * HTTP handler that runs a zip download in several steps, selected by the "action" query value.
 * "archive" schedules a package build and returns its id. "isCompleted" polls the package's files
 * on disk, "get" streams the finished zip and then deletes it, and "config" returns the settings.
 * Every request first reads the configuration to build the shared fileHelper on its TempPath, then
 * runs fileHelper.clean with elevated privileges. Only after that does it dispatch, so every
 * branch depends on fileHelper being set in this order.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;
using System;
using System.IO;
using System.Web;
using Prirador.SharePoint.FileDownloader.Archive;
using Prirador.SharePoint.FileDownloader.Helpers;
using Prirador.SharePoint.FileDownloader.HttpHandler;
using Prirador.SharePoint.FileDownloader.Configuration;

namespace Prirador.SharePoint.FileDownloader.Api
{
    public class Download : BaseHttpHandler
    {
        private FileHelper fh;
        /// <summary>
        /// The per-request FileHelper is set in ProcessRequestInternal before any Handle method
        /// runs. Those methods only read it.
        /// </summary>
        private FileHelper fileHelper
        {
            get { return fh; }
            set
            {
                fh = value;
            }
        }
        protected override void ProcessRequestInternal()
        {
            // This read passes an empty list id, unlike HandleArchive, which passes the requested
            // list's id.
            var listId = "";
            ConfigItem config;
            // The configuration object is disposed right after the read. Only the returned
            // ConfigItem and the FileHelper built from its TempPath stay in use.
            using (Configuration.Configuration configuration = new Configuration.Configuration(listId, Site, Web.ID.ToString()))
            {
                config = configuration.GetAsByPass();
                fileHelper = new FileHelper(config.TempPath);
            }

            // Cleanup runs with elevated privileges on every request, whatever the action, before
            // the action's own file checks.
            SPSecurity.RunWithElevatedPrivileges(fileHelper.clean);

            var action = Request.QueryString["action"];
            switch (action)
            {
                case "archive":
                    this.HandleArchive();
                    break;
                case "isCompleted":
                    this.HandleCheck();
                    break;
                case "get":
                    this.HandleGet();
                    break;
                case "config":
                    this.ResponseConfig(config);
                    break;
                default:
                    // A missing or empty action gives just the prefix. Otherwise the action text
                    // is appended with < and > escaped, so the echoed text cannot form HTML tags.
                    var requestAction = "Unknow action: ";
                    if (!string.IsNullOrEmpty(action))
                        requestAction += action.Replace("<", "&lt;").Replace(">", "&gt;");
                    throw new NotImplementedException(requestAction);
            }
        }

        private void HandleCheck()
        {
            var returnCode = this;
            var path = fileHelper.getPath(HttpUtility.UrlDecode(Request.QueryString["path"]));
            // The error file is derived from the package path. When it exists, its text is read
            // and returned as an error, and the file is deleted, so an error is reported only
            // once.
            var errorPath = FileHelper.getErrorFileName(path);

            var finish = false;
            if (FileUtils.getFileExist(errorPath))
            {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // finish is set inside the delegate so the method can return after the error
                    // response instead of also writing a status.
                    finish = true;
                    var error = File.ReadAllText(errorPath);
                    File.Delete(errorPath);
                    returnCode.ResponseError(error);
                });
            }
            if (finish)
                return;

            string file;
            // There are three possible replies. "true" means the finished zip exists. A size
            // rounded to two decimals means only the in-progress file exists, for example 12.3456
            // gives "12.35". "false" means neither file exists.
            if (FileUtils.getFileExist(FileHelper.getFileName(path)))
            {
                file = "true";
            }
            else if (FileUtils.getFileExist(path))
            {
                var size = (Math.Round(FileUtils.getFileSize(path), 2)).ToString();
                file = size;
            }
            else
            {
                file = "false";
            }
            returnCode.ResponseText(file);
        }
        private void HandleGet()
        {
            var path = fileHelper.getPath(HttpUtility.UrlDecode(Request.QueryString["path"]));

            string file = FileHelper.getFileName(path);
            Exception error = null;
            // The zip title is the second non-empty '#'-separated segment of the file path, for
            // example "x#Report#y" gives "Report". Fewer than two segments throw
            // IndexOutOfRangeException before the try block.
            string title = file.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1];
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    try
                    {
                        Response.ContentType = "application/octet-stream";
                        Response.AddHeader("content-disposition", string.Format("attachment; filename=\"{0}.zip\";", title));
                        // TransmitFile sends the file from disk without loading it into memory.
                        // Flush pushes the content out before the finally block deletes the file.
                        Response.TransmitFile(file);
                        Response.Flush();
                    }
                    catch (Exception ex)
                    {
                        // A failure while sending is stored in error instead of escaping the
                        // elevated delegate; the finally block still runs.
                        error = ex;
                    }
                    finally
                    {
                        // Whether or not sending succeeded, the delivered zip is deleted and
                        // deltemp is called with 180.
                        fileHelper.fileDelete(file);
                        fileHelper.deltemp(180);
                    }
                });
            }
            catch (Exception ex)
            {
                error = ex;
                TraceProvider.WriteTrace(ex.ToString());
            }
        }
        private void HandleArchive()
        {
            try
            {
                var listIdString = Request.QueryString["listID"];
                var viewIdString = Request.QueryString["viewId"];
                var archiveName = Request.QueryString["archiveName"];
                var keepFolders = Request.QueryString["keepFolder"];
                var checkout = Request.QueryString["checkout"];
                var fileSizeLimit = Request.QueryString["filesize"];
                var itemIdsString = Request.QueryString["items"];
                var cml = Request.QueryString["caml"];
                var fld = Request.QueryString["fld"];
                // The literal text "null" counts as missing, just like an empty value.
                if (string.IsNullOrEmpty(listIdString) || listIdString == "null")
                    throw new ArgumentNullException("listID");
                if (string.IsNullOrEmpty(itemIdsString) || itemIdsString == "null")
                    throw new ArgumentNullException("items");

                // long.MaxValue means no size limit. Non-numeric text such as "abc" falls back to
                // it. An absent parameter is replaced by config.FileSize below, and "1000" stays
                // 1000.
                long fileSize = long.MaxValue;
                if (!string.IsNullOrEmpty(fileSizeLimit) && !long.TryParse(fileSizeLimit, out fileSize))
                {
                    fileSize = long.MaxValue;
                }

                var spList = this.Web.Lists[new Guid(listIdString)];
                bool preserveFolders;
                bool checkoutFiles;
                // With no usable archiveName, the list title is used. If fld is given, the name
                // becomes the web title, "_", and the folder chain instead. For web "Team Site"
                // and folder chain "Docs/A/B", this gives "Team Site_Docs_A_B", and later
                // "Team_Site_Docs_A_B".
                if (string.IsNullOrEmpty(archiveName) || archiveName == "null")
                {
                    archiveName = ClearForUnicode(spList.Title.Trim());
                    if (!string.IsNullOrEmpty(fld))
                    {

                        var folder = Web.GetFolder(fld);
                        var folderTitle = this.getFolderNameRecursive(folder);
                        folderTitle = ClearForUnicode(Web.Title.Trim()) + "_" + folderTitle;
                        archiveName = ClearForUnicode(folderTitle);
                    }
                }
                else
                {
                    archiveName = ClearForUnicode(archiveName);
                }
                archiveName = archiveName.Trim().Replace(' ', '_');

                using (Configuration.Configuration cfg = new Configuration.Configuration(listIdString, Site, Web.ID.ToString()))
                {
                    var config = cfg.Get();
                    // With no stored configuration, the defaults apply: folders preserved, no
                    // checkout, and FileSize 0 when no filesize parameter was sent.
                    if (config == null) config = new ConfigItem();
                    preserveFolders = config.IsPreserveFolders;
                    checkoutFiles = config.CheckoutFiles;
                    if (string.IsNullOrEmpty(fileSizeLimit))
                        fileSize = config.FileSize;
                }

                bool keepFoldersParameter;
                // keepFolder overrides the configured value only when it parses as a bool.
                // "global", empty or unparsable text keeps the configuration's setting.
                if (!string.IsNullOrEmpty(keepFolders) && keepFolders != "global" && bool.TryParse(keepFolders, out keepFoldersParameter))
                {
                    preserveFolders = keepFoldersParameter;
                }

                var caml = cml;
                // The view's CAML query replaces the caml parameter whenever viewId resolves to a
                // view. Any failure, including a missing or malformed viewId, silently keeps the
                // caml parameter.
                try
                {
                    caml = spList.Views[new Guid(viewIdString)].Query;
                }
                catch { }


                var helper = new PackageHelper(Site.ID, Web.ID, new Guid(listIdString), itemIdsString, caml) { fileHelper = fileHelper, packageName = archiveName, preserveFolderStructure = preserveFolders, maxFileSize = fileSize, checkoutFiles = checkoutFiles };

                // A parsable checkout value overrides the configured CheckoutFiles; anything else
                // leaves the configured value.
                if (!string.IsNullOrEmpty(checkout))
                {
                    bool isCheckoutFiles;
                    if (bool.TryParse(checkout, out isCheckoutFiles))
                    {
                        helper.checkoutFiles = isCheckoutFiles;
                    }
                }

                // The id returned for the current user's scheduled package is written back as
                // plain text.
                var packageId = helper.FindPackScheduled(Web.CurrentUser);

                this.ResponseText(packageId);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception carrying only the message, so the
                // original type and stack trace do not leave this method.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Builds a name from the leaf folder upward, joining names with "_" ancestor-first. Leaf
        /// "B" under "A" under "Docs" gives "Docs_A_B". The walk stops at a folder with an empty
        /// name or at a null parent.
        /// </summary>
        private string getFolderNameRecursive(SPFolder item, string title = "")
        {
            if (string.IsNullOrEmpty(item.Name))
            {
                return title;
            }

            var folderTitle = item.Name.Trim();
            if (!string.IsNullOrEmpty(title))
                folderTitle = folderTitle + "_" + title;


            if (item.ParentFolder != null)
            {
                folderTitle = getFolderNameRecursive(item.ParentFolder, folderTitle);

            }

            return folderTitle.Trim();
        }
        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports and trims the result.
        /// For example, "Q1/Q2: Plan" becomes "Q1Q2 Plan" on Windows.
        /// </summary>
        private static string ClearForUnicode(string text)
        {

            var invalids = Path.GetInvalidFileNameChars();
            foreach (var invalid in invalids)
            {
                text = text.Replace(invalid.ToString(), "");
            }
            return text.Trim();
        }
        /// <summary>
        /// Serializes the configuration read at the start of the request, including its TempPath.
        /// </summary>
        private void ResponseConfig(ConfigItem config)
        {
            this.ResponseJson(config.ToJson());
        }

    }
}
