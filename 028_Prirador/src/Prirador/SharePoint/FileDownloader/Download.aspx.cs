using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using ICSharpCode.SharpZipLib.Zip;
using Prirador.SharePoint.FileDownloader;

namespace Prirador.SharePoint.FileDownloader
{
    /// <summary>
    /// File Download.
    /// </summary>
    internal sealed class TempDownloadFile
    {
        private const string _FileNameTemplate = "vdwnl_";
        private const string _FileNameExtesion = ".zip";
        private const string _VariableTempDirectory = "%TEMP%";

        /// <summary>
        /// Checks that a file can be written to and deleted from the temp directory
        /// </summary>
        /// <returns>True if there are write/delete rights.</returns>
        public static bool CanWriteTempFolder()
        {
            try
            {
                Guid g = Guid.NewGuid();
                string tempFileName = TempDownloadFile.BuildTempFilePath(g);

                using (FileStream fs = File.Create(tempFileName))
                {
                    byte[] buf = Encoding.Default.GetBytes("Test");
                    fs.Write(buf, 0, buf.Length);
                }
                File.Delete(tempFileName);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static string GetVarTempDir()
        {
            // Resolves against the process environment, so the folder depends on the identity
            // running the application pool.
            return Environment.ExpandEnvironmentVariables(_VariableTempDirectory);
        }

        /// <summary>
        /// Creates temp full path by form id
        /// Name of the file is unique and contains Form's id
        /// </summary>
        /// <param name="formID">Form's ID.</param>
        /// <returns>Returns temp full path.</returns>
        internal static string BuildTempFilePath(Guid formID)
        {
            // The "N" format gives 32 hex digits without dashes, e.g.
            // vdwnl_3f2504e04f8911d39a0c0305e82c3301.zip, matching the pattern DeleteOldTempFiles
            // searches.
            return Path.Combine(TempDownloadFile.GetVarTempDir(), _FileNameTemplate + formID.ToString("N") + _FileNameExtesion);
        }

        /// <summary>
        /// Removes all temporary files older then specified
        /// </summary>
        /// <param name="minutes">Age of the files</param>
        internal static void DeleteOldTempFiles(int minutes)
        {
            DirectoryInfo dir = new DirectoryInfo(TempDownloadFile.GetVarTempDir());
            if (dir.Exists)
            {
                // With minutes = 30 at 12:00, files last written before 11:30 are removed; a
                // negative value puts the cutoff in the future and removes every match.
                DateTime limit = DateTime.Now.AddMinutes(-minutes);
                // Only files with the vdwnl_ prefix and .zip extension are touched, so other temp
                // files survive.
                foreach (FileInfo fi in dir.GetFiles(_FileNameTemplate + "*" + _FileNameExtesion))
                {
                    if (limit > fi.LastWriteTime)
                        try
                        {
                            fi.Delete();
                        }
                        catch (Exception)
                        { } // file is locked by another process.
                }
            }
        }
    }
}
