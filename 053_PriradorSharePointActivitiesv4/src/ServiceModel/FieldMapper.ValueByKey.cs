/*
 * Reads an item's value for a field key as display text, and writes a string value by choosing a
 * setter from the field's runtime type, with the general overload taking every type not tested.
 * Both turn the key into a field through GetField first.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    /// <summary>FieldMapper's get and set of a value by field key.</summary>
    internal partial class FieldMapper {
        private string GetValueAsString(string fieldKey) {
            var field = GetField(fieldKey);
            return field.GetFieldValueAsText(this.item[field.Id]);
        }

        private void SetValue(string fieldKey, string value) {
            var field = GetField(fieldKey);
            // The tests run in this order, and TaxonomyField derives from SPFieldLookup, so the
            // taxonomy test has to come before the lookup test.
            if (field is SPFieldDateTime) SetValue((SPFieldDateTime)field, value);
            else if (field is SPFieldMultiChoice) SetValue((SPFieldMultiChoice)field, value);
            else if (field is TaxonomyField) SetTaxonomyValue(field, value);
            else if (field is SPFieldLookup) SetValue((SPFieldLookup)field, value);
            else if (field is SPFieldGeolocation) SetValue((SPFieldGeolocation)field, value);
            else SetValue(field, value);
        }
    }
}
