/*
 * Holds one item field as a name, a value and a field type, all stored as strings.
 */
namespace Prirador.RelatedItems.Model
{
    public class FieldData
    {
        public string Name { get; set; }
        public string Value { get; set;}
        public string FieldType { get; set; }
    }
}
