/*
 * Renders the options of the adapted DropDownList itself so that items carrying an "OptionGroup"
 * attribute are wrapped in HTML optgroup elements. RenderContents walks the items in order and
 * keeps a list of group names it has already opened. A new group name closes the previously open
 * optgroup, if any, and opens a new one. Items without the attribute, or whose group was already
 * opened, are written at the current position, inside whatever optgroup is open at that point. The
 * last optgroup is closed after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
    public class DropDownListAdapter : System.Web.UI.WebControls.Adapters.WebControlAdapter
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            System.Web.UI.WebControls.DropDownList dropDownList = base.Control as System.Web.UI.WebControls.DropDownList;

            List<string> optionGroups = new List<string>();
            string currentOptionGroup;
            foreach (System.Web.UI.WebControls.ListItem item in dropDownList.Items)
            {
                // No OptionGroup attribute: the item is written where it stands, without opening
                // or closing a group.
                if (item.Attributes["OptionGroup"] == null)
                {
                    RenderItem(item, writer);
                    continue;
                }
                else
                {
                    currentOptionGroup = item.Attributes["OptionGroup"];
                }
                // A repeated group name does not reopen its group; the item lands in the currently
                // open optgroup.
                if (optionGroups.Contains(currentOptionGroup))
                {
                    RenderItem(item, writer);
                }
                else
                {
                    // Example: groups A, A, B give optgroup A, two options, /optgroup, optgroup B,
                    // option, and the final /optgroup after the loop.
                    if (optionGroups.Count > 0)
                    {
                        RenderEndOption(writer);
                    }
                    RenderOption(currentOptionGroup, writer);
                    optionGroups.Add(currentOptionGroup);
                    RenderItem(item, writer);
                }
            }
            if (optionGroups.Count > 0)
            {
                RenderEndOption(writer);
            }
        }

        /// <summary>
        /// Writes the opening optgroup tag, using the group name as its label.
        /// </summary>
        private void RenderOption(string currentOptionGroup, HtmlTextWriter localWriter)
        {
            localWriter.WriteBeginTag("optgroup");
            localWriter.WriteAttribute("label", currentOptionGroup);
            localWriter.Write(HtmlTextWriter.TagRightChar);
            localWriter.WriteLine();
        }

        private void RenderEndOption(HtmlTextWriter localWriter)
        {
            localWriter.WriteEndTag("optgroup");
            localWriter.WriteLine();
        }
        /// <summary>
        /// Writes one option with an encoded value, the selected flag, and every entry in
        /// item.Attributes, including OptionGroup itself. The item text is HTML-encoded.
        /// </summary>
        private void RenderItem(System.Web.UI.WebControls.ListItem item, HtmlTextWriter localWriter)
        {
            localWriter.WriteBeginTag("option");
            localWriter.WriteAttribute("value", item.Value, true);
            if (item.Selected)
            {
                localWriter.WriteAttribute("selected", "selected", false);
            }
            foreach (string key in item.Attributes.Keys)
            {
                localWriter.WriteAttribute(key, item.Attributes[key]);
            }
            localWriter.Write(HtmlTextWriter.TagRightChar);
           HttpUtility.HtmlEncode(item.Text, localWriter);
            localWriter.WriteEndTag("option");
            localWriter.WriteLine();
        }

  
    }
}
