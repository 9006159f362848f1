/*
 * Guards a communications list: it rejects new items unless the submitted values carry a true
 * WebPartAdded flag, and before an item is deleted it repoints the configuration items that
 * reference it. On deletion it finds configuration items whose Communication field holds the
 * deleted item's ID and looks for another channel with the same ProviderType. It then either moves
 * all of them to that channel through UpdateAlertsByCommId or sets their Alert Status to 0 through
 * UpdateAlertsStatus. SMTP channels prefer a replacement marked IsDefault before falling back to
 * any other SMTP channel.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class CommListItemReceiver : SPItemEventReceiver
    {
        public const string CommReceiverClassName = "Prirador.SharePoint.AlertsReceivers.CommListItemReceiver";

        public override void ItemAdding(SPItemEventProperties properties)
        {
            try
            {
                // A missing flag, or one that parses as false, cancels the add; text that
                // bool.Parse cannot read throws and lands in the catch below, which cancels the
                // same way.
                if(properties.AfterProperties["WebPartAdded"] != null && bool.Parse(properties.AfterProperties["WebPartAdded"].ToString()))
                    base.ItemAdding(properties);
                else
                {
                    properties.ErrorMessage = "Use Prirador Alerts Customizer web part form for adding items to communications list!";
                    // Setting Cancel stops the item from being created and shows ErrorMessage to
                    // the user.
                    properties.Cancel = true;
                }
            }
           
            catch
            {
                properties.ErrorMessage = "Use Prirador Alerts Customizer web part form for adding items to communications list!";
                properties.Cancel = true;
            }
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            SPSecurity.CodeToRunElevated osec = null;

            
            // Exceptions from any step, including inside the elevated delegate, are discarded and
            // Cancel is never set, so the deletion goes ahead even when repointing fails.
            try
            {

                // Event firing is turned off while the configuration items are updated, so those
                // updates raise no further item events on this thread; finally turns it back on
                // even after an error.
                this.DisableEventFiring();
                if (osec == null)
                {
                    osec = delegate
                    {
                        // A new SPSite is opened inside the elevated delegate so that list reads
                        // and updates run under the elevated account rather than the current
                        // user's context.
                        using (SPSite site = new SPSite(properties.WebUrl))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                SPList configList = ConfigList.GetList(web);
                                SPList commList = CommunicationList.GetList(web);
                                // The ID is read from the item itself, which still exists because
                                // ItemDeleting runs before the delete.
                                int currCommID = int.Parse(properties.ListItem[SPBuiltInFieldId.ID].ToString());
                                SPQuery queryComm = new SPQuery();
                                // Selects configuration items whose Communication field equals the
                                // deleted item's ID; if none match, nothing else is done.
                                queryComm.Query = string.Format("<Where><Eq><FieldRef Name='{0}' /><Value Type='Number' >{1}</Value></Eq></Where>", "Communication", currCommID);
                                
                                SPListItemCollection alertsComm = configList.GetItems(queryComm);
                                if (alertsComm.Count > 0)
                                {
                                    SPQuery isDefaultQuery;
                                    SPListItemCollection isDefaultCommColl;
                                    SPQuery queryCommOfSameType;
                                    SPListItemCollection commOfSameType;

                                    // The stored ProviderType text is compared with each
                                    // CommunicationType name; a type that matches none of the five
                                    // branches leaves the referencing items unchanged.
                                    if (properties.ListItem["ProviderType"].ToString() == CommunicationType.SMTP.ToString())
                                    {
                                        isDefaultQuery = new SPQuery();
                                        // The default query excludes the channel being deleted,
                                        // so a deleted default is never picked as its own
                                        // replacement.
                                        isDefaultQuery.Query = string.Format("<Where><And><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Eq><FieldRef Name='{2}' /><Value Type='Boolean' >{3}</Value></Eq></And><Neq><FieldRef Name='ID' /><Value Type='Text' >{4}</Value></Neq></And></Where>", "ProviderType", CommunicationType.SMTP.ToString(), "IsDefault", "1", currCommID);
                                        // A match here means another SMTP channel flagged as
                                        // default exists, and it takes over all the references.
                                        isDefaultCommColl = commList.GetItems(isDefaultQuery);
                                        if (isDefaultCommColl.Count > 0)
                                            UpdateAlertsByCommId(web, alertsComm, isDefaultCommColl);
                                        else
                                        {
                                            // This second pass drops the IsDefault condition, so
                                            // any other SMTP channel is used; if there is none,
                                            // the referencing items get Alert Status 0.
                                            isDefaultQuery.Query = string.Format("<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", "ProviderType", CommunicationType.SMTP.ToString(), currCommID);
                                            isDefaultCommColl = commList.GetItems(isDefaultQuery);
                                            if (isDefaultCommColl.Count > 0)
                                                UpdateAlertsByCommId(web, alertsComm, isDefaultCommColl);
                                            else
                                                UpdateAlertsStatus(web, alertsComm);
                                        }
                                    }
                                    else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.SMS.ToString())
                                    {
                                        queryCommOfSameType = new SPQuery();
                                        // Same pattern as for SMTP but without the default
                                        // preference: any other channel of the same type takes
                                        // over the references, otherwise Alert Status is set to 0.
                                        queryCommOfSameType.Query = string.Format("<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", "ProviderType", CommunicationType.SMS.ToString(), currCommID);
                                        commOfSameType = commList.GetItems(queryCommOfSameType);
                                        if (commOfSameType.Count > 0)
                                            UpdateAlertsByCommId(web, alertsComm, commOfSameType);
                                        else
                                            UpdateAlertsStatus(web, alertsComm);
                                    }
                                    else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.Clickatell.ToString())
                                    {
                                        queryCommOfSameType = new SPQuery();
                                        queryCommOfSameType.Query = string.Format("<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", "ProviderType", CommunicationType.Clickatell.ToString(), currCommID);
                                        commOfSameType = commList.GetItems(queryCommOfSameType);
                                        if (commOfSameType.Count > 0)
                                            UpdateAlertsByCommId(web, alertsComm, commOfSameType);
                                        else
                                            UpdateAlertsStatus(web, alertsComm);
                                    }
                                    else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.OMS.ToString())
                                    {
                                        queryCommOfSameType = new SPQuery();
                                        queryCommOfSameType.Query = string.Format("<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", "ProviderType", CommunicationType.OMS.ToString(), currCommID);
                                        commOfSameType = commList.GetItems(queryCommOfSameType);
                                        if (commOfSameType.Count > 0)
                                            UpdateAlertsByCommId(web, alertsComm, commOfSameType);
                                        else
                                            UpdateAlertsStatus(web, alertsComm);
                                    }
                                    else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.XMPP.ToString())
                                    {
                                        queryCommOfSameType = new SPQuery();
                                        queryCommOfSameType.Query = string.Format("<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", "ProviderType", CommunicationType.XMPP.ToString(), currCommID);
                                        commOfSameType = commList.GetItems(queryCommOfSameType);
                                        if (commOfSameType.Count > 0)
                                            UpdateAlertsByCommId(web, alertsComm, commOfSameType);
                                        else
                                            UpdateAlertsStatus(web, alertsComm);
                                    }
                                }
                            }
                        }
                 
                    }; SPSecurity.RunWithElevatedPrivileges(osec);
                }
            }
            catch (Exception) { }
            finally { this.EnableEventFiring(); }

            
        }

        /// <summary>
        /// Points every item in alertsComm at the first item of commCollection by writing that
        /// item's ID into the Communication field; callers pass only a non-empty commCollection.
        /// </summary>
        static void UpdateAlertsByCommId(SPWeb web, SPListItemCollection alertsComm, SPListItemCollection commCollection)
        {
            // Unsafe updates are allowed for the loop and web.Update, then switched back off.
            web.AllowUnsafeUpdates = true;
            foreach (SPListItem alertComm in alertsComm)
            {
                // When there are several candidates, the first one the query returns wins; the
                // query sets no ordering.
                alertComm["Communication"] = commCollection[0][SPBuiltInFieldId.ID].ToString();
                alertComm.Update();
            }
            web.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Fallback when no other channel of the same type exists: each referencing item's Alert
        /// Status is set to the text 0.
        /// </summary>
        static void UpdateAlertsStatus(SPWeb web, SPListItemCollection alertsComm)
        {
            web.AllowUnsafeUpdates = true;
            foreach (SPListItem alertComm in alertsComm)
            {
                alertComm["Alert Status"] = "0";
                alertComm.Update();
            }
            web.Update();
            web.AllowUnsafeUpdates = false;
        }
    }
}
