/*
 * Holds the naming rules used in file matching: '.' splits a base name into parts, a trailing '@'
 * turns a part into a prefix, and a part that is exactly "@" matches anything, as
 * FileProvider.ValidateFileName applies them. The GetFiles overloads and GetOrderedModules read
 * none of their arguments; each builds an empty list and returns it as an array, so callers always
 * get an empty, non-null array.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Web;
using System.Web.Configuration;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Provides access to mapping devices  
    /// </summary>
    public sealed class FileResolver
    {
        #region Public Constants
        /// <summary>
        /// Symbol used to split name of file into parts: someFileName.someIndex.xml
        /// </summary>
        public const char NamePartSplitter = '.';
        /// <summary>
        /// Wild card symbol used in name parts
        /// </summary>
        public const char NamePartAny = '@';
        public const string NameAny = "@";
        #endregion

        #region ~
        /// <summary>
        /// The private constructor leaves the class usable only through its static members.
        /// </summary>
        private FileResolver()
        {
        }
        #endregion

        /// <summary>
        /// Gets the files matching the selectors; no file providers are queried, so the result is empty
        /// </summary>
        /// <param name="structureName">Structure name</param>
        /// <param name="searchPattern">Search pattern</param>
        /// <param name="selectors">Set of selectors</param>
        /// <returns>Array of matched files</returns>
        public static FileDescriptor[] GetFiles(string structureName, string searchPattern, params Selector[] selectors)
        {
            // Passes null as the group name and forwards the selectors unchanged, so the result is
            // the same empty array as the other overload returns.
            return GetFiles(structureName, searchPattern, null, selectors);
        }

        /// <summary>
        /// Gets the files matching the selectors; no file providers are queried, so the result is empty
        /// </summary>
        /// <param name="structureName">Structure name</param>
        /// <param name="searchPattern">Search pattern</param>
        /// <param name="providersGroupName">Name of a group of device providers</param>
        /// <param name="selectors">Set of selectors</param>
        /// <returns>Array of matched files</returns>
        public static FileDescriptor[] GetFiles(string structureName, string searchPattern, string providersGroupName, params Selector[] selectors)
        {
            // None of the arguments are read; every call returns a new zero-length array, never
            // null.
            List<FileDescriptor> res = new List<FileDescriptor>();

            return res.ToArray();
        }

        /// <summary>
        /// Gets list of module names; no modules are registered, so the result is empty
        /// </summary>
        /// <returns>Array of module names</returns>
        public static string[] GetOrderedModules()
        {
            // Always returns a new zero-length array.
            List<string> modules = new List<string>();

            return modules.ToArray();
        }
    }
}
