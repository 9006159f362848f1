using System;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Prirador.SharePoint;


using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace Prirador.SharePoint
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class TagsDeleteReceiver : SPItemEventReceiver
    {
        #region ItemDeleting

        // Retrieving the item the currently deleted item references,
        //  including those in metadata field
        // Removes those references
        public override void ItemDeleting(SPItemEventProperties properties)
        {

            #region Deleting in TagField

            // Retrieving the value from the TagField field
            // It is necessary to use this technique, which skips the magnified field values
            // For example, once TagField should be called 'Tags', in other lists in our site
            //  we use the same TagField with 'Edit Tags' and other names
            // Specific events retrieve the current item with that magnification
            //  which cause problems.
            TagField tagField = properties.ListItem.Fields.GetFieldByInternalName("TagField") as TagField;

            // String that includes all the references
            // To-be-parsed string, to get tags and specific tags' references
            SPFieldMultiColumnValue tagFieldValueCollection = properties.ListItem[tagField.Title] as SPFieldMultiColumnValue;
            if (tagFieldValueCollection == null)
                return;
            // The string of joined tags and references
            string referencesString = tagFieldValueCollection[0];

            // Tag separator taken from the feature settings of the web where the event fired.
            using (SPWeb web = properties.OpenWeb())
            {
                string tagsDelimitor = Helper.GetSettingsValueNoContext(TaggingFeature.TaggingResources.FldDelimitor, web);

                // Tags list is required by the delete method, but it is well-known
                SPList tagsList = Helper.GetTagsListByName(web.Site, tagField.TagsListProperty);

                // Iterate through all tags and delete references
                // It doesnt need to check whether the tags list exists...
                // ...as its already known that it exists
                Helper.DeleteTagInstance(referencesString, tagsList, tagsDelimitor);
            }
            #endregion

        }
        #endregion
    }
}
