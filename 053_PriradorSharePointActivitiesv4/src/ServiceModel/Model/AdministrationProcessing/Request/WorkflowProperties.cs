/*
 * Holds a name-to-value bag and controls its own serialization through ISerializable.
 * GetObjectData writes each dictionary entry as a separate named value. The protected constructor
 * reads every entry back, turning any value typed as object into a JSON string with
 * JavaScriptSerializer.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [Serializable]
    public class WorkflowProperties : ISerializable
    {
        public IDictionary<string, object> Properties { get; set; }

        public WorkflowProperties()
        {
            Properties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Keeps the given dictionary itself rather than a copy, so a null argument leaves
        /// Properties null.
        /// </summary>
        public WorkflowProperties(IDictionary<string, object> props)
        {
            Properties = props;
        }

        protected WorkflowProperties(SerializationInfo info, StreamingContext context)
        {
            Properties = new Dictionary<string, object>();

            var enumerator = info.GetEnumerator();

            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;

                var serializer = new JavaScriptSerializer();

                // An entry typed as object comes back as JSON text. Such a value is therefore
                // stored as a string, not as its original type.
                if (entry.ObjectType == typeof(object))
                    Properties.Add(entry.Name, serializer.Serialize(entry.Value));
                else
                    Properties.Add(entry.Name, entry.Value);
            }
        }


        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // A null or empty dictionary writes nothing, and it then deserializes to an empty
            // dictionary.
            if ((Properties != null) && (Properties.Any()))
                foreach (string key in Properties.Keys)
                    info.AddValue(key, Properties[key]);
        }
    }
}
