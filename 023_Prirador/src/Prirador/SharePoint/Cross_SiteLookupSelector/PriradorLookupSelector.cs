/*
 * A SharePoint lookup field type with several jobs. It keeps its extra settings as string custom
 * properties, renders through PriradorLookupSelectorControl, checks Required itself, and maintains
 * dependent lookup columns for the extra fields it names. Each instance loads every name in
 * customProperties into _dProperties when built; the typed properties read and write that
 * dictionary, and Update() copies it back with base.SetCustomProperty before base.Update(). While
 * IsNew is true, SetCustomProperty also copies values into the static newProprerties under a
 * list-prefixed key. A later instance for the same list with IsNew false takes each such value
 * once.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    public class PriradorLookupSelector : SPFieldLookup
    {
        /// <summary>
        /// Only these names round-trip through InitializeProprerties and SavePropreties. A new
        /// setting needs its name added here, or GetCustomProperty throws KeyNotFoundException for
        /// it.
        /// </summary>
        private static string[] customProperties = { "siteUrl", "enableRelationship", "filterColumn", "parentColumn", "parentColumnTitle", "isMultivalue", "useWebService", "userLogin", "userPassword", "showOtherColumns", "showAdditionalFields", "feListView", "feCAML", "feType", "rmvDplItems" };
        /// <summary>
        /// This dictionary is static, so it is shared by every instance in the process. An entry
        /// stays until a non-new instance reads it through GetCustomProperty.
        /// </summary>
        private static Dictionary<string, string> newProprerties = new Dictionary<string, string>();
        private bool _isNew = false;
        Dictionary<string, string> _dProperties = new Dictionary<string, string>();

        public PriradorLookupSelector(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
            InitializeProprerties();
        }

        public PriradorLookupSelector(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            InitializeProprerties();
        }

        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }

        /// <summary>
        /// Appending "" turns a missing (null) custom property into an empty string, so every name
        /// in customProperties has an entry.
        /// </summary>
        private void InitializeProprerties()
        {
            foreach (string s in customProperties)
            {
                _dProperties[s] = (base.GetCustomProperty(s) + "");
            }

        }

        /// <summary>
        /// this.GetCustomProperty resolves to the method declared in this class, not SPField's.
        /// Pending newProprerties values for this list are therefore consumed while saving.
        /// </summary>
        private void SavePropreties()
        {
            foreach (string s in customProperties)
            {
                base.SetCustomProperty(s, this.GetCustomProperty(s));
            }
        }

        /// <summary>
        /// Example: on a list the key for siteUrl is "_&lt;list guid&gt;_siteUrl", and a site
        /// column with no parent list uses "_SITE_siteUrl". All fields of one list share this key
        /// space.
        /// </summary>
        private string getPrefixedKey(string sProperty)
        {
            return "_" + (base.ParentList == null ? "SITE" : base.ParentList.ID.ToString()) + "_" + sProperty;
        }

        /// <summary>
        /// This method hides SPField.SetCustomProperty rather than overriding it. A call through an
        /// SPField reference reaches the base method and bypasses _dProperties and newProprerties.
        /// </summary>
        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            if (_isNew)
            {
                newProprerties[getPrefixedKey(propertyName)] = ("" + propertyValue);
            }

            _dProperties[propertyName] = (propertyValue + "");
        }

        /// <summary>
        /// A pending value for this list is removed from the shared dictionary, cached in
        /// _dProperties and returned, but only when IsNew is false. Otherwise the local dictionary
        /// is read, which throws KeyNotFoundException for names not in customProperties.
        /// </summary>
        public object GetCustomProperty(string propertyName)
        {
            if (!_isNew && newProprerties.ContainsKey(getPrefixedKey(propertyName)))
            {
                var value = newProprerties[getPrefixedKey(propertyName)];
                newProprerties.Remove(getPrefixedKey(propertyName));
                _dProperties[propertyName] = value;
                return value;
            }

            return _dProperties[propertyName];
        }

        public override void OnDeleting()
        {          
            base.OnDeleting();
        }

        /// <summary>
        /// Calling Update() right after the field is added creates the dependent lookup columns and
        /// writes the custom properties into the schema.
        /// </summary>
        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);
            this.Update();
        }

        /// <summary>
        /// A new control is built on every get and bound to this field through its internal name.
        /// </summary>
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl fieldControl = new PriradorLookupSelectorControl(this);
                fieldControl.FieldName = InternalName;
                return fieldControl;
            }
        }

        /// <summary>
        /// The value is reduced to one lookup value for the Required check. For multi-value fields
        /// that is the first entry of the collection, or of a collection parsed from the value's
        /// string form. For single-value fields a non-empty string is parsed and anything else is
        /// cast. Any throw, such as an empty collection or a cast from an empty string, is
        /// swallowed, leaving singleValue as value as SPFieldLookupValue. For strings that is null,
        /// so a Required field then fails validation.
        /// </summary>
        public override string GetValidatedString(object value)
        {
            SPFieldLookupValue singleValue = value as SPFieldLookupValue;
            try
            {
                if (AllowMultipleValues)
                {
                    SPFieldLookupValueCollection values = value as SPFieldLookupValueCollection ?? new SPFieldLookupValueCollection(value + "");
                    singleValue = values[0];
                }
                else
                {
                    singleValue = !string.IsNullOrEmpty(value as string) ? new SPFieldLookupValue((string)value) : (SPFieldLookupValue)value;
                }
            }
            catch { }

            if (Required)
            {
                if (singleValue != null)
                {
                    // A lookup ID of -1 or the text "(None)" counts as no selection.
                    if (singleValue.LookupId == -1 || singleValue.LookupValue == "(None)")
                    {
                        throw new SPFieldValidationException(this.Title + " must have a value.");
                    }
                }
                else
                {
                    throw new SPFieldValidationException(this.Title + " must have a value.");
                }
                
            }

            return base.GetValidatedString(value);
        }

        /// <summary>
        /// showAdditionalFields holds '#'-separated internal names of fields in the lookup target
        /// list. "Email#Phone" gives two names, while "" or "##" gives none and skips straight to
        /// saving. For each name, a dependent column titled "&lt;this title&gt;:&lt;target field
        /// title&gt;" is added if missing, or brought in line with this field's multi-value setting
        /// if present. A new SPSite and the lookup web are opened here and disposed at the end.
        /// </summary>
        public override void Update()
        {            
            string[] additionalFields = showAdditionalFields.Split(new char[1] { '#' }, StringSplitOptions.RemoveEmptyEntries);
            if (additionalFields.Length > 0 && base.ParentList != null)
            {
                using (SPSite site = new SPSite(base.ParentList.ParentWeb.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(base.LookupWebId))
                    {
                        SPList list = web.Lists[new Guid(base.LookupList)];
                        SPList parentList = base.ParentList;

                        foreach (string item in additionalFields)
                        {
                            // This lookup is outside the try block. An internal name missing from
                            // the target list throws out of Update before SavePropreties and
                            // base.Update run.
                            String fieldTitle = list.Fields.GetFieldByInternalName(item).Title;

                            try
                            {
                                if (!parentList.Fields.ContainsField(base.Title + ":" + fieldTitle))
                                {
                                    String id = parentList.Fields.AddDependentLookup(base.Title + ":" + fieldTitle, base.Id);
                                    SPFieldLookup addedField = (SPFieldLookup)parentList.Fields.GetFieldByInternalName(id);
                                    addedField.LookupField = item;
                                    addedField.Update();
                                }
                                else
                                {
                                    var addedField = (SPFieldLookup)parentList.Fields[base.Title + ":" + fieldTitle];
                                    bool mult = AllowMultipleValues;
                                    var setFieldAttributeValueMethodInfo = addedField.GetType().BaseType.GetMethod("SetFieldAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);
                                    var DerivedType = addedField.GetType();
                                    // SetFieldBoolValue is a non-public instance method found by
                                    // reflection on the dependent field's runtime type and used to
                                    // set its Mult attribute. If it is not found, the variable is
                                    // null and Invoke throws, and the catch below logs that and
                                    // moves on to the next field.
                                    setFieldAttributeValueMethodInfo = DerivedType.GetMethod("SetFieldBoolValue", BindingFlags.NonPublic | BindingFlags.Instance);
                                    setFieldAttributeValueMethodInfo.Invoke(addedField, new object[] { "Mult", mult });
                                    addedField.AllowMultipleValues = mult;
                                    addedField.Update();
                                }
                            }
                            catch (System.Exception e)
                            {
                                ErrorLogger.TraceError(e);
                            }
                        }
                    }
                }
            }

            // Properties must be written into the schema before base.Update(), or the persisted
            // field would lack the latest settings.
            SavePropreties();
            base.Update();
        }

        #region Properties

        /// <summary>
        /// Every typed property below reads through GetCustomProperty, which can consume a pending
        /// shared value. Appending "" makes the getters return an empty string rather than null.
        /// </summary>
        public string siteUrl
        {
            get
            {
                return this.GetCustomProperty("siteUrl") + "";
            }
            set
            {
                this.SetCustomProperty("siteUrl", value);
            }
        }

        public string enableRelationship
        {
            get
            {
                return this.GetCustomProperty("enableRelationship") + "";
            }
            set
            {
                this.SetCustomProperty("enableRelationship", value);
            }
        }

        public string filterColumn
        {
            get
            {
                return this.GetCustomProperty("filterColumn") + "";
            }
            set
            {
                this.SetCustomProperty("filterColumn", value);
            }
        }

        /// <summary>
        /// This property is stored under the key "parentColumn", not under its own name.
        /// </summary>
        public string parentColumnInternalName
        {
            get
            {
                return this.GetCustomProperty("parentColumn") + "";
            }
            set
            {
                this.SetCustomProperty("parentColumn", value);
            }
        }

        public string parentColumnTitle
        {
            get
            {
                return this.GetCustomProperty("parentColumnTitle") + "";
            }
            set
            {
                this.SetCustomProperty("parentColumnTitle", value);
            }
        }

        public string isMultivalue
        {
            get
            {
                return this.GetCustomProperty("isMultivalue") + "";
            }
            set
            {
                this.SetCustomProperty("isMultivalue", value);
            }
        }

        public string useWebService
        {
            get
            {
                return this.GetCustomProperty("useWebService") + "";
            }
            set
            {
                this.SetCustomProperty("useWebService", value);
            }
        }

        public string userLogin
        {
            get
            {
                return this.GetCustomProperty("userLogin") + "";
            }
            set
            {
                this.SetCustomProperty("userLogin", value);
            }
        }

        public string userPassword
        {
            get
            {
                return this.GetCustomProperty("userPassword") + "";
            }
            set
            {
                this.SetCustomProperty("userPassword", value);
            }
        }

        public string showOtherColumns
        {
            get
            {
                return this.GetCustomProperty("showOtherColumns") + "";
            }
            set
            {
                this.SetCustomProperty("showOtherColumns", value);
            }
        }

        /// <summary>
        /// The setter takes the same '#'-separated list of internal names that Update() splits.
        /// </summary>
        public string showAdditionalFields
        {
            get
            {
                return this.GetCustomProperty("showAdditionalFields") + "";
            }
            set
            {
                this.SetCustomProperty("showAdditionalFields", value);
            }
        }

        public string feListView
        {
            get
            {
                return this.GetCustomProperty("feListView") + "";
            }
            set
            {
                this.SetCustomProperty("feListView", value);
            }
        }

        public string feCAML
        {
            get
            {
                return this.GetCustomProperty("feCAML") + "";
            }
            set
            {
                this.SetCustomProperty("feCAML", value);
            }
        }

        public string feType
        {
            get
            {
                return this.GetCustomProperty("feType") + "";
            }
            set
            {
                this.SetCustomProperty("feType", value);
            }
        }

        public string rmvDplItems
        {
            get
            {
                return this.GetCustomProperty("rmvDplItems") + "";
            }
            set
            {
                this.SetCustomProperty("rmvDplItems", value);
            }
        }
        #endregion

    }
}
