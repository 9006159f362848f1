/*
 * Holds a board's swimlane settings (the field that lanes are keyed on, display and behaviour
 * flags, and the list of lanes) and builds the CAML filters that pick each lane's items.
 * BuildLaneCaml produces an equality on a lane's value, chosen by Field.Type. For the default
 * lane, or a lane with no value, it produces the AND of the negations of every non-default lane,
 * so that lane gets what the others leave. GetSwimlaneExceptCaml and
 * GetMultiChoiceSwimlaneValueCaml serve BuildLaneCaml, while BuildValueCaml builds the same kind
 * of equality for an arbitrary value. SetUserSwimlane switches the collection to dynamic lanes on
 * a person field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Prirador.KanbanTaskManager.Entities;
using FieldInfo = Prirador.KanbanTaskManager.Entities.FieldInfo;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [KnownType(typeof(SwimlaneDefinition))]
    [DataContract]
    [KnownType(typeof(FieldInfo))]
    public class SwimlaneCollection
    {
        /// <summary>
        /// Separator placed between the comma-separated values of a MultiChoice lane when they are
        /// joined into one CAML value.
        /// </summary>
        const string MultiChoiceSeparator = ";#";

        [DataMember(Name = "field")] 
        public FieldInfo Field { get; set; }

        [DataMember(Name = "allowDrag")] 
        public bool AllowDrag { get; set; }

        [DataMember(Name = "isDynamic")] 
        public bool IsDynamic { get; set; }

        [DataMember(Name = "addDefault", IsRequired = false)] 
        public bool AddDefault { get; set; }

        [DataMember(Name = "isPaging")] 
        public bool IsPaging { get; set; }

        [DataMember(Name = "sortType")]
        public int SortType { get; set; }

        [DataMember(Name = "isDynamicCollapsedByDefault")]
        public bool isDynamicCollapsedByDefault { get; set; }

        [DataMember(Name = "useColumnScroll")]
        public bool useColumnScroll { get; set; }

        [DataMember(Name = "hideEmpty")] 
        public bool HideEmpty { get; set; }

        // SwimlaneDefinition
        [DataMember(Name = "lanes")] 
        public List<SwimlaneDefinition> Lanes { get; set; }

        [DataMember(Name = "calculateTotal")]
        public bool CalculateTotal { get; set; }
        
        [DataMember(Name = "showDefaultDroppingDialog")]
        public bool ShowDefaultDroppingDialog { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors, so after deserialization Lanes and
        /// Field can be null when they are absent from the data. Only objects built with new get
        /// these defaults.
        /// </summary>
        public SwimlaneCollection()
        {
            Lanes = new List<SwimlaneDefinition>();
            Field = new FieldInfo();
        }

        /// <summary>
        /// Set row configuration to Person type. 
        /// </summary>
        /// <param name="field">Field used in config rule</param>
        public void SetUserSwimlane(FieldInfo field)
        {
            this.IsDynamic = true;
            this.AddDefault = true;

            this.Lanes = null;
            this.Field = field;

        }

        /// <summary>
        /// Returns an empty string when no field is set, so callers can test the result instead of
        /// testing Field.
        /// </summary>
        internal string GetFieldInternalName()
        {
            if (Field == null)
                return string.Empty;

            return Field.InternalName;
        }

        /// <summary>
        /// Get string representation of row value
        /// </summary>
        internal string BuildValueCaml(SPField field, string value)
        {
            // The case is chosen by the stored Field.Type, not by the SPField argument, which is
            // used only in the taxonomy case. An unknown type, or no stored Field, yields an empty
            // string.
            string result = string.Empty;

            if (Field == null)
                return result;

            switch (Field.Type) {

                case "User":
                    // The login is extracted from the value and compared with LookupId='True' set
                    // on the field value element.
                    string user = UserData.ExtractLogin(value);

                    result = Helpers.CAML.FieldValue(Field.InternalName, Field.Type, user, "LookupId='True'");
                    result = Helpers.CAML.Eq(result);
                    break;

                case "Choice":
                case "MultiChoice":

                    result = Helpers.CAML.FieldValue(Field.InternalName, Field.Type, value);
                    result = Helpers.CAML.Eq(result);
                    break;

                case "Lookup":

                    // Only the numeric ID parsed from the lookup value is compared, with
                    // LookupId='True' set.
                    int id = new Entities.LookupItemData(value).ID;

                    result = Helpers.CAML.FieldValue(Field.InternalName, Field.Type, id.ToString(), "LookupId='True'");
                    result = Helpers.CAML.Eq(result);
                    break;

                case "Boolean":
                    // Only the exact lowercase string "true" maps to 1; "True", "1" and null all
                    // give 0.
                    string boolValue = ((value == "true") ? 1 : 0).ToString();

                    result = Helpers.CAML.FieldValue(Field.InternalName, Field.Type, boolValue);
                    result = Helpers.CAML.Eq(result);
                    break;

                // Taxonomy values are compared by the label of the first term in the collection.
                // When the value yields no terms, the result stays empty.
                case "9999":
                    TaxonomyFieldValueCollection taxCollection = Helpers.TaxonomyUtils.GetTaxonomyCollection(field as TaxonomyField, value);

                    if (taxCollection.Count > 0) {

                        string text = taxCollection[0].Label;
                        result = Helpers.CAML.FieldValue(Field.InternalName, "TaxonomyFieldType", text);
                        result = Helpers.CAML.Eq(result);
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Gets string representation of row
        /// </summary>
        internal string BuildLaneCaml(string listID, SwimlaneDefinition rowDef)
        {
            // Both guards run before Field is read. Field itself is not checked, so it must
            // already be set.
            Guard.ThrowIfNullOrEmpty(listID, "ListID");
            Guard.ThrowIfNull(rowDef, "RowDefinition");
            string result = string.Empty;
            // A lane that has a value and is not the default gets an equality on that value. The
            // default lane, or a lane with an empty value, goes to the else branch. There is no
            // taxonomy case in this switch, so types other than those listed return an empty
            // string.
            if (!(string.IsNullOrEmpty(rowDef.Value) || rowDef.IsDefault)) {
                switch (Field.Type) {
                    case "User":
                        string user = UserData.ExtractLogin(rowDef.Value);
                        result = Helpers.CAML.Eq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, user, "LookupId='True'"));
                        break;

                    case "Choice":
                        result = Helpers.CAML.Eq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, rowDef.Value));
                        break;

                    case "Lookup":
                        int id = new Entities.LookupItemData(rowDef.Value).ID;
                        result = Helpers.CAML.Eq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, id.ToString(), "LookupId='True'"));
                        break;

                    // MultiChoice lanes are routed to GetMultiChoiceSwimlaneValueCaml, which needs
                    // the list ID to read the field's choices.
                    case "MultiChoice":
                        result = this.GetMultiChoiceSwimlaneValueCaml(listID, rowDef.Value);

                        break;

                    case "Boolean":
                        string value = ((rowDef.Value == "true") ? 1 : 0).ToString();

                        result = Helpers.CAML.Eq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, value));
                        break;

                }
            }
            else {
                // SetUserSwimlane sets Lanes to null, which is treated as an empty list.
                foreach (SwimlaneDefinition lane in Lanes ?? new List<SwimlaneDefinition>()) {
                    // Default lanes are skipped so that the catch-all lane does not exclude
                    // itself. For example, Choice lanes "High" and "Low" plus a default lane give
                    // And(Neq(High), Neq(Low)); with no non-default lanes the result is empty.
                    if (!lane.IsDefault)
                        if (String.IsNullOrEmpty(result))
                            result = GetSwimlaneExceptCaml(listID, lane);
                        else
                            result = Helpers.CAML.And(result, GetSwimlaneExceptCaml(listID, lane));
                }
            }
            return result;
        }
        /// <summary>
        /// Builds the negation of one lane's filter, for use by the default lane.
        /// </summary>
        private string GetSwimlaneExceptCaml(string listID, SwimlaneDefinition rowDef)
        {
            Guard.ThrowIfNull(rowDef, "RowDef");
            Guard.ThrowIfNullOrEmpty(listID, "ListID");
            string result = string.Empty;
            // A single-value MultiChoice lane is negated directly with Neq, which avoids the list
            // lookup and the AND chain that BuildLaneCaml would build for it. A comma in the value
            // sends the lane through BuildLaneCaml instead, where its single Eq on the joined
            // values becomes one Neq.
            if (Field.Type == "MultiChoice" && !rowDef.Value.Contains(",")) {
                result = Helpers.CAML.Neq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, rowDef.Value));
            } else {
                // Only the Eq element tags in the CAML text are replaced; field names and values
                // are left as they are.
                result = BuildLaneCaml(listID, rowDef).Replace("<Eq>", "<Neq>").Replace("</Eq>", "</Neq>");
            }
            return result;
        }

        /// <summary>
        /// Retrieve CAML string for Swimlane of MultiChoice Type
        /// </summary>
        private string GetMultiChoiceSwimlaneValueCaml(string listID, string value)
        {
            Guard.ThrowIfNullOrEmpty(listID, "ListID");
            Guard.ThrowIfNullOrEmpty(value, "Value");
            string result = string.Empty;
            // Example: "Red,,Blue" splits to Red and Blue, with the empty entry dropped, and is
            // joined as "Red;#Blue", which is then matched with a single Eq.
            string[] values = value.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string joinedValues = String.Join(MultiChoiceSeparator, values);
            if (values.Length > 1) {
                result = Helpers.CAML.Eq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, joinedValues));
            }
            else {
                // For a single value, the list is read from SPContext.Current.Web by listID, which
                // must parse as a Guid or the Guid constructor throws. The Eq is then ANDed with a
                // Neq for every other choice on the field. Example: value Red with choices Red,
                // Blue and Green gives And(And(Eq(Red), Neq(Blue)), Neq(Green)).
                SPList list = SPContext.Current.Web.Lists[new Guid(listID)];
                SPFieldMultiChoice fieldMultiChoice = FieldHelper.GetFieldByInternalName(list.Fields, Field.InternalName) as SPFieldMultiChoice;
                var choices = fieldMultiChoice.Choices;
                result = Helpers.CAML.Eq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, joinedValues));
                foreach (string choice in choices) {
                    if (choice != joinedValues) {
                        string tempCAML = Helpers.CAML.Neq(Helpers.CAML.FieldValue(Field.InternalName, Field.Type, choice));
                        result = Helpers.CAML.And(result, tempCAML);
                    }
                }
            }
            return result;
        }
    }
}
