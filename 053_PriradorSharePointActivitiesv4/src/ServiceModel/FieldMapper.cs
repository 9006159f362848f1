/*
 * Reads and writes SharePoint list item fields as strings, by field ID or by name, and saves the
 * item either with or without firing item events. Typed SetValue overloads turn a string into the
 * value object each field type expects, then store it under the field's ID. Update(true) saves
 * normally and can then start associated workflows; Update(false) saves with event firing switched
 * off.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    /// <summary>
    /// Class for easily set/get values for list item.
    /// </summary>
    internal partial class FieldMapper {
        /// <summary>
        /// The wrapped item; every read and write in this class goes to it.
        /// </summary>
        private readonly SPListItem item;

        /// <summary>
        /// Gets or sets item field value by fieldKey.
        /// </summary>
        internal string this[string fieldKey] {
            get {
                Validation.NotNullOrEmpty(fieldKey, "fieldKey");
                return GetValueAsString(fieldKey);
            }
            set {
                Validation.NotNullOrEmpty(fieldKey, "fieldKey");
                // A null value is ignored and the field stays unchanged; an empty string is still
                // passed on to be written.
                if (value != null) {
                    SetValue(fieldKey, value);
                }
            }
        }

        internal SPListItem ListItem {
            get {
                return this.item;
            }
        }

        internal FieldMapper(SPListItem item) {
            Validation.NotNull(item, "item");
            this.item = item;
        }

        internal SPField GetField(string fieldKey) {
            Validation.NotNullOrEmpty(fieldKey, "fieldKey");
            SPField spField = null;
            // A key that passes isGuid is used as a field ID; any other key is looked up through
            // Fields.GetField.
            if (fieldKey.isGuid()) {
                spField = this.item.Fields[new Guid(fieldKey)];
            } else {
                spField = this.item.Fields.GetField(fieldKey);
            }
            return spField;
        }

        #region SetValue

        private void SetValue(SPField field, string value) {
            Validation.NotNull(field, "field");
            this.item[field.Id] = value;
        }

        private void SetTaxonomyValue(SPField field, string value) {
            Validation.NotNull(field, "field");
            TaxonomyUtil.SetValue(this.item, field, value);
        }

        private void SetValue(SPFieldDateTime field, string value) {
            Validation.NotNull(field, "field");
            // The minimum date string or an empty value is stored as null, which clears the date.
            if (value == "0001-01-01T00:00:00Z" || string.IsNullOrEmpty(value)) {
                value = null;
            }
            this.item[field.Id] = value;
        }

        private void SetValue(SPFieldMultiChoice field, string value) {
            Validation.NotNull(field, "field");
            SPFieldMultiChoiceValue fieldValue = new SPFieldMultiChoiceValue(value);
            this.item[field.Id] = fieldValue;
        }

        private void SetValue(SPFieldLookup field, string value) {
            Validation.NotNull(field, "field");

            // A multi-value lookup parses the string as a collection of lookup values; a
            // single-value lookup parses it as one value.
            if (field.AllowMultipleValues) {
                SPFieldLookupValueCollection fieldValue = new SPFieldLookupValueCollection(value);
                this.item[field.Id] = fieldValue;
            } else {
                SPFieldLookupValue fieldValue = new SPFieldLookupValue(value);
                this.item[field.Id] = fieldValue;
            }
        }

        private void SetValue(SPFieldGeolocation field, string value) {
            Validation.NotNull(field, "field");

            SPFieldGeolocationValue fieldValue = new SPFieldGeolocationValue(value);
            this.item[field.Id] = fieldValue;
        }
        #endregion

        internal void Update(bool triggerEvent, WFStartOptions wfStartOption) {

            // Workflows are started only after an event-firing save; a silent save ignores
            // wfStartOption.
            if (triggerEvent) {
                this.item.Update();
                if (wfStartOption != WFStartOptions.None) {
                    WorkflowUtility.RunAssotiatedWF(this.item, wfStartOption);
                }
            } else {
                using (new DisabledItemEventsScope()) {
                    this.item.Update();
                }
            }
        }

        internal void Update(bool triggerEvent) {
            Update(triggerEvent, WFStartOptions.None);
        }
    }
}
