/*
 * Custom text field type whose value always reads as the fixed string "RelatedItems"; its real
 * content is a JSON settings object kept in the "JData" custom property. Settings deserializes
 * that object on first use and serializes it back when set. Custom properties live in a
 * per-instance dictionary that is loaded from the base field when the instance is created and
 * written back in Update. While IsNew is true, values are also staged in a static dictionary,
 * which a later non-new instance in the same context consumes once. GetRelatedList resolves the
 * target web and list from Settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.RelatedItems.Services;

namespace Prirador.RelatedItems
{
    public class RelatedItemsField : SPFieldText
    {
        /// <summary>
        /// Returned by every value conversion, whatever the stored value is.
        /// </summary>
        private string _defval;
        private static readonly string[] CustomPropertyNames = new[] { "JData" };
        /// <summary>
        /// Static, so it is shared by all instances in the process; each entry is removed the first
        /// time a non-new instance reads it.
        /// </summary>
        private static Dictionary<string, string> CustomPropertiesForNewFields = new Dictionary<string, string>();
        private Model.Settings _settings;

        private Dictionary<string, string> CustomProperties = new Dictionary<string, string>();

        public RelatedItemsField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            _defval = "RelatedItems";
            // Initializing the values of custom properties.
            InitProperties();
        }

        public RelatedItemsField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            _defval = "RelatedItems";
            // Initializing the values of custom properties.
            InitProperties();
        }

        public override BaseFieldControl FieldRenderingControl
        {
            // Each access returns a new control, bound to this field by StaticName.
            get { return new RelatedItemsControl { FieldName = StaticName }; }
        }

        public Model.Settings Settings 
        {
            get
            {
                // Cached after the first read; the setter replaces the cache and the stored JSON
                // together.
                if (_settings != null) return _settings;
                // Adding string.Empty turns null into "", so the check below covers both a missing
                // and an empty value.
                var jset = GetCustomProperty("JData") + string.Empty;
				if (!string.IsNullOrEmpty(jset)){
                    _settings = Locator.Serializer.Deserialize<Model.Settings>(jset);}
                else
                    // default values
                    _settings = new Model.Settings();
                return _settings;
            }
            set
            {
                _settings = value;
                if (_settings != null)
                    SetCustomProperty("JData", Locator.Serializer.Serialize(_settings));
                else
                    SetCustomProperty("JData", string.Empty);
            }
        }


        // converts the given value to its text represenation
        public override object GetFieldValue(string value)
        {
            // The input is ignored, so every stored value reads back as the fixed text.
            return _defval;
        }
        // converts the given value to its text represenation
        public override string GetFieldValueAsText(object value)
        {
            return _defval;
        }

        // converts the given value to its html represenation
        public override string GetFieldValueAsHtml(object value)
        {
            return _defval;
        }


        // gets the field's value type
        public override Type FieldValueType
        {
            get
            {
                return (typeof(string));
            }
        }


        // is the field filterable?
        public override bool Filterable
        {
            get
            {
                return false;

            }
        }

        // get the field's jslink
        public override string JSLink
        {
            get
            {
                // An empty JSLink means no client rendering script is attached to the field.
                return "";
            }
        }

        // is the field sortable?
        public override bool Sortable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        ///  Get related list 
        /// </summary>
        /// <returns></returns>
        public SPList GetRelatedList()
        {
            SPList list = null;
            try
            {
                // Any failure to resolve the web or the list returns null; RelatedItemsControl
                // checks for null before using the result.
                list = SPContext.Current.Site.AllWebs[Settings.WebId].Lists[Settings.ListId];
            }
            catch { }

            return list;
        }

        public bool IsNew { get; set; }

        private void InitProperties()
        {
            foreach (var cpn in CustomPropertyNames)
            {
                // "JData" is the only name; a missing value is stored as "".
                CustomProperties[cpn] = base.GetCustomProperty(cpn) + string.Empty;
            }
        }
        
        private void SaveProperties()
        {
            foreach (var cpn in CustomPropertyNames)
            {
                // Reads through GetCustomProperty, so a value staged in the static store is
                // applied before the base save.
                base.SetCustomProperty(cpn, GetCustomProperty(cpn));
            }
        }

        private string GetCacheKey(string propertyName)
        {
            // Key parts are the context hash, the list id or "SITE" when there is no parent list,
            // and the property name, for example "12345_SITE_JData".
            return SPContext.Current.GetHashCode() + "_" + (ParentList == null ? "SITE" : ParentList.ID.ToString()) + "_" + propertyName;
        }

        /// <summary>
        /// Sets the propertyValue as value to the specified propertyName. 
        /// </summary>
        /// <param name="propertyName">Name of a custom property.</param>
        /// <param name="propertyValue">Value of the mentioned custom property.</param>
        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            if (IsNew)
            {
                // A new field writes to both stores, so a later non-new instance with the same key
                // can pick the value up.
                CustomPropertiesForNewFields[GetCacheKey(propertyName)] = propertyValue + string.Empty;
            }
            CustomProperties[propertyName] = propertyValue + string.Empty;
        }

        /// <summary>
        /// Metohd is called to get the values of Custom Properties.
        /// </summary>
        /// <param name="propertyName">Name of the property whose value is to be retrived.</param>
        public object GetCustomProperty(string propertyName)
        {
            // The first non-new read under a matching key moves the staged value into this
            // instance and deletes it from the static store.
            if (!IsNew && CustomPropertiesForNewFields.ContainsKey(GetCacheKey(propertyName)))
            {
                var v = CustomPropertiesForNewFields[GetCacheKey(propertyName)];
                CustomPropertiesForNewFields.Remove(GetCacheKey(propertyName));
                CustomProperties[propertyName] = v;
                return v;
            }
            // A name outside CustomPropertyNames is not in the dictionary and throws
            // KeyNotFoundException.
            return CustomProperties[propertyName];
        } 

        // called when the field is added
        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);
            // Calling Update after adding runs SaveProperties, which persists the custom
            // properties to the new field.
            Update();
        }

        public override void Update()
        {
            SaveProperties();
            base.Update();
        }
    }
}
