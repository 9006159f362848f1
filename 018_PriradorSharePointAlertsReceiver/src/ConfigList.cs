/*
 * Creates, looks up, removes and upgrades the SharePoint list that stores alert subscriptions. The
 * string constants give the list and view titles, the column display names that item code indexes
 * by, and the exact choice texts that the choice columns accept and store. CreateConfigList builds
 * the list on a given web with its fields, a default view and item event receivers.
 * HotFixConfigList brings an existing list up to the same schema by adding only the fields it
 * lacks, and moves the per-item mail settings into one shared communication record. Creation,
 * deletion and each upgrade step set AllowUnsafeUpdates on the web before changing it.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Holds no instance state: every member is a constant or a static method that takes the target
    /// web or reads the request context, so any caller holding an SPWeb can use it.
    /// </summary>
    public class ConfigList
    {
        /// <summary>
        /// The list is found by this title everywhere (creation, deletion, both GetList overloads,
        /// the upgrade), so changing it would leave lists that already exist unreachable.
        /// </summary>
        public const string AlertConfigListName = "Prirador Alert Subscription List";
        /// <summary>
        /// Title of the default view that CreateConfigList adds, showing the summary columns listed
        /// before Views.Add.
        /// </summary>
        public const string AlertConfigListViewName = "Alert Subscription ListView";

        /// <summary>
        /// Column display names used as item indexer keys; each must equal the DisplayName of a
        /// field created in CreateConfigList, or reads and writes by these names find no field.
        /// </summary>
        public const string AlertListColumn = "Alert List";
        public const string AlertListNameColumn = "Alert List Name";
        public const string AlertListSitePathColumn = "Alert List Site Path";
        public const string AlertListDataViewPathColumn = "Alert List DataView Path";
        public const string AlertStatusColumn = "Alert Status";

        /// <summary>
        /// Filled per subscription: a DateTime field for the date and a plain multi-line Note field
        /// for the status text.
        /// </summary>
        public const string LastRunDateColumn = "Last Run Date";
        public const string LastRunStatusColumn = "Last Run Status";

        public const string AlertEventColumn = "Alert Event";
        public const string EmailFrequencyColumn = "Email Frequency";
        public const string SummaryNotificationColumn = "Summary Notification";

        /// <summary>
        /// Holds one of the three QueryType* texts below.
        /// </summary>
        public const string QueryTypeColumn = "Query Type";

        /// <summary>
        /// Recipient and message columns: subjects are single-line Text fields, messages and the
        /// recipient list are plain-text Note fields of five lines.
        /// </summary>
        public const string RecipientTypeColumn = "Recipient Type";
        public const string RecipientListColumn = "Recipient List";
        public const string SubjectCreateColumn = "Subject Create";
        public const string MessageCreateColumn = "Message Create";
        public const string SubjectModifyColumn = "Subject Modify";
        public const string MessageModifyColumn = "Message Modify";
        public const string SubjectDeleteColumn = "Subject Delete";
        public const string MessageDeleteColumn = "Message Delete";
        public const string SubjectAlertColumn = "Subject Alert";
        public const string MessageAlertColumn = "Message Alert";
        public const string SubjectColChangesColumn = "Subject Column Changes";
        public const string MessageColChangesColumn = "Message Column Changes";
        public const string ExternalHostPathColumn = "External Host Path";
        public const string CamlQueryColumn = "CAML Query";

        /// <summary>
        /// Names the hidden required Boolean field, which defaults to false and is kept out of
        /// every form.
        /// </summary>
        public const string WebPartAddedColumn = "WebPart Added";

        /// <summary>
        /// Recipient source settings, all single-line Text fields, used together with the Recipient
        /// Type choice.
        /// </summary>
        public const string RecListSitePathColumn = "Recipient List Site Path";
        public const string RecSourceNameColumn = "Recipient Source Name";
        public const string RecContactsViewColumn = "Recipient Contacts View";
        public const string RecLookupSourceColumn = "Recipient Lookup Alert Source";
        public const string RecLookupTypeColumn = "Recipient Lookup Type";

        public const string SummaryTextColumn = "Summary Text";
        public const string AlertLastRunColumn = "Alert Last Run";
        public const string AlertListViewColumn = "Alert List View";

        /// <summary>
        /// These three constants are spliced into the DisplayName attributes when the fields are
        /// created, so the names and the fields cannot drift apart.
        /// </summary>
        public const string UseSchedulingColumn = "Admin Use Custom Schedule";
        public const string SchedulingStartColumn = "Admin Daily Start Time";
        public const string SchedulingEndColumn = "Admin Daily End Time";

        /// <summary>
        /// The numeric id of a record made by CommunicationList and its type text; HotFixConfigList
        /// adds both when it moves older per-item mail settings out of this list.
        /// </summary>
        public const string CommunicationIdColumn = "Communication";
        public const string CommunicationTypeColumn = "CommunicationType";

        public const string RecipientSourceContactColumn = "Recipient Source Email Column";

        /// <summary>
        /// HotFixConfigList passes these names to ContainsField to decide whether a field still
        /// needs adding, so each must keep matching the field it tests for.
        /// </summary>
        public const string RemindDueFieldColumn = "RemindDueField";
        public const string SchedulingWeekDaysFieldColumn = "SchedulingWeekDays";
        public const string RemindForDateDateTimeColumn = "RemindForDateDateTime";

        public const string IncludeAttachmentsColumn = "IncludeAttachments";

        public const string MessageAlertHeaderColumn = "Message Alert Header";
        public const string MessageAlertFooterColumn = "Message Alert Footer";

        /// <summary>
        /// Choice texts spliced into the Query Type field's CHOICES and MAPPINGS; a choice column
        /// stores the text itself, so stored values are compared against these exact strings. New
        /// items default to All Items.
        /// </summary>
        public const string QueryTypeAllItems = "All Items";
        public const string QueryTypeViewItems = "Items from List View";
        public const string QueryTypeAdvanced = "Items from Custom Filter (Advanced)";

        /// <summary>
        /// Mapped 1 to 6 in this order in the Alert Event field; Created is the default.
        /// </summary>
        public const string AlertEventCreated = "New item in the list was created";
        public const string AlertEventModified = "List item was modified";
        public const string AlertEventCreatedModified = "List item was created or modified";
        public const string AlertEventExisits = "An item exists";
        public const string AlertEventColumnChanges = "A specific column in the list changes";
        public const string AlertEventDeleted = "List item was deleted";


        /// <summary>
        /// Mapped Enable to 1 and Disable to 0; a new item is Enable by default.
        /// </summary>
        public const string AlertStatusEnable = "Enable";
        public const string AlertStatusDisable = "Disable";

        /// <summary>
        /// Mapped 1 to 4 in this order; Send Immediately is the default.
        /// </summary>
        public const string EmailFreqImmediately = "Send Immediately";
        public const string EmailFreqHour = "Every Hour";
        public const string EmailFreqDay = "Every Day";
        public const string EmailFreqWeek = "Every Week";

       
        /// <summary>
        /// Units for the Admin Process Frequency Unit field, mapped 1 to 5; with the value field's
        /// default of 2, a new item starts at 2 Minute.
        /// </summary>
        public const string AdminProcessFreqUnitMinute = "Minute";
        public const string AdminProcessFreqUnitHour = "Hour";
        public const string AdminProcessFreqUnitDay = "Day";
        public const string AdminProcessFreqUnitWeek = "Week";
        public const string AdminProcessFreqUnitMonth = "Month";

        /// <summary>
        /// Six recipient modes, mapped 1 to 6 in this order in the required Recipient Type field;
        /// Me is the default.
        /// </summary>
        public const string RecepientTypeAdvanced = "Lookup an E-Mail Address in another List (Advanced)";
        public const string RecepientTypeFixedSet = "Set of  users or contact list";
        public const string RecepientTypeContactList = "SharePoint Contacts";
        public const string RecepientTypeMembers = "SharePoint Site members or Cross-Site Group";
        public const string RecepientTypeSendMe = "Me";
        public const string RecepientTypeLookup = "Lookup an Contact Address in the Alert List";

        /// <summary>
        /// Choices for Recipient List Type; Contact Address List is the default.
        /// </summary>
        public const string RecepientListTypeEmail = "Contact Address List";
        public const string RecepientListTypeUser = "User List";

        /// <summary>
        /// Choices for Recipient Lookup Type, mapped 1 to 4; the user profile lookup is the
        /// default.
        /// </summary>
        public const string RecepientLookupTypeProfiles = "in SharePoint User Profiles";
        public const string RecepientLookupTypeContacts = "in a Contacts List";
        public const string RecepientLookupTypeAdvanced = "Advanced Lookup";
        public const string RecepientLookupTypeEmailColumn = "the Column contains the Column Address";

        /// <summary>
        /// Choices for the Recipient Source Email Type field; Column Value is the default.
        /// </summary>
        public const string RecepientEmailTypeColumn = "Column Value";
        public const string RecepientEmailTypeProfiles = "SharePoint User Profiles";


        /// <summary>
        /// Builds the whole list in one pass: add the list, add each field from CAML XML, add the
        /// default view, save, attach the item event receivers, save again. It does not check
        /// whether the list already exists, so callers must establish that before calling.
        /// </summary>
        public static void CreateConfigList(SPWeb web)
        {
            // Lets the object model write to the web without form digest validation, which a
            // request that is not a validated form post would otherwise reject.
            web.AllowUnsafeUpdates = true;
            // GenericList supplies the built-in Title column that the view shows through
            // LinkTitle.
            Guid listId = web.Lists.Add(AlertConfigListName, "", SPListTemplateType.GenericList);

            // Add returns only the id, so the list object is fetched by that id before fields can
            // be added.
            SPList list = web.Lists[listId];

            // Every field uses a fixed ID GUID and an explicit internal Name and StaticName, with
            // spaces encoded as _x0020_ and truncated to 32 characters; the view and the upgrade
            // code refer to fields by these exact internal names.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Alert_x0020_List"" DisplayName=""Alert List"" Required=""TRUE"" Description=""This is the list that generates the alerts."" ID=""{B09C2E03-8D2E-46a0-9023-39957934B4DC}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_List"" ColName=""nvarchar3"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Alert_x0020_List_x0020_Name"" DisplayName=""Alert List Name"" Description=""This is the name of the list that generates the alerts."" ID=""{973f7e56-afb0-4046-8100-ddf0f9fc5c95}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_List_x0020_Name"" ColName=""nvarchar4"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Alert_x0020_List_x0020_Site_x002"" DisplayName=""Alert List Site Path"" ID=""{2723288b-a691-4788-98fa-231e72f807a9}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_List_x0020_Site_x002"" ColName=""nvarchar5"" RowOrdinal=""0"" Version=""1"" />");


            // RadioButtons with FillInChoice FALSE lets users pick only the listed texts, so
            // stored values are always one of the QueryType constants; MAPPINGS pairs each with a
            // number from 1 to 3.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Query_x0020_Type"" DisplayName=""Query Type"" Required=""TRUE"" Format=""RadioButtons"" FillInChoice=""FALSE"" ID=""{8afdada1-c123-432a-b7fe-ab47a9ea7f52}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Query_x0020_Type"" ColName=""nvarchar6"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + QueryTypeAllItems + @"</CHOICE> <CHOICE>" + QueryTypeViewItems + @"</CHOICE><CHOICE>" + QueryTypeAdvanced + @"</CHOICE> </CHOICES>  <MAPPINGS><MAPPING Value=""1"">" + QueryTypeAllItems + @"</MAPPING><MAPPING Value=""2"">" + QueryTypeViewItems + @"</MAPPING><MAPPING Value=""3"">" + QueryTypeAdvanced + @"</MAPPING></MAPPINGS> <Default>" + QueryTypeAllItems + @"</Default></Field>");


            // No Format attribute, so this choice is rendered as a dropdown; Required TRUE, with
            // Created as the default so new items satisfy the requirement.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Alert_x0020_Event"" DisplayName=""Alert Event"" Required=""TRUE"" ID=""{799bd7a6-5b7c-40d3-8c3b-58914237fc9a}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_Event"" ColName=""nvarchar7"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + AlertEventCreated + @"</CHOICE> <CHOICE>" + AlertEventModified + @"</CHOICE> <CHOICE>" + AlertEventCreatedModified + @"</CHOICE> <CHOICE>" + AlertEventExisits + @"</CHOICE> <CHOICE>" + AlertEventColumnChanges + @"</CHOICE> <CHOICE>" + AlertEventDeleted + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + AlertEventCreated + @"</MAPPING><MAPPING Value=""2"">" + AlertEventModified + @"</MAPPING><MAPPING Value=""3"">" + AlertEventCreatedModified + @"</MAPPING><MAPPING Value=""4"">" + AlertEventExisits + @"</MAPPING><MAPPING Value=""5"">" + AlertEventColumnChanges + @"</MAPPING><MAPPING Value=""6"">" + AlertEventDeleted + @"</MAPPING></MAPPINGS><Default>" + AlertEventCreated + @"</Default> </Field>");


            // Not required, but the Enable default gives every new item a value.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Alert_x0020_Status"" DisplayName=""Alert Status"" Format=""RadioButtons"" FillInChoice=""FALSE"" ID=""{43ebd7da-b7e1-43c7-9cd6-3cc85380e816}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_Status"" ColName=""nvarchar8"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + AlertStatusEnable + @"</CHOICE> <CHOICE>" + AlertStatusDisable + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + AlertStatusEnable + @"</MAPPING><MAPPING Value=""0"">" + AlertStatusDisable + @"</MAPPING></MAPPINGS><Default>" + AlertStatusEnable + @"</Default> </Field>");


            // Required radio choice of the four EmailFreq texts.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Email_x0020_Frequency"" DisplayName=""Email Frequency"" Required=""TRUE"" Format=""RadioButtons"" FillInChoice=""FALSE"" ID=""{3641b56f-50d5-4b8b-ba8c-6b9b612da6f7}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Email_x0020_Frequency"" ColName=""nvarchar9"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + EmailFreqImmediately + @"</CHOICE> <CHOICE>" + EmailFreqHour + @"</CHOICE> <CHOICE>" + EmailFreqDay + @"</CHOICE> <CHOICE>" + EmailFreqWeek + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + EmailFreqImmediately + @"</MAPPING><MAPPING Value=""2"">" + EmailFreqHour + @"</MAPPING><MAPPING Value=""3"">" + EmailFreqDay + @"</MAPPING><MAPPING Value=""4"">" + EmailFreqWeek + @"</MAPPING></MAPPINGS><Default>" + EmailFreqImmediately + @"</Default> </Field>");


            // Boolean with default 0, so summary notification starts off.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Boolean"" Name=""Summary_x0020_Notification"" DisplayName=""Summary Notification"" ID=""{491f928d-6409-40ff-8bdf-8cf68ad62082}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Summary_x0020_Notification"" ColName=""bit1"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");


            // Stores the chosen view of the watched list as text.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Alert_x0020_List_x0020_View"" DisplayName=""Alert List View"" ID=""{cdb31a54-e4a8-4817-a837-6955c693bc64}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_List_x0020_View"" ColName=""nvarchar10"" RowOrdinal=""0"" Version=""1"" />");


            // Plain multi-line text holding the custom CAML filter used with the Advanced query
            // type.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""CAML_x0020_Query"" DisplayName=""CAML Query"" NumLines=""5"" RichText=""FALSE"" ID=""{67d20bc6-06d6-43d8-883c-2686528e777f}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""CAML_x0020_Query"" ColName=""ntext2"" RowOrdinal=""0"" Version=""1"" />");



            // One subject per event kind follows: alert, create, modify, delete and column
            // changes, each a single-line Text field.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Subject_x0020_Alert"" DisplayName=""Subject Alert"" ID=""{e20726cd-f895-4ba3-8e62-6ae5566fe661}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Subject_x0020_Alert"" ColName=""nvarchar11"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Subject_x0020_Create"" DisplayName=""Subject Create"" ID=""{1b7e36ce-5cd5-49c3-815a-b4c552fb7d2e}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Subject_x0020_Create"" ColName=""nvarchar12"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Subject_x0020_Modify"" DisplayName=""Subject Modify"" ID=""{ec01287b-b362-470f-b023-fd2c62cb20a6}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Subject_x0020_Modify"" ColName=""nvarchar13"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Subject_x0020_Delete"" DisplayName=""Subject Delete"" ID=""{2f99649d-48fb-48fc-a5a0-7ade41b4c987}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Subject_x0020_Delete"" ColName=""nvarchar14"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Subject_x0020_Column_x0020_Chang"" DisplayName=""Subject Column Changes"" ID=""{96f2bf99-e864-404b-a93a-b10e027e0464}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Subject_x0020_Column_x0020_Chang"" ColName=""nvarchar15"" RowOrdinal=""0"" Version=""1"" />");


            // Message bodies for the same five event kinds, as plain-text Note fields, so longer
            // text fits than in the subject fields.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Message_x0020_Alert"" DisplayName=""Message Alert"" NumLines=""5"" RichText=""FALSE"" ID=""{d333d2b0-4fff-4e1e-b3f4-5941b041b418}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Alert"" ColName=""ntext3"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Message_x0020_Create"" DisplayName=""Message Create"" NumLines=""5"" RichText=""FALSE"" ID=""{4114d754-9980-4c20-801e-c9ddb1d55787}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Create"" ColName=""ntext4"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Message_x0020_Modify"" DisplayName=""Message Modify"" NumLines=""5"" RichText=""FALSE"" ID=""{4aaec3da-db89-4fac-adc8-64674eb9d7f7}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Modify"" ColName=""ntext5"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Message_x0020_Delete"" DisplayName=""Message Delete"" NumLines=""5"" RichText=""FALSE"" ID=""{162981e5-ea76-42d7-9f1a-3c6c0d9b4001}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Delete"" ColName=""ntext6"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Message_x0020_Column_x0020_Chang"" DisplayName=""Message Column Changes"" NumLines=""5"" RichText=""FALSE"" ID=""{e4ec5d25-be6b-45da-88f5-9b8cb39f4d24}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Column_x0020_Chang"" ColName=""ntext7"" RowOrdinal=""0"" Version=""1"" />");


            // This field has no matching constant above; code that uses it must spell the display
            // name itself.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Item_x0020_View_x0020_Link"" DisplayName=""Item View Link"" ID=""{25dcd0e5-1d19-4e6f-98a8-096ba18d649a}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Item_x0020_View_x0020_Link"" ColName=""nvarchar16"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""External_x0020_Host_x0020_Path"" DisplayName=""External Host Path"" ID=""{a7f7385d-1c21-45d8-9187-fa89c8e2b5ef}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""External_x0020_Host_x0020_Path"" ColName=""nvarchar17"" RowOrdinal=""0"" Version=""1"" />");

            // Scheduling flag, off by default; the start and end times that follow are stored as
            // text, so readers must parse them.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Boolean"" Name=""Admin_x0020_Use_x0020_Custom_x00"" DisplayName=""" + UseSchedulingColumn + @""" ID=""{e6f6f1d1-e13b-4281-8324-76eb5e7dd8f1}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Admin_x0020_Use_x0020_Custom_x00"" ColName=""bit2"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Admin_x0020_Daily_x0020_Start_x0"" DisplayName=""" + SchedulingStartColumn + @""" ID=""{1f6a4afd-8cd1-4cc4-a26c-6bec5455ed52}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Admin_x0020_Daily_x0020_Start_x0"" ColName=""nvarchar18"" RowOrdinal=""0"" Version=""1"" />");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Admin_x0020_Daily_x0020_End_x002"" DisplayName=""" + SchedulingEndColumn + @""" ID=""{e3d6a1fb-7d8c-46be-a96e-66f344898d89}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Admin_x0020_Daily_x0020_End_x002"" ColName=""nvarchar19"" RowOrdinal=""0"" Version=""1"" />");

            // Display name is written inline here rather than taken from a constant; Minute is the
            // default unit.
            list.Fields.AddFieldAsXml(@"<Field Type=""Choice"" Name=""Admin_x0020_Process_x0020_Freque"" DisplayName=""Admin Process Frequency Unit"" ID=""{71b4bd5a-517a-4993-96a7-67aa4edd3154}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Admin_x0020_Process_x0020_Freque"" ColName=""nvarchar20"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + AdminProcessFreqUnitMinute + @"</CHOICE> <CHOICE>" + AdminProcessFreqUnitHour + @"</CHOICE> <CHOICE>" + AdminProcessFreqUnitDay + @"</CHOICE> <CHOICE>" + AdminProcessFreqUnitWeek + @"</CHOICE> <CHOICE>" + AdminProcessFreqUnitMonth + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + AdminProcessFreqUnitMinute + @"</MAPPING><MAPPING Value=""2"">" + AdminProcessFreqUnitHour + @"</MAPPING><MAPPING Value=""3"">" + AdminProcessFreqUnitDay + @"</MAPPING><MAPPING Value=""4"">" + AdminProcessFreqUnitWeek + @"</MAPPING><MAPPING Value=""5"">" + AdminProcessFreqUnitMonth + @"</MAPPING></MAPPINGS><Default>" + AdminProcessFreqUnitMinute + @"</Default> </Field>");

            // Min 1 keeps the interval positive; default 2.
            list.Fields.AddFieldAsXml(@"<Field Type=""Number"" Name=""Admin_x0020_Process_x0020_Freque0"" DisplayName=""Admin Process Frequency Value"" Min=""1"" ID=""{cf6883c3-5491-48e5-b989-2656ab925580}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Admin_x0020_Process_x0020_Freque0"" ColName=""float1"" RowOrdinal=""0"" Version=""1""><Default>2</Default> </Field>");

            // Written with escaped quotes instead of a verbatim string, but the resulting XML has
            // the same shape as the others; Min 0 allows zero wait days, default 1.
            list.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"Email_x0020_FollowUp_x0020_Wait_\" DisplayName=\"Email FollowUp Wait Days\" Min=\"0\" ID=\"{f7cd8efb-aa69-4f5f-805c-a7bbc32e019f}\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"Email_x0020_FollowUp_x0020_Wait_\" ColName=\"float2\" RowOrdinal=\"0\" Version=\"1\"><Default>1</Default> </Field>");

            // Two separate DateTime fields, Last Run Date and Alert Last Run, both initially
            // empty.
            list.Fields.AddFieldAsXml(@"<Field Type=""DateTime"" Name=""Last_x0020_Run_x0020_Date"" DisplayName=""" + LastRunDateColumn + @""" ID=""{38c7648e-13b6-4270-b882-7220317759d2}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Last_x0020_Run_x0020_Date"" ColName=""datetime1"" RowOrdinal=""0"" Version=""1"" />");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""DateTime"" Name=""Alert_x0020_Last_x0020_Run"" DisplayName=""Alert Last Run"" ID=""{2e20d025-bd5f-4ecb-8431-24f6c2ce5a92}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_Last_x0020_Run"" ColName=""datetime2"" RowOrdinal=""0"" Version=""1"" />");


            // Plain multi-line text for the outcome of the last run.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Last_x0020_Run_x0020_Status"" DisplayName=""Last Run Status"" NumLines=""5"" RichText=""FALSE"" ID=""{14427791-e9be-4e0a-8df5-cf6ac8eb4ee8}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Last_x0020_Run_x0020_Status"" ColName=""ntext8"" RowOrdinal=""0"" Version=""1"" />");


            // Required dropdown of the six recipient modes, defaulting to Me.
            list.Fields.AddFieldAsXml(
                 @"<Field Type=""Choice"" Name=""Recipient_x0020_Type"" DisplayName=""Recipient Type"" Required=""TRUE"" ID=""{7c2a3c70-9cb6-41ba-8880-67f5b9d24d7c}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Type"" ColName=""nvarchar21"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + RecepientTypeAdvanced + @"</CHOICE> <CHOICE>" + RecepientTypeFixedSet + @"</CHOICE> <CHOICE>" + RecepientTypeContactList + @"</CHOICE> <CHOICE>" + RecepientTypeMembers + @"</CHOICE> <CHOICE>" + RecepientTypeSendMe + @"</CHOICE> <CHOICE>" + RecepientTypeLookup + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + RecepientTypeAdvanced + @"</MAPPING><MAPPING Value=""2"">" + RecepientTypeFixedSet + @"</MAPPING><MAPPING Value=""3"">" + RecepientTypeContactList + @"</MAPPING><MAPPING Value=""4"">" + RecepientTypeMembers + @"</MAPPING><MAPPING Value=""5"">" + RecepientTypeSendMe + @"</MAPPING><MAPPING Value=""6"">" + RecepientTypeLookup + @"</MAPPING></MAPPINGS><Default>" + RecepientTypeSendMe + @"</Default> </Field>");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Recipient_x0020_Source_x0020_Nam"" DisplayName=""Recipient Source Name"" ID=""{fcf8de21-f527-40f6-bbfa-cc88aeaa5af1}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Source_x0020_Nam"" ColName=""nvarchar22"" RowOrdinal=""0"" Version=""1"" />");


            // Free text list of recipients, used alongside the Recipient List Type choice.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Note"" Name=""Recipient_x0020_List"" DisplayName=""Recipient List"" NumLines=""5"" RichText=""FALSE"" ID=""{89b67c73-f23f-49ca-8e10-35ec3aeaeec7}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_List"" ColName=""ntext9"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Recipient_x0020_List_x0020_Type"" DisplayName=""Recipient List Type"" Format=""RadioButtons"" FillInChoice=""FALSE"" ID=""{6f19fcc9-ae32-4c67-ba67-ca1157661676}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_List_x0020_Type"" ColName=""nvarchar23"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + RecepientListTypeEmail + @"</CHOICE> <CHOICE>" + RecepientListTypeUser + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + RecepientListTypeEmail + @"</MAPPING><MAPPING Value=""2"">" + RecepientListTypeUser + @"</MAPPING></MAPPINGS><Default>" + RecepientListTypeEmail + @"</Default> </Field>");


            // A User field looking up the site's UserInfo list and showing the Name column; with
            // no Mult attribute it holds one user.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""User"" List=""UserInfo"" ShowField=""Name"" Name=""Recipient_x0020_User_x0020_List"" DisplayName=""Recipient User List"" Presence=""FALSE"" ID=""{6295e248-daf8-4105-bfc3-9882bbca339c}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_User_x0020_List"" ColName=""int1"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Recipient_x0020_Contacts_x0020_V"" DisplayName=""Recipient Contacts View"" ID=""{3949cb73-124f-4ca5-801b-fc1b4664b766}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Contacts_x0020_V"" ColName=""nvarchar24"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Recipient_x0020_List_x0020_Site_0"" DisplayName=""Recipient List Site Path"" ID=""{ea0350d5-3594-4107-88b6-20c8359999ed}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_List_x0020_Site_0"" ColName=""nvarchar25"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Recipient_x0020_Lookup_x0020_Ale"" DisplayName=""Recipient Lookup Alert Source"" ID=""{d12d05b0-7b7b-4909-a045-e5bc4d7909df}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Lookup_x0020_Ale"" ColName=""nvarchar26"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Recipient_x0020_Lookup_x0020_Typ"" DisplayName=""Recipient Lookup Type"" Format=""RadioButtons"" FillInChoice=""FALSE"" ID=""{9508c910-6f4c-4267-b7fb-5944baeb1bac}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Lookup_x0020_Typ"" ColName=""nvarchar27"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + RecepientLookupTypeProfiles + @"</CHOICE> <CHOICE>" + RecepientLookupTypeContacts + @"</CHOICE> <CHOICE>" + RecepientLookupTypeAdvanced + @"</CHOICE> <CHOICE>" + RecepientLookupTypeEmailColumn + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + RecepientLookupTypeProfiles + @"</MAPPING><MAPPING Value=""2"">" + RecepientLookupTypeContacts + @"</MAPPING><MAPPING Value=""3"">" + RecepientLookupTypeAdvanced + @"</MAPPING><MAPPING Value=""4"">" + RecepientLookupTypeEmailColumn + @"</MAPPING></MAPPINGS><Default>" + RecepientLookupTypeProfiles + @"</Default> </Field>");


            // Chooses whether the address comes from a column value or from user profiles; the
            // next two text fields name the source column and the email column.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Choice"" Name=""Recipient_x0020_Source_x0020_Ema"" DisplayName=""Recipient Source Email Type"" ID=""{ced62f53-040b-445a-a7fc-af66ec8224af}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Source_x0020_Ema"" ColName=""nvarchar28"" RowOrdinal=""0"" Version=""1""><CHOICES><CHOICE>" + RecepientEmailTypeColumn + @"</CHOICE> <CHOICE>" + RecepientEmailTypeProfiles + @"</CHOICE> </CHOICES><MAPPINGS><MAPPING Value=""1"">" + RecepientEmailTypeColumn + @"</MAPPING><MAPPING Value=""2"">" + RecepientEmailTypeProfiles + @"</MAPPING></MAPPINGS><Default>" + RecepientEmailTypeColumn + @"</Default> </Field>");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Recipient_x0020_Source_x0020_Col"" DisplayName=""Recipient Source Column"" ID=""{7c8b6f28-1690-43df-be3e-66c0bc7b3fae}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Source_x0020_Col"" ColName=""nvarchar29"" RowOrdinal=""0"" Version=""1"" />");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Recipient_x0020_Source_x0020_Ema0"" DisplayName=""Recipient Source Email Column"" ID=""{ff423078-bdbb-4550-acba-dca2c1527337}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Recipient_x0020_Source_x0020_Ema0"" ColName=""nvarchar30"" RowOrdinal=""0"" Version=""1"" />");


            // Number with Min 0 and default 0; no constant names it.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Number"" Name=""Alert_x0020_List_x0020_Site_x0020"" DisplayName=""Alert List Site Option Type"" Min=""0"" ID=""{528a4992-35a3-4359-a1b3-31582577dc71}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_List_x0020_Site_x0020"" ColName=""float3"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");


            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Alert_x0020_List_x0020_DataView_"" DisplayName=""Alert List DataView Path"" ID=""{c11e2f20-1f12-4824-bafa-fcb431cdefef}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Alert_x0020_List_x0020_DataView_"" ColName=""nvarchar31"" RowOrdinal=""0"" Version=""1"" />");



            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Advanced_x0020_Lookup_x0020_Data"" DisplayName=""Advanced Lookup Data Type"" ID=""{bf795de3-96c6-4e79-a49a-60f38f9a8e32}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Advanced_x0020_Lookup_x0020_Data"" ColName=""nvarchar32"" RowOrdinal=""0"" Version=""1"" />");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""Summary_x0020_Text"" DisplayName=""Summary Text"" ID=""{05f75fa9-7f92-4d54-987b-5c158d283137}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Summary_x0020_Text"" ColName=""nvarchar33"" RowOrdinal=""0"" Version=""1"" />");


            // Same XML as the Communication field added in HotFixConfigList, so new and upgraded
            // lists get an identical field; Min 1 with default 1.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Number"" Name=""Communication"" DisplayName=""Communication"" Min=""1"" ID=""{3997D01F-D3EF-405f-B1B9-1112B6AA3BAA}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Communication"" ColName=""float4"" RowOrdinal=""0"" Version=""1""><Default>1</Default> </Field>");

            // Default text SMTP, the same text the upgrade obtains from
            // CommunicationType.SMTP.ToString().
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""CommunicationType"" DisplayName=""CommunicationType"" ID=""{2F105328-33A2-4667-8BE3-0A7744EBA3FC}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""CommunicationType"" ColName=""nvarchar34"" RowOrdinal=""0"" Version=""1""><Default>SMTP</Default> </Field>");

            // These three text fields and IncludeAttachments are added with the same XML in
            // HotFixConfigList; both copies must stay identical.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""RemindDueField"" DisplayName=""RemindDueField"" ID=""{8A7A990D-9F5B-4f2d-9A12-DA7AEDA45BD1}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""RemindDueField"" ColName=""nvarchar35"" RowOrdinal=""0"" Version=""1""></Field>");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""SchedulingWeekDays"" DisplayName=""SchedulingWeekDays"" ID=""{CFBD1BC9-C2A3-43db-A91E-547F78774D95}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""SchedulingWeekDays"" ColName=""nvarchar36"" RowOrdinal=""0"" Version=""1""></Field>");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""Text"" Name=""RemindForDateDateTime"" DisplayName=""RemindForDateDateTime"" ID=""{351724CF-A947-4b18-A76B-AEDC3294A287}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""RemindForDateDateTime"" ColName=""nvarchar37"" RowOrdinal=""0"" Version=""1""></Field>");

            list.Fields.AddFieldAsXml(
                @"<Field Type=""Boolean"" Name=""IncludeAttachments"" DisplayName=""IncludeAttachments"" ID=""{2868EAF0-ACC8-4389-967D-CAD1348FDD04}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""IncludeAttachments"" ColName=""bit4"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");

            // Hidden and excluded from every form, so users never set it; Required TRUE is met by
            // the default of 0.
            list.Fields.AddFieldAsXml(
                @"<Field Type=""Boolean"" Name=""WebPart_x0020_Added"" DisplayName=""WebPart Added"" ID=""{3AB5CF8B-921E-40cc-B38E-2A104F528E8B}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""WebPart_x0020_Added"" Required=""TRUE"" Hidden=""TRUE"" ShowInDisplayForm=""FALSE"" ShowInEditForm=""FALSE"" ShowInFileDlg=""FALSE"" ShowInListSettings=""FALSE"" ShowInNewForm=""FALSE"" ColName=""bit3"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");

            // Header and footer Note fields, also added by HotFixConfigList with the same XML.
            list.Fields.AddFieldAsXml(
                        @"<Field Type=""Note"" Name=""Message_x0020_Alert_x0020_Header"" DisplayName=""Message Alert Header"" NumLines=""5"" RichText=""FALSE"" ID=""{EE8B21CC-9377-43B5-ACE9-B6502C1CBFEF}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Alert_x0020_Header"" ColName=""ntext4"" RowOrdinal=""0"" Version=""1"" />");

            list.Fields.AddFieldAsXml(
                                    @"<Field Type=""Note"" Name=""Message_x0020_Alert_x0020_Footer"" DisplayName=""Message Alert Footer"" NumLines=""5"" RichText=""FALSE"" ID=""{5A917302-812C-4ECE-83CD-422FA1F4C914}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Alert_x0020_Footer"" ColName=""ntext4"" RowOrdinal=""0"" Version=""1"" />");

            // View columns are internal names: LinkTitle is the title with the item menu, Author
            // is the built-in Created By column, the rest are the truncated names from the field
            // XML above.
            StringCollection viewFields = new StringCollection();
            viewFields.Add("LinkTitle");
            viewFields.Add("Alert_x0020_List_x0020_Name");
            viewFields.Add("Alert_x0020_List_x0020_Site_x002");
            viewFields.Add("Alert_x0020_List_x0020_DataView_");
            viewFields.Add("Author");
            viewFields.Add("Alert_x0020_Status");
            viewFields.Add("Last_x0020_Run_x0020_Date");
            viewFields.Add("Last_x0020_Run_x0020_Status");

            // Arguments: no query (no filter or sort), 100 rows per page, paged, set as the
            // default view, HTML rendering, public rather than personal.
            list.Views.Add(AlertConfigListViewName, viewFields, string.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);

            // Saves the fields and view before receivers are attached.
            list.Update();
            // Binds the receiver class by strong assembly name and type name for ItemAdding,
            // ItemAdded, ItemUpdating and ItemDeleting only; the name must match the deployed
            // assembly or the receiver cannot be loaded when an event fires.
            list.EventReceivers.Add(SPEventReceiverType.ItemAdding, "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16", "Prirador.SharePoint.AlertsReceivers.ConfigListItemReceiver");
            list.EventReceivers.Add(SPEventReceiverType.ItemAdded, "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16", "Prirador.SharePoint.AlertsReceivers.ConfigListItemReceiver");
            list.EventReceivers.Add(SPEventReceiverType.ItemUpdating, "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16", "Prirador.SharePoint.AlertsReceivers.ConfigListItemReceiver");
            list.EventReceivers.Add(SPEventReceiverType.ItemDeleting, "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16", "Prirador.SharePoint.AlertsReceivers.ConfigListItemReceiver");
            list.Update();
            
            // Turns unsafe updates back off and saves the web.
            web.AllowUnsafeUpdates = false;
            web.Update();

        }
        /// <summary>
        /// Does nothing when RecHelper reports no list; otherwise deletes the list by title, taking
        /// its items with it.
        /// </summary>
        public static void DeleteConfigList(SPWeb web)
        {
            if (RecHelper.IsConfigListExists(web))
            {
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[AlertConfigListName];
                list.Delete();
                web.AllowUnsafeUpdates = false;
                web.Update();
            }
        }

        /// <summary>
        /// Requires a current SharePoint request context, because SPContext.Current is read to find
        /// the site. The root web used here belongs to the request context and stays open for it.
        /// </summary>
        public static SPList GetList()
        {
            // Always reads the site collection's root web, whichever subweb the request targets.
            return SPContext.Current.Site.RootWeb.Lists[AlertConfigListName];
        }
        /// <summary>
        /// Looks the list up on whichever web the caller passes, unlike the overload above.
        /// </summary>
        public static SPList GetList(SPWeb web)
        {            
            return web.Lists[AlertConfigListName];
        }

        /// <summary>
        /// Upgrades a list made by an older schema. Each block checks for one field by name and
        /// adds it only when missing, so running this again after success changes nothing, and a
        /// run that stops partway keeps the fields already added. The list must exist, since it is
        /// fetched by title first.
        /// </summary>
        public static void HotFixConfigList(SPWeb web)
        {
            SPList list = web.Lists[AlertConfigListName];

            // Each block saves the list and the web right after its own change.
            if (!list.Fields.ContainsField(RemindDueFieldColumn))
            {
                web.AllowUnsafeUpdates = true;

                // XML identical to the one in CreateConfigList, so upgraded and new lists end up
                // with the same field ID and internal name.
                list.Fields.AddFieldAsXml(
                    @"<Field Type=""Text"" Name=""RemindDueField"" DisplayName=""RemindDueField"" ID=""{8A7A990D-9F5B-4f2d-9A12-DA7AEDA45BD1}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""RemindDueField"" ColName=""nvarchar35"" RowOrdinal=""0"" Version=""1""></Field>");

                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();

            }

            // Same pattern for the weekday scheduling text field.
            if (!list.Fields.ContainsField(SchedulingWeekDaysFieldColumn))
            {
                web.AllowUnsafeUpdates = true;

                list.Fields.AddFieldAsXml(
                    @"<Field Type=""Text"" Name=""SchedulingWeekDays"" DisplayName=""SchedulingWeekDays"" ID=""{CFBD1BC9-C2A3-43db-A91E-547F78774D95}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""SchedulingWeekDays"" ColName=""nvarchar36"" RowOrdinal=""0"" Version=""1""></Field>");

                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();

            }


            // Same pattern for the reminder date text field.
            if (!list.Fields.ContainsField(RemindForDateDateTimeColumn))
            {
                web.AllowUnsafeUpdates = true;

                list.Fields.AddFieldAsXml(
                    @"<Field Type=""Text"" Name=""RemindForDateDateTime"" DisplayName=""RemindForDateDateTime"" ID=""{351724CF-A947-4b18-A76B-AEDC3294A287}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""RemindForDateDateTime"" ColName=""nvarchar37"" RowOrdinal=""0"" Version=""1""></Field>");

                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();

            }


            // Same pattern; the Boolean defaults to false.
            if (!list.Fields.ContainsField(IncludeAttachmentsColumn))
            {

                web.AllowUnsafeUpdates = true;

                list.Fields.AddFieldAsXml(
                    @"<Field Type=""Boolean"" Name=""IncludeAttachments"" DisplayName=""IncludeAttachments"" ID=""{2868EAF0-ACC8-4389-967D-CAD1348FDD04}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""IncludeAttachments"" ColName=""bit4"" RowOrdinal=""0"" Version=""1""><Default>0</Default> </Field>");

                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();

            }




            // Header and footer Note fields, again copied from CreateConfigList.
            if (!list.Fields.ContainsField(MessageAlertHeaderColumn))
            {
                web.AllowUnsafeUpdates = true;

                list.Fields.AddFieldAsXml(
                            @"<Field Type=""Note"" Name=""Message_x0020_Alert_x0020_Header"" DisplayName=""Message Alert Header"" NumLines=""5"" RichText=""FALSE"" ID=""{EE8B21CC-9377-43B5-ACE9-B6502C1CBFEF}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Alert_x0020_Header"" ColName=""ntext4"" RowOrdinal=""0"" Version=""1"" />");


                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();

            }


            if (!list.Fields.ContainsField(MessageAlertFooterColumn))
            {
                web.AllowUnsafeUpdates = true;

                list.Fields.AddFieldAsXml(
                                        @"<Field Type=""Note"" Name=""Message_x0020_Alert_x0020_Footer"" DisplayName=""Message Alert Footer"" NumLines=""5"" RichText=""FALSE"" ID=""{5A917302-812C-4ECE-83CD-422FA1F4C914}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Message_x0020_Alert_x0020_Footer"" ColName=""ntext4"" RowOrdinal=""0"" Version=""1"" />");

                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();

            }


            // A missing Communication column means the list still holds mail settings on each
            // item. The migration reads them from the first item, creates one communication
            // record, deletes the eight old columns, adds the two new ones, then points every item
            // at the record.
            if (!list.Fields.ContainsField(CommunicationIdColumn))
            {
                web.AllowUnsafeUpdates = true;
            
                // Stays 0 when the list has no items; the loop below then has nothing to update.
                int commId = 0;
                // Fetched once and reused for the per-item loop after the schema changes.
                SPListItemCollection items = list.Items;
                if (items.Count > 0)
                {
                    // Only the first item's settings are imported, and every item later shares
                    // that single record.
                    SPListItem sampleItem = items[0];
                    // Null columns fall back to defaults: false for the flags, an empty string for
                    // texts, and port 25. For example, a first item with Server Port 587 and Use
                    // SSL True gives one record with port 587 and SSL on. Boolean.Parse and
                    // Int32.Parse throw on other text, which stops the upgrade before any column
                    // is deleted.
                    commId = CommunicationList.AddCommunicationSettings(web.Url, "_Imported", false, CommunicationType.SMTP.ToString(),
                        sampleItem["Standard Outgoing"] != null ? Boolean.Parse(sampleItem["Standard Outgoing"].ToString()) : false,
                        sampleItem["Smtp Server"] != null ? sampleItem["Smtp Server"].ToString() : string.Empty,
                        sampleItem["Server Port"] != null ? Int32.Parse(sampleItem["Server Port"].ToString()) : 25,
                        sampleItem["Use SSL"] != null ? Boolean.Parse(sampleItem["Use SSL"].ToString()) : false,
                        sampleItem["From EMail"] != null ? sampleItem["From EMail"].ToString() : string.Empty,
                        string.Empty,
                        sampleItem["Use Cred"] != null ? Boolean.Parse(sampleItem["Use Cred"].ToString()) : false,
                        sampleItem["Cred User"] != null ? sampleItem["Cred User"].ToString() : string.Empty,
                        sampleItem["Cred Password"] != null ? sampleItem["Cred Password"].ToString() : string.Empty,
                        string.Empty);
                }

                // The old columns are removed only after their values have been read from the
                // first item above; they are addressed by internal name.
                list.Fields.Delete("Smtp_x0020_Server");
                list.Fields.Delete("Server_x0020_Port");
                list.Fields.Delete("From_x0020_EMail");
                list.Fields.Delete("Use_x0020_SSL");
                list.Fields.Delete("Use_x0020_Cred");
                list.Fields.Delete("Cred_x0020_User");
                list.Fields.Delete("Cred_x0020_Password");
                list.Fields.Delete("Standard_x0020_Outgoing");

				// Same XML as in CreateConfigList.
				list.Fields.AddFieldAsXml(
					@"<Field Type=""Number"" Name=""Communication"" DisplayName=""Communication"" Min=""1"" ID=""{3997D01F-D3EF-405f-B1B9-1112B6AA3BAA}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""Communication"" ColName=""float4"" RowOrdinal=""0"" Version=""1""><Default>1</Default> </Field>");

				// The default is built from the enum name, giving the same SMTP text as the
				// literal in CreateConfigList.
				list.Fields.AddFieldAsXml(
					   @"<Field Type=""Text"" Name=""CommunicationType"" DisplayName=""CommunicationType"" ID=""{2F105328-33A2-4667-8BE3-0A7744EBA3FC}"" SourceID=""http://schemas.microsoft.com/sharepoint/v3"" StaticName=""CommunicationType"" ColName=""nvarchar34"" RowOrdinal=""0"" Version=""1""><Default>"+CommunicationType.SMTP.ToString()+"</Default> </Field>");

				// The new fields must be saved before items can be given values for them.
				list.Update();

				// Each item gets the id as a string, for example commId 7 is stored as "7", and
				// the type text SMTP.
				foreach (SPListItem item in items)
                {
                    item[CommunicationIdColumn] = commId.ToString();
                    item[CommunicationTypeColumn] = CommunicationType.SMTP.ToString();
                    // On lists made by CreateConfigList, each item update raises the ItemUpdating
                    // event that was registered there.
                    item.Update();
                }
        
                // Runs only in the migration branch, after every item has been rewritten.
                ReminderLogList.GetList(web);
            }

        }
    }
}
