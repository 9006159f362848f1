/*
 * Extracts zip archives stored in SharePoint document libraries into the archive's own folder,
 * rebuilding the folder paths of the entries; it also offers a license check. UnpackArchives reads
 * the archive with DotNetZip and buffers each entry in memory. It creates missing subfolders
 * through AddListSubFolder, then adds the file. If the target already exists, TryToCheckOut checks
 * it out first when the library forces checkout, and the new file is checked in afterwards. A
 * failed entry is recorded as an Exception element in the returned XML document instead of
 * stopping the loop. The archive is deleted only when deletion was requested and every entry
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using Ionic.Zip;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using ZaltaVex.Licensing.v3;


namespace Prirador.SharePoint.ZipUtility
{
    public static class ZUPHelper
    {
        #region Public methods
        /// <summary>
        /// Runs the license validation with elevated privileges against a temporary
        /// PriradorUnzipPage, with forms suppressed. Any exception from the validation is
        /// swallowed, so the result is true only when a non-null license object came back.
        /// </summary>
        public static bool IsValid()
        {
            var result = false;
            using (var lp = new Layouts.PriradorZipUtility.PriradorUnzipPage())
            {
                object license = null;
                var request = new LicenseValidationRequestInfo();
                request.DontShowForms = true;
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        license = SecureLicenseManager.Validate(lp, typeof(BaseLicPage), request);
                    });
                }
                catch
                {
                }

                if (license != null)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the named subfolder, creating it and updating the parent when the indexer throws
        /// for a missing name. Returns null when folder or its SubFolders is null, or when creation
        /// fails. For example, "docs" under a library root is returned as is if it exists, and
        /// added otherwise.
        /// </summary>
        public static SPFolder AddListSubFolder(SPFolder folder, string newFolderName)
        {
            SPFolder subFolder = null;
            if (folder != null && folder.SubFolders != null)
            {
                try
                {
                    subFolder = folder.SubFolders[newFolderName];
                }
                catch
                {
                    try
                    {
                        subFolder = folder.SubFolders.Add(newFolderName);
                        folder.Update();
                    }
                    catch (Exception)
                    {
                        subFolder = null;
                    }
                }
            }
            return subFolder;
        }

        /// <summary>
        /// Returns true only when this call itself checked the file out, which happens when no one
        /// holds it and the list forces checkout. The caller uses that flag to undo the checkout if
        /// the later upload fails.
        /// </summary>
        private static bool TryToCheckOut(SPFile file)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            var rez = false;
            var list = file.ParentFolder.ParentWeb.Lists[file.ParentFolder.ParentListId];
            SPUser user = file.CheckedOutByUser;

            if (user == null)
            {                
                if (list.ForceCheckout)
                {
                    file.CheckOut();
                    rez = true;
                }
            }
            else
            {
                // A checkout held by the current user is left alone and reported as false, so a
                // later failure won't undo that user's own checkout. A checkout by anyone else
                // throws an SPException, which UnpackArchives records under the SpException type.
                if (user.ID == list.ParentWeb.CurrentUser.ID)
                {
                    // ok
                }
                else
                {
                    throw new SPException("File Already Checked Out By Other User");
                }

            }

            return rez;
        }

        /// <summary>
        /// Only items in document libraries are read. For any other item, GetCheckoutUser returns
        /// null and the item counts as not checked out.
        /// </summary>
        private static bool IsCheckedOut(SPItem item)
        {
            return !String.IsNullOrEmpty(GetCheckoutUser(item));
        }

        private static string GetCheckoutUser(SPItem item)
        {
            var listItem = item as SPListItem;
            if (listItem != null && listItem.ParentList.BaseType == SPBaseType.DocumentLibrary)
            {
                return (string)item["CheckoutUser"];
            }
            return null;
        }

        /// <summary>
        /// Returns a document whose Exceptions root holds one Exception element per failed entry.
        /// Each has a Type attribute of SpException, ZipLibException or Global, plus FileName,
        /// Message and StackTrace children; an empty root means every entry was written. A null
        /// file yields the empty document, and a file whose name doesn't end in "zip" yields null.
        /// callBack, when given, receives each new file that is not checked out, before its item is
        /// saved.
        /// </summary>
        public static XmlDocument UnpackArchives(SPFile file, bool overwriteFiles, bool deleteArchive, bool keepOrCrModTime, string password, SetPropertiesCallBack callBack)
        {
            var exceptions = new XmlDocument();
            XmlDeclaration dec = exceptions.CreateXmlDeclaration("1.0", null, null);
            exceptions.AppendChild(dec);
            XmlElement root = exceptions.CreateElement("Exceptions");
            exceptions.AppendChild(root);

            try
            {
                // The do/while(false) block lets break leave early for a null file while still
                // returning the prepared document.
                do
                {
                    if (file == null)
                        break;

                    // Entries land next to the archive. A file without a parent folder falls back
                    // to the root folder of its list.
                    var parentFolder = file.ParentFolder != null ? file.ParentFolder : file.Item.ParentList.RootFolder;
                    var shouldOverwrite = overwriteFiles;

                    var anyExceptions = false;
                    // The suffix test ignores case, so "Photos.ZIP" is unpacked too.
                    if (file.Name.EndsWith("zip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        using (var zipFile = ZipFile.Read(file.OpenBinaryStream()))
                        {
                            foreach (ZipEntry zipEntry in zipFile)
                            {
                                // The password is set on each entry separately, and only when one
                                // was given.
                                if (!String.IsNullOrEmpty(password))
                                {
                                    zipEntry.Password = password;
                                }
                                // Each entry is buffered whole in its own memory stream before it
                                // is sent to SharePoint, and the stream is disposed once the entry
                                // is done.
                                using (var mstream = new System.IO.MemoryStream())
                                {
                                    try
                                    {
                                        // Extraction happens before the directory check, so folder
                                        // entries are read as well. The folders themselves are
                                        // created later from the paths of the file entries.
                                        zipEntry.Extract(mstream);

                                        if (zipEntry.IsDirectory)
                                            continue;
                                        // Extract leaves the stream positioned at its end, so
                                        // rewinding makes the upload start at the first byte.
                                        mstream.Position = 0;

                                        // save file to file library
                                        var folder = parentFolder;

                                        // in case if the zip has folder
                                        List<string> pathParts = null;
                                        string fName = null;
                                        // Zip entry names use forward slashes. For example,
                                        // "reports/east/q1.xlsx" splits into the folders "reports"
                                        // and "east" and the file name "q1.xlsx".
                                        if (zipEntry.FileName.Contains("/"))
                                        {
                                            pathParts = zipEntry.FileName.Split('/').ToList();
                                        }
                                        if (pathParts != null)
                                        {
                                            // file name is the last element in the list then
                                            fName = pathParts.Last();
                                            pathParts.RemoveAt(pathParts.Count - 1);
                                            folder = parentFolder;
                                            // Folders are found or created one level at a time
                                            // from the archive's folder, and each level becomes
                                            // the parent of the next.
                                            foreach (var path in pathParts)
                                            {
                                                // If any level fails, null propagates to the rest of
                                                // the chain and the entry is reported as failed.
                                                folder = AddListSubFolder(folder, path);
                                            }
                                            // A missing folder is raised as an SPException, so the
                                            // per-entry handler records it under the SpException
                                            // type and moves on.
                                            if (folder == null)
                                            {
                                                throw new SPException("Folder could not be created for " + zipEntry.FileName);
                                            }

                                            if (folder != null)
                                            {
                                                var res = false;
                                                SPFile fileToDelete = null;
                                                try
                                                {
                                                    // The Files indexer throws when no file has that
                                                    // name. A failed lookup just leaves fileToDelete
                                                    // null, and the file is added as new.
                                                    fileToDelete = folder.Files[fName];
                                                }
                                                catch
                                                { }
                                                try
                                                {
                                                    if (fileToDelete != null && fileToDelete.Exists)
                                                    {
                                                        // An existing target may need to be checked out
                                                        // before it can be replaced; res records whether
                                                        // this code did so.
                                                        res = TryToCheckOut(fileToDelete);
                                                    }
                                                    // With shouldOverwrite false, an existing file of
                                                    // the same name makes Add fail, and the entry is
                                                    // recorded as an error.
                                                    var _file = folder.Files.Add(fName, mstream, shouldOverwrite);

                                                    // The zip times replace Created and Modified only
                                                    // when requested and when the file has a list item.
                                                    // DateTime.MinValue marks a time the entry doesn't
                                                    // carry, and that time is skipped.
                                                    if (keepOrCrModTime && _file.Item != null)
                                                    {
                                                        if (zipEntry.CreationTime != DateTime.MinValue)
                                                        {
                                                            _file.Item[SPBuiltInFieldId.Created] = zipEntry.CreationTime;
                                                        }
                                                        if (zipEntry.LastModified != DateTime.MinValue)
                                                        {
                                                            _file.Item[SPBuiltInFieldId.Modified] = zipEntry.LastModified;
                                                        }
                                                    }
                                                    // A file left checked out is saved with Update and
                                                    // checked in with an empty comment. Otherwise the
                                                    // callback may set properties first, and
                                                    // UpdateOverwriteVersion saves them without adding a
                                                    // new version.
                                                    if (IsCheckedOut(_file.Item))
                                                    {
                                                        _file.Item.Update();
                                                        _file.Item.File.CheckIn(String.Empty);
                                                    }
                                                    else
                                                    {
                                                        if (callBack != null)
                                                        {
                                                            callBack(_file);
                                                        }
                                                        _file.Item.UpdateOverwriteVersion();
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    // Only a checkout made by TryToCheckOut is undone;
                                                    // the exception is then rethrown for the per-entry
                                                    // handler to record.
                                                    if (res)
                                                    {
                                                        fileToDelete.UndoCheckOut();
                                                    }
                                                    throw ex;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Same steps as the folder branch, but the file goes
                                            // straight into the archive's folder under the entry
                                            // name.
                                            var res = false;
                                            SPFile fileToDelete = null;
                                            try
                                            {
                                                fileToDelete = folder.Files[zipEntry.FileName];
                                            }
                                            catch
                                            { }
                                            try
                                            {
                                                if (fileToDelete != null && fileToDelete.Exists)
                                                {
                                                    res = TryToCheckOut(fileToDelete);
                                                }
                                                var _file = folder.Files.Add(zipEntry.FileName, mstream, shouldOverwrite);

                                                if (keepOrCrModTime && _file.Item != null)
                                                {
                                                    if (zipEntry.CreationTime != DateTime.MinValue)
                                                    {
                                                        _file.Item[SPBuiltInFieldId.Created] = zipEntry.CreationTime;
                                                    }
                                                    if (zipEntry.LastModified != DateTime.MinValue)
                                                    {
                                                        _file.Item[SPBuiltInFieldId.Modified] = zipEntry.LastModified;
                                                    }
                                                }

                                                if (IsCheckedOut(_file.Item))
                                                {
                                                    _file.Item.Update();
                                                    _file.Item.File.CheckIn(String.Empty);
                                                }
                                                else
                                                {
                                                    if (callBack != null)
                                                    {
                                                        callBack(_file);
                                                    }
                                                    _file.Item.UpdateOverwriteVersion();
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                if (res)
                                                {
                                                    fileToDelete.UndoCheckOut();
                                                }
                                                throw ex;
                                            }
                                        }
                                        // The archive's folder is updated after each entry that is
                                        // written without error.
                                        parentFolder.Update();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors fall into three Type values: SharePoint errors;
                                        // DotNetZip password, checksum, read and state errors; and
                                        // everything else, which is also written to the trace log.
                                        // The loop then continues with the next entry.
                                        if (ex is SPException)
                                        {
                                            var exception = exceptions.CreateElement("Exception");
                                            exception.SetAttribute("Type", "SpException");
                                            var exFileName = exceptions.CreateElement("FileName");
                                            exFileName.InnerText = zipEntry.FileName;
                                            exception.AppendChild(exFileName);
                                            var exMessage = exceptions.CreateElement("Message");
                                            exMessage.InnerText = ex.Message;
                                            exception.AppendChild(exMessage);
                                            var exStackTrace = exceptions.CreateElement("StackTrace");
                                            exStackTrace.InnerText = ex.ToString();
                                            exception.AppendChild(exStackTrace);

                                            root.AppendChild(exception);
                                        }
                                        else if (ex is BadPasswordException
                                            || ex is BadCrcException
                                            || ex is ZipException
                                            || ex is BadReadException
                                            || ex is BadStateException)
                                        {
                                            var exception = exceptions.CreateElement("Exception");
                                            exception.SetAttribute("Type", "ZipLibException");
                                            var exFileName = exceptions.CreateElement("FileName");
                                            exFileName.InnerText = zipEntry.FileName;
                                            exception.AppendChild(exFileName);
                                            var exMessage = exceptions.CreateElement("Message");
                                            exMessage.InnerText = ex.Message;
                                            exception.AppendChild(exMessage);
                                            var exStackTrace = exceptions.CreateElement("StackTrace");
                                            exStackTrace.InnerText = ex.ToString();
                                            exception.AppendChild(exStackTrace);

                                            root.AppendChild(exception);
                                        }
                                        else
                                        {
                                            var exception = exceptions.CreateElement("Exception");
                                            exception.SetAttribute("Type", "Global");
                                            var exFileName = exceptions.CreateElement("FileName");
                                            exFileName.InnerText = zipEntry.FileName;
                                            exception.AppendChild(exFileName);
                                            var exMessage = exceptions.CreateElement("Message");
                                            exMessage.InnerText = ex.Message;
                                            exception.AppendChild(exMessage);
                                            var exStackTrace = exceptions.CreateElement("StackTrace");
                                            exStackTrace.InnerText = ex.ToString();
                                            exception.AppendChild(exStackTrace);

                                            root.AppendChild(exception);
                                            TraceLogger.WriteLog(ex.ToString());
                                        }
                                        // A single failed entry is enough to keep the archive from
                                        // being deleted.
                                        anyExceptions = true;
                                    }
                                }
                            }
                        }
                        // The archive's list item is removed by ID from its parent list, which
                        // deletes the archive file.
                        if (deleteArchive && !anyExceptions)
                        {
                            var itemID = file.Item.ID;
                            var docLibray = file.Item.ParentList;
                            docLibray.Items.DeleteItemById(itemID);
                            docLibray.Update();
                        }
                    }
                    else
                    {
                        return null;
                    }
                } while (false);
            }
            catch (Exception e)
            {
                // Failures outside the per-entry handler, such as an archive that can't be read or
                // a failed deletion, are logged and added as a Global entry with no FileName
                // element. The document built so far is still returned.
                TraceLogger.WriteLog(e.ToString());
                var exception = exceptions.CreateElement("Exception");
                exception.SetAttribute("Type", "Global");
                var exMessage = exceptions.CreateElement("Message");
                exMessage.InnerText = e.Message;
                exception.AppendChild(exMessage);
                var exStackTrace = exceptions.CreateElement("StackTrace");
                exStackTrace.InnerText = e.ToString();
                exception.AppendChild(exStackTrace);

                root.AppendChild(exception);
            }
            return exceptions;
        }
        #endregion
    }
}
