/*
 * Data contract wrapping one text, serialized as JSON of the form {"value": ...}.
 */
using System.Runtime.Serialization;

namespace Prirador.ResourceManager.Model
{
    [DataContract]
    public class ResourceText
    {
        private string _value;
        [DataMember(Name = "value")]
        public string Value {
            get { return _value; }
            set { _value = value; }
        }
    }
}
