/*
 * A SharePoint field control that shows related items for the current list item. It chooses the
 * display or edit template by control mode, and CreateChildControls adds an embedded script, a
 * style block from Localizator.LicenseCss and a RelatedGrid inside the template's UpdatePanel. On
 * new forms it hooks the form's save so that, after validation, the parent item is saved first.
 * The rows held by RelatedGrid are then written to the related list, each pointing back to that
 * parent.
 */
using System;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.RelatedItems.Model;
using Prirador.RelatedItems.Services;

namespace Prirador.RelatedItems
{
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class RelatedItemsControl : BaseFieldControl
    {
        protected override string DefaultTemplateName
        {
            // Display mode gets the display template; New and Edit both fall through to the edit
            // template.
            get { return ControlMode == SPControlMode.Display ? TemplateD : TemplateE; }
        }

        public override string DisplayTemplateName
        {
            get { return TemplateD; }
        }

        private const string TemplateE = "RelatedItemsFieldControlEdit";
        private const string TemplateD = "RelatedItemsFieldControlDisplay";

        private RelatedGrid _relatedGrid;

        private RelatedItemsField RField
        {
            get { return Field as RelatedItemsField; }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // Only new forms register the save handler, because only there does the parent item
            // still need an ID before children can point to it.
            if (ControlMode == SPControlMode.New)
            {
                var fc = SPContext.Current.FormContext;
                fc.OnSaveHandler += SaveNewItems;
            }
            // The template must contain a control with ID "UpdatePanel"; the grid is built in its
            // content container.
            var panel = (UpdatePanel)TemplateContainer.FindControl("UpdatePanel");
            if (RField != null)
            {
                var cs = Page.ClientScript;
                cs.RegisterClientScriptResource(GetType(), "Prirador.RelatedItems.Scripts.RelatedSupport.js");

                var licss = new HtmlGenericControl("style");
                licss.Attributes.Add("type", "text/css");
                licss.InnerHtml = Localizator.LicenseCss;
                Page.Header.Controls.Add(licss);

                // Passing ViewState lets the grid keep its state across postbacks.
                _relatedGrid = new RelatedGrid(panel.ContentTemplateContainer, RField, ControlMode, ViewState, true);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            _relatedGrid.PreRender();
            base.OnPreRender(e);
        }

        protected void SaveNewItems(object sender, EventArgs e)
        {
            try
            {
                Page.Validate();
                if (Page.IsValid)
                {
                    // ID 0 means the parent is unsaved; Update gives it the ID written into each
                    // child below.
                    if (SPContext.Current.ListItem.ID == 0)
                        SPContext.Current.ListItem.Update(); 
                   var relatedList = RField.GetRelatedList();
                   if (relatedList == null) return;
                   var parentField = relatedList.Fields[RField.Settings.FieldId];
                   
                   // Pending rows are keyed by list ID and field ID; null means there is nothing
                   // to add.
                   var newItems = RelatedGrid.GetItems(SPContext.Current.ListId, RField.Id);
                   if (newItems == null) return;
                    foreach (var newItem in newItems)
                    {
                        var item = relatedList.Items.Add();
                        // Links the child to the parent through the related list's field named by
                        // Settings.FieldId.
                        item[parentField.InternalName] = SPContext.Current.ListItem.ID;
                        foreach (var data in newItem.Fields)
                        {
                            item[data.Name] = data.Value;
                        }
                        item.Update();
                    }
                    relatedList.ParentWeb.Dispose();
                    // Clearing the stored rows after all are added keeps a later save from adding
                    // them again.
                    RelatedGrid.Clear(SPContext.Current.ListId, RField.Id);
                }
            }
            catch (Exception ex)
            {
                // The bare throw rethrows with the original stack trace, so the save still fails
                // after logging.
                Services.Locator.Logger.Trace(ex);
                throw;
            }
        }
    }
}
