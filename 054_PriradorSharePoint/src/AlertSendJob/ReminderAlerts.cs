/*
 * Runs one reminder pass for a single alert configuration item. Run stores the configuration and
 * start date in shared static state inherited from AlertJobBase, then, under elevated privileges,
 * opens the alert web and list. It selects due items with GetItemsToRemind, turns each into a
 * message through CreateReminder and CreateReminderMessage, and hands the batch to
 * CommonBase.SendMessages. The outcome is written to the alert log as HTML status snippets, and
 * each sent item id is recorded in ReminderLogList. Run must assign ConfigItem and AlertList
 * before the helpers run, because they read these shared members instead of taking parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Prirador.SharePoint.AlertSendJob;
using Microsoft.SharePoint;
using System.IO;
using Prirador.SharePoint.AlertWebPart;
using Prirador.SharePoint.AlertWebPart.Services;
using Prirador.SharePoint.AlertsReceivers;

namespace Prirador.SharePoint.AlertSendJob
{
    /// <summary>
    /// Сопровождение работы с напоминаниями
    /// </summary>
    internal class ReminderAlerts : AlertJobBase
    {
		/// <summary>
        /// Выполнение операций "Напоминание"
        /// </summary>
        /// <param name="configItem">элемент списка конфигураций оповещения</param>
        /// <returns>
        /// Контейнер с идентификаторами успешно сформированных сообщений и описанием ошибок
        /// </returns>
        internal static SendResult Run(SPListItem configItem, DateTime baseStartDate)
        {
            // The flag is reset at the start of every run. Later it is set to true by a failed
            // attachment copy in CreateReminderMessage or by an exception caught in the outer
            // handler.
            HasErrors = false;

            /// Запомнить конфиг
            ConfigItem = configItem;
            // Both values are stored before anything else in the run reads them. GetItemsToRemind
            // throws if ConfigItem is still null, and BaseStartDate is stamped into every log
            // entry and ReminderLogList record of this run.
            BaseStartDate = baseStartDate;

            // When reminders are disabled, nothing is opened and nothing is logged to the alert
            // log.
            if (ReminderDisabled)
            {
                WriteTrace("STEP1 - ReminderStatusDisable", true);
                // A null return means "nothing done". The outer exception handler also returns
                // null, so callers cannot tell the two cases apart from the result alone.
                return null;
            }

            /// send message if not send yet
            var result = new SendResult();

                /// Выполнить от имени системы
                SPSecurity.RunWithElevatedPrivileges(() =>
                                                        {
                                                            /// Открыть веб-сайт, где хранится список конфигураций
                                                            using (var site = new SPSite(ConfigItem.ParentList.ParentWeb.Site.Url))
                                                            using (var web = site.OpenWeb(AlertWebId))
                                                            {
                                                                // Every exception raised while working with the
                                                                // opened web lands in the outer catch below. This
                                                                // includes ArgumentNullException from
                                                                // GetItemsToRemind, a bad custom query, a GUID that
                                                                // cannot be parsed, or a missing field. Failures
                                                                // inside SendMessages are handled by the inner catch
                                                                // instead.
                                                                try
                                                                {
                                                                    /// Запомнить список, элементы которого являются объектами оповещений
                                                                    AlertList = web.Lists[AlertListId];

                                                                    /// Создание напоминаний для списка
                                                                    if (NeedToRun)
                                                                    {
                                                                        /// Log - Start
                                                                        WriteAlertLog(AlertLogType.Runs, BaseStartDate.ToString() + "-" + DateTime.Now.ToString());

                                                                        /// Список сообщений для отправки
                                                                        var reminds = new List<AlertMessage>();
                                                                        /// Отобрать элементы, для которых пришло время напомнить
                                                                        WriteTrace("STEP1 - Get remItems", true);
                                                                        // The last run date is passed only when it falls on
                                                                        // today; otherwise null is passed. With null,
                                                                        // GetItemsToRemind skips its same-day "already
                                                                        // handled" check. Example: a last run today at 09:00
                                                                        // is passed on, while a last run yesterday becomes
                                                                        // null.
                                                                        var remItems = GetItemsToRemind(LastRunDate != null && LastRunDate.Value.Date == DateTime.Now.Date ? LastRunDate : (DateTime?)null);
                                                                        if (remItems != null)
                                                                        {
                                                                            // GetItemsToRemind ends with ToList on a filtered
                                                                            // list, so the count here is the number of items
                                                                            // that passed every date and time check.
                                                                            WriteTrace(string.Format("STEP1 - Get remItems count={0}", remItems.Count), true);
                                                                            /// По каждому элементу составить информацию об оповещении
                                                                            foreach (var remItem in remItems)
                                                                            {
                                                                                /// создать напоминание по каждому элементу
                                                                                var mess = CreateReminder(remItem);
                                                                                // CreateReminder returns null when the item's event
                                                                                // date text is blank; such items are dropped
                                                                                // silently.
                                                                                if (mess != null)
                                                                                {
                                                                                    /// Добавить в список сообщений
                                                                                    reminds.Add(mess);
                                                                                }
                                                                            }

                                                                            // The two counts can differ only by the items that
                                                                            // CreateReminder turned into null.
                                                                            WriteAlertLog(AlertLogType.LastMessage, string.Format("Get remItems count={0}, messList count={1}", remItems.Count, reminds.Count));
                                                                        }

                                                                        /// Запустить рассылку если есть элементы для оповещения
                                                                        if (reminds.Count > 0)
                                                                        {
                                                                            try
                                                                            {
                                                                                // The configuration property is read as a bool, and
                                                                                // its negation is what SendMessages receives as its
                                                                                // third argument.
                                                                                var isBulletNotif = Helpers.GetItemProp<bool>(ConfigItem, "UseSeparateEmailsPropName");
                                                                                // The result is replaced by whatever SendMessages
                                                                                // returns, which may be null. The null check below
                                                                                // covers that case.
                                                                                result = CommonBase.SendMessages(ConfigItem, reminds, !isBulletNotif);
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                ///Log - Exceptions
                                                                                PriradorTraceProvider.WriteException(ex);
                                                                                // When SendMessages throws, the result is still the
                                                                                // empty SendResult created above, now carrying error
                                                                                // code 1. The block below therefore still runs and
                                                                                // logs its counters.
                                                                                result.AddError(1, ex);

                                                                                var errMsg = "RunSendMessages error (" + DateTime.Now.ToString() + "): " + ex.Message;
                                                                                WriteAlertLog(AlertLogType.LastError, errMsg);
                                                                                // The literal {0} placeholder is kept in the stored
                                                                                // text, as in every other LastResult entry written
                                                                                // by this method.
                                                                                WriteAlertLog(AlertLogType.LastResult, "<span style='color:red;' title='{0}'>Failed</span>");
                                                                            }

                                                                            // Status is logged only for a non-null result; a
                                                                            // null return from SendMessages leaves LastResult
                                                                            // unchanged.
                                                                            if (result != null)
                                                                            {
                                                                                /// Log - Notification
                                                                                WriteAlertLog(AlertLogType.LastNotification, string.Format("{0}, {1}", result.SucceededCount, result.FailedCount));

                                                                                // One log record is written per successfully sent
                                                                                // item. It is keyed by the configuration web URL,
                                                                                // the configuration item id, the alert site URL, the
                                                                                // list title, the item id and this run's start date.
                                                                                foreach (var id in result.SentItemIds)
                                                                                {
                                                                                    /// Пометить элемент оповещения о старте
                                                                                    ReminderLogList.AddLogRecord(ConfigItem.ParentList.ParentWeb.Url, ConfigItem.ID, site.Url, AlertList.Title, id, BaseStartDate);
                                                                                }

                                                                                // The four branches cover every combination of zero
                                                                                // and non-zero counters. All failed gives red
                                                                                // "Failed", all succeeded gives green "Success",
                                                                                // none gives gray "Success", and mixed gives red
                                                                                // with both counts. Example: 3 succeeded and 1
                                                                                // failed yields "Succeded: 3 items, Failed: 1
                                                                                // items". In the mixed format string, {{0}} becomes
                                                                                // a literal {0}.
                                                                                SPSecurity.RunWithElevatedPrivileges(() =>
                                                                                {
                                                                                    if (result.SucceededCount == 0 && result.FailedCount > 0)
                                                                                    {
                                                                                        /// Log - Last Faild
                                                                                        WriteAlertLog(AlertLogType.LastResult, "<span style='color:red;' title='" + BaseStartDate.ToString() + "-" + DateTime.Now.ToString() + " " + result.ErrorText + " {0}'>Failed</span>");
                                                                                    }
                                                                                    else if (result.SucceededCount > 0 && result.FailedCount == 0)
                                                                                    {
                                                                                        /// Log - Last Succeded
                                                                                        WriteAlertLog(AlertLogType.LastResult, "<span style='color:green;' title='" + BaseStartDate.ToString() + "-" + DateTime.Now.ToString() + " Succeded  {0}'>Success</span>");
                                                                                    }
                                                                                    else if (result.SucceededCount == 0 && result.FailedCount == 0)
                                                                                    {
                                                                                        /// Log - Last NoActions
                                                                                        WriteAlertLog(AlertLogType.LastResult, "<span style='color:gray;' title='" + BaseStartDate.ToString() + "-" + DateTime.Now.ToString() + " No actions  {0}'>Success</span>");
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        /// Log - Notification
                                                                                        WriteAlertLog(AlertLogType.LastResult, string.Format("<span style='color:red;' title='{0}-{1} {2}  {{0}}'>Succeded: {3} items, Failed: {4} items </span>", BaseStartDate.ToString(), DateTime.Now.ToString(), result.ErrorText, result.SucceededCount, result.FailedCount));
                                                                                    }
                                                                                });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            /// Log - No Items to Send
                                                                            WriteAlertLog(AlertLogType.LastResult, "<span style='color:gray;' title='" + BaseStartDate.ToString() + "-" + DateTime.Now.ToString() + " No actions  {0}'>Success</span>");
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        /// Log - Worked recently
                                                                        WriteTrace("STEP1 - Worked recently", true);
                                                                        // When NeedToRun is false, only a NoActions entry
                                                                        // with empty text is written. The method then
                                                                        // returns the empty SendResult, not null.
                                                                        WriteAlertLog(AlertLogType.NoActions, "");
                                                                    }
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    ///Log - Exceptions
                                                                    PriradorTraceProvider.WriteException(e);
                                                                    // Errors reaching this point abort the whole pass.
                                                                    // Any messages already built are discarded and
                                                                    // nothing is sent.
                                                                    WriteTrace("CheckReminder error: " + e.Message, true);

                                                                    var errMsg = "CheckReminder error (" + DateTime.Now.ToString() + "): " + e.Message;
                                                                    WriteAlertLog(AlertLogType.LastError, errMsg);
                                                                    WriteAlertLog(AlertLogType.LastResult, "<span style='color:red;' title='{0}'>Failed</span>");

                                                                    HasErrors = true;
                                                                    // A failed pass returns null and sets HasErrors,
                                                                    // while the LastError and LastResult entries carry
                                                                    // the message text.
                                                                    result = null;
                                                                }
                                                            }
                                                        });

            // The result is one of three things: SendMessages' result (possibly null), an empty
            // SendResult when nothing was due or the job had worked recently, or null on disable
            // or failure.
            return result;
        }

		/// <summary>
        /// Формирование объекта сообщения оповещения о событии (для последующей отправки почты)
        /// </summary>
        /// <param name="configItem">Объект, от имени которого рассылается сообщение</param>
        /// <param name="remindItem">Объект, для которого формируется данное сообщение оповещения</param>
        /// <returns>Объект сообщения</returns>
        private static AlertMessage CreateReminderMessage(SPListItem configItem, SPListItem remindItem)
        {
            /// Сформировать тему сообщения
            string subject = CommonBase.CreateNotificationMessageSubject(PriradorAlertType.Reminding, configItem.ToAlertConfig(), String.Empty, remindItem.Xml, remindItem.ParentList);
            /// Сформировать сообщение
            string messageBody = CommonBase.CreateReminderMessageBody(PriradorAlertType.Reminding, configItem.ToAlertConfig(), String.Empty, remindItem.Xml, remindItem.ParentList, subject);

            // Contacts are e-mail addresses only when the communication type column reads exactly
            // "SMTP". Any other value, including an empty column, switches every contact lookup
            // below to mobile phone numbers.
            var EmailType = (configItem[ConfigList.CommunicationTypeColumnId] ?? "").ToString() == "SMTP";

            /// Выборка адресов почты из полей пользователей
            var dict = new Dictionary<Guid, string>();
            // Every user-typed field with a value contributes one entry, keyed by field id. The
            // entry holds the users' e-mails or cell phones joined with ";". Example: two users
            // with e-mails a and b give "a;b".
            remindItem.ParentList.Fields.Cast<SPField>()
                .Where(s => s.Type == SPFieldType.User)
                .ToList().ForEach(f =>
                {
                    /// Заполнить адрес
                    if (remindItem[f.InternalName] != null)
                    {
                        // The raw field value is traced before it is parsed, which helps when a
                        // user value cannot be resolved.
                        WriteTrace(string.Format("CreateReminderMessage. EmailsFromFields. Value={0}", remindItem[f.InternalName]), true);
                        // The field is looked up again by internal name and cast to SPFieldUser so
                        // that AllowMultipleValues and GetFieldValue are available.
                        var field = remindItem.ParentList.Fields.GetFieldByInternalName(f.InternalName) as SPFieldUser;
                        if (field.AllowMultipleValues)
                        {
                            // GetFieldValue turns the stored text into a user value collection. A
                            // null collection leaves this field out of the dictionary.
                            var coll = (SPFieldUserValueCollection)field.GetFieldValue((remindItem[f.InternalName] ?? "").ToString());
                            if (coll != null)
                            {
                                var emails = string.Join(";", coll.Select(v => v.User.Email).ToArray());
                                // In SMTP mode the e-mails string is stored. Otherwise each user's
                                // cell phone is fetched through
                                // CommonBase.GetWorkCellPhoneFromUser with the "CellPhone" key.
                                dict.Add(f.Id, EmailType ? emails : string.Join(";", coll.Select(v => CommonBase.GetWorkCellPhoneFromUser(v.User, configItem, "CellPhone")).ToArray()));
                            }
                        }
                        else
                        {
                            var fieldValue = (SPFieldUserValue)field.GetFieldValue((remindItem[f.InternalName] ?? "").ToString());
                            // A value that does not resolve to a user gives null here, and the
                            // field is then skipped rather than stored with an empty contact.
                            var user = fieldValue == null ? null : fieldValue.User;
                            if (user != null)
                                dict.Add(f.Id, EmailType ? fieldValue.User.Email : CommonBase.GetWorkCellPhoneFromUser(fieldValue.User, configItem, "CellPhone"));
                        }

                    }
                });


            /// Динамический контакт получателя
            var emailsTo = new List<string>();

            /// Если определён новый источник почтовых адресов получателей
            if (!string.IsNullOrWhiteSpace((string)configItem[ConfigList.ContactListWebIdColumnId]) && !string.IsNullOrWhiteSpace((string)configItem[ConfigList.ContactListIdColumnId]) && !string.IsNullOrWhiteSpace((string)configItem[ConfigList.ContactListViewIdColumnId]))
            {
                // The extra contact list is used only when its web id, list id and view id are all
                // filled in. Each row of that view then adds one recipient.
                using (var site = new SPSite(configItem.ParentList.ParentWeb.Site.Url))
                {
                    // The stored ids are parsed as GUIDs. Text that is not a GUID throws, and
                    // because this method is called inside Run's try block, it ends the whole pass
                    // there.
                    using (var web = site.OpenWeb(new Guid(((object)configItem[ConfigList.ContactListWebIdColumnId]).ToString())))
                    {
                        var list = web.Lists[new Guid(((object)configItem[ConfigList.ContactListIdColumnId]).ToString())];
                        var view = list.Views[new Guid(((object)configItem[ConfigList.ContactListViewIdColumnId]).ToString())];
                        // Rows are read through the configured view, so the view's filter decides
                        // which contacts receive the reminder.
                        foreach (var tmplItem in list.GetItems(view))
                        {
                            /// Считать почтовый адрес
                            var contact = EmailType ? (string)((SPItem)tmplItem)[SPBuiltInFieldId.EMail] : (string)((SPItem)tmplItem)[SPBuiltInFieldId.MobilePhone];
                            if (!string.IsNullOrWhiteSpace(contact))
                            {
                                // A row counts only if its e-mail column is filled, or in SMS
                                // mode its mobile phone.
                                emailsTo.Add(contact);
                            }
                        }
                    }
                }
            }

            /// Сформированный объект сообщения
            var message = new AlertMessage(subject, messageBody, new List<int>(new[] { remindItem.ID }), dict, emailsTo);

            /// Включить приаттаченные файлы в сообщение
            try
            {
                // Attachments are collected only when the configuration flag is set. In that case
                // Attachments is an empty dictionary, not null, even if the item has no files.
                if (Helpers.GetItemProp<bool>(configItem, "IncludeAttachmentsToEmail"))
                {
                    message.Attachments = new Dictionary<string, byte[]>();
                    // SharePoint keeps list item attachments under RootFolder/Attachments/<item
                    // ID>. When the item has no such folder, FirstOrDefault gives null and no
                    // files are added.
                    var attFolder = remindItem.ParentList.RootFolder.SubFolders["Attachments"].SubFolders.Cast<SPFolder>().FirstOrDefault(f => f.Name == remindItem.ID.ToString());
                    if (attFolder != null)
                    {
                        foreach (SPFile att in attFolder.Files)
                        {
                            // Each file is copied whole into memory, so large attachments add
                            // their full size to the message object.
                            var data = new MemoryStream();
                            using (var stream = att.OpenBinaryStream())
                            {
                                stream.CopyTo(data);
                            }
                            // Files are keyed by name; within one attachment folder the names
                            // differ, so Add does not collide here.
                            message.Attachments.Add(att.Name, data.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                /// Ошибка включения вложений
                WriteTrace("CreateAlertMessage. Attachments error: " + ex.Message, true);
                // An attachment failure does not drop the message. The message is still returned
                // with whatever files were copied before the error, and the run is flagged through
                // HasErrors.
                HasErrors = true;
            }

            // The message always covers exactly one list item, its ID being the only entry in the
            // id list.
            return message;
        }

		/// <summary>
        /// Выборка элементов, для которых следует выполнить создание оповещения
        /// </summary>
        /// <returns>Контейнер с найденными элементами</returns>
        private static System.Collections.Generic.List<SPListItem> GetItemsToRemind(DateTime? curDate = null)
        {
            /// Проверить входные данные
            if (ConfigItem == null)
            {
                // These exceptions are not handled here; Run's outer catch logs them and returns
                // null.
                throw new ArgumentNullException("configItem");
            }
            else if (AlertList == null)
            {
                throw new ArgumentNullException("list");
            }

            /// Э ЛЕМЕНТЫ, ДЛЯ КОТОРЫХ ЕЩЕ НЕ СОЗДАВАЛИСЬ ОВ И КОТОРЫЕ УДОВЛЕТВОРЯЮТ УСЛОВИЯМ ПРИ ИСПОЛЬЗОВАНИИ НОВОГО СПСОБА
            var retVal = new List<SPListItem>();

            /// построить запрос
            var queryType = ConfigList.QueryTypeColumnId;
            // An empty query type column, or any value other than "0", "1" or "5", leaves the
            // candidate list empty, so no reminders are produced.
            if (ConfigItem[queryType] != null)
            {
                // The column value is compared as text, so the cases must match its string form
                // exactly.
                switch (((object)ConfigItem[queryType]).ToString())
                {
                    case "0":
                        /// Все элементы списка
                        retVal = AlertList.Items.Cast<SPListItem>().ToList();
                        break;
                    case "1":
                        /// Подобрать элементы по выбранному представлению
                        if (!string.IsNullOrEmpty(AlertViewName))
                        {
                            // The view is looked up by its name. No items are selected when
                            // AlertViewName is empty.
                            var viewQ = AlertList.Views[AlertViewName];
                            retVal = AlertList.GetItems(viewQ).Cast<SPListItem>().ToList();
                        }
                        break;
                    case "5":
                        /// Подобрать элементы используя CAML-запрос
                        if (!string.IsNullOrEmpty(CustomQuery))
                        {
                            var query = new SPQuery();
                            // CustomQuery holds lines separated by "!~". Each line has five parts
                            // separated by "~>": conjunction, operation, field id, field type and
                            // value. Example: "And~>Eq~>F~>Text~>Open". A line with fewer than
                            // five parts throws an index exception, which is caught in Run.
                            var queryLines = CustomQuery.Split(new[] { "!~" }, StringSplitOptions.RemoveEmptyEntries).Select(l => new CustomQueryLine
                            {
                                Conjunction = l.Split(new[] { "~>" }, StringSplitOptions.None)[0],
                                Operation = l.Split(new[] { "~>" }, StringSplitOptions.None)[1],
                                FieldId = l.Split(new[] { "~>" }, StringSplitOptions.None)[2],
                                FieldType = l.Split(new[] { "~>" }, StringSplitOptions.None)[3],
                                Value = l.Split(new[] { "~>" }, StringSplitOptions.None)[4]
                            }).ToArray();

                            /// FIRST CHECK BY PARAMS
                            var queryLinesByItems = queryLines.Where(l => !(l.Operation.ToLower() == "HasBeenChanged".ToLower() || l.Operation.ToLower() == "NotChanged".ToLower())).ToArray();
                            // HasBeenChanged and NotChanged, compared case-insensitively, are
                            // history conditions and are kept out of CAML. If only history
                            // conditions exist, the ID = -1 filter returns no items, so the
                            // history steps alone decide the result.
                            if (queryLinesByItems.Count() == 0)
                            {
                                /// если нет условий для элементов -  добавить заведомо ложное условие
                                query.Query = "<Eq><FieldRef Name='ID' /><Value Type='Counter'>-1</Value></Eq>";
                            }
                            else
                            {
                                // The query is folded left: each further line wraps everything
                                // built so far in its own conjunction tag. Example: lines A,
                                // B(And), C(Or) give <Or><And>A B</And>C</Or>. The first line's
                                // conjunction is not used in this fold.
                                query.Query = CommonBase.ToQuery(queryLinesByItems[0], AlertList.ParentWeb);
                                for (var i = 1; i < queryLinesByItems.Length; i++)
                                {
                                    query.Query = "<" + queryLinesByItems[i].Conjunction + ">" + query.Query + CommonBase.ToQuery(queryLinesByItems[i], AlertList.ParentWeb) + "</" + queryLinesByItems[i].Conjunction + ">";
                                }
                            }
                            // The Where wrapper is added only once, after the fold, so each
                            // CommonBase.ToQuery fragment must be a bare condition.
                            query.Query = "<Where>" + query.Query + "</Where>";
                            retVal = AlertList.GetItems(query).Cast<SPListItem>().ToList();

                            /// THEN CHECK BY HISTORY
                            var queryLinesByHistory = queryLines.Where(l => l.Operation.ToLower() == "HasBeenChanged".ToLower() || l.Operation.ToLower() == "NotChanged".ToLower()).ToArray();
                            // History conditions are applied one after another, in the order of
                            // the query text, each reshaping the list produced by the previous
                            // step.
                            if (queryLinesByHistory.Count() > 0)
                            {
                                // The pending rows record changed items for this configuration and
                                // list. Only their "ItemID" value is used below, to match list
                                // item IDs.
                                var pendingIds = new PendingList().GetPendingItems(ConfigItem.ParentList.ParentWeb.Url, ConfigItem.ID.ToString(), AlertList.ID);

                                foreach (var queryLineByHistory in queryLinesByHistory)
                                {
                                    // The field is matched by the GUID in the query line. A GUID
                                    // missing from the list's fields leaves field null, so the
                                    // next line throws and Run's catch ends the pass.
                                    var field = AlertList.Fields.Cast<SPField>().FirstOrDefault(f => f.Id == new Guid(queryLineByHistory.FieldId));
                                    var item = "ows_" + field.InternalName;
                                    // A history line that shares its field id with the first query
                                    // line takes the second line's conjunction, or "Or" if there
                                    // is only one line. Any other history line uses its own
                                    // conjunction. Example: a lone "HasBeenChanged" line gets
                                    // "Or", and the union of the empty CAML result with the
                                    // pending items gives exactly the pending items.
                                    var conjunction = queryLines[0].FieldId != queryLineByHistory.FieldId ? queryLineByHistory.Conjunction : queryLines.Length == 1 ? "Or" : queryLines[1].Conjunction;
                                    if (conjunction == "And" && queryLineByHistory.Operation.ToLower() == "HasBeenChanged".ToLower())
                                    {
                                        /// intersect
                                        retVal = retVal.Where(l => pendingIds.Any(o => l.ID == Convert.ToInt32(o["ItemID"]))).ToList();
                                    }
                                    else if (conjunction == "Or" && queryLineByHistory.Operation.ToLower() == "HasBeenChanged".ToLower())
                                    {
                                        /// union
                                        retVal = retVal.Union(AlertList.Items.Cast<SPListItem>().Where(l => pendingIds.Any(o => l.ID == Convert.ToInt32(o["ItemID"])))).ToList();
                                    }
                                    else if (conjunction == "And" && queryLineByHistory.Operation.ToLower() == "NotChanged".ToLower())
                                    {
                                        /// intersect not
                                        retVal = retVal.Where(l => !pendingIds.Any(o => l.ID == Convert.ToInt32(o["ItemID"]))).ToList();
                                    }
                                    else if (conjunction == "Or" && queryLineByHistory.Operation.ToLower() == "NotChanged".ToLower())
                                    {
                                        /// union not
                                        retVal = retVal.Union(AlertList.Items.Cast<SPListItem>().Where(l => !pendingIds.Any(o => l.ID == Convert.ToInt32(o["ItemID"])))).ToList();
                                    }
                                    else
                                    {
                                        // Conjunctions are compared case-sensitively. Any value
                                        // other than "And" or "Or" empties the whole result,
                                        // including items kept by earlier steps.
                                        retVal = new List<SPListItem>();
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            /// Выполнить проверку каждому элементу для отлова только элементов удовлетворяющих условиям
            return retVal.Where(el =>
            {
                /// Получить дату события
                var itemRemTime = (DateTime?)el[EventDateField];
                // Items without an event date can never be reminded and are dropped before any
                // time check.
                if (!itemRemTime.HasValue) return false;
                TimeSpan itemRemTimeOnly;
                // In fixed-time mode (either flag set), FixedTime replaces the item's own time of
                // day. All items then share one trigger time.
                var isTimeSpecified = BySpecifiedTime || ByMinTime;
                if (!isTimeSpecified)
                {
                    /// Занести выделенное время
                    itemRemTimeOnly = itemRemTime.Value.TimeOfDay;
                }
                else
                {
                    /// Separate Time Notifications
                    itemRemTimeOnly = FixedTime;
                }

                // Despite its name, this evaluates to true when the item must be skipped in this
                // pass. Only a false value lets the item reach the remind type checks below.
                var isReletiveEventTimeMatchCurTime = new Func<bool>(() =>
                {
                    // This branch runs only when neither time flag is set, so the item's own time
                    // of day is the trigger.
                    if (!isTimeSpecified && !ByMinTime)
                    {
                        if (curDate.HasValue && curDate.Value.Date == DateTime.Now.Date)
                        /// Таймер мог сработать два раза в один день, если об
                        /// этом говорит curDate не null, то проверить, не выполнялся ли. Если уже был выполнен, то invalid
                        {
                            // On a second run the same day, an item is skipped if its time had
                            // already passed at the last run, or if its time is still ahead.
                            // Example: last run 10:00, now 11:00: an item at 09:30 is skipped,
                            // while an item at 10:30 passes.
                            return curDate.Value.TimeOfDay > itemRemTimeOnly || itemRemTimeOnly > DateTime.Now.TimeOfDay;
                        }
                        /// Если указанное время ещё не наступило, элемент пока не обрабатывается
                        return itemRemTimeOnly > DateTime.Now.TimeOfDay;
                    }
                    else
                    {
                        // In fixed-time mode an item passes only within five minutes from
                        // FixedTime, both ends included. Example: with FixedTime 08:00, a run at
                        // 08:03 processes items, a run at 08:06 skips them. The timer must
                        // therefore fire inside that window.
                        if (DateTime.Now.TimeOfDay >= itemRemTimeOnly && DateTime.Now.TimeOfDay <= itemRemTimeOnly.Add(new TimeSpan(0, 5, 0)))
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                })();
                if (isReletiveEventTimeMatchCurTime)
                {
                    return false;
                }

                // All day comparisons below use local dates with the time stripped. The time of
                // day was already handled above.
                var today = DateTime.Now.Date;

                // Type "0" fires only on the event day itself.
                if (RemindType == "0")
                {
                    /// В указанный день
                    if (today == itemRemTime.Value.Date && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Type "1" fires RemindDays after the event. Example: an event on day D with
                // RemindDays 3 fires on D+3.
                if (RemindType == "1")
                {
                    if (today == itemRemTime.Value.Date.AddDays(RemindDays) && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Type "2" fires RemindDays before the event: with RemindDays 3, on D-3.
                if (RemindType == "2")
                {
                    /// За указанное время до события
                    if (today == itemRemTime.Value.Date.AddDays(-RemindDays) && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Type "3" takes the day offset from a per-item integer column chosen in the
                // configuration and fires that many days after the event.
                if (RemindType == "3")
                {
                    Guid baseIntTimeListColId;
                    /// За время указанное в поле
                    baseIntTimeListColId = new Guid((string)ConfigItem[ConfigList.AlertListIntFieldColumnId] ?? Guid.Empty.ToString());


                    var baseIntTimeListCol = AlertList.Fields.Cast<SPField>().FirstOrDefault(f => f.Id == baseIntTimeListColId);
                    var baseIntTimeListColName = baseIntTimeListCol.InternalName;
                    var intField = AlertList.Fields.GetFieldByInternalName(baseIntTimeListColName);

                    // An empty item value counts as 0, so the reminder falls on the event day. A
                    // fractional number is rounded by Convert.ToInt32.
                    var intFieldValue = Convert.ToInt32(((object)el[baseIntTimeListColName] ?? "0"));

                    if (today == itemRemTime.Value.Date.AddDays(intFieldValue) && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Type "4" is the mirror of type "3": it fires the item's column value of days
                // before the event.
                if (RemindType == "4")
                {
                    Guid baseIntTimeListColId;
                    /// ДО ДАТЫ НАСТУПЛЕНИЯ ЗА ВРЕМЯ УКАЗАННОЕ В ПОЛЕ
                    baseIntTimeListColId = new Guid((string)ConfigItem[ConfigList.AlertListIntFieldColumnId] ?? Guid.Empty.ToString());

                    var baseIntTimeListCol = AlertList.Fields.Cast<SPField>().FirstOrDefault(f => f.Id == baseIntTimeListColId);

                    var baseIntTimeListColName = baseIntTimeListCol.InternalName;
                    var intField = AlertList.Fields.GetFieldByInternalName(baseIntTimeListColName);

                    var intFieldValue = Convert.ToInt32(((object)el[baseIntTimeListColName] ?? "0"));

                    if (today == itemRemTime.Value.Date.AddDays(-intFieldValue) && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Type "5" fires on every day from RemindDays before the event up to the event
                // day. Example: RemindDays 2 fires on D-2, D-1 and D, three days in all.
                if (RemindType == "5")
                {
                    /// До срабатывания
                    if (today >= itemRemTime.Value.Date.AddDays(-RemindDays) && today <= itemRemTime.Value.Date && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Type "6" fires on every day from the event day up to RemindDays after it, both
                // ends included.
                if (RemindType == "6")
                {
                    /// После срабатывания
                    if (today <= itemRemTime.Value.Date.AddDays(RemindDays) && today >= itemRemTime.Value.Date && !isReletiveEventTimeMatchCurTime)
                    {
                        return true;
                    }
                    return false;
                }
                // Any unknown remind type, including an empty one, selects no items.
                return false;
            }).ToList();
        }


        /// <summary>
        /// Создание оповещения. Обработка одного элемента
        /// </summary>
        /// <param name="remItem">Оповещаемый элемент</param>
        /// <returns>Объект сообщения для последующей отправки</returns>
        private static AlertMessage CreateReminder(SPListItem remItem)
        {
            /// Проверить, указана ли дата события в элементе
            if (string.IsNullOrWhiteSpace(((object)remItem[EventDateField] ?? "").ToString()))
            {
                /// Дата события не указана
                return null;
            }

            /// Сгенерировать сообщение
            WriteTrace("STEP1 - CreateReminderMessage", true);
            // The message is built against the shared ConfigItem, so Run must have set it first.
            var message = CreateReminderMessage(ConfigItem, remItem);

            /// Вернуть сообщение
            return message;
        }
    }
}
