/*
 * Keeps an upgrade-notification list in the root web of the first site collection of the Central
 * Administration web application, and records which e-mail addresses were told about which
 * solution updates. The constructor opens that site and ensures the list and its four text columns
 * exist. GetNotificationList looks the list up by URL again on every call and returns null when it
 * is missing. CheckSubscription narrows a product set to those not yet recorded for an address,
 * SubscribeUser writes one item per product, and Dispose releases the opened site.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.Text;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Model;
using System;
using System.Linq;

namespace Prirador.CA.WLM
{
    internal class NotificationDataController : IDisposable
    {
        public static readonly string ListName = "Prirador WLM Notification List";
        public static readonly string ListDescription = "Upgrade notifications.";
        private SPSite site { get; set; }
        private SPWeb rootWeb { get; set; }
        internal static readonly string SolutionNameField = "SolutionName";
        internal static readonly string ProductVersionField = "SolutionVersion";
        internal static readonly string ProductLatestVersionField = "SolutionLatestVersion";
        internal static readonly string EmailField = "Email";

        internal NotificationDataController()
        {
            // Sites[0] is the first site collection of the local Central Administration web
            // application; the SPSite kept here is released in Dispose.
            var web = SPAdministrationWebApplication.Local.Sites[0];
            
            site = web;
            rootWeb = web.RootWeb;
            ListCheker(); 
        }

        internal void Validate()
        {
            if (GetNotificationList() == null)
            {
                throw new InvalidOperationException("The notification list was not found.");
            }
        }

        /// <summary>
        /// Adds one item per product for this address without looking at existing items, so calling
        /// it twice for the same product leaves duplicate items; does nothing when the list is
        /// missing.
        /// </summary>
        internal void SubscribeUser(string email, List<ExtendedProduct> products)
        {

            var list = GetNotificationList();

            if (list != null)
            {
                foreach (var product in products)
                {
                    var item = list.AddItem();
                    item["Title"] = product.Name;
                    item[SolutionNameField] = product.SolutionName;
                    item[ProductVersionField] = product.Version;
                    item[ProductLatestVersionField] = product.UpdateVersion;
                    item[EmailField] = email;
                    item.Update();
                }
            }
        }

        /// <summary>
        /// Returns, in input order, the products for which no item matches all of solution name,
        /// latest version and e-mail, running one CAML query per product; returns an empty list
        /// when the notification list is missing.
        /// </summary>
        internal List<ExtendedProduct> CheckSubscription(string email, List<ExtendedProduct> products)
        {
            var res = new List<ExtendedProduct>();
            var notifyList = GetNotificationList();

            if (notifyList != null)
            {
                foreach (var product in products)
                {
                    //Prepare query for all notification
                    var query = new SPQuery();
                    var sb = new StringBuilder();



                    sb.Append("<Where>");
                    // A CAML And holds exactly two conditions, so three tests are nested: the
                    // inner And pairs solution name with latest version and the outer And adds the
                    // e-mail.
                    sb.Append("<And>");//start and

                    //slq search by solution name
                    sb.Append("<And>"); 
                    sb.AppendFormat("<Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq>", SolutionNameField, EscapeCamlValue(product.SolutionName));
                    sb.AppendFormat("<Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq>", ProductLatestVersionField, EscapeCamlValue(product.UpdateVersion));
                    sb.Append("</And>");


                    //slq search by email
                    sb.AppendFormat("<Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq>", EmailField, EscapeCamlValue(email));

                    sb.Append("</And>");//end and
                    sb.Append("</Where>");

                    query.Query = sb.ToString();
                    if (notifyList.GetItems(query).Count < 1)
                    {
                        res.Add(product);
                    }
                }

            }
            return res;
        }

        /// <summary>
        /// Escapes XML-special characters so values cannot break the CAML markup, e.g. "A&amp;B"
        /// becomes "A&amp;amp;B"; a null value becomes an empty string through Convert.ToString.
        /// </summary>
        private static string EscapeCamlValue(object value)
        {
            return System.Security.SecurityElement.Escape(Convert.ToString(value));
        }

        private SPList GetNotificationList()
        {
            try
            {
                // For a root web at "/" the path is "/Lists/" plus ListName; for one at
                // "/sites/ca" the prefix is prepended, giving "/sites/ca/Lists/..." without a
                // double slash in the root case.
                var relativeListPath = string.Format("/Lists/{0}", ListName);
                if (rootWeb.ServerRelativeUrl != "/")
                {
                    relativeListPath = rootWeb.ServerRelativeUrl + relativeListPath;
                }

                return rootWeb.GetList(relativeListPath);
            }
            catch (System.IO.FileNotFoundException)
            {
                // GetList reports a missing list with FileNotFoundException, which becomes null so
                // callers can test for absence; other exceptions propagate.
                return null;
            }
        }

        private bool CheckListFields(SPList list)
        {
            bool updated = false;

            if (AddFieldIfNotExist(list, SolutionNameField)) updated = true;
            if (AddFieldIfNotExist(list, ProductVersionField)) updated = true;
            if (AddFieldIfNotExist(list, ProductLatestVersionField)) updated = true;
            if (AddFieldIfNotExist(list, EmailField)) updated = true;

            return updated;
        }

        private bool AddFieldIfNotExist(SPList list, string fieldName, SPFieldType fieldType = SPFieldType.Text)
        {
            bool updated = false;

            if (!list.Fields.ContainsField(fieldName))
            {
                list.Fields.Add(fieldName, fieldType, true);
                updated = true;
            }

            return updated;
        }

        private void ListCheker()
        {
            rootWeb.UpdateAllowUnsafe(EnsureNotificationList);
        }

        /// <summary>
        /// Creates the list from the generic template when absent, then adds any missing required
        /// text columns; list.Update runs only when one of these steps changed something.
        /// </summary>
        private void EnsureNotificationList()
        {
            var list = GetNotificationList();
            bool needUpdate = false;

            if (list == null)
            {
                //create list
                var lid = rootWeb.Lists.Add(ListName, ListDescription, SPListTemplateType.GenericList);
                list = rootWeb.Lists[lid];
                needUpdate = true;
            }

            if (CheckListFields(list))
            {
                needUpdate = true;
            }

            if (needUpdate)
            {
                list.Update();
            }
        }

        public void Dispose()
        {
            if (site != null)
            {
                site.Dispose();
            }
        }
    }
}
