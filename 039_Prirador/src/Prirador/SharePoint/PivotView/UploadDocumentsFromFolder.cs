/*
 * Copies local files into a SharePoint library in two ways. UploadFolderRecursive walks a local
 * directory, adds each file to an SPFolder through the object model, and mirrors subdirectories as
 * subfolders. UploadFileWithPut sends one file as an HTTP PUT under the process's default
 * credentials.
 */
using System;
using System.IO;
using System.Net;

namespace Prirador.Sharepoint.PivotView
{
    using Microsoft.SharePoint;

    public class UploadDocumentsFromFolder
    {
        static internal void UploadFolderRecursive(string localDir, string fileType, SPWeb site, SPFolder uploadToFolder, bool upSubFolders)
        {
            string[] listOfFiles;
            if (String.IsNullOrEmpty(fileType))
            {
                listOfFiles = Directory.GetFiles(localDir);
            }
            else
            {
                // fileType is a Directory.GetFiles search pattern such as "*.docx", and the same
                // pattern applies at every level of the recursion.
                listOfFiles = Directory.GetFiles(localDir, fileType);
            }
            foreach (string fileName in listOfFiles)
            {
                var destFileUrl = site.Url + "/" + uploadToFolder.Url + "/" + Path.GetFileName(fileName);

                var destFile = site.GetFile(destFileUrl);
                try
                {
                    // FileShare.ReadWrite lets the file be read even while another process has it
                    // open for writing.
                    using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The overwrite flag is true, so a file of the same name already in the
                        // folder is replaced.
                        var existingFile = uploadToFolder.Files.Add(destFileUrl, fileStream, true);
                        existingFile.Item.Update();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            if (upSubFolders == true)
            {

                foreach (var subDir in Directory.GetDirectories(localDir))
                {
                    // Each local subdirectory becomes a subfolder of the same name before the
                    // recursion; for example, docs\a uploads into uploadToFolder/a.
                    SPFolder subFolder = uploadToFolder.SubFolders.Add(Path.GetFileName(subDir));
                    UploadFolderRecursive(subDir, fileType, site, subFolder, upSubFolders);
                }
            }
        }


        static internal void UploadFileWithPut(string inputfile, string uploadfolder)
        {
            var fileStream = new FileStream(inputfile, FileMode.Open, FileAccess.Read);

            // The whole file is held in memory. Files longer than Int32.MaxValue bytes fail here
            // or in the conversion below.
            var bytes = new byte[fileStream.Length];
            fileStream.Read(bytes, 0, Convert.ToInt32(fileStream.Length));
            fileStream.Close();

            WebRequest webRequest = WebRequest.Create(uploadfolder);
            webRequest.Credentials = CredentialCache.DefaultCredentials;
            webRequest.Method = "PUT";
            webRequest.ContentLength = bytes.Length;
            var stream = new BinaryWriter(webRequest.GetRequestStream());
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            var webResponse = (HttpWebResponse)webRequest.GetResponse();
            webResponse.Close();

        }
    }
}
