/*
 * Defines the columns of a hidden SharePoint list that stores alert subscriptions, and provides
 * calls to create, delete and look up that list in a given web. The GUID and name constants
 * describe each column. CreateConfigList turns them into field XML, adds the fields one by one,
 * builds a single default view over them, and registers one receiver type for four item events.
 * All three methods first call RecHelper.IsConfigListExists for the list and its id: creation is
 * skipped when that check returns true, and deletion or lookup happen only when it returns true.
 * CreateConfigList reports its outcome as a string instead of throwing: empty on success, a fixed
 * message when the list is already there, and otherwise the last step reached plus the error text.
 */
extern alias v1;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using Microsoft.SharePoint;
using ConfigListItemReceiver = v1::Prirador.SharePoint.AlertsReceivers.ConfigListItemReceiver;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Has no instance members: the column GUIDs, column names and property-name strings are shared
    /// static data that the three static methods read. A field's id, name, type and storage slot
    /// are tied together only inside CreateConfigList, so a change to any one constant must be
    /// checked against the XML that uses it.
    /// </summary>
    public class ConfigList
    {
        /// <summary>
        /// Spaced title shown for the list. CreateConfigList passes this value through DeleteSpaces
        /// as the name given to Lists.Add, then sets Title back to this exact string, so editing it
        /// changes both the name the list is added under and the title it displays.
        /// </summary>
        public const String AlertConfigListName = "Prirador Alert Subscription v2";
        /// <summary>
        /// Title of the single view that CreateConfigList adds to the new list; that same call
        /// makes it the list's default view.
        /// </summary>
        public const String AlertConfigListViewName = "Alert Subscription";

        /// <summary>
        /// Field ids. Each GUID is concatenated into the ID attribute of its field's XML, which
        /// relies on Guid's default string form (hyphenated, without braces). Every id pairs with a
        /// string constant of the same stem further down; WebPartAdded is the one column created
        /// hidden and kept out of the view.
        /// </summary>
        public static Guid WebPartAddedColumnId = new Guid("B100E36C-EAC0-4FE3-ACF1-587699BC91BA");
        public static Guid CommunicationIdColumnId = new Guid("CF2F67C3-063F-42F8-87CB-AFE90B660241");
        public static Guid CommunicationTypeColumnId = new Guid("88DEC401-AE71-4CFB-891D-1AEA7AC048A5");
        public static Guid AlertStatusColumnId = new Guid("94315E49-9169-4339-845E-360B0223BE99");
        public static Guid AlertListWebURLColumnId = new Guid("C17C730C-12DD-4E6D-BBDB-4364124A7FA6");
        public static Guid AlertListWebIDColumnId = new Guid("42885C4A-0C49-44D0-8CCB-8CBE9D42F2F5");
        public static Guid AlertListTitleColumnId = new Guid("11FA4524-6866-4B2F-B207-A4F9475F9C79");
        public static Guid AlertListIdColumnId = new Guid("D5246D24-C435-4AE4-B706-7788D942C26B");
        public static Guid AlertListUrlColumnId = new Guid("2222F77B-F3C3-4B41-9EAE-87438B2E62C5");
        public static Guid AlertEventColumnId = new Guid("A598EA85-3C20-40D1-B5F4-3A81B46FFD34");

        /// <summary>
        /// Twelve recipient columns in three sets of four (To, CC and BCC, each with Users, Groups,
        /// Field and EMails). CreateConfigList makes all twelve Note columns in storage slots
        /// ntext1 through ntext12, in this declaration order, and lists them in the view in the
        /// same order.
        /// </summary>
        public static Guid RecipientsUsersColumnId = new Guid("A63D25BD-FA8B-4401-B29A-10DDB4E8260D");
        public static Guid RecipientsGroupsColumnId = new Guid("FE260DA5-28CC-4928-A1AC-97D24055F210");
        public static Guid RecipientsFieldColumnId = new Guid("0B570A5F-3F73-4B40-B3B4-93BBDFC0B4E1");
        public static Guid RecipientsEMailsColumnId = new Guid("806F050A-E37A-4AC8-A493-DB18EA52F608");
        public static Guid RecipientsCCUsersColumnId = new Guid("490BA9ED-2631-4CFA-8443-BD2E77639AB5");
        public static Guid RecipientsCCGroupsColumnId = new Guid("078B0F8B-70DF-4F64-9B76-75C5F7A405DD");
        public static Guid RecipientsCCFieldColumnId = new Guid("8385594F-1E9D-4598-ADC8-B56E9D566162");
        public static Guid RecipientsCCEMailsColumnId = new Guid("D40B0B14-8A4B-4464-A19B-8D97EA62D402");
        public static Guid RecipientsBCCUsersColumnId = new Guid("DCB3253C-54B4-4DDD-A874-B7140C035C67");
        public static Guid RecipientsBCCGroupsColumnId = new Guid("073715B0-4B28-48C3-A085-2380A483063C");
        public static Guid RecipientsBCCFieldColumnId = new Guid("F103B416-7633-49F9-9D08-12D898308B61");
        public static Guid RecipientsBCCEMailsColumnId = new Guid("817C7EC6-BE25-449C-8F89-DD548FB25E6E");

        /// <summary>
        /// Contact-list reference columns, created as Text in slots nvarchar10 through nvarchar13,
        /// so these web, list, view and field ids are held as strings rather than in a typed
        /// column.
        /// </summary>
        public static Guid ContactListWebIdColumnId = new Guid("26C0CEA0-2AE4-4398-BEB5-8C803A23B419");
        public static Guid ContactListIdColumnId = new Guid("4091C131-B1C0-4175-98AF-AAF7971A0B37");
        public static Guid ContactListViewIdColumnId = new Guid("67DE3921-FB59-4D01-AF1C-D5706D9DBAE5");
        public static Guid ContactListFieldIdColumnId = new Guid("2FFDB8BE-7157-4F06-809A-6ED483C9E11E");

        /// <summary>
        /// Sender and reply-to address and title, all single-line Text columns in slots nvarchar14
        /// through nvarchar17.
        /// </summary>
        public static Guid SenderFromEMailColumnId = new Guid("C205B1AD-6EA7-4518-957C-E9390853B540");
        public static Guid SenderFromTitleColumnId = new Guid("5C3424CB-A8A2-4A33-AB1F-284266242DE4");
        public static Guid ReplyToEMailColumnId = new Guid("D9E91911-76B0-4F10-80BD-C90D383291D9");
        public static Guid ReplyToTitleColumnId = new Guid("0D889262-8EB1-4A6A-9FCB-3A38D20773F6");

        /// <summary>
        /// Message template parts: Subject is a single-line Text column (nvarchar18), while Header,
        /// Body and Footer are Note columns. The fields are added as Header, Body, Footer, which is
        /// not the declaration order here, so their slots are ntext13, ntext14 and ntext15
        /// respectively.
        /// </summary>
        public static Guid MessageAlertSubjectColumnId = new Guid("3F69CBBB-8C7B-4FD0-9CE9-38445FB517D8");
        public static Guid MessageAlertHeaderColumnId = new Guid("DA4FFC9F-AB8B-4707-B4F9-385B6DB9E7E5");
        public static Guid MessageAlertFooterColumnId = new Guid("FACD7604-488A-4E96-886C-9E3F1FA64321");
        public static Guid MessageAlertBodyColumnId = new Guid("107D309A-5F6B-46DB-8E7E-C7F82496CC48");
        /// <summary>
        /// A property name, not a column: CreateConfigList adds no field under it. Its string value
        /// does not use the same words as the identifier, so code must use the constant rather than
        /// rebuild the text from the identifier.
        /// </summary>
        public const string IncludeAttachmentsInEmailPropName = "IncludeAttachmentsToEmail";

        /// <summary>
        /// Query Type is a Number column (float3) and Alert List View is a Text column
        /// (nvarchar19); together they sit between the message columns and the schedule columns,
        /// both in field order and in the view.
        /// </summary>
        public static Guid QueryTypeColumnId = new Guid("75AF97F3-0E74-4BEE-BA8E-F0BB3F30C3B1");
        public static Guid AlertListViewColumnId = new Guid("5DEDAF05-8D92-41A4-92AE-B81827672196");

        /// <summary>
        /// Schedule columns. Frequency is Number (float4), Set Time Day Offset is Boolean (bit2),
        /// Send Time is DateTime (datetime1), Use External Host Path is Boolean (bit3) and Custom
        /// Query is Note (ntext16). The rest, including the IntField one, are Text, so day offsets,
        /// weekday values and field references are all held as strings.
        /// </summary>
        public static Guid FrequencySentMessageColumnId = new Guid("6392C13E-EF11-4381-8CC7-47289037284C");
        public static Guid SendDateFieldColumnId = new Guid("08812D8E-B528-4EC8-A662-010F8F540022");
        public static Guid TypeDayOffsetColumnId = new Guid("ACABEC3B-0CCE-4098-83F0-69BDA4157A90");
        public static Guid ValueDayOffsetColumnId = new Guid("DEF4C137-08BF-41D3-8118-9690010F49DB");
        public static Guid SetTimeDayOffsetColumnId = new Guid("4EBC07D6-198D-4464-B2BA-57D88879A6B5");
        public static Guid AlertListIntFieldColumnId = new Guid("B9AC4B55-9A1C-4C85-A1A6-DA958C1E3CA8");
        public static Guid SendTimeColumnId = new Guid("84ECA49B-A61A-480A-87F5-C69FB7601D8D");
        public static Guid WeekdaysColumnId = new Guid("DB7B4C24-443E-4FED-B04D-6299CEEAA432");
        public static Guid WeekdayColumnId = new Guid("3CA71BBB-2991-4569-9694-64B550DC3D55");
        public static Guid UseExternalHostPathColumnId = new Guid("E4782D4E-3347-47F9-B3A2-3F0D46544758");
        public static Guid ExternalHostPathColumnId = new Guid("F3B8EDB0-A8B7-46CA-AF8B-37271DD6B1ED");
        public static Guid CustomQueryColumnId = new Guid("AB728372-E4F0-4552-8974-B7CC1B87ECD4");
        // The sending window that the data service saves and reads: nowhere in the list, added with its columns below.
        public static Guid AlertStartLimitDateTimeZoneColumnId = new Guid("5B0E6C41-7A1D-4C6E-9E35-2A8F0B6D7C11");
        /// <summary>
        /// Start and end of the sending window, both created as DateTime columns. Unlike the fields
        /// built from the column-name constants, these three have no string name constant, and
        /// their XML names are typed inline.
        /// </summary>
        public static Guid AlertStartLimitDateColumnId = new Guid("5B0E6C41-7A1D-4C6E-9E35-2A8F0B6D7C12");
        public static Guid AlertEndLimitDateColumnId = new Guid("5B0E6C41-7A1D-4C6E-9E35-2A8F0B6D7C13");

        /// <summary>
        /// Run-result columns: Last Run Date is DateTime (datetime2) and Last Status is Note
        /// (ntext17).
        /// </summary>
        public static Guid LastRunDateColumnId = new Guid("090FFE71-E086-4014-B468-906F0275073C");
        public static Guid LastRunStatusColumnId = new Guid("CE0BCA50-FADD-46B2-9276-77496E9B4D46");
        public static Guid LastRunStatusDetailsColumnId = new Guid("19063E79-F49F-43FE-9DCA-F89E390B3E0B");
        /// <summary>
        /// Another property-name key rather than a column; its value is the identifier's own text,
        /// including the PropName suffix.
        /// </summary>
        public const string UseSeparateEmailsPropName = "UseSeparateEmailsPropName";
        /// <summary>
        /// Property-name key like the two above, with no field created for it; its value is this
        /// exact text starting with a lowercase letter.
        /// </summary>
        public const string AlertLogInfoPropName = "alertLogInfoPropName";

        /// <summary>
        /// Column name stems. In CreateConfigList each one feeds three places: Name via
        /// ReplaceSpaces, StaticName via DeleteSpaces, and the view's field list via DeleteSpaces
        /// again. The view therefore matches StaticName only while both keep using DeleteSpaces.
        /// DisplayName is a separate literal that repeats this text, so changing a constant does
        /// not rename the column users see.
        /// </summary>
        public const String WebPartAddedColumn = "WebPart Added";
        public const String CommunicationIdColumn = "Communication Id";
        public const String CommunicationTypeColumn = "Communication Type";
        public const String AlertStatusColumn = "Alert Status";
        public const String AlertListWebURLColumn = "Alert List Web Url";
        public const String AlertListWebIDColumn = "Alert List Web Id";
        public const String AlertListTitleColumn = "Alert List Title";
        public const String AlertListIdColumn = "Alert List Id";
        public const String AlertListUrlColumn = "Alert List Url";
        public const String AlertEventColumn = "Alert Event";

        /// <summary>
        /// To-line recipient names; the CC and BCC sets below are these same four names with a
        /// suffix added.
        /// </summary>
        public const String RecipientsUsersColumn = "Recipient Users";
        public const String RecipientsGroupsColumn = "Recipient Groups";
        public const String RecipientsFieldColumn = "Recipient Field";
        public const String RecipientsEMailsColumn = "Recipient EMails";

        public const String RecipientsCCUsersColumn = "Recipient Users CC";
        public const String RecipientsCCGroupsColumn = "Recipient Groups CC";
        public const String RecipientsCCFieldColumn = "Recipient Field CC";
        public const String RecipientsCCEMailsColumn = "Recipient EMails CC";

        public const String RecipientsBCCUsersColumn = "Recipient Users BCC";
        public const String RecipientsBCCGroupsColumn = "Recipient Groups BCC";
        public const String RecipientsBCCFieldColumn = "Recipient Field BCC";
        public const String RecipientsBCCEMailsColumn = "Recipient EMails BCC";

        public const String ContactListWebIdColumn = "Contact List Web Id";
        public const String ContactListIdColumn = "Contact List Id";
        public const String ContactListViewIdColumn = "Contact List View Id";
        public const String ContactListFieldIdColumn = "Contact List Field Id";
        public const String SenderFromEMailColumn = "Sender From EMail";
        public const String SenderFromTitleColumn = "Sender From Title";
        public const String ReplyToEMailColumn = "Reply To EMail";
        public const String ReplyToTitleColumn = "Reply To Title";
        public const String MessageAlertSubjectColumn = "Message Alert Subject";
        public const String MessageAlertHeaderColumn = "Message Alert Header";
        public const String MessageAlertFooterColumn = "Message Alert Footer";
        public const String MessageAlertBodyColumn = "Message Alert Body";
        /// <summary>
        /// Query Type and Sent Message Frequency are two of the four Number columns; the other two
        /// are Communication Id and Alert Event.
        /// </summary>
        public const String QueryTypeColumn = "Query Type";
        public const String AlertListViewColumn = "Alert List View";
        public const String FrequencySentMessageColumn = "Sent Message Frequency";
        public const String SendDateFieldColumn = "Schedule Send Date Field";
        public const String TypeDayOffsetColumn = "Schedule Type Day Offset";
        public const String ValueDayOffsetColumn = "Schedule Value Day Offset";
        public const String SetTimeDayOffsetColumn = "Schedule Set Time Day Offset";
        public const String AlertListIntFieldColumn = "Alert List IntField";
        public const String SendTimeColumn = "Schedule Send Time";
        public const String WeekdaysColumn = "Schedule Weekdays";
        public const String WeekdayColumn = "Schedule Weekday";
        public const String UseExternalHostPathColumn = "Schedule Use External Host Path";
        public const String ExternalHostPathColumn = "Schedule External Host Path";
        public const String CustomQueryColumn = "Schedule Custom Query";
        public const String LastRunDateColumn = "Last Run Date";
        /// <summary>
        /// The display text Last Status differs from the identifier stem LastRunStatus. StaticName
        /// and the view entry come from this text, not from the identifier.
        /// </summary>
        public const String LastRunStatusColumn = "Last Status";
        public const String LastRunStatusDetailsColumn = "Last Status Details";

        /// <summary>
        /// Text values paired with the Alert Status column, which is a Text field in nvarchar4.
        /// Nothing in this file writes them, and the column is declared with no choices or default,
        /// so it accepts any string.
        /// </summary>
        public const string AlertStatusEnable = "Enable";
        public const string AlertStatusDisable = "Disable";

        /// <summary>
        /// Creates the hidden config list in web, with all its columns, one view and four event
        /// receivers, unless the list already exists. The returned string is the status: empty on
        /// full success, "List exist" when the existence check is true, or a step label followed by
        /// the exception text. The method never rethrows, so callers must inspect the string to
        /// detect failure.
        /// </summary>
        public static string CreateConfigList(SPWeb web)
        {
            // Step label used on failure. Each later assignment replaces it rather than appending,
            // so after an exception res holds only the last label reached. Example: if
            // IsConfigListExists itself throws, the result starts with "Start creating;
            // FunctionCreateConfigList: ".
            var res = "Start creating; ";
            Guid listguid;
            try
            {
                // The out GUID is not used here; only the boolean decides. A true result returns
                // before anything in the web changes, so a second call leaves the first list
                // untouched.
                if (RecHelper.IsConfigListExists(web, out listguid))
                {
                    return "List exist";
                }
                // Turned on before the list and its fields are written, and turned back off after
                // web.Update at the end of the try block.
                web.AllowUnsafeUpdates = true;
                res = "Adding list; ";
                // Adds the list from the generic list template with an empty description, under
                // the space-free form of its title. Add returns the new list's id, which is then
                // used to fetch the SPList object to configure.
                var newListId = web.Lists.Add(AlertConfigListName.DeleteSpaces(), "", SPListTemplateType.GenericList);
                var newList = web.Lists[newListId];
                // Title is set to the spaced form only after creation, so the list shows the
                // readable name while it was added under the space-free one. This change and
                // Hidden are saved by the newList.Update call after the view is added.
                newList.Title = AlertConfigListName;
                // Hidden keeps the list out of the site's list listings in the user interface. It
                // can still be reached through GetList or by its id.
                newList.Hidden = true;

                // One label covers every AddFieldAsXml call below, so a failure on any field
                // reports this same step; only the exception message tells the failing fields
                // apart.
                res = "Creating Columns Names; ";

                // WebPart Added is hidden in every way: Hidden is TRUE and all five ShowIn flags
                // are FALSE, including the display form and the file dialog. It is also left out
                // of the view, so only code can set or read it, through WebPartAddedColumnId or
                // its name.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Boolean\" Name=\"" + WebPartAddedColumn.ReplaceSpaces() + "\"" +
                    "        StaticName=\"" + WebPartAddedColumn.DeleteSpaces() + "\"" +
                    "         DisplayName=\"WebPart Added\"" +
                    "        ID=\"" + WebPartAddedColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"bit1\"" +
                    "       RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"TRUE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" ShowInDisplayForm=\"FALSE\" ShowInFileDlg=\"FALSE\"/>");

                // Pattern for the visible fields from here on: Hidden is FALSE, but each is kept
                // off the new form, the edit form and list settings, so users cannot enter values
                // through the standard forms; ShowInDisplayForm is left unset. Each field gets an
                // explicit ColName whose prefix matches its type (bit for Boolean, float for
                // Number, nvarchar for Text, ntext for Note, datetime for DateTime), and no slot
                // is used twice. A new field with an explicit ColName must take an unused slot of
                // the matching kind.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Number\"  Name=\"" + CommunicationIdColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + CommunicationIdColumn.DeleteSpaces() + "\"" +
                    "      DisplayName=\"Communication Id\"" +
                    "     ID=\"" + CommunicationIdColumnId + "\"" +
                    "   SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"float1\"" +
                    "     RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Communication Type is Text, while Communication Id is Number. The view lists
                // Type before Id, the reverse of the order in which they are added.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"    Name=\"" + CommunicationTypeColumn.ReplaceSpaces() + "\"" +
                    "   StaticName=\"" + CommunicationTypeColumn.DeleteSpaces() + "\"" +
                    "    DisplayName=\"Communication Type\"" +
                    "   ID=\"" + CommunicationTypeColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar3\"" +
                    "  RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"    Name=\"" + AlertStatusColumn.ReplaceSpaces() + "\"" +
                    "         StaticName=\"" + AlertStatusColumn.DeleteSpaces() + "\"" +
                    "          DisplayName=\"Alert Status\"" +
                    "         ID=\"" + AlertStatusColumnId + "\"" +
                    "       SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar4\"" +
                    "  RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Web Id is added before Web Url, so Web Id gets nvarchar5 and Web Url gets
                // nvarchar6, even though the constants declare Url first. The view follows the
                // same Id-then-Url order.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + AlertListWebIDColumn.ReplaceSpaces() + "\"" +
                    "    StaticName=\"" + AlertListWebIDColumn.DeleteSpaces() + "\"" +
                    "    DisplayName=\"Alert List Web Id\"" +
                    "    ID=\"" + AlertListWebIDColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar5\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + AlertListWebURLColumn.ReplaceSpaces() + "\"" +
                    "   StaticName=\"" + AlertListWebURLColumn.DeleteSpaces() + "\"" +
                    "   DisplayName=\"Alert List Web Url\"" +
                    "   ID=\"" + AlertListWebURLColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar6\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + AlertListTitleColumn.ReplaceSpaces() + "\"" +
                    "    StaticName=\"" + AlertListTitleColumn.DeleteSpaces() + "\"" +
                    "    DisplayName=\"Alert List Title\"" +
                    "    ID=\"" + AlertListTitleColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar7\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + AlertListIdColumn.ReplaceSpaces() + "\"" +
                    "       StaticName=\"" + AlertListIdColumn.DeleteSpaces() + "\"" +
                    "       DisplayName=\"Alert List Id\"" +
                    "       ID=\"" + AlertListIdColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar8\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + AlertListUrlColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + AlertListUrlColumn.DeleteSpaces() + "\"" +
                    "      DisplayName=\"Alert List Url\"" +
                    "      ID=\"" + AlertListUrlColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar9\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Alert Event is a Number column in float2. SharePoint Number columns store a
                // double, so an integer code stored here comes back as a double value.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Number\" Name=\"" + AlertEventColumn.ReplaceSpaces() + "\"" +
                    "        StaticName=\"" + AlertEventColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Alert Event\"" +
                    "        ID=\"" + AlertEventColumnId + "\"" +
                    " SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"float2\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Recipient columns are Note (multi-line text), so they are not bound by the
                // single-line Text column length limit. The four To-line columns take ntext1 to
                // ntext4.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsUsersColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + RecipientsUsersColumn.DeleteSpaces() + "\"" +
                    "         DisplayName=\"Recipient Users\"" +
                    "       ID=\"" + RecipientsUsersColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext1\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsGroupsColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + RecipientsGroupsColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Recipient Groups\"" +
                    "      ID=\"" + RecipientsGroupsColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext2\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsFieldColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + RecipientsFieldColumn.DeleteSpaces() + "\"" +
                    "         DisplayName=\"Recipient Field\"" +
                    "       ID=\"" + RecipientsFieldColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext3\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsEMailsColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + RecipientsEMailsColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Recipient EMails\"" +
                    "      ID=\"" + RecipientsEMailsColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext4\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");


                // CC set: the same four kinds of recipient, in slots ntext5 to ntext8.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsCCUsersColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + RecipientsCCUsersColumn.DeleteSpaces() + "\"" +
                    "         DisplayName=\"Recipient Users CC\"" +
                    "       ID=\"" + RecipientsCCUsersColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext5\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsCCGroupsColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + RecipientsCCGroupsColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Recipient Groups CC\"" +
                    "      ID=\"" + RecipientsCCGroupsColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext6\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsCCFieldColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + RecipientsCCFieldColumn.DeleteSpaces() + "\"" +
                    "         DisplayName=\"Recipient Field CC\"" +
                    "       ID=\"" + RecipientsCCFieldColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext7\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsCCEMailsColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + RecipientsCCEMailsColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Recipient EMails CC\"" +
                    "      ID=\"" + RecipientsCCEMailsColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext8\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // BCC set: slots ntext9 to ntext12, the last of the recipient block.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsBCCUsersColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + RecipientsBCCUsersColumn.DeleteSpaces() + "\"" +
                    "       DisplayName=\"Recipient Users BCC\"" +
                    "       ID=\"" + RecipientsBCCUsersColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext9\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsBCCGroupsColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + RecipientsBCCGroupsColumn.DeleteSpaces() + "\"" +
                    "      DisplayName=\"Recipient Groups BCC\"" +
                    "      ID=\"" + RecipientsBCCGroupsColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext10\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsBCCFieldColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + RecipientsBCCFieldColumn.DeleteSpaces() + "\"" +
                    "       DisplayName=\"Recipient Field BCC\"" +
                    "       ID=\"" + RecipientsBCCFieldColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext11\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + RecipientsBCCEMailsColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + RecipientsBCCEMailsColumn.DeleteSpaces() + "\"" +
                    "      DisplayName=\"Recipient EMails BCC\"" +
                    "      ID=\"" + RecipientsBCCEMailsColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext12\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // The contact-list columns start a second run of nvarchar slots at nvarchar10,
                // continuing after Alert List Url's nvarchar9.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + ContactListWebIdColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + ContactListWebIdColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Contact List Web Id\"" +
                    "      ID=\"" + ContactListWebIdColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar10\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + ContactListIdColumn.ReplaceSpaces() + "\"" +
                    "        StaticName=\"" + ContactListIdColumn.DeleteSpaces() + "\"" +
                    "           DisplayName=\"Contact List Id\"" +
                    "         ID=\"" + ContactListIdColumnId + "\"" +
                    "        SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar11\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + ContactListViewIdColumn.ReplaceSpaces() + "\"" +
                    "    StaticName=\"" + ContactListViewIdColumn.DeleteSpaces() + "\"" +
                    "       DisplayName=\"Contact List View Id\"" +
                    "     ID=\"" + ContactListViewIdColumnId + "\"" +
                    "    SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar12\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + ContactListFieldIdColumn.ReplaceSpaces() + "\"" +
                    "   StaticName=\"" + ContactListFieldIdColumn.DeleteSpaces() + "\"" +
                    "      DisplayName=\"Contact List Field Id\"" +
                    "    ID=\"" + ContactListFieldIdColumnId + "\"" +
                    "   SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar13\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Sender and reply-to fields follow in nvarchar14 to nvarchar17, each a
                // single-line Text column.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + SenderFromEMailColumn.ReplaceSpaces() + "\"" +
                    "         StaticName=\"" + SenderFromEMailColumn.DeleteSpaces() + "\"" +
                    "          DisplayName=\"Sender From EMail\"" +
                    "          ID=\"" + SenderFromEMailColumnId + "\"" +
                    "         SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar14\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + SenderFromTitleColumn.ReplaceSpaces() + "\"" +
                    "         StaticName=\"" + SenderFromTitleColumn.DeleteSpaces() + "\"" +
                    "          DisplayName=\"Sender From Title\"" +
                    "          ID=\"" + SenderFromTitleColumnId + "\"" +
                    "         SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar15\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + ReplyToEMailColumn.ReplaceSpaces() + "\"" +
                    "            StaticName=\"" + ReplyToEMailColumn.DeleteSpaces() + "\"" +
                    "             DisplayName=\"Reply To EMail\"" +
                    "             ID=\"" + ReplyToEMailColumnId + "\"" +
                    "            SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar16\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + ReplyToTitleColumn.ReplaceSpaces() + "\"" +
                    "            StaticName=\"" + ReplyToTitleColumn.DeleteSpaces() + "\"" +
                    "             DisplayName=\"Reply To Title\"" +
                    "             ID=\"" + ReplyToTitleColumnId + "\"" +
                    "            SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar17\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Subject is single-line Text, unlike the Note columns for header, body and
                // footer, so its length is bounded by the Text column limit.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + MessageAlertSubjectColumn.ReplaceSpaces() + "\"" +
                    "      StaticName=\"" + MessageAlertSubjectColumn.DeleteSpaces() + "\"" +
                    "         DisplayName=\"Message Alert Subject\"" +
                    "       ID=\"" + MessageAlertSubjectColumnId + "\"" +
                    "      SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar18\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Header takes ntext13, the first slot after the twelve recipient columns.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + MessageAlertHeaderColumn.ReplaceSpaces() + "\"" +
                    "       StaticName=\"" + MessageAlertHeaderColumn.DeleteSpaces() + "\"" +
                    "          DisplayName=\"Message Alert Header\"" +
                    "        ID=\"" + MessageAlertHeaderColumnId + "\"" +
                    "       SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext13\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Body is added before Footer, so it takes ntext14 and leaves ntext15 for Footer.
                // The view keeps this Header, Body, Footer order.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + MessageAlertBodyColumn.ReplaceSpaces() + "\"" +
                    "         StaticName=\"" + MessageAlertBodyColumn.DeleteSpaces() + "\"" +
                    "            DisplayName=\"Message Alert Body\"" +
                    "          ID=\"" + MessageAlertBodyColumnId + "\"" +
                    "         SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext14\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"   Name=\"" + MessageAlertFooterColumn.ReplaceSpaces() + "\"" +
                    "       StaticName=\"" + MessageAlertFooterColumn.DeleteSpaces() + "\"" +
                    "          DisplayName=\"Message Alert Footer\"" +
                    "        ID=\"" + MessageAlertFooterColumnId + "\"" +
                    "       SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext15\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Query Type is a Number column in float3.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Number\" Name=\"" + QueryTypeColumn.ReplaceSpaces() + "\"" +
                    "                StaticName=\"" + QueryTypeColumn.DeleteSpaces() + "\"" +
                    "               DisplayName=\"Query Type\"" +
                    "                 ID=\"" + QueryTypeColumnId + "\"" +
                    "                SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"float3\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"   Name=\"" + AlertListViewColumn.ReplaceSpaces() + "\"" +
                    "            StaticName=\"" + AlertListViewColumn.DeleteSpaces() + "\"" +
                    "           DisplayName=\"Alert List View\"" +
                    "             ID=\"" + AlertListViewColumnId + "\"" +
                    "            SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar19\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Sent Message Frequency is a Number column in float4, the last float slot this
                // method assigns.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Number\" Name=\"" + FrequencySentMessageColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + FrequencySentMessageColumn.DeleteSpaces() + "\"" +
                    "    DisplayName=\"Sent Message Frequency\"" +
                    "      ID=\"" + FrequencySentMessageColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"float4\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Schedule Send Date Field is Text stored in nvarchar26, although it is added
                // before the fields that take nvarchar20 to nvarchar25. The slot numbers here do
                // not follow the order in which fields are added.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + SendDateFieldColumn.ReplaceSpaces() + "\"" +
                    "        StaticName=\"" + SendDateFieldColumn.DeleteSpaces() + "\"" +
                    "           DisplayName=\"Schedule Send Date Field\"" +
                    "         ID=\"" + SendDateFieldColumnId + "\"" +
                    "        SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar26\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + TypeDayOffsetColumn.ReplaceSpaces() + "\"" +
                    "        StaticName=\"" + TypeDayOffsetColumn.DeleteSpaces() + "\"" +
                    "           DisplayName=\"Schedule Type Day Offset\"" +
                    "         ID=\"" + TypeDayOffsetColumnId + "\"" +
                    "        SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar20\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + ValueDayOffsetColumn.ReplaceSpaces() + "\"" +
                    "       StaticName=\"" + ValueDayOffsetColumn.DeleteSpaces() + "\"" +
                    "          DisplayName=\"Schedule Value Day Offset\"" +
                    "        ID=\"" + ValueDayOffsetColumnId + "\"" +
                    "       SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar21\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Boolean in bit2, because bit1 is already taken by the hidden WebPart Added
                // column.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Boolean\"    Name=\"" + SetTimeDayOffsetColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + SetTimeDayOffsetColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Schedule Set Time Day Offset\"" +
                    "      ID=\"" + SetTimeDayOffsetColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"bit2\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Despite IntField in its name, this column is Text (nvarchar22), so any number in
                // it is kept as a string.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + AlertListIntFieldColumn.ReplaceSpaces() + "\"" +
                    "    StaticName=\"" + AlertListIntFieldColumn.DeleteSpaces() + "\"" +
                    "       DisplayName=\"Alert List IntField\"" +
                    "     ID=\"" + AlertListIntFieldColumnId + "\"" +
                    "    SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar22\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Send Time is a DateTime column in datetime1, with no Format attribute set.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"DateTime\"   Name=\"" + SendTimeColumn.ReplaceSpaces() + "\"" +
                    "             StaticName=\"" + SendTimeColumn.DeleteSpaces() + "\"" +
                    "                DisplayName=\"Schedule Send Time\"" +
                    "              ID=\"" + SendTimeColumnId + "\"" +
                    "             SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"datetime1\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + WeekdaysColumn.ReplaceSpaces() + "\"" +
                    "             StaticName=\"" + WeekdaysColumn.DeleteSpaces() + "\"" +
                    "                DisplayName=\"Schedule Weekdays\"" +
                    "              ID=\"" + WeekdaysColumnId + "\"" +
                    "             SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar23\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + WeekdayColumn.ReplaceSpaces() + "\"" +
                    "              StaticName=\"" + WeekdayColumn.DeleteSpaces() + "\"" +
                    "                 DisplayName=\"Schedule Weekday\"" +
                    "               ID=\"" + WeekdayColumnId + "\"" +
                    "              SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar24\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // External Host Path is added before its Use flag, and both the field order and
                // the view keep the path first.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Text\"       Name=\"" + ExternalHostPathColumn.ReplaceSpaces() + "\"" +
                    "     StaticName=\"" + ExternalHostPathColumn.DeleteSpaces() + "\"" +
                    "        DisplayName=\"Schedule External Host Path\"" +
                    "      ID=\"" + ExternalHostPathColumnId + "\"" +
                    "     SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"nvarchar25\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // The Use flag for the external host path is a Boolean in bit3.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Boolean\"    Name=\"" + UseExternalHostPathColumn.ReplaceSpaces() + "\"" +
                    "  StaticName=\"" + UseExternalHostPathColumn.DeleteSpaces() + "\"" +
                    "     DisplayName=\"Schedule Use External Host Path\"" +
                    "   ID=\"" + UseExternalHostPathColumnId + "\"" +
                    "  SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"bit3\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Custom Query is a Note column (ntext16), the only multi-line column in the
                // schedule group.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"       Name=\"" + CustomQueryColumn.ReplaceSpaces() + "\"" +
                    "          StaticName=\"" + CustomQueryColumn.DeleteSpaces() + "\"" +
                    "             DisplayName=\"Schedule Custom Query\"" +
                    "           ID=\"" + CustomQueryColumnId + "\"" +
                    "          SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext16\"" +
                    "    RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");
                // The three sending-window fields are built from short literal XML with no
                // StaticName, SourceID, ColName, RowOrdinal, Version or ShowIn flags. They
                // therefore keep SharePoint's defaults for form visibility instead of the FALSE
                // settings used above, and their Name attributes are fixed literals that do not
                // pass through ReplaceSpaces or DeleteSpaces.
                newList.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"AlertStartLimitDateTimeZone\" DisplayName=\"Sending Start Time Zone\" ID=\"" + AlertStartLimitDateTimeZoneColumnId + "\" />");
                newList.Fields.AddFieldAsXml("<Field Type=\"DateTime\" Name=\"AlertStartLimitDate\" DisplayName=\"Sending Start\" ID=\"" + AlertStartLimitDateColumnId + "\" />");
                newList.Fields.AddFieldAsXml("<Field Type=\"DateTime\" Name=\"AlertEndLimitDate\" DisplayName=\"Sending End\" ID=\"" + AlertEndLimitDateColumnId + "\" />");


                // Last Run Date is a DateTime column in datetime2.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"DateTime\"   Name=\"" + LastRunDateColumn.ReplaceSpaces() + "\"" +
                    "              StaticName=\"" + LastRunDateColumn.DeleteSpaces() + "\"" +
                    "                 DisplayName=\"Last Run Date\"" +
                    "               ID=\"" + LastRunDateColumnId + "\"" +
                    "          SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"datetime2\"" +
                    " RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // Last Status is a Note column in ntext17 and the last field added. Like the
                // others, it cannot be entered through the new or edit form.
                newList.Fields.AddFieldAsXml(
                    "<Field Type=\"Note\"       Name=\"" + LastRunStatusColumn.ReplaceSpaces() + "\"" +
                    "            StaticName=\"" + LastRunStatusColumn.DeleteSpaces() + "\"" +
                    "               DisplayName=\"Last Status\"" +
                    "             ID=\"" + LastRunStatusColumnId + "\"" +
                    "        SourceID=\"http://schemas.microsoft.com/sharepoint/v3\"" +
                    "  ColName=\"ntext17\"" +
                    "    RowOrdinal=\"0\" Version=\"1\" " +
                    " Hidden=\"FALSE\"" +
                    " ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInListSettings=\"FALSE\" />");

                // The view's field list uses internal names: LinkTitle plus the DeleteSpaces form
                // of each column name. Each entry must equal the StaticName given above for the
                // view to resolve its column.
                res = "Creating View; ";
                StringCollection spColl = new StringCollection();
                // LinkTitle is the built-in Title field rendered as a link to the item, so each
                // row in the view opens its item.
                spColl.Add("LinkTitle");
                // The order of these Add calls sets the column order of the view. It mostly
                // follows the order the fields were added, with a few swaps, such as Type before
                // Id here.
                spColl.Add(CommunicationTypeColumn.DeleteSpaces());
                spColl.Add(CommunicationIdColumn.DeleteSpaces());
                spColl.Add(AlertStatusColumn.DeleteSpaces());
                spColl.Add(AlertListWebIDColumn.DeleteSpaces());
                spColl.Add(AlertListWebURLColumn.DeleteSpaces());
                spColl.Add(AlertListIdColumn.DeleteSpaces());
                spColl.Add(AlertListUrlColumn.DeleteSpaces());
                spColl.Add(AlertListTitleColumn.DeleteSpaces());
                spColl.Add(AlertEventColumn.DeleteSpaces());

                // All twelve recipient columns, in To, CC, then BCC order.
                spColl.Add(RecipientsUsersColumn.DeleteSpaces());
                spColl.Add(RecipientsGroupsColumn.DeleteSpaces());
                spColl.Add(RecipientsFieldColumn.DeleteSpaces());
                spColl.Add(RecipientsEMailsColumn.DeleteSpaces());
                spColl.Add(RecipientsCCUsersColumn.DeleteSpaces());
                spColl.Add(RecipientsCCGroupsColumn.DeleteSpaces());
                spColl.Add(RecipientsCCFieldColumn.DeleteSpaces());
                spColl.Add(RecipientsCCEMailsColumn.DeleteSpaces());
                spColl.Add(RecipientsBCCUsersColumn.DeleteSpaces());
                spColl.Add(RecipientsBCCGroupsColumn.DeleteSpaces());
                spColl.Add(RecipientsBCCFieldColumn.DeleteSpaces());
                spColl.Add(RecipientsBCCEMailsColumn.DeleteSpaces());

                spColl.Add(ContactListWebIdColumn.DeleteSpaces());
                spColl.Add(ContactListIdColumn.DeleteSpaces());
                spColl.Add(ContactListViewIdColumn.DeleteSpaces());
                spColl.Add(ContactListFieldIdColumn.DeleteSpaces());
                spColl.Add(SenderFromEMailColumn.DeleteSpaces());
                spColl.Add(SenderFromTitleColumn.DeleteSpaces());
                spColl.Add(ReplyToEMailColumn.DeleteSpaces());
                spColl.Add(ReplyToTitleColumn.DeleteSpaces());
                spColl.Add(MessageAlertSubjectColumn.DeleteSpaces());
                spColl.Add(MessageAlertHeaderColumn.DeleteSpaces());
                spColl.Add(MessageAlertBodyColumn.DeleteSpaces());
                spColl.Add(MessageAlertFooterColumn.DeleteSpaces());
                spColl.Add(QueryTypeColumn.DeleteSpaces());
                spColl.Add(AlertListViewColumn.DeleteSpaces());

                // Custom Query is listed first among the schedule columns here, although it was
                // the last schedule field added.
                spColl.Add(CustomQueryColumn.DeleteSpaces());
                spColl.Add(FrequencySentMessageColumn.DeleteSpaces());
                spColl.Add(SendDateFieldColumn.DeleteSpaces());
                spColl.Add(TypeDayOffsetColumn.DeleteSpaces());
                spColl.Add(ValueDayOffsetColumn.DeleteSpaces());
                spColl.Add(SetTimeDayOffsetColumn.DeleteSpaces());
                spColl.Add(AlertListIntFieldColumn.DeleteSpaces());
                spColl.Add(SendTimeColumn.DeleteSpaces());
                spColl.Add(WeekdaysColumn.DeleteSpaces());
                spColl.Add(WeekdayColumn.DeleteSpaces());
                spColl.Add(ExternalHostPathColumn.DeleteSpaces());
                spColl.Add(UseExternalHostPathColumn.DeleteSpaces());
                // Last Status comes before Last Run Date in the view, the reverse of their add
                // order.
                spColl.Add(LastRunStatusColumn.DeleteSpaces());
                spColl.Add(LastRunDateColumn.DeleteSpaces());

                // Adds a public (not personal) HTML view with an empty query, so no filter or
                // sort. It shows 100 items per page with paging on and becomes the list's default
                // view.
                newList.Views.Add(AlertConfigListViewName, spColl, String.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);
                // Saves the title, the hidden flag and the new default view before the receivers
                // are attached.
                newList.Update();

                res = "Creating EventReceivers ItemAdding; ";
                // Each registration binds an item event to ConfigListItemReceiver by its
                // assembly's full name and its type's full name. The type is reached through the
                // extern alias v1 because its namespace is the same as this file's; the alias
                // selects the referenced assembly's type. That assembly must be loadable under
                // this full name when the events fire.
                newList.EventReceivers.Add(SPEventReceiverType.ItemAdding,
                                                    typeof(ConfigListItemReceiver).Assembly.FullName,
                                                    typeof(ConfigListItemReceiver).FullName);
                // ItemAdded runs after a new item is saved, whereas the ItemAdding registration
                // above runs before the save and can cancel it.
                res = "Creating EventReceivers ItemAdded; ";
                newList.EventReceivers.Add(SPEventReceiverType.ItemAdded,
                                                    typeof(ConfigListItemReceiver).Assembly.FullName,
                                                    typeof(ConfigListItemReceiver).FullName);
                // ItemUpdating runs before an edit is committed; no after-update receiver is
                // registered here.
                res = "Creating EventReceivers ItemUpdating; ";
                newList.EventReceivers.Add(SPEventReceiverType.ItemUpdating,
                                                    typeof (ConfigListItemReceiver).Assembly.FullName,
                                                    typeof (ConfigListItemReceiver).FullName);
                // ItemDeleting runs before an item is removed; no after-delete receiver is
                // registered here.
                res = "Creating EventReceivers ItemDeleting; ";
                newList.EventReceivers.Add(SPEventReceiverType.ItemDeleting,
                                                    typeof(ConfigListItemReceiver).Assembly.FullName,
                                                    typeof(ConfigListItemReceiver).FullName);

                // Saves the list again after the receivers are attached, then saves the web.
                res = "Updating List; ";
                newList.Update();
                res = "Updating web; ";
                web.Update();
                web.AllowUnsafeUpdates = false;
                // An empty result is the only success value; "List exist" means nothing was
                // created.
                res = String.Empty;
            }
            catch (Exception ex)
            {
                // Appends to the current step label. For example, the result is "Creating View;
                // FunctionCreateConfigList: " followed by the message, a line break and the stack
                // trace. Anything created before the failure, such as the list and some of its
                // fields, is left in place.
                res += "FunctionCreateConfigList: " + ex.Message + "\r\n" + ex.StackTrace;
                // The exception is also written to the trace provider and then swallowed, so the
                // method still returns normally.
                PriradorTraceProvider.WriteException(ex);
            }
            return res;
        }

        /// <summary>
        /// Delete Custom List Prirador Alert Subscription
        /// </summary>
        public static void DeleteConfigList(SPWeb web)
        {
            // Deletion also goes through IsConfigListExists, so when the list is absent the method
            // does nothing and raises no exception for that case.
            Guid listguid;
            if (RecHelper.IsConfigListExists(web, out listguid))
            {
                // Unsafe updates are turned on only around the delete and the web update.
                web.AllowUnsafeUpdates = true;
                // Fetches the list by the id the existence check returned, not by its title.
                var list = web.Lists.GetList(listguid, false);
                // Removes the list and everything in it; nothing here copies its items first.
                list.Delete();
                web.Update();
                web.AllowUnsafeUpdates = false;
            }
        }

        /// <summary>
        /// Get Custom List Prirador Alert Subscription
        /// </summary>
        public static SPList GetList(SPWeb web)
        {
            // Returns null when the existence check fails, so callers must handle a missing list;
            // otherwise it fetches the list by the id the check returned.
            Guid listguid;
            return RecHelper.IsConfigListExists(web, out listguid) ? web.Lists.GetList(listguid, false) : null;
        }
    }
}
