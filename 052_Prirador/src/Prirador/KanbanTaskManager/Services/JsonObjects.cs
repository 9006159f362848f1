using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO;

namespace Prirador.KanbanTaskManager.Services
{
    // KnownType attribute is needed for serialzer can work.
    // Known is JsonView type is needed for inheritance relationship.
    [KnownType(typeof(JsonObject))]
    [KnownType(typeof(JsonView))]
    [CollectionDataContract]
    class JsonObjects : List<JsonObject>, IJson
    {
        #region Method

        /// <summary>
        /// Convert json object list to json string.
        /// </summary>
        public string ToJson()
        {
            // The whole list is written into memory and then read back as text, so output size is
            // bounded by memory.
            MemoryStream jsonData = new MemoryStream();
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(this.GetType());

            jsonSerializer.WriteObject(jsonData, this);
            // The stream is rewound after writing; without this ReadToEnd would return an empty
            // string.
            jsonData.Position = 0;

            StreamReader reader = new StreamReader(jsonData);

            return reader.ReadToEnd();
        }

        #endregion
    }
}
