/*
 * Wraps a site URL, an id, a list and a web, and creates new list items either in the list's root
 * or in a given subfolder.
 */
using System;
using Microsoft.SharePoint;
namespace Prirador.SharePoint.FileCopyMove {
    public class Source {
        public string SiteUrl { get; set; }
        public Guid SourceId { get; set; }
        public SPList List { get; set; }
        public SPWeb Web { get; set; }

        public bool IsRootFolder(SPFolder folder) {
            return List.RootFolder.UniqueId.Equals(folder.UniqueId);
        }

        /// <summary>
        /// Items outside the root folder are added under the folder's server-relative URL, while
        /// the root folder uses the plain Add.
        /// </summary>
        public SPListItem CreateItem(SPFolder folder) {
            if(!IsRootFolder(folder)) {
                return List.Items.Add(folder.ServerRelativeUrl, SPFileSystemObjectType.File, null);
            } else {
                return List.Items.Add();
            }
        }
    }
}
