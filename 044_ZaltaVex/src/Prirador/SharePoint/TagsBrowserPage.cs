using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Data;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint
{
    /// <summary>
    /// Application page listing every list item in the site collection whose TagField contains the
    /// tag from the "tag" query parameter, filtered to fields bound to the tags list given in
    /// "list".
    /// </summary>
    public class TagsBrowserPage : LayoutsPageBase
    {

        // Controls
        protected SPGridView tagInfoGrid;
        protected DataTable tableAllItems;
        protected Button btnCancel;
        protected Label lblTagName;
        protected System.Web.UI.HtmlControls.HtmlGenericControl spanContainer;


        /// <summary>
        /// Bind controls to their upcoming properties.
        /// Create columns and bind DataTable with tag info to tagInfoGrid.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Page_Load(object sender, EventArgs e)
        {            


            // The breadcrumb is built before the main controls. Both are located by ID under
            // content placeholders, and a renamed placeholder gives a NullReferenceException.
            BindBreadCrumbs();
           
                // Get controls on the page.
                tagInfoGrid = this.Page.Form.FindControl("PlaceHolderMain").FindControl("tagInfoGrid") as SPGridView;
                btnCancel = this.Page.Form.FindControl("PlaceHolderMain").FindControl("btnCancel") as Button;
                lblTagName = this.Page.Form.FindControl("PlaceHolderMain").FindControl("lblTagName") as Label;

                string tagName = Request.Params["tag"];

                // Write tag name to label.
                lblTagName.Text = TaggingResources.TagName + ": " + SPHttpUtility.HtmlEncode(tagName);
                // The click handler is attached on every load, including postbacks, so the button
                // event fires after Page_Load.
                btnCancel.Click += new EventHandler(btnCancel_Click);
                btnCancel.Text = TaggingResources.Back;
                // Get titles for gridview columns.
                string headListTitle = TaggingResources.TBListColumnTitle;
                string headItemTitle = TaggingResources.TBItemColumnTitle;

                // Clear tagInfoGrid columns and set AutoGenerateColumns to false;
                tagInfoGrid.Columns.Clear();
                tagInfoGrid.AutoGenerateColumns = false;
                tagInfoGrid.DataBinding += new EventHandler(tagInfoGrid_DataBinding);

                // Create needed columns.

                AddListUrlColumn("ListTitle", "ListUrl", headListTitle);

                AddItemUrlColumn("Title", "ItemUrl", headItemTitle);

                // Get table with tag information.
                tagInfoGrid.DataSource = GetTagInfoTable(tagName, SPContext.Current.Site.RootWeb);
                tagInfoGrid.DataBind();

          
        }



       


        private void BindBreadCrumbs()
        {
            PriradorHelper priradorHelper = new PriradorHelper();
            List<String[]> crumbsList = priradorHelper.GetPathFromCurrentWeb(SPContext.Current.Web);

            spanContainer = this.Page.Form.FindControl("PlaceHolderTitleBreadcrumb").FindControl("spanContainer") as System.Web.UI.HtmlControls.HtmlGenericControl;
            // Crumbs are added in reverse index order, so the last element of the path list
            // appears first.
            for (int i = crumbsList.Count - 1; i >= 0; i--)
            {
                System.Web.UI.HtmlControls.HtmlGenericControl linkSpan = new System.Web.UI.HtmlControls.HtmlGenericControl("span");

                HyperLink link = new HyperLink();
                link.ID = string.Format("link_{0}", i);
                link.CssClass = "ms-sitemapdirectional";
                link.NavigateUrl = crumbsList[i][1];
                link.Text = crumbsList[i][0];

                linkSpan.Controls.Add(link);

                System.Web.UI.HtmlControls.HtmlGenericControl spanBracket = new System.Web.UI.HtmlControls.HtmlGenericControl("span");
                spanBracket.InnerText = ">";
                spanBracket.Style.Add(System.Web.UI.HtmlTextWriterStyle.PaddingLeft, "5px");
                spanBracket.Style.Add(System.Web.UI.HtmlTextWriterStyle.PaddingRight, "5px");
                spanContainer.Controls.Add(linkSpan);
                spanContainer.Controls.Add(spanBracket);
            }

            

            System.Web.UI.HtmlControls.HtmlGenericControl spanSelf = new System.Web.UI.HtmlControls.HtmlGenericControl("span");
            spanSelf.Attributes.Add("class", "ms-sitemapdirectional");
            spanSelf.InnerText = "Tag browser";
            spanContainer.Controls.Add(spanSelf);


           

        }

        void tagInfoGrid_DataBinding(object sender, EventArgs e)
        {
            
        }


        /// <summary>
        /// Redirect user from TagsBrowserPage.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void btnCancel_Click(object sender, EventArgs e)
        {
            string currentUrl = SPContext.Current.Web.Url;
            // returnUrl takes precedence over returnToAllTagsUrl. With neither in session, the
            // user returns to the current web.
            if (Page.Session["returnUrl"] != null)
                currentUrl = Page.Session["returnUrl"].ToString();
            else if (Page.Session["returnToAllTagsUrl"] != null)
                currentUrl = Page.Session["returnToAllTagsUrl"].ToString();
            Response.Redirect(currentUrl);
        }

        /// <summary>
        /// Add hyper link column to SPGridView bind to specified tagInfoGrid cell.
        /// </summary>
        /// <param name="DataListTitle"></param>
        /// <param name="DataListUrl"></param>
        /// <param name="headerText"></param>
        public void AddListUrlColumn(string DataListTitle, string DataListUrl, string headerText)
        {
            // Create new tag info gridview column and bind it with ListTitle and ListUrl cells.
            HyperLinkField linkCol = new HyperLinkField();
            linkCol.HeaderText = headerText;
            linkCol.DataTextField = DataListTitle;
            linkCol.DataNavigateUrlFields = new string[] { DataListUrl };
            linkCol.DataNavigateUrlFormatString = "{0}";
            tagInfoGrid.Columns.Add(linkCol);
        }


        /// <summary>
        /// Add hyper link column to SPGridView bind to specified tagInfoGrid cell.
        /// </summary>
        /// <param name="DataItemTitle"></param>
        /// <param name="DataItemUrl"></param>
        /// <param name="headerText"></param>
        public void AddItemUrlColumn(string DataItemTitle, string DataItemUrl, string headerText)
        {
            // Create new tag info gridview column and bind it with ItemTitle and ItemUrl cells.
            HyperLinkField linkCol = new HyperLinkField();
            linkCol.HeaderText = headerText;
            linkCol.DataTextField = DataItemTitle;
            linkCol.DataNavigateUrlFields = new string[] { DataItemUrl };
            linkCol.DataNavigateUrlFormatString = "{0}";
            tagInfoGrid.Columns.Add(linkCol);
        }

        /// <summary>
        /// Get information about all items which has attached provided Tag.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        public DataTable GetTagInfoTable(string tag, SPWeb web)
        {
            SPSiteDataQuery query = new SPSiteDataQuery();

            //Limit query to Lists (non-libraries)
            query.Lists = "<Lists BaseType=\"0\" />";

            // Get fields (columns) of items which corresponds query
            query.ViewFields = "<FieldRef Name=\"Title\" /><FieldRef Name=\"TagField\"/><FieldRef Name=\"Edit\"/>";

            //Get data from the current site collection
            query.Webs = "<Webs Scope=\"SiteCollection\" />";


            //Filter items whose tag field contains the tag
            query.Query = "<Where>\r\n" +
"                                    <Contains><FieldRef Name=\"TagField\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(tag) + "</Value></Contains>\r\n" +

                        "                            </Where>";


            // Get DataTable with tag information and prepare it by PrepareInfoTable method.
            return PrepareInfoTable(web.GetSiteData(query), web);
        }

        /// <summary>
        /// Prepare DataTable with information about tag items before binding it to tagInfoGrid.
        /// </summary>
        /// <param name="infoTable"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        public DataTable PrepareInfoTable(DataTable infoTable, SPWeb web)
        {
            string reference = "";
            SPList list = null;

            // Add additional coloumns to the table.
            infoTable.Columns.Add("ListTitle");
            infoTable.Columns.Add("ListUrl");
            infoTable.Columns.Add("ItemUrl");

            SPWeb CollectionWeb = web.Site.RootWeb;

            // Create temporary list to store duplicated elements.
            List<DataRow> tempRows = new List<DataRow>();

            foreach (DataRow row in infoTable.Rows)
            {
                string tagField = row["TagField"].ToString();
                string itemIdString = row["ID"].ToString();
                int itemId = Convert.ToInt32(itemIdString);

                // row["TagField"].ToString() never returns null, so this test always passes. An
                // empty field is filtered out by the '#' split count.
                if (tagField != null)
                {
                    // Split tag field and get item url.
                    if (tagField.Split('#').Length > 2)
                    {
                        // The third '#'-separated segment of the stored field value is taken as
                        // the server-relative list URL. Semicolons are removed before lookup.
                        reference = tagField.Split('#')[2];
                        int lastSlash = reference.LastIndexOf('/');

                        if (lastSlash != -1)
                        {
                            reference = reference.Replace(";", "");

                            // Search for needed list.
                            try
                            {
                                list = CollectionWeb.GetListFromUrl(reference);
                            }
                            catch (SPException)
                            {
                                list = null;
                            }
                            SPWeb subWeb = null;
                            if (list == null)
                            {
                                // Fallback for lists in subwebs, opening the web by the URL part
                                // before "/Lists/". Rows whose URL lacks that segment are
                                // dropped.
                                int listsIndex = reference.IndexOf("/Lists/");
                                if (listsIndex == -1)
                                {
                                    tempRows.Add(row);
                                    continue;
                                }
                                subWeb = SPContext.Current.Site.OpenWeb(reference.Remove(listsIndex));
                                list = subWeb.GetListFromUrl(reference);
                            }

                            // Patch for viewing only those tags which appear only on certain page
                            bool containsTag = false;
                            foreach (SPField field in list.Fields)
                            {
                                if (field is TagField)
                                {
                                    // Keeps only rows whose list has a TagField bound to the tags
                                    // list named in the "list" query parameter. With no parameter,
                                    // any TagField whose property is null also matches.
                                    if ((field as TagField).TagsListProperty == Request["list"]) containsTag = true;
                                }
                            }

                            if (!containsTag) tempRows.Add(row);

                            // Columns are filled even for rows marked for removal, since removal
                            // happens after the loop.
                            row["ListTitle"] = list.Title;
                            if (subWeb != null) subWeb.Dispose();
                            row["ListUrl"] = reference;

                            // Generate item url.
                            string tempString = reference.Substring(0, lastSlash);
                            // Example: reference "/sites/a/Lists/Docs/AllItems.aspx" with ID 7
                            // gives "/sites/a/Lists/Docs/DispForm.aspx?ID=7".
                            string itemUrl = tempString + "/DispForm.aspx?ID=" + itemId.ToString();
                            row["ItemUrl"] = itemUrl;
                        }
                    }
                }
            }
            // Remove non-matching rows from info table.
            foreach (DataRow temp in tempRows)
            {
                DataRow row = temp;
                infoTable.Rows.Remove(row);
            }

            return infoTable;
        }


       
    }
}
