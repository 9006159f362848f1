/*
 * Queues alert notifications for SharePoint list item events. Each event handler reads the
 * receiver's XML configuration for a site URL and a set of ids. It serialises the item to XML with
 * its date fields rewritten as UTC. For each id it then either checks the configured alert
 * conditions through CheckAlertConditions or writes straight to the pending list. ItemUpdating
 * records the item before and after the change, and ItemUpdated later asks the pending list which
 * fields changed, then saves or deletes the updated data. Every handler switches event firing off
 * and restores it in finally, and a failure for one id is logged without stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using System.Xml;
using Prirador.SharePoint.AlertSendJob;
using Services = Prirador.SharePoint.AlertWebPart.Services;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Expects ReceiverData to hold XML with a Site element and the alert ids. The handlers keep no
    /// instance state and share the private helpers below.
    /// </summary>
    public class ListItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Queues an Added entry for each id whose alert conditions match the new item.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            try
            {
                // Disabling event firing stops changes made inside this handler from raising
                // further item events. The finally block turns it back on even when an exception
                // escapes.
                EventFiringEnabled = false;
                string _xml = GetItemXml(properties);
                PendingList _pendingList = new PendingList();
                var _alertList = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int _itemId = properties.ListItemId;
                Guid _listId = properties.ListId;
                // Throws if ReceiverData has no Site element. The outer catch then logs the error
                // and no id is processed.
                string siteurl = GetWebUrl(properties.ReceiverData);
                foreach (var _userId in _alertList)
                {
                    try
                    {
                        // The id is parsed as an integer row id in the config list. A non-numeric
                        // id throws, the inner catch logs it, and the loop moves on to the next
                        // id.
                        if (CheckAlertConditions(siteurl, int.Parse(_userId), properties.ListItem))
                        {
                            // Both XML arguments are the same snapshot here, unlike ItemUpdating,
                            // which passes the versions before and after the change.
                            _pendingList.AddPendingItem(_xml, _xml, "", _userId, _listId, _itemId, PriradorAlertType.Added.ToString(), siteurl, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Runs before the deletion takes effect, so ListItem and its XML can still be read when
        /// the snapshot is taken.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            try
            {
                EventFiringEnabled = false;
                string _xml = GetItemXml(properties);
                PendingList _pendingList = new PendingList();
                var _alertList = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int _itemId = properties.ListItemId;
                Guid _listId = properties.ListId;
                string siteurl = GetWebUrl(properties.ReceiverData);

                foreach (string _userId in _alertList)
                {
                    try
                    {
                        if (CheckAlertConditions(siteurl, int.Parse(_userId), properties.ListItem))
                        {
                            _pendingList.AddPendingItem(_xml, _xml, "", _userId, _listId, _itemId,PriradorAlertType.Deleting.ToString(), siteurl, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Records the XML before and after the change for every id without checking alert
        /// conditions. ItemUpdated later keeps or deletes that data once a change set exists.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            try
            {
                EventFiringEnabled = false;
                // _origin is a separate document from the one GetItemXml builds, so its date
                // attributes stay as stored unless AfterProperties overwrite them.
                XmlElement _origin = OriginalElement(properties);
                string _xmlOrigin = GetItemXml(properties);
                // UpdateXml writes the pending values into _origin in place and returns its outer
                // XML.
                string _xml = UpdateXml(properties, _origin);
                PendingList _pendingList = new PendingList();
                var _alertList = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int _itemId = properties.ListItemId;
                Guid _listId = properties.ListId;
                string siteurl = GetWebUrl(properties.ReceiverData);
                foreach (string _userId in _alertList)
                {
                    try
                    {
                        // The final flag is false here, whereas the other handlers pass true after
                        // their condition check.
                        _pendingList.AddPendingItem(_xmlOrigin, _xml, "", _userId, _listId, _itemId, PriradorAlertType.Modified.ToString(), siteurl, false);
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Reconciles the data queued by ItemUpdating with the conditions, now that the changed
        /// fields are known.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            try
            {
                EventFiringEnabled = false;
                string currentItemXml = GetItemXml(properties);
                PendingList _pendingList = new PendingList();
                int _itemId = properties.ListItemId;
                Guid _listId = properties.ListId;
                var _alertList = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                string siteurl = GetWebUrl(properties.ReceiverData);
                foreach (string _userId in _alertList)
                {
                    try
                    {
                        // The change set is fetched per id from the pending list.
                        // CheckAlertConditions compares its entries against internal field names
                        // prefixed with "ows_".
                        string[] changeSet = _pendingList.GetChangeSet(siteurl, _userId, _listId, _itemId, properties.List.Fields);

                        // CheckItemState is evaluated first, so while a document is checked out
                        // the conditions are skipped and the pending update data is deleted
                        // instead of saved.
                        if (CheckItemState(properties.ListItem) && CheckAlertConditions(siteurl, int.Parse(_userId), properties.ListItem, changeSet))
                        {
                            _pendingList.SaveItemUpdatedData(currentItemXml, _userId, _listId, _itemId, siteurl, properties.List.Fields);
                        }
                        else
                        {
                            _pendingList.DeleteItemUpdatedData(_userId, _listId, _itemId, siteurl);
                        }
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        //Совместная работа с документами
        /// <summary>
        /// Checks the state of the item.
        /// false - документ пока еще отредактирован пользователем
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        private bool CheckItemState(SPListItem item)
        {
            try
            {
                // Returns true for plain list items with no file and for files nobody has checked
                // out. An exception while reading the file is also treated as true, so the alert
                // goes ahead.
                return item.File == null || item.File.CheckedOutByUser == null;
            }
            catch (Exception)
            {
                return true;
            }
        }


        /// <summary>
        /// Same flow as ItemAdded, but the entry is tagged as an attachment addition.
        /// </summary>
        public override void ItemAttachmentAdded(SPItemEventProperties properties)
        {
            try
            {
                EventFiringEnabled = false;
                string itemXml = GetItemXml(properties);
                PendingList _pendingList = new PendingList();
                var _alertList = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int _itemId = properties.ListItemId;
                Guid _listId = properties.ListId;
                string siteurl = GetWebUrl(properties.ReceiverData);
                foreach (var _userId in _alertList)
                {
                    try
                    {
                        if (CheckAlertConditions(siteurl, int.Parse(_userId), properties.ListItem))
                        {
                            _pendingList.AddPendingItem(itemXml, itemXml, "", _userId, _listId, _itemId, PriradorAlertType.AttachAdded.ToString(), siteurl, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Same flow as ItemAdded, but the entry is tagged as an attachment deletion.
        /// </summary>
        public override void ItemAttachmentDeleted(SPItemEventProperties properties)
        {
            try
            {
                EventFiringEnabled = false;
                string itemXml = GetItemXml(properties);
                PendingList _pendingList = new PendingList();
                var _alertList = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int _itemId = properties.ListItemId;
                Guid _listId = properties.ListId;
                string siteurl = GetWebUrl(properties.ReceiverData);

                foreach (string _userId in _alertList)
                {
                    try
                    {
                        if (CheckAlertConditions(siteurl, int.Parse(_userId), properties.ListItem))
                        {
                            _pendingList.AddPendingItem(itemXml, itemXml, "", _userId, _listId, _itemId, PriradorAlertType.AttachDeleted.ToString(), siteurl, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Takes the Value attribute of the first Site element. A missing element or attribute
        /// throws, and malformed XML throws from LoadXml.
        /// </summary>
        private String GetWebUrl(string receiverdata)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(receiverdata);
            return doc.GetElementsByTagName("Site")[0].Attributes["Value"].Value;
        }

        /// <summary>
        /// Serialises the item from a fresh parse of its XML and rewrites each date attribute as
        /// UTC in sortable form with a trailing Z, giving the shape yyyy-MM-ddTHH:mm:ssZ.
        /// </summary>
        private string GetItemXml(SPItemEventProperties itemevent, bool convertDateTime = true)
        {
            XmlElement attributes = OriginalElement(itemevent);
            string columnName = "";


            // Walks the list item's fields. Each matching field's attribute is looked up by its
            // internal name with an "ows_" prefix.
            for (int i = 0; i < itemevent.ListItem.Fields.Count; i++)
            {
                if (itemevent.ListItem.Fields[i].FieldValueType != null
                    && itemevent.ListItem.Fields[i].FieldValueType.Name.Equals("DateTime"))
                {
                    columnName = itemevent.ListItem.Fields[i].InternalName;

                    // DateTime fields with no attribute in the XML are left untouched.
                    if (attributes.Attributes["ows_" + columnName] != null)
                    {
                        // Convert.ToDateTime parses with the current culture. The value is treated
                        // as local time in the web's regional zone before it is converted.
                        DateTime _date = Convert.ToDateTime(attributes.Attributes["ows_" + columnName].Value);
                        _date = ConvertLocaleDateTime(_date, itemevent.ListItem.Web);
                        attributes.Attributes["ows_" + columnName].Value = _date.ToString("s") + "Z";
                    }
                }

                // These two fields are rewritten by name whatever their value type. Their stored
                // value carries a prefix separated by ";#", which GetsimpleValue strips before
                // parsing. Both attributes must be present, because no null check is made.
                if (itemevent.ListItem.Fields[i].InternalName == "Last_x0020_Modified" || itemevent.ListItem.Fields[i].InternalName == "Created_x0020_Date")
                {
                    columnName = itemevent.ListItem.Fields[i].InternalName;
                    DateTime _date = Convert.ToDateTime(GetsimpleValue(attributes.Attributes["ows_" + columnName].Value));
                    attributes.Attributes["ows_" + columnName].Value = ConvertLocaleDateTime(_date, itemevent.ListItem.Web).ToString("s") + "Z";
                }
            }
            // Returns the edited element. Nothing is written back to the list item.
            return attributes.OuterXml;
        }

        private XmlElement OriginalElement(SPItemEventProperties itemevent)
        {
            // Each call parses a new document, so edits made by one caller never reach another
            // caller's copy.
            string xml = itemevent.ListItem.Xml;
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(xml);
            return xdoc.DocumentElement;
        }
        /// <summary>
        /// Overlays the pending values from AfterProperties onto the original item XML.
        /// </summary>
        private string UpdateXml(SPItemEventProperties properties, XmlElement origin)
        {
            IDictionary<string, string> afterProperty = ChangedEventProperty(properties);
            // newOrigin refers to the same element as origin, so the caller's element is modified
            // in place.
            XmlElement newOrigin = origin;
            foreach (var item in afterProperty)
            {
                try
                {
                    // A field with no matching "ows_" attribute makes the indexer return null. The
                    // resulting NullReferenceException is swallowed, so that field is simply
                    // skipped.
                    newOrigin.Attributes["ows_" + item.Key].Value = item.Value;
                }
                catch (NullReferenceException nullex)
                { }
            }
            return newOrigin.OuterXml;
        }
        /// <summary>
        /// Builds a map from internal field name to the value that will be saved, read from the
        /// event's AfterProperties.
        /// </summary>
        private IDictionary<string, string> ChangedEventProperty(SPItemEventProperties listItem)
        {
            IDictionary<string, string> newlistItem = new Dictionary<string, string>();
            string internalname = "";
            for (int i = 0; i < listItem.ListItem.Fields.Count; i++)
            {
                try
                {
                    // Fields with a null or blank internal name are skipped.
                    internalname = (listItem.ListItem.Fields[i].InternalName ?? "").ToString();

                    if (!string.IsNullOrWhiteSpace(internalname))
                    {
                        // Only fields present in AfterProperties are kept; a field cleared to empty
                        // is carried into the updated XML as empty.
                        if (listItem.AfterProperties[internalname] != null)
                        {
                            string afterProp = (listItem.AfterProperties[internalname] ?? "").ToString();
                            newlistItem.Add(internalname, afterProp);
                        }
                    }
                }
                catch (NullReferenceException nullex)
                {
                    // If reading AfterProperties throws a NullReferenceException, the field's
                    // current stored value is used instead. If that read also fails, an empty
                    // string is used.
                    try
                    {
                        newlistItem.Add(internalname, (listItem.ListItem[internalname] ?? "").ToString());
                    }
                    catch (Exception excp)
                    {
                        newlistItem.Add(internalname, "");
                    }
                }
            }
            return newlistItem;
        }


        private DateTime ConvertLocaleDateTime(DateTime date, SPWeb web)
        {
            // Interprets the date as local time in the web's regional time zone, so the shift
            // follows that zone's offset and daylight rules.
            return web.RegionalSettings.TimeZone.LocalTimeToUTC(date); ;
        }

        private string GetsimpleValue(string source)
        {
            // Splits on '#' and ';', drops empty pieces and returns the second piece. For example,
            // "5;#text" gives ["5","text"] and so returns "text". A value with fewer than two
            // pieces throws.
            return source.Split(new char[] { '#', ';' }, StringSplitOptions.RemoveEmptyEntries).GetValue(1).ToString();
        }

        #region РАССЫЛКИ

        /// <summary>
        /// Decides whether the config row with this id wants an alert for the item. It reads the
        /// query type column: "0" always matches, "1" tests membership in a view, "5" runs a custom
        /// condition, any other value matches, and a missing value gives false.
        /// </summary>
        private bool CheckAlertConditions(string siteUrl, int userId, SPListItem item, string[] changeSet = null)
        {
            bool result = false;

            // The block runs under the application pool identity. The SPSite and SPWeb are opened
            // inside it and disposed there.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        Guid alertListId;
                        // If the config list is missing, alertList is null and the next call
                        // throws. The caller's per-id catch logs the exception.
                        SPList alertList = RecHelper.IsConfigListExists(web, out alertListId)
                            ? web.Lists.GetList(alertListId, false)
                            : null;

                        // userId is used as the id of a row in the config list, and that row holds
                        // this alert's query settings.
                        SPListItem configListItemById = alertList.GetItemById(userId);

                        SPList list = item.ParentList;

                        if (configListItemById[ConfigList.QueryTypeColumnId] != null)
                        {
                            switch (configListItemById[ConfigList.QueryTypeColumnId].ToString())
                            {
                                //Выбран пункт "Любые изменения"
                                case "0":
                                    result = true;
                                    break;
                                //выбран пункт - "Любые изменения внутри Представления"
                                case "1":
                                    // With a view selected, the result is true only when the item
                                    // appears in that view's results. With no view selected, every
                                    // item matches.
                                    if (!string.IsNullOrEmpty(Convert.ToString(configListItemById[ConfigList.AlertListViewColumnId])))
                                    {
                                        SPView alertView = list.Views[new Guid(configListItemById[ConfigList.AlertListViewColumnId].ToString())];

                                        // The view's own query decides which items come back, and
                                        // the loop stops at the first item whose ID matches.
                                        SPListItemCollection filteredItems = list.GetItems(alertView);
                                        foreach (SPListItem listItem in filteredItems)
                                        {
                                            if (listItem.ID == item.ID)
                                            {
                                                result = true;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        result = true;
                                    }
                                    break;
                                //выбран пункт - "По условию"
                                case "5":
                                    // An empty custom condition matches every item, as the else
                                    // branch shows.
                                    if (!string.IsNullOrEmpty(Convert.ToString(configListItemById[ConfigList.CustomQueryColumnId])))
                                    {
                                        // The stored condition text is split into lines on "!~".
                                        // Each line has five parts separated by "~>", in the order
                                        // Conjunction, Operation, FieldId, FieldType, Value. A
                                        // line with fewer parts throws IndexOutOfRangeException.
                                        SPQuery query = new SPQuery();

                                        //Разобрать строки условия
                                        Services.CustomQueryLine[] lines = ((configListItemById[ConfigList.CustomQueryColumnId] ?? "").ToString()).Split(new string[] { "!~" }, StringSplitOptions.RemoveEmptyEntries).Select(x => new Services.CustomQueryLine()
                                        {
                                            Conjunction = x.Split(new string[] { "~>" }, StringSplitOptions.None)[0],
                                            Operation = x.Split(new string[] { "~>" }, StringSplitOptions.None)[1],
                                            FieldId = x.Split(new string[] { "~>" }, StringSplitOptions.None)[2],
                                            FieldType = x.Split(new string[] { "~>" }, StringSplitOptions.None)[3],
                                            Value = x.Split(new string[] { "~>" }, StringSplitOptions.None)[4]
                                        }).ToArray();

                                        //Условия без флагов HasBeenChanged / NotChanged
                                        Services.CustomQueryLine[] linesNO = lines.Where(k => (!((k.Operation.ToLower() == "HasBeenChanged".ToLower()) || (k.Operation.ToLower() == "NotChanged".ToLower())))).ToArray();
                                        //Только условия HasBeenChanged / NotChanged
                                        Services.CustomQueryLine[] linesCHTO = lines.Where(k => ((k.Operation.ToLower() == "HasBeenChanged".ToLower()) || (k.Operation.ToLower() == "NotChanged".ToLower()))).ToArray();


                                        // When every line is a changed or not-changed check, a
                                        // query on ID -1 is used, so the CAML part matches
                                        // nothing. Only the change-set checks can then set the
                                        // result, so without a change set (every handler except
                                        // ItemUpdated) the result stays false.
                                        if (linesNO.Count() == 0)
                                        {
                                            query.Query = @"<Eq><FieldRef Name='ID' /><Value Type='Counter'>-1</Value></Eq>";
                                        }
                                        else
                                        {
                                            // Добавить первый критерий запроса.
                                            query.Query = linesNO[0].Convert(list.ParentWeb);

                                            // Добавьте каждый последующий критерий запроса.
                                            for (int i = 1; i < linesNO.Length; i++)
                                                query.Query = "<" + linesNO[i].Conjunction + ">"
                                                    + query.Query
                                                    + linesNO[i].Convert(list.ParentWeb)
                                                    + "</" + linesNO[i].Conjunction + ">";
                                        }

                                        //Добавить условие по ID элемента и получить итоговый результат
                                        query.Query = string.Format("<Where><And>{0}" +
                                                                    "<Eq><FieldRef Name='ID' /><Value Type='Counter'>{1}</Value></Eq>" +
                                                                    "</And></Where>", query.Query, item.ID);

                                        // Each further line wraps everything built so far, so
                                        // lines A, B and C produce <Cc><Cb>A B</Cb> C</Cc>. The
                                        // first line's conjunction never appears in the CAML. The
                                        // whole expression is ANDed with ID equal to item.ID, so
                                        // at most this one item can come back.
                                        SPListItemCollection eventListItem = list.GetItems((query));
                                        // A non-empty result means the item satisfies the ordinary
                                        // conditions.
                                        result = eventListItem != null && eventListItem.Count > 0;

                                        #region HasBeenChanged And NotChanged Условие Changed (Не) Изменен

                                        // The change checks run only when a change set was passed,
                                        // which only ItemUpdated does.
                                        if ((linesCHTO.Count() > 0) && (changeSet != null))
                                        {
                                            // Each check folds into the running result in order. A
                                            // check on a different field from the first line uses
                                            // its own conjunction. A check on the first line's
                                            // field uses the second line's conjunction, or "Or"
                                            // when it is the only line. For a single
                                            // HasBeenChanged line on field F, the query result is
                                            // false and cj is "Or", so the result becomes whether
                                            // the change set contains "ows_F".
                                            foreach (Services.CustomQueryLine objconlin in linesCHTO)
                                            {
                                                //Если в наборе более одного поля запроса c условием 
                                                //HasBeenChanged/NotChanged, то использовать And/Or по всему условию
                                                string cj = lines[0].FieldId != objconlin.FieldId ? objconlin.Conjunction :
                                                    (lines.Length == 1 ? "Or" : lines[1].Conjunction);
                                                //Определить имя поля по Guid  
                                                string fieldname = "ows_" + list.Fields.Cast<SPField>().FirstOrDefault(a => a.Id == new Guid(objconlin.FieldId)).InternalName;

                                                // The field is found by the guid in FieldId. If no
                                                // list field has that id, FirstOrDefault returns
                                                // null and reading InternalName throws.
                                                if (cj == "And" && (objconlin.Operation.ToLower() == "HasBeenChanged".ToLower()))
                                                {
                                                    //Без других критериев запроса учитывается только изменение поля
                                                    result = ((linesNO.Count() == 0) | result) && changeSet.Contains(fieldname);
                                                }
                                                else
                                                if (cj == "Or" && (objconlin.Operation.ToLower() == "HasBeenChanged".ToLower()))
                                                {
                                                    // Under Or, a change to the field is enough on its
                                                    // own to match.
                                                    result = result || changeSet.Contains(fieldname);
                                                }
                                                else
                                                if (cj == "And" && (objconlin.Operation.ToLower() == "NotChanged".ToLower()))
                                                {
                                                    //Без других критериев запроса учитывается только неизменность поля
                                                    result = ((linesNO.Count() == 0) | result) && !changeSet.Contains(fieldname);
                                                }
                                                else
                                                if (cj == "Or" && (objconlin.Operation.ToLower() == "NotChanged".ToLower()))
                                                {
                                                    // Under Or, an unchanged field is enough on its own
                                                    // to match.
                                                    result = result || !changeSet.Contains(fieldname);
                                                }
                                                else
                                                {
                                                    // Any other combination of conjunction and operation
                                                    // forces the result to false for this check. Later
                                                    // checks can still change it.
                                                    result = false;
                                                }

                                            }
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        result = true;
                                    }
                                    break;
                                default:
                                    result = true;
                                    break;
                            }
                        }
                    }
                }
            });

            // The value is set inside the elevated delegate and read after it returns. It stays
            // false when the query type column is empty.
            return result;
        }

        #endregion


    }
}
