/*
 * Edits a Word document stored in a SharePoint list item, either replacing text or updating a
 * content control, and saves it back over the same file. Each operation validates the request and
 * records the caller's login while the request context still holds the real caller. It then opens
 * the site under elevated privileges and checks that the file exists, has a name, is a .docx,
 * .docm, .dotx or .dotm and can be opened. The file is loaded into memory, and before any change
 * the caller's edit permission on the item is checked. After editing, the stream is rewound and
 * uploaded over the original URL. The two public methods differ only in the edit they apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel.Activation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client.Services;
using System.Diagnostics.CodeAnalysis;
using Prirador.SharePoint.Activities.v4.ServiceModel.Contracts;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.OfficeProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services
{
    /// <summary>
    /// Provides operations to work with MS Word documents
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    internal class OfficeProcessing : LicensedService, IOfficeProcessing
    {
        /// <summary>
        /// Replaces the found text.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void WordTextReplace(WordTextReplaceModel postData)
        {
            postData.Validate();
            // The login is read before elevation so the later permission check is made for the
            // calling user, not the account the elevated site runs as.
            var callerLogin = GetCallerLogin();

            // Everything inside the delegate runs with elevated privileges, so GetCallerLogin and
            // EnsureCallerCanEdit supply the caller's identity and permission.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
                {
                    using (var currentWeb = site.OpenWeb())
                    {
                        currentWeb.RunUnsafeUpdates(() =>
                        {
                            // TargetList must be a GUID string, because new Guid throws a
                            // FormatException for any other text, such as a list title.
                            var theList = currentWeb.Lists[new Guid(postData.TargetList)];
                            var listItem = theList.GetItemById(postData.ItemID);
                            var file = listItem.File;
                            if (file == null || !file.Exists)
                            {
                                throw new Exception("Cannot find file");
                            }
                            if (string.IsNullOrEmpty(file.Name))
                            {
                                throw new Exception("File name is empty");
                            }
                            // Only these four extensions are accepted, compared
                            // case-insensitively. "Report.DOCX" passes, while "Report.doc" and
                            // "Report.xlsx" throw.
                            if (!file.Name.EndsWith(".docx", StringComparison.CurrentCultureIgnoreCase) &&
                                !file.Name.EndsWith(".docm", StringComparison.CurrentCultureIgnoreCase) &&
                                !file.Name.EndsWith(".dotx", StringComparison.CurrentCultureIgnoreCase) &&
                                !file.Name.EndsWith(".dotm", StringComparison.CurrentCultureIgnoreCase))
                            {
                                throw new Exception(
                                    string.Format("Unknown document format{0}.", file.Name));
                            }
                            if (!file.CanOpenFile(true))
                            {
                                throw new Exception("Cannot open file");
                            }

                            // The file is buffered into a writable memory stream so the document
                            // can be changed in place and then uploaded from the same stream.
                            using (var ms = new MemoryStream())
                            {
                                using (var readStream = file.OpenBinaryStream())
                                {
                                    readStream.CopyTo(ms);
                                    // Rewinding after CopyTo is needed because the copy leaves the
                                    // position at the end, and PriradorDoc would otherwise read
                                    // from there.
                                    ms.Position = 0;
                                }
                                var vdoc = new PriradorDoc(ms);
                                // The edit-permission check comes before ReplaceText, so a caller
                                // without the right gets UnauthorizedAccessException and nothing
                                // is saved.
                                EnsureCallerCanEdit(listItem, callerLogin);
                                // Only a MatchCase value of 1 makes the search case-sensitive; 0,
                                // 2 or any other value does not. ReplaceMode is an integer cast
                                // straight to the enum.
                                vdoc.ReplaceText(postData.OldValue, postData.NewValue, postData.MatchCase == 1, (ReplaceMode)postData.ReplaceMode);
                                // The stream is rewound again so Files.Add reads it from the
                                // start, and true overwrites the file at its existing URL.
                                ms.Position = 0;
                                currentWeb.Files.Add(file.Url, ms, true);
                            }
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Updates the media component in the content control.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void WordUpdate(WordUpdateModel postData)
        {
            postData.Validate();
            var callerLogin = GetCallerLogin();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
                {
                    using (var currentWeb = site.OpenWeb())
                    {
                        currentWeb.RunUnsafeUpdates(() =>
                        {
                            // The lookup and checks below are the same as in WordTextReplace: GUID
                            // list ID, existing named file, Word Open XML extension, openable.
                            var theList = currentWeb.Lists[new Guid(postData.TargetList)];
                            var listItem = theList.GetItemById(postData.ItemID);
                            var file = listItem.File;
                            if (file == null || !file.Exists)
                            {
                                throw new Exception("Cannot find file");
                            }
                            if (string.IsNullOrEmpty(file.Name))
                            {
                                throw new Exception("File name is empty");
                            }
                            if (!file.Name.EndsWith(".docx", StringComparison.CurrentCultureIgnoreCase) &&
                                !file.Name.EndsWith(".docm", StringComparison.CurrentCultureIgnoreCase) &&
                                !file.Name.EndsWith(".dotx", StringComparison.CurrentCultureIgnoreCase) &&
                                !file.Name.EndsWith(".dotm", StringComparison.CurrentCultureIgnoreCase))
                            {
                                throw new Exception(
                                    string.Format("Unknown document format{0}.", file.Name));
                            }
                            if (!file.CanOpenFile(true))
                            {
                                throw new Exception("Cannot open file");
                            }

                            using (var ms = new MemoryStream())
                            {
                                using (var readStream = file.OpenBinaryStream())
                                {
                                    readStream.CopyTo(ms);
                                    ms.Position = 0;
                                }
                                var vdoc = new PriradorDoc(ms);
                                // As in WordTextReplace, edit permission is confirmed after
                                // loading and before the control is changed.
                                EnsureCallerCanEdit(listItem, callerLogin);
                                // The control is found by ControlName, and the integer Format is
                                // cast to ValueType to say how Value is applied.
                                vdoc.UpdateControl(postData.ControlName, postData.Value, (ValueType)postData.Format);
                                ms.Position = 0;
                                // Rewinding and then saving with overwrite replaces the original
                                // file with the updated bytes.
                                currentWeb.Files.Add(file.Url, ms, true);
                            }
                        });
                    }
                }
            });
        }

        /// <summary>
        /// A missing context, web or current user ends the call with UnauthorizedAccessException,
        /// so an anonymous request cannot reach the elevated code.
        /// </summary>
        private static string GetCallerLogin()
        {
            var context = SPContext.Current;
            if (context == null || context.Web == null || context.Web.CurrentUser == null)
            {
                throw new UnauthorizedAccessException("Access denied");
            }
            return context.Web.CurrentUser.LoginName;
        }

        private static void EnsureCallerCanEdit(SPListItem listItem, string callerLogin)
        {
            // The masked value must equal EditListItems exactly, so the check passes only when
            // that permission bit is in the caller's effective permissions on this item, whatever
            // other rights they hold.
            if ((listItem.GetUserEffectivePermissions(callerLogin) & SPBasePermissions.EditListItems) != SPBasePermissions.EditListItems)
            {
                throw new UnauthorizedAccessException("Access denied");
            }
        }
    }
}
