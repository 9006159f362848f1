/*
 * Holds the three unzip choices for one scope: whether extracted files replace existing ones,
 * whether the archive is removed after extraction, and whether extracted files keep the creation
 * and modification times stored in the zip.
 */
namespace Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility
{
    public class UnzipOptions
    {
        private bool overwriteFiles;
        public bool OverwriteFiles
        {
            get
            {
                return this.overwriteFiles;
            }

            set
            {
                this.overwriteFiles = value;
            }
        }

        /// <summary>
        /// Like the other two flags, this defaults to false, which is also the value an unchecked
        /// box saves.
        /// </summary>
        private bool removeArchiveAfterExtracting;
        public bool RemoveArchive
        {
            get
            {
                return this.removeArchiveAfterExtracting;
            }

            set
            {
                this.removeArchiveAfterExtracting = value;
            }
        }

        private bool keepOriginalCreatedModifiedTime;
        public bool KeepOriginalCmTime
        {
            get
            {
                return this.keepOriginalCreatedModifiedTime;
            }

            set
            {
                this.keepOriginalCreatedModifiedTime = value;
            }
        }


    }
}
