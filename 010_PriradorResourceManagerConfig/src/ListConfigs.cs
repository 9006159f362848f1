/*
 * Defines four fixed list configurations as shared static instances and collects them in one
 * array. Three of them are hidden generic lists with their own columns. The fourth is a visible
 * task list that adds no columns and shows only the template's built-in ones. Each extra column is
 * given as a SharePoint field schema XML string with a fixed ID, and each list defines exactly one
 * view. The readonly modifier fixes only the field references: the ListConfig objects, their
 * arrays, dictionaries and collections can still be changed, and any change is seen by every user
 * of these instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.SharePoint;

namespace Prirador.ResourceManager.Config
{
    public class ListConfigs
    {
        /// <summary>
        /// The Users column is a required user field that accepts several users (Mult=TRUE) and
        /// looks them up in UserInfo. WebPartID is plain text. Its view lists only these two
        /// columns, without Title.
        /// </summary>
        public static readonly ListConfig
           AdminUsersList = new ListConfig
                                 {
                                     DisplayName = "PriradorRUAdminUsers",
                                     Name = "PriradorRUAdminUsers",
                                     Description = "Contains user permisions for Prirador Resource Manager",
                                     Hidden = true,
                                     Type = (int)SPListTemplateType.GenericList,
                                     Fields = new string[]
                                                  {
                                "<Field ID=\"{fa564e0f-0c70-4ab9-b863-0177e6ddd212}\" Type=\"UserMulti\" Name=\"Users\" Mult=\"TRUE\" DisplayName=\"Users\"  Required=\"TRUE\" SourceID=\"http://schemas.microsoft.com/sharepoint/v3\" StaticName=\"Users\" MaxLength=\"255\" List=\"UserInfo\" />",
                                "<Field ID=\"{17263e41-3077-11da-818b-c287eab74642}\" Name=\"WebPartID\"  DisplayName=\"WebPartID\" Type=\"Text\" />",
                            },
                                     Views = new Dictionary<string, StringCollection> {{"PriradorRUAdminUsers View", new StringCollection(){"Users", "WebPartID"}}}
                                 };

        /// <summary>
        /// Settings is a Note (multi-line text) column. The view puts the generic list's built-in
        /// Title column before Settings and WebPartID.
        /// </summary>
        public static readonly ListConfig
           DataSourcesList = new ListConfig
                                 {
                                     DisplayName = "PriradorRUDataSources",
                                     Name = "PriradorRUDataSources",
                                     Description = "Contains settings for data sources of Prirador Resource Manager",
                                     Hidden = true,
                                     Type = (int)SPListTemplateType.GenericList,
                                     Fields = new string[]
                                                  {
                                "<Field Name=\"Settings\" ID=\"{27263e40-3077-41da-818b-c287eab74642}\" DisplayName=\"Settings\" Type=\"Note\"  />",
                                "<Field Name=\"WebPartID\" ID=\"{17263e40-3077-41da-818b-c287eab74642}\" DisplayName=\"WebPartID\" Type=\"Text\" />",
                            },
                                     Views = new Dictionary<string, StringCollection> {{"PriradorRUDataSources View", new StringCollection(){"Title", "Settings", "WebPartID"}}}
                                 };

        /// <summary>
        /// The only list with Hidden false. Fields is an empty array rather than null. Every view
        /// column, such as Predecessors or PercentComplete, must come from the
        /// TasksWithTimelineAndHierarchy template itself.
        /// </summary>
        public static readonly ListConfig
           DemoList = new ListConfig
                          {
                              DisplayName = "PriradorRUDemo",
                              Name = "PriradorRUDemo",
                              Description = "Demo List for Prirador Resource Manager",
                              Hidden = false,
                              Type = (int)SPListTemplateType.TasksWithTimelineAndHierarchy,
                              Fields = new string[] { },
                              Views = new Dictionary<string, StringCollection> {{"PriradorRUDemo View", new StringCollection(){"Title", "Predecessors", "Priority", "Status", "PercentComplete", "AssignedTo", "Body", "StartDate", "DueDate"}}}
                          };

        /// <summary>
        /// IsDefault is a required Boolean column. Its default of False is given as a nested
        /// Default element, so that field's XML has an explicit closing tag instead of being
        /// self-closing.
        /// </summary>
        public static readonly ListConfig
           DataSettingsList = new ListConfig
                                  {
                                      DisplayName = "PriradorRUSettings",
                                      Name = "PriradorRUSettings",
                                      Description = "Contains settings of Prirador Resource Manager",
                                      Hidden = true,
                                      Type = (int)SPListTemplateType.GenericList,
                                      Fields = new string[]
                                                   {
                                "<Field Name=\"Settings\" ID=\"{45adcbac-44bb-4f67-af4d-07fec749bddf}\" DisplayName=\"Settings\" Type=\"Note\" />",
                                "<Field Name=\"IsDefault\" ID=\"{45adcbac-44bb-4f67-af4d-07fec749bdd1}\" DisplayName=\"IsDefault\" Type=\"Boolean\" Required=\"TRUE\"><Default>False</Default></Field>",
                                "<Field ID=\"{45adcbac-44bb-4f67-af4d-07fec749b1d1}\" Name=\"WebPartID\"  DisplayName=\"WebPartID\" Type=\"Text\" />",
                            },
                                      Views = new Dictionary<string, StringCollection> {{"PriradorRUSettings View", new StringCollection(){"Title", "Settings", "IsDefault", "WebPartID"}}}
                                  };

        /// <summary>
        /// Static field initializers run in the order they appear in the text, so this array must
        /// stay below the four fields it reads. If it were moved above them, all four entries would
        /// be null. Entry order: admin users, data sources, demo, settings.
        /// </summary>
        public static readonly ListConfig[] Lists = new[] { AdminUsersList, DataSourcesList, DemoList, DataSettingsList };
    }
}
