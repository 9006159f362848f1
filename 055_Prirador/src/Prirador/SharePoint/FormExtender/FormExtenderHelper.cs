/*
 * Stores and reads the form extender's configuration in hidden generic lists inside the site
 * collection's top-level web, creating each list and its columns the first time it is asked for.
 * The lists are a field settings list with one item per list and field pair, a tabs list, a tabs
 * settings list with one item per list, and a validators list seeded with default regex
 * validators. Settings items point to tabs by tab item ID (stored as text in VTabName) and to
 * validators by item ID (VValidatorId), and those IDs are resolved back to names when tables are
 * built for binding. Most methods come in two forms: one runs elevated and opens its own site from
 * SPContext or from a site GUID, and one works on an SPWeb the caller passes in.
 * CleanupOnFeatureDeactivating walks the stored settings and removes FormExtenderWebPart instances
 * from the display, new and edit forms of every configured list.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Data;
using Microsoft.SharePoint.Administration;
using System.Security;
using System.Security.Principal;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;


namespace Prirador.SharePoint.FormExtender
{
	/// <summary>
	/// Holds no state of its own; everything lives in SharePoint lists. Methods without an SPWeb or
	/// GUID parameter read SPContext.Current, so they only work inside a request that has a
	/// SharePoint context.
	/// </summary>
	static class FormExtenderHelper
	{

		/// <summary>
		/// Title of the hidden list holding per-field settings; lookups match it by title, so
		/// renaming the list in the UI makes the next call create a fresh empty one.
		/// </summary>
		const string SettingsListName = "PriradorFormExtenderSettings";
		/// <summary>
		/// Title of the hidden list holding tabs; a tab is identified everywhere else by its item
		/// ID in this list.
		/// </summary>
		const string TabsListName = "PriradorFormExtenderTabs";
		/// <summary>
		/// Title of the hidden list holding per-list tab display settings; its items are found by
		/// matching the Title column.
		/// </summary>
		const string TabsSettingsListName = "PriradorFormExtenderTabsSettings";
		/// <summary>
		/// Title of the hidden list holding named regex validators; other lists refer to them only
		/// by item ID.
		/// </summary>
		const string ValidatorsListName = "PriradorFormExtenderValidators";
		const string ValidatorNameColumn = "VValidatorName";
		const string ValidatorRegexColumn = "VValidatorRegex";
		const string ValidatorMessageColumn = "VValidatorMessage";
		/// <summary>
		/// Integer column of the settings list holding a validators list item ID; null means no
		/// validator, and 0 is the ID of the synthetic "None" row.
		/// </summary>
		const string ValidatorIdColumn = "VValidatorId";
		/// <summary>
		/// Text column holding a list identifier in the settings and tabs lists; queries compare it
		/// with CAML Eq as Text, so the stored string and the one searched for must match character
		/// for character.
		/// </summary>
		const string ListIdColumn = "VListId";
		/// <summary>
		/// Text column of the settings list holding a field identifier; together with ListIdColumn
		/// it identifies one settings item.
		/// </summary>
		const string FieldIdColumn = "VFieldId";
		/// <summary>
		/// Display name given to the built-in Title column of the settings list; the internal name
		/// stays "Title", which is what items are written through.
		/// </summary>
		const string FieldNameColumn = "VFieldName";
		const string FieldTypeColumn = "VFieldType";
		/// <summary>
		/// Despite its name, this settings column holds a tab's item ID as text: LoadTabFieldTable
		/// queries it with tabId.ToString() and LoadFieldTabTable parses it back with int.Parse.
		/// </summary>
		const string TabNameColumn = "VTabName";
		/// <summary>
		/// Integer settings column for a field's row position inside its tab, written only by the
		/// Large and ByGuid save and update methods.
		/// </summary>
		const string RowIndexInTabColumn = "VRowIndexInTab";
		const string FieldLabelColumnWidthColumn = "VFieldLabelColumnWidth";
		const string FieldValueColumnWidthColumn = "VFieldValueColumnWidth";
		/// <summary>
		/// Integer column in the tabs list; LoadTabTable sorts tabs by it.
		/// </summary>
		const string TabOrderColumn = "VTabOrder";
		/// <summary>
		/// Integer settings column used to order fields in a tab, both by the DataView sort in
		/// LoadTabFieldTable and by the CAML OrderBy in LoadFieldTabTable.
		/// </summary>
		const string FieldOrderInTabColumn = "VFieldOrderInTab";
		const string TooltipColumn = "VTooltip";
		/// <summary>
		/// The form flag columns below are Boolean columns created as required when the settings
		/// list is first built.
		/// </summary>
		const string ReplaceDatePickerColumn = "VReplaceDatePicker";
		const string ShowOnlyAllowedItemsColumn = "VShowOnlyAllowedItems";
		const string ViewFormColumn = "VViewForm";
		const string NewFormColumn = "VNewForm";
		const string EditFormColumn = "VEditForm";
		const string UseAutocompleteColumn = "VUseAutocomplete";
		const string UseAutosuggestionColumn = "VUseAutosuggestion";
		/// <summary>
		/// Besides naming the autocomplete source web, CleanupOnFeatureDeactivating uses this value
		/// as the web in which to look for the configured list when it is non-empty.
		/// </summary>
		const string AutocompleteListWebUrlColumn = "VAutocompleteListWebUrl";
		const string AutocompleteListIdColumn = "VAutocompleteListId";
		const string AutocompleteFieldNameColumn = "VAutocompleteFieldName";
		const string TabThemeColumn = "VTabTheme";
		const string TabAsBlockColumn = "VTabAsBlock";
		const string HideEmptyTabsColumn = "VHideEmptyTabs";
		/// <summary>
		/// The allowed users and groups columns are Note fields holding whatever string the caller
		/// passes; nothing in this class parses them.
		/// </summary>
		const string ViewAllowedUsersColumn = "VViewAllowedUsers";
		const string ViewAllowedGroupsColumn = "VViewAllowedGroups";
		const string NewAllowedUsersColumn = "VNewAllowedUsers";
		const string NewAllowedGroupsColumn = "VNewAllowedGroups";
		const string EditAllowedUsersColumn = "VEditAllowedUsers";
		const string EditAllowedGroupsColumn = "VEditAllowedGroups";
		/// <summary>
		/// Per-tab counterparts of the allowed users and groups columns, added to the tabs list by
		/// ConfigureTabsList and EnsureTabFields.
		/// </summary>
		const string TabViewAllowedUsersColumn = "VTabViewAllowedUsers";
		const string TabViewAllowedGroupsColumn = "VTabViewAllowedGroups";
		const string TabNewAllowedUsersColumn = "VTabNewAllowedUsers";
		const string TabNewAllowedGroupsColumn = "VTabNewAllowedGroups";
		const string TabEditAllowedUsersColumn = "VTabEditAllowedUsers";
		const string TabEditAllowedGroupsColumn = "VTabEditAllowedGroups";
		/// <summary>
		/// Boolean columns in the tabs list saying on which form a tab is shown.
		/// </summary>
		const string TabShowOnViewFormColumn = "VTabShowOnViewForm";
		const string TabShowOnEditFormColumn = "VTabShowOnEditForm";
		const string TabShowOnNewFormColumn = "VTabShowOnNewForm";
		/// <summary>
		/// Note columns in the tabs settings list written by SaveSettingsAllowed and its ByGuid
		/// variant.
		/// </summary>
		const string SettingsAllowedUsersColumn = "VSettingsAllowedUsers";
		const string SettingsAllowedGroupsColumn = "VSettingsAllowedGroups";
		/// <summary>
		/// Boolean column in the tabs settings list written by SaveFieldsAlignment together with
		/// the two border color text columns.
		/// </summary>
		const string PlaceFieldTitleOverValueColumn = "VPFLOFV";
		const string TopBorderColorColumn = "VTopBorderColor";
		const string LeftBorderColorColumn = "VLeftBorderColor";
		/// <summary>
		/// Note columns holding CAML filter text for tabs and fields; IsItemInCamlView accepts such
		/// a filter string.
		/// </summary>
		const string TabViewCamlFilterColumn = "VTabViewCamlFilter";
		const string TabEditCamlFilterColumn = "VTabEditCamlFilter";
		const string FieldViewCamlFilterColumn = "VFieldViewCamlFilter";
		const string FieldEditCamlFilterColumn = "VFieldEditCamlFilter";
		/// <summary>
		/// Client script filter columns are written only by SaveFieldSettingsLarge and
		/// UpdateFieldSettingsLarge; SaveFieldSettingsByGuid leaves them empty.
		/// </summary>
		const string FieldEditClientJSFilterColumn = "VFieldEditClientJSFilter";
		const string FieldNewClientJSFilterColumn = "VFieldNewClientJSFilter";

		/// <summary>
		/// Returns the settings list of the current site collection's top-level web, creating it
		/// with its base columns if missing, then adds any later columns through
		/// ConfigureSettingsList.
		/// </summary>
		internal static SPList GetSettingsList()
		{
			SPList settingsList = null;
			// The delegate runs under the application pool identity, and settingsList is captured
			// by the closure so the list found or created inside is visible after it returns.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{

				// A new SPSite is built from the context site's ID because objects taken straight
				// from SPContext keep the calling user's rights even inside an elevated block.
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{

						// Writes during a GET request are refused unless AllowUnsafeUpdates is
						// set; the finally block below turns it off again even when creation
						// throws.
						web.AllowUnsafeUpdates = true; ;

						try
						{
							// The title indexer throws when no list has this title, so the catch
							// block is the path that creates the list.
							try
							{
								settingsList = web.Lists[SettingsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(SettingsListName, "Prirador Form Extender Settings", SPListTemplateType.GenericList);
								// Lists.Add returns only the new list's GUID, so the list object
								// is fetched again by title before it is configured.
								settingsList = web.Lists[SettingsListName];
								settingsList.Title = SettingsListName;
								// Only the display name of the built-in Title column changes; code
								// keeps addressing it as "Title".
								SPField titleField = settingsList.Fields.GetFieldByInternalName("Title");
								if (titleField.Title != FieldNameColumn)
								{
									titleField.Title = FieldNameColumn;
									titleField.Update();
								}
								// On a freshly created list these ContainsField checks pass, but
								// they keep the block from failing if the columns were already
								// added.
								if (!settingsList.Fields.ContainsField(FieldIdColumn))
								{
									settingsList.Fields.Add(FieldIdColumn, SPFieldType.Text, true);
								}
								if (!settingsList.Fields.ContainsField(ListIdColumn))
								{
									settingsList.Fields.Add(ListIdColumn, SPFieldType.Text, true);
								}
								// CreateNewField only builds an unsaved field object; it reaches
								// the list through Fields.Add, and when the column already exists
								// the object is just dropped.
								Microsoft.SharePoint.SPField tabNameField = settingsList.Fields.CreateNewField(SPFieldType.Text.ToString(), TabNameColumn);
								if (!settingsList.Fields.ContainsField(TabNameColumn))
								{
									tabNameField.Required = false;
									settingsList.Fields.Add(tabNameField);
								}
								if (!settingsList.Fields.ContainsField(TooltipColumn))
								{
									settingsList.Fields.Add(TooltipColumn, SPFieldType.Note, false);
								}
								// The Boolean form and date picker columns are created as
								// required, so saving a settings item through the UI needs a value
								// for each of them.
								SPFieldBoolean replaceDatePickerField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), ReplaceDatePickerColumn);
								if (!settingsList.Fields.ContainsField(ReplaceDatePickerColumn))
								{
									replaceDatePickerField.Required = true;
									settingsList.Fields.Add(replaceDatePickerField);
								}
								SPFieldBoolean viewFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), ViewFormColumn);
								if (!settingsList.Fields.ContainsField(ViewFormColumn))
								{
									viewFormField.Required = true;
									settingsList.Fields.Add(viewFormField);
								}
								SPFieldBoolean newFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), NewFormColumn);
								if (!settingsList.Fields.ContainsField(NewFormColumn))
								{
									newFormField.Required = true;
									settingsList.Fields.Add(newFormField);
								}
								SPFieldBoolean editFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), EditFormColumn);
								if (!settingsList.Fields.ContainsField(EditFormColumn))
								{
									editFormField.Required = true;
									settingsList.Fields.Add(editFormField);
								}
								SPFieldBoolean useAutocompleteField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), UseAutocompleteColumn);
								if (!settingsList.Fields.ContainsField(UseAutocompleteColumn))
								{
									useAutocompleteField.Required = true;
									settingsList.Fields.Add(useAutocompleteField);
								}
								SPFieldText autocompleteListWebUrlField = (SPFieldText)settingsList.Fields.CreateNewField(SPFieldType.Text.ToString(), AutocompleteListWebUrlColumn);
								if (!settingsList.Fields.ContainsField(AutocompleteListWebUrlColumn))
								{
									settingsList.Fields.Add(autocompleteListWebUrlField);
								}
								if (!settingsList.Fields.ContainsField(AutocompleteListIdColumn))
								{
									settingsList.Fields.Add(AutocompleteListIdColumn, SPFieldType.Text, false);
								}
								if (!settingsList.Fields.ContainsField(AutocompleteFieldNameColumn))
								{
									settingsList.Fields.Add(AutocompleteFieldNameColumn, SPFieldType.Text, false);
								}
								// Hidden keeps the list out of the site's navigation and list
								// views; the single Update commits the title and Hidden change.
								settingsList.Hidden = true;
								settingsList.Update();
							}
						}
						finally
						{
							// Runs whether the lookup succeeded or creation failed, so the web is
							// not left accepting unsafe updates.
							web.AllowUnsafeUpdates = false;
						}
					}
				}
			});

			// Runs for both an existing and a newly created list, which is how lists made before
			// later columns existed get those columns.
			ConfigureSettingsList(settingsList);
			return settingsList;
		}

		/// <summary>
		/// Same lookup and creation as GetSettingsList, but on the caller's web, without elevation
		/// and without disposing it; the caller's identity needs rights to create lists and fields
		/// when the list is missing.
		/// </summary>
		internal static SPList EnsureSettingsList(SPWeb web)
		{
			SPList settingsList = null;
			web.AllowUnsafeUpdates = true;
			try
			{
				try
				{
					settingsList = web.Lists[SettingsListName];
				}
				catch
				{
					//List does not exist
					web.Lists.Add(SettingsListName, "Prirador Form Extender Settings", SPListTemplateType.GenericList);
					settingsList = web.Lists[SettingsListName];
					settingsList.Title = SettingsListName;
					SPField titleField = settingsList.Fields.GetFieldByInternalName("Title");
					if (titleField.Title != FieldNameColumn)
					{
						titleField.Title = FieldNameColumn;
						titleField.Update();
					}
					if (!settingsList.Fields.ContainsField(FieldIdColumn))
					{
						settingsList.Fields.Add(FieldIdColumn, SPFieldType.Text, true);
					}
					if (!settingsList.Fields.ContainsField(ListIdColumn))
					{
						settingsList.Fields.Add(ListIdColumn, SPFieldType.Text, true);
					}
					SPField tabNameField = settingsList.Fields.CreateNewField(SPFieldType.Text.ToString(), TabNameColumn);
					if (!settingsList.Fields.ContainsField(TabNameColumn))
					{
						tabNameField.Required = false;
						settingsList.Fields.Add(tabNameField);
					}
					if (!settingsList.Fields.ContainsField(TooltipColumn))
					{
						settingsList.Fields.Add(TooltipColumn, SPFieldType.Note, false);
					}
					SPFieldBoolean replaceDatePickerField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), ReplaceDatePickerColumn);
					if (!settingsList.Fields.ContainsField(ReplaceDatePickerColumn))
					{
						replaceDatePickerField.Required = true;
						settingsList.Fields.Add(replaceDatePickerField);
					}
					SPFieldBoolean viewFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), ViewFormColumn);
					if (!settingsList.Fields.ContainsField(ViewFormColumn))
					{
						viewFormField.Required = true;
						settingsList.Fields.Add(viewFormField);
					}
					SPFieldBoolean newFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), NewFormColumn);
					if (!settingsList.Fields.ContainsField(NewFormColumn))
					{
						newFormField.Required = true;
						settingsList.Fields.Add(newFormField);
					}
					SPFieldBoolean editFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), EditFormColumn);
					if (!settingsList.Fields.ContainsField(EditFormColumn))
					{
						editFormField.Required = true;
						settingsList.Fields.Add(editFormField);
					}
					SPFieldBoolean useAutocompleteField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), UseAutocompleteColumn);
					if (!settingsList.Fields.ContainsField(UseAutocompleteColumn))
					{
						useAutocompleteField.Required = true;
						settingsList.Fields.Add(useAutocompleteField);
					}
					SPFieldText autocompleteListWebUrlField = (SPFieldText)settingsList.Fields.CreateNewField(SPFieldType.Text.ToString(), AutocompleteListWebUrlColumn);
					if (!settingsList.Fields.ContainsField(AutocompleteListWebUrlColumn))
					{
						settingsList.Fields.Add(autocompleteListWebUrlField);
					}
					if (!settingsList.Fields.ContainsField(AutocompleteListIdColumn))
					{
						settingsList.Fields.Add(AutocompleteListIdColumn, SPFieldType.Text, false);
					}
					if (!settingsList.Fields.ContainsField(AutocompleteFieldNameColumn))
					{
						settingsList.Fields.Add(AutocompleteFieldNameColumn, SPFieldType.Text, false);
					}
					settingsList.Hidden = true;
					settingsList.Update();
				}
			}
			finally
			{
				web.AllowUnsafeUpdates = false;
			}
			// The non-elevated counterpart of ConfigureSettingsList, run on the caller's web for
			// the same set of later columns.
			EnsureSettingsFields(web, settingsList);
			return settingsList;
		}

		/// <summary>
		/// Same as GetSettingsList for the site collection with the given GUID, so it does not
		/// depend on SPContext for choosing the site.
		/// </summary>
		internal static SPList GetSettingsListById(Guid siteGuid)
		{
			SPList settingsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				// OpenWeb without arguments on a site built from a GUID gives the top-level web,
				// where the settings list lives.
				using (SPSite site = new SPSite(siteGuid))
				{
					using (SPWeb web = site.OpenWeb())
					{
						web.AllowUnsafeUpdates = true; ;
						try
						{
							try
							{
								settingsList = web.Lists[SettingsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(SettingsListName, "Prirador Form Extender Settings", SPListTemplateType.GenericList);
								settingsList = web.Lists[SettingsListName];
								settingsList.Title = SettingsListName;
								SPField titleField = settingsList.Fields.GetFieldByInternalName("Title");
								if (titleField.Title != FieldNameColumn)
								{
									titleField.Title = FieldNameColumn;
									titleField.Update();
								}
								if (!settingsList.Fields.ContainsField(FieldIdColumn))
								{
									settingsList.Fields.Add(FieldIdColumn, SPFieldType.Text, true);
								}
								if (!settingsList.Fields.ContainsField(ListIdColumn))
								{
									settingsList.Fields.Add(ListIdColumn, SPFieldType.Text, true);
								}
								Microsoft.SharePoint.SPField tabNameField = settingsList.Fields.CreateNewField(SPFieldType.Text.ToString(), TabNameColumn);
								if (!settingsList.Fields.ContainsField(TabNameColumn))
								{
									tabNameField.Required = false;
									settingsList.Fields.Add(tabNameField);
								}
								if (!settingsList.Fields.ContainsField(TooltipColumn))
								{
									settingsList.Fields.Add(TooltipColumn, SPFieldType.Note, false);
								}
								SPFieldBoolean replaceDatePickerField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), ReplaceDatePickerColumn);
								if (!settingsList.Fields.ContainsField(ReplaceDatePickerColumn))
								{
									replaceDatePickerField.Required = true;
									settingsList.Fields.Add(replaceDatePickerField);
								}
								SPFieldBoolean viewFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), ViewFormColumn);
								if (!settingsList.Fields.ContainsField(ViewFormColumn))
								{
									viewFormField.Required = true;
									settingsList.Fields.Add(viewFormField);
								}
								SPFieldBoolean newFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), NewFormColumn);
								if (!settingsList.Fields.ContainsField(NewFormColumn))
								{
									newFormField.Required = true;
									settingsList.Fields.Add(newFormField);
								}
								SPFieldBoolean editFormField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), EditFormColumn);
								if (!settingsList.Fields.ContainsField(EditFormColumn))
								{
									editFormField.Required = true;
									settingsList.Fields.Add(editFormField);
								}
								SPFieldBoolean useAutocompleteField = (SPFieldBoolean)settingsList.Fields.CreateNewField(SPFieldType.Boolean.ToString(), UseAutocompleteColumn);
								if (!settingsList.Fields.ContainsField(UseAutocompleteColumn))
								{
									useAutocompleteField.Required = true;
									settingsList.Fields.Add(useAutocompleteField);
								}
								SPFieldText autocompleteListWebUrlField = (SPFieldText)settingsList.Fields.CreateNewField(SPFieldType.Text.ToString(), AutocompleteListWebUrlColumn);
								if (!settingsList.Fields.ContainsField(AutocompleteListWebUrlColumn))
								{
									settingsList.Fields.Add(autocompleteListWebUrlField);
								}
								if (!settingsList.Fields.ContainsField(AutocompleteListIdColumn))
								{
									settingsList.Fields.Add(AutocompleteListIdColumn, SPFieldType.Text, false);
								}
								if (!settingsList.Fields.ContainsField(AutocompleteFieldNameColumn))
								{
									settingsList.Fields.Add(AutocompleteFieldNameColumn, SPFieldType.Text, false);
								}
								settingsList.Hidden = true;
								settingsList.Update();
							}
						}
						finally
						{
							web.AllowUnsafeUpdates = false;
						}
					}
				}
			});
			ConfigureSettingsList(settingsList);
			return settingsList;
		}

		/// <summary>
		/// Adds each later settings column that is missing and makes the tab column optional; a
		/// null list is a no-op, and running it repeatedly adds nothing once all columns exist.
		/// </summary>
		internal static void ConfigureSettingsList(SPList list)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if (list != null)
				{
					// The flag is set on the web the list was loaded from, since that is the web
					// the field additions go through.
					list.ParentWeb.AllowUnsafeUpdates = true;
					if (!list.Fields.ContainsField(ViewAllowedUsersColumn)) list.Fields.Add(ViewAllowedUsersColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(ViewAllowedGroupsColumn)) list.Fields.Add(ViewAllowedGroupsColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(NewAllowedUsersColumn)) list.Fields.Add(NewAllowedUsersColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(NewAllowedGroupsColumn)) list.Fields.Add(NewAllowedGroupsColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(EditAllowedUsersColumn)) list.Fields.Add(EditAllowedUsersColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(EditAllowedGroupsColumn)) list.Fields.Add(EditAllowedGroupsColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(UseAutosuggestionColumn)) list.Fields.Add(UseAutosuggestionColumn, SPFieldType.Boolean, false);
					if (!list.Fields.ContainsField(ValidatorIdColumn)) list.Fields.Add(ValidatorIdColumn, SPFieldType.Integer, false);
					// Relaxes the required flag on the tab column so fields can be saved without
					// belonging to a tab.
					if (list.Fields.ContainsField(TabNameColumn))
					{
						SPFieldText tabNameField = (SPFieldText)list.Fields[TabNameColumn];
						tabNameField.Required = false;
					}
					if (!list.Fields.ContainsField(FieldOrderInTabColumn)) list.Fields.Add(FieldOrderInTabColumn, SPFieldType.Integer, false);
					if (!list.Fields.ContainsField(RowIndexInTabColumn)) list.Fields.Add(RowIndexInTabColumn, SPFieldType.Integer, false);
					if (!list.Fields.ContainsField(ShowOnlyAllowedItemsColumn)) list.Fields.Add(ShowOnlyAllowedItemsColumn, SPFieldType.Boolean, false);
					if (!list.Fields.ContainsField(FieldLabelColumnWidthColumn)) list.Fields.Add(FieldLabelColumnWidthColumn, SPFieldType.Integer, false);
					if (!list.Fields.ContainsField(FieldValueColumnWidthColumn)) list.Fields.Add(FieldValueColumnWidthColumn, SPFieldType.Integer, false);
					if (!list.Fields.ContainsField(FieldViewCamlFilterColumn)) list.Fields.Add(FieldViewCamlFilterColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(FieldEditCamlFilterColumn)) list.Fields.Add(FieldEditCamlFilterColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(FieldEditClientJSFilterColumn)) list.Fields.Add(FieldEditClientJSFilterColumn, SPFieldType.Note, false);
					if (!list.Fields.ContainsField(FieldNewClientJSFilterColumn)) list.Fields.Add(FieldNewClientJSFilterColumn, SPFieldType.Note, false);
					// One list Update is issued every time, even when no column was added.
					list.Update();
					list.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
		}

		/// <summary>
		/// Non-elevated copy of ConfigureSettingsList for the caller's web; both arguments must be
		/// non-null or nothing happens.
		/// </summary>
		internal static void EnsureSettingsFields(SPWeb web, SPList list)
		{
			if (web != null && list != null)
			{
				web.AllowUnsafeUpdates = true;
				if (!list.Fields.ContainsField(ViewAllowedUsersColumn)) list.Fields.Add(ViewAllowedUsersColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(ViewAllowedGroupsColumn)) list.Fields.Add(ViewAllowedGroupsColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(NewAllowedUsersColumn)) list.Fields.Add(NewAllowedUsersColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(NewAllowedGroupsColumn)) list.Fields.Add(NewAllowedGroupsColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(EditAllowedUsersColumn)) list.Fields.Add(EditAllowedUsersColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(EditAllowedGroupsColumn)) list.Fields.Add(EditAllowedGroupsColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(UseAutosuggestionColumn)) list.Fields.Add(UseAutosuggestionColumn, SPFieldType.Boolean, false);
				if (!list.Fields.ContainsField(ValidatorIdColumn)) list.Fields.Add(ValidatorIdColumn, SPFieldType.Integer, false);
				if (list.Fields.ContainsField(TabNameColumn))
				{
					SPFieldText tabNameField = (SPFieldText)list.Fields[TabNameColumn];
					tabNameField.Required = false;
				}
				if (!list.Fields.ContainsField(FieldOrderInTabColumn)) list.Fields.Add(FieldOrderInTabColumn, SPFieldType.Integer, false);
				if (!list.Fields.ContainsField(RowIndexInTabColumn)) list.Fields.Add(RowIndexInTabColumn, SPFieldType.Integer, false);
				if (!list.Fields.ContainsField(ShowOnlyAllowedItemsColumn)) list.Fields.Add(ShowOnlyAllowedItemsColumn, SPFieldType.Boolean, false);
				if (!list.Fields.ContainsField(FieldLabelColumnWidthColumn)) list.Fields.Add(FieldLabelColumnWidthColumn, SPFieldType.Integer, false);
				if (!list.Fields.ContainsField(FieldValueColumnWidthColumn)) list.Fields.Add(FieldValueColumnWidthColumn, SPFieldType.Integer, false);
				if (!list.Fields.ContainsField(FieldViewCamlFilterColumn)) list.Fields.Add(FieldViewCamlFilterColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(FieldEditCamlFilterColumn)) list.Fields.Add(FieldEditCamlFilterColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(FieldEditClientJSFilterColumn)) list.Fields.Add(FieldEditClientJSFilterColumn, SPFieldType.Note, false);
				if (!list.Fields.ContainsField(FieldNewClientJSFilterColumn)) list.Fields.Add(FieldNewClientJSFilterColumn, SPFieldType.Note, false);
				// Update is called whether or not a column was added, unlike EnsureTabFields,
				// which tracks changes.
				list.Update();
				web.AllowUnsafeUpdates = false;
			}
		}

		/// <summary>
		/// Returns the validators list of the current site collection's top-level web; on first
		/// creation it also seeds five default validators.
		/// </summary>
		internal static SPList GetValidatorsList()
		{
			SPList validatorsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						web.AllowUnsafeUpdates = true; ;
						try
						{
							try
							{
								// Only when this lookup throws is the list created and seeded, so
								// deleting a default validator later does not bring it back.
								validatorsList = web.Lists[ValidatorsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(ValidatorsListName, "PriradorFormExtenderValidators", SPListTemplateType.GenericList);
								// The returned GUID from Lists.Add is ignored and the list is
								// fetched again by title.
								validatorsList = web.Lists[ValidatorsListName];
								validatorsList.Title = ValidatorsListName;
								SPField titleField = validatorsList.Fields.GetFieldByInternalName("Title");
								// The built-in Title column is shown as the validator name; items
								// still write it through "Title".
								if (titleField.Title != ValidatorNameColumn)
								{
									titleField.Title = ValidatorNameColumn;
									titleField.Update();
								}
								// Regex and message are required Note columns, so a validator
								// saved through the UI must have both.
								if (!validatorsList.Fields.ContainsField(ValidatorRegexColumn))
								{
									validatorsList.Fields.Add(ValidatorRegexColumn, SPFieldType.Note, true);
								}
								if (!validatorsList.Fields.ContainsField(ValidatorMessageColumn))
								{
									validatorsList.Fields.Add(ValidatorMessageColumn, SPFieldType.Note, true);
								}
								// Each seeded validator is a separate item committed by its own
								// Update, in the order they appear here.
								SPListItem validator = validatorsList.Items.Add();
								validator["Title"] = "E-mail";
								validator[ValidatorMessageColumn] = "Please type a valid e-mail here.";
								validator[ValidatorRegexColumn] = "^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}$";
								validator.Update();
								validator = validatorsList.Items.Add();
								validator["Title"] = "Positive integer";
								validator[ValidatorMessageColumn] = "Please type a positive integer number here.";
								validator[ValidatorRegexColumn] = "^\\d+$";
								validator.Update();
								validator = validatorsList.Items.Add();
								validator["Title"] = "Integer";
								validator[ValidatorMessageColumn] = "Please type an integer number here.";
								validator[ValidatorRegexColumn] = "^[-+]?\\d+$";
								validator.Update();
								validator = validatorsList.Items.Add();
								validator["Title"] = "Floating point number";
								validator[ValidatorMessageColumn] = "Please type a floating poing number here.";
								validator[ValidatorRegexColumn] = "^[-+]?[0-9]*\\.?[0-9]+$";
								validator.Update();
								validator = validatorsList.Items.Add();
								validator["Title"] = "Web url";
								validator[ValidatorMessageColumn] = "Please type a valid web url here.";
								validator[ValidatorRegexColumn] = @"^((https?|ftp)\://((\[?(\d{1,3}\.){3}\d{1,3}\]?)|(([-a-zA-Z0-9]+\.)+[a-zA-Z]{2,4}))(\:\d+)?(/[-a-zA-Z0-9._?,'+&amp;%$#=~\\]+)*/?)$";
								validator.Update();
								// Hides the list and commits the title change in one Update.
								validatorsList.Hidden = true;
								validatorsList.Update();
							}
						}
						finally
						{
							web.AllowUnsafeUpdates = false;
						}
					}
				}
			});
			return validatorsList;
		}

		/// <summary>
		/// Caller-web, non-elevated version of GetValidatorsList with the same creation and
		/// seeding; unlike EnsureSettingsList there is no later column step.
		/// </summary>
		internal static SPList EnsureValidatorsList(SPWeb web)
		{
			SPList validatorsList = null;
			web.AllowUnsafeUpdates = true;
			try
			{
				try
				{
					validatorsList = web.Lists[ValidatorsListName];
				}
				catch
				{
					//List does not exist
					web.Lists.Add(ValidatorsListName, "PriradorFormExtenderValidators", SPListTemplateType.GenericList);
					validatorsList = web.Lists[ValidatorsListName];
					validatorsList.Title = ValidatorsListName;
					SPField titleField = validatorsList.Fields.GetFieldByInternalName("Title");
					if (titleField.Title != ValidatorNameColumn)
					{
						titleField.Title = ValidatorNameColumn;
						titleField.Update();
					}
					if (!validatorsList.Fields.ContainsField(ValidatorRegexColumn))
					{
						validatorsList.Fields.Add(ValidatorRegexColumn, SPFieldType.Note, true);
					}
					if (!validatorsList.Fields.ContainsField(ValidatorMessageColumn))
					{
						validatorsList.Fields.Add(ValidatorMessageColumn, SPFieldType.Note, true);
					}
					SPListItem validator = validatorsList.Items.Add();
					validator["Title"] = "E-mail";
					validator[ValidatorMessageColumn] = "Please type a valid e-mail here.";
					validator[ValidatorRegexColumn] = "^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}$";
					validator.Update();
					validator = validatorsList.Items.Add();
					validator["Title"] = "Positive integer";
					validator[ValidatorMessageColumn] = "Please type a positive integer number here.";
					validator[ValidatorRegexColumn] = "^\\d+$";
					validator.Update();
					validator = validatorsList.Items.Add();
					validator["Title"] = "Integer";
					validator[ValidatorMessageColumn] = "Please type an integer number here.";
					validator[ValidatorRegexColumn] = "^[-+]?\\d+$";
					validator.Update();
					validator = validatorsList.Items.Add();
					validator["Title"] = "Floating point number";
					validator[ValidatorMessageColumn] = "Please type a floating poing number here.";
					validator[ValidatorRegexColumn] = "^[-+]?[0-9]*\\.?[0-9]+$";
					validator.Update();
					validator = validatorsList.Items.Add();
					validator["Title"] = "Web url";
					validator[ValidatorMessageColumn] = "Please type a valid web url here.";
					validator[ValidatorRegexColumn] = @"^((https?|ftp)\://((\[?(\d{1,3}\.){3}\d{1,3}\]?)|(([-a-zA-Z0-9]+\.)+[a-zA-Z]{2,4}))(\:\d+)?(/[-a-zA-Z0-9._?,'+&amp;%$#=~\\]+)*/?)$";
					validator.Update();
					validatorsList.Hidden = true;
					validatorsList.Update();
				}
			}
			finally
			{
				web.AllowUnsafeUpdates = false;
			}
			return validatorsList;
		}

		/// <summary>
		/// Adds a validator by title and returns true only when a new item was written; "None" is
		/// refused because LoadValidatorTable adds a synthetic row with that title and ID 0.
		/// </summary>
		internal static bool AddValidator(string validatorName, string validatorMessage, string validatorRegex)
		{
			bool added = false;
			if (validatorName == "None")
			{
				return false;
			}
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				// GetValidatorsList elevates again internally; nesting elevated blocks is allowed
				// and just keeps the same identity.
				SPList validatorsList = FormExtenderHelper.GetValidatorsList();
				if (validatorsList != null)
				{
					validatorsList.ParentWeb.AllowUnsafeUpdates = true;
					// Escape turns XML special characters into entities so the title cannot break
					// the CAML; for example a title of A&B is sent as A&amp;B and still matches
					// the stored A&B.
					string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(validatorName) + @"</Value></Eq></Where>";
					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = validatorsList.GetItems(spQuery);
					// An existing item with the same title makes the method return false without
					// writing; return here leaves only the delegate.
					if (items != null && items.Count > 0)
					{
						added = false;
						validatorsList.ParentWeb.AllowUnsafeUpdates = false;
						return;
					}
					else
					{
						// The new item gets name, message and regex; the validator's ID is
						// assigned by SharePoint on Update.
						SPListItem validator = validatorsList.Items.Add();
						validator["Title"] = validatorName;
						validator[ValidatorMessageColumn] = validatorMessage;
						validator[ValidatorRegexColumn] = validatorRegex;
						validator.Update();
						validatorsList.ParentWeb.AllowUnsafeUpdates = false;
						added = true;
					}

				}
			});
			return added;
		}

		/// <summary>
		/// Deletes the validator with this item ID; settings items that still hold the ID keep it,
		/// and LoadFieldTabTable then shows an empty validator name for them because the lookup
		/// returns null.
		/// </summary>
		internal static bool DeleteValidator(int validatorId)
		{
			bool deleted = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList validatorsList = FormExtenderHelper.GetValidatorsList();
				if (validatorsList != null)
				{
					validatorsList.ParentWeb.AllowUnsafeUpdates = true;
					// The list Update after Delete is not required for the item removal itself.
					SPListItem validator = validatorsList.Items.GetItemById(validatorId);
					if (validator != null)
					{
						validator.Delete();
						// The list Update after Delete is not required for the item removal
						// itself.
						validatorsList.Update();
						deleted = true;
					}
					validatorsList.ParentWeb.AllowUnsafeUpdates = false;
				}

			});
			return deleted;
		}

		/// <summary>
		/// Overwrites title, message and regex of an existing validator; unlike AddValidator, it
		/// checks neither for the "None" title nor for another item with the same title.
		/// </summary>
		internal static bool UpdateValidator(int validatorId, string validatorName, string validatorMessage, string validatorRegex)
		{
			bool updated = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList validatorsList = FormExtenderHelper.GetValidatorsList();
				if (validatorsList != null)
				{
					validatorsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem validator = validatorsList.Items.GetItemById(validatorId);
					if (validator != null)
					{
						validator["Title"] = validatorName;
						validator[ValidatorMessageColumn] = validatorMessage;
						validator[ValidatorRegexColumn] = validatorRegex;
						validator.Update();
						updated = true;
					}
					validatorsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return updated;
		}

		/// <summary>
		/// Returns the first validator whose title equals the given name, or null when the name is
		/// null, empty or not found.
		/// </summary>
		internal static SPListItem FindValidatorByTitle(string validatorName)
		{
			SPListItem validatorItem = null;
			// Returns before any list is opened, so an empty name never triggers list creation.
			if (string.IsNullOrEmpty(validatorName))
			{
				return null;
			}
			
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList validatorsList = FormExtenderHelper.GetValidatorsList();
				if (validatorsList != null)
				{
					string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(validatorName) + @"</Value></Eq></Where>";
					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = validatorsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						// If several validators share a title, the first item the query returns
						// wins.
						validatorItem = items[0];
					}
				}
			});
			return validatorItem;
		}

		/// <summary>
		/// Returns the validator item with this ID or null; IDs of 0 and below are rejected up
		/// front, which covers the synthetic "None" row.
		/// </summary>
		internal static SPListItem GetValidatorById(int validatorId)
		{
			SPListItem validatorItem = null;
			if (validatorId <= 0)
			{
				return null;
			}
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList validatorsList = FormExtenderHelper.GetValidatorsList();
				if (validatorsList != null)
				{
					try
					{
						// GetItemById throws for an ID that does not exist, and the catch turns
						// that into a null result.
						validatorItem = validatorsList.GetItemById(validatorId);
					}
					catch
					{
						validatorItem = null;
					}
				}
			});
			return validatorItem;
		}

		/// <summary>
		/// Builds a Pair of the validator's message (First) and regex (Second) from the caller's
		/// web, or returns null for an ID of 0 or less, a missing item, or an empty column.
		/// </summary>
		internal static System.Web.UI.Pair GetValidatorPair(SPWeb web, int validatorId)
		{
			System.Web.UI.Pair pair = null;
			if (validatorId <= 0)
			{
				return null;
			}

			// The braces after this call only open a scope; the lookup runs on the caller's
			// identity.
			SPList validatorsList = FormExtenderHelper.EnsureValidatorsList(web);
			{
				if (validatorsList != null)
				{
					try
					{
						SPListItem validator = validatorsList.GetItemById(validatorId);
						if (validator != null)
						{
							// ToString on an empty column throws, which the catch below converts
							// into a null pair.
							pair = new System.Web.UI.Pair(validator[ValidatorMessageColumn].ToString(), validator[ValidatorRegexColumn].ToString());
						}
					}
					catch
					{
						pair = null;
					}
				}
			}
			return pair;
		}

		/// <summary>
		/// Builds a DataTable of all validators with blank-titled rows removed, optionally preceded
		/// by a "None" row with ID 0 for drop-down lists.
		/// </summary>
		internal static DataTable LoadValidatorTable(bool includeNone)
		{
			DataTable table = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList validatorsList = FormExtenderHelper.GetValidatorsList();
				if (validatorsList != null)
				{
					// GetDataTable returns null for a collection with no items, which is why the
					// else branch builds an empty table by hand.
					table = validatorsList.Items.GetDataTable();
					if (table != null)
					{
						// Walking backwards keeps RemoveAt from shifting rows not yet visited;
						// with three rows where rows 0 and 1 are blank, index 2 is kept, then 1
						// and 0 are removed.
						for (int rowIndex = table.Rows.Count - 1; rowIndex >= 0; rowIndex--)
						{
							if (table.Rows[rowIndex]["Title"].ToString().Trim().Length == 0)
							{
								table.Rows.RemoveAt(rowIndex);
								table.AcceptChanges();
							}
						}
					}
					else
					{
						// The empty table carries the same column names the loaded table uses, so
						// binding code finds ID, Title, message and regex either way.
						table = new System.Data.DataTable();
						table.Columns.Add("ID", typeof(int));
						table.Columns.Add("Title", typeof(string));
						table.Columns.Add(ValidatorMessageColumn, typeof(string));
						table.Columns.Add(ValidatorRegexColumn, typeof(string));
					}
					// The "None" row goes to index 0 with ID 0, matching the checks in
					// AddValidator and GetValidatorById that treat 0 and "None" as no validator.
					if (includeNone)
					{
						DataRow noneRow = table.NewRow();
						noneRow["ID"] = 0;
						noneRow["Title"] = "None";
						noneRow[ValidatorRegexColumn] = "";
						noneRow[ValidatorMessageColumn] = "";
						table.Rows.InsertAt(noneRow, 0);
						table.AcceptChanges();
					}
				}

			});
			return table;
		}

		/// <summary>
		/// Returns one row per settings item of the given list that has a validator, with the
		/// validator's title in VName; returns null when no such item exists.
		/// </summary>
		internal static DataTable LoadFieldValidatorTable(string listId)
		{
			DataTable table = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList(); ;
				if (settingsList != null)
				{
					// The column names here are written out instead of using the constants, but
					// they are the same values; IsNotNull keeps fields without a validator out.
					string query = @"<Where><And><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq><IsNotNull><FieldRef Name='VValidatorId' /></IsNotNull></And></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						table = new DataTable();
						table.Columns.Add(new DataColumn("ID", typeof(int)));
						table.Columns.Add(new DataColumn("VFieldId", typeof(string)));
						table.Columns.Add(new DataColumn("VValidatorId", typeof(int)));
						table.Columns.Add(new DataColumn("Title", typeof(string)));
						table.Columns.Add(new DataColumn("VName", typeof(string)));
						foreach (SPListItem item in items)
						{
							DataRow row = table.NewRow();
							row["ID"] = item.ID;
							row["Title"] = item["Title"].ToString();
							row["VFieldId"] = item["VFieldId"].ToString();
							row["VValidatorId"] = item["VValidatorId"];
							// TryParse leaves 0 when the stored value is not a number, and
							// GetValidatorById returns null for 0, so VName stays empty for such
							// rows.
							int validatorId = -1;
							int.TryParse(item["VValidatorId"].ToString(), out validatorId);
							// Each row triggers its own elevated lookup, which reopens the site
							// and the validators list, so the cost grows with the number of rows.
							SPListItem validator = FormExtenderHelper.GetValidatorById(validatorId);
							if(validator!=null)
							{
								row["VName"] = validator["Title"].ToString();
							}
							table.Rows.Add(row);
							table.AcceptChanges();
						}
					}
				}
			});
			return table;
		}

		/// <summary>
		/// Sets or clears the validator of the settings item with this ID; passing null clears the
		/// column.
		/// </summary>
		internal static void SetFieldValidatorId(int itemId, int? validatorId)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem item = settingsList.GetItemById(itemId);
					if (item != null)
					{
						// A null validatorId writes null into the Integer column, which is how a
						// field loses its validator.
						item[ValidatorIdColumn] = validatorId;
						item.Update();
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}

			});
		}

		/// <summary>
		/// Links a validator to a field: an existing settings item for the list and field gets the
		/// validator ID, otherwise a new item is created with default settings; returns true
		/// whenever the settings list exists.
		/// </summary>
		internal static bool AssignFieldValidator(string listId, string fieldId, string fieldName, int? validatorId)
		{
			bool assigned = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					// The settings item is identified by both list identifier and field
					// identifier, so the same field ID in two lists gives two items.
					string query = @"<Where><And><Eq><FieldRef Name=""" + ListIdColumn + @""" /><Value Type=""Text"">" + SecurityElement.Escape(listId) + @"</Value></Eq><Eq><FieldRef Name=""" + FieldIdColumn + @""" /><Value Type=""Text"">" + SecurityElement.Escape(fieldId) + @"</Value></Eq></And></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						// Only the first matching item is changed; the query does not order
						// results.
						SPListItem item = items[0];
						item[ValidatorIdColumn] = validatorId;
						item.Update();
						assigned = true;
					}
					else
					{
						// Creates the item with tab and tooltip empty, view, new and edit forms
						// on, every other flag off, all text columns empty, the given validator,
						// and null order, row index and widths.
						SaveFieldSettingsLarge(listId, fieldName, fieldId, "", "", false, true, true, true, false, false, "", "", "", "", "", "", "", "", "", validatorId, null, null, false, null, null, "", "", "", "");
						// The result of SaveFieldSettingsLarge is not checked, so true is returned
						// even if it found an item and wrote nothing.
						assigned = true;
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}

			});
			return assigned;
		}

		/// <summary>
		/// Tells whether the item is among the items of its own list that the CAML filter selects.
		/// </summary>
		internal static bool IsItemInCamlView(SPListItem item, string camlFilter)
		{
			bool found = false;
			// A missing filter means no restriction, so the item counts as visible; a null item
			// also returns true here.
			if (string.IsNullOrEmpty(camlFilter) || item == null)
			{
				return true;
			}
			if (item != null && !string.IsNullOrEmpty(camlFilter))
			{
				SPQuery spQuery = new SPQuery();
				// The filter text is passed through CamlQueryResolver.Resolve first, and whatever
				// it returns becomes the query.
				spQuery.Query = Prirador.SharePoint.AlertsReceivers.CamlQueryResolver.Resolve(camlFilter);
				// Runs under the caller's identity, so items the caller cannot read are not
				// returned and the result is then false.
				SPListItemCollection items = item.ParentList.GetItems(spQuery);
				// Linear scan over every matching item until the ID matches; for a filter that
				// selects many items this reads all of them in the worst case.
				foreach (SPListItem viewItem in items)
				{
					if (viewItem.ID == item.ID)
					{
						found = true;
						break;
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Returns the settings items assigned to the tab with this ID, ordered by their field
		/// order, or null when the tab has no fields.
		/// </summary>
		internal static DataTable LoadTabFieldTable(int tabId)
		{
			DataTable table = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					// The tab's numeric ID is compared as text; for tabId 7 the query matches
					// settings items whose VTabName is exactly "7".
					string query = @"<Where><Eq><FieldRef Name=""VTabName"" /><Value Type=""Text"">" + tabId.ToString() + @"</Value></Eq></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					// GetDataTable gives null when nothing matched, and that null is returned as
					// is.
					table = items.GetDataTable();
					if (table != null)
					{
						DataView view = table.DefaultView;
						// The DataView sort is applied by ToTable, which returns a sorted copy
						// that replaces the original table.
						view.Sort = FieldOrderInTabColumn;
						table = view.ToTable();
					}
				}

			});
			return table;
		}

		/// <summary>
		/// Returns the tabs list of the current site collection's top-level web, creating it with
		/// title, order and list identifier columns when missing, then adds the later columns.
		/// </summary>
		internal static SPList GetTabsList()
		{
			SPList tabsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{

				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{

						web.AllowUnsafeUpdates = true; ;

						try
						{
							try
							{
								tabsList = web.Lists[TabsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(TabsListName, TabsListName, SPListTemplateType.GenericList);
								tabsList = web.Lists[TabsListName];
								tabsList.Title = TabsListName;
								// In the tabs list the built-in Title column holds the tab's name
								// and is shown as VTabName.
								SPField titleField = tabsList.Fields.GetFieldByInternalName("Title");
								if (titleField.Title != TabNameColumn)
								{
									titleField.Title = TabNameColumn;
									titleField.Update();
								}
								// Order and list identifier are created as required columns.
								if (!tabsList.Fields.ContainsField(TabOrderColumn))
								{
									tabsList.Fields.Add(TabOrderColumn, SPFieldType.Integer, true);
								}
								if (!tabsList.Fields.ContainsField(ListIdColumn))
								{
									tabsList.Fields.Add(ListIdColumn, SPFieldType.Text, true);
								}

								tabsList.Hidden = true;
								tabsList.Update();
							}
						}
						finally
						{
							web.AllowUnsafeUpdates = true;
						}
					}
				}
			});
			// Adds the per-form visibility, permission and filter columns to lists created before
			// they existed.
			ConfigureTabsList(tabsList);
			return tabsList;
		}

		/// <summary>
		/// Same as GetTabsList for the site collection with the given GUID, so it does not depend
		/// on SPContext to pick the site.
		/// </summary>
		internal static SPList GetTabsListById(Guid siteGuid)
		{
			SPList tabsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(siteGuid))
				{
					using (SPWeb web = site.OpenWeb())
					{

						web.AllowUnsafeUpdates = true; ;

						try
						{
							try
							{
								tabsList = web.Lists[TabsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(TabsListName, TabsListName, SPListTemplateType.GenericList);
								tabsList = web.Lists[TabsListName];
								tabsList.Title = TabsListName;
								SPField titleField = tabsList.Fields.GetFieldByInternalName("Title");
								if (titleField.Title != TabNameColumn)
								{
									titleField.Title = TabNameColumn;
									titleField.Update();
								}
								if (!tabsList.Fields.ContainsField(TabOrderColumn))
								{
									tabsList.Fields.Add(TabOrderColumn, SPFieldType.Integer, true);
								}
								if (!tabsList.Fields.ContainsField(ListIdColumn))
								{
									tabsList.Fields.Add(ListIdColumn, SPFieldType.Text, true);
								}

								tabsList.Hidden = true;
								tabsList.Update();
							}
						}
						finally
						{
							web.AllowUnsafeUpdates = true;
						}
					}
				}
			});
			ConfigureTabsList(tabsList);
			return tabsList;
		}

		/// <summary>
		/// Caller-web, non-elevated version of GetTabsList; the later tab columns are added through
		/// EnsureTabFields.
		/// </summary>
		internal static SPList EnsureTabsList(SPWeb web)
		{
			SPList tabsList = null;
			web.AllowUnsafeUpdates = true;
			try
			{
				try
				{
					tabsList = web.Lists[TabsListName];
				}
				catch
				{
					//List does not exist
					web.Lists.Add(TabsListName, TabsListName, SPListTemplateType.GenericList);
					tabsList = web.Lists[TabsListName];
					tabsList.Title = TabsListName;
					SPField titleField = tabsList.Fields.GetFieldByInternalName("Title");
					if (titleField.Title != TabNameColumn)
					{
						titleField.Title = TabNameColumn;
						titleField.Update();
					}
					if (!tabsList.Fields.ContainsField(TabOrderColumn))
					{
						tabsList.Fields.Add(TabOrderColumn, SPFieldType.Integer, true);
					}
					if (!tabsList.Fields.ContainsField(ListIdColumn))
					{
						tabsList.Fields.Add(ListIdColumn, SPFieldType.Text, true);
					}

					tabsList.Hidden = true;
					tabsList.Update();
				}
			}
			finally
			{
				web.AllowUnsafeUpdates = true;
			}
			// Runs for both existing and new lists, so older tabs lists gain the later columns.
			EnsureTabFields(web, tabsList);
			return tabsList;
		}

		/// <summary>
		/// Elevated schema step adding each missing tab visibility, permission and filter column; a
		/// null list is a no-op.
		/// </summary>
		internal static void ConfigureTabsList(SPList tabsList)
		{

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					if (!tabsList.Fields.ContainsField(TabShowOnViewFormColumn)) tabsList.Fields.Add(TabShowOnViewFormColumn, SPFieldType.Boolean, false);
					if (!tabsList.Fields.ContainsField(TabShowOnEditFormColumn)) tabsList.Fields.Add(TabShowOnEditFormColumn, SPFieldType.Boolean, false);
					if (!tabsList.Fields.ContainsField(TabShowOnNewFormColumn)) tabsList.Fields.Add(TabShowOnNewFormColumn, SPFieldType.Boolean, false);
					if (!tabsList.Fields.ContainsField(TabViewAllowedGroupsColumn)) tabsList.Fields.Add(TabViewAllowedGroupsColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabViewAllowedUsersColumn)) tabsList.Fields.Add(TabViewAllowedUsersColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabEditAllowedGroupsColumn)) tabsList.Fields.Add(TabEditAllowedGroupsColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabEditAllowedUsersColumn)) tabsList.Fields.Add(TabEditAllowedUsersColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabNewAllowedGroupsColumn)) tabsList.Fields.Add(TabNewAllowedGroupsColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabNewAllowedUsersColumn)) tabsList.Fields.Add(TabNewAllowedUsersColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabViewCamlFilterColumn)) tabsList.Fields.Add(TabViewCamlFilterColumn, SPFieldType.Note, false);
					if (!tabsList.Fields.ContainsField(TabEditCamlFilterColumn)) tabsList.Fields.Add(TabEditCamlFilterColumn, SPFieldType.Note, false);
					tabsList.Update();
					tabsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
		}

		/// <summary>
		/// Non-elevated copy of ConfigureTabsList on the caller's web, requiring both arguments to
		/// be non-null.
		/// </summary>
		internal static void EnsureTabFields(SPWeb web, SPList tabsList)
		{
			if (web != null && tabsList != null)
			{
				web.AllowUnsafeUpdates = true;

				// Tracks whether any column was added so that a complete schema causes no list
				// Update.
				bool changed = false;
				if (!tabsList.Fields.ContainsField(TabShowOnViewFormColumn)) { tabsList.Fields.Add(TabShowOnViewFormColumn, SPFieldType.Boolean, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabShowOnEditFormColumn)) { tabsList.Fields.Add(TabShowOnEditFormColumn, SPFieldType.Boolean, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabShowOnNewFormColumn)) { tabsList.Fields.Add(TabShowOnNewFormColumn, SPFieldType.Boolean, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabViewAllowedGroupsColumn)) { tabsList.Fields.Add(TabViewAllowedGroupsColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabViewAllowedUsersColumn)) { tabsList.Fields.Add(TabViewAllowedUsersColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabEditAllowedGroupsColumn)) { tabsList.Fields.Add(TabEditAllowedGroupsColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabEditAllowedUsersColumn)) { tabsList.Fields.Add(TabEditAllowedUsersColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabNewAllowedGroupsColumn)) { tabsList.Fields.Add(TabNewAllowedGroupsColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabNewAllowedUsersColumn)) { tabsList.Fields.Add(TabNewAllowedUsersColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabViewCamlFilterColumn)) { tabsList.Fields.Add(TabViewCamlFilterColumn, SPFieldType.Note, false); changed = true; }
				if (!tabsList.Fields.ContainsField(TabEditCamlFilterColumn)) { tabsList.Fields.Add(TabEditCamlFilterColumn, SPFieldType.Note, false); changed = true; }
				// The list Update only runs when at least one column was added.
				if (changed)
				{
					tabsList.Update();
				}
				web.AllowUnsafeUpdates = false;
			}
		}

		/// <summary>
		/// Returns the tabs of one list sorted by tab order, never null once the tabs list exists,
		/// optionally with a leading "None" row.
		/// </summary>
		internal static DataTable LoadTabTable(string listId, bool includeNone)
		{
			DataTable table = null;

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{


				// The web is opened inside the elevated block so that EnsureTabsList, which does
				// not elevate itself, creates the list with elevated rights.
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{

						// EnsureTabsList also adds any missing later tab columns before the query
						// runs.
						SPList tabsList = FormExtenderHelper.EnsureTabsList(web);

						if (tabsList != null)
						{
							tabsList.ParentWeb.AllowUnsafeUpdates = true;
							string query = @"<Where><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq></Where>";

							SPQuery spQuery = new SPQuery();
							spQuery.Query = query;
							SPListItemCollection items = tabsList.GetItems(spQuery);
							// GetDataTable is only called when items exist, leaving table null
							// otherwise so the empty schema below is built.
							if (items != null && items.Count > 0) table = items.GetDataTable();
							if (table == null)
							{
								// The hand-built columns mirror the tabs list's columns so callers
								// bind the same names whether or not tabs exist.
								table = new DataTable();
								table.Columns.Add(new DataColumn("ID", typeof(int)));
								table.Columns.Add(new DataColumn("Title", typeof(string)));
								table.Columns.Add(new DataColumn("VTabOrder", typeof(int)));
								table.Columns.Add(new DataColumn("VListId", typeof(string)));
								table.Columns.Add(new DataColumn(TabShowOnViewFormColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabViewAllowedGroupsColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabViewAllowedUsersColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabShowOnEditFormColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabEditAllowedGroupsColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabEditAllowedUsersColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabShowOnNewFormColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabNewAllowedGroupsColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabNewAllowedUsersColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabViewCamlFilterColumn, typeof(string)));
								table.Columns.Add(new DataColumn(TabEditCamlFilterColumn, typeof(string)));
							}
							// Sorting happens before the "None" row is added, so that row stays at
							// index 0 even if a tab has a negative order.
							DataView view = table.DefaultView;
							view.Sort = TabOrderColumn;
							table = view.ToTable();
							// The "None" row has ID 0 and order 0 and carries the requested list
							// identifier.
							if (includeNone)
							{
								DataRow noneRow = table.NewRow();
								noneRow["ID"] = 0;
								noneRow["Title"] = "None";
								noneRow["VTabOrder"] = 0;
								noneRow["VListId"] = listId;
								table.Rows.InsertAt(noneRow, 0);
								table.AcceptChanges();
							}
							tabsList.ParentWeb.AllowUnsafeUpdates = false;
						}
					}
				}
			});
			return table;
		}

		/// <summary>
		/// Creates a tab for a list and returns its new item ID, or -1 when the title is "None",
		/// the same title already exists for this list, or the tabs list is missing.
		/// </summary>
		internal static int AddTab(string title, int order, string listId)
		{
			int tabId = -1;
			// "None" is reserved for the synthetic row LoadTabTable inserts.
			if (title == "None")
			{
				return -1;
			}

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{


				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{

						SPList tabsList = FormExtenderHelper.EnsureTabsList(web);

						if (tabsList != null)
						{
							tabsList.ParentWeb.AllowUnsafeUpdates = true;
							// The duplicate check combines title and list identifier, so two lists
							// may each have a tab with the same name.
							string query = @"<Where><And><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq>"
							+ @"<Eq><FieldRef Name=""VListId"" /><Value Type=""Text"">" + SecurityElement.Escape(listId) + @"</Value></Eq>"
							+ @"</And></Where>";

							SPQuery spQuery = new SPQuery();
							spQuery.Query = query;
							SPListItemCollection items = tabsList.GetItems(spQuery);
							if (items != null && items.Count > 0)
							{
								tabId = -1;
								tabsList.ParentWeb.AllowUnsafeUpdates = false;
								return;
							}
							else
							{
								SPListItem tab = tabsList.Items.Add();
								tab["Title"] = title;
								tab[TabOrderColumn] = order;
								tab[ListIdColumn] = listId;
								tab.Update();
								tabsList.ParentWeb.AllowUnsafeUpdates = false;
								// The ID is read after Update, once SharePoint has assigned it.
								tabId = tab.ID;
							}
						}
					}
				}
			});
			return tabId;
		}

		/// <summary>
		/// Same as AddTab, but the tabs list is taken from the site collection whose GUID is passed
		/// in listGuid, which goes straight to GetTabsListById.
		/// </summary>
		internal static int AddTabByGuid(Guid listGuid, string title, int order, string listId)
		{
			int tabId = -1;
			if (title == "None")
			{
				return -1;
			}

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				// GetTabsListById opens a site collection with this GUID.
				SPList tabsList = FormExtenderHelper.GetTabsListById(listGuid);
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><And><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq>"
					+ @"<Eq><FieldRef Name=""VListId"" /><Value Type=""Text"">" + SecurityElement.Escape(listId) + @"</Value></Eq>"
					+ @"</And></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = tabsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						tabId = -1;
						tabsList.ParentWeb.AllowUnsafeUpdates = false;
						return;
					}
					else
					{
						SPListItem tab = tabsList.Items.Add();
						tab["Title"] = title;
						tab[TabOrderColumn] = order;
						tab[ListIdColumn] = listId;
						tab.Update();
						tabsList.ParentWeb.AllowUnsafeUpdates = false;
						tabId = tab.ID;
					}
				}
			});
			return tabId;
		}

		/// <summary>
		/// Lists the fields of a list that a form can show, as rows of field ID and title, or
		/// returns null when the list is not found.
		/// </summary>
		internal static DataTable LoadFieldTable(string webGuid, string listGuid)
		{
			DataTable table = null;

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{


				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					// The web is looked up by GUID inside the current site collection; a malformed
					// webGuid string makes the Guid constructor throw, and that is not caught
					// here.
					using (SPWeb web = site.OpenWeb(new Guid(webGuid)))
					{
						SPList list = null;
						// A malformed or unknown list GUID is swallowed and leaves list null, so
						// the method returns null.
						try
						{
							list = web.Lists[new Guid(listGuid)];
						}
						catch
						{
						}
						if (list != null)
						{
							table = new DataTable();
							table.Columns.Add(new DataColumn("ID", typeof(string)));
							table.Columns.Add(new DataColumn("FieldName", typeof(string)));
							foreach (SPField field in list.Fields)
							{
								// A field is kept when it is visible and editable, or visible,
								// read-only and calculated; for example a hidden field or a
								// read-only lookup is left out, while a calculated field is
								// listed.
								if ((!field.Hidden && !field.ReadOnlyField) || (!field.Hidden && field.ReadOnlyField && field is SPFieldCalculated))
								{
									DataRow row = table.NewRow();
									row["ID"] = field.Id.ToString();
									row["FieldName"] = field.Title;
									table.Rows.Add(row);
									table.AcceptChanges();
								}
							}

						}
					}
				}
			});

			return table;
		}

		/// <summary>
		/// Lists visible, editable fields whose type can take text input: single-line text, number,
		/// integer and plain multi-line text; returns null when the list is not found.
		/// </summary>
		internal static DataTable LoadFieldTypeTable(string webGuid, string listGuid)
		{
			DataTable table = null;

			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb(new Guid(webGuid)))
					{
						SPList list = null;
						try
						{
							list = web.Lists[new Guid(listGuid)];
						}
						catch
						{
						}
						if (list != null)
						{
							table = new DataTable();
							table.Columns.Add(new DataColumn("ID", typeof(string)));
							table.Columns.Add(new DataColumn("FieldName", typeof(string)));
							foreach (SPField field in list.Fields)
							{
								if (!field.Hidden && !field.ReadOnlyField)
								{
									bool supported = false;
									// Number covers decimal values; other types such as choice or
									// date are not listed.
									if (field.Type == SPFieldType.Text || field.Type == SPFieldType.Number || field.Type == SPFieldType.Integer)
									{
										supported = true;
									}
									// Multi-line fields only count when rich text is off, so
									// formatted note fields are excluded.
									if (field is SPFieldMultiLineText && !((SPFieldMultiLineText)field).RichText)
									{
										supported = true;
									}
									if (supported)
									{

										DataRow row = table.NewRow();
										row["ID"] = field.Id.ToString();
										row["FieldName"] = field.Title;
										table.Rows.Add(row);
										table.AcceptChanges();
									}
								}

							}
						}
					}
				}
			});

			return table;
		}

		/// <summary>
		/// Overwrites order, title and list identifier of the tab with this ID; it does not check
		/// for a duplicate title.
		/// </summary>
		internal static bool UpdateTab(int tabId, string title, int order, string listId)
		{
			bool updated = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList tabsList = FormExtenderHelper.GetTabsList();
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem tab = tabsList.Items.GetItemById(tabId);
					if (tab != null)
					{
						tab[TabOrderColumn] = order;
						// SPBuiltInFieldId.Title addresses the same built-in column that other
						// methods write as "Title".
						tab[SPBuiltInFieldId.Title] = title;
						tab[ListIdColumn] = listId;
						tab.Update();
						updated = true;
					}
					tabsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return updated;
		}

		/// <summary>
		/// Deletes the tab with this ID; settings items whose VTabName holds the ID keep it.
		/// </summary>
		internal static bool DeleteTab(int tabId)
		{
			bool deleted = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList tabsList = FormExtenderHelper.GetTabsList();
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem tab = tabsList.Items.GetItemById(tabId);
					if (tab != null)
					{
						// The list Update after Delete is not required for the item removal
						// itself.
						tab.Delete();
						tabsList.Update();
						deleted = true;
					}
					tabsList.ParentWeb.AllowUnsafeUpdates = false;
				}

			});
			return deleted;
		}

		/// <summary>
		/// Returns the tab item with this ID or null when it does not exist; used to resolve tab
		/// names and orders for settings rows.
		/// </summary>
		internal static SPListItem GetTabItemById(int tabId)
		{
			SPListItem tabItem = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList tabsList = FormExtenderHelper.GetTabsList();
				if (tabsList != null)
				{
					try
					{
						tabItem = tabsList.GetItemById(tabId);
					}
					catch
					{
						tabItem = null;
					}
				}

			});
			return tabItem;
		}

		/// <summary>
		/// Returns the tab's title from the caller's web, or null on any failure.
		/// </summary>
		internal static string GetTabTitle(SPWeb web, int tabId)
		{
			string title = null;
			SPList tabsList = FormExtenderHelper.EnsureTabsList(web);
			if (tabsList != null)
			{
				try
				{
					// Both a missing item and an empty Title throw here, and either leads to null.
					title = tabsList.GetItemById(tabId)["Title"].ToString();
				}
				catch
				{
					return null;
				}
			}
			return title;
		}

		/// <summary>
		/// Inserts a settings item for a list and field only if none exists yet; returns false for
		/// an existing pair, since changes go through UpdateFieldSettings.
		/// </summary>
		internal static bool SaveFieldSettings(string listId, string title, string fieldId, string tabName, string tooltip, bool replaceDatePicker, bool viewForm, bool newForm, bool editForm, bool useAutocomplete, string autocompleteListWebUrl, string autocompleteListId, string autocompleteFieldName)
		{
			bool saved = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// GetSettingsList opens its own site and web, so the flag set on the web
						// opened here is on a different SPWeb object than the list's parent web.
						SPList settingsList = FormExtenderHelper.GetSettingsList();
						web.AllowUnsafeUpdates = true;
						if (settingsList != null)
						{
							string query = @"<Where><And><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq><Eq><FieldRef Name='VFieldId' /><Value Type='Text'>" + SecurityElement.Escape(fieldId) + @"</Value></Eq></And></Where>";

							SPQuery spQuery = new SPQuery();
							spQuery.Query = query;
							SPListItemCollection items = settingsList.GetItems(spQuery);
							// An existing item for the pair makes the method return false without
							// writing anything.
							if (items != null && items.Count > 0)
							{
								saved = false;
								return;
							}
							else
							{
								// Only the base columns are written; later columns such as
								// permissions and validator stay empty.
								SPListItem item = settingsList.Items.Add();
								item[ListIdColumn] = listId;
								item["Title"] = title;
								item[FieldIdColumn] = fieldId;
								item[TabNameColumn] = tabName;
								item[TooltipColumn] = tooltip;
								item[ReplaceDatePickerColumn] = replaceDatePicker;
								item[ViewFormColumn] = viewForm;
								item[NewFormColumn] = newForm;
								item[EditFormColumn] = editForm;
								item[UseAutocompleteColumn] = useAutocomplete;
								item[AutocompleteListWebUrlColumn] = autocompleteListWebUrl;
								item[AutocompleteListIdColumn] = autocompleteListId;
								item[AutocompleteFieldNameColumn] = autocompleteFieldName;
								item.Update();
								saved = true;
							}
						}
						web.AllowUnsafeUpdates = false;
					}
				}
			});
			return saved;
		}

		/// <summary>
		/// Insert-only like SaveFieldSettings, but writes every settings column, including
		/// permissions, validator, layout and filters.
		/// </summary>
		internal static bool SaveFieldSettingsLarge(string listId, string title, string fieldId, string tabName, string tooltip, bool replaceDatePicker, bool viewForm, bool newForm, bool editForm, bool useAutocomplete, bool useAutosuggestion, string autocompleteListWebUrl, string autocompleteListId, string autocompleteFieldName, string viewAllowedGroups, string viewAllowedUsers, string newAllowedGroups, string newAllowedUsers, string editAllowedGroups, string editAllowedUsers, int? validatorId, int? fieldOrderInTab, int? rowIndexInTab, bool showOnlyAllowedItems, int? fieldLabelWidth, int? fieldValueWidth, string fieldViewCamlFilter, string fieldEditCamlFilter, string fieldEditClientJSFilter, string fieldNewClientJSFilter)
		{
			bool saved = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><And><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq><Eq><FieldRef Name='VFieldId' /><Value Type='Text'>" + SecurityElement.Escape(fieldId) + @"</Value></Eq></And></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					// An existing item for the list and field pair makes the method return false,
					// and nothing is overwritten.
					if (items != null && items.Count > 0)
					{
						saved = false;
						return;
					}
					else
					{
						SPListItem item = settingsList.Items.Add();
						item[ListIdColumn] = listId;
						item["Title"] = title;
						item[FieldIdColumn] = fieldId;
						item[TabNameColumn] = tabName;
						item[TooltipColumn] = tooltip;
						item[ReplaceDatePickerColumn] = replaceDatePicker;
						item[ViewFormColumn] = viewForm;
						item[NewFormColumn] = newForm;
						item[EditFormColumn] = editForm;
						item[UseAutocompleteColumn] = useAutocomplete;
						item[UseAutosuggestionColumn] = useAutosuggestion;
						item[AutocompleteListWebUrlColumn] = autocompleteListWebUrl;
						item[AutocompleteListIdColumn] = autocompleteListId;
						item[AutocompleteFieldNameColumn] = autocompleteFieldName;
						item[ViewAllowedGroupsColumn] = viewAllowedGroups;
						item[ViewAllowedUsersColumn] = viewAllowedUsers;
						item[NewAllowedGroupsColumn] = newAllowedGroups;
						item[NewAllowedUsersColumn] = newAllowedUsers;
						item[EditAllowedGroupsColumn] = editAllowedGroups;
						item[EditAllowedUsersColumn] = editAllowedUsers;
						// Null nullable ints are written as empty column values.
						item[ValidatorIdColumn] = validatorId;
						item[FieldOrderInTabColumn] = fieldOrderInTab;
						item[RowIndexInTabColumn] = rowIndexInTab;
						item[ShowOnlyAllowedItemsColumn] = showOnlyAllowedItems;
						item[FieldLabelColumnWidthColumn] = fieldLabelWidth;
						item[FieldValueColumnWidthColumn] = fieldValueWidth;
						item[FieldViewCamlFilterColumn] = fieldViewCamlFilter;
						item[FieldEditCamlFilterColumn] = fieldEditCamlFilter;
						item[FieldEditClientJSFilterColumn] = fieldEditClientJSFilter;
						item[FieldNewClientJSFilterColumn] = fieldNewClientJSFilter;
						item.Update();
						saved = true;
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return saved;
		}


		/// <summary>
		/// Insert-only save for the site collection with the given GUID; it writes every settings
		/// column except the two client script filters.
		/// </summary>
		internal static bool SaveFieldSettingsByGuid(Guid siteGuid, string listId, string title, string fieldId, string tabName, string tooltip, bool replaceDatePicker, bool viewForm, bool newForm, bool editForm, bool useAutocomplete, bool useAutosuggestion, string autocompleteListWebUrl, string autocompleteListId, string autocompleteFieldName, string viewAllowedGroups, string viewAllowedUsers, string newAllowedGroups, string newAllowedUsers, string editAllowedGroups, string editAllowedUsers, int? validatorId, int? fieldOrderInTab, int? rowIndexInTab, bool showOnlyAllowedItems, int? fieldLabelWidth, int? fieldValueWidth, string fieldViewCamlFilter, string fieldEditCamlFilter)
		{
			bool saved = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				{
					// The site GUID selects the site collection; its top-level web holds the
					// settings list.
					SPList settingsList = FormExtenderHelper.GetSettingsListById(siteGuid);
					if (settingsList != null)
					{
						settingsList.ParentWeb.AllowUnsafeUpdates = true;
						string query = @"<Where><And><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq><Eq><FieldRef Name='VFieldId' /><Value Type='Text'>" + SecurityElement.Escape(fieldId) + @"</Value></Eq></And></Where>";

						SPQuery spQuery = new SPQuery();
						spQuery.Query = query;
						SPListItemCollection items = settingsList.GetItems(spQuery);
						if (items != null && items.Count > 0)
						{
							saved = false;
							return;
						}
						else
						{
							SPListItem item = settingsList.Items.Add();
							item[ListIdColumn] = listId;
							item["Title"] = title;
							item[FieldIdColumn] = fieldId;
							item[TabNameColumn] = tabName;
							item[TooltipColumn] = tooltip;
							item[ReplaceDatePickerColumn] = replaceDatePicker;
							item[ViewFormColumn] = viewForm;
							item[NewFormColumn] = newForm;
							item[EditFormColumn] = editForm;
							item[UseAutocompleteColumn] = useAutocomplete;
							item[UseAutosuggestionColumn] = useAutosuggestion;
							item[AutocompleteListWebUrlColumn] = autocompleteListWebUrl;
							item[AutocompleteListIdColumn] = autocompleteListId;
							item[AutocompleteFieldNameColumn] = autocompleteFieldName;
							item[ViewAllowedGroupsColumn] = viewAllowedGroups;
							item[ViewAllowedUsersColumn] = viewAllowedUsers;
							item[NewAllowedGroupsColumn] = newAllowedGroups;
							item[NewAllowedUsersColumn] = newAllowedUsers;
							item[EditAllowedGroupsColumn] = editAllowedGroups;
							item[EditAllowedUsersColumn] = editAllowedUsers;
							item[ValidatorIdColumn] = validatorId;
							item[FieldOrderInTabColumn] = fieldOrderInTab;
							item[RowIndexInTabColumn] = rowIndexInTab;
							item[ShowOnlyAllowedItemsColumn] = showOnlyAllowedItems;
							item[FieldLabelColumnWidthColumn] = fieldLabelWidth;
							item[FieldValueColumnWidthColumn] = fieldValueWidth;
							item[FieldViewCamlFilterColumn] = fieldViewCamlFilter;
							item[FieldEditCamlFilterColumn] = fieldEditCamlFilter;
							item.Update();
							saved = true;
						}
						settingsList.ParentWeb.AllowUnsafeUpdates = false;
					}
				}
			});
			return saved;
		}

		/// <summary>
		/// Updates the base settings of an existing item by ID; list identifier, field identifier,
		/// title and all later columns are left untouched.
		/// </summary>
		internal static bool UpdateFieldSettings(int itemId, string tabName, string tooltip, bool replaceDatePicker, bool viewForm, bool newForm, bool editForm, bool useAutocomplete, string autocompleteListWebUrl, string autocompleteListId, string autocompleteFieldName)
		{
			bool updated = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem item = settingsList.Items.GetItemById(itemId);
					if (item != null)
					{
						// Every value passed in overwrites the stored one, so empty strings clear
						// the text columns.
						item[TabNameColumn] = tabName;
						item[TooltipColumn] = tooltip;
						item[ReplaceDatePickerColumn] = replaceDatePicker;
						item[ViewFormColumn] = viewForm;
						item[NewFormColumn] = newForm;
						item[EditFormColumn] = editForm;
						item[UseAutocompleteColumn] = useAutocomplete;
						item[AutocompleteListWebUrlColumn] = autocompleteListWebUrl;
						item[AutocompleteListIdColumn] = autocompleteListId;
						item[AutocompleteFieldNameColumn] = autocompleteFieldName;
						item.Update();
						updated = true;
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return updated;
		}

		/// <summary>
		/// Updates every settings column of the item with this ID; null and empty arguments clear
		/// the stored values, so callers must pass the current values of columns they mean to keep.
		/// </summary>
		internal static bool UpdateFieldSettingsLarge(int itemId, string tabName, string tooltip, bool replaceDatePicker, bool viewForm, bool newForm, bool editForm, bool useAutocomplete, bool useAutosuggestion, string autocompleteListWebUrl, string autocompleteListId, string autocompleteFieldName, string viewAllowedGroups, string viewAllowedUsers, string newAllowedGroups, string newAllowedUsers, string editAllowedGroups, string editAllowedUsers, int? validatorId, int? fieldOrderInTab, int? rowIndexInTab, bool showOnlyAllowedItems, int? fieldLabelWidth, int? fieldValueWidth, string fieldViewCamlFilter, string fieldEditCamlFilter, string fieldEditClientJSFilter, string fieldNewClientJSFilter)
		{
			bool updated = false;


			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem item = settingsList.Items.GetItemById(itemId);
					if (item != null)
					{
						item[TabNameColumn] = tabName;
						item[TooltipColumn] = tooltip;
						item[ReplaceDatePickerColumn] = replaceDatePicker;
						item[ViewFormColumn] = viewForm;
						item[NewFormColumn] = newForm;
						item[EditFormColumn] = editForm;
						item[UseAutocompleteColumn] = useAutocomplete;
						item[UseAutosuggestionColumn] = useAutosuggestion;
						item[AutocompleteListWebUrlColumn] = autocompleteListWebUrl;
						item[AutocompleteListIdColumn] = autocompleteListId;
						item[AutocompleteFieldNameColumn] = autocompleteFieldName;
						item[ViewAllowedGroupsColumn] = viewAllowedGroups;
						item[ViewAllowedUsersColumn] = viewAllowedUsers;
						item[NewAllowedGroupsColumn] = newAllowedGroups;
						item[NewAllowedUsersColumn] = newAllowedUsers;
						item[EditAllowedGroupsColumn] = editAllowedGroups;
						item[EditAllowedUsersColumn] = editAllowedUsers;
						item[ValidatorIdColumn] = validatorId;
						item[FieldOrderInTabColumn] = fieldOrderInTab;
						item[RowIndexInTabColumn] = rowIndexInTab;
						item[ShowOnlyAllowedItemsColumn] = showOnlyAllowedItems;
						item[FieldLabelColumnWidthColumn] = fieldLabelWidth;
						item[FieldValueColumnWidthColumn] = fieldValueWidth;
						item[FieldViewCamlFilterColumn] = fieldViewCamlFilter;
						item[FieldEditCamlFilterColumn] = fieldEditCamlFilter;
						item[FieldEditClientJSFilterColumn] = fieldEditClientJSFilter;
						item[FieldNewClientJSFilterColumn] = fieldNewClientJSFilter;
						item.Update();
						updated = true;
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return updated;

		}

		/// <summary>
		/// Puts a field into a tab with a given order: an existing settings item for the list and
		/// field gets the new tab and order, otherwise a new item is created with all three forms
		/// on; returns true whenever the settings list exists.
		/// </summary>
		internal static bool AssignFieldToTab(string listId, string tabName, string fieldId, string title, int? fieldOrderInTab)
		{
			bool done = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><And><Eq><FieldRef Name=""VFieldId"" /><Value Type=""Text"">" + SecurityElement.Escape(fieldId) + @"</Value></Eq><Eq><FieldRef Name=""VListId"" /><Value Type=""Text"">" + SecurityElement.Escape(listId) + @"</Value></Eq></And></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					// Only the first match is changed; other settings of the field stay as they
					// are.
					if (items != null && items.Count > 0)
					{
						SPListItem item = items[0];
						item[TabNameColumn] = tabName;
						item[FieldOrderInTabColumn] = fieldOrderInTab;
						item.Update();
					}
					else
					{
						// A new item receives only list, tab, field, title, order and the three
						// form flags; the other columns stay empty.
						SPListItem newItem = settingsList.Items.Add();
						newItem[ListIdColumn] = listId;
						newItem[TabNameColumn] = tabName;
						newItem[FieldIdColumn] = fieldId;
						newItem["Title"] = title;
						newItem[FieldOrderInTabColumn] = fieldOrderInTab;
						newItem[ViewFormColumn] = true;
						newItem[NewFormColumn] = true;
						newItem[EditFormColumn] = true;
						newItem.Update();
					}
					// Set for both the update and the insert path.
					done = true;
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return done;
		}

		/// <summary>
		/// Deletes the settings item with this ID and returns true when it was found.
		/// </summary>
		internal static bool DeleteFieldSettings(int itemId)
		{
			bool deleted = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem item = settingsList.Items.GetItemById(itemId);
					if (item != null)
					{
						item.Delete();
						settingsList.Update();
						deleted = true;
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return deleted;
		}

		/// <summary>
		/// Returns the ID of the settings item for the list and field pair, or -1 when none exists.
		/// </summary>
		internal static int GetFieldSettingsItemId(string listId, string fieldId)
		{
			int itemId = -1;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><And><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq><Eq><FieldRef Name='VFieldId' /><Value Type='Text'>" + SecurityElement.Escape(fieldId) + @"</Value></Eq></And></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						itemId = items[0].ID;
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return itemId;
		}

		/// <summary>
		/// Returns all settings items of a list ordered by field order, each extended with the
		/// validator's name and the tab's name and order, or null when the list has no settings.
		/// </summary>
		internal static DataTable LoadFieldTabTable(string listId)
		{
			DataTable table = null;
			SPList settingsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (site.OpenWeb())
					{
						settingsList = FormExtenderHelper.GetSettingsList();
						// The OrderBy sorts server-side on field order, so the rows come back in
						// tab layout order.
						string query = @"<Where><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq></Where><OrderBy><FieldRef Name='VFieldOrderInTab' Ascending='True'  /></OrderBy>";

						SPQuery spQuery = new SPQuery();
						spQuery.Query = query;
						SPListItemCollection items = settingsList.GetItems(spQuery);
						if (items != null && items.Count > 0)
						{
							table = items.GetDataTable();
						}
						if (table != null)
						{
							// Three columns are added to the GetDataTable result and filled row by
							// row from the validators and tabs lists.
							table.Columns.Add(new DataColumn(ValidatorNameColumn, typeof(string)));
							table.Columns.Add(new DataColumn("VListTabName", typeof(string)));
							table.Columns.Add(new DataColumn("VListTabOrder", typeof(int)));
							foreach (DataRow row in table.Rows)
							{
								// A row with a validator ID gets that validator's title, or an
								// empty string when the validator no longer exists; rows without
								// an ID get an empty string.
								if (!string.IsNullOrEmpty(row[ValidatorIdColumn].ToString()))
								{
									int validatorId = int.Parse(row[ValidatorIdColumn].ToString());
									SPListItem validator = FormExtenderHelper.GetValidatorById(validatorId);
									if (validator != null)
									{
										row[ValidatorNameColumn] = validator["Title"].ToString();
									}
									else
									{
										row[ValidatorNameColumn] = "";
									}
								}
								else
								{
									row[ValidatorNameColumn] = "";
								}
								// VTabName holds a tab ID; for example "3" is parsed to 3,
								// GetTabItemById(3) finds the tab, and its title and order go into
								// VListTabName and VListTabOrder.
								if (!string.IsNullOrEmpty(row[TabNameColumn].ToString()))
								{
									try
									{
										int tabId = int.Parse(row[TabNameColumn].ToString());
										SPListItem tab = FormExtenderHelper.GetTabItemById(tabId);
										if (tab != null)
										{
											row["VListTabName"] = tab["Title"].ToString();
											row["VListTabOrder"] = int.Parse(tab[TabOrderColumn].ToString());
										}
									}
									catch
									{
										// A VTabName that is not a number ends here and gets an
										// empty name and order 0; a numeric ID whose tab was
										// deleted gets no value at all, since the lookup returns
										// null.
										row["VListTabName"] = "";
										row["VListTabOrder"] = 0;
									}
								}
								else
								{
									row["VListTabName"] = "";
									row["VListTabOrder"] = 0;
								}
							}
						}
					}
				}
			});
			return table;
		}

		/// <summary>
		/// Same result as LoadFieldTabTable, but the settings list comes from the caller's web
		/// without elevation.
		/// </summary>
		internal static DataTable LoadTabFieldsWithNames(SPWeb web, string listId)
		{
			DataTable table = null;
			SPList settingsList = null;
			// EnsureSettingsList also adds any missing later columns to the caller's settings
			// list.
			settingsList = FormExtenderHelper.EnsureSettingsList(web);
			string query = @"<Where><Eq><FieldRef Name='VListId' /><Value Type='Text'>" + SecurityElement.Escape(listId) + @"</Value></Eq></Where><OrderBy><FieldRef Name='VFieldOrderInTab' /></OrderBy>";

			SPQuery spQuery = new SPQuery();
			// RowLimit is raised to the maximum so every settings item of the list comes back in
			// one query.
			spQuery.RowLimit = uint.MaxValue;
			spQuery.Query = query;
			SPListItemCollection items = settingsList.GetItems(spQuery);
			if (items != null && items.Count > 0)
			{
				table = items.GetDataTable();
			}
			if (table != null)
			{
				table.Columns.Add(new DataColumn(ValidatorNameColumn, typeof(string)));
				table.Columns.Add(new DataColumn("VListTabName", typeof(string)));
				table.Columns.Add(new DataColumn("VListTabOrder", typeof(int)));
				foreach (DataRow row in table.Rows)
				{
					if (!string.IsNullOrEmpty(row[ValidatorIdColumn].ToString()))
					{
						int validatorId = int.Parse(row[ValidatorIdColumn].ToString());
						// GetValidatorById and GetTabItemById run elevated against the site in
						// SPContext, not the web passed in, so this method still needs a request
						// context.
						SPListItem validator = FormExtenderHelper.GetValidatorById(validatorId);
						if (validator != null)
						{
							row[ValidatorNameColumn] = validator["Title"].ToString();
						}
						else
						{
							row[ValidatorNameColumn] = "";
						}
					}
					else
					{
						row[ValidatorNameColumn] = "";
					}
					// Tab names and orders are resolved the same way as in LoadFieldTabTable, with
					// the same fallbacks.
					if (!string.IsNullOrEmpty(row[TabNameColumn].ToString()))
					{
						try
						{
							int tabId = int.Parse(row[TabNameColumn].ToString());
							SPListItem tab = FormExtenderHelper.GetTabItemById(tabId);
							if (tab != null)
							{
								row["VListTabName"] = tab["Title"].ToString();
								row["VListTabOrder"] = int.Parse(tab[TabOrderColumn].ToString());
							}
						}
						catch
						{
							row["VListTabName"] = "";
							row["VListTabOrder"] = 0;
						}
					}
					else
					{
						row["VListTabName"] = "";
						row["VListTabOrder"] = 0;
					}
				}
			}
			return table;
		}

		/// <summary>
		/// Collects the visible lists of every web in the current site collection where the current
		/// user may view list items, in two passes so that the enumeration itself can dispose each
		/// web.
		/// </summary>
		internal static List<SPList> GetAccessibleLists()
		{
			List<SPList> lists = new List<SPList>();
			List<string> webUrls = new List<string>();
			using (SPSite site = new SPSite(SPContext.Current.Site.ID))
			{
				// Each web handed out by AllWebs is a new object that must be disposed, which the
				// finally block does even when the permission check throws.
				foreach (SPWeb web in site.AllWebs)
				{
					try
					{
						// Permission is checked for the current user's login name against
						// ViewListItems, not for the identity running the code.
						if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
						{
							webUrls.Add(web.Url);
						}
					}
					finally
					{
						if (web != null)
						{
							web.Dispose();
						}
					}
				}
			}
			// Second pass: each recorded web is reopened by URL, and its visible lists are
			// collected. Any failure skips that web. The site and web stay open: the returned
			// lists belong to them.
			foreach (string webUrl in webUrls)
			{
				try
				{
					// The site and web are opened by the recorded URL; OpenWeb on a URL-built site
					// returns the web that URL points to.
					SPSite urlSite = new SPSite(webUrl);
					{
						SPWeb urlWeb = urlSite.OpenWeb();
						{
							if (urlWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
							{
								foreach (SPList list in urlWeb.Lists)
								{
									if (!list.Hidden)
									{
										lists.Add(list);
									}
								}
							}
						}
					}
				}
				catch
				{
				}
			}
			return lists;
		}

		/// <summary>
		/// Returns the visible lists of the context web when the current user may view list items
		/// there, or an empty list if anything throws.
		/// </summary>
		internal static List<SPList> GetCurrentWebLists()
		{
			List<SPList> lists = new List<SPList>();
			try
			{
				// The context web belongs to SPContext and is not disposed here.
				SPWeb web = SPContext.Current.Web;
				{
					if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
					{
						foreach (SPList list in web.Lists)
						{
							if (!list.Hidden)
							{
								lists.Add(list);
							}
						}
					}
				}
			}
			catch
			{
			}
			return lists;
		}

		/// <summary>
		/// Returns the tabs settings list of the current site collection's top-level web, creating
		/// it with all its columns when missing; unlike the other lists there is no later column
		/// step.
		/// </summary>
		internal static SPList GetTabsSettingsList()
		{
			SPList settingsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						web.AllowUnsafeUpdates = true;
						try
						{
							try
							{
								settingsList = web.Lists[TabsSettingsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(TabsSettingsListName, TabsSettingsListName, SPListTemplateType.GenericList);
								settingsList = web.Lists[TabsSettingsListName];
								settingsList.Title = TabsSettingsListName;
								SPField titleField = settingsList.Fields.GetFieldByInternalName("Title");
								// In this list the built-in Title column is shown as VListId, and
								// the save methods use it as the per-list key.
								if (titleField.Title != ListIdColumn)
								{
									titleField.Title = ListIdColumn;
									titleField.Update();
								}
								// All tab display columns are optional and created only together
								// with the list.
								if (!settingsList.Fields.ContainsField(TabThemeColumn)) settingsList.Fields.Add(TabThemeColumn, SPFieldType.Text, false);
								if (!settingsList.Fields.ContainsField(HideEmptyTabsColumn)) settingsList.Fields.Add(HideEmptyTabsColumn, SPFieldType.Boolean, false);
								if (!settingsList.Fields.ContainsField(TabAsBlockColumn)) settingsList.Fields.Add(TabAsBlockColumn, SPFieldType.Boolean, false);
								if (!settingsList.Fields.ContainsField(SettingsAllowedGroupsColumn)) settingsList.Fields.Add(SettingsAllowedGroupsColumn, SPFieldType.Note, false);
								if (!settingsList.Fields.ContainsField(SettingsAllowedUsersColumn)) settingsList.Fields.Add(SettingsAllowedUsersColumn, SPFieldType.Note, false);
								if (!settingsList.Fields.ContainsField(PlaceFieldTitleOverValueColumn)) settingsList.Fields.Add(PlaceFieldTitleOverValueColumn, SPFieldType.Boolean, false);
								if (!settingsList.Fields.ContainsField(TopBorderColorColumn)) settingsList.Fields.Add(TopBorderColorColumn, SPFieldType.Text, false);
								if (!settingsList.Fields.ContainsField(LeftBorderColorColumn)) settingsList.Fields.Add(LeftBorderColorColumn, SPFieldType.Text, false);
								settingsList.Hidden = true;
								settingsList.Update();
							}
						}
						finally
						{
							web.AllowUnsafeUpdates = false;
						}
					}
				}
			});
			return settingsList;
		}

		/// <summary>
		/// Caller-web, non-elevated version of GetTabsSettingsList.
		/// </summary>
		internal static SPList EnsureTabsSettingsList(SPWeb web)
		{
			SPList settingsList = null;
			web.AllowUnsafeUpdates = true;
			try
			{
				try
				{
					settingsList = web.Lists[TabsSettingsListName];
				}
				catch
				{
					//List does not exist
					web.Lists.Add(TabsSettingsListName, TabsSettingsListName, SPListTemplateType.GenericList);
					settingsList = web.Lists[TabsSettingsListName];
					settingsList.Title = TabsSettingsListName;
					SPField titleField = settingsList.Fields.GetFieldByInternalName("Title");
					if (titleField.Title != ListIdColumn)
					{
						titleField.Title = ListIdColumn;
						titleField.Update();
					}
					if (!settingsList.Fields.ContainsField(TabThemeColumn)) settingsList.Fields.Add(TabThemeColumn, SPFieldType.Text, false);
					if (!settingsList.Fields.ContainsField(HideEmptyTabsColumn)) settingsList.Fields.Add(HideEmptyTabsColumn, SPFieldType.Boolean, false);
					if (!settingsList.Fields.ContainsField(TabAsBlockColumn)) settingsList.Fields.Add(TabAsBlockColumn, SPFieldType.Boolean, false);
					if (!settingsList.Fields.ContainsField(SettingsAllowedGroupsColumn)) settingsList.Fields.Add(SettingsAllowedGroupsColumn, SPFieldType.Note, false);
					if (!settingsList.Fields.ContainsField(SettingsAllowedUsersColumn)) settingsList.Fields.Add(SettingsAllowedUsersColumn, SPFieldType.Note, false);
					if (!settingsList.Fields.ContainsField(PlaceFieldTitleOverValueColumn)) settingsList.Fields.Add(PlaceFieldTitleOverValueColumn, SPFieldType.Boolean, false);
					if (!settingsList.Fields.ContainsField(TopBorderColorColumn)) settingsList.Fields.Add(TopBorderColorColumn, SPFieldType.Text, false);
					if (!settingsList.Fields.ContainsField(LeftBorderColorColumn)) settingsList.Fields.Add(LeftBorderColorColumn, SPFieldType.Text, false);
					settingsList.Hidden = true;
					settingsList.Update();
				}
			}
			finally
			{
				web.AllowUnsafeUpdates = false;
			}
			return settingsList;
		}

		/// <summary>
		/// Same as GetTabsSettingsList for the site collection with the given GUID.
		/// </summary>
		internal static SPList GetTabsSettingsListById(Guid siteGuid)
		{
			SPList settingsList = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(siteGuid))
				{
					using (SPWeb web = site.OpenWeb())
					{
						web.AllowUnsafeUpdates = true;
						try
						{
							try
							{
								settingsList = web.Lists[TabsSettingsListName];
							}
							catch
							{
								//List does not exist
								web.Lists.Add(TabsSettingsListName, TabsSettingsListName, SPListTemplateType.GenericList);
								settingsList = web.Lists[TabsSettingsListName];
								settingsList.Title = TabsSettingsListName;
								SPField titleField = settingsList.Fields.GetFieldByInternalName("Title");
								if (titleField.Title != ListIdColumn)
								{
									titleField.Title = ListIdColumn;
									titleField.Update();
								}
								if (!settingsList.Fields.ContainsField(TabThemeColumn)) settingsList.Fields.Add(TabThemeColumn, SPFieldType.Text, false);
								if (!settingsList.Fields.ContainsField(HideEmptyTabsColumn)) settingsList.Fields.Add(HideEmptyTabsColumn, SPFieldType.Boolean, false);
								if (!settingsList.Fields.ContainsField(TabAsBlockColumn)) settingsList.Fields.Add(TabAsBlockColumn, SPFieldType.Boolean, false);
								if (!settingsList.Fields.ContainsField(SettingsAllowedGroupsColumn)) settingsList.Fields.Add(SettingsAllowedGroupsColumn, SPFieldType.Note, false);
								if (!settingsList.Fields.ContainsField(SettingsAllowedUsersColumn)) settingsList.Fields.Add(SettingsAllowedUsersColumn, SPFieldType.Note, false);
								if (!settingsList.Fields.ContainsField(PlaceFieldTitleOverValueColumn)) settingsList.Fields.Add(PlaceFieldTitleOverValueColumn, SPFieldType.Boolean, false);
								if (!settingsList.Fields.ContainsField(TopBorderColorColumn)) settingsList.Fields.Add(TopBorderColorColumn, SPFieldType.Text, false);
								if (!settingsList.Fields.ContainsField(LeftBorderColorColumn)) settingsList.Fields.Add(LeftBorderColorColumn, SPFieldType.Text, false);
								settingsList.Hidden = true;
								settingsList.Update();
							}
						}
						finally
						{
							web.AllowUnsafeUpdates = false;
						}
					}
				}
			});
			return settingsList;
		}

		/// <summary>
		/// Writes theme, hide-empty and block flags to the tabs settings item with this title,
		/// creating the item when none exists.
		/// </summary>
		internal static void SaveTabsSettings(string title, string tabTheme, bool? hideEmptyTabs, bool? tabAsBlock)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList settingsList = FormExtenderHelper.EnsureTabsSettingsList(web);

						if (settingsList != null)
						{
							settingsList.ParentWeb.AllowUnsafeUpdates = true;
							// The item is found by exact title match; only the first match is
							// updated.
							string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";

							SPQuery spQuery = new SPQuery();
							spQuery.Query = query;
							SPListItemCollection items = settingsList.GetItems(spQuery);
							// Both branches write the same three columns, so the result is the
							// same whether the item existed or not.
							if (items != null && items.Count > 0)
							{
								SPListItem item = items[0];
								item[TabThemeColumn] = tabTheme;
								// A null nullable bool clears the stored value.
								item[HideEmptyTabsColumn] = hideEmptyTabs;
								item[TabAsBlockColumn] = tabAsBlock;

								item.Update();
							}
							else
							{
								SPListItem newItem = settingsList.Items.Add();
								newItem["Title"] = title;
								newItem[TabThemeColumn] = tabTheme;
								newItem[HideEmptyTabsColumn] = hideEmptyTabs;
								newItem[TabAsBlockColumn] = tabAsBlock;
								newItem.Update();
							}
							settingsList.ParentWeb.AllowUnsafeUpdates = false;
						}
					}
				}
			});
		}

		/// <summary>
		/// Same upsert as SaveTabsSettings for the site collection with the given GUID.
		/// </summary>
		internal static void SaveTabsSettingsByGuid(Guid siteGuid, string title, string tabTheme, bool? hideEmptyTabs, bool? tabAsBlock)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetTabsSettingsListById(siteGuid);
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						SPListItem item = items[0];
						item[TabThemeColumn] = tabTheme;
						item[HideEmptyTabsColumn] = hideEmptyTabs;
						item[TabAsBlockColumn] = tabAsBlock;
						item.Update();
					}
					else
					{
						SPListItem newItem = settingsList.Items.Add();
						newItem["Title"] = title;
						newItem[TabThemeColumn] = tabTheme;
						newItem[HideEmptyTabsColumn] = hideEmptyTabs;
						newItem[TabAsBlockColumn] = tabAsBlock;
						newItem.Update();
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
		}

		/// <summary>
		/// Writes the allowed groups and users strings to the tabs settings item with this title,
		/// creating the item when none exists; the other columns of an existing item are kept.
		/// </summary>
		internal static void SaveSettingsAllowed(string title, string allowedGroups, string allowedUsers)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList settingsList = FormExtenderHelper.EnsureTabsSettingsList(web);
						if (settingsList != null)
						{
							settingsList.ParentWeb.AllowUnsafeUpdates = true;
							string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";

							SPQuery spQuery = new SPQuery();
							spQuery.Query = query;
							SPListItemCollection items = settingsList.GetItems(spQuery);
							if (items != null && items.Count > 0)
							{
								SPListItem item = items[0];

								item[SettingsAllowedGroupsColumn] = allowedGroups;
								item[SettingsAllowedUsersColumn] = allowedUsers;


								item.Update();
							}
							else
							{
								SPListItem newItem = settingsList.Items.Add();
								newItem["Title"] = title;

								newItem[SettingsAllowedGroupsColumn] = allowedGroups;
								newItem[SettingsAllowedUsersColumn] = allowedUsers;

								newItem.Update();
							}
							settingsList.ParentWeb.AllowUnsafeUpdates = false;
						}
					}
				}
			});
		}

		/// <summary>
		/// Same upsert as SaveSettingsAllowed for the site collection with the given GUID.
		/// </summary>
		internal static void SaveSettingsAllowedByGuid(Guid siteGuid, string title, string allowedGroups, string allowedUsers)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetTabsSettingsListById(siteGuid);
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						SPListItem item = items[0];

						item[SettingsAllowedGroupsColumn] = allowedGroups;
						item[SettingsAllowedUsersColumn] = allowedUsers;


						item.Update();
					}
					else
					{
						SPListItem newItem = settingsList.Items.Add();
						newItem["Title"] = title;

						newItem[SettingsAllowedGroupsColumn] = allowedGroups;
						newItem[SettingsAllowedUsersColumn] = allowedUsers;

						newItem.Update();
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
		}

		/// <summary>
		/// Writes the title placement flag and border colors to the tabs settings item with this
		/// title, creating the item when none exists.
		/// </summary>
		internal static void SaveFieldsAlignment(string title, bool placeFieldTitleOverValue, string topBorderColor, string leftBorderColor)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList settingsList = FormExtenderHelper.EnsureTabsSettingsList(web);
						if (settingsList != null)
						{
							settingsList.ParentWeb.AllowUnsafeUpdates = true;

							string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";
							SPQuery spQuery = new SPQuery();
							spQuery.Query = query;
							SPListItemCollection items = settingsList.GetItems(spQuery);
							if (items != null && items.Count > 0)
							{
								SPListItem item = items[0];
								item[PlaceFieldTitleOverValueColumn] = placeFieldTitleOverValue;
								item[TopBorderColorColumn] = topBorderColor;
								item[LeftBorderColorColumn] = leftBorderColor;
								item.Update();


							}
							else
							{
								Microsoft.SharePoint.SPListItem newItem = settingsList.Items.Add();
								newItem["Title"] = title;
								newItem[PlaceFieldTitleOverValueColumn] = placeFieldTitleOverValue;
								newItem[TopBorderColorColumn] = topBorderColor;
								newItem[LeftBorderColorColumn] = leftBorderColor;
								newItem.Update();
							}
							settingsList.ParentWeb.AllowUnsafeUpdates = false;
						}
					}
				}
			});
		}

		/// <summary>
		/// Writes visibility, permission and filter values to the tab with this ID, or creates a
		/// new tab with the given title when no such ID exists.
		/// </summary>
		internal static void SaveTabPermissions(int tabId, string title, bool showOnViewForm, string viewAllowedUsers, string viewAllowedGroups, bool showOnEditForm, string editAllowedUsers, string editAllowedGroups, bool showOnNewForm, string newAllowedUsers, string newAllowedGroups, string viewCamlFilter, string editCamlFilter)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList tabsList = FormExtenderHelper.EnsureTabsList(web);
						if (tabsList != null)
						{
							tabsList.ParentWeb.AllowUnsafeUpdates = true;
							// GetItemById throws for an unknown ID; the empty catch leaves tab
							// null so the insert branch runs.
							SPListItem tab = null;
							try
							{
								tab = tabsList.GetItemById(tabId);
							}
							catch
							{
							}
							if (tab != null)
							{
								tab[TabShowOnViewFormColumn] = showOnViewForm;
								tab[TabViewAllowedGroupsColumn] = viewAllowedGroups;
								tab[TabViewAllowedUsersColumn] = viewAllowedUsers;
								tab[TabShowOnEditFormColumn] = showOnEditForm;
								tab[TabEditAllowedGroupsColumn] = editAllowedGroups;
								tab[TabEditAllowedUsersColumn] = editAllowedUsers;
								tab[TabShowOnNewFormColumn] = showOnNewForm;
								tab[TabNewAllowedGroupsColumn] = newAllowedGroups;
								tab[TabNewAllowedUsersColumn] = newAllowedUsers;
								tab[TabViewCamlFilterColumn] = viewCamlFilter;
								tab[TabEditCamlFilterColumn] = editCamlFilter;
								tab.Update();
							}
							else
							{
								// The new tab gets its title and the permission values only;
								// VTabOrder and VListId are not written here.
								tab = tabsList.Items.Add();
								tab["Title"] = title;
								tab[TabShowOnViewFormColumn] = showOnViewForm;
								tab[TabViewAllowedGroupsColumn] = viewAllowedGroups;
								tab[TabViewAllowedUsersColumn] = viewAllowedUsers;
								tab[TabShowOnEditFormColumn] = showOnEditForm;
								tab[TabEditAllowedGroupsColumn] = editAllowedGroups;
								tab[TabEditAllowedUsersColumn] = editAllowedUsers;
								tab[TabShowOnNewFormColumn] = showOnNewForm;
								tab[TabNewAllowedGroupsColumn] = newAllowedGroups;
								tab[TabNewAllowedUsersColumn] = newAllowedUsers;
								tab[TabViewCamlFilterColumn] = viewCamlFilter;
								tab[TabEditCamlFilterColumn] = editCamlFilter;
								tab.Update();
							}

							tabsList.ParentWeb.AllowUnsafeUpdates = false;
						}
					}
				}
			});
		}


		/// <summary>
		/// Same update-or-insert as SaveTabPermissions for the site collection with the given GUID.
		/// </summary>
		internal static void SaveTabPermissionsByGuid(Guid siteGuid, int tabId, string title, bool showOnViewForm, string viewAllowedUsers, string viewAllowedGroups, bool showOnEditForm, string editAllowedUsers, string editAllowedGroups, bool showOnNewForm, string newAllowedUsers, string newAllowedGroups, string viewCamlFilter, string editCamlFilter)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList tabsList = FormExtenderHelper.GetTabsListById(siteGuid);
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem tab = null;
					try
					{
						tab = tabsList.GetItemById(tabId);
					}
					catch
					{
					}
					if (tab != null)
					{
						tab[TabShowOnViewFormColumn] = showOnViewForm;
						tab[TabViewAllowedGroupsColumn] = viewAllowedGroups;
						tab[TabViewAllowedUsersColumn] = viewAllowedUsers;
						tab[TabShowOnEditFormColumn] = showOnEditForm;
						tab[TabEditAllowedGroupsColumn] = editAllowedGroups;
						tab[TabEditAllowedUsersColumn] = editAllowedUsers;
						tab[TabShowOnNewFormColumn] = showOnNewForm;
						tab[TabNewAllowedGroupsColumn] = newAllowedGroups;
						tab[TabNewAllowedUsersColumn] = newAllowedUsers;
						tab[TabViewCamlFilterColumn] = viewCamlFilter;
						tab[TabEditCamlFilterColumn] = editCamlFilter;
						tab.Update();
					}
					else
					{
						tab = tabsList.Items.Add();
						tab["Title"] = title;
						tab[TabShowOnViewFormColumn] = showOnViewForm;
						tab[TabViewAllowedGroupsColumn] = viewAllowedGroups;
						tab[TabViewAllowedUsersColumn] = viewAllowedUsers;
						tab[TabShowOnEditFormColumn] = showOnEditForm;
						tab[TabEditAllowedGroupsColumn] = editAllowedGroups;
						tab[TabEditAllowedUsersColumn] = editAllowedUsers;
						tab[TabShowOnNewFormColumn] = showOnNewForm;
						tab[TabNewAllowedGroupsColumn] = newAllowedGroups;
						tab[TabNewAllowedUsersColumn] = newAllowedUsers;
						tab[TabViewCamlFilterColumn] = viewCamlFilter;
						tab[TabEditCamlFilterColumn] = editCamlFilter;
						tab.Update();
					}

					tabsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
		}

		/// <summary>
		/// Updates theme and flags of the tabs settings item whose item ID is passed as tabId;
		/// nothing happens when no such item exists.
		/// </summary>
		internal static void UpdateTabsSettingsById(int tabId, string tabTheme, bool? hideEmptyTabs, bool? tabAsBlock)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetTabsSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					SPListItem item = null;
					try
					{
						// An unknown ID throws here and leaves item null, which skips the update.
						item = settingsList.GetItemById(tabId);
					}
					catch
					{
					}
					if (item != null)
					{
						item[TabThemeColumn] = tabTheme;
						item[HideEmptyTabsColumn] = hideEmptyTabs;
						item[TabAsBlockColumn] = tabAsBlock;
						item.Update();
					}

					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});

		}

		/// <summary>
		/// Returns the first tabs settings item with this exact title, or null.
		/// </summary>
		internal static SPListItem GetTabsSettingsItemByTitle(string title)
		{
			SPListItem item = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = FormExtenderHelper.GetTabsSettingsList();
				if (settingsList != null)
				{
					settingsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = settingsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						item = items[0];
					}
					settingsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return item;
		}

		/// <summary>
		/// Caller-web version of GetTabsSettingsItemByTitle; the list is ensured first, so it is
		/// created on the caller's web when missing.
		/// </summary>
		internal static SPListItem FindTabsSettingsItem(SPWeb web, string title)
		{
			SPListItem item = null;
			SPList settingsList = FormExtenderHelper.EnsureTabsSettingsList(web);

			if (web != null && settingsList != null)
			{
				web.AllowUnsafeUpdates = true;
				string query = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(title) + @"</Value></Eq></Where>";

				SPQuery spQuery = new SPQuery();
				spQuery.Query = query;
				SPListItemCollection items = settingsList.GetItems(spQuery);
				if (items != null && items.Count > 0)
				{
					item = items[0];
				}
				web.AllowUnsafeUpdates = false;
			}
			return item;
		}

		/// <summary>
		/// Returns the tabs of one list unsorted, or null when the list has no tabs, unlike
		/// LoadTabTable, which returns an empty table.
		/// </summary>
		internal static DataTable LoadTabsTable(string listId)
		{
			DataTable table = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList tabsList = FormExtenderHelper.GetTabsList();
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					string query = @"<Where><Eq><FieldRef Name=""VListId"" /><Value Type=""Text"">" + SecurityElement.Escape(listId) + @"</Value></Eq></Where>";

					SPQuery spQuery = new SPQuery();
					spQuery.Query = query;
					SPListItemCollection items = tabsList.GetItems(spQuery);
					if (items != null && items.Count > 0)
					{
						table = items.GetDataTable();
					}
					tabsList.ParentWeb.AllowUnsafeUpdates = false;
				}
			});
			return table;

		}

		/// <summary>
		/// Caller-web version of LoadTabsTable with the same null result for a list without tabs.
		/// </summary>
		internal static DataTable LoadTabsTableForList(SPWeb web, string listId)
		{
			DataTable table = null;
			SPList tabsList = FormExtenderHelper.EnsureTabsList(web);
			if (tabsList != null)
			{
				web.AllowUnsafeUpdates = true;
				string query = @"<Where><Eq><FieldRef Name=""VListId"" /><Value Type=""Text"">" + SecurityElement.Escape(listId) + @"</Value></Eq></Where>";

				SPQuery spQuery = new SPQuery();
				spQuery.Query = query;
				SPListItemCollection items = tabsList.GetItems(spQuery);
				if (items != null && items.Count > 0)
				{
					table = items.GetDataTable();
				}
				web.AllowUnsafeUpdates = false;
			}
			return table;
		}

		/// <summary>
		/// Returns the tab with this ID or null when the ID does not exist.
		/// </summary>
		internal static SPListItem GetTabItem(int tabId)
		{
			SPListItem item = null;
			SPSecurity.RunWithElevatedPrivileges(delegate()
						{
				SPList tabsList = FormExtenderHelper.GetTabsList();
				if (tabsList != null)
				{
					tabsList.ParentWeb.AllowUnsafeUpdates = true;
					try
					{
						item = tabsList.GetItemById(tabId);
					}
					catch
					{
					}
					tabsList.ParentWeb.AllowUnsafeUpdates = false;
				}

			});

			return item;
		}

		/// <summary>
		/// Caller-web version of GetTabItem, returning null when the ID does not exist.
		/// </summary>
		internal static SPListItem GetTabItemOrNull(SPWeb web, int tabId)
		{
			SPListItem item = null;
			SPList tabsList = FormExtenderHelper.EnsureTabsList(web);
			if (tabsList != null)
			{
				web.AllowUnsafeUpdates = true;
				try
				{
					item = tabsList.GetItemById(tabId);
				}
				catch
				{
				}
				web.AllowUnsafeUpdates = false;
			}
			return item;
		}

		/// <summary>
		/// On feature deactivation, removes every FormExtenderWebPart from the display, new and
		/// edit forms of each list named in the settings list; failures for one list do not stop
		/// the others.
		/// </summary>
		internal static void CleanupOnFeatureDeactivating(SPFeatureReceiverProperties receiverProperties)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPList settingsList = null;
				// The feature may be scoped to a site collection or to a web; either way the site
				// collection's URL is what gets opened.
				SPSite featureSite = receiverProperties.Feature.Parent as SPSite;
				string siteUrl = "";
				if (featureSite == null)
				{
					SPWeb featureWeb = receiverProperties.Feature.Parent as SPWeb;
					if (featureWeb != null)
					{
						siteUrl = featureWeb.Site.Url;
					}
				}
				else
				{
					siteUrl = featureSite.Url;
				}
				// OpenWeb on a site built from the site URL gives the top-level web, where the
				// settings list lives.
				using (SPSite site = new SPSite(siteUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{

						try
						{
							// A missing settings list throws here and is treated as nothing to
							// clean up.
							settingsList = web.Lists[SettingsListName];
						}
						catch
						{
							//List does not exist
							settingsList = null;
						}
					}
				}

				// Only a settings list with items leads to any cleanup.
				if (settingsList != null)
				{
					if (settingsList.ItemCount > 0)
					{

						// All settings items are loaded at once; only two columns are used.
						DataTable table = settingsList.Items.GetDataTable();
						DataView view = new DataView(table);
						// ToTable with true keeps distinct pairs only, so several fields of the
						// same list give one row; the same list with two different autocomplete
						// web URLs gives two rows.
						string[] columns = { "VListId", AutocompleteListWebUrlColumn };
						table = view.ToTable(true, columns);
						foreach (DataRow row in table.Rows)
						{
							// The list is looked up in the site URL unless the row names an
							// autocomplete web URL, in which case that web is opened instead.
							string webUrl = siteUrl;
							if (!string.IsNullOrEmpty(row[AutocompleteListWebUrlColumn].ToString()))
							{
								webUrl = row[AutocompleteListWebUrlColumn].ToString();
							}
							try
							{
								using (SPSite rowSite = new SPSite(webUrl))
								{
									using (SPWeb rowWeb = rowSite.OpenWeb())
									{
										try
										{
											rowWeb.AllowUnsafeUpdates = true;
											// A VListId that is not a GUID, or a list missing from
											// the opened web, throws and is silently skipped by
											// the inner catch.
											Guid listGuid = new Guid(row[ListIdColumn].ToString());
											SPList list = rowWeb.Lists[listGuid];
											string displayFormUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
											SPFile displayFormFile = rowWeb.GetFile(displayFormUrl);
											// The shared scope is used so web parts added for all
											// users are found and removed.
											SPLimitedWebPartManager displayFormManager = displayFormFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
											if (displayFormManager.WebParts != null && displayFormManager.WebParts.Count > 0)
											{
												// Walking backwards keeps DeleteWebPart from
												// shifting the indexes of parts not yet checked.
												for (int partIndex = displayFormManager.WebParts.Count - 1; partIndex >= 0; partIndex--)
												{
													if (displayFormManager.WebParts[partIndex] is FormExtenderWebPart)
													{
														displayFormManager.DeleteWebPart(displayFormManager.WebParts[partIndex]);

													}
												}
											}
											// The new form is cleaned in the same way as the
											// display form.
											string newFormUrl = list.Forms[PAGETYPE.PAGE_NEWFORM].Url;
											SPFile newFormFile = rowWeb.GetFile(newFormUrl);
											SPLimitedWebPartManager newFormManager = newFormFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
											if (newFormManager.WebParts != null && newFormManager.WebParts.Count > 0)
											{
												for (int partIndex = newFormManager.WebParts.Count - 1; partIndex >= 0; partIndex--)
												{
													if (newFormManager.WebParts[partIndex] is FormExtenderWebPart)
													{
														newFormManager.DeleteWebPart(newFormManager.WebParts[partIndex]);

													}
												}
											}
											// The edit form is cleaned last, in the same way as
											// the other two forms.
											string editFormUrl = list.Forms[PAGETYPE.PAGE_EDITFORM].Url;
											SPFile editFormFile = rowWeb.GetFile(editFormUrl);
											SPLimitedWebPartManager editFormManager = editFormFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
											if (editFormManager.WebParts != null && editFormManager.WebParts.Count > 0)
											{
												for (int partIndex = editFormManager.WebParts.Count - 1; partIndex >= 0; partIndex--)
												{
													if (editFormManager.WebParts[partIndex] is FormExtenderWebPart)
													{
														editFormManager.DeleteWebPart(editFormManager.WebParts[partIndex]);

													}
												}
											}
											// Reached only when all three forms were handled
											// without an exception.
											rowWeb.AllowUnsafeUpdates = false;
										}
										catch
										{
										}
									}

								}
							}
							catch(Exception ex)
							{
								// Only failures to open the site or web reach this handler; they
								// are logged with the URL tried and the exception text, and the
								// loop goes on with the next row.
								TraceHelper.LogFormExtenderMessage("VFE site url: " + webUrl + "; Exception: " + ex.ToString());
							}
						}
					}

				}
			});
		}
	}
}
