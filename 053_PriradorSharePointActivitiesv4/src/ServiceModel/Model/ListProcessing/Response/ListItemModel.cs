/*
 * Holds a list item's field values as text, keyed by internal field name. The SPListItem
 * constructor reads only the fields named in the owning collection's QueryFieldNames, so the
 * query's view fields decide which columns appear. The serialization constructor rebuilds the
 * dictionary from every SerializationInfo entry, and GetObjectData writes each pair back, so keys
 * survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Microsoft.SharePoint;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response
{
    /// <summary>
    /// List item model
    /// </summary>
    [Serializable]
    public class ListItemModel : System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Filled by either constructor and not reassigned afterwards.
        /// </summary>
        private IDictionary<string, string> fieldValueDictionary;

        /// <summary>
        /// List columns dictionary (key: column internal if, value: column value as text)
        /// </summary>
        internal IDictionary<string, string> FieldValuesDictionary
        {
            get
            {
                return fieldValueDictionary;
            }
        }

        /// <summary>
        /// ListitemModel constructor
        /// </summary>
        /// <param name="item">SPListItem from the SharePoint API</param>
        internal ListItemModel(SPListItem item)
        {
            Validation.NotNull(item, "item");
            fieldValueDictionary = new Dictionary<string, string>();

            var curFieldColl = item.ListItems.QueryFieldNames;

            foreach (string fName in curFieldColl)
            {
                var spField = item.Fields.GetFieldByInternalName(fName);
                // Dictionary.Add throws if a field name repeats; the value is read by field id and
                // rendered as text.
                fieldValueDictionary.Add(spField.InternalName, spField.GetFieldValueAsText(item[spField.Id]));
            }
        }

        /// <summary>
        /// ListItemModel
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ListItemModel(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            fieldValueDictionary = new Dictionary<string, string>();
            var enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var data = enumerator.Current;
                // Convert.ToString turns a null value into an empty string.
                fieldValueDictionary.Add(data.Name, Convert.ToString(data.Value));
            }
        }

        public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            foreach (var fieldVal in fieldValueDictionary)
            {
                // Stored as string, matching how the serialization constructor reads entries back.
                info.AddValue(fieldVal.Key, fieldVal.Value, typeof(string));
            }
        }
    }

}
