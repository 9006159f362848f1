/*
 * Blocks or carries out the renaming of a tag item across the whole site collection. ItemUpdating
 * compares the new Title with the current one; for a real change it runs a site-wide query and
 * cancels the update with a message if any item's TagField already contains the new name.
 * Otherwise GetTagInfoTable queries the items whose TagField contains the old name.
 * UpdateItemsInTable then finds each item's list from the URL held in that field, and RenameTag
 * rewrites the matching entries in the item's tag string and saves the item.
 */
using System;
using System.Data;
using System.Security.Permissions;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint
	{
		//provides basic tag manipulation for tag instances (such as copies of original tag)

		public class RenameTagInstances : SPItemEventReceiver
		{
         #region Updating
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            //check new tag for existence
            string newTag = properties.AfterProperties["Title"].ToString();
            // During ItemUpdating, ListItem still holds the stored values, while AfterProperties
            // holds the incoming ones.
            string oldTag = properties.ListItem.Title;
            // Now registered for ItemUpdating (as it overrides): a counter update keeps the title and is no rename.
            if (newTag == oldTag) return;


            using (SPWeb eventWeb = properties.OpenWeb())
            {
            // Contains matches any substring of the stored TagField value, so a new name that
            // appears inside another tag or reference also counts as existing.
            DataTable newTagInstances = GetNewTagInstances(newTag, eventWeb);
            if (newTagInstances.Rows.Count > 0)
            {
                // Setting Cancel stops the update, and ErrorMessage is the text reported for it.
                properties.Cancel = true;
                properties.ErrorMessage = "This tag is already exists";
            }
            else
            {


                this.GetTagInfoTable(oldTag, newTag, eventWeb);
            }
            }
        }

        //check if new tag is already exists
        public DataTable GetNewTagInstances(string tag, SPWeb web)
        {
            SPSiteDataQuery sQuery = new SPSiteDataQuery();

            // BaseType 0 selects generic lists, and the Webs scope covers every web in the site
            // collection.
            sQuery.Lists = @"<Lists BaseType=""0"" />";
            sQuery.ViewFields = @"<FieldRef Name=""Title"" /><FieldRef Name=""TagField""/><FieldRef Name=""Edit""/>";
            sQuery.Webs = @"<Webs Scope=""SiteCollection"" />";
            sQuery.Query = "<Where><Contains><FieldRef Name=\"TagField\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(tag) + "</Value></Contains></Where>";

            return web.GetSiteData(sQuery);
        }

        //gets info table(title, tagfield, id) to rename instances of old tag in
        public void GetTagInfoTable(string tagOld, string tagNew, SPWeb web)
        {
            SPSiteDataQuery sQuery = new SPSiteDataQuery();

            sQuery.Lists = @"<Lists BaseType=""0"" />";
            sQuery.ViewFields = @"<FieldRef Name=""Title"" /><FieldRef Name=""TagField""/><FieldRef Name=""Edit""/>";
            sQuery.Webs = @"<Webs Scope=""SiteCollection"" />";
            sQuery.Query = "<Where><Contains><FieldRef Name=\"TagField\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(tagOld) + "</Value></Contains></Where>";

            DataTable infoTable = web.GetSiteData(sQuery);
            this.UpdateItemsInTable(infoTable, web, tagOld, tagNew);
        }

        //update tag instances
         public DataTable UpdateItemsInTable(DataTable infoTable, SPWeb web, string tagOld, string tagNew)
         {
             string referencesString = "";
             SPListItem item;

             SPList list = null;
             Helper helper = new Helper();

             SPWeb rootWeb = web.Site.RootWeb;



             foreach (DataRow x in infoTable.Rows)
             {
                 //which item holds the tag
                 string tagField = x["TagField"].ToString();
                // Get the ID of the item from the list...
                 string strID = x["ID"].ToString();
                // ...and convert it to Integer
                 int ID = Convert.ToInt32(strID);

                // Check whether the tag references are used in this list item
                 if (tagField != null)
                 {
                     // Needs at least three '#' separated parts, and the third is read as the list
                     // URL; "a#b#/sub/Lists/Tasks;" gives "/sub/Lists/Tasks;", which becomes
                     // "/sub/Lists/Tasks" once the semicolons are removed.
                     if ((tagField.Split('#').Length > 2) && (tagField != null))
                     {

                    // Retrieving the references
                         referencesString = tagField.Split('#')[2];
                         int cutIndex = referencesString.LastIndexOf('/');
                         // Rows whose third part has no '/' are skipped.
                         if (cutIndex != -1)
                         {
                             referencesString = referencesString.Replace(";", "");

                             // When the root web cannot resolve the URL it throws SPException,
                             // which is turned into null so the subweb fallback below can try.
                             try
                             {
                                 list = rootWeb.GetListFromUrl(referencesString);
                             }
                             catch (SPException)
                             {
                                 list = null;
                             }
                             if (list == null)
                             {
                                 if (referencesString.IndexOf("/Lists/") == -1)
                                     continue;
                                 // Finds the subweb from the part before "/Lists/". An item whose
                                 // URL lacks it is skipped.
                                 using (SPWeb web_first = SPContext.Current.Site.OpenWeb(referencesString.Remove(referencesString.IndexOf("/Lists/"))))
                                 {
                                     list = web_first.GetListFromUrl(referencesString);
                                     // ID comes from the site data row and is the item's ID within
                                     // the list it was found in.
                                     item = list.GetItemById(ID);
                                     this.RenameTag(item, tagOld, tagNew, web);
                                     // A continue inside the using block still disposes web_first
                                     // before the next row.
                                     continue;
                                 }
                             }

                             item = list.GetItemById(ID);
                             this.RenameTag(item, tagOld, tagNew, web);
                         }
                     }
                 }
             }
             return infoTable;
         }

         /// <summary>
         /// The delimiter is read from the settings of the given web, so entries split the same way
         /// they were joined.
         /// </summary>
         public void RenameTag(SPListItem item, string tagOld, string tagNew, SPWeb web)
         {
             // Get Tags' delimitor from settings
             string tagsDelimitor = Helper.GetSettingsValueNoContext(TaggingFeature.TaggingResources.FldDelimitor, web);

            // Get references
             string fieldTitle = item.Fields.GetFieldByInternalName("TagField").Title;

             SPFieldMultiColumnValue referencesValueCollection = item[fieldTitle] as SPFieldMultiColumnValue;
             string referencesString = referencesValueCollection[0];

             // Only whole tags between delimitors are renamed.
             string[] tags = referencesString.Split(new string[] { tagsDelimitor }, StringSplitOptions.None);
             for (int i = 0; i < tags.Length; i++)
             {
                 // The comparison trims, but Replace keeps the spaces around the name: with
                 // delimiter ";" the value "a; old;b" becomes "a; new;b", while an entry such as
                 // "older" is left alone.
                 if (tags[i].Trim() == tagOld)
                     tags[i] = tags[i].Replace(tagOld, tagNew);
             }
             // Joining with the same delimiter restores the original layout, apart from the
             // renamed entries.
             referencesValueCollection[0] = string.Join(tagsDelimitor, tags);
             	

             // The changed value is written back through the indexer before Update saves the item.
             item[fieldTitle] = referencesValueCollection;
             item.Update();
         }
         #endregion
        }
	}
