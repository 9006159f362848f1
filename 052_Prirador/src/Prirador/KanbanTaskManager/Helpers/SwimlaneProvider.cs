using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Linq;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using SwimlaneDefinition = Prirador.KanbanTaskManager.Configuration.v3.SwimlaneDefinition;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>
    /// Class, that provides data for swimlanes according to configuration and request parameters
    /// </summary>
    public class SwimlaneProvider
    {
        /// <summary>
        /// Board configuration
        /// </summary>
        public BoardConfig Config { get; private set; }

        /// <summary>
        /// Current site to pull data from
        /// </summary>
        public SPSite Site { get; private set; }

        /// <summary>
        /// View type of the request
        /// </summary>
        public ViewType RequestViewType { get; private set; }

        /// <summary>
        /// Swimlanes configuration
        /// </summary>
        public SwimlaneCollection Swimlanes { get; private set; }

        /// <summary>
        /// Swimlanes collection from the board configuration.
        /// </summary>
        private SwimlaneCollection laneCollection;

        /// <summary>
        /// Make caml to fetch all distincs swimlane values
        /// </summary>
        public static string DistinctCaml = @"<View Scope=""RecursiveAll""><Query><Where><IsNotNull><FieldRef Name='{0}'/></IsNotNull></Where></Query><ViewFields><FieldRef Name='{0}' /></ViewFields><GroupBy Collapse='TRUE' GroupLimit='1'><FieldRef Name='{0}' /></GroupBy></View>";

        /// <summary>
        /// Query for getting items whithout parents
        /// </summary>
        public static string RootTasksCaml = @"<View Scope=""RecursiveAll""><ViewFields><FieldRef Name='{0}' /><FieldRef Name='{1}' /><FieldRef Name='Title' /></ViewFields><Query><Where><IsNull><FieldRef Name='{0}'/></IsNull></Where></Query></View>";
        /// <summary>
        /// Query for getting ordered items
        /// </summary>
        public static string OrderByDesc = @"<View><Query><Where></Where><OrderBy><FieldRef Name=""ID"" Ascending=""False"" /></OrderBy></Query><ViewFields><FieldRef Name='{0}' /></ViewFields></View>";
        /// <summary>
        /// Default SwimlaneProvider constructor
        /// </summary>
        /// <param name="boardConfig">Board configuration</param>
        /// <param name="site">Site to pull data from</param>
        /// <param name="viewType">View type of the request</param>
        public SwimlaneProvider(BoardConfig boardConfig, SPSite site, ViewType viewType)
        {
            Config = boardConfig;
            Site = site;
            RequestViewType = viewType;
            this.laneCollection = boardConfig.Swimlanes;
            // Swimlanes starts as a copy of the configured settings, so SetUserSwimlane and the
            // lane lists below change this request's instance and never boardConfig.Swimlanes.
            Swimlanes = new SwimlaneCollection()
            {
                // copy fields
                AllowDrag = laneCollection.AllowDrag,
                CalculateTotal = laneCollection.CalculateTotal,
                IsDynamic = laneCollection.IsDynamic,
                IsPaging = laneCollection.IsPaging,
                SortType = laneCollection.SortType,
                HideEmpty = laneCollection.HideEmpty,
                Field = laneCollection.Field,
                ShowDefaultDroppingDialog = laneCollection.ShowDefaultDroppingDialog,
                AddDefault = laneCollection.AddDefault,
                isDynamicCollapsedByDefault = laneCollection.isDynamicCollapsedByDefault,
                useColumnScroll = laneCollection.useColumnScroll,
            };
            // swimlanes are not loaded yet
            Swimlanes.Lanes =  null;
        }

        /// <summary>
        /// Get all swimlane data according to configuration and request parameters, at the same type change current values.
        /// </summary>
        /// <param name="swimlane">Code name of the swimlane</param>
        /// <returns>All swimlanes</returns>
        public SwimlaneCollection GetSwimlanes(string swimlane = null)
        {
            // A field name from the request replaces the configured lane field before any lanes
            // are built. Only the first source list is checked, so the field must exist there or
            // GetFieldByInternalName throws.
            if (!string.IsNullOrWhiteSpace(swimlane))
            {
                SourceListData sourceList = Config.Source.Lists.First();
                // get config list
                SPWeb web = Site.OpenWeb(sourceList.URL);
                Guid listId = new Guid(sourceList.ListID);
                SPList list = web.Lists.GetList(listId, false);
                // search if swinlane is valid
                Swimlanes.SetUserSwimlane(new FieldInfo(list.Fields.GetFieldByInternalName(swimlane)));
            }
            // Lanes is null until the first call and is filled at most once per provider. Later
            // calls return the cached lanes even when another swimlane name is passed.
            if (Swimlanes.Lanes == null)
            {
                // In a ParentChild view, lanes always come from parent items, whatever IsDynamic
                // or the lane field say.
                if (RequestViewType == ViewType.ParentChild)
                {
                    // if request is linkedLookup get all lookup item from parent
                    Swimlanes.Lanes = GetParentSwimlanes();
                }
                else if (Swimlanes.IsDynamic && Swimlanes.Field != null && !string.IsNullOrEmpty(Swimlanes.Field.InternalName))
                {
                    // if isDynamic create swimlanes dynamically according to swimlane field type
                    string name = !string.IsNullOrEmpty(Swimlanes.Field.InternalName) ? Swimlanes.Field.InternalName : null;
                    // A field of none of these types (a text field) has no lanes of its own.
                    Swimlanes.Lanes = new List<SwimlaneDefinition>();

                    // These checks are separate ifs rather than else-ifs. If a field matches more
                    // than one type flag, the last match wins, so the order of the checks decides
                    // which builder is used.
                    if (Swimlanes.Field.IsChoiceField || Swimlanes.Field.IsMultiChoiceField)
                    {
                        // if choise get choise swimlanes
                        Swimlanes.Lanes = GetChoiceSwimlanes(name);
                    }
                    if (Swimlanes.Field.IsUserField)
                    {
                        Swimlanes.Lanes = GetUserSwimlanes(name);
                    }
                    if (Swimlanes.Field.IsLookupField)
                    {
                        Swimlanes.Lanes = GetLookupSwimlanes(name);
                    }
                    // Only this branch calls GetItems with an empty name, so it reads the lane
                    // field from Config.Swimlanes. A field chosen in the request is not used here.
                    if (Swimlanes.Field.IsUnclassifiedField)
                    {
                        // otherwise get taxonomy swimlanes
                        Swimlanes.Lanes = GetTaxonomySwimlanes();
                    }
                    if (Swimlanes.Field.IsDateTimeField)
                    {
                        Swimlanes.Lanes = GetDateTimeSwimlanes(name);
                    }
                    if (Swimlanes.Field.IsBooleanField)
                    {
                        // if yes/no get boolean swimlanes
                        Swimlanes.Lanes = GetBooleanSwimlanes();
                    }
                    // if add default swimlane true add it to swimlanes on first place
                    if (Swimlanes.AddDefault)
                        Swimlanes.Lanes.Insert(
                            0, 
                            new SwimlaneDefinition { 
                                IsDefault = true, 
                                Name = "Default ("+Swimlanes.Field.Name+")", 
                                Value = string.Empty });
                }
                else
                {
                    // else get swimlanes from config
                    Swimlanes.Lanes = this.laneCollection.Lanes;
                }
            }
            return Swimlanes;
        }

        /// <summary>
        /// Make date time field swimlanes
        /// </summary>
        /// <param name="dateTimeInternalName">InternalName of the field</param>
        /// <returns>List with swimlanes</returns>
        private List<SwimlaneDefinition> GetDateTimeSwimlanes(string dateTimeInternalName = null)
        {
            List<SwimlaneDefinition> swimlanes = new List<SwimlaneDefinition>();
            HashSet<string> hashset = new HashSet<string>();
            // Each key is the resolved internal name for the field. Items from every source list
            // that share that name are merged under one key.
            Dictionary<string, List<SPListItem>> resultset = GetItems(dateTimeInternalName);
            foreach (string textField in resultset.Keys)
            {
                List<SPListItem> items = resultset[textField];
                foreach (SPListItem item in items)
                {
                    // The raw value, read as a string, is the key for removing duplicates. The
                    // first item found with that value supplies the lane's display text.
                    string lv = item[textField] as string;
                    var displayName = ListItemExtensions.GetFieldDisplayText(item, textField);
                    // A null raw value is a valid HashSet entry, so all items with no value share
                    // one lane.
                    if (!hashset.Contains(lv))
                    {
                        swimlanes.Add(new SwimlaneDefinition() { Name = displayName, Value = lv });
                        hashset.Add(lv);
                    }
                }
            }
            return swimlanes;
        }

        /// <summary>
        /// Make user swimlanes
        /// </summary>
        /// <param name="userInternalName">InternalName of the field</param>
        /// <returns>List with swimlanes</returns>
        private List<SwimlaneDefinition> GetUserSwimlanes(string userInternalName = null)
        {
            List<SwimlaneDefinition> swimlanes = new List<SwimlaneDefinition>();
            HashSet<string> hashset = new HashSet<string>();
            Dictionary<string, List<SPListItem>> resultset = GetItems(userInternalName);
            foreach (string userField in resultset.Keys)
            {
                List<SPListItem> items = resultset[userField];
                foreach (SPListItem item in items)
                {
                    // The lane key starts as the raw "ID;#Name" text. When the value resolves to a
                    // single user, the login name becomes the key, so the same user gets one lane even
                    // across several source lists.
                    string login = item[userField] as string;
                    string altValue = string.Empty;
                    // The field is resolved by the lane field's name on each item's own field
                    // collection, because the same column can differ between source lists.
                    SPFieldUserValue fuv = FieldHelper.GetFieldByInternalNameOrTitle(item.Fields, Swimlanes.GetFieldInternalName()).GetFieldValue(login) as SPFieldUserValue;
                    if (fuv != null && fuv.User != null)
                    {
                        login = fuv.User.LoginName;
                        // AltValue keeps the "ID;#Name" form so a lane can also be matched on the
                        // raw lookup value.
                        altValue = string.Format("{0};#{1}", fuv.User.ID, fuv.User.Name);
                    }
                    var displayName = ListItemExtensions.GetFieldDisplayText(item, userField);
                    if (!hashset.Contains(login))
                    {
                        swimlanes.Add(new SwimlaneDefinition() { Name = displayName, Value = login, AltValue = altValue });
                        hashset.Add(login);
                    }
                }
            }
            return swimlanes;
        }

        /// <summary>
        /// Make lookup swimlanes
        /// </summary>
        /// <param name="lookupInternalName">InternalName of the field</param>
        /// <returns>List with swimlanes</returns>
        private List<SwimlaneDefinition> GetLookupSwimlanes(string lookupInternalName = "")
        {
            List<SwimlaneDefinition> swimlanes = new List<SwimlaneDefinition>();
            HashSet<string> hashset = new HashSet<string>();

            Dictionary<string, List<SPListItem>> resultset = GetItems(lookupInternalName);
            foreach (string coll in resultset.Keys)
            {
                List<SPListItem> items = resultset[coll];
                foreach (SPListItem item in items)
                {
                    string lv = item[coll] as string;
                    var displayName = ListItemExtensions.GetFieldDisplayText(item, coll);
                    // Duplicates are detected on the raw "ID;#Value" string. Two lookup targets
                    // with the same display text still get two separate lanes.
                    if (!hashset.Contains(lv))
                    {
                        swimlanes.Add(new SwimlaneDefinition() { Name = displayName, Value = lv });
                        hashset.Add(lv);
                    }
                }
            }
            return swimlanes;
        }

        /// <summary>
        /// Default swimlaners
        /// </summary>
        /// <returns>Lsit with swimlnaes</returns>
        private List<SwimlaneDefinition> GetParentSwimlanes()
        {
            List<SwimlaneDefinition> swimlanes = new List<SwimlaneDefinition>();
            // get all Parent Items (recursive search)
            SPFieldLookup lookupField;
            // lookupField is the field from the last source list processed and names the column
            // used for every item. If Config.Source.Lists is empty it stays null and the loop
            // below adds nothing.
            List<SPListItem> resultset = GetRootItems(out lookupField);
            // make swimlane for each parent item
            foreach (SPListItem item in resultset)
            {
                // Lookups that point to ID show the item's Title. Example: item 7 titled "Setup"
                // gives the name "7 | Setup", and if LookupField is Title the value is "7;#Setup"
                // and AltValue is "7;#7".
                swimlanes.Add(new SwimlaneDefinition() {
                    Name = string.Format("{0} | {1}", item.ID, lookupField.LookupField == "ID" ? item.Title : item[lookupField.LookupField]),
                    Value = string.Format("{0};#{1}", item.ID, item[lookupField.LookupField]),
                    AltValue = string.Format("{0};#{1}", item.ID, item.ID)
                });
            }
            return swimlanes;
        }

        /// <summary>
        /// Make choice swimlanes
        /// </summary>
        /// <param name="choiceInternalName">InternalName of the field</param>
        /// <returns>List with swimlanes</returns>
        private List<SwimlaneDefinition> GetChoiceSwimlanes(string choiceInternalName = null)
        {
            List<SwimlaneDefinition> swimlanes = new List<SwimlaneDefinition>();
            HashSet<string> hashset = new HashSet<string>();

            Dictionary<string, List<SPListItem>> resultset = GetItems(choiceInternalName);
            foreach (string choice in resultset.Keys)
            {
                List<SPListItem> items = resultset[choice];
                foreach (SPListItem item in items)
                {
                    string choiceVal = item[choice] as string;
                    var displayName = ListItemExtensions.GetFieldDisplayText(item, choice);
                    if (!hashset.Contains(choiceVal))
                    {
                        swimlanes.Add(new SwimlaneDefinition { Name = displayName, Value = choiceVal });
                        hashset.Add(choiceVal);
                    }
                }
            }
            return swimlanes;
        }

        /// <summary>
        /// Make taxonomy swimlanes
        /// </summary>
        /// <returns>List with swimlanes</returns>
        private List<SwimlaneDefinition> GetTaxonomySwimlanes()
        {
            List<SwimlaneDefinition> swimlanes = new List<SwimlaneDefinition>();
            HashSet<string> hashset = new HashSet<string>();
            // The empty name tells GetItems to use the configured lane field.
            Dictionary<string, List<SPListItem>> resultset = GetItems("");
            foreach (string taxField in resultset.Keys)
            {
                List<SPListItem> items = resultset[taxField];
                foreach (SPListItem item in items)
                {
                    var tf = FieldHelper.GetFieldByInternalNameOrTitle(item.Fields, taxField) as TaxonomyField;
                    LookupValue lookUpVal = TaxonomyUtils.GetTaxonomyLookup(item, tf);
                    // The key is the full "guid;#label" string of every term on the item. An item
                    // with a different set of terms, or the same terms in another order, makes a
                    // new lane.
                    if (!hashset.Contains(lookUpVal.id))
                    {
                        swimlanes.Add(new SwimlaneDefinition { Name = lookUpVal.name, Value = lookUpVal.id });
                        hashset.Add(lookUpVal.id);
                    }
                }
            }
            return swimlanes;
        }

        /// <summary>
        /// Make boolean swimlanes [true/false]
        /// </summary>
        /// <returns>List with swimlanes</returns>
        private List<SwimlaneDefinition> GetBooleanSwimlanes()
        {
            // The values are lowercase "true" and "false", while the names read "<field> - True"
            // and "<field> - False". Both lanes are always returned, even when no item holds that
            // value.
            return new List<SwimlaneDefinition>(){
                    MakeSwimlane(string.Format("{0} - {1}", Swimlanes.Field.Name, "True"), "true"),
                    MakeSwimlane(string.Format("{0} - {1}", Swimlanes.Field.Name, "False"), "false")
                };
        }

        /// <summary>
        /// Little helper to make swimlane
        /// </summary>
        /// <param name="name">Name of the swimlane</param>
        /// <param name="value">Value of the swimlane</param>
        /// <returns>Created swimlane</returns>
        private SwimlaneDefinition MakeSwimlane(string name, string value)
        {
            // Of all the builders, only boolean lanes get the dynamic collapsed-by-default
            // setting.
            return new SwimlaneDefinition { Name = name, Value = value , IsCollapsedByDefault = Swimlanes.isDynamicCollapsedByDefault};
        }

        /// <summary>
        /// Retrurn all List items
        /// </summary>
        /// <param name="swimlane">InternalName of the field used in swimlane. When empty, the configured swimlane field is used</param>
        /// <returns>Dictionary with internal name of the field as a key, and list with all items</returns>
        private Dictionary<string, List<SPListItem>> GetItems(string swimlane = "")
        {
            Dictionary<string, List<SPListItem>> resultset = new Dictionary<string, List<SPListItem>>();
            // Each source list is opened in its own web, which is disposed inside this loop. The
            // returned SPListItem objects still refer to those disposed webs.
            foreach (SourceListData sourceList in Config.Source.Lists)
            {
                using (SPWeb web = Site.OpenWeb(sourceList.URL))
                {
                    // Get List
                    Guid listId = new Guid(sourceList.ListID);
                    SPList list = web.Lists.GetList(listId, false);

                    // Get existing value
                    string internalName = FieldHelper.GetFieldByInternalNameOrTitle(list.Fields, string.IsNullOrEmpty(swimlane) ? Config.Swimlanes.Field.InternalName : swimlane).InternalName;
                    // Get items
                    List<SPListItem> items = list.GetItems(new SPQuery { ViewXml = string.Format(DistinctCaml, internalName) }).Cast<SPListItem>().ToList();

                    if (!resultset.ContainsKey(internalName))
                    {
                        resultset.Add(internalName, items);
                    }
                    else
                    {
                        resultset[internalName].AddRange(items);
                    }
                }
            }
            return resultset;
        }

        /// <summary>
        /// Retrurn all List root items
        /// </summary>
        /// <param name="lookupField">SPFieldLookup of the source</param>
        /// <returns>List with all items</returns>
        private List<SPListItem> GetRootItems(out SPFieldLookup lookupField)
        {
            List<SPListItem> resultset = new List<SPListItem>();
            lookupField = null;
            foreach (SourceListData sourceList in Config.Source.Lists)
            {
                using (SPWeb web = Site.OpenWeb(sourceList.URL))
                {
                    // Get List
                    Guid listId = new Guid(sourceList.ListID);
                    SPList list = web.Lists.GetList(listId, false);

                    // Get field form list
                    lookupField = (SPFieldLookup)FieldHelper.GetFieldByInternalNameOrTitle(list.Fields, Config.Parentlookup);
                    string internalName = lookupField.InternalName;
                    // For a single-value parent lookup, the root items are list items whose parent
                    // column is empty. Otherwise every item of the lookup target list becomes a
                    // lane, newest ID first.
                    if (FieldHelper.IsSingleValueLookup(lookupField))
                    {
                        // Get items lookup items in this project
                        List<SPListItem> items = list.GetItems(new SPQuery { ViewXml = string.Format(RootTasksCaml, internalName, lookupField.LookupField) }).Cast<SPListItem>().ToList();
                        resultset.AddRange(items);
                    }
                    else
                    {
                        // get whole lookup list ordered by id descending
                        using (SPWeb parentWeb = Site.OpenWeb(lookupField.LookupWebId))
                        {
                            List<SPListItem> items = parentWeb.Lists.GetList(new Guid(lookupField.LookupList), false)
                                    .GetItems(new SPQuery { ViewXml = string.Format(OrderByDesc, lookupField.LookupField) }).Cast<SPListItem>().ToList();
                            resultset.AddRange( items );
                        }
                    }
                }
            }
            return resultset;
        }
    }
}
