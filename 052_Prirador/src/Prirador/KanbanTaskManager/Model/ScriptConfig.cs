/*
 * Holds three flags for which script libraries to add, round-tripped through SerializeHelper,
 * along with the double-click behaviour enum.
 */
using System.Runtime.Serialization;

using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model
{
    [DataContract]
    public class ScriptConfig
    {
        /// <summary>
        /// No Name is given, so these members serialize under their property names, unlike the
        /// camelCase names used elsewhere.
        /// </summary>
        [DataMember]
        public bool AddjQuery { get; set; }

        [DataMember]
        public bool AddjQueryUI { get; set; }

        [DataMember]
        public bool AddAngularJS { get; set; }

        public static ScriptConfig FromJSON(string json)
        {
            return SerializeHelper.Deserialize<ScriptConfig>(json);
        }

        internal string ToJSON()
        {
            return SerializeHelper.Serialize(this);
        }
    }

    [DataContract]
    public enum DoubleClickBehaviour
    {
        None,
        ViewForm,
        EditForm
    }
}
