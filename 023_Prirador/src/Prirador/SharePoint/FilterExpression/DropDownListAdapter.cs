/*
 * A control adapter that renders a DropDownList's options itself so that items carrying an
 * "OptionGroup" attribute are wrapped in optgroup elements. Items without the attribute render as
 * plain options. When an unseen group name appears, any open group is closed and a new one is
 * opened, so at most one optgroup is open at a time. Example: A(g1), B(g1), C(g2) renders as
 * optgroup g1 containing A and B, followed by optgroup g2 containing C.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.Adapters;

namespace Prirador.SharePoint.FilterExpression
{
    public class DropDownListAdapter : System.Web.UI.WebControls.Adapters.WebControlAdapter
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            var list = Control as DropDownList;
            string curr;
            // Records every group name ever opened, not just the current one. A name that comes
            // back later therefore renders its item without starting a new optgroup.
            List<string> open = new List<string>();
            foreach(ListItem item in list.Items)
            {
                if (item.Attributes["OptionGroup"] == null)
                {
                    RenderItem(item, writer);
                    continue;
                }
                curr = item.Attributes["OptionGroup"];
                if (open.Contains(curr))
                {
                    RenderItem(item, writer);
                }
                else
                {
                    if (open.Count > 0)
                        CloseTag(writer);

                    OpenTag(curr, writer);
                    open.Add(curr);

                    RenderItem(item, writer);
                }
            }
            
            // Closes the last group opened, if any.
            if (open.Count > 0)
                CloseTag(writer);
        }

        void OpenTag(string attr, HtmlTextWriter writer)
        {
            writer.WriteBeginTag("optgroup");
            writer.WriteAttribute("label", attr);
            // WriteBeginTag leaves the tag unclosed, so the bracket is written separately.
            writer.Write('>');
            writer.WriteLine();
        }

        void CloseTag(HtmlTextWriter writer)
        {
            writer.WriteEndTag("optgroup");
            writer.WriteLine();
        }

        void RenderItem(ListItem item, HtmlTextWriter writer)
        {
            writer.WriteBeginTag("option");
            // The value is HTML-attribute encoded, and selected is written as selected="selected".
            writer.WriteAttribute("value", item.Value, true);

            if (item.Selected)
                writer.WriteAttribute("selected", "selected", false);

            // Copies every item attribute onto the option, including OptionGroup itself.
            foreach (string key in item.Attributes.Keys)
                writer.WriteAttribute(key, item.Attributes[key]);

            writer.Write('>');
            // The text is HTML-encoded directly into the writer.
            HttpUtility.HtmlEncode(item.Text, writer);
            writer.WriteEndTag("option");
            writer.WriteLine();
        }
    }
}
