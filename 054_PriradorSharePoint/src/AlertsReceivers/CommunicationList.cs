/*
 * Creates and maintains the SharePoint list that stores communication provider settings, and
 * exposes its column names as constants shared with the item receiver. CreateCommunicationList
 * must run first: it adds the list with its columns, a default view and the ItemAdding and
 * ItemDeleting bindings to CommListItemReceiver. The add, update and delete helpers each run
 * elevated, locate the list through RecHelper.IsCommListExists and do nothing when it is absent.
 * AddCommunicationSettings marks new items with WebPartAdded so the ItemAdding receiver accepts
 * them, and DeleteCommunicationSettings triggers the ItemDeleting receiver, which repoints
 * configuration items before the row disappears.
 */
using System;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Class for working with comm list data
    /// </summary>
    public class CommunicationList
    {
        /// <summary>
        /// Communication list name
        /// </summary>
        public const String CommunicationListName = "Prirador Alert Communications List";

        /// <summary>
        /// Communication list view name
        /// </summary>
        public const String CommunicationListViewName = "Alert Communications ListView";

        /// <summary>
        /// IsDefault column name
        /// </summary>
        public const String IsDefaultColumn = "IsDefault";

        /// <summary>
        /// ProviderType column name
        /// </summary>
        public const String ProviderTypeColumn = "ProviderType";

        /// <summary>
        /// UseDefaultOutgoing column name
        /// </summary>
        public const String UseDefaultOutgoingColumn = "UseDefaultOutgoing";

        /// <summary>
        /// ServerHost column name
        /// </summary>
        public const String ServerHostColumn = "ServerHost";

        /// <summary>
        /// ServerPort column name
        /// </summary>
        public const String ServerPortColumn = "ServerPort";

        /// <summary>
        /// UseSecurity column name
        /// </summary>
        public const String UseSecurityColumn = "UseSecurity";

        /// <summary>
        /// FromContact column name
        /// </summary>
        public const String FromContactColumn = "FromContact";

        /// <summary>
        /// AddressRange column name
        /// </summary>
        public const String AddressRangeColumn = "AddressRange";

        /// <summary>
        /// UseCredentials column name
        /// </summary>
        public const String UseCredentialsColumn = "UseCredentials";

        /// <summary>
        /// UserLogin column name
        /// </summary>
        public const String UserLoginColumn = "UserLogin";

        /// <summary>
        /// UserPassword column name
        /// </summary>
        public const String UserPasswordColumn = "UserPassword";

        /// <summary>
        /// Params column name
        /// </summary>
        public const String ParamsColumn = "ParamsColumn";

        /// <summary>
        /// WebPartAdded column name
        /// </summary>
        public const String WebPartAddedColumn = "WebPartAdded";

        /// <summary>
        /// Create commuinication list
        /// </summary>
        /// <param name="web">web</param>
        public static Guid CreateCommunicationList(SPWeb web)
        {
            // Needed so the list, fields, view and receivers can be written from a request that
            // may be a GET; it is switched back off before the final web.Update.
            web.AllowUnsafeUpdates = true;

            // The returned GUID identifies the new list for the field, view and receiver calls
            // below and is also this method's result.
            Guid listGuid = web.Lists.Add(CommunicationListName, "", SPListTemplateType.GenericList);
            SPList commList = web.Lists[listGuid];

            // Each column is defined by field XML with a fixed ID; the constants above must match
            // these Name or DisplayName values, because the item code reads and writes columns by
            // those strings.
            commList.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""IsDefault"" DisplayName=""IsDefault"" ID=""{C6A8D259-9499-44f1-8321-D69C93DA6775}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""IsDefault"" ColName=""bit1"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");
            // ProviderType is required and defaults to SMTP; CommListItemReceiver compares this
            // text against CommunicationType names when choosing a replacement item.
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""ProviderType"" DisplayName=""ProviderType"" Required=""TRUE"" ID=""{BC974615-4593-441b-8175-6FDCDD590409}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""ProviderType"" ColName=""nvarchar1"" RowOrdinal=""0"" Version=""1""> <Default>SMTP</Default> </Field>");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""UseDefaultOutgoing"" DisplayName=""UseDefaultOutgoing"" ID=""{A8FA3D20-1F02-4c70-9FF4-C67CF83F8FA5}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""UseDefaultOutgoing"" ColName=""bit2"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""ServerHost"" DisplayName=""ServerHost"" Required=""TRUE"" ID=""{2224B325-6DE1-4877-A03F-928EA3ED3D7B}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""ServerHost"" ColName=""nvarchar2"" RowOrdinal=""0"" Version=""1"" />");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Number"" Name=""ServerPort"" DisplayName=""ServerPort"" Min=""1"" ID=""{B2E77D1C-CE11-4bf9-B303-623166844E59}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""ServerPort"" ColName=""float1"" RowOrdinal=""0"" Version=""1""><Default>25</Default> </Field>");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""UseSecurity"" DisplayName=""UseSecurity"" ID=""{40078286-FDF7-47e5-AAE6-5B4F6D62D913}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""UseSecurity"" ColName=""bit3"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""FromContact"" DisplayName=""FromContact"" Required=""TRUE"" ID=""{C7D151CE-B99C-4dc8-A2F5-325AE3D6F921}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""FromContact"" ColName=""nvarchar3"" RowOrdinal=""0"" Version=""1"" />");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""AddressRange"" DisplayName=""AddressRange"" ID=""{77F9EF4A-9196-4de1-92EE-0C9E74FD8A38}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""AddressRange"" ColName=""nvarchar4"" RowOrdinal=""0"" Version=""1"" />");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""UseCredentials"" DisplayName=""UseCredentials"" ID=""{DD2CE26F-F131-41d1-8CD1-E542F2159A2A}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""UseCredentials"" ColName=""bit4"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""UserLogin"" DisplayName=""UserLogin"" ID=""{FE6554B8-920C-4ab6-9309-21BA5CEB454E}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""UserLogin"" ColName=""nvarchar5"" RowOrdinal=""0"" Version=""1"" />");
            // UserPassword and Params are hidden from every form and from list settings, so values
            // reach them through code such as UpdateCommListItem and AddCommunicationSettings
            // rather than through the list forms.
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""UserPassword"" DisplayName=""UserPassword"" ID=""{87523D82-7A38-4037-B4C5-0ABE2FFD3208}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""UserPassword""  Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" ColName=""nvarchar6"" RowOrdinal=""0"" Version=""1"" />");
            // The ParamsColumn constant matches this field's DisplayName, not its Name of Params,
            // so renaming the display name would break every read and write that uses the
            // constant.
            commList.Fields.AddFieldAsXml(@"<Field Type=""Text"" Name=""Params"" DisplayName=""ParamsColumn"" ID=""{2D1567A7-538D-43df-9EAF-7D785AFD87DF}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Params""  Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" ColName=""nvarchar7"" RowOrdinal=""0"" Version=""1"" />");
            // WebPartAdded is required, hidden and defaults to 0; CommListItemReceiver.ItemAdding
            // cancels any add whose value does not parse to true, so AddCommunicationSettings sets
            // it explicitly. Its StaticName differs from its Name, and the constant matches the
            // Name.
            commList.Fields.AddFieldAsXml(@"<Field Type=""Boolean"" Name=""WebPartAdded"" DisplayName=""WebPartAdded"" ID=""{68479B7E-633B-48fc-9F12-9EA2B9E1A051}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""WebPart_x0020_Added"" Required=""TRUE"" Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" ColName=""bit5"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");

            // Columns of the default view are the title link plus seven settings; UseSecurity, the
            // credential fields and the hidden fields are left out.
            StringCollection sc = new StringCollection();
            sc.Add("LinkTitle");
            sc.Add(IsDefaultColumn);
            sc.Add(ProviderTypeColumn);
            sc.Add(UseDefaultOutgoingColumn);
            sc.Add(ServerHostColumn);
            sc.Add(ServerPortColumn);
            sc.Add(FromContactColumn);
            sc.Add(AddressRangeColumn);

            // Creates the view with no filter query and 100 rows per page, with paging on, as the
            // list's default view, and shared rather than personal.
            commList.Views.Add(CommunicationListViewName, sc, string.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);

            commList.Update();

            // Binds both events to CommListItemReceiver by assembly display name and
            // CommReceiverClassName; the assembly string must match the deployed assembly's name,
            // version and key token, or SharePoint cannot load the receiver.
            commList.EventReceivers.Add(SPEventReceiverType.ItemAdding, "Prirador.SharePoint.AlertWebPart, Version=15.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16", CommListItemReceiver.CommReceiverClassName);
            commList.EventReceivers.Add(SPEventReceiverType.ItemDeleting, "Prirador.SharePoint.AlertWebPart, Version=15.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16", CommListItemReceiver.CommReceiverClassName);
            commList.Update();

            web.AllowUnsafeUpdates = false;
            web.Update();
            return listGuid;
        }

        /// <summary>
        /// Update communication list item
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="title">title</param>
        /// <param name="isDefault">isDefault</param>
        /// <param name="providerType">providerType</param>
        /// <param name="useDefaultOutgoing">useDefaultOutgoing</param>
        /// <param name="serverHost">serverHost</param>
        /// <param name="serverPort">serverPort</param>
        /// <param name="useSecurity">useSecurity</param>
        /// <param name="fromContact">fromContact</param>
        /// <param name="addressRange">addressRange</param>
        /// <param name="useCred">useCred</param>
        /// <param name="userLogin">userLogin</param>
        /// <param name="userPassword">userPassword</param>
        /// <param name="paramsString">paramsString</param>
        public static void UpdateCommListItem(int id, string title, bool isDefault, string providerType, bool useDefaultOutgoing, string serverHost, int serverPort, bool useSecurity, string fromContact, string addressRange, bool useCred, string userLogin, string userPassword, string paramsString)
        {
            // Runs as the application pool account against the root web of the current request's
            // site collection, so it needs SPContext.Current and never reaches a sub-web;
            // AddCommunicationSettings instead takes a URL.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        Guid listGuid;

                        // When the list is missing, the call does nothing and reports nothing.
                        if (RecHelper.IsCommListExists(web, out listGuid))
                        {
                            web.AllowUnsafeUpdates = true;
                            SPList list = web.Lists.GetList(listGuid, false);
                            // GetItemById throws when no item has this ID, and the exception
                            // leaves the elevated block and reaches the caller.
                            var item = list.GetItemById(id);
                            // Every column is overwritten, including the password and Params;
                            // WebPartAdded is left as stored, because ItemAdding checks it only on
                            // add.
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
                            item.Update();
                            list.Update();
                            web.AllowUnsafeUpdates = false;
                            web.Update();
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Add communication settings item
        /// </summary>
        /// <param name="webUrl">webUrl</param>
        /// <param name="title">title</param>
        /// <param name="isDefault">isDefault</param>
        /// <param name="providerType">providerType</param>
        /// <param name="useDefaultOutgoing">useDefaultOutgoing</param>
        /// <param name="serverHost">serverHost</param>
        /// <param name="serverPort">serverPort</param>
        /// <param name="useSecurity">useSecurity</param>
        /// <param name="fromContact">fromContact</param>
        /// <param name="addressRange">addressRange</param>
        /// <param name="useCred">useCred</param>
        /// <param name="userLogin">userLogin</param>
        /// <param name="userPassword">userPassword</param>
        /// <param name="paramsString">paramsString</param>
        public static int AddCommunicationSettings(string webUrl, string title, bool isDefault, string providerType, bool useDefaultOutgoing, string serverHost, int serverPort, bool useSecurity, string fromContact, string addressRange, bool useCred, string userLogin, string userPassword, string paramsString)
        {
            // Stays 0 when the list is absent; SharePoint item IDs start at 1, so 0 means no item
            // was added.
            int ret = 0;
            // The lambda runs synchronously inside RunWithElevatedPrivileges, so ret written
            // inside it is readable once the call returns.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // Opens the web at the given URL rather than taking it from the current context,
                // so this method does not depend on SPContext.
                using (SPSite site = new SPSite(webUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        Guid listGuid;

                        if (RecHelper.IsCommListExists(web, out listGuid))
                        {
                            web.AllowUnsafeUpdates = true;
                            SPList list = web.Lists.GetList(listGuid, false);

                            // Saving this new item raises ItemAdding on CommListItemReceiver when
                            // Update runs.
                            SPListItem commListItem = list.Items.Add();
                            commListItem[SPBuiltInFieldId.Title] = title;
                            commListItem[IsDefaultColumn] = isDefault;
                            commListItem[ProviderTypeColumn] = providerType;
                            commListItem[UseDefaultOutgoingColumn] = useDefaultOutgoing;
                            commListItem[ServerHostColumn] = serverHost;
                            commListItem[ServerPortColumn] = serverPort;
                            commListItem[UseSecurityColumn] = useSecurity;
                            commListItem[FromContactColumn] = fromContact;
                            commListItem[AddressRangeColumn] = addressRange;
                            commListItem[UseCredentialsColumn] = useCred;
                            commListItem[UserLoginColumn] = userLogin;
                            commListItem[UserPasswordColumn] = userPassword;
                            commListItem[ParamsColumn] = paramsString;
                            // Set to true so the ItemAdding receiver lets the add through; without
                            // it, the Update below is cancelled with an error.
                            commListItem[WebPartAddedColumn] = true;
                            commListItem.Update();

                            web.AllowUnsafeUpdates = false;
                            // The ID is assigned when Update saves the item, so it must be read
                            // after that call.
                            ret = commListItem.ID;

                        }
                    }
                }




            });
            return ret;
        }

        /// <summary>
        /// Delete Communication settings item
        /// </summary>
        /// <param name="id">id</param>
        public static void DeleteCommunicationSettings(int id)
        {
            // Works on the root web of the current site collection, like UpdateCommListItem.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        Guid listGuid;

                        if (RecHelper.IsCommListExists(web, out listGuid))
                        {
                            web.AllowUnsafeUpdates = true;
                            SPList list = web.Lists.GetList(listGuid, false);
                            // Deleting raises ItemDeleting, which repoints or disables
                            // configuration items tied to this ID before the row is removed; an ID
                            // with no item makes GetItemById throw.
                            list.GetItemById(id).Delete();
                            list.Update();
                            web.AllowUnsafeUpdates = false;
                            web.Update();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Get comm list
        /// </summary>
        /// <param name="web">web</param>
        /// <returns>List</returns>
        public static SPList GetList(SPWeb web)
        {
            Guid listGuid;

            // Returns null when the list has not been created, so callers must check the result
            // before using it.
            if (!RecHelper.IsCommListExists(web, out listGuid))
            {
                return null;
            }

            return web.Lists.GetList(listGuid, false);
        }

        /// <summary>
        /// Delete comm list
        /// </summary>
        /// <param name="web">web</param>
        public static void DeleteCommList(SPWeb web)
        {
            // Uses the caller's web with the caller's permissions and no elevation; nothing
            // happens when the list is absent.
            Guid listGuid;
            if (RecHelper.IsCommListExists(web, out listGuid))
            {
                web.AllowUnsafeUpdates = true;
                web.Lists.GetList(listGuid, false).Delete();
                web.AllowUnsafeUpdates = false;
                web.Update();
            }
        }
    }
}
