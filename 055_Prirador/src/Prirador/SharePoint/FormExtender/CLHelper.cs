/*
 * Provides a static facade for configuring a list's form extender: adding tabs, saving field, tab
 * and permission settings, and installing the extender. Each method forwards its arguments
 * unchanged and in the same order to FormExtenderHelper or VFESettingsControl, so all validation
 * and storage happen in those callees. The class holds no state and requires no call order of its
 * own.
 */
using System;

namespace Prirador.SharePoint.FormExtender
{
    public static class CLHelper
    {
        /// <summary>
        /// Returns the int that AddTabByGuid produces unchanged. The list is identified here by a
        /// string id, while AddFormExtender takes a Guid.
        /// </summary>
        public static int AddListTab(Guid siteId, string tabName, int tabOrder, string listId)
        {
            return FormExtenderHelper.AddTabByGuid(siteId, tabName, tabOrder, listId);
        }

        /// <summary>
        /// Passes all 29 arguments straight through. Nullable ints are not defaulted, so null and
        /// zero reach SaveFieldSettingsByGuid as different values. Keep the argument order when
        /// editing, because many neighbouring parameters share a type and a swap would still
        /// compile.
        /// </summary>
        public static bool AddFieldSettings(Guid siteId, string listId, string fieldName, string fieldId, string tabId,
            string tooltip, bool replaceDatePicker, bool showOnViewForm, bool showOnNewForm, bool showOnEditForm,
            bool useAutocomplete, bool useAutosuggestion, string autocompleteListWebUrl, string autocompleteListId,
            string autocompleteFieldId, string viewFieldGroups, string viewFieldUsers, string newFieldGroups,
            string newFieldUsers, string editFieldGroups, string editFieldUsers, int? validatorId, int? fieldOrder,
            int? rowIndexInTab, bool showOnlyAllowedItems, int? fieldLabelColumnWidth, int? fieldValueColumnWidth,
            string fieldViewCamlFilter, string fieldEditCamlFilter)
        {
            return
                FormExtenderHelper.SaveFieldSettingsByGuid(siteId, listId, fieldName, fieldId,
                    tabId, tooltip, replaceDatePicker, showOnViewForm, showOnNewForm, showOnEditForm, useAutocomplete,
                    useAutosuggestion, autocompleteListWebUrl,
                    autocompleteListId, autocompleteFieldId, viewFieldGroups, viewFieldUsers, newFieldGroups,
                    newFieldUsers, editFieldGroups,
                    editFieldUsers, validatorId, fieldOrder, rowIndexInTab, showOnlyAllowedItems, fieldLabelColumnWidth,
                    fieldValueColumnWidth, fieldViewCamlFilter, fieldEditCamlFilter);
        }

        /// <summary>
        /// Null flags are forwarded as null rather than being turned into false.
        /// </summary>
        public static void AddTabSettings(Guid siteId, string listId, string tabTheme, bool? hideEmptyTabs, bool? tabsAsBlock)
        {
            FormExtenderHelper.SaveTabsSettingsByGuid(siteId, listId, tabTheme, hideEmptyTabs, tabsAsBlock);
        }

        /// <summary>
        /// This overload has the same name as the previous one but differs by its two string
        /// parameters. It saves allowed groups and users through SaveSettingsAllowedByGuid.
        /// </summary>
        public static void AddTabSettings(Guid siteId, string listId, string allowedGroups, string allowedUsers)
        {
            FormExtenderHelper.SaveSettingsAllowedByGuid(siteId, listId,
                allowedGroups,
                allowedUsers);
        }

        /// <summary>
        /// For each form, users come before groups here, while AddFieldSettings takes groups first;
        /// match them carefully when calling both.
        /// </summary>
        public static void AddTabSecurity(Guid siteId, int id, string listId, bool showOnViewForm, string viewAllowedUsers, string viewAllowedGroups,
            bool showOnEditForm, string editAllowedUsers, string editAllowedGroups, bool showOnNewForm, string newAllowedUsers, string newAllowedGroups,
            string viewTabCamlFilter, string editTabCamlFilter)
        {
            FormExtenderHelper.SaveTabPermissionsByGuid(siteId, id, listId, showOnViewForm, viewAllowedUsers, viewAllowedGroups, showOnEditForm, editAllowedUsers,
                editAllowedGroups, showOnNewForm, newAllowedUsers, newAllowedGroups,  viewTabCamlFilter, editTabCamlFilter);
        }

        public static void AddFormExtender(string webUrl, Guid listId)
        {
            VFESettingsControl.InstallExtenderForList(webUrl, listId);
        }
    }
}
