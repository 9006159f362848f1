/*
 * Defines chunked-upload client states, per-file upload states, view scopes, and a flags set of
 * upload limits whose distinct bit values combine, e.g. FileSize | FileType gives 10.
 */
namespace Prirador.SharePoint.FileUploader
{
    public enum ChunkFileUploadClientState
    {
        Initial,
        FileUpload,
        Complete
    }

    public enum UploadStatus
    {
        New,
        Uploading,
        Uploaded,
        Loading
    }

    public enum ViewScope
    {
        Default,
        Recursive,
        RecursiveAll,
        FilesOnly
    }

    [System.Flags]
    public enum UploadLimits
    {
        None = 0,
        RequiredProperty = 1,
        FileSize = 2,
        TotalSize = 4,
        FileType = 8
    }
}
