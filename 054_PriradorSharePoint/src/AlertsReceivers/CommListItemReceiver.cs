/*
 * Guards the communications list with two item events: adds are allowed only when the incoming
 * values carry a true WebPartAdded flag, and deletes first reassign any configuration items that
 * still point at the item being removed. On delete, the handler runs elevated and finds
 * configuration items whose Communication Id equals the deleted item's ID. It then looks for
 * another communication item of the same provider type, and either repoints those configuration
 * items to it or sets their Alert Status to 0. Event firing is switched off for the whole delete
 * handling and restored in the finally block.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class CommListItemReceiver : Microsoft.SharePoint.SPItemEventReceiver
    {
        /// <summary>
        /// Full type name handed to SharePoint when CommunicationList registers this receiver on
        /// the list, so it must match this namespace and class name exactly if either is renamed.
        /// </summary>
        public const string CommReceiverClassName = "Prirador.SharePoint.AlertsReceivers.CommListItemReceiver";
        /// <summary>
        /// Cancels the add with an error unless the new values carry a WebPartAdded value that
        /// parses to true; AddCommunicationSettings sets that flag before saving its item.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            try
            {
                // A missing flag takes the else branch, and a value that bool.Parse cannot read
                // throws and lands in the catch, which cancels with the same message, so every
                // path except an explicit true blocks the add.
                if (properties.AfterProperties["WebPartAdded"] != null && bool.Parse(properties.AfterProperties["WebPartAdded"].ToString()))
                {
                    base.ItemAdding(properties);
                }
                else
                {
                    properties.ErrorMessage = "Use Prirador Alerts Customizer web part form for adding items to communications list!";
                    properties.Status = SPEventReceiverStatus.CancelWithError;
                }
            }
            catch
            {
                properties.ErrorMessage = "Use Prirador Alerts Customizer web part form for adding items to communications list!";
                properties.Status = SPEventReceiverStatus.CancelWithError;
            }
        }
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            try
            {
                // Turned off so the Update calls on configuration items below do not raise their
                // own item events; the finally block turns it back on even when the work throws.
                this.EventFiringEnabled = false;
                // Runs under the application pool identity and reopens the site from
                // properties.WebUrl, because objects opened inside the elevated block carry the
                // elevated rights while the event's own objects do not.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(properties.WebUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {

                            SPList configList = ConfigList.GetList(web);
                            SPList commList = CommunicationList.GetList(web);
                            // ID of the item being deleted, e.g. 7; it is both the value searched
                            // for in the configuration list and the ID excluded from the
                            // replacement searches below.
                            int id = int.Parse(properties.ListItem[SPBuiltInFieldId.ID].ToString());
                            SPQuery q = new SPQuery();
                            q.Query = string.Format(
                                 "<Where><Eq><FieldRef Name='{0}' /><Value Type='Number' >{1}</Value></Eq></Where>",
                                       "Communication Id", id);
                            SPListItemCollection relations = configList.GetItems(q);
                            // With no configuration item referring to the deleted item there is
                            // nothing to repair, and the delete goes ahead unchanged.
                            if (relations.Count > 0)
                            {
                                // Each branch compares the ProviderType text with one
                                // CommunicationType's string form; a value matching none of them
                                // leaves the configuration items untouched.
                                if (properties.ListItem["ProviderType"].ToString() == CommunicationType.SMTP.ToString())
                                {
                                    // For SMTP, another SMTP item flagged IsDefault is preferred;
                                    // e.g. deleting item 7 while item 3 is the default SMTP item
                                    // sends the relations to 3.
                                    q.Query = string.Format(
                                    "<Where><And><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Eq><FieldRef Name='{2}' /><Value Type='Boolean' >{3}</Value></Eq></And><Neq><FieldRef Name='ID' /><Value Type='Text' >{4}</Value></Neq></And></Where>", CommunicationList.ProviderTypeColumn, CommunicationType.SMTP.ToString(), CommunicationList.IsDefaultColumn, 1, id);
                                    SPListItemCollection retCommitems = commList.GetItems(q);
                                    if (retCommitems.Count > 0)
                                    {
                                        ProcessRelation(web, relations, retCommitems);
                                    }
                                    else
                                    {
                                        // Without another default SMTP item, any other SMTP item
                                        // is accepted; only when none exists do the relations lose
                                        // their target and get disabled.
                                        q.Query = string.Format(
                                            "<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", CommunicationList.ProviderTypeColumn, CommunicationType.SMTP.ToString(), id);
                                        retCommitems = commList.GetItems(q);
                                        if (retCommitems.Count > 0)
                                        {
                                            ProcessRelation(web, relations, retCommitems);
                                        }
                                        else
                                        {
                                            ProcessRelation(web, relations);
                                        }
                                    }
                                }
                                else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.SMS.ToString())
                                {
                                    // The remaining provider types skip the default preference and
                                    // take any other item of the same type, otherwise they disable
                                    // the relations.
                                    q.Query = string.Format(
                                        "<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", CommunicationList.ProviderTypeColumn, CommunicationType.SMS.ToString(), id);
                                    SPListItemCollection retCommitems = commList.GetItems(q);
                                    if (retCommitems.Count > 0)
                                    {
                                        ProcessRelation(web, relations, retCommitems);
                                    }
                                    else
                                    {
                                        ProcessRelation(web, relations);
                                    }
                                }
                                else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.Clickatell.ToString())
                                {
                                    q.Query = string.Format(
                                        "<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", CommunicationList.ProviderTypeColumn, CommunicationType.Clickatell.ToString(), id);
                                    SPListItemCollection retCommitems = commList.GetItems(q);
                                    if (retCommitems.Count > 0)
                                    {
                                        ProcessRelation(web, relations, retCommitems);
                                    }
                                    else
                                    {
                                        ProcessRelation(web, relations);
                                    }
                                }
                                else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.OMS.ToString())
                                {
                                    q.Query = string.Format(
                                        "<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", CommunicationList.ProviderTypeColumn, CommunicationType.OMS.ToString(), id);
                                    SPListItemCollection retCommitems = commList.GetItems(q);
                                    if (retCommitems.Count > 0)
                                    {
                                        ProcessRelation(web, relations, retCommitems);
                                    }
                                    else
                                    {
                                        ProcessRelation(web, relations);
                                    }
                                }
                                else if (properties.ListItem["ProviderType"].ToString() == CommunicationType.XMPP.ToString())
                                {
                                    q.Query = string.Format(
                                        "<Where><And><Eq><FieldRef Name='{0}' /><Value Type='Text' >{1}</Value></Eq><Neq><FieldRef Name='ID' /><Value Type='Text' >{2}</Value></Neq></And></Where>", CommunicationList.ProviderTypeColumn, CommunicationType.XMPP.ToString(), id);
                                    SPListItemCollection retCommitems = commList.GetItems(q);
                                    if (retCommitems.Count > 0)
                                    {
                                        ProcessRelation(web, relations, retCommitems);
                                    }
                                    else
                                    {
                                        ProcessRelation(web, relations);
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
            finally 
            { 
                this.EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Repoints every relation to the first item returned by the replacement query, e.g.
        /// Communication Id 7 becomes "3"; retCommitems must hold at least one item, which every
        /// caller checks with Count &gt; 0.
        /// </summary>
        private static void ProcessRelation(SPWeb web, SPListItemCollection relations, SPListItemCollection retCommitems)
        {
            web.AllowUnsafeUpdates = true;
            foreach (SPListItem i in relations)
            {
                i["Communication Id"] = retCommitems[0][SPBuiltInFieldId.ID].ToString();
                i.Update();
            }
            web.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Used when no replacement of the same provider type remains: the relations keep their old
        /// Communication Id but have Alert Status set to "0".
        /// </summary>
        private static void ProcessRelation(SPWeb web, SPListItemCollection relations)
        {
            web.AllowUnsafeUpdates = true;
            foreach (SPListItem i in relations)
            {
                i["Alert Status"] = "0";
                i.Update();
            }
            web.Update();
            web.AllowUnsafeUpdates = false;
        }
    }
}
