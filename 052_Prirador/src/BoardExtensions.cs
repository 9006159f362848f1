/*
 * Extension helpers for a SharePoint-hosted Kanban board: they gate list and item work behind
 * permission checks, decide board access from configured users and groups, expand users, groups
 * and user fields to e-mail addresses, keep label definitions in step with a multi-choice field,
 * and preview or run bulk actions over list items. The permission runners nest:
 * CheckItemPermissionsAndRun calls CheckListPermissionsAndRun, which opens the web, and the item
 * callback runs inside the list callback. Bulk actions build one CAML query in GetActionQuery,
 * which PreviewAction and ExecuteAction both use. Board access checks read the current user from
 * SPContext, so they need a request context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Model;
using Prirador.KanbanTaskManager.Model.Dto;

internal static class BoardExtensions
{
    public const string GroupLabel = "Is group";
    public const string FieldLabel = "Is field";

    public static string LogoPrefix = "logoImg_";
    public static string LogoImageField = "LogoImage";
    public static string AttachmentsField = "Attachments";
    /// <summary>
    /// Sixteen label colours; AddMissingLabels gives each new label the first colour no existing
    /// label uses, and falls back to the first entry once all are taken.
    /// </summary>
    public static string[] ColorPalette = new string[] {"#828fd2", "#3db6a1", "#fff343", "#Fb635c", "#Ba68c8", "#59c4f6",
        "#A8d476", "#Ffb03b", "#F06292", "#76a7e4", "#81c784", "#F7dc47", "#A37ed4", "#22d4ca", "#D8e468", "#ff855e"};
    public static string ImageLibraryName = "PriradorImgs";

    /// <summary>
    /// For massive actions
    /// </summary>
    internal delegate void RefreshHandler();

    /// <summary>
    /// PostTask for items delegate
    /// </summary>
    internal delegate void WebListHandler(SPWeb web, SPList list);

    /// <summary>
    /// PostTask for item delegate
    /// </summary>
    internal delegate void WebListItemHandler(SPWeb web, SPList list, SPListItem item);

    /// <summary>
    /// Turns a Guid into its lowercase hyphenated text, trimming any leading or trailing braces.
    /// </summary>
    internal static string GuidToPlainString(this Guid guid)
    {
        return guid.ToString().ToLower().Trim('{', '}');
    }

    /// <summary>
    /// Selector by value
    /// </summary>
    internal static void SelectItemByValue(this DropDownList ddl, string value)
    {
        // Clearing first ensures at most one entry stays selected; if no value matches exactly
        // (case-sensitive), the list ends with nothing selected.
        ddl.ClearSelection();
        foreach (ListItem item in ddl.Items)
        {
            if (item.Value.Equals(value))
            {
                item.Selected = true;
                break;
            }
        }
    }

    /// <summary>
    /// Returns true when any product id installed on the local farm equals one of the five ids
    /// listed below.
    /// </summary>
    internal static bool HasRequiredProducts(this SPFarm farm)
    {
        var productIds = new[]
        {
            new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"),
            new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"),
            new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"),
            new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"),
            new Guid("716578d2-2029-4ff2-8053-637391a7e683")
        };
        return SPFarm.Local.Products.Any(productIds.Contains);
    }

    /// <summary>
    /// Safe enter to list
    /// </summary>
    internal static void CheckListPermissionsAndRun(this Info info, SPBasePermissions[] permissions, SPSite currentSite, StringBuilder debugBuilder, WebListHandler action)
    {
        // The debug builder gets a marker before each step, so a caller can tell how far the
        // method got if an exception escapes.
        debugBuilder.Append($"open web; ");
        using (var web = currentSite.OpenWeb(info.siteURL))
        {
            debugBuilder.Append($"DoesUserHavePermissions; ");
            if (web.DoesUserHavePermissions(SPBasePermissions.Open))
            {
                // Enables unsafe updates on the web opened here, so callbacks may write to the
                // list or item even on GET requests.
                web.AllowUnsafeUpdates = true;
                debugBuilder.Append($"Get List; ");

                // Looks the list up by the id in info; a malformed id string makes the Guid
                // constructor throw before any callback runs.
                var list = web.Lists.GetList(new Guid(info.listID), true, true);
                // The caller needs every permission in the array on the list; if even one is
                // missing the action is skipped silently, with no error or return value.
                if (permissions != null && permissions.Length > 0)
                {
                    var counter = permissions.Count(perm => list.DoesUserHavePermissions(perm));
                    if (counter == permissions.Count())
                    {
                        action(web, list);
                    }
                }
                else
                {
                    // A null or empty permission array means only the web-level Open check above
                    // applies.
                    action(web, list);
                }
            }
        }
    }


    /// <summary>
    /// Safe enter to item 
    /// </summary>
    internal static void CheckItemPermissionsAndRun(this Info info, SPBasePermissions[] permissions, SPSite currentSite, StringBuilder debugBuilder, WebListItemHandler action)
    {
        // Reuses the list runner with Open as the only list requirement, then checks the requested
        // permissions on the single item inside that callback.
        info.CheckListPermissionsAndRun(new[] { SPBasePermissions.Open }, currentSite, debugBuilder, (web, list) =>
        {
            debugBuilder.Append($"itemID {info.itemID}; ");
            // The item is read by numeric id; an id with no matching item in the list throws here,
            // inside the list callback.
            var item = list.GetItemById(info.itemID);
            if (permissions != null && permissions.Length > 0)
            {
                var counter = permissions.Count(perm => item.DoesUserHavePermissions(perm));
                if (counter == permissions.Count())
                {
                    action(web, list, item);
                }
            }
            else
            {
                action(web, list, item);
            }
        });
    }

    /// <summary>
    /// Check if the current user exists in one of the groups
    /// </summary>
    /// <returns></returns>
    public static bool CanUserAccessBoard(this PermissionDefinition configPermissions)
    {
        // An unset or empty access list opens the board to everyone, and site collection admins
        // always get in; unlike CanUserManageBoard, CurrentUser is not null-checked here.
        if ((configPermissions.BoardAccess == null) || (configPermissions.BoardAccess.Count() == 0) || (SPContext.Current.Web.CurrentUser.IsSiteAdmin))
        {
            return true;
        }
        // Board owners are merged into the access list, so an owner can always open the board even
        // when not listed for access.
        return (configPermissions.BoardOwners != null) ? BoardExtensions.IsCurrentUserInBoardGroups(configPermissions.BoardAccess.Union(configPermissions.BoardOwners).ToList(), SPContext.Current.Web) : BoardExtensions.IsCurrentUserInBoardGroups(configPermissions.BoardAccess, SPContext.Current.Web);
    }

    /// <summary>
    /// Check if the current user exists in one of the groups
    /// </summary>
    /// <returns></returns>
    public static bool CanUserManageBoard(this PermissionDefinition configPermissions)
    {
        // No configured owners means anyone may manage the board; a site admin passes too, and
        // here a null current user is checked before IsSiteAdmin is read.
        if (
               (configPermissions.BoardOwners == null)
            || (configPermissions.BoardOwners.Count() == 0)
            || ((SPContext.Current.Web.CurrentUser != null) && (SPContext.Current.Web.CurrentUser.IsSiteAdmin)))
        {
            return true;
        }

        return BoardExtensions.IsCurrentUserInBoardGroups(configPermissions.BoardOwners, SPContext.Current.Web);
    }


    /// <summary>
    /// Get user email list from group
    /// </summary>
    /// <param name="permissionList"></param>
    public static List<string> ExpandToEmails(this List<UserData> permissionList, SPWeb web, SPItemEventDataCollection afterProperties = null, SPListItem currentItem = null)
    {
        // Starts with direct user entries that carry an e-mail; group and field entries are
        // expanded below, and duplicate addresses are kept.
        var mailList = new List<string>(permissionList.Where(item => (!string.IsNullOrEmpty(item.email) && !item.IsGroup && !item.IsField)).Select(item => item.email));
        foreach (var groupUser in permissionList.Where(item => item.IsGroup))
        {

            // Site groups are resolved by id; plain members contribute their e-mail, while
            // domain-group members need a directory lookup.
            var users = web.SiteGroups.GetByID(groupUser.id).Users.Cast<SPUser>();
            mailList.AddRange(users
                .Where(item => !item.IsDomainGroup)
                .Select(a => a.Email)
                .Where(em => !string.IsNullOrWhiteSpace(em)));
            foreach (var internalUser in users.Where(item => item.IsDomainGroup))
            {
                // The domain-group login equal to this literal is skipped and never expanded.
                if (internalUser.LoginName != "c:0(.s|true")
                {
                    bool flag2;
                    // Expands the domain group to at most 100 principals; the out flag telling
                    // whether more exist is not used.
                    var t = SPUtility.GetPrincipalsInGroup(web, internalUser.LoginName, 100, out flag2);
                    foreach (SPPrincipalInfo info in t)
                    {
                        if (!string.IsNullOrWhiteSpace(info.Email))
                        {
                            mailList.Add(info.Email);
                        }
                        else
                        {
                            // When the directory entry has no e-mail, the principal is ensured as
                            // a site user and that profile's e-mail is used instead.
                            SPUser user = web.EnsureUser(info.LoginName);
                            if (!string.IsNullOrWhiteSpace(user.Email))
                            {
                                mailList.Add(user.Email);
                            }
                        }
                    }
                }
            }
        }

        // Field entries name a user column by internal name; they are expanded only when both the
        // incoming event properties and the item are supplied.
        if(afterProperties!= null  && currentItem!= null)
        {
            foreach (var userFromField in permissionList.Where(item => item.IsField))
            {
                var field = (SPFieldUser)currentItem.Fields.GetFieldByInternalName(userFromField.login);
                // The new value from the event properties wins over the stored item value, e.g. a
                // user field changed in an ItemUpdating event is read from afterProperties.
                var value =(afterProperties[userFromField.login] ?? currentItem[userFromField.login]) ?? "";
                var userCollection = value.ToString();
                
                if (!string.IsNullOrWhiteSpace(userCollection))
                {

                    mailList.AddRange(FieldHelper.ToSPFieldUserValueCollection(field, userCollection));
                }
            }
        }
        return mailList;
    }

    /// <summary>
    /// Check if the current user exists in one of the groups
    /// </summary>
    /// <param name="permissionList"></param>
    /// <returns></returns>
    public static bool IsCurrentUserInBoardGroups(this List<UserData> permissionList, SPWeb web)
    {
        bool hasPermissions = false;

        var userLogin = SPContext.Current.Web.CurrentUser.LoginName;


        // Direct user entries need an e-mail or a login; group and field entries are handled
        // separately or ignored.
        var users = permissionList.Where(item => (!string.IsNullOrEmpty(item.email) || !string.IsNullOrEmpty(item.login)) && !item.IsGroup && !item.IsField);


        hasPermissions = hasPermissions || users.Select(item => new Tuple<string, string>(item.email, item.login))
                                                .Any(item =>
                                                {
                                                    if (string.IsNullOrWhiteSpace(item.Item1))
                                                    {
                                                        return userLogin.ToLower().EndsWith("|" + item.Item2.ToLower());
                                                    }
                                                    // Entries with an e-mail match when it equals the
                                                    // current user's e-mail, ignoring case; a user
                                                    // without an e-mail is compared as an empty string.
                                                    return item.Item1.ToLower() == (SPContext.Current.Web.CurrentUser.Email ?? string.Empty).ToLower();
                                                });


        if (!hasPermissions)
        {
            var groups = permissionList.Where(item => item.IsGroup);
            if (groups != null && groups.Count() > 0)
            {
                foreach (var userGroup in groups)
                {
                    // Group membership is checked only when no direct entry matched, and the loop
                    // stops at the first group containing the current user.
                    hasPermissions = web.SiteGroups.GetByID(userGroup.id).ContainsCurrentUser;

                    if (hasPermissions)
                    {
                        break;
                    }
                }
            }
        }

        return hasPermissions;
    }

    public static string FormatDate(this DateTime? date, bool ext = false)
    {
        try
        {
            // Null yields an empty string, ext false gives the short date and ext true the full
            // date-time text of the current culture.
            return date == null ? string.Empty : !ext ? date.Value.ToShortDateString() : date.ToString();
        }
        catch (Exception exc)
        {
            // Any formatting failure is returned as the exception message, so the caller receives
            // text instead of an exception.
            return exc.Message;
        }
    }

    /// <summary>
    /// Fix labels list and add new from field
    /// </summary>
    public static bool AddMissingLabels(this List<LabelDefinition> updatedConfigLabels, SPFieldMultiChoice field)
    {
        // Choice text is compared to label names after trimming and lowercasing in all three
        // passes below.
        var choicesFieldLabels = field.Choices.Cast<string>().ToList();

        var listId = field.ParentList.ID.ToString();
        // First pass: labels with no list id whose name matches a choice of this field are claimed
        // for the field's list.
        updatedConfigLabels.ForEach(item =>
        {
            if (item.ListID == null && choicesFieldLabels.Any(fillInFieldName => fillInFieldName.Trim().ToLower() == item.Name.Trim().ToLower()))
            {
                item.ListID = listId;
            }
        });

        var canSave = false;

        // Second pass: every choice with no label bound to this list gets a new label; only these
        // additions set the return value to true.
        foreach (var labelFromFieldBillIn in choicesFieldLabels)
        {
            if (!updatedConfigLabels.Any(labelConfigItem => labelConfigItem.Name.Trim().ToLower() == labelFromFieldBillIn.Trim().ToLower() && labelConfigItem.ListID == listId))
            {
                var color = ColorPalette.FirstOrDefault(colorItem => (updatedConfigLabels.Any(labelConfigItem => labelConfigItem.Color == colorItem) == false));
                if (color == null)
                {
                    color = ColorPalette.FirstOrDefault();
                }
                updatedConfigLabels.Add(new LabelDefinition() { Color = color, Name = labelFromFieldBillIn, ListID = listId });
                canSave = true;
            }
        }

        // Third pass: labels of this list are hidden when their choice has been removed from the
        // field and shown again when it is present.
        updatedConfigLabels.ForEach(updatedLabel =>
        {
            if (updatedLabel.ListID == listId)
            {
                updatedLabel.Hidden = !choicesFieldLabels.Any(labelFromFieldBillIn => labelFromFieldBillIn.Trim().ToLower() == updatedLabel.Name.Trim().ToLower());
            }
        });

        return canSave;
    }

    /// <summary>
    /// Get items query for action
    /// </summary>
    /// <param name="action"></param>
    /// <param name="index"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    private static SPListItemCollection GetActionQuery(this ActionDefinition action, int index, SPList list, BoardConfig conf, string helpName = "", uint rowLimit = 5000)
    {
        #region columns compare

        // With no name given, a user-type effector targets the configured user field; any other
        // type targets the swimlane field.
        if (string.IsNullOrWhiteSpace(helpName))
        {
            helpName = (action.Data[index].EffectorField.ConditionField.ToLower() == "user") ? conf.UserField : conf.Swimlanes.Field.InternalName;
        }

        var queries = new List<string>();
        // The interpolated strings turn doubled braces into single ones, leaving {0}, {1} and {2}
        // as placeholders for String.Format.
        var queryTemplate = $"<{{0}}><FieldRef Name='{{1}}'/><Value Type='Text'>{{2}}</Value></{{0}}>";
        var queryTemplateForLookup = $"<{{0}}><FieldRef Name='{{1}}' LookupId='TRUE' /><Value Type='Lookup'>{{2}}</Value></{{0}}>";
        var isNullTemplate = $"<IsNull><FieldRef Name='{{0}}' /></IsNull>";

        foreach (var cond in action.Data[index].Fields)
        {
            // The effector condition excludes items that already hold the target value, so an
            // action only touches items it would change.
            if (cond.IsEffector)
            {
                // user column
                if (cond.ConditionField == "user")
                {
                    if (cond.UserValue != null && cond.UserValue.Length > 0)
                    {
                        string userQuery = null;
                        foreach (var user in cond.UserValue)
                        {
                            // Joins one NotIncludes per user with Or, so an item is matched when it
                            // lacks any of the target users, compared by lookup id.
                            var notIncludes = $"<NotIncludes><FieldRef Name='{helpName}' LookupId='TRUE'/><Value Type='Lookup'>{user.id}</Value></NotIncludes>";
                            userQuery = userQuery == null ? notIncludes : "<Or>" + userQuery + notIncludes + "</Or>";
                        }
                        queries.Add(userQuery);
                    }
                }
                else
                {
                    // swimlanes or column
                    if (cond.ConditionField == "swimlane" && conf.Swimlanes.Field.IsLookupField)
                    {
                        // Lookup swimlanes are compared by lookup id rather than display text;
                        // every value is XML-escaped before it goes into the CAML.
                        queries.Add(String.Format(queryTemplateForLookup, "Neq", helpName, SecurityElement.Escape(action.Data[index].EffectorField.LookupValue)));
                    } else
                    {
                        queries.Add(String.Format(queryTemplate, "Neq", helpName, SecurityElement.Escape(action.Data[index].EffectorField.StringValue)));
                    }
                }
            }
            else
            {
                // column or swimlanes
                var fieldName = cond.ConditionField == "column" ? conf.ColumnFieldName :
                    cond.ConditionField == "swimlane" ? conf.Swimlanes.Field.InternalName : "";
                var isLookup = cond.ConditionField == "swimlane" ? conf.Swimlanes.Field.IsLookupField : false;
                // Ordinary conditions use their own operator; a lookup field with a lookup value
                // compares by id, a text field with a value compares as text.
                if (isLookup && !String.IsNullOrWhiteSpace(cond.LookupValue))
                {
                    queries.Add(String.Format(queryTemplateForLookup, cond.ConditionOperator, fieldName, SecurityElement.Escape(cond.LookupValue)));
                } else if (!isLookup && !String.IsNullOrWhiteSpace(cond.StringValue)) 
                {
                    queries.Add(String.Format(queryTemplate, cond.ConditionOperator, fieldName, SecurityElement.Escape(cond.StringValue)));
                } else
                {
                    // With no usable value, the condition also accepts empty fields: for column Eq
                    // with no text, items whose column is null or equals "" both match.
                    string queryIsNull = String.Format(isNullTemplate, fieldName);
                    string queryCases = String.Format(queryTemplate, cond.ConditionOperator, fieldName, SecurityElement.Escape(cond.StringValue));

                    queries.Add($"<Or>{queryIsNull}{queryCases}</Or>");
                }
            }
        }

        // Conditions are chained pairwise with And; three conditions A, B and C become <And><And>A
        // B</And> C</And>.
        var query = queries.FirstOrDefault();
        foreach (var item in queries.Skip(1))
        {
            query = "<And>" + query + item + "</And>";
        }

        var checker = new SPQuery()
        {
            RowLimit = rowLimit,
            Query = $"<Where>{query}</Where>"
        };

        #endregion

        // The row limit caps the items returned: 5000 by default, and 3 when PreviewAction calls
        // it.
        return list.GetItems(checker);
    }

    /// <summary>
    /// Preview action
    /// </summary>
    public static ActionPreviewResultRow PreviewAction(this ActionDefinition action, int index, SPList list, BoardConfig conf)
    {
        // Builds a dry-run report for the list and changes nothing.
        var result = new ActionPreviewResultRow() { listTitle = list.Title };

        #region columns update
        var actionField = action.Data[index].EffectorField;
        var helpName = (actionField.ConditionField.ToLower() == "user") ? conf.UserField : conf.Swimlanes.Field.InternalName;

        // Limits the preview to three items, so it shows a sample rather than a count of affected
        // items.
        var globalQuery = GetActionQuery(action, index, list, conf, helpName: helpName, rowLimit: 3);
        foreach (SPListItem item in globalQuery)
        {

            // Before is the current value of the target field; after is the effector's text value,
            // or else its user names joined by commas.
            result.data.Add(new ActionPreviewResultRowData()
            {
                id = item.ID,
                title = item.Title ?? "",
                before = $"{item[helpName]}",
                after = !string.IsNullOrWhiteSpace(actionField.StringValue) ? actionField.StringValue :
                    (actionField.UserValue != null ? String.Join(",", actionField.UserValue.Select(user => user.name).ToArray())  : "")
            });
        }

        #endregion

        return result;
    }
    /// <summary>
    /// Start action (update items)
    /// </summary>
    public static string ExecuteAction(this ActionDefinition action, int index, SPList list, BoardConfig conf)
    {
        try
        {
            #region columns update
            // The target field is chosen the same way as in PreviewAction, so preview and
            // execution match the same items.
            var helpName = (action.Data[index].EffectorField.ConditionField.ToLower() == "user") ? conf.UserField : conf.Swimlanes.Field.InternalName;
            var globalQuery = GetActionQuery(action, index, list, conf, helpName);

            foreach (SPListItem item in globalQuery)
            {
                // A new DisabledItemEventsScope wraps each item update and is disposed before the
                // next item.
                using (new Prirador.KanbanTaskManager.EventReceiver.DisabledItemEventsScope())
                {
                    // Writes the action's values into the item in memory; the Update call below
                    // saves them.
                    ListItemExtensions.ApplyActionData(item, index, conf, action, true);
                    item.Update();
                }
            }
            #endregion

            // Success and failure both come back as text; items updated before an exception are
            // not rolled back here.
            return "Done";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
