/*
 * Feature receiver that runs activation with elevated privileges. It makes sure the root web of
 * the feature's site collection has a hidden generic storage list with text columns WebUrl,
 * ListId, ListName, InternalName, ColumnName, ColumnType and Scope. When ListExists reports a list
 * with that title, nothing is changed and its columns are not checked.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace Prirador.CustomMask
{
    [Guid("04eedf54-c41d-4b46-ae9c-fd22be6ea81c")]
    public class PriradorEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                // Opening a new SPSite by ID inside the elevated delegate gives objects that act
                // under the elevated account. The cast means the feature's parent must be a site
                // collection.
                using (SPSite site = new SPSite(((SPSite)properties.Feature.Parent).ID))
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        if (!web.ListExists("Prirador Custom Identifier Storage list"))
                        {
                            // The title doubles as the description. Add returns the new list's ID,
                            // which is used to fetch the list for adding columns.
                            Guid g = web.Lists.Add("Prirador Custom Identifier Storage list", "Prirador Custom Identifier Storage list", SPListTemplateType.GenericList);

                            SPList _list = web.Lists[g];
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "WebUrl"));
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ListId"));
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ListName"));
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "InternalName"));
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ColumnName"));
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "ColumnType"));
                            _list.Fields.Add(_list.Fields.CreateNewField(SPFieldType.Text.ToString(), "Scope"));

                            // Hidden keeps the list out of the site's normal list views, and
                            // Update saves the flag.
                            _list.Hidden = true;
                            _list.Update();
                            web.Update();
                        }
                    }
                }
            });
        }

    }
}
