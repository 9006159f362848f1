/*
 * Serves a SharePoint list as JSON for a client-side grid instead of as a page.
 * CreateChildControls binds the items of the root web's "dvslist4" list to ctrlGridView, using a
 * hidden bound column and a menu column whose menu template sits in divTemplateContainer. In
 * OnPreRender the buffered output is thrown away and GenerateJson walks the bound rows. It renders
 * each row's first two cells to HTML, and RemoveTds strips the td wrapper, escapes the text for
 * JSON and swaps in the caller's menuid. The grid must therefore be bound before PreRender reads
 * its rows.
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
using Microsoft.SharePoint.Utilities;
using System.IO;


namespace Prirador.SharePoint.GridView
{
    public class GridDataSource : System.Web.UI.Page
    {
        protected SPGridView ctrlGridView;
        protected HtmlGenericControl divTemplateContainer;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected override void CreateChildControls()
        {
            //Get Site and List
            SPWeb webRoot = SPContext.Current.Site.RootWeb; //Site
            // The list is looked up by title on the site collection's root web, whichever web the
            // request targets.
            SPList presenterList = webRoot.Lists["dvslist4"]; //List  
            SPListItemCollection presenters = presenterList.Items; //Presenters
            // Columns are defined by hand, so automatic generation is off and any columns from
            // markup are removed before the two below are added.
            ctrlGridView.AutoGenerateColumns = false;
            ctrlGridView.Columns.Clear(); //Clear Columns       

            
            //Add Field 1
            SPBoundField fieldColumn1 = new SPBoundField();
            // The field at index 1 feeds both columns: this hidden bound column, and the text,
            // link and EDIT token of the menu column.
            fieldColumn1.DataField = presenterList.Fields[1].InternalName; //Get a list column
            ctrlGridView.Columns.Add(fieldColumn1);
            fieldColumn1.Visible = false;

      // Add Field 2
            SPMenuField fieldColumn2 = new SPMenuField();
            fieldColumn2.HeaderText = "Presenter Name"; //Header Text
            fieldColumn2.TextFields = presenterList.Fields[1].InternalName;
            fieldColumn2.MenuTemplateId = "PresenterListMenuUniqueId";
            fieldColumn2.NavigateUrlFields = presenterList.Fields[1].InternalName;
            fieldColumn2.NavigateUrlFormat = "do.aspx?p={0}";
            // Defines the %EDIT% token, filled for each row with that field's value, which the
            // Read Biography item's click URL substitutes.
            fieldColumn2.TokenNameAndValueFields = "EDIT=" + presenterList.Fields[1].InternalName;

             MenuTemplate v = new MenuTemplate();
      // The template ID is taken from MenuTemplateId so the column finds its menu; the same
      // literal id is the placeholder that RemoveTds later replaces with the request's menuid.
      v.ID = fieldColumn2.MenuTemplateId;
      MenuItemTemplate v1 = new MenuItemTemplate("Read Biography", "/_layouts/images/EawfNewUser.gif");
      v1.ClientOnClickNavigateUrl = "do.aspx?this=%EDIT%&that=%NAME%";
      v.Controls.Add(v1);
      MenuItemTemplate v2 = new MenuItemTemplate("Recent Broadcasts", "/_layouts/images/ICWM.gif");
      v.Controls.Add(v2);
      MenuSeparatorTemplate v3 = new MenuSeparatorTemplate();
      v.Controls.Add(v3);
      MenuItemTemplate v4 = new MenuItemTemplate("Add to Favorites", "/_layouts/images/addtofavorites.gif");
      v.Controls.Add(v4);
      // The template has to be in the control tree, here inside the container div, for the menu
      // column to resolve it by id.
      divTemplateContainer.Controls.Add(v);

            
            ctrlGridView.Columns.Add(fieldColumn2); //Assign Field



            

            ctrlGridView.DataSource = presenters; //Assign Data
            ctrlGridView.DataBind();

            StringBuilder theControlHtml = new StringBuilder();
            StringWriter theStringWriter = new StringWriter(theControlHtml);
            HtmlTextWriter theTextWriter = new HtmlTextWriter(theStringWriter);
            // Renders the first cell only when the list has rows.
            if (ctrlGridView.Rows.Count > 0)
                ctrlGridView.Rows[0].Cells[0].RenderControl(theTextWriter);
        }


        private string GenerateJson()
        {
            StringBuilder jsonBuilder = new StringBuilder();

            // The page, total and records values are fixed literals; only the rows array depends
            // on the bound grid.
            jsonBuilder.Append("{\"page\":\"1\",\"total\":2,\"records\":\"13\",\"rows\":[");

            // One buffer is shared by all cells: the writer appends into it, and it is emptied
            // after each cell is copied out.
            StringBuilder theControlHtml = new StringBuilder();
            StringWriter theStringWriter = new StringWriter(theControlHtml);
            HtmlTextWriter theTextWriter = new HtmlTextWriter(theStringWriter);

            // Emits one row of two cells for each item in the list.
            for (int i = 0; i < ctrlGridView.Rows.Count; ++i)
            {
                // The row id is the zero-based row index, so two rows give
                // {"id":"0","cell":[...]},{"id":"1","cell":[...]}.
                jsonBuilder.Append("{\"id\":\"" + i.ToString() + "\",\"cell\":[");
                // Only the first two cells are read, matching the hidden bound column and the menu
                // column added in CreateChildControls.
                for (int j = 0; j < 2; ++j)
                {
                    ctrlGridView.Rows[i].Cells[j].RenderControl(theTextWriter);
                    jsonBuilder.Append("\"" + RemoveTds(theControlHtml.ToString()) + "\",");
                    // Emptying the shared buffer keeps the next cell from carrying this cell's
                    // markup.
                    theControlHtml = theControlHtml.Remove(0, theControlHtml.Length);
                }
                // Drops the trailing comma after the last cell; two cells always leave one to
                // drop.
                jsonBuilder.Length -= 1;
                jsonBuilder.Append("]},");
            }

            // Drops the comma after the last row, if any, then closes the rows array and the object.
            if (ctrlGridView.Rows.Count > 0)
                jsonBuilder.Length -= 1;
            jsonBuilder.Append("]}");

            return jsonBuilder.ToString();
        }

        /// <summary>
        /// For example "&lt;td class="ms-vb"&gt;Ann&lt;/td&gt;" loses everything up to the first
        /// '&gt;' and its five-character closing tag, leaving "Ann" before escaping.
        /// </summary>
        private string RemoveTds(string html)
        {
            if (html.StartsWith("<td", StringComparison.InvariantCultureIgnoreCase))
                html = html.Substring(html.IndexOf(">")+1);

            if (html.EndsWith("</td>", StringComparison.InvariantCultureIgnoreCase))
                html = html.Remove(html.Length - 5);

            // Backslashes, quotes and line breaks are escaped here so the cell text can sit inside a JSON string literal.
            html = html.Replace("\\", "\\\\").Replace("\"", "\\\"");
            html = html.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            // Runs after the escaping above, so EncodeMenuId must escape its own output for JSON;
            // without a menuid parameter the encoder returns null and String.Replace then just
            // removes the placeholder.
            html = html.Replace("PresenterListMenuUniqueId", EncodeMenuId(Request["menuid"]));

            return html;
        }

        private string EncodeMenuId(string menuId)
        {
            if (menuId == null)
                return null;

            // The id is made safe as an ECMAScript string literal, then HTML-encoded; the next
            // line escapes its backslashes and quotes so it can sit inside the JSON string.
            string encoded = SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(menuId));
            return encoded.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The JSON replaces the page output, so buffered markup is cleared first and the
            // response is ended after the JSON is written.
            Response.Clear();
            
            // GenerateJson reads the rows bound in CreateChildControls, which ASP.NET has run by
            // the time PreRender is reached.
            string json = GenerateJson();
            Response.Write(json);
            Response.Flush(); 
            Response.End();
            divTemplateContainer.Visible = false;
            ctrlGridView.Visible = false;
            
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            StringBuilder theControlHtml = new StringBuilder();
            StringWriter theStringWriter = new StringWriter(theControlHtml);
            HtmlTextWriter theTextWriter = new HtmlTextWriter(theStringWriter);

            if (ctrlGridView.Rows.Count > 0)
                ctrlGridView.Rows[0].Cells[0].RenderControl(theTextWriter);
            base.Render(writer);
        }




        /// <summary>
        /// Executes a blank page that holds only a form through Server.Execute, strips the form
        /// tags from its output, URL-encodes the rest and turns '+' back into spaces; markup such
        /// as "&lt;form id="f"&gt;a b&lt;/form&gt;" comes back as "a b".
        /// </summary>
        public string GetControlHtml(string controlLocation)
        {
            Page pageHolder = new Page();
            HtmlForm form = new HtmlForm();
            pageHolder.Controls.Add(form);
            StringWriter output = new StringWriter();
            HttpContext.Current.Server.Execute(pageHolder, output, false);

            return HttpUtility.UrlEncode(CleanHtml(output.ToString())).Replace("+", " ");
        }

        private string CleanHtml(string html)
        {
            // Removes opening and closing form tags with their attributes, case-insensitively, and
            // keeps the content between them.
            return System.Text.RegularExpressions.Regex.Replace(html, "<[/]?(form)[^>]*?>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

    }
}
