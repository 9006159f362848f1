/*
 * When the feature is activated, this creates a hidden generic list on the site collection's root
 * web, with seven text columns: WebUrl, ListId, ListName, InternalName, ColumnName, ColumnType and
 * Scope. It does this only if no list with that title exists yet. The other handlers make no
 * changes. The mask field editor later reads rows from this list by ListId and InternalName to
 * find the saved Scope.
 */
namespace Prirador.SharePoint.CustomMask.FeatureCode {
    using Microsoft.SharePoint;
    using System;
    using System.Runtime.InteropServices;
    
    public class CustomMaskFeature : SPFeatureReceiver {
        
        public override void FeatureActivated(SPFeatureReceiverProperties properties) {
            SPSecurity.RunWithElevatedPrivileges(delegate () {
                // Casting Feature.Parent to SPSite requires a site-collection-scoped feature.
                // Opening a new SPSite from its id inside the elevated delegate makes the objects
                // used here run with elevated rights.
                using (SPSite site = new SPSite(((SPSite)(properties.Feature.Parent)).ID)) {
                    using (SPWeb web = site.RootWeb) {
                        // The list is found by its title; when it already exists, activation does
                        // nothing, so activating again keeps the existing rows.
                        if (!web.ListExists("Prirador Custom Identifier Storage list")) {
                            Guid lstid = web.Lists.Add("Prirador Custom Identifier Storage list", "Prirador Custom Identifier Storage list", SPListTemplateType.GenericList);
                            // The columns are added to the list fetched by the id that Add
                            // returned.
                            SPList list = web.Lists[lstid];
                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "WebUrl"));
                            
                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ListId"));
                            
                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ListName"));
                            
                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "InternalName"));
                            
                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ColumnName"));

                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ColumnType"));
                            
                            // Add field
                            list.Fields.Add(list.Fields.CreateNewField(SPFieldType.Text.ToString(), "Scope"));

                            // Hidden
                            list.Hidden = true;
                            // Update saves the new columns and the Hidden flag. Because the list
                            // is hidden, list pickers that skip hidden lists leave it out, such as
                            // the one in FieldListNameEditor.
                            list.Update();

                            web.Update();
                        }

                    }
                }
            });

        }
        
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
            SPSecurity.RunWithElevatedPrivileges(delegate () {
                using (SPSite site = new SPSite(((SPSite)(properties.Feature.Parent)).ID)) {
                    using (SPWeb web = site.RootWeb) {
                    }
                }
            });
        }
        
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) {
        }
        
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {
        }
    }
}
