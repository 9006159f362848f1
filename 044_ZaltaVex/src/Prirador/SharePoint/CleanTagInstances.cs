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

    public class CleanTagInstances : SPItemEventReceiver
    {
        #region Deleting
        /// <summary>
        /// When a tag is deleted, its text is removed from every item in the site collection that
        /// refers to it.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            string tag = properties.ListItem.Title;

            using (SPWeb web = properties.OpenWeb())
                this.GetTagInfoTable(tag, web);
        }

        //gets info table(title, tagfield, id) to remove instances of deleted tag from

        public void GetTagInfoTable(string tag, SPWeb web)
        {
            SPSiteDataQuery sQuery = new SPSiteDataQuery();

            sQuery.Lists = @"<Lists BaseType=""0"" />";
            sQuery.ViewFields = @"<FieldRef Name=""Title"" /><FieldRef Name=""TagField""/><FieldRef Name=""Edit""/>";
            sQuery.Webs = @"<Webs Scope=""SiteCollection"" />";
            // Contains is a substring match, so a tag named "net" also matches items tagged
            // "dotnet".
            sQuery.Query = "<Where><Contains><FieldRef Name=\"TagField\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(tag) + "</Value></Contains></Where>";

            DataTable infoTable = web.GetSiteData(sQuery);

            this.UpdateItemsInTable(infoTable, web, tag);
        }

        //update tag instances
        public DataTable UpdateItemsInTable(DataTable infoTable, SPWeb web, string tag)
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
                    // Only values with at least two '#' are handled. The third part is taken as a
                    // list URL.
                    if ((tagField.Split('#').Length > 2) && (tagField != null))
                    {

                        // Retrieving the references
                        referencesString = tagField.Split('#')[2];
                        int cutIndex = referencesString.LastIndexOf('/');
                        if (cutIndex != -1)
                        {
                            // Every ';' is removed so the text can be used as a URL.
                            referencesString = referencesString.Replace(";", "");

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
                                // Fallback for lists in subwebs. The web path is everything before
                                // "/Lists/"; an item whose URL lacks it is skipped.
                                using (SPWeb web_first = SPContext.Current.Site.OpenWeb(referencesString.Remove(referencesString.IndexOf("/Lists/"))))
                                {
                                    list = web_first.GetListFromUrl(referencesString);
                                    item = list.GetItemById(ID);
                                    this.RemoveTag(item, tag, web);
                                    continue;
                                }
                            }

                            // The ID comes from the site-data row and is looked up in the list
                            // found above.
                            item = list.GetItemById(ID);
                            this.RemoveTag(item, tag, web);
                        }
                    }
                }
            }
            return infoTable;
        }

        public void RemoveTag(SPListItem item, string tag, SPWeb web)
        {
            // Get Tags' delimitor from settings
            string tagsDelimitor = Helper.GetSettingsValueNoContext(TaggingFeature.TaggingResources.FldDelimitor, web);

            // Get references
            string fieldTitle = item.Fields.GetFieldByInternalName("TagField").Title;

            SPFieldMultiColumnValue referencesValueCollection = item[fieldTitle] as SPFieldMultiColumnValue;
            string referencesString = referencesValueCollection[0];

            // Only whole tags between delimitors are removed, each with its delimitor.
            List<string> tags = new List<string>(referencesString.Split(new string[] { tagsDelimitor }, StringSplitOptions.None));
            tags.RemoveAll(t => t.Trim() == tag);
            referencesValueCollection[0] = string.Join(tagsDelimitor, tags.ToArray());
            item[fieldTitle] = referencesValueCollection;

            item.Update();
        }
        #endregion
    }
}
