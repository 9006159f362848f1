/*
 * An abstract base that ties a selector control to its PriradorLookupSelector field definition. It
 * turns the field's string settings into boolean flags and declares the value methods each
 * concrete selector implements. It also offers static helpers to collect selectors or controls of
 * a given type from a control tree and to filter list items by text.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml.Serialization;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode
{
    public abstract class SelectorBase : AjaxBaseControl
    {
        SPControlMode m_ControlMode;
        internal SPControlMode ControlMode
        {
            get { return m_ControlMode; }
            set { m_ControlMode = value; }
        }


        PriradorLookupSelector m_field;
        public PriradorLookupSelector Field
        {
            get { return m_field; }
            set { m_field = value; }
        }

        protected bool EnableRelationShip
        {
            get 
            {
                // bool.Parse accepts only "True" or "False" (case-insensitive), so any other
                // setting text throws. A null Field gives false.
                return Field != null && bool.Parse(m_field.enableRelationship);
            }
        }

        protected bool UseWebService
        {
            get
            {
                return Field != null && bool.Parse(m_field.useWebService);
            }
        }

        protected bool RemoveDuplicateValues
        {
            get
            {
                bool tmp = false;
                // Unlike the other flags, unreadable or null text here simply yields false.
                bool.TryParse(Field.rmvDplItems, out tmp);
                return tmp;
            }
        }

        internal abstract object GetValue();
        internal abstract void SetValue(object value);
        protected abstract List<string> GetSelectorValueAsText();

        /// <summary>
        /// Only stored here, so callers must set and read it themselves.
        /// </summary>
        bool m_ValueLoaded = false;
        internal bool ValueLoaded
        {
            get { return m_ValueLoaded; }
            set { m_ValueLoaded = value; }
        }

        #region Utilities

        /// <summary>
        /// Depth-first search that stops at each SelectorBase found, so selectors nested inside
        /// another selector are not returned. The root itself counts when it matches.
        /// </summary>
        protected static List<Control> FindControlRecursive(Control Root)
        {
            List<Control> list = new List<Control>();
            if (Root is SelectorBase)
            {
                list.Add(Root);
                return list;
            }
            foreach (Control Ctl in Root.Controls)
            {
                list.AddRange(FindControlRecursive(Ctl));
            }
            return list;
        }

        protected static List<Control> FindControlRecursiveByType(Control Root, Type type)
        {
            List<Control> list = new List<Control>();
            // Requires an exact runtime type match, so subclasses of the given type are not
            // collected. Descent stops at each match.
            if (Root.GetType().Equals(type))
            {
                list.Add(Root);
                return list;
            }
            foreach (Control Ctl in Root.Controls)
            {
                list.AddRange(FindControlRecursiveByType(Ctl, type));
            }
            return list;
        }

        protected static void FilterListControl(ListControl lc, string mask)
        {
            // A null or empty mask leaves the list unchanged.
            if (string.IsNullOrEmpty(mask))
                return;

            // Walking backwards keeps the indexes still to be visited valid after a removal.
            // Example: items "Apple", "Banana", "Grape" with mask "AP" keep "Apple" and "Grape".
            for (int i = lc.Items.Count - 1; i >= 0; i--)
            {
                var item = lc.Items[i];
                if (!item.Text.ToLower().Contains(mask.ToLower()))
                    lc.Items.Remove(item);
            } 
        }

        #endregion
    }
}
