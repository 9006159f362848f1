/*
 * Creates and manages one SharePoint list that stores outgoing communication settings, one item
 * per configuration with host, port, sender, credentials and several flags.
 * CreateCommunicationList must run first on a web: it adds the list, its thirteen custom columns,
 * a default view and item event receivers. The add, update and delete methods check
 * RecHelper.IsCommListExists first and do nothing when the list is absent. Every method finds the
 * list by the title constant and every item column by a name constant, so those strings must match
 * the field XML. The item methods open their own SPSite inside RunWithElevatedPrivileges so that
 * list writes use the application pool identity rather than the current user's rights.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class CommunicationList
    {
        #region Columns constants
        
        /// <summary>
        /// This title is the only key used to find the list through web.Lists[...], so changing it
        /// hides lists already created under the old title.
        /// </summary>
        public const string CommunicationListName = "Prirador Alert Communications List";
        public const string CommunicationListViewName = "Alert Communications ListView";

        /// <summary>
        /// These constants are the keys passed to the SPListItem indexer in the add and update
        /// methods, so each must resolve to a field declared in CreateCommunicationList.
        /// </summary>
        public const string IsDefaultColumn = "IsDefault";
        public const string ProviderTypeColumn = "ProviderType";
        public const string UseDefaultOutgoingColumn = "UseDefaultOutgoing";
        public const string ServerHostColumn = "ServerHost";
        public const string ServerPortColumn = "ServerPort";
        public const string UseSecurityColumn = "UseSecurity";
        public const string FromContactColumn = "FromContact";
        public const string AddressRangeColumn = "AddressRange";
        public const string UseCredentialsColumn = "UseCredentials";
        public const string UserLoginColumn = "UserLogin";
        public const string UserPasswordColumn = "UserPassword";
        /// <summary>
        /// This value matches the DisplayName of the field whose Name is Params, so item lookups
        /// with this constant find that field through its display name.
        /// </summary>
        public const string ParamsColumn = "ParamsColumn";
        public const string WebPartAddedColumn = "WebPartAdded";

        #endregion

        /// <summary>
        /// Builds the complete list on the given web. Unlike the other methods, it does not call
        /// RecHelper.IsCommListExists before adding the list, so callers decide whether the list is
        /// already present.
        /// </summary>
        public static void CreateCommunicationList(SPWeb web)
        {
            // AllowUnsafeUpdates lets list and field changes go through when no form digest is
            // present, for example during a GET request or in feature code. It is set back to
            // false once the work is done.
            web.AllowUnsafeUpdates = true;
      
            // GenericList provides the built-in Title column, which the view shows as LinkTitle
            // and the item methods fill through SPBuiltInFieldId.Title. The description is empty.
            Guid listGuid = web.Lists.Add(CommunicationListName, "", SPListTemplateType.GenericList);
            // Lists.Add returns only the new list's Guid, so the list object is fetched by that id
            // before fields are added to it.
            SPList list = web.Lists[listGuid];

            // IsDefault column
            list.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""IsDefault"" " +
                                          @"DisplayName=""IsDefault"" " +
                                          @"ID=""{C6A8D259-9499-44f1-8321-D69C93DA6775}"" " +
                                          @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                          @"StaticName=""IsDefault"" " +
                                          @"ColName=""bit1"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1""><Default>0</Default>" + 
                                    @" </Field>"); 

            //ProviderType column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""ProviderType"" " +                                  
                                          @"DisplayName=""ProviderType"" " +
                                          @"Required=""TRUE"" " +
                                          @"ID=""{BC974615-4593-441b-8175-6FDCDD590409}"" " +
                                          @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                          @"StaticName=""ProviderType"" " +
                                          @"ColName=""nvarchar1"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1"">" + 
                                    @" <Default>SMTP</Default>" +
                                    @" </Field>");

            //UseDefaultOutgoing column
            list.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""UseDefaultOutgoing"" " +
                                      @"DisplayName=""UseDefaultOutgoing"" " +
                                      @"ID=""{A8FA3D20-1F02-4c70-9FF4-C67CF83F8FA5}"" " +
                                      @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                      @"StaticName=""UseDefaultOutgoing"" " +
                                      @"ColName=""bit2"" " +
                                      @"RowOrdinal=""0"" " +
                                      @"Version=""1""><Default>0</Default>" + 
                                    @" </Field>");

            //ServerHost column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""ServerHost"" " +                                  
                                          @"DisplayName=""ServerHost"" " +
                                          @"Required=""TRUE"" " +                                          
										  @"ID=""{2224B325-6DE1-4877-A03F-928EA3ED3D7B}"" " +
										  @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +   
                                          @"StaticName=""ServerHost"" " +
                                          @"ColName=""nvarchar2"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1"" />");

            //ServerPort column
            list.Fields.AddFieldAsXml(@"<Field Type=""Number"" Name=""ServerPort"" " +                  
                                      @"DisplayName=""ServerPort"" " +
                                      @"Min=""1"" " +
                                      @"ID=""{B2E77D1C-CE11-4bf9-B303-623166844E59}"" " +
                                      @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                      @"StaticName=""ServerPort"" " +
                                      @"ColName=""float1"" " +
                                      @"RowOrdinal=""0"" " +
                                      @"Version=""1"">" + 
                                    @"<Default>25</Default>" +
                                    @" </Field>");    
                           
            //UseSecurity column
            list.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""UseSecurity"" " +
                                      @"DisplayName=""UseSecurity"" " +
                                      @"ID=""{40078286-FDF7-47e5-AAE6-5B4F6D62D913}"" " +
                                      @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                      @"StaticName=""UseSecurity"" " +
                                      @"ColName=""bit3"" " +
                                      @"RowOrdinal=""0"" " +
                                      @"Version=""1""><Default>0</Default>" + 
                                    @" </Field>");

            //FromContact column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""FromContact"" " +                                 
                                          @"DisplayName=""FromContact"" " +
                                          @"Required=""TRUE"" " +
                                          @"ID=""{C7D151CE-B99C-4dc8-A2F5-325AE3D6F921}"" " +
                                          @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                          @"StaticName=""FromContact"" " +
                                          @"ColName=""nvarchar3"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1"" />");

            //AddressRange column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""AddressRange"" " +
                                          @"DisplayName=""AddressRange"" " +
                                          @"ID=""{77F9EF4A-9196-4de1-92EE-0C9E74FD8A38}"" " +
                                          @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                          @"StaticName=""AddressRange"" " +
                                          @"ColName=""nvarchar4"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1"" />");

            //UseCredentials column
            list.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""UseCredentials"" " +
                                      @"DisplayName=""UseCredentials"" " +
                                      @"ID=""{DD2CE26F-F131-41d1-8CD1-E542F2159A2A}"" " +
                                      @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                      @"StaticName=""UseCredentials"" " +
                                      @"ColName=""bit4"" " +
                                      @"RowOrdinal=""0"" " +
                                      @"Version=""1""><Default>0</Default>" + 
                                    @" </Field>");

            //UserLogin column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""UserLogin"" " +               
                                          @"DisplayName=""UserLogin"" " +
                                          @"ID=""{FE6554B8-920C-4ab6-9309-21BA5CEB454E}"" " +
                                          @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                          @"StaticName=""UserLogin"" " +
                                          @"ColName=""nvarchar5"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1"" />");

            //UserPassword column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""UserPassword"" " +                                 
                                          @"DisplayName=""UserPassword"" " +
                                          @"ID=""{87523D82-7A38-4037-B4C5-0ABE2FFD3208}"" " +
                                          @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                          @"StaticName=""UserPassword"" " +                                                                                   
                                          @" Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" " +
                                          @"ColName=""nvarchar6"" " +
                                          @"RowOrdinal=""0"" " +
                                          @"Version=""1"" />");

            //Params column
            list.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""Params"" " +
                                      @"DisplayName=""ParamsColumn"" " +                                 
                                      @"ID=""{2D1567A7-538D-43df-9EAF-7D785AFD87DF}"" " +
                                      @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                      @"StaticName=""Params"" " +
                                      @" Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" " +
                                      @"ColName=""nvarchar7"" " +
                                      @"RowOrdinal=""0"" " +
                                      @"Version=""1"" />");
            
            //WebPartAdded column
            list.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""WebPartAdded"" " +
                                      @"DisplayName=""WebPartAdded"" " +
                                      @"ID=""{68479B7E-633B-48fc-9F12-9EA2B9E1A051}"" " +
                                      @"SourceID=""http://schemas.microsoft.com/sharepoint/v3"" " +
                                      @"StaticName=""WebPart_x0020_Added"" " +
                                      @"Required=""TRUE"" Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" " +
                                      @"ColName=""bit5"" " +
                                      @"RowOrdinal=""0"" " +
                                      @"Version=""1""><Default>0</Default>" + 
                                    @" </Field>");

            // The view shows the linked title plus seven columns, in this order. UseSecurity,
            // UseCredentials, UserLogin and the hidden Params, UserPassword and WebPartAdded
            // columns are left out of the view.
            StringCollection fields = new StringCollection();
            fields.Add("LinkTitle");
            fields.Add(IsDefaultColumn);
            fields.Add(ProviderTypeColumn);
            fields.Add(UseDefaultOutgoingColumn);
            fields.Add(ServerHostColumn);
            fields.Add(ServerPortColumn);            
            fields.Add(FromContactColumn);
            fields.Add(AddressRangeColumn);
                        
            // This creates a public HTML view with an empty query, so there is no filter or sort.
            // It pages at 100 rows and is made the list's default view.
            list.Views.Add(CommunicationListViewName, fields, string.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);

            // Saves the new fields and view before event receivers are registered on the list.
            list.Update();

            //receivers - for web part check and for delete potential child alert list
            list.EventReceivers.Add(SPEventReceiverType.ItemAdding, "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16",
                "Prirador.SharePoint.AlertsReceivers.CommListItemReceiver");
            // Both receivers point to the same CommListItemReceiver class, so that class has to
            // handle both the adding event and the deleting event.
            list.EventReceivers.Add(SPEventReceiverType.ItemDeleting, "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16",
                "Prirador.SharePoint.AlertsReceivers.CommListItemReceiver");                
            
            // A second Update saves the receiver registrations.
            list.Update();

            
            // Turns unsafe updates off again before the web is saved, so the flag does not stay on
            // for later code that uses this SPWeb.
            web.AllowUnsafeUpdates = false;
            web.Update();

        }

        #region update

        /// <summary>
        /// Overwrites every editable column of an existing item with the given values. WebPartAdded
        /// is not written, so it keeps whatever value the item already had. The call needs a
        /// SharePoint request context, because the site is taken from SPContext.
        /// </summary>
        public static void UpdateCommListItem(int id, string title, bool isDefault, string providerType, bool useDefaultOutgoing, string serverHost,
                                                int serverPort, bool useSecurity, string fromContact, string addressRange, bool useCred,
                                                string userLogin, string userPassword, string paramsString)
        {
            // The SPSite and SPWeb are created inside the elevated delegate because only objects
            // created there carry the elevated identity; objects taken from SPContext keep the
            // current user's rights.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The URL of the current site collection's root web is taken from the context.
                // OpenWeb on a site opened by that URL returns the root web, so settings always
                // live at the root of the site collection.
                using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        if (RecHelper.IsCommListExists(web))
                        {
                            web.AllowUnsafeUpdates = true;

                            SPList list = web.Lists[CommunicationListName];

                            // GetItemById throws when no item has this id, so callers must pass an
                            // id that came from AddCommunicationSettings or the list itself.
                            SPListItem item = list.GetItemById(id);

                            // Title is set through the built-in field id, because the Title column
                            // is not one of this class's name constants.
                            item[SPBuiltInFieldId.Title] = title;
                            item[IsDefaultColumn] = isDefault;
                            item[ProviderTypeColumn] = providerType;
                            item[UseDefaultOutgoingColumn] = useDefaultOutgoing;
                            item[ServerHostColumn] = serverHost;
                            item[ServerPortColumn] = serverPort;
                            item[UseSecurityColumn] = useSecurity;
                            item[FromContactColumn] = fromContact;
                            item[AddressRangeColumn] = addressRange;
                            item[UseCredentialsColumn] = useCred;
                            item[UserLoginColumn] = userLogin;
                            item[UserPasswordColumn] = userPassword;
                            item[ParamsColumn] = paramsString;

                            // Writes the item. The list.Update and web.Update calls that follow
                            // save no further property changes of their own here.
                            item.Update();

                            list.Update();

                            web.AllowUnsafeUpdates = false;
                            web.Update();
                        }
                       
                    }
                }
            });
        }

        #endregion

        #region add

        /// <summary>
        /// Adds one settings item to the list on the web at webUrl and returns the new item's ID.
        /// For example, if that web has no communication list, nothing is written and 0 is
        /// returned.
        /// </summary>
        public static int AddCommunicationSettings(string webUrl, string title, bool isDefault, string providerType, bool useDefaultOutgoing, string serverHost,
                                                int serverPort, bool useSecurity, string fromContact, string addressRange, bool useCred,
                                                string userLogin, string userPassword, string paramsString)
        {
            // 0 serves as the "not added" result because SharePoint item IDs start at 1. The
            // delegate assigns this captured local, which is how the ID gets out of the elevated
            // block.
            int ID = 0;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Unlike the update and delete methods, this one works on the web named by webUrl
                // rather than the context's root web. It therefore does not need a request
                // context.
                using (SPSite site = new SPSite(webUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        if (RecHelper.IsCommListExists(web))
                        {
                            web.AllowUnsafeUpdates = true;

                            SPList list = web.Lists[CommunicationListName];

                            // Items.Add gives back an unsaved item. It gets no ID until
                            // item.Update runs.
                            SPListItem item = list.Items.Add();

                            item[SPBuiltInFieldId.Title] = title;
                            item[IsDefaultColumn] = isDefault;
                            item[ProviderTypeColumn] = providerType;
                            item[UseDefaultOutgoingColumn] = useDefaultOutgoing;
                            item[ServerHostColumn] = serverHost;
                            item[ServerPortColumn] = serverPort;
                            item[UseSecurityColumn] = useSecurity;
                            item[FromContactColumn] = fromContact;
                            item[AddressRangeColumn] = addressRange;
                            item[UseCredentialsColumn] = useCred;
                            item[UserLoginColumn] = userLogin;
                            item[UserPasswordColumn] = userPassword;
                            item[ParamsColumn] = paramsString;
                            // WebPartAdded is required, hidden and absent from every form, so
                            // items created here set it directly. The ItemAdding receiver
                            // registered when the list was created runs while this item is being
                            // added.
                            item[WebPartAddedColumn] = true;

                            item.Update();

                            web.AllowUnsafeUpdates = false;

                            // The ID is read after Update, once SharePoint has assigned it to the
                            // new item.
                            ID = item.ID;
                        }
                      
                    }
                }
            });
            return ID;
        }

        #endregion

        #region delete

        /// <summary>
        /// Deletes one settings item by id from the communication list on the context site's root
        /// web, with elevated rights.
        /// </summary>
        public static void DeleteCommunicationSettings(int id)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                
                using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        if (RecHelper.IsCommListExists(web))
                        {
                            web.AllowUnsafeUpdates = true;

                            SPList list = web.Lists[CommunicationListName];

                            SPListItem item = list.GetItemById(id);

                            // Deleting the item fires the ItemDeleting receiver registered in
                            // CreateCommunicationList before the item is removed.
                            item.Delete();

                            list.Update();

                            web.AllowUnsafeUpdates = false;
                            web.Update();
                        }
                    }
                }
            });
        }

        #endregion

        /// <summary>
        /// Returns the list opened through an elevated SPSite at the context site's root web, so
        /// later changes made through this SPList object also run with elevated rights.
        /// </summary>
        public static SPList GetList()
        {
            SPList list = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // site and web stay open: the returned list belongs to them
                SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url);
                {
                    SPWeb web = site.OpenWeb();
                    {
                        // There is no existence check, so this indexer throws if the list has not
                        // been created. In that case list stays null only because the exception
                        // leaves the method.
                        list = web.Lists[CommunicationListName];
                    }
                }
            });

            return list;
        }

        /// <summary>
        /// Uses the caller's web and the caller's rights, with no elevation, and also throws if the
        /// list is missing.
        /// </summary>
        public static SPList GetList(SPWeb web)
        {
            return web.Lists[CommunicationListName];
        }

        /// <summary>
        /// Removes the whole list, with its items, from the given web when it exists, using the
        /// caller's rights. If the list is absent, the web is not touched.
        /// </summary>
        public static void DeleteCommList(SPWeb web)
        {
            if (RecHelper.IsCommListExists(web))
            {
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[CommunicationListName];
                list.Delete();
                web.AllowUnsafeUpdates = false;
                web.Update();
            }
        }

    }
}
