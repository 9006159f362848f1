/*
 * Renders a tag cloud from a SharePoint tags list. Six string settings are kept as shared
 * personalization and are edited through TagCloudEditorPart. CreateChildControls parses these
 * settings and queries the chosen list ordered by counter, highest first. It keeps the top items,
 * can re-sort them by title, and adds one WebPartTag per item with the shared count range used for
 * scaling, followed by a right-aligned "Show All" link. If the named list can't be found, a red
 * warning label is shown in place of the tags. OnInit adjusts the form's submit handler, and the
 * IWebEditable members hand out the editor part.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;
using Prirador.SharePoint.TaggingFeature;
using System.Drawing;

namespace Prirador.SharePoint {
    [Guid("53fe111a-32d7-48ba-a374-70dc446fc917")]
    public class TagCloudWebPart : System.Web.UI.WebControls.WebParts.WebPart, IWebEditable {

        protected Label lblWarning;
        protected Control webPartLayout;
        protected Panel mainPanel;
        protected HyperLink btnShowAll;

        /// <summary>
        /// Settings are kept as text so that an empty value can mean "use the site default" in the
        /// editor part.
        /// </summary>
        private string tagListName;
        private string tagsCount;
        private string minFontSize;
        private string maxFontSize;
        private string sortType;
        private string interfaceType;

        /// <summary>
        /// WebBrowsable(false) keeps these out of the generic property pane, and Shared scope gives
        /// every user the same value.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string TagListName {
            get { return tagListName; }
            set { tagListName = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string TagsCount {
            get { return tagsCount; }
            set { tagsCount = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string MinFontSize {
            get { return minFontSize; }
            set { minFontSize = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string MaxFontSize {
            get { return maxFontSize; }
            set { maxFontSize = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string SortType {
            get { return sortType; }
            set { sortType = value; }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public string InterfaceType {
            get { return interfaceType; }
            set { interfaceType = value; }
        }

        /// <summary>
        /// The fixed ID also fixes the editor part's ID, which is built from it.
        /// </summary>
        public TagCloudWebPart() {
             ID = "TagCloud";
            Title = "Prirador Tag Cloud";
        }

        protected override void CreateChildControls() {
            SPWeb web = SPContext.Current.Web;
            int count = 0;
            // Convert.ToInt32 turns a null TagsCount into 0, so no tags are collected until a
            // count is saved; non-numeric text throws a FormatException here.
            int maxCount = Convert.ToInt32(TagsCount);
            mainPanel = new Panel();
            btnShowAll = new HyperLink();
            btnShowAll.Text = "Show All";
            lblWarning = new Label();
            // The link is hidden when no list is chosen, but its URL is still built.
            if (TagListName == null || TagListName == "")
                btnShowAll.Visible = false;
            btnShowAll.NavigateUrl = string.Format(
                "{0}/_layouts/TaggingFeature/AllTags.aspx?TagsList={1}", web.Url, tagListName);
            if (TagListName != "" && TagListName != null) {
                SPList list = Helper.GetTagsListByName(web.Site, TagListName);
                SPQuery query = new SPQuery();
                SPQuery q = new SPQuery();
                SPListItemCollection items = null;
                if (list != null) {
                    // CAML FieldRef needs the field's internal name, so the display name from
                    // resources is mapped through list.Fields.
                    q.Query = string.Format(@"<OrderBy><FieldRef Name='{0}' Ascending='False'/></OrderBy>",
                         list.Fields[TaggingResources.TagsCounter].InternalName);
                    items = list.GetItems(q);
                }
                int n = 0;
                int k = 0;
                // The bounds start at int.MaxValue and 0 so that the first parsed counter sets
                // both; for counters 9, 5, 5, 2 with maxCount 3 the loop keeps 9, 5 and 5, giving
                // max 9 and min 5.
                int minValue = int.MaxValue;
                int maxValue = 0;
                List<SPListItem> stackItemsByDate = new List<SPListItem>();
                if (items != null)
                foreach (SPListItem item in items) {
                    // Items arrive highest count first, so stopping at maxCount keeps the most
                    // used tags; items with a null counter are skipped and not counted.
                    if (k >= maxCount) {
                        break;
                    }
                    if (item[TaggingResources.TagsCounter] != null) {
                        stackItemsByDate.Add(item);
                        int val = 0;
                        int.TryParse(item[TaggingResources.TagsCounter].ToString(), out val);
                        if (val > maxValue)
                            maxValue = val;
                        if (val < minValue)
                            minValue = val;
                        k++;
                    }
                }
                // Sorting happens only when SortType equals the alphabetical label text, with more
                // than one item; otherwise the order stays by count, highest first. Each outer
                // pass swaps the smallest remaining title into position upd, using
                // culture-sensitive string.Compare.
                if (stackItemsByDate.Count > 1 && SortType == TaggingResources.toolpartAlphabetical) {
                    for (int upd = 0; upd < stackItemsByDate.Count - 1; ++upd) {
                        for (int jop = upd + 1; jop < stackItemsByDate.Count; ++jop) {
                            if (string.Compare(stackItemsByDate[upd].Title, stackItemsByDate[jop].Title) > 0) {
                                SPListItem tmp = stackItemsByDate[upd];
                                stackItemsByDate[upd] = stackItemsByDate[jop];
                                stackItemsByDate[jop] = tmp;
                            }
                        }
                    }
                }
                if (list != null) {
                    k = 0;
                    n = 0;
                    // Runs until n tags are added or the items run out; items with an empty title
                    // are skipped but still advance k, so fewer than maxCount tags can appear.
                    while (n < Math.Min(maxCount, stackItemsByDate.Count)) {
                        if (k == stackItemsByDate.Count)
                            break;
                        SPListItem item = stackItemsByDate[k];
                        if (item[TaggingResources.TagsCounter] != null &&
                            !string.IsNullOrEmpty(item.Title)) {
                            WebPartTag tag = new WebPartTag();
                            string countStr = item[TaggingResources.TagsCounter].ToString();
                            count = Convert.ToInt32(countStr);
                            tag.Count = count;
                            tag.Name = item.Title;
                            tag.ListName = TagListName;
                            // Font sizes are parsed for each tag with the invariant culture; a
                            // null or non-numeric setting throws here.
                            tag.MinFont = Int32.Parse(MinFontSize, System.Globalization.CultureInfo.InvariantCulture);
                            tag.MaxFont = Int32.Parse(MaxFontSize, System.Globalization.CultureInfo.InvariantCulture);
                            // Every tag gets the same count range, so each one can scale its font
                            // between MinFont and MaxFont by where its own count lies.
                            tag.MinCount = minValue;
                            tag.MaxCount = maxValue;
                            mainPanel.Controls.Add(tag);
                            n++;
                        }
                        k++;
                    }
                    var itemCount =10;
                    // TryParse overwrites itemCount, setting it to 0 when TagsCount isn't a
                    // number.
                    Int32.TryParse(TagsCount, out itemCount);
                    // The link shows only when the list holds more items than the configured
                    // count; for example, a count of 10 and 25 items makes it visible.
                    btnShowAll.Visible = itemCount < list.Items.Count ;
                }
                else {
                    // Reached when the named list can't be found, for instance after it was
                    // deleted.
                    lblWarning.ForeColor = Color.Red;
                    lblWarning.Text = "Some of tag cloud settings are not correct becouse of tags list has been deleted";
                    Controls.Add(lblWarning);
                }
            }
            // The panel is added even when empty, and the table holding the link always follows
            // it.
            Controls.Add(mainPanel);
            Table table = new Table();
            table.Width = Unit.Percentage(100d);
            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            cell.Attributes.Add("align", "right");
            cell.Controls.Add(btnShowAll);
            row.Cells.Add(cell);
            table.Rows.Add(row);
            Controls.Add(table);
            // Page.Session throws when session state is disabled for the page, so this line needs
            // session state on.
            Page.Session["returnUrl"] = Page.Request.Url.ToString(); 

            // When IsTrial returns false, a fixed HTML notice is appended after the table.
            if (!PriradorHelper.IsTrial()) {
                HtmlGenericControl warning = new HtmlGenericControl("div");
                warning.Visible = true;
                warning.InnerHtml =
        		@"Your License of Alerts Customizer for SharePoint Web Part is expired.<br />
        		Please visit <a href='http://www.vendor.example/alerts-customizer.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/alerts-customizer.aspx</a>
        		for product support and purchasing information. 
        		If you have a valid license and your system configuration has changed, 
        		please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />
        		For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";
                Controls.Add(warning);
            }
        }

        protected override void OnInit(EventArgs e) {
            // Saves the form's action into a script variable at startup, keyed by this ID so it is
            // registered once per ID.
            Page.ClientScript.RegisterStartupScript(typeof(TagCloudEditorPart), this.ID, "_spOriginalFormAction = document.forms[0].action;", true);
            if (Page.Form != null) {
                string onsubmitAttr = Page.Form.Attributes["onsubmit"];
                // Removing "return" means the wrapper's result can no longer cancel the submit,
                // because an onsubmit handler only blocks submission when it returns false.
                if (!string.IsNullOrEmpty(onsubmitAttr) &&
                    onsubmitAttr == "return _spFormOnSubmitWrapper();") {
                    Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                }
            }
        }

        #region IWebEditable

        /// <summary>
        /// Supplies the single custom editor part, titled "General Settings", that edits this web
        /// part.
        /// </summary>
        EditorPartCollection IWebEditable.CreateEditorParts() {
            List<EditorPart> editors = new List<EditorPart>();
            WebPartToolPart part = new WebPartToolPart();
            EditorPart editor = new TagCloudEditorPart(this.ID);
            editor.Title = "General Settings";
            editors.Add(editor);
            return new EditorPartCollection(editors);
        }

        /// <summary>
        /// The web part itself is the object whose properties the editor parts read and write.
        /// </summary>
        object IWebEditable.WebBrowsableObject {
            get {
                return this;
            }
        }
        #endregion
    }
}
