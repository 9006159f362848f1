/*
 * Helpers for writing to list items. Bulk-update text made of "Field=value" lines is parsed into a
 * map from field name to value, where [%Field%] or <%Field%> tokens take the item's current
 * values, and each entry is then written through SetFieldValue, which handles title, moderation,
 * content type, user and date fields specially. The BulkUpdateAnd* methods apply that map and save
 * the item; when moderation fields are named and the item has a file, they try a reflected
 * UpdateInternal call first. ImportRows builds one item per data reader row from a column mapping.
 * Other helpers start auto-start workflows, check files out and in, find fields, and read values
 * from earlier versions.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Prirador.Sharepoint.Activities.Utils;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Workflow;

namespace Prirador.Sharepoint.Activities.Utils
{
    internal static class ListItemHelper
    {
        #region Public Methods and Operators

        /// <summary>
        /// Starts only the associations marked to auto-start on change, never those marked for
        /// creation only.
        /// </summary>
        public static void StartWorkflowsForItem(SPListItem listItem)
        {
            ListItemHelper.StartWorkflows(listItem, false, true);
        }

        public static void StartWorkflows(SPListItem listItem, bool onCreate, bool onChange)
        {
            if (listItem == null)
            {
                throw new ArgumentNullException("listItem");
            }

            listItem.EnsureWorkflowInformation();
            var workflowManager = listItem.Web.Site.WorkflowManager;
            SPWorkflowAssociationCollection workflowAssociations;
            workflowAssociations = listItem.ParentList.WorkflowAssociations;
            // Associations bound to the list are started first, then those bound to the item's
            // content type when it has one.
            for (int i = 0; i < workflowAssociations.Count; i++)
            {
                var listAssociation = workflowAssociations[i];
                ListItemHelper.StartWorkflowIfAutoStart(listItem, onCreate, onChange, workflowManager, listAssociation);
            }

            if (listItem.ContentType != null)
            {
                SPWorkflowAssociationCollection spWorkflowAssociationCollection;
                spWorkflowAssociationCollection = listItem.ContentType.WorkflowAssociations;
                for (int i = 0; i < spWorkflowAssociationCollection.Count; i++)
                {
                    var contentTypeAssociation = spWorkflowAssociationCollection[i];
                    ListItemHelper.StartWorkflowIfAutoStart(listItem, onCreate, onChange, workflowManager, contentTypeAssociation);
                }
            }
        }

        private static void StartWorkflowIfAutoStart(SPListItem listItem, bool onCreate, bool onChange, SPWorkflowManager workflowManager, SPWorkflowAssociation association)
        {
            // An association starts when it auto-starts on change and onChange is set, or when it
            // auto-starts on create and onCreate is set. An exception from one association is
            // swallowed so that the remaining associations are still tried.
            try
            {
                if (association.AutoStartChange && onChange != false || association.AutoStartCreate && onCreate != false)
                {
                    workflowManager.StartWorkflow(listItem, association, association.AssociationData, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only sets values on the item in memory; the caller must save it afterwards, as the
        /// BulkUpdateAnd* methods do. When a field name appears twice, the later line wins.
        /// </summary>
        public static void ApplyBulkUpdate(SPListItem currentItem, string bulkUpdate)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            if (bulkUpdate == null)
            {
                throw new ArgumentNullException("bulkUpdate");
            }

            string value;
            // The whole text, tokens included, is parsed before any field is written, so tokens
            // read the item's values as they were before this update.
            var values = ListItemHelper.ParseBulkUpdate(currentItem, bulkUpdate);
            foreach (string fieldName in values.Keys)
            {
                value = values[fieldName];
                ListItemHelper.SetFieldValue(currentItem, fieldName, value);
            }
        }

        /// <summary>
        /// Special names are checked before any field lookup: vti_title maps to Title, and two
        /// ModerationInformation names go to the moderation data. Every other name goes through
        /// FindField, and a name that matches no field is ignored without error.
        /// </summary>
        internal static void SetFieldValue(SPListItem item, string fieldName, string value)
        {
            if (fieldName == "vti_title")
            {
                item[SPBuiltInFieldId.Title] = value;
                return;
            }

            if (fieldName == "ModerationInformation.Status")
            {
                SPModerationStatusType status;
                // Enum.Parse is case-sensitive and accepts either a member name or a numeric
                // string such as "0"; any other text throws, and the exception ends the whole bulk
                // update.
                status = (SPModerationStatusType)Enum.Parse(typeof(SPModerationStatusType), value);
                item.ModerationInformation.Status = status;
                return;
            }
            if (fieldName == "ModerationInformation.Comment")
            {
                item.ModerationInformation.Comment = value;
                return;
            }

            SPField field = ListItemHelper.FindField(item.Fields, fieldName);

            if (field != null)
            {
                // Content type fields are handled here only when the list has content types
                // enabled. The value is looked up as a content type name in the list, and that
                // content type's Name is written. If the lookup fails in any way, including when
                // the name is not found and ct is null, the raw text is written instead.
                if (item.ParentList.ContentTypesEnabled)
                {
                    if (field.Id == SPBuiltInFieldId.ContentType || field.Id == SPBuiltInFieldId.ContentTypeId)
                    {
                        try
                        {
                            var ct = item.ParentList.ContentTypes[value];
                            item[field.Id] = ct.Name;
                        }
                        catch (Exception)
                        {
                            item[field.Id] = value;
                        }

                        return;
                    }
                }

                if (field.Type == SPFieldType.User && !(value.Contains(";#")))
                {
                    if (((SPFieldUser)field).AllowMultipleValues)
                    {
                        var userValues = new SPFieldUserValueCollection();

                        foreach (string entity in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            SPPrincipal principal;
                            // Every entry must resolve. ResolvePrincipal returns null when neither
                            // a user nor a group matches, and reading principal.ID then throws a
                            // NullReferenceException.
                            principal = UserResolver.ResolvePrincipal(item.Web, entity);
                            userValues.Add(new SPFieldUserValue(item.Web, principal.ID, string.Empty));
                        }

                        item[field.Id] = userValues;
                        return;
                    }
                    else
                    {
                        SPPrincipal singlePrincipal;
                        singlePrincipal = UserResolver.ResolvePrincipal(item.Web, value);
                        // The principal object is stored directly, so a name that cannot be
                        // resolved stores null.
                        item[field.Id] = singlePrincipal;
                        return;
                    }
                }
                else if (field.Type == SPFieldType.DateTime)
                {
                    // Empty text or the minimum DateTime in ISO form clears the field by storing
                    // null; any other text is assigned as a string.
                    if (value == "0001-01-01T00:00:00Z" || string.IsNullOrEmpty(value))
                    {
                        value = null;
                    }

                    item[field.Id] = value;
                    return;
                }

                // Every other field type receives the raw string.
                item[field.Id] = value;
            }
        }

        internal static Dictionary<string, string> ParseBulkUpdate(SPListItem item, string bulkUpdate)
        {
            if (bulkUpdate == null)
            {
                throw new ArgumentNullException("bulkUpdate");
            }

            // In .NET multiline mode, ^ only matches after '\n'. Replacing each '\r' with the
            // newline sequence lets lines separated only by '\r' start new entries; "\r\n" becomes
            // "\r\n\n", which leaves a blank line that no field name can match.
            bulkUpdate = bulkUpdate.Replace("\r", Environment.NewLine);
            string input = bulkUpdate;
            var result = new Dictionary<string, string>();

            // A new entry starts at any line that begins with a word character or '{', continues
            // with word characters, spaces, '-', braces, '_', '/', '#' or ':', and is followed by
            // '='. A value therefore runs across following lines until the next such line, and any
            // text before the first field line is dropped.
            var update = new Regex(@"^(?<fieldName>(\w|{)(\w|\x20|-|\{|\}|_|/|#|:)*)=", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
            var matches = update.Matches(input);
            if (matches.Count > 0)
            {
                // Each value ends where the next field name starts, and the last value runs to the
                // end of the text. Text with no matches gives an empty map.
                for (int i = 0; i < matches.Count - 1; i++)
                {
                    Match m = matches[i];
                    Match next = matches[i + 1];
                    ListItemHelper.AddFieldValue(result, item, bulkUpdate, m, next);
                }

                Match last = matches[matches.Count - 1];
                ListItemHelper.AddLastFieldValue(result, item, bulkUpdate, last);
            }

            return result;
        }

        private static void AddFieldValue(Dictionary<string, string> result, SPListItem item, string bulkUpdate, Match match, Match nextMatch)
        {
            var fieldName = match.Groups["fieldName"].Value.Trim();
            if (!string.IsNullOrEmpty(fieldName))
            {
                // The length stops one character short of the next field name, leaving out the
                // '\n' that ends the line, and TrimEnd removes any remaining '\r' or '\n'. For
                // "A=1\r\n\nB=2", A starts at 0 with match length 2 and B starts at 6, so the
                // substring is (6 - 2) - 1 = 3 characters, "1\r\n", which trims to "1".
                string value = bulkUpdate.Substring(match.Index + match.Length, (nextMatch.Index - (match.Index + match.Length)) - 1);
                value = value.TrimEnd(new[] { '\r', '\n' });
                value = ListItemHelper.ReplaceFieldTokens(item, value);
                result[fieldName] = value;
            }
        }

        private static void AddLastFieldValue(Dictionary<string, string> result, SPListItem item, string bulkUpdate, Match match)
        {
            var fieldName = match.Groups["fieldName"].Value.Trim();
            if (!string.IsNullOrEmpty(fieldName))
            {
                string value = bulkUpdate.Substring(match.Index + match.Length);
                value = value.TrimEnd(new[] { '\r', '\n' });
                value = ListItemHelper.ReplaceFieldTokens(item, value);
                result[fieldName] = value;
            }
        }

        /// <summary>
        /// Tokens are a field name between '%' signs, opened by '[' or '&lt;' and closed by ']' or
        /// '&gt;'; the opening and closing brackets are matched independently. For example
        /// "Ref-[%ID%]" on an item whose ID is 7 gives "Ref-7".
        /// </summary>
        private static string ReplaceFieldTokens(SPListItem item, string value)
        {
            if (item == null || string.IsNullOrEmpty(value))
            {
                return value;
            }

            var evaluator = new MatchEvaluator(match =>
            {
                var fieldName = match.Groups["fieldName"].Value.Trim();
                var cakeField = ListItemHelper.FindField(item.Fields, fieldName);
                if (cakeField != null)
                {
                    object cakeValue = item[cakeField.Id];
                    if (cakeValue != null)
                    {
                        // DateTime values are turned into ISO 8601 text by SPUtility so they can
                        // be written back to date fields. Unknown fields and null values become
                        // empty text.
                        if (cakeValue is DateTime)
                        {
                            return SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)cakeValue);
                        }
                        else
                        {
                            return cakeValue.ToString();
                        }
                    }
                }

                return string.Empty;
            });

            value = Regex.Replace(value, @"(<|\[)%(?<fieldName>[^%]+)%(]|>)", evaluator);

            return value;
        }

        /// <summary>
        /// Returns true only when this call checked the file out itself, which happens when the
        /// file is free and the list forces checkout. A file already checked out by the current
        /// user gives false, and one held by another user throws SPException. Users are compared by
        /// ID.
        /// </summary>
        public static bool CheckOutIfNeeded(SPFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            var removeCheckOut = false;
            var rootList = file.ParentFolder.ParentWeb.Lists[file.ParentFolder.ParentListId];
            var checkedOutBy = file.CheckedOutBy;
            if (checkedOutBy == null)
            {
                if (rootList.ForceCheckout)
                {
                    file.CheckOut();
                    removeCheckOut = true;
                }
            }
            else if (checkedOutBy.ID != rootList.ParentWeb.CurrentUser.ID)
            {
                throw new SPException("File Already Checked Out By Other User");
            }

            return removeCheckOut;
        }

        /// <summary>
        /// Checks the file in only when someone has it checked out and the list forces checkout; it
        /// does not check who holds it. Returns true when a check-in happened.
        /// </summary>
        public static bool CheckInIfCheckedOut(SPFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            var removeCheckIn = false;
            var checkedOutBy = file.CheckedOutBy;
            if (checkedOutBy != null)
            {
                var rootList = file.ParentFolder.ParentWeb.Lists[file.ParentFolder.ParentListId];
                if (rootList.ForceCheckout)
                {
                    file.CheckIn("File Uploaded using Prirador Bulk File Upload http://www.vendor.example");
                    removeCheckIn = true;
                }
            }

            return removeCheckIn;
        }

        /// <summary>
        /// Lookups are tried in this order: integer text as a position in the collection (not a
        /// field ID), GUID text as a field ID, the display title, and then the internal name. The
        /// integer and GUID lookups are not wrapped in try blocks, so a failure there propagates.
        /// Only the title and internal-name lookups fall through to null.
        /// </summary>
        public static SPField FindField(SPFieldCollection fields, string fieldName)
        {
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }

            if (string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            int id;
            if (int.TryParse(fieldName, out id))
            {
                return fields[id];
            }

            Guid gd;
            if (GuidHelper.TryParseGuid(fieldName, out gd))
            {
                return fields[gd];
            }

            try
            {
                return fields[fieldName];
            }
            catch
            {
            }

            try
            {
                return fields.GetFieldByInternalName(fieldName);
            }
            catch
            {
            }

            return null;
        }

        #endregion

        #region Methods

        private static void InvokeUpdateInternal(SPListItem item, bool systemUpdate, bool preserveVersion, Guid newGuid, bool migration, bool publish, bool noVersion, bool checkOut, bool checkIn, bool suppressAfterEvents)
        {
            Type type = typeof(SPListItem);
            // Looks up SPListItem's non-public UpdateInternal overload that takes two bools, a
            // Guid and six more bools, and passes the arguments in that order. If no such overload
            // exists, GetMethod returns null and Invoke throws NullReferenceException; exceptions
            // raised inside the method arrive wrapped in TargetInvocationException.
            MethodInfo method = type.GetMethod("UpdateInternal", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(bool), typeof(bool), typeof(Guid), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }, null);
            object[] values = new object[] { systemUpdate, preserveVersion, newGuid, migration, publish, noVersion, checkOut, checkIn, suppressAfterEvents };
            method.Invoke(item, values);
        }

        #endregion

        #region Public Methods and Operators

        public static void UpdateItemSilently(SPListItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Sets only the systemUpdate and migration flags to true, with an empty GUID.
            InvokeUpdateInternal(item, true, false, Guid.Empty, true, false, false, false, false, false);
        }

        public static void BulkUpdateAndSystemUpdate(SPListItem currentItem, string bulkUpdate)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            // ApplyBulkUpdate has already rejected a null bulkUpdate before the Contains call
            // below.
            ListItemHelper.ApplyBulkUpdate(currentItem, bulkUpdate);

            // The reflected update is tried only when the text contains "ModerationInformation."
            // anywhere, values included, and the item has a file. Any failure falls back to
            // SystemUpdate.
            if (bulkUpdate.Contains("ModerationInformation.") && currentItem.File != null)
            {
                try
                {
                    ListItemHelper.UpdateItemSilently(currentItem);
                }
                catch
                {
                    currentItem.SystemUpdate();
                }
            }
            else
            {
                currentItem.SystemUpdate();
            }
        }

        public static void BulkUpdateAndOverwriteVersion(SPListItem currentItem, string bulkUpdate)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            ListItemHelper.ApplyBulkUpdate(currentItem, bulkUpdate);

            // Same pattern as BulkUpdateAndSystemUpdate, but the save and the fallback use
            // UpdateOverwriteVersion.
            if (bulkUpdate.Contains("ModerationInformation.") && currentItem.File != null)
            {
                try
                {
                    ListItemHelper.UpdateItemSilently(currentItem);
                }
                catch
                {
                    currentItem.UpdateOverwriteVersion();
                }
            }
            else
            {
                currentItem.UpdateOverwriteVersion();
            }
        }

        public static void BulkUpdateAndUpdate(SPListItem currentItem, string bulkUpdate)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            ListItemHelper.ApplyBulkUpdate(currentItem, bulkUpdate);

            // Same pattern again, with a normal Update as the save and the fallback.
            if (bulkUpdate.Contains("ModerationInformation.") && currentItem.File != null)
            {
                try
                {
                    ListItemHelper.UpdateItemSilently(currentItem);
                }
                catch
                {
                    currentItem.Update();
                }
            }
            else
            {
                currentItem.Update();
            }
        }

        /// <summary>
        /// Creates one item per reader row; settings.StartWorkflows starts on-create workflows, and settings.ContinueOnError
        /// keeps the loop going after a row fails instead of rethrowing.
        /// </summary>
        public static void ImportRows(System.Data.IDataReader externalDataReader, Dictionary<string, string> mapping, SPList currentList, string fileName, FlagPair settings)
        {
            if (externalDataReader == null)
            {
                throw new ArgumentNullException("externalDatatReader");
            }

            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }

            if (currentList == null)
            {
                throw new ArgumentNullException("currentList");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Each row is saved with SystemUpdate before its workflows start. With
            // ContinueOnError, a failure while creating, saving or starting workflows for a row
            // skips that row only; an item whose field setting failed is never saved.
            while (externalDataReader.Read())
            {
                try
                {
                    var newItem = ListItemHelper.CreateItem(externalDataReader, mapping, currentList, fileName);
                    newItem.SystemUpdate();
                    if (settings.StartWorkflows)
                    {
                        ListItemHelper.StartWorkflows(newItem, true, false);
                    }
                }
                catch (Exception)
                {
                    if (!settings.ContinueOnError)
                    {
                        throw;
                    }
                }
            }
        }

        private static SPListItem CreateItem(System.Data.IDataReader externalDataReader, Dictionary<string, string> mapping, SPList currentList, string fileName)
        {
            SPListItem newItem;
            // Without a file name a plain item is added. With one, the Add overload is called with
            // fileName as its first argument and SPFileSystemObjectType.File.
            if (string.IsNullOrEmpty(fileName))
            {
                newItem = currentList.Items.Add();
            }
            else
            {
                newItem = currentList.Items.Add(fileName, SPFileSystemObjectType.File, null);
            }

            // Mapping keys are list field names checked with ContainsField. Values are either
            // constants prefixed with "DefaultValue:", so "DefaultValue:Open" writes "Open", or
            // the names of reader columns.
            foreach (string fieldName in mapping.Keys)
            {
                if (currentList.Fields.ContainsField(fieldName))
                {
                    var source = mapping[fieldName];
                    if (source.StartsWith("DefaultValue:"))
                    {
                        ListItemHelper.SetFieldValue(newItem, fieldName, source.Substring("DefaultValue:".Length));
                    }
                    else
                    {
                        try
                        {
                            // A column that does not exist makes GetOrdinal or the indexer throw;
                            // that exception is caught and the field is skipped. A DBNull value
                            // becomes empty text through ToString.
                            if (externalDataReader.GetOrdinal(source) != -1)
                            {
                                ListItemHelper.SetFieldValue(newItem, fieldName, externalDataReader[source] == null ? string.Empty : externalDataReader[source].ToString());
                            }
                        }
                        catch (ArgumentException)
                        {
                        }
                        catch (IndexOutOfRangeException)
                        {
                        }
                    }
                }
            }

            return newItem;
        }

        #endregion

        #region Methods

        /// <summary>
        /// SPListItemVersionCollection lists versions newest first, so index 0 is the current
        /// version. With versions holding C (current), B, B and A, FirstValue gives A,
        /// PreviousValue gives B and LastDifferent gives B. Any other mode returns the current
        /// value.
        /// </summary>
        internal static object GetFieldVersionValue(SPListItem currentItem, string fieldName, FieldVersionMode mode)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }

            var versions = currentItem.Versions;
            object result = currentItem[fieldName];
            SPListItemVersion version;
            FieldVersionMode currentMode = mode;
            switch (currentMode)
            {
                case FieldVersionMode.FirstValue:
                    // With an empty version collection this index is -1 and the lookup throws.
                    version = versions[versions.Count - 1];
                    result = version[fieldName];
                    break;

                case FieldVersionMode.PreviousValue:
                    // With a single version, the current version's value is returned.
                    var previousVersion = versions.Count > 1 ? versions[1] : versions[0];
                    result = previousVersion[fieldName];
                    break;

                case FieldVersionMode.LastDifferent:
                    // Walks from newest to oldest and returns the first value that differs from
                    // the current value under object.Equals; if none differs, the current value is
                    // kept.
                    foreach (SPListItemVersion currentVersion in versions)
                    {
                        if (!object.Equals(currentVersion[fieldName], result))
                        {
                            result = currentVersion[fieldName];
                            break;
                        }
                    }

                    break;
            }

            return result;
        }

        #endregion
    }
}
