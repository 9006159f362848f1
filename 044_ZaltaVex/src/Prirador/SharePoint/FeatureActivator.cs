/*
 * On activation at site-collection scope, provisions two generic lists on the root web. The first
 * records tag lists, with read-only text columns for the web, site name, list name and URLs. The
 * second holds tagging settings and is seeded with one item of default values. Each creator first
 * looks its list up by the resource title, and only the exception from a failed lookup leads to
 * creation, so a list that already exists is left as it is. Deactivation, install and uninstall do
 * nothing, so both lists and their data outlive the feature.
 */
using System;
using Microsoft.SharePoint;
using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint
{
    public class FeatureActivator : SPFeatureReceiver
    {
        Guid featureGUIDObject = Guid.NewGuid();

        /// <summary>
        /// Defaults written into the single settings item only when the settings list is first
        /// created; later edits to the list are not overwritten by these values.
        /// </summary>
        int _maxTagCount = 50;
        int _maxAutocomplete = 10;
        int _minFontSize = 6;
        int _maxFontSize = 16;
        string _allowAddNewLists = "yes";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The cast holds only when the feature is scoped to a site collection, where Parent is
            // an SPSite; any other scope throws InvalidCastException here.
            SPSite TopLevelSPSite = (SPSite)properties.Feature.Parent;

            SPWeb TopLevelSPWeb = TopLevelSPSite.RootWeb;

            // Lets the list and field changes below run without form digest validation, as they
            // may during activation outside a posted page.
            TopLevelSPWeb.AllowUnsafeUpdates = true;

            // The two lists do not depend on each other, so this order is not required.
            CreateListOfTagLists(TopLevelSPWeb);
            CreateSettingsList(TopLevelSPWeb);
        }

        /// <summary>
        /// Nothing is removed, so on reactivation both lookups find the existing lists and skip all
        /// provisioning.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        { 
        
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        { 
        
        }

        private void CreateListOfTagLists(SPWeb oWeb)
        {
             SPList list;
             // SPListCollection's string indexer throws when no list has that title, so the catch
             // block is the creation path rather than error handling.
             try
             {
                 list = oWeb.Lists[TaggingResources.TagListsList];
             }
             catch
             {
                 // Created under a fixed internal name so the list URL does not depend on resource
                 // text; it is then fetched by that name and given its display title, which is
                 // saved by list.Update below.
                 oWeb.Lists.Add("TagListsList", "", SPListTemplateType.GenericList);
                
                list = oWeb.Lists["TagListsList"];
                list.Title = TaggingResources.TagListsList;

                // Renames the built-in Title column so it reads as the tag list's name; Update
                // runs only when the text differs.
                SPField fld = list.Fields.GetFieldByInternalName("Title");
                if (fld.Title != TaggingResources.TagsListName)
                {
                    fld.Title = TaggingResources.TagsListName;
                    fld.Update();
                }
                // CreateNewField returns an unattached field; it joins the list only if no column
                // with that name exists yet. This web column is also hidden from forms and views.
                SPField fldWeb = list.Fields.CreateNewField("Text", TaggingResources.TagsListWeb);
                if (!list.Fields.ContainsField(TaggingResources.TagsListWeb))
                {
                    fldWeb.ReadOnlyField = true;
                    fldWeb.Hidden = true;
                    list.Fields.Add(fldWeb);
                }

                SPField fldSite = list.Fields.CreateNewField("Text", TaggingResources.SiteNameField);
                if (!list.Fields.ContainsField(TaggingResources.SiteNameField))
                {
                    fldSite.ReadOnlyField = true;
                    list.Fields.Add(fldSite);
                }

                SPField fldListName = list.Fields.CreateNewField("Text", TaggingResources.ListNameField);
                if (!list.Fields.ContainsField(TaggingResources.ListNameField))
                {
                    fldListName.ReadOnlyField = true;
                    list.Fields.Add(fldListName);
                }

                SPField fldSiteUrl = list.Fields.CreateNewField("Text", TaggingResources.SiteUrlField);
                if (!list.Fields.ContainsField(TaggingResources.SiteUrlField))
                {
                    fldSiteUrl.ReadOnlyField = true;
                    list.Fields.Add(fldSiteUrl);
                }

                SPField fldListUrl = list.Fields.CreateNewField("Text", TaggingResources.ListUrlField);
                if (!list.Fields.ContainsField(TaggingResources.ListUrlField))
                {
                    fldListUrl.ReadOnlyField = true;
                    list.Fields.Add(fldListUrl);
                }

                SPField fldListInUse = list.Fields.CreateNewField("Text", TaggingResources.TagsListInUse);
                if (!list.Fields.ContainsField(TaggingResources.TagsListInUse))
                {
                    fldListUrl.ReadOnlyField = true;
                    list.Fields.Add(fldListInUse);
                }
                
                // This single Update saves the new title and the content-type setting together.
                list.ContentTypesEnabled = true;
                list.Update();
             }

        }

        /// <summary>
        /// Follows the same lookup-then-create pattern as CreateListOfTagLists, keyed on the
        /// settings list title.
        /// </summary>
        private void CreateSettingsList(SPWeb oWeb)
        {
            SPList list;
            try
            {
                list = oWeb.Lists[TaggingResources.TaggingSettingsList];
            }
            catch
            {
                oWeb.Lists.Add("TaggingSettingsList", "", SPListTemplateType.GenericList);

                list = oWeb.Lists["TaggingSettingsList"];
                list.Title = TaggingResources.TaggingSettingsList;

                // Every settings column is plain text, so readers of this list get each value back
                // as a string and must parse numbers themselves.
                SPField fldAllowAdd = list.Fields.CreateNewField("Text", TaggingResources.FldAllowAddLists);
                if (!list.Fields.ContainsField(TaggingResources.FldAllowAddLists))
                {
                    list.Fields.Add(fldAllowAdd);
                }

                SPField fldAutoLists = list.Fields.CreateNewField("Text", TaggingResources.FldAutoCompleteListCount);
                if (!list.Fields.ContainsField(TaggingResources.FldAutoCompleteListCount))
                {
                    list.Fields.Add(fldAutoLists);
                }

                SPField fldDelimitor = list.Fields.CreateNewField("Text", TaggingResources.FldDelimitor);
                if (!list.Fields.ContainsField(TaggingResources.FldDelimitor))
                {
                    list.Fields.Add(fldDelimitor);
                }

                SPField fldHelpString = list.Fields.CreateNewField("Text", TaggingResources.FldHelpString);
                if (!list.Fields.ContainsField(TaggingResources.FldHelpString))
                {
                    list.Fields.Add(fldHelpString);
                }

                SPField fldMaxTags = list.Fields.CreateNewField("Text", TaggingResources.FldMaxTagCount);
                if (!list.Fields.ContainsField(TaggingResources.FldMaxTagCount))
                {
                    list.Fields.Add(fldMaxTags);
                }

                // The show-all-tags and help-string columns get no value in the seed item below
                // and start empty.
                SPField fldShowAllTags = list.Fields.CreateNewField("Text", TaggingResources.FldShowAllTags);
                if (!list.Fields.ContainsField(TaggingResources.FldShowAllTags))
                {
                    list.Fields.Add(fldShowAllTags);
                }

                SPField fldMaxTagSize = list.Fields.CreateNewField("Text", TaggingResources.FldMaxFontSize);
                if (!list.Fields.ContainsField(TaggingResources.FldMaxFontSize))
                {
                    list.Fields.Add(fldMaxTagSize);
                }

                SPField fldMinTagSize = list.Fields.CreateNewField("Text", TaggingResources.FldMinFontSize);
                if (!list.Fields.ContainsField(TaggingResources.FldMinFontSize))
                {
                    list.Fields.Add(fldMinTagSize);
                }

                // Exactly one item titled "settings" is added, and only on first creation, so
                // settings a user has changed survive reactivation.
                SPListItem newItem = list.Items.Add();

                newItem["Title"] = "settings";
                newItem[TaggingResources.FldMaxTagCount] = _maxTagCount;
                newItem[TaggingResources.FldAutoCompleteListCount] = _maxAutocomplete;
                newItem[TaggingResources.FldMinFontSize] = _minFontSize;
                newItem[TaggingResources.FldMaxFontSize] = _maxFontSize;
                newItem[TaggingResources.FldAllowAddLists] = _allowAddNewLists;
                // The semicolon is the default tag delimiter stored for new installs.
                newItem[TaggingResources.FldDelimitor] = ";";
                newItem.Update();

                // Saves the list title assigned above; the seed item was already committed by its
                // own Update.
                list.Update();

            }
        }
    }
}
