using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>Ids of SharePoint's built-in fields the uploader treats apart (written from MainPage's and App's use).</summary>
    internal static class SpecialFieldIds
    {
        /// <summary>The Title field, whose value the uploader keeps as vti_title.</summary>
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
    }

    /// <summary>The folder URLs a folder load found (written from FolderSelectionInfo's callbacks).</summary>
    internal class UrlGroupContentEventArgs : EventArgs
    {
        public UrlGroupContentEventArgs(IList<string> urls)
        {
            Urls = urls;
        }

        public IList<string> Urls { get; private set; }
    }
}
