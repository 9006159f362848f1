/*
 * Gives upload errors their own exception type; each constructor passes message and inner
 * exception straight to Exception.
 */
using System;

namespace Prirador.SharePoint.FileUploader
{
    public class UploadPointException: Exception
    {
        public UploadPointException() { }

        public UploadPointException(string message): base(message) { }

        public UploadPointException(string message, Exception ex): base(message, ex) { }

    }
}
