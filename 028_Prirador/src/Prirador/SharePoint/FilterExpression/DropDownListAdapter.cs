/*
 * Renders a DropDownList's options grouped into HTML optgroup elements, using each ListItem's
 * OptionGroup attribute as the group label. Items without that attribute are written as plain
 * options. The first item of an unseen group closes any open group and opens the new one. Every
 * item attribute, including OptionGroup itself, is copied onto its option tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.Adapters;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web;

namespace Prirador.SharePoint.FilterExpression
{
    public class DropDownListAdapter : WebControlAdapter
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            DropDownList dd = Control as DropDownList;
            string current;
            List<string> optGroups = new List<string>();

            foreach (ListItem li in dd.Items)
            {

                if (li.Attributes["OptionGroup"] == null)
                {

                    this.RenderOption(li, writer);
                }
                else
                {

                    current = li.Attributes["OptionGroup"];

                    // A group name seen before is written into whatever group is currently open.
                    // So for items in groups A, B, A, the third item is rendered inside B, and
                    // ungrouped items after a group also land inside it.
                    if (optGroups.Contains(current))
                    {

                        RenderOption(li, writer);
                    }
                    else
                    {

                        if (optGroups.Count > 0)
                        {
                            RenderEndOptGroup(writer);
                        }

                        RenderOptGroup(current, writer);
                        optGroups.Add(current);
                        RenderOption(li, writer);
                    }
                }
            }

            // need this to close the last optgroup
            if (optGroups.Count > 0)
            {
                RenderEndOptGroup(writer);
            }
        }

        private void RenderOptGroup(string text, HtmlTextWriter w)
        {
            w.WriteBeginTag("optgroup");
            w.WriteAttribute("label", text);
            w.Write(HtmlTextWriter.TagRightChar);
            w.WriteLine();
        }

        private void RenderEndOptGroup(HtmlTextWriter w)
        {
            w.WriteEndTag("optgroup");
            w.WriteLine();
        }

        private void RenderOption(ListItem li, HtmlTextWriter w)
        {
            w.WriteBeginTag("option");
            // The value is written HTML-encoded and the option text is encoded into the writer, so
            // item text can't break the surrounding markup.
            w.WriteAttribute("value", li.Value, true);
            if (li.Selected)
            {
                w.WriteAttribute("selected", "selected", false);
            }

            foreach (string key in li.Attributes.Keys)
            {
                w.WriteAttribute(key, li.Attributes[key]);
            }

            w.Write('>');
            HttpUtility.HtmlEncode(li.Text, w);
            w.WriteEndTag("option");
            w.WriteLine();
        }
    }
}
