/*
 * Holds one chart series (name, color, count, per-group counts and numeric field maps), serialized
 * under lowercase member names; the main constructor starts every collection empty and AddGroup
 * appends (value, count) pairs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;
using System.Web.UI.WebControls;

namespace Prirador.KanbanTaskManager.Model.Charts {
    [DataContract]
    [KnownType(typeof(Tuple<string, int>))]
    public class SerieModel {
        [DataMember(Name = "name")]
        public string name { get; set; }
        [DataMember(Name = "color")]
        public string color { get; set; }
        [DataMember(Name = "count")]
        public int count { get; set; }
        [DataMember(Name = "groups")]
        public List<Tuple<string, int>> groups { get; set; }
        [DataMember(Name = "fields")]
        public Dictionary<string, double> fields { get; set; }
        [DataMember(Name = "groupsFields")]
        public Dictionary<string, Dictionary<string, double>> groupsFields { get; set; }

        public SerieModel(string name, string color, int count) {
            Guard.ThrowIfNullOrEmpty(name, "SerieName");
            Guard.ThrowIfNullOrEmpty(color, "Color");
            this.name = name;
            this.color = color;
            this.count = count;
            fields = new Dictionary<string, double>();
            groups = new List<Tuple<string, int>>();
            groupsFields = new Dictionary<string, Dictionary<string, double>>();
        }
        internal void AddGroup(string groupValue, int groupCount) {
            Guard.ThrowIfNullOrEmpty(groupValue, "GroupValue");
            // Pairs are not merged, so adding "Open" twice leaves two entries.
            groups.Add(Tuple.Create(groupValue, groupCount));
        }
        /// <summary>
        /// All members keep their defaults here, so groups, fields and groupsFields stay null until
        /// assigned.
        /// </summary>
        public SerieModel() {
        }
    }
}
