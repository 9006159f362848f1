/*
 * Creates, repairs and reads the hidden SharePoint lists that hold the Active Directory attribute
 * configuration, the field-format patterns and the connection settings on a site's web. Each
 * GetOrCreate method looks a list up by title; when that lookup throws, it creates the list with
 * elevated privileges, adds its columns, seeds its rows and hides it. The config and settings
 * lists are also deleted and rebuilt when they are found empty. After the config list is obtained,
 * two Ensure methods add any columns an older list lacks and backfill default values. The settings
 * list keeps one key/value row whose value is a DefaultLoginInfo serialized to JSON with
 * JavaScriptSerializer; LoadDefaultLoginInfo reads it back and SaveDefaultLoginInfo overwrites or
 * creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.ADConfigFeature
{
    /// <summary>
    /// Holds only static helpers that find lists by title on a given SPWeb. The titles in
    /// ADConfigResources and the literal field-types title must stay unchanged, or existing lists
    /// will no longer be found and new ones will be created beside them.
    /// </summary>
    internal class ActiveDirectoryConfigSetup
    {
        /// <summary>
        /// Get config list from web
        /// </summary>
        /// <param name="web">Top site web</param>
        /// <returns>List or null</returns>
        internal static SPList GetOrCreateConfigList(SPWeb web)
        {
            // Enabled before the lookup because both the empty-list branch (delete) and the
            // creation branch write to the web. This method never switches it back off.
            web.AllowUnsafeUpdates = true;

            // Assigned either in the try or inside the elevated delegate in the catch, so this one
            // captured variable carries the list on to the Ensure calls and the return.
            SPList result = null;

            // get list from root web
            try
            {
                // When no list has this title, the title indexer throws, and control moves to the
                // catch, which creates the list.
                result = web.Lists[ADConfigResources.ConfigListName];

                // All items in list has been deleted
                if (result != null && result.ItemCount == 0)
                {
                    // A found list with zero rows counts as unusable. It is deleted here, so the
                    // creation path below can add a list with the same title and the full set of
                    // seeded rows.
                    result.Delete();

                    // The exception type has no meaning of its own. Throwing it only moves control
                    // into the catch, so rebuilding an empty list and first-time creation share
                    // one path.
                    throw new ArgumentNullException();
                }
            }
            catch
            {
                // Any exception raised in the try, not only a missing list, leads here and starts
                // creation of a list with this title.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    // The GenericList template gives the new list its built-in Title column. That
                    // column is renamed below instead of adding a separate display-name column.
                    web.Lists.Add(ADConfigResources.ConfigListName,
                                                "Prirador Active Directory Config List",
                                                SPListTemplateType.GenericList);

                    web.AllowUnsafeUpdates = true;
                    // The list is read again by title because Lists.Add returns the new list's id,
                    // and the property changes and field work below need the SPList object.
                    result = web.Lists[ADConfigResources.ConfigListName];
                    result.Title = ADConfigResources.ConfigListName;
                    // Title and ContentTypesEnabled are only saved by the result.Update call after
                    // all columns are added.
                    result.ContentTypesEnabled = true;

                    // rename Title field to "DisplayName"
                    SPField field = result.Fields.GetFieldByInternalName("Title");
                    // The rename happens only when needed. Every seeded row below writes its label
                    // through it["DisplayName"], so those writes depend on this rename having
                    // taken place.
                    if (field.Title != "DisplayName")
                    {
                        field.Title = "DisplayName";
                        field.Update();
                    }

                    // Create the field from the type and add it 
                    SPField newField = result.Fields.CreateNewField(SPFieldType.Text.ToString(), "PropertyName");
                    // The column object is built first but added only when the list has no column
                    // with that name. Each block below follows the same pattern and marks its
                    // column required before adding it.
                    if (!result.Fields.ContainsField("PropertyName"))
                    {
                        newField.Required = true;
                        result.Fields.Add(newField);
                    }

                    // Create the field from the type and add it 
                    SPFieldChoice tabNameField = result.Fields.CreateNewField(SPFieldType.Choice.ToString(), "TabName") as SPFieldChoice;
                    // TabName is added as a bare choice column. Its four allowed values are set
                    // only after the list update further down, on the column read back from the
                    // list.
                    if (!result.Fields.ContainsField("TabName"))
                    {
                        tabNameField.Required = true;
                        result.Fields.Add(tabNameField);
                    }

                    // Create the field from the type and add it 
                    SPFieldNumber sortOrderField = result.Fields.CreateNewField(SPFieldType.Number.ToString(), "SortOrder") as SPFieldNumber;
                    // SortOrder is numeric. Rows are not inserted in display order, so readers
                    // have to order attributes within a tab by this value, not by item order.
                    if (!result.Fields.ContainsField("SortOrder"))
                    {
                        sortOrderField.Required = true;
                        result.Fields.Add(sortOrderField);
                    }

                    // Create the field from the type and add it 
                    SPFieldText fieldSetUidField = result.Fields.CreateNewField(SPFieldType.Text.ToString(), "FieldSetUid") as SPFieldText;
                    // FieldSetUid is required, yet every seeded row stores an empty string in it.
                    if (!result.Fields.ContainsField("FieldSetUid"))
                    {
                        fieldSetUidField.Required = true;
                        result.Fields.Add(fieldSetUidField);
                    }

                    // AllowView, AllowEdit and AllowSearch are three required boolean flags. Every
                    // seeded row sets all three to true.
                    SPFieldBoolean allowViewField = result.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "AllowView") as SPFieldBoolean;
                    if (!result.Fields.ContainsField("AllowView"))
                    {
                        allowViewField.Required = true;
                        result.Fields.Add(allowViewField);
                    }

                    SPFieldBoolean allowEditField = result.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "AllowEdit") as SPFieldBoolean;
                    if (!result.Fields.ContainsField("AllowEdit"))
                    {
                        allowEditField.Required = true;
                        result.Fields.Add(allowEditField);
                    }

                    SPFieldBoolean allowSearchField = result.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "AllowSearch") as SPFieldBoolean;
                    if (!result.Fields.ContainsField("AllowSearch"))
                    {
                        allowSearchField.Required = true;
                        result.Fields.Add(allowSearchField);
                    }

                    // Saves the title and content-type setting made above before the TabName
                    // choices are edited.
                    result.Update();

                    // TabName is fetched again from the list's field collection by name and
                    // changed there. If the stored column does not cast to SPFieldChoice, the cast
                    // gives null and no choices are set.
                    tabNameField = result.Fields["TabName"] as SPFieldChoice;
                    if (tabNameField != null)
                    {
                        tabNameField.Choices.Add(ADConfigResources.ChoiceGeneral);
                        tabNameField.Choices.Add(ADConfigResources.ChoiceAboutMe);
                        tabNameField.Choices.Add(ADConfigResources.ChoiceContactInformation);
                        tabNameField.Choices.Add(ADConfigResources.ChoiceOrganization);

                        // Turning off fill-in and using a dropdown limits TabName to the four
                        // resource values, with General preselected for rows created without a
                        // tab.
                        tabNameField.FillInChoice = false;
                        tabNameField.EditFormat = SPChoiceFormatType.Dropdown;
                        tabNameField.DefaultValue = ADConfigResources.ChoiceGeneral;

                        // Persists the choices, dropdown format and default on the stored TabName
                        // column.
                        tabNameField.Update();
                    }

                    SPListItem it;

                    // Seeds 19 attribute rows: five on General, seven on Contact Information, two
                    // on About Me and five on Organization. Each row pairs a label from
                    // ADConfigResources with a directory attribute name in PropertyName.
                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.FirstName;
                    it["PropertyName"] = "givenName";
                    it["TabName"] = ADConfigResources.ChoiceGeneral;
                    it["SortOrder"] = 2;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.LastName;
                    it["PropertyName"] = "sn";
                    it["TabName"] = ADConfigResources.ChoiceGeneral;
                    it["SortOrder"] = 3;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Account;
                    it["PropertyName"] = "sAMAccountName";
                    it["TabName"] = ADConfigResources.ChoiceGeneral;
                    // Account is added third but has SortOrder 1. Ordered by SortOrder, General
                    // reads Account 1, first name 2, last name 3, then the rows with 4.
                    it["SortOrder"] = 1;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Initials;
                    it["PropertyName"] = "initials";
                    it["TabName"] = ADConfigResources.ChoiceGeneral;
                    it["SortOrder"] = 4;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.DisplayNameColumn;
                    it["PropertyName"] = "displayName";
                    it["TabName"] = ADConfigResources.ChoiceGeneral;
                    it["SortOrder"] = 4;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    // Tab 2
                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Email;
                    it["PropertyName"] = "mail";
                    // Contact Information rows are added in SortOrder sequence 1 through 7, from
                    // mail to streetAddress.
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 1;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Mobile;
                    it["PropertyName"] = "mobile";
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 2;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.HomePhone;
                    it["PropertyName"] = "homePhone";
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 3;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.WebPage;
                    it["PropertyName"] = "wWWHomePage";
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 4;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.PostalCode;
                    it["PropertyName"] = "postalCode";
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 5;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Location;
                    it["PropertyName"] = "l";
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 6;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Address;
                    it["PropertyName"] = "streetAddress";
                    it["TabName"] = ADConfigResources.ChoiceContactInformation;
                    it["SortOrder"] = 7;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();


                    // Tab 3
                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Description;
                    it["PropertyName"] = "description";
                    it["TabName"] = ADConfigResources.ChoiceAboutMe;
                    // Description is added before Title but has SortOrder 2, so Title (1) comes
                    // first on About Me.
                    it["SortOrder"] = 2;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Title;
                    it["PropertyName"] = "title";
                    it["TabName"] = ADConfigResources.ChoiceAboutMe;
                    it["SortOrder"] = 1;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();


                    // Tab 4
                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.PostOfficeBox;
                    it["PropertyName"] = "postOfficeBox";
                    it["TabName"] = ADConfigResources.ChoiceOrganization;
                    // Organization rows are added in the order 1, 3, 2, 4, 5. Sorted, they read
                    // PostOfficeBox, Company, Department, PhoneNumber, PhysicalDeliveryOfficeName.
                    it["SortOrder"] = 1;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Department;
                    it["PropertyName"] = "department";
                    it["TabName"] = ADConfigResources.ChoiceOrganization;
                    it["SortOrder"] = 3;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();


                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.Company;
                    it["PropertyName"] = "company";
                    it["TabName"] = ADConfigResources.ChoiceOrganization;
                    it["SortOrder"] = 2;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.PhoneNumber;
                    it["PropertyName"] = "telephoneNumber";
                    it["TabName"] = ADConfigResources.ChoiceOrganization;
                    it["SortOrder"] = 4;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    it = result.Items.Add();
                    it["DisplayName"] = ADConfigResources.PhysicalDeliveryOfficeName;
                    it["PropertyName"] = "physicalDeliveryOfficeName";
                    it["TabName"] = ADConfigResources.ChoiceOrganization;
                    it["SortOrder"] = 5;
                    it["FieldSetUid"] = "";
                    it["AllowView"] = true;
                    it["AllowEdit"] = true;
                    it["AllowSearch"] = true;
                    it.Update();

                    // When all columns created - make list hidden

                    result.Update();

                    // Hidden is set only after all columns and rows are written, and it is saved
                    // with its own Update.
                    result.Hidden = true;
                    result.Update();
                });
            }

            // add new required columns if config list was created long time ago and update was happened since then 
            EnsureFieldTypeColumns(result);
            // Like EnsureFieldTypeColumns just above, this runs both for a found list and for a
            // just-created one. On a newly created list its missing columns are added, and its
            // backfill writes into the 19 seeded rows as well.
            EnsureValidationColumns(result);

            return result;
        }

        /// <summary>
        /// Ensure that the config list has the field type columns
        /// </summary>
        /// <param name="list"></param>
        internal static void EnsureFieldTypeColumns(SPList list)
        {
            // The null check and all field changes run inside the elevated delegate. A null list
            // makes the method do nothing.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                if (list != null)
                {
                    // Records whether any of the six columns was added. It gates both the list
                    // update and the loop that rewrites default values on every row.
                    bool hasBeenChanges = false;

                    // Create new fields if they are needed
                    if (!list.Fields.ContainsField("AllowEmptyValues"))
                    {
                        // AllowEmptyValues, AllowMultipleValues and IsLookup are required
                        // booleans. FieldFormat, MaxValueLength and LookupValues are added without
                        // the required flag.
                        SPFieldBoolean allowEmptyValues = list.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "AllowEmptyValues") as SPFieldBoolean;
                        allowEmptyValues.Required = true;
                        list.Fields.Add(allowEmptyValues);
                        hasBeenChanges = true;
                    }
                    if (!list.Fields.ContainsField("AllowMultipleValues"))
                    {
                        SPFieldBoolean allowMultipleValues = list.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "AllowMultipleValues") as SPFieldBoolean;
                        allowMultipleValues.Required = true;
                        list.Fields.Add(allowMultipleValues);
                        hasBeenChanges = true;
                    }
                    if (!list.Fields.ContainsField("IsLookup"))
                    {
                        SPFieldBoolean isLookup = list.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "IsLookup") as SPFieldBoolean;
                        isLookup.Required = true;
                        list.Fields.Add(isLookup);
                        hasBeenChanges = true;
                    }

                    if (!list.Fields.ContainsField("FieldFormat"))
                    {
                        SPField fieldFormat = list.Fields.CreateNewField(SPFieldType.Text.ToString(), "FieldFormat");
                        list.Fields.Add(fieldFormat);
                        hasBeenChanges = true;
                    }

                    if (!list.Fields.ContainsField("MaxValueLength"))
                    {
                        SPFieldNumber maxValueLength = list.Fields.CreateNewField(SPFieldType.Number.ToString(), "MaxValueLength") as SPFieldNumber;
                        list.Fields.Add(maxValueLength);
                        hasBeenChanges = true;
                    }

                    if (!list.Fields.ContainsField("LookupValues"))
                    {
                        // LookupValues is a Note (multi-line text) column; FieldFormat is
                        // single-line text.
                        SPField lookupValues = list.Fields.CreateNewField(SPFieldType.Note.ToString(), "LookupValues");
                        list.Fields.Add(lookupValues);
                        hasBeenChanges = true;
                    }

                    // Save changes if any
                    if (hasBeenChanges)
                    {
                        // Saves the list once after all additions instead of once per column.
                        list.Update();
                    }

                    // Fill columns with default values
                    if (hasBeenChanges)
                    {
                        // The loop runs over every row whenever any one of the six columns was
                        // just added. For example, on a list missing only LookupValues, a row
                        // whose IsLookup was true is set back to false. MaxValueLength and
                        // LookupValues are left empty.
                        foreach (SPListItem spListItem in list.Items)
                        {
                            spListItem["IsLookup"] = false;
                            // After the backfill, each row allows empty values, is single-valued,
                            // is not a lookup and has an empty format.
                            spListItem["AllowEmptyValues"] = true;
                            spListItem["AllowMultipleValues"] = false;
                            spListItem["FieldFormat"] = "";
                            spListItem.Update();
                        }
                    }
                }
            }
            );
        }

        /// <summary>
        /// Adds FieldType and the optional validation columns MinIntValue, MaxIntValue, Persons and
        /// DateOnly to a config list that lacks them. A null list is ignored.
        /// </summary>
        internal static void EnsureValidationColumns(SPList list)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                if (list != null)
                {
                    // Only the FieldType branch sets this flag. The other four columns are added
                    // without setting it, so the Update and the "String" backfill run only when
                    // FieldType itself was missing.
                    bool hasBeenChanges = false;

                    // Create new fields if they are needed
                    if (!list.Fields.ContainsField("FieldType"))
                    {
                        SPField fieldType = list.Fields.CreateNewField(SPFieldType.Text.ToString(), "FieldType");
                        fieldType.Required = true;
                        list.Fields.Add(fieldType);
                        hasBeenChanges = true;
                    }
                    if (!list.Fields.ContainsField("MinIntValue"))
                    {
                        SPField minimalValue = list.Fields.CreateNewField(SPFieldType.Number.ToString(), "MinIntValue");
                        list.Fields.Add(minimalValue);
                    }
                    if (!list.Fields.ContainsField("MaxIntValue"))
                    {
                        SPField maximalValue = list.Fields.CreateNewField(SPFieldType.Number.ToString(), "MaxIntValue");
                        list.Fields.Add(maximalValue);
                    }
                    if (!list.Fields.ContainsField("Persons"))
                    {
                        // Persons is a Note column and DateOnly a Boolean column. Neither is
                        // required, and neither gets a backfilled value.
                        SPField persons = list.Fields.CreateNewField(SPFieldType.Note.ToString(), "Persons");
                        list.Fields.Add(persons);
                    }

                    if (!list.Fields.ContainsField("DateOnly"))
                    {
                        SPField dateOnly = list.Fields.CreateNewField(SPFieldType.Boolean.ToString(), "DateOnly");
                        list.Fields.Add(dateOnly);
                    }

                    // Save changes if any
                    if (hasBeenChanges)
                    {
                        list.Update();
                    }

                    // Fill columns with default values
                    if (hasBeenChanges)
                    {
                        foreach (SPListItem spListItem in list.Items)
                        {
                            // Every row, old or just seeded, gets FieldType "String" when the
                            // column is introduced. This gives the required column a value on rows
                            // that existed before it.
                            spListItem["FieldType"] = "String";
                            spListItem.Update();
                        }
                    }
                }
            }
            );
        }

        /// <summary>
        /// Get feild types list from web
        /// </summary>
        /// <param name="web">Top site web</param>
        /// <returns>List or null</returns>
        internal static SPList GetOrCreateFieldTypesList(SPWeb web)
        {
            // Enabled for the creation path below and left on when the method returns.
            web.AllowUnsafeUpdates = true;

            SPList result = null;

            // Unlike the config and settings lists, a list found here is returned as it is, even
            // when it has no rows. Only a failed lookup leads to creation.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // get list from root web
                try
                {
                    // The same literal title is used for lookup, creation and re-reading, so all
                    // three must match.
                    result = web.Lists["Prirador Active Directory Field Types"];
                }
                catch (Exception)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        web.Lists.Add("Prirador Active Directory Field Types",
                                                        "Prirador Active Directory Field Types List",
                                                        SPListTemplateType.GenericList);

                        result = web.Lists["Prirador Active Directory Field Types"];
                        result.Title = "Prirador Active Directory Field Types";

                        // rename Title field to "FieldFormatName"
                        SPField field = result.Fields.GetFieldByInternalName("Title");
                        if (field.Title != "Key")
                        {
                            field.Title = "FieldFormatName";
                            field.Update();
                        }

                        if (!result.Fields.ContainsField("FieldFormatComment"))
                        {
                            SPField fieldFormatComment = result.Fields.CreateNewField(SPFieldType.Text.ToString(), "FieldFormatComment");
                            result.Fields.Add(fieldFormatComment);
                        }

                        if (!result.Fields.ContainsField("FieldFormatRegEx"))
                        {
                            SPField fieldFormatRegEx = result.Fields.CreateNewField(SPFieldType.Text.ToString(), "FieldFormatRegEx");
                            result.Fields.Add(fieldFormatRegEx);
                        }

                        // Saves the title and the two new text columns before any rows are added.
                        result.Update();

                        SPListItem it = null;

                        // Seeds five named formats, each with a message in FieldFormatComment and
                        // a pattern in FieldFormatRegEx. C# escaping halves the backslashes, so
                        // "^\\d+$" is stored as ^\d+$: it matches "42" but not "-42", which the
                        // Integer pattern ^[-+]?\d+$ accepts.
                        it = result.Items.Add();
                        it["Title"] = "E-mail";
                        it["FieldFormatComment"] = "Please type a valid e-mail here.";
                        it["FieldFormatRegEx"] = "^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}$";
                        it.Update();

                        it = result.Items.Add();
                        it["Title"] = "Positive integer";
                        it["FieldFormatComment"] = "Please type a positive integer number here.";
                        it["FieldFormatRegEx"] = "^\\d+$";
                        it.Update();

                        it = result.Items.Add();
                        it["Title"] = "Integer";
                        it["FieldFormatComment"] = "Please type an integer number here.";
                        it["FieldFormatRegEx"] = "^[-+]?\\d+$";
                        it.Update();

                        it = result.Items.Add();
                        it["Title"] = "Floating point number";
                        it["FieldFormatComment"] = "Please type a floating poing number here.";
                        it["FieldFormatRegEx"] = "^[-+]?[0-9]*\\.?[0-9]+$";
                        it.Update();


                        it = result.Items.Add();
                        it["Title"] = "Web url";
                        it["FieldFormatComment"] = "Please type a valid web url here.";
                        it["FieldFormatRegEx"] = "^((https?|ftp)\\://((\\[?(\\d{1,3}\\.){3}\\d{1,3}\\]?)|(([-a-zA-Z0-9]+\\.)+[a-zA-Z]{2,4}))(\\:\\d+)?(/[-a-zA-Z0-9._?,'+&amp;%$#=~\\\\]+)*/?)$";
                        it.Update();

                        // When all columns created - make list hidden

                        result.Hidden = true;
                        result.Update();
                    });
                }
            });

            // Returns the list found or created inside the elevated delegate through the captured
            // variable.
            return result;
        }

        /// <summary>
        /// Get settigs list from web
        /// </summary>
        /// <param name="web">Top site web</param>
        /// <returns>List or null</returns>
        internal static SPList GetOrCreateSettingsList(SPWeb web)
        {
            web.AllowUnsafeUpdates = true;

            SPList result = null;

            // Both the lookup and the rebuild run elevated here, unlike GetOrCreateConfigList,
            // which only elevates its creation branch.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // get list from root web
                try
                {
                    result = web.Lists[ADConfigResources.SettingsListName];

                    // All items in list has been deleted
                    if (result == null || result.ItemCount == 0)
                    {
                        // An empty settings list is deleted and then rebuilt through the catch,
                        // which restores the default login row.
                        result.Delete();

                        throw new ArgumentNullException();
                    }
                }
                catch
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        web.Lists.Add(ADConfigResources.SettingsListName,
                                                    "Prirador Active Directory Settings List",
                                                    SPListTemplateType.GenericList);

                        // Read again by title because Lists.Add returns an id, not the list
                        // object.
                        result = web.Lists[ADConfigResources.SettingsListName];
                        result.Title = ADConfigResources.SettingsListName;

                        // rename Title field to "Key"
                        SPField field = result.Fields.GetFieldByInternalName("Title");
                        // The Title column is relabelled Key. Rows are written through
                        // SettingsKeyField and found again by querying the internal name Title.
                        if (field.Title != "Key")
                        {
                            field.Title = "Key";
                            field.Update();
                        }

                        // Create the field from the type and add it 
                        SPFieldText newField = result.Fields.CreateNewField(SPFieldType.Text.ToString(), "Value") as SPFieldText;
                        // Value is a required text column that holds the JSON-serialized settings
                        // object for its key.
                        if (!result.Fields.ContainsField("Value"))
                        {
                            newField.Required = true;
                            result.Fields.Add(newField);
                        }

                        // Saved together with the new Value column by the Update just after it.
                        result.ContentTypesEnabled = true;

                        result.Update();


                        SPListItem it;

                        // Seeds the single default row: the key is DefaultLoginInfoKey, and the
                        // value is a DefaultLoginInfo built from fixed domain, user and password
                        // strings and serialized to JSON. LoadDefaultLoginInfo therefore finds a
                        // row right after creation.
                        it = result.Items.Add();
                        it[ADConfigResources.SettingsKeyField] = ADConfigResources.DefaultLoginInfoKey;

                        DefaultLoginInfo loginInfo = new DefaultLoginInfo("mydomain.local", "admin", "adminpassword");
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        it[ADConfigResources.SettingsValueField] = js.Serialize(loginInfo);
                        it.Update();


                        // When all columns created - make list hidden

                        result.Hidden = true;
                        result.Update();
                    });
                }
            });

            // Switched back off at the end on every path. This is why SaveDefaultLoginInfo enables
            // it again after calling this method and before writing.
            web.AllowUnsafeUpdates = false;

            return result;
        }

        /// <summary>
        /// Get default access info in config list
        /// </summary>
        /// <returns>Loaded from web</returns>
        internal static DefaultLoginInfo LoadDefaultLoginInfo()
        {
            // Stays null when no list is returned or when no row carries the default login key.
            DefaultLoginInfo result = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // A new SPSite is opened by the current site's id inside the elevated delegate, so
                // it and its root web from OpenWeb() run with elevated rights. Both are disposed
                // by the using blocks.
                using (var site = new SPSite(SPContext.Current.Site.ID))
                using (var web = site.OpenWeb())
                {
                    // Reading can create or rebuild the settings list as a side effect, because
                    // GetOrCreateSettingsList recreates a missing or empty list.
                    var list = ActiveDirectoryConfigSetup.GetOrCreateSettingsList(web);

                    if (list != null)
                    {
                        // The CAML query matches rows whose Title, the internal name of the column
                        // relabelled Key, equals DefaultLoginInfoKey.
                        string queryText = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + ADConfigResources.DefaultLoginInfoKey + "</Value></Eq></Where>";
                        SPQuery query = new SPQuery();
                        query.Query = queryText;

                        var items = list.GetItems(query);

                        if (items != null && items.Count > 0)
                        {
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            // Only the first matching row is used. Its Value text is deserialized
                            // back into DefaultLoginInfo, reversing the Serialize calls in this
                            // class.
                            result = js.Deserialize<DefaultLoginInfo>(items[0]["Value"].ToString());
                        }
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Set default access info in config list
        /// </summary>
        internal static bool SaveDefaultLoginInfo(DefaultLoginInfo loginInfo)
        {
            // Works on the current context's root web. The writes below are not wrapped in
            // RunWithElevatedPrivileges; only the lookup or rebuild inside GetOrCreateSettingsList
            // is elevated.
            SPWeb theWeb = SPContext.Current.Site.RootWeb;
            SPList list = GetOrCreateSettingsList(theWeb);

            // Must come after GetOrCreateSettingsList, which switches AllowUnsafeUpdates off
            // before returning.
            theWeb.AllowUnsafeUpdates = true;

            if (list != null)
            {
                string queryText = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + ADConfigResources.DefaultLoginInfoKey + "</Value></Eq></Where>";
                SPQuery query = new SPQuery();
                query.Query = queryText;

                // Uses the same Title query as LoadDefaultLoginInfo, so the row written here is
                // the one that method reads.
                var items = list.GetItems(query);

                SPListItem item = null;

                // Works as an upsert: the first matching row is overwritten; otherwise a new row
                // is added with the key set.
                if (items != null && items.Count > 0)
                {
                    item = items[0];
                }
                else
                {
                    // No items has been found
                    item = list.Items.Add();
                    item[ADConfigResources.SettingsKeyField] = ADConfigResources.DefaultLoginInfoKey;
                }
                
                if (item != null)
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // The whole loginInfo object is stored as one JSON string in the Value column
                    // and replaces any earlier value.
                    item[ADConfigResources.SettingsValueField] = js.Serialize(loginInfo);
                    item.Update();

                    // Both branches above assign item, so true is returned whenever the settings
                    // list was obtained.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // False is returned when GetOrCreateSettingsList yields no list.
                return false;
            }
        }
    }
}
