/*
 * Wraps ZUPHelper from another namespace. IsValid turns any exception into false, and
 * UnpackArchives forwards its arguments unchanged, converting this class's SetPropertiesCallBack
 * into the other namespace's delegate of the same name.
 */
namespace Prirador.SharePoint.FileUploaderWeb
{
    using System;
    using Microsoft.SharePoint;

    static class ZipUtility
    {
        /// <summary>
        /// There are two try levels because a failure to load a type that IsValidInternal
        /// references is raised when that method is JIT-compiled, which happens in this caller and
        /// not inside IsValidInternal's own try.
        /// </summary>
        public static Boolean IsValid()
        {
            try
            {
                return IsValidInternal();
            }
            catch( Exception )
            {
                return false;
            }
        }

        static Boolean IsValidInternal()
        {
            try
            {
                return Prirador.SharePoint.ZipUtility.ZUPHelper.IsValid();
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Method that is a signature-equivalent of DLL method
        /// ZUPHelper.UnpackArchives.
        /// </summary>
        public static void UnpackArchives( SPFile file, Boolean overwriteFiles, Boolean deleteArchive,
            Boolean keepOrCrModTime, String password, SetPropertiesCallBack callBack )
        {
            // The two delegate types don't convert to each other even with the same signature, so
            // a new delegate is built over callBack.Invoke.
            Prirador.SharePoint.ZipUtility.ZUPHelper.UnpackArchives( file, overwriteFiles, deleteArchive,
                keepOrCrModTime, password, new Prirador.SharePoint.ZipUtility.SetPropertiesCallBack( callBack.Invoke ) );
        }

        public delegate void SetPropertiesCallBack( SPFile file );
    }
}
