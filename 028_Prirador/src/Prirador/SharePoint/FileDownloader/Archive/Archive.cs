using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader.Archive
{
    /// <summary>
    /// The archive engine's temp folder (defined nowhere; written from Download.ashx): a package being made is the file
    /// "&lt;id&gt;", a made one "&lt;id&gt;#&lt;name&gt;#.zip", a failed one has "&lt;id&gt;.error" holding the message.
    /// </summary>
    public class FileHelper
    {
        private readonly string tempPath;

        public FileHelper(string tempPath)
        {
            this.tempPath = string.IsNullOrEmpty(tempPath) ? Path.Combine(Path.GetTempPath(), "Prirador.FileDownloader") : tempPath;
        }

        /// <summary>Makes the temp folder (run elevated).</summary>
        public void clean() { Directory.CreateDirectory(tempPath); }

        /// <summary>The package's path in the temp folder (only its file name is taken from the request).</summary>
        public string getPath(string packageId) { return Path.Combine(tempPath, Path.GetFileName(packageId ?? string.Empty)); }

        public static string getErrorFileName(string path) { return path + ".error"; }

        /// <summary>The made package of this path, or a name that does not exist yet.</summary>
        public static string getFileName(string path)
        {
            var folder = Path.GetDirectoryName(path);
            var made = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + "#*").FirstOrDefault() : null;
            return made ?? path + "#package#.zip";
        }

        public void fileDelete(string file) { if (File.Exists(file)) File.Delete(file); }

        /// <summary>Deletes the temp folder's files older than these minutes.</summary>
        public void deltemp(int minutes)
        {
            foreach (var file in Directory.GetFiles(tempPath).Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMinutes(-minutes)))
                File.Delete(file);
        }
    }

    public static class FileUtils
    {
        public static bool getFileExist(string path) { return File.Exists(path); }
        /// <summary>The size in megabytes.</summary>
        public static double getFileSize(string path) { return new FileInfo(path).Length / 1048576.0; }
    }

    /// <summary>
    /// Packs the list's chosen items (ids separated by commas) into a ZIP: files, and the files of folders (with their
    /// folder path when preserveFolderStructure); files over maxFileSize bytes are left out. Defined nowhere; written from
    /// Download.ashx. The caml query is kept for the caller; the items are chosen by id.
    /// </summary>
    public class PackageHelper
    {
        private readonly Guid siteId, webId, listId;
        private readonly string itemIds;
        private readonly string caml;

        public PackageHelper(Guid siteId, Guid webId, Guid listId, string itemIds, string caml)
        {
            this.siteId = siteId;
            this.webId = webId;
            this.listId = listId;
            this.itemIds = itemIds;
            this.caml = caml;
        }

        public FileHelper fileHelper { get; set; }
        public string packageName { get; set; }
        public bool preserveFolderStructure { get; set; }
        public long maxFileSize { get; set; }
        public bool checkoutFiles { get; set; }

        /// <summary>Makes the package now and returns its id (the isCompleted and get actions take it as "path").</summary>
        public string FindPackScheduled(SPUser user)
        {
            var id = Guid.NewGuid().ToString("N");
            var path = fileHelper.getPath(id);
            try
            {
                using (var site = new SPSite(siteId))
                using (var web = site.OpenWeb(webId))
                {
                    var list = web.Lists[listId];
                    using (var zip = new ZipOutputStream(File.Create(path)))
                        foreach (var itemId in itemIds.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var item = list.GetItemById(int.Parse(itemId.Trim()));
                            if (item.Folder != null)
                                foreach (var file in list.Items.Where(i => i.File != null && i.Folder == null && i.Url.StartsWith(item.Folder.Url + "/")).Select(i => i.File))
                                    Add(zip, file, preserveFolderStructure ? item.Folder.Name + "/" + file.Name : file.Name);
                            else if (item.File != null)
                                Add(zip, item.File, item.File.Name);
                        }
                }
                File.Move(path, path + "#" + packageName + "#.zip");
            }
            catch (Exception ex)
            {
                File.WriteAllText(FileHelper.getErrorFileName(path), ex.Message);
                if (File.Exists(path)) File.Delete(path);
            }
            return id;
        }

        private void Add(ZipOutputStream zip, SPFile file, string name)
        {
            if (maxFileSize > 0 && file.Length > maxFileSize) return;
            var data = file.OpenBinary();
            zip.PutNextEntry(new ZipEntry(name) { DateTime = DateTime.Now, Size = data.Length });
            zip.Write(data, 0, data.Length);
            zip.CloseEntry();
        }
    }
}
