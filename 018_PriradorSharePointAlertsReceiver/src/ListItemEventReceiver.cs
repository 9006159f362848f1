/*
 * Turns item events on a watched list into pending alert records. Each handler reads the alert IDs
 * and the destination site URL from the receiver data XML. It also serializes the item's XML with
 * date fields rewritten to UTC. For each ID it writes to PendingList, except that most handlers
 * skip IDs whose subscription filter in CheckPermissions excludes the item. ItemUpdating stores
 * before and after XML of an edit, and ItemUpdated saves or deletes the item's updated data
 * depending on check-out state and the filter. A failure for one ID is traced and the loop goes
 * on; outer failures are traced too, and event firing is restored in finally.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Collections;
using Prirador.SharePoint.AlertsReceivers;
using System.Collections.Generic;
using System.Xml;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class ListItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Runs once the item exists, so ListItemId and ListItem refer to the new item; an Added
        /// record is inserted for each alert ID that passes CheckPermissions.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            try
            {
                base.DisableEventFiring();
                base.DisableEventFiring();
                string bindData = GetBindDataXml(properties);
                PendingList pendingList = new PendingList();
                List<string> Ids = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int listitemId = properties.ListItemId;
                Guid listId = properties.ListId;

                //Get Destination Site URL from Configuration List
                string destinationSiteUrl = GetDestinationSiteURL(properties.ReceiverData);
                // The try sits inside the loop, so an ID that fails to parse or insert is traced
                // and the remaining IDs are still handled.
                foreach (string Id in Ids)
                {

                    try
                    {
                        //Check if item matches the subscription
                        if (CheckPermissions(destinationSiteUrl, int.Parse(Id), properties.ListItem) == true)
                            pendingList.InsertPendingAlert(bindData, bindData, "", Id, listId, listitemId, PriradorAlertType.Added.ToString(), destinationSiteUrl, true);
                    }
                    catch (Exception oe)
                    {
                        PriradorTraceProvider.WriteException(oe);
                    }
                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                base.EnableEventFiring();
            }

        }



        /// <summary>
        /// Runs before the delete, while ListItem can still be serialized into the record.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {

            try
            {
                base.DisableEventFiring();

                string bindData = GetBindDataXml(properties);
                PendingList pendingList = new PendingList();
                List<string> Ids = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int listitemId = properties.ListItemId;
                Guid listId = properties.ListId;
                string destinationSiteUrl = GetDestinationSiteURL(properties.ReceiverData);

                foreach (string Id in Ids)
                {

                    try
                    {
                        if (CheckPermissions(destinationSiteUrl, int.Parse(Id), properties.ListItem) == true)
                            pendingList.InsertPendingAlert(bindData, bindData, "", Id, listId, listitemId, PriradorAlertType.Deleting.ToString(), destinationSiteUrl, true);
                    }
                    catch (Exception exp)
                    {
                        PriradorTraceProvider.WriteException(exp);
                    }
                }
            }

            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                base.EnableEventFiring();
            }
        }



        public override void ItemUpdating(SPItemEventProperties properties)
        {
            try
            {
                base.DisableEventFiring();

                // This element comes from its own parse of ListItem.Xml, separate from the one
                // behind bindData, so Getupdateditemxml can overwrite it in place without changing
                // bindData.
                XmlElement beforethisXmlElement = GetBeforeItemXmlElement(properties);
                string bindData = GetBindDataXml(properties);

                //Get After item updation bind data xml
                string newthisXml = Getupdateditemxml(properties, beforethisXmlElement);
                PendingList pendingList = new PendingList();
                List<string> Ids = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);
                int listitemId = properties.ListItemId;
                Guid listId = properties.ListId;

                //Get Destination Site URL from Configuration List
                string destinationSiteUrl = GetDestinationSiteURL(properties.ReceiverData);

                foreach (string Id in Ids)
                {

                    try
                    {
                        // Every parsed ID gets a record here without the CheckPermissions filter,
                        // with bindData as the before XML, newthisXml as the after XML and false
                        // as the last argument.
                        pendingList.InsertPendingAlert(bindData, newthisXml, "", Id, listId, listitemId, PriradorAlertType.Modified.ToString(), destinationSiteUrl, false);
                    }
                    catch (Exception e)
                    {
                        PriradorTraceProvider.WriteException(e);
                    }
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }
            finally
            {
                base.EnableEventFiring();
            }
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            try
            {
                base.DisableEventFiring();


                string bindData = GetBindDataXml(properties);

                PendingList pendingList = new PendingList();
                int listitemId = properties.ListItemId;
                Guid listId = properties.ListId;
                List<string> Ids = AlertIdUtilities.ParseAlertIds(properties.ReceiverData);

                //Get Destination Site URL from Configuration List
                string destinationSiteUrl = GetDestinationSiteURL(properties.ReceiverData);

                foreach (string Id in Ids)
                {

                    // A checked-out item, or one the filter excludes, has any saved updated data
                    // for this ID deleted instead of saved.
                    try
                    {
                        //Check if item is Checked-out by user then don't save item in Pending List for Alert Update
                        if (CheckItemHaveCheckout(properties.ListItem) == false && CheckPermissions(destinationSiteUrl, int.Parse(Id), properties.ListItem) == true)
                            pendingList.SaveItemUpdatedData(bindData, Id, listId, listitemId, destinationSiteUrl);
                        else
                            pendingList.DeleteItemUpdatedData(Id, listId, listitemId, destinationSiteUrl);

                    }


                    catch (Exception exp)
                    {
                        PriradorTraceProvider.WriteException(exp);

                    }

                }
            }
            catch (Exception e)
            {
                PriradorTraceProvider.WriteException(e);
            }
            finally
            {
                base.EnableEventFiring();
            }

        }

        //Function to check if item is Checked-out.

        private bool CheckItemHaveCheckout(SPListItem currentItem)
        {
            try
            {

                // Items without a file, such as plain list items, count as not checked out, and so
                // does any exception while reading the file.
                if (currentItem.File != null && currentItem.File.CheckedOutBy != null)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                return false;
            }


        }

        //Function to get Destination Site URL from Configuration List

        private string GetDestinationSiteURL(string receiverData)
        {
            // Takes the Value attribute of the first Site element anywhere in the receiver data;
            // with no such element the access throws, and the caller's outer catch traces it.
            XmlDocument oNotificationXml = new XmlDocument();
            oNotificationXml.LoadXml(receiverData);
            XmlNode oAlertIdNode = oNotificationXml.GetElementsByTagName("Site")[0];
            return oAlertIdNode.Attributes["Value"].Value;
        }
        private string GetBindDataXml(SPItemEventProperties properties)
        {
            XmlElement beforethisXmlElement = GetBeforeItemXmlElement(properties);
            string InternalName = "";

            for (int j = 0; j < properties.ListItem.Fields.Count; j++)
            {

                // For each DateTime field that has an ows_ attribute, the value is read as local
                // time in the web's time zone, converted to UTC, and written back as the sortable
                // pattern yyyy-MM-ddTHH:mm:ss followed by Z.
                if (properties.ListItem.Fields[j].FieldValueType != null && properties.ListItem.Fields[j].FieldValueType.Name.Equals("DateTime"))
                {      //Fix for Converting workflow date time with zero seconds offset
                    InternalName = properties.ListItem.Fields[j].InternalName;
                    if (beforethisXmlElement.Attributes["ows_" + InternalName] != null)
                    {
                        DateTime workflowdate = Convert.ToDateTime(beforethisXmlElement.Attributes["ows_" + InternalName].Value);
                        workflowdate = GetUniversalDate(workflowdate, properties.ListItem.Web);
                        beforethisXmlElement.Attributes["ows_" + InternalName].Value = workflowdate.ToString("s") + "Z";
                    }

                }
                // These two fields hold text with a prefix before ";#". SplitDateFormat keeps the
                // piece after it, e.g. "A;#B" gives "B", before the same UTC conversion. This
                // branch has no null check, so a missing attribute throws.
                if (properties.ListItem.Fields[j].InternalName == "Last_x0020_Modified" || properties.ListItem.Fields[j].InternalName == "Created_x0020_Date")
                {
                    InternalName = properties.ListItem.Fields[j].InternalName;
                    DateTime workflowdate = Convert.ToDateTime(SplitDateFormat(beforethisXmlElement.Attributes["ows_" + InternalName].Value));
                    beforethisXmlElement.Attributes["ows_" + InternalName].Value = GetUniversalDate(workflowdate, properties.ListItem.Web).ToString("s") + "Z";


                }
            }

            return beforethisXmlElement.OuterXml;
        }
        private XmlElement GetBeforeItemXmlElement(SPItemEventProperties properties)
        {
            //Get Before item updation xml element
            string thisXml = properties.ListItem.Xml;
            XmlDocument thisXmlDocument = new XmlDocument();
            thisXmlDocument.LoadXml(thisXml);
            return thisXmlDocument.DocumentElement;
        }
        private string Getupdateditemxml(SPItemEventProperties properties, XmlElement beforethisXmlElement)
        {
            IDictionary<string, string> dicupdatedProperties = new Dictionary<string, string>();
            dicupdatedProperties = GetAfterItemProperties(properties);
            // afterthisXmlElement is the same object as the element passed in, so the pending
            // values overwrite it in place. A key with no matching ows_ attribute throws
            // NullReferenceException and is skipped.
            XmlElement afterthisXmlElement = beforethisXmlElement;
            foreach (KeyValuePair<string, string> afterProperty in dicupdatedProperties)
            {
                try
                {
                    afterthisXmlElement.Attributes["ows_" + afterProperty.Key].Value = afterProperty.Value;

                }
                catch (NullReferenceException e)
                {
                    continue;
                }
            }
            return afterthisXmlElement.OuterXml;


        }
        /// <summary>
        /// Unlike the configuration receiver's version, empty pending values are kept. A field with
        /// no pending value falls back to its stored text, or to an empty string when that is null
        /// or reading it throws.
        /// </summary>
        private IDictionary<string, string> GetAfterItemProperties(SPItemEventProperties properties)
        {
            IDictionary<string, string> dicChangedItemsProperties = new Dictionary<string, string>();
            string InternalName = "";
            string afterValue = "";
            for (int j = 0; j < properties.ListItem.Fields.Count; j++)
            {
                try
                {
                    InternalName = properties.ListItem.Fields[j].InternalName.ToString();
                    // This test passes whenever ToString did not throw. A missing pending value is
                    // caught as the NullReferenceException from calling ToString on null.
                    if (properties.AfterProperties[InternalName].ToString() != null)
                    {
                        afterValue = properties.AfterProperties[InternalName].ToString();
                        dicChangedItemsProperties.Add(InternalName, afterValue);
                    }


                }
                catch (NullReferenceException exc)
                {
                    try
                    {//if InternalName doesn't have any value in Afterproperty
                        if (properties.ListItem[InternalName] != null)
                            dicChangedItemsProperties.Add(InternalName, properties.ListItem[InternalName].ToString());
                        else
                            dicChangedItemsProperties.Add(InternalName, "");

                    }
                    catch (Exception ex)
                    {
                        dicChangedItemsProperties.Add(InternalName, "");
                        continue;
                    }

                }
            }
            return dicChangedItemsProperties;
        }
        //Convert email date-time into universal format

        private DateTime GetUniversalDate(DateTime cDate, SPWeb currentWeb)
        {
            return currentWeb.RegionalSettings.TimeZone.LocalTimeToUTC(cDate);
        }
        //Fix for Converting workflow date time with  offset
        private string SplitDateFormat(string DateFormat)
        {
            string dataFormat = DateFormat;
            char[] charSeparators = new char[] { '#', ';' };
            string[] result;
            result = dataFormat.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on both '#' and ';' with empty entries removed turns "A;#B" into ["A",
            // "B"]; input with fewer than two pieces throws.
            return result.GetValue(1).ToString();

        }
        /// <summary>
        /// Runs elevated and opens the subscription list on the destination site, then finds the
        /// configuration item by ID. Query Type "2" matches the item against a view and "3" against
        /// a CAML query. Any other non-null type matches every item, while a null Query Type leaves
        /// the result false.
        /// </summary>
        private bool CheckPermissions(string destSiteUrl, int configItemId, SPListItem item)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(destSiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList configList = web.Lists["Prirador Alert Subscription List"];
                        SPListItem configItem = configList.GetItemById(configItemId);
                        SPList list = item.ParentList;

                        if (configItem["Query Type"] != null)
                            switch (configItem["Query Type"].ToString())
                            {
                                case "2":
                                    if (!string.IsNullOrEmpty(Convert.ToString(configItem["Alert List View"])))
                                    {
                                        // The view is looked up by name on the item's own list,
                                        // not on the destination site.
                                        SPView alertview = list.Views[configItem["Alert List View"].ToString()];
                                        SPListItemCollection items = list.GetItems(alertview);
                                        foreach (SPListItem tmpItem in items)
                                            if (tmpItem.ID == item.ID)
                                            {
                                                result = true;
                                                break;
                                            }
                                    }
                                    else
                                        result = true;
                                    break;

                                case "3":
                                    // An empty CAML Query matches every item; otherwise the text
                                    // from CamlQueryResolver.Resolve becomes the query, and the
                                    // item matches when its ID appears in the results.
                                    if (!string.IsNullOrEmpty(Convert.ToString(configItem["CAML Query"])))
                                    {
                                        SPQuery query = new SPQuery();
                                        query.Query = CamlQueryResolver.Resolve(configItem["CAML Query"].ToString());
                                        SPListItemCollection items = list.GetItems(query);
                                        foreach (SPListItem tmpItem in items)
                                            if (tmpItem.ID == item.ID)
                                            {
                                                result = true;
                                                break;
                                            }
                                    }
                                    else
                                        result = true;
                                    break;

                                default:
                                    result = true;
                                    break;
                            }
                    }
                }
            });
            return result;
        }
    }
}
