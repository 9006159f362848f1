/*
 * Copies or moves a SharePoint file or folder, given by absolute or site-relative URL, into a
 * destination folder. Callers set Method, Overwrite and OnlyContent, then call Execute. Execute
 * resolves both URLs against the site given at construction, checks that they exist, and then
 * picks one of two paths. Within one web it uses the built-in CopyTo/MoveTo calls; across webs it
 * re-uploads bytes, including each stored file version, and rebuilds folders item by item. Folder
 * moves and cross-web file moves are a copy followed by deleting the source, and all writes run
 * inside RunUnsafeUpdates blocks on the webs being changed.
 */
using Microsoft.SharePoint;
using Prirador.SharePoint.Activities.v4.Helper;
using System;

namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    /// <summary>
    /// Copier/Mover class.
    /// </summary>
    internal class CopyMover {
        /// <summary>
        /// Base site URL used to open a site whenever a source or destination URL is not absolute.
        /// </summary>
        private string currentSiteURL;

        /// <summary>
        /// Gets/Sets Method.
        /// </summary>
        internal CopyMoveMethodType Method {
            // Copy selects copying; any other value moves the source.
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets Overwrite.
        /// </summary>
        internal bool Overwrite {
            // Passed to the file copy, move and upload calls, and decides whether an existing file
            // with the target name is replaced.
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets OnlyContent.
        /// </summary>
        internal bool OnlyContent {
            // When true, a folder's items are copied straight into the destination without
            // creating the folder itself. For a library root folder it also prevents the extra
            // folder named after the library.
            get;
            set;
        }
        #region Contructors


        /// <summary>
        /// Initializes a new instance of the <see cref="CopyMover"/> class.
        /// </summary>
        internal CopyMover(string currentSiteURL) {
            this.currentSiteURL = currentSiteURL;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Executes this instance.
        /// </summary>
        internal void Execute(string sourceURL, string destinationURL, CopyMovierSourceType copyMovierSourceType) {
            // Both URLs must be non-empty. A source type other than Files or Folders falls into
            // the default case and does nothing.
            Validation.NotNullOrEmpty(sourceURL, "sourceURL");
            Validation.NotNullOrEmpty(destinationURL, "destinationURL");
            switch (copyMovierSourceType) {
                case CopyMovierSourceType.Files:
                    ExecuteFiles(sourceURL, destinationURL);
                    break;
                case CopyMovierSourceType.Folders:
                    ExecuteFolders(sourceURL, destinationURL);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shorthand that treats the source as a single file.
        /// </summary>
        internal void Execute(string sourceURL, string destinationURL) {
            Execute(sourceURL, destinationURL, CopyMovierSourceType.Files);
        }

        private void ExecuteFiles(string sourceURL, string destinationURL) {
            SPFile sourceFile = GetFile(sourceURL);
            Validation.FileExists(sourceFile);

            SPFolder destinationFolder = GetFolder(destinationURL);
            Validation.FolderExists(destinationFolder);

            // Comparing web IDs decides whether the same-web CopyTo/MoveTo calls can be used or
            // the file must be re-uploaded into the other web.
            bool isSameSite = sourceFile.Web.ID == destinationFolder.ParentWeb.ID;
            
            if (isSameSite) {
                sourceFile.Web.RunUnsafeUpdates(() => {
                    if (Method == CopyMoveMethodType.Copy) {
                        CopyFile(sourceFile, destinationFolder);
                    } else {
                        MoveFile(sourceFile, destinationFolder);
                    }
                });
            } else {
                destinationFolder.ParentWeb.RunUnsafeUpdates(() => {
                    if (Method == CopyMoveMethodType.Copy) {
                        CopyFileCrossSite(sourceFile, destinationFolder);
                    } else {
                        // A cross-web move also deletes from the source web, so that web gets its
                        // own RunUnsafeUpdates block nested inside the destination's.
                        sourceFile.Web.RunUnsafeUpdates(() => {
                            MoveFileCrossSite(sourceFile, destinationFolder);
                        });
                    }
                });
            }
        }

        private void ExecuteFolders(string sourceURL, string destinationURL) {
            SPFolder sourceFolder = GetFolder(sourceURL);
            Validation.FolderExists(sourceFolder);

            SPFolder destinationFolder = GetFolder(destinationURL);
            Validation.FolderExists(destinationFolder);

            bool isSameSite = sourceFolder.ParentWeb.ID == destinationFolder.ParentWeb.ID;
            // Local copy, so the root-folder case below can switch to content-only copying without
            // changing the OnlyContent property.
            bool sourceContent = this.OnlyContent;
            #region Copy/Move a root folder
            // A library root folder is not copied as a folder. Instead a folder named after the
            // source library's title is created under the destination and the library's content is
            // copied into it. For example, copying the root of library "Docs" into folder
            // "Archive" creates "Archive/Docs" and fills it with the items from Docs.
            if (this.isRootFolder(sourceFolder) && this.OnlyContent == false) {
                ListDataRepository listRep = new ListDataRepository(destinationFolder.DocumentLibrary);
                destinationFolder.DocumentLibrary.ParentWeb.RunUnsafeUpdates(() =>
                {
                    // Reassigns the captured destinationFolder so the copy below targets the new
                    // folder. isSameSite was already worked out from the original destination,
                    // which is in the same web as the new folder.
                    destinationFolder = listRep.AddFolder(destinationFolder.Url + "/" + sourceFolder.DocumentLibrary.Title);
                });
                sourceContent = true;
            }
            #endregion
            if (isSameSite) {
                sourceFolder.ParentWeb.RunUnsafeUpdates(() => {
                    if (Method == CopyMoveMethodType.Copy) {
                        CopyFolder(sourceFolder, destinationFolder, sourceContent);
                    } else {
                        MoveFolder(sourceFolder, destinationFolder, sourceContent);
                    }
                });
            } else {
                destinationFolder.ParentWeb.RunUnsafeUpdates(() => {
                    if (Method == CopyMoveMethodType.Copy) {
                        CopyFolderCrossSite(sourceFolder, destinationFolder, sourceContent);
                    } else {
                        sourceFolder.ParentWeb.RunUnsafeUpdates(() => {
                            MoveFolderCrossSite(sourceFolder, destinationFolder, sourceContent);
                        });
                    }
                });
            }
        }

        #region Private methods

        private void CopyFile(SPFile sourceFile, SPFolder destinationFolder) {
            Validation.FileExists(sourceFile);
            Validation.FolderExists(destinationFolder);
            // The target is the destination folder's absolute URL plus the source file name, so
            // the file keeps its name.
            string destName = string.Format("{0}/{1}", destinationFolder.ParentWeb.BuildAbsoluteURL(destinationFolder.Url), sourceFile.Name);
            sourceFile.CopyTo(destName, this.Overwrite);
        }

        private void MoveFile(SPFile sourceFile, SPFolder destinationFolder) {
            Validation.FileExists(sourceFile);
            Validation.FolderExists(destinationFolder);
            string destName = string.Format("{0}/{1}", destinationFolder.ParentWeb.BuildAbsoluteURL(destinationFolder.Url), sourceFile.Name);
            sourceFile.MoveTo(destName, this.Overwrite);
        }
        private void CopyFolder(SPFolder sourceFolder, SPFolder destinationFolder, bool sourceContent) {
            Validation.FolderExists(sourceFolder);
            Validation.FolderExists(destinationFolder);
            // Without content-only mode the whole folder is copied under its own name. Otherwise
            // each direct item is copied straight into the destination: files one by one, and
            // subfolders whole.
            if (sourceContent==false) {
                string desName = string.Format("{0}/{1}", destinationFolder.ParentWeb.BuildAbsoluteURL(destinationFolder.Url), sourceFolder.Name);
                sourceFolder.CopyTo(desName);
            } else {
                SPListItemCollection items = this.GetItemsFromFolder(sourceFolder);

                foreach (SPListItem item in items) {
                    if (item.File != null) {
                        this.CopyFile(item.File, destinationFolder);
                    } else if (item.Folder!=null) {
                        this.CopyFolder(item.Folder, destinationFolder, false);
                    }
                }
            }
        }

        private void MoveFolder(SPFolder sourceFolder, SPFolder destinationFolder, bool sourceContent) {
            Validation.FolderExists(sourceFolder);
            Validation.FolderExists(destinationFolder);
            // A move is a copy followed by RemoveFolder, which clears a root folder's content
            // rather than deleting the folder.
            this.CopyFolder(sourceFolder, destinationFolder, sourceContent);
            this.RemoveFolder(sourceFolder);
        }

        private void CopyFileCrossSite(SPFile sourceFile, SPFolder destinationFolder) {
            Validation.FileExists(sourceFile);
            Validation.FolderExists(destinationFolder);

            string destName = string.Format("{0}/{1}", destinationFolder.ParentWeb.BuildAbsoluteURL(destinationFolder.Url), sourceFile.Name);
            // Sorted list of version numbers, so older versions are uploaded first. keys is a live
            // view of this list and sees the entries added below.
            var versions = new System.Collections.SortedList();
            var keys = versions.Keys;
            if (sourceFile.Versions.Count > 0) {
                foreach (SPFileVersion item in sourceFile.Versions) {
                    // Reduces a version URL to its number by removing the history prefix, the
                    // folder path and the file name. For file a.docx in folder Docs,
                    // "_vti_history/512/Docs/a.docx" becomes "512". int.Parse throws if anything
                    // else is left, and SortedList.Add throws on a repeated number.
                    string name = System.Text.RegularExpressions.Regex.Replace(item.Url, "_vti_history/", "");
                    name = System.Text.RegularExpressions.Regex.Replace(name, "/" + sourceFile.ParentFolder.Url, "");
                    name = System.Text.RegularExpressions.Regex.Replace(name, "/" + sourceFile.Name, "");
                    versions.Add(int.Parse(name), "");
                }
                // For each number in ascending order, the matching version's bytes are uploaded to
                // the same target name, so the history is built up in order.
                foreach (var i in keys) {
                    foreach (SPFileVersion item in sourceFile.Versions) {
                        string name = System.Text.RegularExpressions.Regex.Replace(item.Url, "_vti_history/", "");
                        name = System.Text.RegularExpressions.Regex.Replace(name, "/" + sourceFile.ParentFolder.Url, "");
                        name = System.Text.RegularExpressions.Regex.Replace(name, "/" + sourceFile.Name, "");
                        if (name == i.ToString()) {
                            byte[] fileContentVer = item.OpenBinary();
                            destinationFolder.Files.Add(destName, fileContentVer, this.Overwrite);
                        }
                    }
                }
            }
            // The current content is uploaded last, so it becomes the latest version at the
            // destination.
            byte[] fileContent = sourceFile.OpenBinary();
            destinationFolder.Files.Add(destName, fileContent, this.Overwrite);
        }


        private void MoveFileCrossSite(SPFile sourceFile, SPFolder destinationFolder) {
            Validation.FileExists(sourceFile);
            Validation.FolderExists(destinationFolder);
            this.CopyFileCrossSite(sourceFile, destinationFolder);
            // The source is deleted only after the copy has finished without throwing.
            sourceFile.Delete();
        }

        private void CopyFolderCrossSite(SPFolder sourceFolder, SPFolder destinationFolder, bool sourceContent) {
            Validation.FolderExists(sourceFolder);
            Validation.FolderExists(destinationFolder);
            ListDataRepository listRep = new ListDataRepository(destinationFolder.DocumentLibrary);

            // When not in content-only mode, a subfolder with the source folder's name is created
            // first and everything goes into it. The recursive call passes false, so each nested
            // folder gets its own subfolder at the destination.
            if (sourceContent==false) {
                destinationFolder = listRep.AddFolder(destinationFolder.Url + "/" + sourceFolder.Name);
            }

            SPListItemCollection items = this.GetItemsFromFolder(sourceFolder);
            foreach (SPListItem item in items) {
                if (item.File != null) {
                    this.CopyFileCrossSite(item.File, destinationFolder);
                } else {
                    this.CopyFolderCrossSite(item.Folder, destinationFolder, false);
                }
            }
        }

        private void MoveFolderCrossSite(SPFolder sourceFolder, SPFolder destinationFolder, bool sourceContent) {
            Validation.FolderExists(sourceFolder);
            Validation.FolderExists(destinationFolder);
            this.CopyFolderCrossSite(sourceFolder, destinationFolder, sourceContent);
            this.RemoveFolder(sourceFolder);
        }

        /// <summary>
        /// An absolute URL opens its own site; a relative one is resolved against the web at
        /// currentSiteURL. The caller's access to that web is checked before the lookup.
        /// </summary>
        private SPFolder GetFolder(string destinationURL) {
            SPFolder folder = null;

            bool isAbsoluteURL = Validation.isAbsoluteURL(destinationURL);
            string sURL = isAbsoluteURL
                ? destinationURL : currentSiteURL;

            using (SPSite site = SPServiceHelper.CreateSite(sURL)) {
                using (SPWeb web = site.OpenWeb()) {
                    Validation.CheckAuthorization(web);

                    string URL = isAbsoluteURL
                        ? destinationURL : web.BuildAbsoluteURL(destinationURL);

                    folder = web.GetFolder(URL);
                }
            }
            return folder;
        }

        /// <summary>
        /// Resolves a file URL the same way GetFolder resolves a folder URL.
        /// </summary>
        private SPFile GetFile(string sourceUrl) {
            SPFile file = null;
            bool isAbsoluteURL = Validation.isAbsoluteURL(sourceUrl);
            string sURL = isAbsoluteURL
                ? sourceUrl : currentSiteURL;
            using (SPSite site = SPServiceHelper.CreateSite(sURL)) {

                using (SPWeb web = site.OpenWeb()) {
                    Validation.CheckAuthorization(web);
                    string sourceURL = isAbsoluteURL
                        ? sourceUrl : web.BuildAbsoluteURL(sourceUrl);
                    file = web.GetFile(sourceURL);
                }
            }
            return file;
        }

        private SPListItemCollection GetItemsFromFolder(SPFolder folder) {
            Validation.FolderExists(folder);
            ListDataRepository listRep = new ListDataRepository(folder.DocumentLibrary);
            return listRep.GetItems(folder);
        }

        private Boolean isRootFolder(SPFolder folder) {
            Validation.FolderExists(folder);
            // A folder is its library's root when its URL equals the URL of that library's root
            // folder.
            return folder.Url == folder.DocumentLibrary.RootFolder.Url;
        }

        private void RemoveFolder(SPFolder folder) {
            Validation.FolderExists(folder);
            ListDataRepository listRep = new ListDataRepository(folder.DocumentLibrary);
            // A root folder has only its content removed; any other folder is removed whole.
            if (this.isRootFolder(folder))
                listRep.RemoveFolderContent(folder);
            else
                listRep.RemoveFolder(folder);
        }
        #endregion
        #endregion
    }
}
