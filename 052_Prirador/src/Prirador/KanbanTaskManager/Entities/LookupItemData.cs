using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Entities
{
    /// <summary>
    /// Lookup field item
    /// </summary>
    [DataContract]
    public class LookupItemData
    {
        /// <summary>
        /// Init
        /// </summary> 
        public LookupItemData() { }

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="lookupString"></param>
        public LookupItemData(string lookupString)
        {
            Guard.ThrowIfNullOrEmpty(lookupString, "lookupString");

            // Splits on the first ";#" pair only, and empty entries are dropped: "5;#Done" gives
            // ["5","Done"].
            string[] lo = lookupString.Split(new string[] { ";#" }, 2, StringSplitOptions.RemoveEmptyEntries);

            // Exactly two parts are needed; the name keeps any ';' or '#' it contains.
            if (lo.Length != 2)
            {
                throw new ArgumentOutOfRangeException("lookupString");
            }

            int tmpId = 0;
            // A numeric key sets ID; a Guid key sets Guid; any other key sets neither and leaves
            // ID at 0.
            if (int.TryParse(lo[0], out tmpId))
            {
                this.ID = tmpId;
            }
            else
            {
                Guid tmpGuid = Guid.Empty;
                if (Guid.TryParse(lo[0], out tmpGuid))
                {
                    this.Guid = tmpGuid;
                }
            }
            this.Name = lo[1];
        }

        /// <summary>
        /// Init
        /// </summary>        
        /// <param name="lookupValue"></param>
        public LookupItemData(SPFieldLookupValue lookupValue)
        {
            Guard.ThrowIfNull(lookupValue, "LookupValue");

            this.ID = lookupValue.LookupId;
            this.Name = lookupValue.LookupValue;
        }

        internal static string ToLookupString(SPFieldLookupValue Value)
        {
            Guard.ThrowIfNull(Value, "Value");

            // Writes the "id;#value" form that the string constructor reads back.
            return String.Format("{0};#{1}", Value.LookupId, Value.LookupValue);
        }

        private string _name;
        /// <summary>
        /// Lookup item title
        /// </summary>
        [DataMember(Name = "name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private int _id;
        /// <summary>
        /// Lookup item id
        /// </summary>
        [DataMember(Name = "id")]
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private Guid _guid;
        /// <summary>
        /// Taxonomy id
        /// </summary>
        [DataMember(Name = "guid")]
        public Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }
    }
}
