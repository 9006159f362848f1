/*
 * Custom SharePoint lookup field whose fifteen extra settings live in a per-instance dictionary,
 * filled from the field schema at construction and written back in Update. A static dictionary
 * keyed by list ID and property name carries values set on an instance flagged IsNew to the next
 * instance that reads them without that flag, and each pending entry is removed once read. Update
 * also creates dependent lookup columns, or syncs their multiplicity, for the source fields listed
 * in showAdditionalFields. FieldRenderingControl supplies PriradorLookupSelectorControl for forms.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using SPExtensions;

namespace Prirador.CrossSiteLookup
{
    public class PriradorLookupSelector : SPFieldLookup
    {
        private bool _IsNew;

        /// <summary>
        /// Both constructors load the custom properties, so the wrappers return stored values
        /// straight away.
        /// </summary>
        public PriradorLookupSelector(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            InitProperties();
        }

        public PriradorLookupSelector(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            InitProperties();
        }

        #region Custom properties stuff

        /// <summary>
        /// Every name here is loaded and saved; GetCustomProperty throws KeyNotFoundException for
        /// any other name, because CustomProperties is filled only from this list.
        /// </summary>
        static string[] CustomPropertyNames = new string[] { "siteUrl", "enableRelationship", "filterColumn", "parentColumn", "parentColumnTitle", "isMultivalue", "useWebService", "userLogin", "userPassword","showOtherColumns", "showAdditionalFields", "feListView", "feCAML", "feType", "rmvDplItems" };

        private Dictionary<string, string> CustomProperties = new Dictionary<string, string>();

        /// <summary>
        /// Shared by every instance in the process, so values set while IsNew are visible to later
        /// instances for the same list key.
        /// </summary>
        static Dictionary<string, string> CustomPropertiesForNewFields = new Dictionary<string, string>();

        /// <summary>
        /// While true, SetCustomProperty also stores values in the shared cache, and
        /// GetCustomProperty skips that cache.
        /// </summary>
        public bool IsNew
        {
            get { return _IsNew; }
            set { _IsNew = value; }
        }

        private void InitProperties()
        {
            // Convert.ToString turns a missing (null) property into "", so every key is present
            // after construction.
            foreach (string propName in CustomPropertyNames)
                CustomProperties[propName] = Convert.ToString(base.GetCustomProperty(propName));
        }

        private void SaveProperties()
        {
            // Calls this class's GetCustomProperty, not the base one, so pending cached values are
            // consumed and saved here.
            foreach (string propName in CustomPropertyNames)
                base.SetCustomProperty(propName, GetCustomProperty(propName));
        }

        private string GetCacheKey(string propertyName)
        {
            // A field without a parent list, such as a site column, uses the "SITE" segment:
            // siteUrl gives "_SITE_siteUrl", while on a list it gives "_<list guid>_siteUrl".
            return "_" + ((ParentList == null) ? "SITE" : ParentList.ID.ToString()) +
                "_" + propertyName;
        }
        
        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            if (IsNew)
                CustomPropertiesForNewFields[GetCacheKey(propertyName)] = Convert.ToString(propertyValue);
            CustomProperties[propertyName] = Convert.ToString(propertyValue);
        }

        public object GetCustomProperty(string propertyName)
        {
            // A cached value wins over the instance value once; it is then moved into
            // CustomProperties and deleted from the cache, so a second read returns the instance
            // value.
            if (!IsNew && CustomPropertiesForNewFields.ContainsKey(GetCacheKey(propertyName)))
            {
                string result = CustomPropertiesForNewFields[GetCacheKey(propertyName)];

                CustomPropertiesForNewFields.Remove(GetCacheKey(propertyName));
                CustomProperties[propertyName] = result;

                return result;
            }

            return CustomProperties[propertyName];
        }
        #endregion

        #region Overrides
        public override void OnDeleting()
        {
            base.OnDeleting();
        }

        /// <summary>
        /// Update runs after the field is in its collection, so saving properties and building
        /// dependent columns can use ParentList.
        /// </summary>
        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);
            this.Update();
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // Each access builds a new control bound to this field and its internal name.
                BaseFieldControl fieldControl = new PriradorLookupSelectorControl(this);

                fieldControl.FieldName = InternalName;
                return fieldControl;
            }
        }

        public override string GetValidatedString(object value)
        {
            // Picks the lookup to check. For multi-value fields it is the first entry of the
            // collection, or of one parsed from value's string. For single-value fields it is a
            // parsed non-empty string, otherwise value cast to SPFieldLookupValue. A parse failure
            // or an empty collection is swallowed, and lookup keeps the cast result.
            SPFieldLookupValue lookup = value as SPFieldLookupValue;

            try
            {
                if (AllowMultipleValues)
                    lookup = (value as SPFieldLookupValueCollection ?? new SPFieldLookupValueCollection(value + ""))[0];
                else
                    lookup = !string.IsNullOrEmpty(value as string) ? new SPFieldLookupValue((string)value) : value as SPFieldLookupValue;
            }
            catch
            {

            }

            // For a required field, a null lookup, LookupId -1 or the text "(None)" all fail;
            // otherwise the base validation decides.
            if (Required)
            {
                if (lookup != null)
                {
                    if (lookup.LookupId == -1 || lookup.LookupValue == "(None)")
                        throw new SPFieldValidationException(this.Title + " must have a value.");
                }
                else
                    throw new SPFieldValidationException(this.Title + " must have a value.");
            }

            return base.GetValidatedString(value);
        }

        public override void Update()
        {
            // showAdditionalFields holds source-field internal names joined by '#'; "Price#Owner"
            // gives two fields, and empty segments are dropped.
            string[] fields = this.showAdditionalFields.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries); //get form fields

            if (fields.Length > 0 && ParentList != null)
            {
                // The source web is opened by LookupWebId inside the parent list's site
                // collection, and both objects are disposed after the loop.
                using (var currentSite = new SPSite(ParentList.ParentWeb.Site.ID)) //for cross collection lookups
                {
                    using (var currentWeb = currentSite.OpenWeb(this.LookupWebId))
                    {
                        SPList listSource = currentWeb.Lists[new Guid(this.LookupList)];
                        SPList listTarget = this.ParentList;

                        foreach (string field in fields)
                        {
                            // This lookup sits outside the try, so a name that is not in the
                            // source list ends Update with an exception before SaveProperties
                            // runs.
                            string lookUpFieldTitle = listSource.Fields.GetFieldByInternalName(field).Title;//source list

                            try
                            {
                                // Dependent columns are named "<this title>:<source field title>",
                                // for example "Product:Price"; that name alone decides whether to
                                // add or update.
                                if (!listTarget.Fields.ContainsField(this.Title + ":" + lookUpFieldTitle))//target list
                                {
                                    // The new column depends on this field's Id and shows the
                                    // source field named in the list.
                                    string addedFieldName = listTarget.Fields.AddDependentLookup(this.Title + ":" + lookUpFieldTitle, this.Id);//target list
                                    SPFieldLookup newField = (SPFieldLookup)listTarget.Fields.GetFieldByInternalName(addedFieldName);//target list
                                    newField.LookupField = field; //source list
                                    newField.Update();//target list
                                }
                                else
                                {
                                    SPFieldLookup fld = (SPFieldLookup)listTarget.Fields[this.Title + ":" + lookUpFieldTitle];//target list
                                    bool allowMultipleValues = this.AllowMultipleValues;
                                    var setFieldAttrValueMi = fld.GetType().BaseType.GetMethod("SetFieldAttributeValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                                    var i = (fld.GetType());
                                    // The non-public SetFieldBoolValue on the runtime type sets
                                    // the schema's Mult attribute, alongside the public
                                    // AllowMultipleValues below, so the dependent column follows
                                    // this field's multiplicity.
                                    setFieldAttrValueMi = i.GetMethod("SetFieldBoolValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                                    setFieldAttrValueMi.Invoke(fld, new object[] { "Mult", allowMultipleValues });
                                    fld.AllowMultipleValues = allowMultipleValues;
                                    fld.Update();//target list
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one column is logged, and the loop moves on to the
                                // next.
                                Prirador.CrossSiteLookup.LogHelper.WriteToLog(e);
                            }
                        }
                    }
                }
            }

            // Custom properties are pushed into the schema before base.Update persists it.
            this.SaveProperties();
            base.Update();
        }
        #endregion

        #region Custom properties wrappers

        /// <summary>
        /// Each wrapper goes through Get/SetCustomProperty, so it takes part in the shared
        /// new-field cache and returns "" for null.
        /// </summary>
        public string siteUrl
        {
            get { return Convert.ToString(GetCustomProperty("siteUrl")); }
            set { SetCustomProperty("siteUrl", value); }
        }

        public string enableRelationship
        {
            get { return Convert.ToString(GetCustomProperty("enableRelationship")); }
            set { SetCustomProperty("enableRelationship", value); }
        }

        public string filterColumn
        {
            get { return Convert.ToString(GetCustomProperty("filterColumn")); }
            set { SetCustomProperty("filterColumn", value); }
        }

        public string parentColumnInternalName
        {
            get { return Convert.ToString(GetCustomProperty("parentColumn")); }
            // Stored under the key "parentColumn", not under the property's own name.
            set { SetCustomProperty("parentColumn", value); }
        }

        public string parentColumnTitle
        {
            get { return Convert.ToString(GetCustomProperty("parentColumnTitle")); }
            set { SetCustomProperty("parentColumnTitle", value); }
        }

        public string isMultivalue
        {
            get { return Convert.ToString(GetCustomProperty("isMultivalue")); }
            set { SetCustomProperty("isMultivalue", value); }
        }

        public string useWebService
        {
            get { return Convert.ToString(GetCustomProperty("useWebService")); }
            set { SetCustomProperty("useWebService", value); }
        }

        public string userLogin
        {
            get { return Convert.ToString(GetCustomProperty("userLogin")); }
            set { SetCustomProperty("userLogin", value); }
        }

        public string userPassword
        {
            get { return Convert.ToString(GetCustomProperty("userPassword")); }
            set { SetCustomProperty("userPassword", value); }
        }

        public string showOtherColumns
        {
            get { return Convert.ToString(GetCustomProperty("showOtherColumns")); }
            set { SetCustomProperty("showOtherColumns", value); }
        }

        public string showAdditionalFields
        {
            get { return Convert.ToString(GetCustomProperty("showAdditionalFields")); }
            set { SetCustomProperty("showAdditionalFields", value); }
        }

        public string feListView
        {
            get { return Convert.ToString(GetCustomProperty("feListView")); }
            set { SetCustomProperty("feListView", value); }
        }

        public string feCAML
        {
            get { return Convert.ToString(GetCustomProperty("feCAML")); }
            set { SetCustomProperty("feCAML", value); }
        }
        public string feType
        {
            get { return Convert.ToString(GetCustomProperty("feType")); }
            set { SetCustomProperty("feType", value); }
        }

        public string rmvDplItems
        {
            get { return Convert.ToString(GetCustomProperty("rmvDplItems")); }
            set { SetCustomProperty("rmvDplItems", value); }
        }
        #endregion
    }
}
