/*
 * Data contract describing one SharePoint field by its Id, internal name, type string and title,
 * serialized under lower camel case JSON keys.
 */
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [DataContract]
    public class ItemField
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "fieldInternalName")]
        public string FieldInternalName { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "fieldDisplayName")]
        public string FieldDisplayName { get; set; }

        /// <summary>
        /// Copies the four values from the given SPField after a ThrowIfNull check; the Guid Id is
        /// kept as its string form.
        /// </summary>
        public ItemField(SPField f)
        {
            f.ThrowIfNull("Field");

            FieldInternalName = f.InternalName;
            Type = f.TypeAsString;
            FieldDisplayName = f.Title;
            ID = f.Id.ToString();
        }
        public ItemField()
        { }
    }
}
