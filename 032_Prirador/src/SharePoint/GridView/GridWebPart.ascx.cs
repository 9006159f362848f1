/*
 * Builds the same presenter grid as GridDataSource, but as a user control that renders in place
 * instead of producing JSON. CreateChildControls binds the items of the root web's "dvslist4" list
 * to ctrlGridView, using a hidden bound column and a menu column, and puts that column's menu
 * template in divTemplateContainer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.IO;

namespace Prirador.SharePoint.GridView
{
    public class GridWebPartUserControl : UserControl
    {
        protected SPGridView ctrlGridView;
        protected HtmlGenericControl divTemplateContainer;

        protected override void OnLoad(EventArgs e)
        {
        }

        protected override void CreateChildControls()
        {
            //Get Site and List
            SPWeb webRoot = SPContext.Current.Site.RootWeb; //Site
            SPList presenterList = webRoot.Lists["dvslist4"]; //List  
            SPListItemCollection presenters = presenterList.Items; //Presenters
            
            foreach (SPListItem presenter in presenters) //Loop Presenters
            {
                presenterList.Fields[0].GetFieldValueAsHtml(presenter.Fields[1].GetProperty(presenter.Fields[1].InternalName));
                
            }

            // Columns come only from the code below, so generation is off and existing columns are
            // cleared first.
            ctrlGridView.AutoGenerateColumns = false;
            ctrlGridView.Columns.Clear(); //Clear Columns       

            //Add Field 1
            SPBoundField fieldColumn1 = new SPBoundField();
            fieldColumn1.DataField = presenterList.Fields[1].InternalName; //Get a list column
            ctrlGridView.Columns.Add(fieldColumn1);
            fieldColumn1.Visible = false;
            
             
             //template description   
             SPMenuField fieldColumn2 = new SPMenuField();
            fieldColumn2.HeaderText = "Presenter Name"; //Header Text
            fieldColumn2.TextFields = presenterList.Fields[1].InternalName;
            // This id must stay equal to the MenuTemplate ID set below, or the column cannot find
            // its menu.
            fieldColumn2.MenuTemplateId = "PresenterListMenu";
            fieldColumn2.NavigateUrlFields = presenterList.Fields[1].InternalName;
            fieldColumn2.NavigateUrlFormat = "do.aspx?p={0}";
            // Declares the %EDIT% token, which the Read Biography item's click URL replaces with
            // the row's value of the field at index 1.
            fieldColumn2.TokenNameAndValueFields = "EDIT=" + presenterList.Fields[1].InternalName;

            
            MenuTemplate v = new MenuTemplate();
            v.ID = "PresenterListMenu";
            MenuItemTemplate v1 = new MenuItemTemplate("Read Biography", "/_layouts/images/EawfNewUser.gif");
            v1.ClientOnClickNavigateUrl = "do.aspx?this=%EDIT%&that=%NAME%";
            v.Controls.Add(v1);
            MenuItemTemplate v2 = new MenuItemTemplate("Recent Broadcasts", "/_layouts/images/ICWM.gif");
            v.Controls.Add(v2);
            MenuSeparatorTemplate v3 = new MenuSeparatorTemplate();
            v.Controls.Add(v3);
            MenuItemTemplate v4 = new MenuItemTemplate("Add to Favorites", "/_layouts/images/addtofavorites.gif");
            v.Controls.Add(v4);
            // Adding the template to the container puts it in the control tree, where the menu
            // column resolves it by id.
            divTemplateContainer.Controls.Add(v);
            
      

            ctrlGridView.Columns.Add(fieldColumn2); //Assign Field

            // Binding here, during control creation, fills Rows before the first-cell render below
            // reads it.
            ctrlGridView.DataSource = presenters; //Assign Data
            ctrlGridView.DataBind();

            StringBuilder theControlHtml = new StringBuilder();
            StringWriter theStringWriter = new StringWriter(theControlHtml);
            HtmlTextWriter theTextWriter = new HtmlTextWriter(theStringWriter);
            // Renders the first cell only when the list has items, as Rows[0] exists only then.
            if (ctrlGridView.Rows.Count > 0)
                ctrlGridView.Rows[0].Cells[0].RenderControl(theTextWriter);

            base.CreateChildControls();
        }
    }
}
