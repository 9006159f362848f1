/*
 * Base class for the selector user controls. The host sets Field, ControlMode and IsNew, and
 * derived controls exchange values through GetValue and SetValue. It also offers flags read from
 * the field's string settings, control-tree searches and a list filter.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Prirador.CrossSiteLookup.FieldTypeCode
{
    /// <summary>
    /// Base class for the lookup value selector controls.
    /// </summary>
    public abstract class SelectorBase : UserControl
    {
        internal abstract object GetValue();

        internal abstract void SetValue(object value);

        protected abstract List<string> GetSelectorValueAsText();

        internal SPControlMode ControlMode { get; set; }

        public PriradorLookupSelector Field { get; set; }

        protected bool EnableRelationShip
        {
            get
            {
                // Field settings are strings. bool.Parse accepts only True or False, in any case,
                // and throws on anything else, null included. A missing Field gives false.
                return Field != null && bool.Parse(Field.enableRelationship);
            }
        }

        protected bool UseWebService
        {
            get
            {
                return Field != null && bool.Parse(Field.useWebService);
            }
        }

        protected bool RemoveDuplicateValues
        {
            get
            {
                // TryParse leaves false for any setting it cannot parse, so duplicates are removed
                // only when the setting reads true.
                bool removeDuplicates = false;
                bool.TryParse(Field.rmvDplItems, out removeDuplicates);
                return removeDuplicates;
            }
        }

        internal bool IsNew { get; set; }

        /// <summary>
        /// The search is depth-first. It stops descending at a SelectorBase, so selectors nested
        /// inside another selector are not returned.
        /// </summary>
        protected static List<Control> FindControlRecursive(Control Root)
        {
            var found = new List<Control>();
            if (Root is SelectorBase)
            {
                found.Add(Root);
                return found;
            }

            foreach (Control child in Root.Controls)
            {
                found.AddRange(FindControlRecursive(child));
            }
            return found;
        }

        protected static List<Control> FindControlRecursiveByType(Control Root, Type type)
        {
            var found = new List<Control>();
            // The type must match exactly, so instances of derived types are not found.
            if (Root.GetType().Equals(type))
            {
                found.Add(Root);
                return found;
            }

            foreach (Control child in Root.Controls)
            {
                found.AddRange(FindControlRecursiveByType(child, type));
            }
            return found;
        }

        protected static void FilterListControl(ListControl lc, string mask)
        {
            if (string.IsNullOrEmpty(mask))
                return;

            string lowerMask = mask.ToLower();
            // The loop walks backwards so that a removal does not shift indexes still to be
            // visited. Example: mask "AN" keeps France and Germany and removes Spain.
            for (int index = lc.Items.Count - 1; index >= 0; index--)
            {
                ListItem item = lc.Items[index];
                if (!item.Text.ToLower().Contains(lowerMask))
                {
                    lc.Items.Remove(item);
                }
            }
        }

        internal string GetFieldTitleForTitleAttribute(SPField f, SPWeb web)
        {
            // Example: a required field Country becomes "Country " plus the localized
            // required-field text in the web's language. An optional field, or a null web, keeps
            // the bare title.
            if (!f.Required || web == null)
                return f.Title;

            string requiredText = SPUtility.GetLocalizedString("$Resources:core,RequiredField;", "core", web.Language);
            return f.Title + " " + requiredText;
        }
    }
}
