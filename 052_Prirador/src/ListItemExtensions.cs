/*
 * Extension methods on SharePoint list items, item versions and board DTOs. They turn field values
 * into display text or HTML fragments for kanban cards, apply the board's configured action rules,
 * resolve user fields, and load parent and child records. The two field-value collectors resolve
 * each requested name, switch on the field's SharePoint type and build a dictionary keyed by
 * internal name. Many methods catch exceptions and return the message as the value, so a bad field
 * shows up as text rather than failing the call. ApplyActions hands each enabled rule to
 * ApplyActionData, which may write fields directly or through SetUserFieldValue; none of these
 * writers call Update, so the caller must save the item.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Dto;

internal static class ListItemExtensions
{
    /// <summary>
    /// Возвращает текстовое значение свойства, расширенное до внутреннего имени свойства
    /// </summary>
    /// <param name="item">Источник данных</param>
    /// <param name="propertyName">Внутреннее имя свойства</param>
    /// <returns>Текстовое значение</returns>
    public static string GetFieldDisplayText(this SPListItem item, string propertyName)
    {
        // Returns null, not an empty string, when the name is blank or the item lacks the field,
        // so callers can tell a missing field from an empty value.
        if (string.IsNullOrEmpty(propertyName) || !item.Fields.ContainsField(propertyName))
        {
            return null;
        }

        // Any exception below, such as a failed cast, is turned into its message and returned as
        // the display text.
        try
        {
            SPField field = item.Fields.GetFieldByInternalName(propertyName);
            switch (field.Type)
            {
                case SPFieldType.DateTime:
                    // Always passes false here, so dates use the short date form whatever the
                    // field's own display format is.
                    return item.GetDateText(propertyName, false);

                case SPFieldType.Invalid:
                    // Fields reporting type Invalid get this fixed word instead of their value.
                    return "Invalid";

                case SPFieldType.URL:
                    string result = String.Empty;
                    SPFieldUrl urlField = field as SPFieldUrl;
                    if (item[propertyName] != null)
                    {
                        // URL field values are stored as address and description separated by a
                        // comma. Index 0 is the address and index 1 the description, which keeps
                        // the space after the comma.
                        string[] str = item[propertyName].ToString().Split(',');
                        // Hyperlink format gives a text link. The other format renders the address
                        // as an image inside a link. Both forms attribute-encode the address and
                        // HTML-encode the description.
                        if (urlField.DisplayFormat == SPUrlFieldFormatType.Hyperlink)
                        {
                            result = "<a class='prirador-kanban-link' href='" + SPHttpUtility.HtmlUrlAttributeEncode(str[0]) + "' target='_blank'>" + SPHttpUtility.HtmlEncode(str[1]) + "</a>";
                        }
                        else
                        {
                            result = string.Format("<a class='prirador-kanban-link' href='{0}' title='{1}' target='_blank'><img src='{0}' alt='{1}'/></a>", SPHttpUtility.HtmlUrlAttributeEncode(str[0]), SPHttpUtility.HtmlEncode(str[1]));
                        }
                    }
                    // A null value yields an empty string.
                    return result;
                default:
                    // Other types use the field's own text rendering. A space is added after every
                    // semicolon, so multi-value text "A;B" reads "A; B".
                    return field.GetFieldValueAsText(item[propertyName]).Replace(";", "; ");
            }
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Возвращает текстовое значение свойства, расширенное до внутреннего имени свойства
    /// </summary>
    /// <param name="item">Источник данных</param>
    /// <param name="propertyName">Внутреннее имя свойства</param>
    /// <returns>Текстовое значение</returns>
    public static string GetRawValueText(this SPListItem item, string propertyName)
    {
        var value = string.Empty;

        // Returns the stored value's ToString() with no type-specific formatting. A blank name or
        // a null value gives an empty string.
        if (!string.IsNullOrEmpty(propertyName))
        {
            value = (item[propertyName] ?? "").ToString();
        }

        return value;
    }

    /// <summary>
    /// Возвращает текстовое значение свойства типа SPFieldDateTime, расширенное до внутреннего имени свойства
    /// </summary>
    /// <param name="item">Источник данных</param>
    /// <param name="propertyName">Внутреннее имя свойства</param>
    /// <param name="isISOFormat">Параметр управляет возвращением преобразованного в строку значение поля SPFieldDateTime в формате ISO</param>
    /// <returns>Текстовое значение</returns>
    public static string GetDateText(this SPListItem item, string propertyName, bool isISOFormat = false)
    {
        try
        {
            // A blank name gives an empty string without touching the item.
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                // The cast throws for a stored value that isn't a date; the catch then returns the
                // exception message as the text.
                DateTime? date = (DateTime?)item[propertyName];
                // Null gives an empty string. False gives the current culture's short date; true
                // gives the default DateTime.ToString(), which includes the time.
                return date == null ? "" : !isISOFormat ? date.Value.ToShortDateString() : date.ToString();
            }
            return "";
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

   /// <summary>
   /// Return the text of the given property for the given version
   /// </summary>
   /// <param name="item">sourcer</param>
   /// <param name="propertyName">internal name of the property</param>
   /// <param name="isISOFormat">bool flag that express the wanted format of the date time</param>
   /// <returns></returns>
    public static string GetVersionDateText(this SPListItemVersion item, string propertyName, bool isISOFormat = false)
    {
        try
        {
            // Formatting is left to BoardExtensions.FormatDate. A value that can't be cast to a
            // nullable date lands in the catch, and its message is returned.
            return BoardExtensions.FormatDate((DateTime?)item[propertyName], isISOFormat);
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Возвращает текстовые значения свойств списка, расширенное до внутреннего имени свойства
    /// </summary>
    /// <param name="item">Источник данных</param>
    /// <param name="propertyNames">Список внутренних имен свойств</param>
    /// <returns>Словарь: ключ - внутренние имя свойства, значение - текстовое значение</returns>
    public static Dictionary<string, string> GetVersionFieldValues(this SPListItemVersion item, List<string> propertyNames)
    {
        // Entries are added in the order of propertyNames, keyed by the resolved field's internal
        // name rather than the requested name.
        var fields = new Dictionary<string, string>();
        var fieldsList = item.Fields;

        if (propertyNames != null)
        {
            // Names that FieldHelper.GetFieldOrNull doesn't resolve are skipped, so the result can
            // hold fewer entries than names requested.
            propertyNames.ForEach(pName =>
            {
                var f = FieldHelper.GetFieldOrNull(fieldsList, pName);
                if (f != null)
                {
                    var propertyName = f.InternalName;
                    // When a field's name is already a key, the parent list's ID is appended to
                    // form a second key. For example, a repeated "Title" is stored under "Title"
                    // followed by the list ID, so the repeat doesn't collide on Add.
                    var key = propertyName + (fields.ContainsKey(propertyName) ? item.ListItem.ParentList.ID.ToString() : "");
                    try
                    {
                        switch (f.Type)
                        {
                            case SPFieldType.DateTime:
                                // Version dates always pass false and use the short form, unlike
                                // GetItemFieldValues, which follows each field's display format.
                                fields.Add(key, item.GetVersionDateText(propertyName, false));
                                break;
                            case SPFieldType.User:
                                // People names are rendered as text, with a space added after each
                                // separating semicolon.
                                fields.Add(key, f.GetFieldValueAsText(item[propertyName]).Replace(";", "; "));
                                break;
                            case SPFieldType.URL:
                                string result = String.Empty;
                                SPFieldUrl urlField = f as SPFieldUrl;
                                if (item[propertyName] != null)
                                {
                                    string[] str = item[propertyName].ToString().Split(',');
                                    if (urlField.DisplayFormat == SPUrlFieldFormatType.Hyperlink)
                                    {
                                        result = "<a class='prirador-kanban-link' href='" + SPHttpUtility.HtmlUrlAttributeEncode(str[0]) + "' target='_blank'>" + SPHttpUtility.HtmlEncode(str[1]) + "</a>";
                                    }
                                    else
                                    {
                                        // The picture form here also centres the image with a
                                        // block style, unlike GetFieldDisplayText.
                                        result = string.Format("<a class='prirador-kanban-link' href='{0}' title='{1}' target='_blank' style='display:block;text-align:center'><img src='{0}' alt='{1}'/></a>", SPHttpUtility.HtmlUrlAttributeEncode(str[0]), SPHttpUtility.HtmlEncode(str[1]));
                                    }

                                }
                                fields.Add(key, result);
                                break;
                            case SPFieldType.Invalid:
                                // A field reporting Invalid with type name BusinessData keeps only
                                // the text after the last '#' of its stored value, e.g. "a#b#Name"
                                // gives "Name". A blank value gives an empty entry.
                                if (f.TypeAsString == "BusinessData")
                                {
                                    if (!string.IsNullOrWhiteSpace((string)item[propertyName]))
                                    {
                                        fields.Add(key, ((string)item[propertyName]).ToString().Split('#').Last());
                                    }
                                    else
                                    {
                                        fields.Add(key, "");
                                    }

                                }
                                else if (f.IsValidSPItemField())
                                {
                                    // Reached only when IsValidSPItemField accepts the field. An
                                    // Invalid field that is neither BusinessData nor accepted gets
                                    // no entry at all.
                                    fields.Add(key, f.GetFieldValueAsHtml(item[propertyName]));
                                }
                                break;
                            default:
                                // The default path renders the value as HTML through the field,
                                // then passes it through StringExtensions.RestoreImageSrc.
                                fields.Add(key, StringExtensions.RestoreImageSrc(f.GetFieldValueAsHtml(item[propertyName])));
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error becomes that entry's value instead of ending the loop, so the
                        // remaining names are still processed.
                        fields.Add(key, e.Message);
                    }
                }
            });
        }

        return fields;
    }

    /// <summary>
    /// Возвращает текстовые значения свойств списка, расширенное до внутреннего имени свойства
    /// </summary>
    /// <param name="item">Источник данных</param>
    /// <param name="propertyNames">Список внутренних имен свойств</param>
    /// <returns>Словарь: ключ - внутренние имя свойства, значение - текстовое значение</returns>
    public static Dictionary<string, string> GetItemFieldValues(this SPListItem item, List<string> propertyNames)
    {
        // Same collection scheme as GetVersionFieldValues, but for the live item, with extra
        // handling for attachments and calculated fields.
        var fields = new Dictionary<string, string>();
        var fieldsList = item.Fields;

        if (propertyNames != null)
        {
            propertyNames.ForEach(pName =>
            {
                var f = FieldHelper.GetFieldOrNull(fieldsList, pName);
                if (f != null)
                {
                    var propertyName = f.InternalName;
                    // Duplicate names get the item's parent list ID appended, as in the version
                    // method.
                    var key = propertyName + (fields.ContainsKey(propertyName) ? item.ParentList.ID.ToString() : "");
                    try
                    {
                        switch (f.Type)
                        {
                            case SPFieldType.DateTime:
                                // A date-only field gets the short date. Any other display format
                                // passes true and gets date and time.
                                fields.Add(key, item.GetDateText(propertyName, (f as SPFieldDateTime).DisplayFormat != SPDateTimeFieldFormatType.DateOnly));
                                break;
                            case SPFieldType.User:
                                fields.Add(key, f.GetFieldValueAsText(item[propertyName]).Replace(";", "; "));
                                break;
                            case SPFieldType.URL:
                                var result = String.Empty;
                                var urlField = f as SPFieldUrl;
                                if (item[propertyName] != null)
                                {
                                    var str = item[propertyName].ToString().Split(',');
                                    if (urlField.DisplayFormat == SPUrlFieldFormatType.Hyperlink)
                                    {
                                        result = "<a class='prirador-kanban-link' href='" + SPHttpUtility.HtmlUrlAttributeEncode(str[0]) + "' target='_blank'>" + SPHttpUtility.HtmlEncode(str[1]) + "</a>";
                                    }
                                    else
                                    {
                                        result = string.Format("<a class='prirador-kanban-link' href='{0}' title='{1}' target='_blank' style='display:block;text-align:center'><img src='{0}' alt='{1}'/></a>", SPHttpUtility.HtmlUrlAttributeEncode(str[0]), SPHttpUtility.HtmlEncode(str[1]));
                                    }

                                }
                                fields.Add(key, result);
                                break;
                            case SPFieldType.Attachments:
                                // The attachments HTML starts with a line break whenever the item
                                // has any attachment. It is then built in three passes over the
                                // attachment names.
                                string attachments = item.Attachments.Count > 0 ? "<br/>" : string.Empty;
                                // The item property named by BoardExtensions.ImageLibraryName
                                // holds a "|~|"-separated list of attachment names; empty pieces
                                // are dropped. Only names in this list reach the icon and image
                                // passes.
                                string[] imgVirtFiles = item.GetItemProperty(BoardExtensions.ImageLibraryName).Split(new[] { "|~|" }, StringSplitOptions.RemoveEmptyEntries);
                                // The image test is an exact, case-sensitive match on the
                                // extension, so ".JPG" is not an image here and goes to the icon
                                // pass.
                                var extList = new List<string>() { ".jpg", ".jpeg", ".gif", ".png" };
                                // flag records that at least one image was written, and
                                // andFileFlag that at least one icon link was written; together
                                // they decide the separator after the image pass.
                                var flag = false;
                                var andFileFlag = false;
                                var spansCount = 1;
                                // First pass: listed attachments whose extension isn't in the
                                // image list become icon links.
                                foreach (var attachment in item.Attachments.Cast<string>().Where(a => imgVirtFiles.Contains(a) && !extList.Contains(System.IO.Path.GetExtension(a))))
                                {
                                    // The file URL joins the path-and-query of the attachments
                                    // folder prefix with the escaped file name.
                                    var fileUrl = SPUrlUtility.CombineUrl(StringExtensions.ToPathAndQuery(item.Attachments.UrlPrefix), StringExtensions.EscapeUrlSpecialChars(attachment));
                                    var iconExt = "fa-file-o";
                                    // Maps the extension to a Font Awesome icon class. Unknown
                                    // extensions, and extensions cased differently from these
                                    // labels, keep the generic file icon.
                                    switch (System.IO.Path.GetExtension(attachment))
                                    {
                                        case ".xls":
                                        case ".xlsx":
                                            iconExt = "fa-file-excel-o";
                                            break;
                                        case ".doc":
                                        case ".docx":
                                            iconExt = "fa-file-word-o";
                                            break;
                                        case ".txt":
                                            iconExt = "fa-file-text-o";
                                            break;
                                        case ".pdf":
                                            iconExt = "fa-file-pdf-o";
                                            break;
                                        case ".zip":
                                        case ".rar":
                                            iconExt = "fa-file-archive-o";
                                            break;
                                        default:
                                            iconExt = "fa-file-o";
                                            break;
                                    }
                                    // The link carries the encoded URL and the encoded file name
                                    // as its tooltip. No visible text is written, only the icon.
                                    attachments += "<a style='display:contents;' href='" + SPHttpUtility.HtmlEncode(fileUrl) + "' title='" + SPHttpUtility.HtmlEncode(attachment) + "' target='_blank'>" + "<i class='fa " + iconExt + " virtofileImg'></i></a>";
                                    spansCount++;
                                    andFileFlag = true;
                                }
                                // Second pass: the counter restarts at 1 so it can mark the first
                                // and last image.
                                spansCount = 1;
                                // Listed attachments whose extension is in the image list.
                                var imgFiles = item.Attachments.Cast<string>().Where(a => imgVirtFiles.Contains(a) && extList.Contains(System.IO.Path.GetExtension(a)));
                                foreach (var attachment in imgFiles)
                                {
                                    var fileUrl = SPUrlUtility.CombineUrl(StringExtensions.ToPathAndQuery(item.Attachments.UrlPrefix), StringExtensions.EscapeUrlSpecialChars(attachment));
                                    var imgTitle = SPHttpUtility.HtmlEncode(attachment);
                                    // The first image opens a single wrapping div and the last
                                    // closes it, so all images share one container. With three
                                    // images, image 1 gets the opening, image 3 the closing and
                                    // image 2 neither; a single image gets both.
                                    var enclosureStart = spansCount == 1 ? "<a><div class='vs-img-virtual-field' style='padding-right:5px;'>" : "";
                                    var enclosureEnd = spansCount == imgFiles.Count() ? "</div></a>" : "";
                                    // img-seq and tabindex both carry the zero-based position, so
                                    // three images get 0, 1 and 2.
                                    attachments += string.Format("{0}<img src='{1}' alt='{2}' img-seq='{3}' tabindex='{4}' style='display:block;text-align:center;'/>{5}", enclosureStart, SPHttpUtility.HtmlEncode(fileUrl), imgTitle, spansCount - 1, spansCount - 1, enclosureEnd);
                                    spansCount++;
                                    flag = true;
                                }
                                spansCount = 1;
                                // A break is added only when icon links were written but no
                                // images, separating the icons from the plain links that follow.
                                attachments += !flag & andFileFlag ? "<br/>" : "";
                                // Third pass: attachments not named in the property list become
                                // plain text links.
                                foreach (var attachment in item.Attachments.Cast<string>().Where(a => !imgVirtFiles.Contains(a)))
                                {
                                    var fileUrl = SPUrlUtility.CombineUrl(StringExtensions.ToPathAndQuery(item.Attachments.UrlPrefix), StringExtensions.EscapeUrlSpecialChars(attachment));
                                    // The trailing break is left out only when this pass's counter
                                    // equals the item's total attachment count. That happens on
                                    // the last link only if every attachment falls into this pass.
                                    attachments += "<a style='color:#4782ca;display:contents;' href='" + SPHttpUtility.HtmlEncode(fileUrl) + "' target='_blank'>" + SPHttpUtility.HtmlEncode(attachment) + "</a>" + (spansCount == item.Attachments.Count ? "" : "<br/>");
                                    spansCount++;
                                }
                                // An item without attachments gets an empty string.
                                fields.Add(key, attachments);
                                break;

                            case SPFieldType.Invalid:
                                if (f.TypeAsString == "BusinessData")
                                {
                                    if (!string.IsNullOrWhiteSpace((string)item[propertyName]))
                                    {
                                        fields.Add(key, ((string)item[propertyName]).ToString().Split('#').Last());
                                    }
                                    else
                                    {
                                        fields.Add(key, "");
                                    }

                                }
                                else if (f.IsValidSPItemField())
                                {
                                    fields.Add(key, f.GetFieldValueAsHtml(item[propertyName]));
                                }
                                break;
                            // Only calculated fields whose output type is DateTime are
                            // reformatted; others fall through to HTML rendering.
                            case SPFieldType.Calculated:
                                var calcField = f as SPFieldCalculated;
                                if (calcField.OutputType == SPFieldType.DateTime)
                                {
                                    try
                                    {
                                        DateTime dateTime;
                                        // The stored text is split on '#' and its last segment
                                        // parsed with the current culture. A null value becomes
                                        // "#", whose last segment is empty, so parsing fails and
                                        // an empty entry is added.
                                        bool parse = DateTime.TryParse((item[propertyName] ?? "#").ToString().Split('#').Last(), out dateTime);
                                        if (parse)
                                        {
                                            // A date-only calculated field passes false to
                                            // FormatDate; any other date format passes true.
                                            fields.Add(key, BoardExtensions.FormatDate(dateTime, calcField.DateFormat != SPDateTimeFieldFormatType.DateOnly));
                                        }
                                        else
                                        {
                                            fields.Add(key, "");
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        fields.Add(key, e.Message);
                                    }

                                }
                                else
                                {
                                    // Non-date calculated results use the field's HTML rendering,
                                    // without RestoreImageSrc.
                                    fields.Add(key, f.GetFieldValueAsHtml(item[propertyName]));
                                }
                                break;
                            default:
                                fields.Add(key, StringExtensions.RestoreImageSrc(f.GetFieldValueAsHtml(item[propertyName])));
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error becomes that entry's value, as in the version method, and the
                        // loop carries on.
                        fields.Add(key, e.Message);
                    }
                }
            });
        }

        return fields;
    }

    /// <summary>
    /// Перечень участников, указанных в свойстве SPListItem
    /// </summary>
    /// <param name="item">SPListItem.</param>
    /// <param name="propertyName">Название проперти</param>
    /// <returns>Users</returns>
    public static List<SPUser> GetUserFieldUsers(this SPListItem item, string propertyName)
    {
        // Returns an empty list for a blank name, an empty value, or when no stored entry resolves
        // to a user.
        var aTo = new List<SPUser>();
        if (!string.IsNullOrWhiteSpace(propertyName))
        {
            // The field is looked up in the parent list and cast to SPFieldUser. A field of
            // another type makes the cast throw, and nothing here catches it.
            var field = (SPFieldUser)item.ParentList.Fields.GetFieldByInternalName(propertyName);
            // A null stored value is passed to the parser as an empty string.
            var usersValues = field.GetFieldValue((item[field.InternalName] ?? "").ToString());

            if (usersValues != null)
            {
                // AllowMultipleValues decides the parsed shape: a collection for multi-value
                // fields, a single value otherwise. The cast below must match it.
                if (field.AllowMultipleValues)
                {
                    // Entries whose User is null are dropped, so the list can be shorter than the
                    // stored values.
                    var users = ((SPFieldUserValueCollection)usersValues).Where(u => u.User != null).Select(u => u.User);
                    if (users.Any())
                    {
                        aTo.AddRange(users);
                    }
                }
                else
                {
                    var user = (SPFieldUserValue)usersValues;
                    if (user.User != null)
                    {
                        aTo.Add(user.User);
                    }
                }
            }
        }
        return aTo;
    }

    /// <summary>
    /// Получить идентификатор первого участника, указанного в свойстве записи
    /// </summary>
    /// <param name="item">SPListItem.</param>
    /// <param name="propertyName">Название проперти</param>
    /// <returns>ID user or -1</returns>
    public static int GetUserFieldId(this SPListItem item, string propertyName)
    {
        // Only the first resolved user counts; -1 is returned when there is none.
        var user = item.GetUserFieldUsers(propertyName).FirstOrDefault();
        return user == null ? -1 : user.ID;
    }

    /// <summary>
    /// Проверяет, является ли пользователь автором записи
    /// </summary>
    /// <param name="item"></param>
    /// <param name="cfg"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static bool IsAuthoredBy(this SPListItem item, BoardConfig cfg, int userId)
    {
        // Matches the first user of the item's Author field against userId.
        return item.GetUserFieldId("Author") == userId;
    }

    /// <summary>
    /// Проверяет, входит ли пользователь в число владельцев задач доски
    /// </summary>
    /// <param name="item"></param>
    /// <param name="cfg"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static bool IsTaskOwner(this SPListItem item, BoardConfig cfg, int userId)
    {
        // The answer comes from the board's TasksOwners permission list alone, matched on id.
        return cfg.Permission.TasksOwners.Any(to => to.id == userId);
    }

    /// <summary>
    /// Проверяет, входит ли пользователь в перечень идентификаторов; null, если поле пользователя не задано или пусто
    /// </summary>
    /// <param name="item"></param>
    /// <param name="cfg"></param>
    /// <param name="userId"></param>
    /// <param name="userGroupIds"></param>
    /// <returns></returns>
    public static bool? IsUserInGroups(this SPListItem item, BoardConfig cfg, int userId, List<int> userGroupIds)
    {
        // Three outcomes: null when the board has no user field, the item lacks it, or its value
        // is empty; otherwise true or false from the membership test. Callers must treat null
        // apart from false.
        if (string.IsNullOrWhiteSpace(cfg.UserField) || !item.Fields.ContainsField(cfg.UserField) || 
            string.IsNullOrWhiteSpace((item[cfg.UserField] ?? "").ToString()))
        {
            return null;
        }
        // The test checks only whether userId is in the supplied list. The item's user field
        // serves only for the emptiness check above.
        return userGroupIds.Any(id => id == userId);
    }

    /// <summary>
    /// Возвращает значение поля даты в формате ISO
    /// </summary>
    /// <param name="item"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public static string GetIsoDateText(this SPListItem item, string propertyName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                // A blank name and a null value both give this DateTime.MinValue form, so callers
                // get a parseable date string unless the cast fails.
                return "0001-01-01T00:00:00";
            }
            DateTime? dueDate = (DateTime?)item[propertyName];

            // The format gives year, month and day, then 'T' and the 24-hour time to the second,
            // with no zone or fraction.
            return dueDate.HasValue ? dueDate.Value.ToString("yyyy-MM-ddTHH:mm:ss") : "0001-01-01T00:00:00";
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    public static List<string> SplitMultiValue(this SPListItem item, string propertyName)
    {
        var values = new List<string>();
        // Splits SharePoint multi-value text on ";#" and drops empty pieces, e.g. "1;#A;#2;#B"
        // gives "1", "A", "2", "B". A blank name or null value gives an empty list.
        if (!string.IsNullOrWhiteSpace(propertyName) && item[propertyName] != null)
        {
            values = (item[propertyName] ?? "").ToString().Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        return values;
    }

    /// <summary>
    /// Возвращает номер очередности карточки
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public static double GetOrderValue(this SPListItem item)
    {
        // A card with no stored Order falls back to its ID times 100, e.g. ID 7 gives 700. Default
        // positions are therefore spaced 100 apart.
        return item["Order"] != null ? Convert.ToDouble(item["Order"]) : item.ID * 100;
    }

    /// <summary>
    /// Устанавливает пару ключ-значение в список свойств списка
    /// </summary>
    /// <param name="item"></param>
    /// <param name="key"></param>
    /// <param name="value"></param>
    public static void SetItemProperty(this SPListItem item, string key, string value)
    {
        // A null item is ignored silently.
        if (item == null)
        {
            return;
        }

        // Adds or overwrites the key in the item's property bag. Nothing is saved until the caller
        // updates the item.
        if (item.Properties.ContainsKey(key))
        {
            item.Properties[key] = value;
        }
        else
        {
            item.Properties.Add(key, value);
        }
    }

    /// <summary>
    /// Получем значение из списка свойств
    /// </summary>
    /// <param name="item"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    public static string GetItemProperty(this SPListItem item, string key)
    {
        if (item == null)
        {
            return string.Empty;
        }

        // A missing key and a null stored value both give an empty string, as does a null item.
        if (item.Properties.ContainsKey(key))
        {
            return (item.Properties[key] ?? "").ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// Проверяет, является ли атачный элемент завершенным
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public static bool IsComplete(this SPListItem item)
    {
        // Lists without a PercentComplete field never count as complete.
        if (!item.Fields.ContainsFieldWithStaticName("PercentComplete"))
        {
            return false;
        }

        // PercentComplete holds a fraction, so only exactly 1 (100%) counts. A null value is
        // treated as 0.
        return Convert.ToDouble(item["PercentComplete"] ?? 0) == 1;
    }

    /// <summary>
    /// Parse action rule.
    /// </summary>
    /// <param name="item">Sp Item.</param>
    /// <param name="dataIndex">Index of the rule data.</param>
    /// <param name="config">Configuration.</param>
    /// <param name="action">Action definition.</param>
    /// <param name="actionParse">Skip the condition check.</param>
    /// <returns>Action status </returns>
    public static bool ApplyActionData(this SPListItem item, int dataIndex, BoardConfig config, ActionDefinition action, bool actionParse = false)
    {
        // Each rule application is logged with its localized and plain names before any check.
        TraceProvider.WriteLogInfo(action.Data[dataIndex].NameLocale + " " + action.Data[dataIndex].Name, true);
        //Check if item is suitable to rule
        bool good = true;
        // Passing actionParse as true skips every condition and applies the effect
        // unconditionally.
        if (!actionParse)
        {
            foreach (var condition in action.Data[dataIndex].ConditionFields)
            {
                // The condition field "column" maps to the board's column field. A name equal to
                // the swimlane field's internal name maps to that field. Any other name maps to an
                // empty field name.
                string fieldInternalName = condition.ConditionField == "column" ? config.ColumnFieldName :
                    condition.ConditionField == config.Swimlanes.Field.InternalName ? config.Swimlanes.Field.InternalName : "";
                // Both sides are trimmed and lower-cased before comparing, so "Done " matches
                // "done".
                string kanbanFieldValue = (item[fieldInternalName] ?? "").ToString().Trim().ToLower();
                string ruleValue = (condition.StringValue ?? "").Trim().ToLower();
                // Conditions combine with AND: once good is false it stays false. Operators other
                // than "Neq" and "Eq" leave it unchanged, and a rule with no conditions applies.
                switch (condition.ConditionOperator)
                {
                    case "Neq":
                        good = good ? kanbanFieldValue != ruleValue : false;
                        break;
                    case "Eq":
                        good = good ? kanbanFieldValue == ruleValue : false;
                        break;
                }
            }
        }
        //Change 
        if (good)
        {
            // An effector named "user", in any case, targets the board's user field; every other
            // effector targets the swimlane field.
            string actionInternalName = action.Data[dataIndex].EffectorField.ConditionField.ToLower() == "user" ? config.UserField : config.Swimlanes.Field.InternalName;
            // Lookup handling applies only when the effector is exactly "swimlane" and the
            // swimlane field is a lookup.
            bool isLookup = action.Data[dataIndex].EffectorField.ConditionField == "swimlane" ? config.Swimlanes.Field.IsLookupField : false;
            bool isUser = action.Data[dataIndex].EffectorField.ConditionField == "user" || (action.Data[dataIndex].EffectorField.ConditionField == "swimlane" ? config.Swimlanes.Field.IsUserField : false);
            // Priority order: a non-empty string value for non-lookup targets, then the lookup
            // value for lookup targets, then the user list. So a user target that also has a
            // string value gets the string assigned directly.
            if (!isLookup && !string.IsNullOrWhiteSpace(action.Data[dataIndex].EffectorField.StringValue))
            {
                item[actionInternalName] = action.Data[dataIndex].EffectorField.StringValue;
            }
            else if (isLookup && !string.IsNullOrWhiteSpace(action.Data[dataIndex].EffectorField.LookupValue))
            {
                item[actionInternalName] = action.Data[dataIndex].EffectorField.LookupValue;
            }
            else if (isUser && action.Data[dataIndex].EffectorField.UserValue != null)
            {
                // Users are passed by fullLogin, and SetUserFieldValue resolves each one.
                item.SetUserFieldValue(actionInternalName, action.Data[dataIndex].EffectorField.UserValue.Select(x => x.fullLogin).ToArray());
            }
        }
        // Returns true on every path, whether or not the rule matched. Any change is made on the
        // item in memory only.
        return true;
    }

    /// <summary>
    /// Parse action rule.
    /// </summary>
    /// <param name="item">Sp Item.</param>
    /// <param name="config">Configuration.</param>
    /// <param name="actionParse">Skip the condition check.</param>
    /// <returns>Action status </returns>
    public static bool ApplyActions(this SPListItem item, BoardConfig config, bool actionParse = false)
    {
        // Returns false without touching the item when the board draws from more than one list or
        // has no actions.
        if (config.Source.Lists.Count > 1 || config.Actions == null)
        {
            return false;
        }
        bool result = true;
        foreach (var action in config.Actions)
        {
            for (int dataIndex = 0; dataIndex < action.Data.Count(); dataIndex++)
            {
                if (action.Data[dataIndex].IsEnable)
                {
                    // The non-short-circuit & runs every enabled rule even if one returns false.
                    // Rules run in configuration order, so a later rule can overwrite a field set
                    // by an earlier one.
                    result = item.ApplyActionData(dataIndex, config, action, actionParse) & result;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Задает установленного пользователя для ячейки списка
    /// </summary>
    /// <param name="pListItem"></param>
    /// <param name="pPropertyName"></param>
    /// <param name="pValues">Массив имен пользователей для установки</param>
    public static void SetUserFieldValue(this SPListItem pListItem, string pPropertyName, string[] pValues)
    {
        // Builds a fresh collection, so the field's previous users are replaced rather than
        // merged. An empty array, or one with only blank values, clears the field.
        var userValues = new SPFieldUserValueCollection();
        foreach (var pValue in pValues)
        {
            if (!string.IsNullOrWhiteSpace(pValue))
            {
                SPUser user = null;
                int userId;
                // If the text before the first ';' is a number, it is taken as a site user ID,
                // e.g. "12;#Name" gives 12. Otherwise the whole string is a login passed to
                // EnsureUser, which adds that user to the web if needed.
                if (int.TryParse(pValue.Split(';')[0], out userId))
                {
                    user = pListItem.Web.SiteUsers.GetByID(userId);
                }
                else
                {
                    user = pListItem.Web.EnsureUser(pValue);
                }
                if (user != null)
                {
                    var v = new SPFieldUserValue(pListItem.Web, user.ID, user.LoginName);
                    userValues.Add(v);
                }
            }
        }

        // Assigned in memory only; the caller must update the item to save it.
        pListItem[pPropertyName] = userValues;
    }

    /// <summary>
    /// Получает количество дочерних элементов.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="parentLookup">The parent lookup.</param>
    public static void LoadChildrenCounts(this ChildrenItem item, SPList list, int parentId, string parentLookup)
    {
        // CAML query for items whose lookup field parentLookup points at parentId. LookupId='TRUE'
        // makes the comparison by ID rather than by display text.
        var childrens = list.GetItems(new SPQuery
        {
            Query = "<Where><Eq><FieldRef Name='" + parentLookup + "' LookupId='TRUE' /><Value Type='Lookup'>" + parentId + "</Value></Eq></Where>"
        }).Cast<SPListItem>();

        if (childrens != default(IEnumerable<SPListItem>))
        {
            // quantity is the number of children returned by the query.
            item.quantity = childrens.Count();
            if (list.Fields.ContainsFieldWithStaticName("PercentComplete"))
            {
                // Completed children are counted with IsComplete. Lists without PercentComplete
                // get -1 instead, marking the count as unavailable.
                item.quantityComplited = childrens.ToList().Count(x => x.IsComplete());

            }
            else
            {
                item.quantityComplited = -1;
            }

        }
    }

    /// <summary>
    /// Формирует представление родительской записи с помощью полей Title
    /// </summary>
    /// <param name="item"></param>
    /// <param name="list"></param>
    /// <param name="id"></param>
    /// <param name="titleFields"></param>
    public static void LoadParentTitle(this ParentItem item, SPList list, string id, string[] titleFields)
    {
        // Fetches the parent by ID through a CAML query. The DTO is left unchanged when no item
        // matches.
        var parItems = list.GetItems(new SPQuery() { Query = "<Where><Eq><FieldRef Name='ID' /><Value Type='Lookup'>" + id + "</Value></Eq></Where>" }).Cast<SPListItem>();
        var parItem = parItems.FirstOrDefault();
        if (parItem != null)
        {
            // The values of titleFields are joined with " | ", with nulls as empty text. For
            // example, values "Fix" and "A1" give "Fix | A1".
            item.title = string.Join(" | ", titleFields.Select(f => parItem[f] ?? ""));
            item.id = parItem.ID;
        }
    }

    /// <summary>
    /// Метод преобразования строки-представления родительской записи в стандартный вид на основе ID (LookupId)
    /// </summary>
    /// <param name="item"></param>
    /// <param name="parts"></param>
    public static void LoadParentFromParts(this ParentItem item, string[] parts)
    {
        // Expects the ID as the first part and a '#'-prefixed title as the last, e.g. {"5",
        // "#Name"} gives id 5 and title "Name". A first part that isn't a number makes ToInt32
        // throw.
        item.title = parts.Last().Substring(1);
        item.id = Convert.ToInt32(parts.First());
    }
    
    /// <summary>
    /// Проверяет, есть ли в цепочке родителей запись с определенным идентификатором
    /// </summary>
    /// <param name="item"></param>
    /// <param name="field">Внутреннее имя поля родительской записи</param>
    /// <param name="ownerId"></param>
    /// <returns></returns>
    public static bool HasLookupChain(this SPListItem item, string field, int ownerId)
    {
        // Returns false when the field name is blank or the item has no such field.
        if (string.IsNullOrWhiteSpace(field) || !item.Fields.ContainsField(field))
        {
            return false;
        }

        // The walk starts at the record whose ID is ownerId.
        SPFieldLookupValue parentLookup = new SPFieldLookupValue { LookupId = ownerId };
        var fld = FieldHelper.GetFieldOrNull(item.Fields, field);
        do
        {
            // Each step loads the current record and parses its parent lookup. If that lookup
            // points at this item, the chain contains it.
            var it = item.ParentList.GetItemById(parentLookup.LookupId);
            parentLookup = (SPFieldLookupValue)fld.GetFieldValue((it[field] ?? "").ToString());
            if (parentLookup != null && parentLookup.LookupId == item.ID)
            {
                return true;
            }
        } while (parentLookup != null);
        return false;
    }

    /// <summary>
    /// Возвращает url формы отображения или редактирования записи
    /// </summary>
    /// <param name="item">Запись</param>
    /// <param name="pageType">Тип формы</param>
    /// <returns></returns>
    internal static string GetItemUrl(this SPListItem item, PAGETYPE pageType)
    {
        // A null item throws through Guard before any configuration is read.
        Guard.ThrowIfNull(item, "ListItem");
        // The global configuration is read from the item's web on every call.
        GlobalConfigProvider conf = new GlobalConfigProvider(item.ParentList.ParentWeb);
        GlobalConfig settings = conf.GetGlobalConfig();
        // A non-blank AlternateUrls setting replaces the host part. Otherwise the scheme and
        // authority of the site collection URL are used.
        string alternateUrls = String.IsNullOrWhiteSpace(settings.AlternateUrls) ? new Uri(item.ParentList.ParentWeb.Site.Url).GetLeftPart(UriPartial.Authority) : settings.AlternateUrls;
        string str = String.Empty;
        // PAGE_EDITFORM selects the list's edit form; any other page type gets the display form.
        if (pageType == PAGETYPE.PAGE_EDITFORM)
        {
            str = item.ParentList.DefaultEditFormUrl;
        }
        else
        {
            str = item.ParentList.DefaultDisplayFormUrl;
        }
        // The host, the form path and "?ID=" with the item's ID are concatenated as they are.
        return String.Format("{0}{1}{2}", alternateUrls, str, "?ID=" + item.ID);
    }
}
