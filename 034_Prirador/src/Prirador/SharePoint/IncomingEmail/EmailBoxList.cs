/*
 * Keeps a SharePoint list of mail box settings for each site collection and gives create, read,
 * update and delete access to its items. The settings are server, port, credentials, processor,
 * target list and check period. GetBoxItemsTable, GetBoxItemById and the four write methods start
 * from GetCurrentSiteBoxList. That method opens the site elevated and passes the web to
 * EnsureBoxList, which finds or creates the list; CheckAndUpdateListStruct then adds any missing
 * column and backfills existing items for the columns that need a value. Each write method builds
 * a delegate, sets AllowUnsafeUpdates on the list's parent web, runs the delegate elevated and
 * clears the flag in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.IncomingEmail
{
    /// <summary>
    /// Email Boxes List
    /// </summary>
    static class EmailBoxList
    {
        /// <summary>
        /// Serves as the list's title and lookup key in EnsureBoxList, not as a column name.
        /// EnsureBoxList also repeats this text as a literal, so a rename must change both places.
        /// </summary>
        public const string BoxListNameField = "PriradorPop3Box";
        /// <summary>
        /// Display name given to the built-in Title column; items store the box name under "Title",
        /// not under this name.
        /// </summary>
        public const string NameField = "Name";
        public const string IsActiveField = "IsActive";
        public const string Pop3ServerHostField = "Pop3ServerHost";
        public const string Pop3ServerPortField = "Pop3ServerPort";
        public const string SecureConnectionTypeField = "SecureConnectionType";
        public const string UserNameField = "UserName";
        public const string PasswordField = "Password";
        public const string RecentActivityField = "RecentActivity";
        /// <summary>
        /// A stored value of 1 makes AddBox and UpdateBox call
        /// EmailImporter.EnsureEmailFieldsInList for the target list.
        /// </summary>
        public const string ProcessorTypeField = "ProcessorType";
        public const string ListNameField = "ListName";
        public const string WebUrlField = "WebUrl";
        public const string LocalDiskPathField = "LocalDiskPath";
        /// <summary>
        /// Required number with default 5; items already in the list get 5 when the column is first
        /// added.
        /// </summary>
        public const string CheckPeriodField = "CheckPeriod";
        public const string ConnectionTypeField = "ConnectionType";
        public const string ImapSubscriptionsField = "ImapSubscriptions";
        public const string AttachmentModeField = "AttachmentMode";

        /// <summary>
        /// Get EmailBoxesList In Current Web
        /// </summary>
        /// <returns>EmailBoxesList List</returns>
        internal static SPList GetCurrentSiteBoxList()
        {
            // Works only where SPContext.Current exists, because it takes the site ID of the
            // current request and reopens it elevated through GetBoxListBySiteId.
            return GetBoxListBySiteId(SPContext.Current.Site.ID);
        }
        /// <summary>
        /// Get EmailBoxesList In Web
        /// </summary>
        /// <returns>EmailBoxesList List</returns>
        internal static SPList GetBoxListBySiteId(Guid siteGuid)
        {
            SPList oEmailBoxesList = null;
            
            // The SPSite is built inside the elevated block, so it and the list obtained from it
            // keep the elevated identity after the delegate returns. Callers that read or write
            // through the returned list act with those rights.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                //site and web stay open: the returned list and its ParentWeb depend on them
                SPSite site = new SPSite(siteGuid);
                // OpenWeb with no argument on a site opened by ID gives its top-level web, so the
                // box list lives there.
                SPWeb oWeb = site.OpenWeb();
                oEmailBoxesList = EnsureBoxList(oWeb);
            });
            
            return oEmailBoxesList;
        }
        /// <summary>
        /// Get EmailBoxesList From ot Create EmailBoxesList in Web
        /// </summary>
        /// <param name="oWeb"></param>
        /// <returns>SPList</returns>
        internal static SPList EnsureBoxList(SPWeb oWeb)
        {
            // A null web fails here, before AllowUnsafeUpdates is touched.
            if (oWeb == null) throw new ArgumentNullException("oWeb");

            SPList oEmailBoxesList = null;
            // Creating the list, adding columns, renaming Title and changing permissions are all
            // writes that may run during a GET request. The finally block resets the flag even if
            // one of them throws.
            oWeb.AllowUnsafeUpdates = true;
            try
            {
                try
                {
                    // The string indexer throws when no list has this title. That exception, or
                    // any thrown by CheckAndUpdateListStruct, sends control to the create branch
                    // below.
                    oEmailBoxesList = oWeb.Lists["PriradorPop3Box"];
                    CheckAndUpdateListStruct(oEmailBoxesList);
                }
                catch (Exception oException)
                {
                    // The failure is only traced and is then treated as a missing list.
                    System.Diagnostics.Trace.WriteLine(oException, "GetEmailBoxexListFromWeb");
                    //create new list
                    oWeb.Lists.Add(BoxListNameField, "Prirador Email Boxes List", SPListTemplateType.GenericList);
                    // Fetches the new list by the same title that Add gave it.
                    oEmailBoxesList = oWeb.Lists[BoxListNameField];
                    oEmailBoxesList.Title = "PriradorPop3Box";
                    // A generic list comes with a Title column. It is relabelled "Name" here, and
                    // the write methods store the box name in it.
                    SPField TitleField = oEmailBoxesList.Fields.GetFieldByInternalName("Title");
                    if (TitleField.Title != NameField)
                    {
                        TitleField.Title = "Name";
                        TitleField.Update();
                    }
                    // The new list receives every custom column here; it has no items yet, so
                    // nothing is backfilled.
                    CheckAndUpdateListStruct(oEmailBoxesList);
                    oEmailBoxesList.Update();
                }
                //the items hold the mail passwords: site readers lose the list (made before too), the code reads it elevated or as the timer account
                if (!oEmailBoxesList.HasUniqueRoleAssignments)
                    oEmailBoxesList.BreakRoleInheritance(false);
            }
            finally
            {
                // Runs whether the list was found, created, or an exception escaped, so this
                // method does not leave the web open to unsafe updates.
                oWeb.AllowUnsafeUpdates = false;
            }
            return oEmailBoxesList;
        }
        /// <summary>
        /// Check and update EmailBoxesList structure
        /// </summary>
        /// <param name="oEmailBoxesList">EmailBoxesList</param>
        private static void CheckAndUpdateListStruct(SPList oEmailBoxesList)
        {
            //ConnectionType
            if (oEmailBoxesList.Fields.ContainsField(ConnectionTypeField) == false)
            {
                // Each block adds a column only when ContainsField finds none, so repeated calls
                // change nothing and older lists get only the columns they lack. CreateNewField
                // takes the type name (here "Number") and the display name; Fields.Add derives the
                // internal name from it, and the constants refer to that name.
                SPFieldNumber Field = (SPFieldNumber)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Number.ToString(), ConnectionTypeField);
                Field.Required = true;
                Field.DefaultValue = "0";
                oEmailBoxesList.Fields.Add(Field);
                // A default applies only to items created later, so every existing item is set to
                // 0 here. The same backfill happens for CheckPeriod (5) and AttachmentMode (0).
                CheckAndUpdateListItems(oEmailBoxesList, ConnectionTypeField, 0);
            }
            //IsActive
            if (oEmailBoxesList.Fields.ContainsField(IsActiveField) == false)
            {
                // IsActive, SecureConnectionType and ProcessorType are required but get no default
                // and no backfill, so items that already exist keep an empty value until they are
                // edited.
                SPFieldBoolean Field = (SPFieldBoolean)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), IsActiveField);
                Field.Required = true;
                oEmailBoxesList.Fields.Add(Field);
            }
            //Pop3ServerHost
            if (oEmailBoxesList.Fields.ContainsField(Pop3ServerHostField) == false)
            {
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), Pop3ServerHostField);
                Field.Required = true;
                oEmailBoxesList.Fields.Add(Field);
            }
            //Pop3ServerPort
            if (oEmailBoxesList.Fields.ContainsField(Pop3ServerPortField) == false)
            {
                SPFieldNumber Field = (SPFieldNumber)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Number.ToString(), Pop3ServerPortField);
                Field.Required = true;
                // 110 is the standard POP3 port, used only as the form default; AddBox and
                // UpdateBox store whatever port they are given.
                Field.DefaultValue = "110";
                oEmailBoxesList.Fields.Add(Field);
            }
            //SecureConnectionType
            if (oEmailBoxesList.Fields.ContainsField(SecureConnectionTypeField) == false)
            {
                SPFieldNumber Field = (SPFieldNumber)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Number.ToString(), SecureConnectionTypeField);
                Field.Required = true;
                oEmailBoxesList.Fields.Add(Field);
            }
            //UserName
            if (oEmailBoxesList.Fields.ContainsField(UserNameField) == false)
            {
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), UserNameField);
                Field.Required = true;
                oEmailBoxesList.Fields.Add(Field);
            }
            //Password
            if (oEmailBoxesList.Fields.ContainsField(PasswordField) == false)
            {
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), PasswordField);
                Field.Required = true;
                oEmailBoxesList.Fields.Add(Field);
            }
            //RecentActivity
            if (oEmailBoxesList.Fields.ContainsField(RecentActivityField) == false)
            {
                // Optional date column. Of the methods here, only UpdateRecentActivity writes it;
                // AddBox and UpdateBox leave it unset or unchanged.
                SPFieldDateTime Field = (SPFieldDateTime)oEmailBoxesList.Fields.CreateNewField(SPFieldType.DateTime.ToString(), RecentActivityField);
                oEmailBoxesList.Fields.Add(Field);

                Field.ShowInEditForm = false;
            }
            //CheckPeriod
            if (oEmailBoxesList.Fields.ContainsField(CheckPeriodField) == false)
            {
                SPFieldNumber Field = (SPFieldNumber)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Number.ToString(), CheckPeriodField);
                Field.Required = true;
                Field.DefaultValue = "5";
                oEmailBoxesList.Fields.Add(Field);
                CheckAndUpdateListItems(oEmailBoxesList, CheckPeriodField, 5);
            }

            //ProcessorType
            if (oEmailBoxesList.Fields.ContainsField(ProcessorTypeField) == false)
            {
                SPFieldNumber Field = (SPFieldNumber)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Number.ToString(), ProcessorTypeField);
                Field.Required = true;
                oEmailBoxesList.Fields.Add(Field);
            }
            //ListName
            if (oEmailBoxesList.Fields.ContainsField(ListNameField) == false)
            {
                // ListName, WebUrl, LocalDiskPath and ImapSubscriptions are optional text columns,
                // so callers may pass null or empty values for them.
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), ListNameField);

                oEmailBoxesList.Fields.Add(Field);
            }
            //WebUrl
            if (oEmailBoxesList.Fields.ContainsField(WebUrlField) == false)
            {
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), WebUrlField);

                oEmailBoxesList.Fields.Add(Field);
            }
            //LocalDiskPath
            if (oEmailBoxesList.Fields.ContainsField(LocalDiskPathField) == false)
            {
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), LocalDiskPathField);

                oEmailBoxesList.Fields.Add(Field);
            }
            //ImapSubscriptions
            if (oEmailBoxesList.Fields.ContainsField(ImapSubscriptionsField) == false)
            {
                SPFieldText Field = (SPFieldText)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Text.ToString(), ImapSubscriptionsField);

                oEmailBoxesList.Fields.Add(Field);
            }
            //AttachmentMode
            if (oEmailBoxesList.Fields.ContainsField(AttachmentModeField) == false)
            {
                SPFieldNumber Field = (SPFieldNumber)oEmailBoxesList.Fields.CreateNewField(SPFieldType.Number.ToString(), AttachmentModeField);
                Field.Required = true;
                Field.DefaultValue = "0";
                oEmailBoxesList.Fields.Add(Field);
                CheckAndUpdateListItems(oEmailBoxesList, AttachmentModeField, 0);
            }
        }
        /// <summary>
        /// Check and update List Items
        /// </summary>
        /// <param name="oEmailBoxesList"></param>
        private static void CheckAndUpdateListItems(SPList oEmailBoxesList, string field, object val)
        {
            // Each item is saved with its own Update call, so the cost grows with the number of
            // boxes, and an empty list writes nothing. Example: three boxes and a newly added
            // CheckPeriod column give three Update calls, each setting 5.
            if (oEmailBoxesList.Items != null && oEmailBoxesList.Items.Count > 0)
                foreach (SPListItem oListItem in oEmailBoxesList.Items)
                {
                    oListItem[field] = val;
                    oListItem.Update();
                }
        }
        /// <summary>
        /// Get Mail Boxes List Table
        /// </summary>
        /// <returns>Mail Boxes List Table</returns>
        internal static DataTable GetBoxItemsTable()
        {
            // Stays null when Items is null; otherwise GetDataTable's result is passed through as
            // it is, so callers should handle a null table.
            DataTable oEmailBoxesListTable = null;
            // Reads through the list from GetCurrentSiteBoxList, so the rows come from the
            // elevated site.
            SPList oEmailBoxesList = GetCurrentSiteBoxList();
            if (oEmailBoxesList.Items != null)
                oEmailBoxesListTable = oEmailBoxesList.Items.GetDataTable();
            return oEmailBoxesListTable;
        }
        /// <summary>
        /// List Accessible Lists
        /// </summary>
        /// <returns>List of Accessible Lists</returns>
        internal static List<SPList> GetAccessibleLists()
        {
            // Web URLs are gathered first and lists are opened in a second pass, because each web
            // from AllWebs is disposed right after its permission check.
            List<SPList> lists = new List<SPList>();
            List<string> webUrls = new List<string>();

            // Opened by URL without elevation, so AllWebs and the permission checks run as the
            // current user.
            using (SPSite site = new SPSite(SPContext.Current.Site.Url))
            {
                foreach (SPWeb web in site.AllWebs)
                {
                    try
                    {
                        // Checks the login of the current request's user, and webs where that user
                        // lacks ViewListItems are left out. An exception here is not caught and
                        // ends the whole method.
                        if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                        {
                            webUrls.Add(web.Url);
                        }
                    }
                    finally
                    {
                        if (web != null)
                        {
                            // Each SPWeb returned by AllWebs is a separately opened object. The
                            // finally block disposes it even when the permission check throws.
                            web.Dispose();
                        }
                    }
                }
            }

            foreach (string webUrl in webUrls)
            {
                try
                {
                    //site and web stay open: the returned lists and their ParentWeb belong to them
                    SPSite site = new SPSite(webUrl);
                    {
                        // Opening a site by a web's URL and calling OpenWeb gives that web itself,
                        // not the top-level web.
                        SPWeb web = site.OpenWeb();
                        {
                            // The permission check is repeated on the freshly opened web before
                            // its lists are read.
                            if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                            {
                                foreach (SPList list in web.Lists)
                                {
                                    // Only visible lists are added, and no per-list permission
                                    // check is made.
                                    if (list.Hidden == false)
                                        lists.Add(list);
                                }
                            }
                        }
                    }
                }
                catch(Exception)
                {
                    //zombie subwebs (deleted from db but bindings leaved) may cause to exception. desided to skip it
                }
            }

            // Holds one entry per visible list across the permitted webs; a web that threw while
            // opening contributes nothing.
            return lists;
        }
        /// <summary>
        /// Get EmailBoxesList Item by ID
        /// </summary>
        /// <param name="oItemID">EmailBoxesList Item ID</param>
        /// <returns>EmailBoxesList Item</returns>
        internal static SPListItem GetBoxItemById(int oItemID)
        {
            SPListItem SPlstitem = null;
            // The list is fetched before elevation, but it already carries the identity of the
            // elevated site it came from.
            SPList oEmailBoxesList = EmailBoxList.GetCurrentSiteBoxList();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // GetItemById throws for an unknown ID rather than returning null, so a null
                // result comes only from a null list.
                if(oEmailBoxesList != null)
                    SPlstitem = oEmailBoxesList.GetItemById(oItemID);
            });

            return SPlstitem;
        }
        /// <summary>
        /// Add List Item
        /// </summary>
        internal static void AddBox(
            string Name,
            bool IsActive,
            int ConnectionType,
            string Pop3ServerHost,
            int Pop3ServerPort,
            int SecureConnectionType,
            string UserName,
            string Password,
            int ProcessorType,
            string ListTitleName,
            string WebUrl,
            string LocalDiskPath,
            int CheckPeriod,
            string ImapSubscriptions,
            int AttachmentMode)
        {
            // The variable is still null at the check below, so the delegate is built on every
            // call and captures the parameters and the list.
            SPSecurity.CodeToRunElevated EmailBoxesListAdding = null;

            SPList oEmailBoxesList = EmailBoxList.GetCurrentSiteBoxList();
            if (oEmailBoxesList != null)
            {
                // Set on the list's parent web so the item write is allowed even during a GET
                // request; the finally block clears it even if the delegate throws.
                oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = true;
                try
                {
                    if (EmailBoxesListAdding == null)
                    {
                        EmailBoxesListAdding = delegate()
                            {
                                    // Items.Add returns an unsaved item; nothing reaches the list
                                    // until Update below.
                                    SPListItem nListItem = oEmailBoxesList.Items.Add();
                                // The box name goes into the built-in Title column, which is
                                // displayed as "Name".
                                nListItem["Title"] = Name;
                                nListItem[IsActiveField] = IsActive;
                                nListItem[ConnectionTypeField] = ConnectionType;
                                nListItem[Pop3ServerHostField] = Pop3ServerHost;
                                nListItem[Pop3ServerPortField] = Pop3ServerPort;
                                nListItem[SecureConnectionTypeField] = SecureConnectionType;
                                nListItem[UserNameField] = UserName;
                                nListItem[PasswordField] = Password;
                                nListItem[ProcessorTypeField] = ProcessorType;
                                nListItem[ListNameField] = ListTitleName;
                                nListItem[WebUrlField] = WebUrl;
                                nListItem[LocalDiskPathField] = LocalDiskPath;
                                nListItem[CheckPeriodField] = CheckPeriod;
                                nListItem[ImapSubscriptionsField] = ImapSubscriptions;
                                nListItem[AttachmentModeField] = AttachmentMode;

                                nListItem.Update();
                                // Runs only after the item is saved and only for processor type 1,
                                // passing the target web URL and list name. If this call throws,
                                // the box item is already stored.
                                if (ProcessorType == 1)
                                    EmailImporter.EnsureEmailFieldsInList(WebUrl, ListTitleName);
                            };
                    }
                    SPSecurity.RunWithElevatedPrivileges(EmailBoxesListAdding);
                }
                finally
                {
                    oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = false;
                }
            }
        }
        /// <summary>
        /// Упдате List Item
        /// </summary>
        internal static void UpdateBox(int EmailBoxListItemID,
            string Name,
            bool IsActive,
            int ConnectionType,
            string Pop3ServerHost,
            int Pop3ServerPort,
            int SecureConnectionType,
            string UserName,
            string Password,
            int ProcessorType,
            string ListTitleName,
            string WebUrl,
            string LocalDiskPath,
            int CheckPeriod,
            string ImapSubscriptions,
            int AttachmentMode)
        {
            SPSecurity.CodeToRunElevated EmailBoxesListEditing = null;

            SPList oEmailBoxesList = EmailBoxList.GetCurrentSiteBoxList();
            if (oEmailBoxesList != null)
            {
                oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = true;
                try
                {
                    if (EmailBoxesListEditing == null)
                    {
                        EmailBoxesListEditing = delegate()
                        {
                            // Looks the item up through the Items collection; an unknown ID raises
                            // an exception from SharePoint.
                            SPListItem nListItem = oEmailBoxesList.Items.GetItemById(EmailBoxListItemID);
                            if (nListItem != null)
                            {
                                //Name, IsActive, Pop3ServerHost, Pop3ServerPort, SecureConnectionType, UserName, Password
                                nListItem["Title"] = Name;
                                // Every setting is overwritten with the passed values, so callers
                                // must send the full set, not only the changed fields;
                                // RecentActivity is left as stored.
                                nListItem[IsActiveField] = IsActive;
                                nListItem[ConnectionTypeField] = ConnectionType;
                                nListItem[Pop3ServerHostField] = Pop3ServerHost;
                                nListItem[Pop3ServerPortField] = Pop3ServerPort;
                                nListItem[SecureConnectionTypeField] = SecureConnectionType;
                                nListItem[UserNameField] = UserName;
                                nListItem[PasswordField] = Password;
                                //ProcessorType, ListTitleName, WebUrl
                                nListItem[ProcessorTypeField] = ProcessorType;
                                nListItem[ListNameField] = ListTitleName;
                                nListItem[WebUrlField] = WebUrl;
                                nListItem[LocalDiskPathField] = LocalDiskPath;
                                nListItem[CheckPeriodField] = CheckPeriod;
                                nListItem[ImapSubscriptionsField] = ImapSubscriptions;
                                nListItem[AttachmentModeField] = AttachmentMode;

                                nListItem.Update();
                                // Runs the same post-save hook as AddBox on each update, so a
                                // newly chosen target list is also passed to
                                // EnsureEmailFieldsInList.
                                if (ProcessorType == 1)
                                    EmailImporter.EnsureEmailFieldsInList(WebUrl, ListTitleName);
                            }
                        };
                    }
                    SPSecurity.RunWithElevatedPrivileges(EmailBoxesListEditing);
                }
                finally
                {
                    oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = false;
                }
            }
        }
        /// <summary>
        /// Обновление поля "Дата активности" для почтового ящика
        /// </summary>
        /// <param name="EmailBoxListItemID">Элемент в списке почтовых ящиков</param>
        /// <param name="RecentActivity">Значение даты окончания</param>
        internal static void UpdateRecentActivity(int EmailBoxListItemID, DateTime RecentActivity)
        {
            SPSecurity.CodeToRunElevated EmailBoxesListUpdating = null;
            SPList oEmailBoxesList = EmailBoxList.GetCurrentSiteBoxList();
            if (oEmailBoxesList != null)
            {
                oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = true;
                try
                {
                    if (EmailBoxesListUpdating == null)
                    {
                        EmailBoxesListUpdating = delegate()
                        {
                            // Reads the item and writes only RecentActivity, leaving every other
                            // column as stored.
                            SPListItem nListItem = (SPListItem)oEmailBoxesList.Items.GetItemById(EmailBoxListItemID);
                            if (nListItem != null)
                            {
                                // The DateTime is stored as given; no time-zone conversion is done
                                // here.
                                nListItem[RecentActivityField] = RecentActivity;
                                nListItem.Update();
                            }
                        };
                    }
                    SPSecurity.RunWithElevatedPrivileges(EmailBoxesListUpdating);
                }
                finally
                {
                    oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = false;
                }
            }
        }
        /// <summary>
        /// Delete List Item by ID
        /// </summary>
        internal static void DeleteBox(int EmailBoxListItemID)
        {
            SPSecurity.CodeToRunElevated EmailBoxesListDeleting = null;
            SPList oEmailBoxesList = EmailBoxList.GetCurrentSiteBoxList();
            if (oEmailBoxesList != null)
            {
                oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = true;
                try
                {
                    if (EmailBoxesListDeleting == null)
                    {
                        EmailBoxesListDeleting = delegate()
                        {
                            SPListItem Item = (SPListItem)oEmailBoxesList.Items.GetItemById(EmailBoxListItemID);
                            if (Item != null)
                            {
                                // Removes the item from the list.
                                Item.Delete();
                                oEmailBoxesList.Update();
                            }
                        };
                    }
                    SPSecurity.RunWithElevatedPrivileges(EmailBoxesListDeleting);
                }
                finally
                {
                    oEmailBoxesList.ParentWeb.AllowUnsafeUpdates = false;
                }
            }
        }
    }
}
