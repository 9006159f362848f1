/*
 * Renders a layouts page that lists every item of a tags list, chosen by the TagsList query
 * parameter, in a grid of linked titles and counter values, along with a breadcrumb trail and a
 * panel of letters for filtering. Page_Load finds the controls in the master page placeholders and
 * loads all items into tableAllItems. It then marks the letters that some title starts with,
 * builds the grid columns and binds. A change of the hidden letter field rebinds the grid to all
 * items or to those whose title begins with the chosen value. Both table queries read the tagsList
 * field, so they work only after Page_Load has set it.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using Prirador.SharePoint.TaggingFeature;


namespace Prirador.SharePoint
{
    public class AllTagsPage : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected Microsoft.SharePoint.WebControls.SPGridView tagsListGrid;

        /// <summary>
        /// Set in Page_Load from the TagsList request parameter; LetterTable and AllTable both read
        /// its fields and items.
        /// </summary>
        protected SPList tagsList;

        /// <summary>
        /// Holds all items with only the Title and tags counter columns; it feeds both the letters
        /// panel and the first grid binding.
        /// </summary>
        protected DataTable tableAllItems;

        protected Panel lettersPanel;

        /// <summary>
        /// Carries the filter chosen on the client: "all" in any letter case, or a prefix matched
        /// against item titles.
        /// </summary>
        protected HiddenField hfLetter;

        protected Button btnCancel;

        protected HtmlGenericControl spanContainer;

        // ==================================================
        // STARTUP
        // ==================================================
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs first, so the breadcrumb trail is built on every request, postbacks included.
            BindBreadCrumbs();

            // Each lookup goes through the PlaceHolderMain content placeholder, so the markup must
            // place these controls there; a missing one gives null and the member calls that
            // follow throw.
            tagsListGrid = this.Page.Form.FindControl("PlaceHolderMain").FindControl("tagsLists") as Microsoft.SharePoint.WebControls.SPGridView;
            lettersPanel = this.Page.Form.FindControl("PlaceHolderMain").FindControl("lettersPanel") as Panel;
            btnCancel = this.Page.Form.FindControl("PlaceHolderMain").FindControl("btnCancel") as Button;
            hfLetter = this.Page.Form.FindControl("PlaceHolderMain").FindControl("hfLetter") as HiddenField;
            // The handler is attached again on every load, which ASP.NET needs so the click raised
            // on postback after Load reaches it.
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCancel.Text = TaggingResources.Cancel;

            // Retrieving the name of tags list to be shown
            string tagsListName = Request.Params["TagsList"];

            // Get the tags list for the tags that are shown
            tagsList = Helper.GetTagsListByName(SPContext.Current.Site, tagsListName);

            // Create a table that will store all the tags that are shown
            // And create the letters used for filtering items

            string titleColumnField = "Title";
            // Creating table with All items
            tableAllItems = this.AllTable();
            // Getting the TagsCounter field from the tags list (SPField)
            SPField fldTagsCounter = tagsList.Fields.GetField(TaggingResources.TagsCounter);

            #region LettersPanel


            // Has to follow the AllTable call, since it reads the rows to decide which letters
            // become clickable.
            PrepareLettersPanel(tableAllItems);

            // Columns are cleared and auto generation is off, so the grid shows only the two
            // columns added below, in that order.
            tagsListGrid.Columns.Clear();
            tagsListGrid.AutoGenerateColumns = false;

            tagsListGrid.DataSource = tableAllItems;

            // Title serves both as the link text and as the value placed in the tag link URL.
            this.AddTagColumn(titleColumnField, titleColumnField);
            this.AddBoundColumn(fldTagsCounter.InternalName, TaggingResources.TagsCounter);

            tagsListGrid.DataSource = tableAllItems;
            // On a postback with a changed letter, this full binding is later replaced by the one
            // in hfLetter_ValueChanged.
            tagsListGrid.DataBind();

            // ASP.NET raises the change event after Load, so when the letter changes, the filtered
            // binding is the one that renders.
            hfLetter.ValueChanged += new EventHandler(hfLetter_ValueChanged);
            #endregion

            // Stores the full URL, query string included, in session under returnToAllTagsUrl.
            this.Page.Session["returnToAllTagsUrl"] = this.Page.Request.Url.ToString();
        }
        /// <summary>
        /// Add breadcrumb links and then add "All tags" breadcrumb.
        /// </summary>
        private void BindBreadCrumbs()
        {
            var helper = new PriradorHelper();
            List<string[]> pathSegments = helper.GetPathFromCurrentWeb(SPContext.Current.Web);
            spanContainer = this.Page.Form.FindControl("PlaceHolderTitleBreadcrumb").FindControl("spanContainer") as HtmlGenericControl;

            // Walks the segments from the last index down to zero, so the segment at Count-1
            // appears leftmost; with three segments the links get the IDs link_2, link_1 and
            // link_0, in that order.
            for (int i = pathSegments.Count - 1; i >= 0; i--)
            {
                var container = new HtmlGenericControl("span");
                var link = new HyperLink();
                link.ID = string.Format("link_{0}", i);
                link.CssClass = "ms-sitemapdirectional";
                link.NavigateUrl = pathSegments[i][(int)PriradorHelper.LinkPart.Url];
                link.Text = pathSegments[i][(int)PriradorHelper.LinkPart.Text];

                container.Controls.Add(link);

                // Every link, the last one included, is followed by a ">" separator, which then
                // leads to the "All tags" text.
                var arrow = new HtmlGenericControl("span");
                arrow.InnerText = ">";
                arrow.Style.Add(HtmlTextWriterStyle.PaddingLeft, "5px");
                arrow.Style.Add(HtmlTextWriterStyle.PaddingRight, "5px");
                spanContainer.Controls.Add(container);
                spanContainer.Controls.Add(arrow);
            }

            // The closing crumb is plain text rather than a link, styled with the same class as
            // the links.
            var lastLinkContainer = new HtmlGenericControl("span");
            lastLinkContainer.Attributes.Add("class", "ms-sitemapdirectional");
            lastLinkContainer.InnerText = "All tags";
            spanContainer.Controls.Add(lastLinkContainer);
        }

        // ==================================================
        // START OF ALL METHODS
        // ==================================================

        #region Close Button method

        private void btnCancel_Click(object sender, EventArgs e)
        {
            string OpenUrl = SPContext.Current.Web.Url;
            // A stored returnUrl replaces the web URL; Response.Redirect ends the response by
            // default, so the redirect below runs only when no returnUrl is set.
            if (Session["returnUrl"] != null)
            {
                OpenUrl = Session["returnUrl"].ToString();
                Response.Redirect(OpenUrl);
            }
            Response.Redirect(OpenUrl);
        }
        #endregion

        #region Show Panel with letters

        /// <summary>
        /// Only letters found as the first character of some title get the click handler and the
        /// ActiveLetter class; the title "Budget" activates the control with ID "spanB". The
        /// alltags entry is activated whenever the table has rows, and nothing is activated for an
        /// empty list.
        /// </summary>
        public void PrepareLettersPanel(DataTable tableAll)
        {
            // If the tags list is not empty
            if (tableAll.Rows.Count != 0)
            {
                // Finding All Item
                HtmlControl allTags = lettersPanel.FindControl("alltags") as HtmlControl;
                allTags.Attributes.Add("onClick", "letterSpanOnClickHandler();");
                allTags.Attributes.Add("class", "ActiveLetter");

                foreach (DataRow row in tableAll.Rows)
                {
                    // Empty titles are skipped, since they have no first character to index.
                    if (row["Title"].ToString() != "")
                    {
                        string FirstLetter = row["Title"].ToString()[0].ToString();
                        string letter = "span" + FirstLetter;

                        // Finding Item
                        HtmlControl letterSpan = lettersPanel.FindControl(letter) as HtmlControl;

                        // Control to activate
                        if (letterSpan != null)
                        {
                            letterSpan.Attributes.Add("onClick", "letterSpanOnClickHandler();");
                            letterSpan.Attributes.Add("class", "ActiveLetter");
                        }
                    }
                }
            }
        }

        #endregion

        #region Show table with letter
        public DataTable LetterTable(string letter)
        {
            SPQuery query = new SPQuery();

            // CAML BeginsWith on Title, with the value XML-escaped before it goes into the query;
            // results are sorted by Title.
            string sQuery =
                "<Where><BeginsWith><FieldRef Name='Title' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(letter) +
                "</Value></BeginsWith></Where> <OrderBy><FieldRef Name='Title' /></OrderBy>";

            query.Query = sQuery;

            string titleColumnField = "Title";
            SPField fldTagsCounter = tagsList.Fields.GetField(TaggingResources.TagsCounter);

            // Limits the returned columns to the title and the counter field's internal name,
            // matching the two grid columns.
            query.ViewFields =
                "<FieldRef Name=\"" + titleColumnField + "\" />" +
                "<FieldRef Name=\"" + fldTagsCounter.InternalName + "\" />";

            SPListItemCollection items = tagsList.GetItems(query);

            return items.GetDataTable();
        }
        #endregion

        #region Show table with all items
        /// <summary>
        /// An empty Query string applies no filter and no explicit ordering, so every item of
        /// tagsList is returned.
        /// </summary>
        public DataTable AllTable()
        {
            string titleColumnField = "Title";
            SPField fldTagsCounter = tagsList.Fields.GetField(TaggingResources.TagsCounter);

            SPQuery query = new SPQuery();
            string sQuery = "";

            query.Query = sQuery;
            query.ViewFields =
                "<FieldRef Name=\"" + titleColumnField + "\" />" +
                "<FieldRef Name=\"" + fldTagsCounter.InternalName + "\" />";

            SPListItemCollection items = tagsList.GetItems(query);

            return items.GetDataTable();
        }
        #endregion

        #region hiddenField Event in .cs for sorting
        private void hfLetter_ValueChanged(object sender, EventArgs e)
        {
            HiddenField hf = (HiddenField)sender;

            // ToLower makes "all", "ALL" or "All" select the unfiltered table; any other value
            // goes to LetterTable as a title prefix.
            if (hf.Value.ToLower() == "all")
            {
                tagsListGrid.DataSource = this.AllTable();
                tagsListGrid.DataBind();
            }
            else
            {
                tagsListGrid.DataSource = this.LetterTable(hf.Value);
                tagsListGrid.DataBind();
            }
        }
        #endregion

        #region Add Columns to table
        public void AddBoundColumn(string DataTextField, string headerText)
        {
            BoundField bField = new BoundField();
            bField.HeaderText = headerText;
            bField.DataField = DataTextField;
            tagsListGrid.Columns.Add(bField);
        }

        public void AddTagColumn(string DataTextField, string headerText)
        {
            HyperLinkField linkField = new HyperLinkField();
            linkField.DataNavigateUrlFields = new string[] { DataTextField };
            // {0} is filled with the item's Title value, giving links to TagsBrowser.aspx under
            // the current web.
            linkField.DataNavigateUrlFormatString = SPContext.Current.Web.Url + "/_layouts/TaggingFeature/TagsBrowser.aspx?tag={0}";
            linkField.HeaderText = headerText;
            linkField.DataTextField = DataTextField;

            tagsListGrid.Columns.Add(linkField);
        }
        #endregion
    }
}
