/*
 * Keeps event receivers on a target list in step with the items of a configuration list. An add is
 * refused unless the new item carries a WebPart_x0020_Added value that parses as true. After an
 * add, the item's target site, list name, alert event and ID go to PriradorEventReceiverManager to
 * register a receiver, and a delete unregisters it. On update, GetChangedItems compares the stored
 * values with the pending ones from GetAfterItemProperties, and the handler removes and re-adds
 * receivers for each change it finds. Each handler turns event firing off for its work and back on
 * in finally, so its own list changes do not re-enter these handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;


namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Every add and delete call passes the configuration item's own ID as the alert ID, together
    /// with the web URL of the configuration list, the target site URL and the target list name.
    /// </summary>
    public class ConfigListItemReceiver : SPItemEventReceiver
    {
        public const string ConfigReceiverClassName = "Prirador.SharePoint.AlertsReceivers.ConfigListItemReceiver";

        public override void ItemAdding(SPItemEventProperties properties)
        {

            try
            {
                // Only a value that parses as true lets the add go ahead. A missing value or
                // "false" cancels it in the else branch, and text that bool.Parse rejects throws
                // into the catch, which cancels it with the same message.
                if(properties.AfterProperties["WebPart_x0020_Added"]!=null && bool.Parse(properties.AfterProperties["WebPart_x0020_Added"].ToString()))
                     base.ItemAdding(properties);
                else
                {
                    properties.ErrorMessage = "Use Prirador Alerts Customizer web part form for adding items to configuration list!";
                    properties.Cancel = true;                
                }
            }
            catch
             {
                properties.ErrorMessage = "Use Prirador Alerts Customizer web part form for adding items to configuration list!";
                properties.Cancel = true;
             }
        }
        
        public override void ItemAdded(SPItemEventProperties properties)
        {
            try
            {
                base.DisableEventFiring();
                string listurl =  properties.WebUrl;
                string destsiteurl =properties.ListItem["Alert_x0020_List_x0020_Site_x002"].ToString();// Get Target List Site URL
                string listname = properties.ListItem["Alert_x0020_List_x0020_Name"].ToString(); //Get Target List Name
                string alertevent =properties.ListItem["Alert_x0020_Event"].ToString();//Get Alert Event
                // The item ID exists only once the item has been added, which is why registration
                // happens here and not in ItemAdding.
                string alertid =properties.ListItem[SPBuiltInFieldId.ID].ToString();//Get item ID
                PriradorEventReceiverManager itemReceiverManager = new PriradorEventReceiverManager(listurl, destsiteurl, listname);
                itemReceiverManager.AddEventReceiver(alertevent, Convert.ToInt32(alertid));
            }
            catch (Exception e)
            {
            }
            finally
            {
                base.EnableEventFiring();
            }


        }

        /// <summary>
        /// Runs before the delete, while ListItem still holds the values needed to find the
        /// receiver to remove.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            try
            {
                base.DisableEventFiring();
                string listurl = properties.WebUrl;
                string destsiteurl =properties.ListItem["Alert_x0020_List_x0020_Site_x002"].ToString();// Get Target List Site URL
                string listname = properties.ListItem["Alert_x0020_List_x0020_Name"].ToString(); //Get Target List Name
                string alertevent = properties.ListItem["Alert_x0020_Event"].ToString();
                // For alert event "4" only, reminder log records for this configuration item's ID
                // in the current web are deleted before the receiver goes.
                if (alertevent == "4")
                {
                    ReminderLogList.DeleteLogRecords(listurl, properties.ListItem.ID);
                
                }
                string alertid = properties.ListItem[SPBuiltInFieldId.ID].ToString();//Get item ID
                PriradorEventReceiverManager itemReceiverManager = new PriradorEventReceiverManager(listurl, destsiteurl, listname);
                itemReceiverManager.DeleteEventReceiver(alertevent, Convert.ToInt32(alertid));
            }
            catch (Exception e)
            {
            }
            finally
            {
                base.EnableEventFiring();
            }

        }
        //Update Event Receivers and List Name while update configuration list item

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            try
            {
                // In ItemUpdating, ListItem still holds the stored values, so the variables read
                // below start as the pre-edit target; the edited values come from AfterProperties
                // through dicAfterItemProperties.
                base.DisableEventFiring();
                string listurl = properties.WebUrl;
                string destsiteurl =properties.ListItem["Alert_x0020_List_x0020_Site_x002"].ToString();// Get Target List Site URL
                string listname = properties.ListItem["Alert_x0020_List_x0020_Name"].ToString(); //Get Target List Name
                string alertevent = properties.ListItem["Alert_x0020_Event"].ToString();
                string alertid =properties.ListItem[SPBuiltInFieldId.ID].ToString();//Get item ID
                IDictionary<string,string> dicAfterItemProperties=GetAfterItemProperties(properties);
                // The entries come in a fixed order: ListSite, List, Event, then Enable or
                // Disable. The cases reassign listname, destsiteurl and alertevent as they run, so
                // a later case in the same loop works against targets an earlier case has already
                // switched to.
                ArrayList arrChanged = GetChangedItems(properties);
                PriradorEventReceiverManager itemReceiverManager = new PriradorEventReceiverManager(listurl,destsiteurl, listname);                
                foreach(string strItem in arrChanged)
                {
                    if (!string.IsNullOrEmpty(strItem))
                       switch (strItem)
                    {
                        case "List":
                            
                       // The old receiver is removed only when IsModifiedSiteUrl reports an
                       // unchanged site URL; otherwise only the add at the new target runs.
                       if (!IsModifiedSiteUrl(properties))
                       {
                               itemReceiverManager = new PriradorEventReceiverManager(listurl, destsiteurl, listname);
                               itemReceiverManager.DeleteEventReceiver(alertevent, Convert.ToInt32(alertid));
                       }
                            // The new list name comes from the pending values, while destsiteurl
                            // keeps the value read before the edit.
                            listname = dicAfterItemProperties["Alert_x0020_List_x0020_Name"].ToString();
                                    itemReceiverManager=new PriradorEventReceiverManager(listurl,destsiteurl,listname);
                                        itemReceiverManager.AddEventReceiver(alertevent, Convert.ToInt32(alertid));
                            break;
                            
                            case "ListSite":

                                if (!IsModifiedSiteUrl(properties))
                                {
                                itemReceiverManager = new PriradorEventReceiverManager(listurl, destsiteurl, listname);
                                itemReceiverManager.DeleteEventReceiver(alertevent, Convert.ToInt32(alertid));
                                }
                                listname = dicAfterItemProperties["Alert_x0020_List_x0020_Name"].ToString();
                                destsiteurl = dicAfterItemProperties["Alert_x0020_List_x0020_Site_x002"].ToString();
                                itemReceiverManager=new PriradorEventReceiverManager(listurl,destsiteurl,listname);
                                    itemReceiverManager.AddEventReceiver(alertevent, Convert.ToInt32(alertid));
                                break;
                            case "Event":

                                if (!IsModifiedSiteUrl(properties))
                                {
                                    itemReceiverManager = new PriradorEventReceiverManager(listurl, destsiteurl, listname);
                                    itemReceiverManager.DeleteEventReceiver(alertevent, Convert.ToInt32(alertid));
                                }

                                // alertevent_prev holds the stored event and alertevent becomes
                                // the pending one. Reminder logs are cleared when the event moves
                                // to or from "4", e.g. "4" to "2" or "1" to "4", but not "1" to
                                // "2".
                                string alertevent_prev = properties.ListItem["Alert Event"].ToString();
                                alertevent = dicAfterItemProperties["Alert_x0020_Event"].ToString();
                                if ((alertevent == "4" && alertevent_prev!="4" )||(alertevent!="4" && alertevent_prev == "4"))
                                {
                                    ReminderLogList.DeleteLogRecords(listurl, properties.ListItem.ID);
                                
                                }
                                itemReceiverManager = new PriradorEventReceiverManager(listurl, destsiteurl, listname);
                                    itemReceiverManager.AddEventReceiver(alertevent, Convert.ToInt32(alertid));

                                break;

                            case "Enable":
                                // Status changed to "1": the receiver is registered with the
                                // current values, unless the site URL also changed.
                                if (!IsModifiedSiteUrl(properties))
                                        new PriradorEventReceiverManager(listurl, destsiteurl, listname).AddEventReceiver(alertevent, Convert.ToInt32(alertid));
                                break;
                            case "Disable":
                                // continue moves on to the next changed entry, so nothing is
                                // removed for this entry when the site URL also changed.
                                if (IsModifiedSiteUrl(properties))
                                    continue;
                                 itemReceiverManager=new PriradorEventReceiverManager(listurl,destsiteurl,listname);
                                     itemReceiverManager.DeleteEventReceiver(alertevent, Convert.ToInt32(alertid));
                                break;
                        
                    
                    }
                }
            }
            
            catch (Exception e)
            {
            }
            finally
            {
                base.EnableEventFiring();
            }

        }
        /// <summary>
        /// Compares the stored site URL field with its pending value; it rebuilds the whole pending
        /// dictionary on each call.
        /// </summary>
        private bool IsModifiedSiteUrl(SPItemEventProperties properties)
        {
           var  itemProperties = GetAfterItemProperties(properties);
            return properties.ListItem["Alert_x0020_List_x0020_Site_x0020"].ToString() != itemProperties["Alert_x0020_List_x0020_Site_x0020"].ToString() ? true : false;
        }
        /// <summary>
        /// Each field maps to its pending value when AfterProperties has one, and otherwise to its
        /// stored value, or to an empty string when that is null. A field whose pending value is an
        /// empty string is left out, so a caller's lookup of that key throws KeyNotFoundException.
        /// </summary>
        private IDictionary<string,string> GetAfterItemProperties(SPItemEventProperties properties)
        {
            IDictionary<string, string> dicChangedItemsProperties = new Dictionary<string, string>();
            string InternalName = string.Empty;
            for (int j = 0; j < properties.ListItem.Fields.Count; j++)
            {
                InternalName = properties.ListItem.Fields[j].InternalName.ToString();
                if (properties.AfterProperties[InternalName] == null)
                {
                    if (properties.ListItem[InternalName] != null)
                        dicChangedItemsProperties.Add(InternalName, properties.ListItem[InternalName].ToString());
                    else
                         dicChangedItemsProperties.Add(InternalName, string.Empty);
                }
                else if (!string.IsNullOrEmpty(properties.AfterProperties[InternalName].ToString()))

                    dicChangedItemsProperties.Add(InternalName, properties.AfterProperties[InternalName].ToString());


            }
            return dicChangedItemsProperties;
        }
        /// <summary>
        /// Site, list name and event each add an entry when the stored and pending text differ. A
        /// status change adds "Enable" only when the new value is "1" and "Disable" only when it is
        /// "0"; any other new status adds nothing.
        /// </summary>
        private ArrayList GetChangedItems(SPItemEventProperties properties)
        {
            IDictionary<string, string> dicAfterItemProperties = GetAfterItemProperties(properties);
            ArrayList arrChangedItems = new ArrayList();
            if ( properties.ListItem["Alert_x0020_List_x0020_Site_x002"].ToString() != dicAfterItemProperties["Alert_x0020_List_x0020_Site_x002"].ToString())
                arrChangedItems.Add("ListSite");
            if (properties.ListItem["Alert_x0020_List_x0020_Name"].ToString() != dicAfterItemProperties["Alert_x0020_List_x0020_Name"].ToString())
                arrChangedItems.Add("List");
            if (properties.ListItem["Alert_x0020_Event"].ToString() != dicAfterItemProperties["Alert_x0020_Event"].ToString())
                arrChangedItems.Add("Event");
            if (properties.ListItem["Alert_x0020_Status"].ToString() != dicAfterItemProperties["Alert_x0020_Status"].ToString())
            {
                if (dicAfterItemProperties["Alert_x0020_Status"].ToString() == "1")
                    arrChangedItems.Add("Enable");
                if (dicAfterItemProperties["Alert_x0020_Status"].ToString() == "0")
                    arrChangedItems.Add("Disable");

            }
            return arrChangedItems;


        }


    }
}
