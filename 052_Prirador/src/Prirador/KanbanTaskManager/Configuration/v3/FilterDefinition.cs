/*
 * Named, serializable filter made of CamlConditions, with flags for enabled, private, system and
 * unselected state. BuildFilterCaml groups the conditions by Block and then by Group. It ORs
 * clauses within a group, ANDs groups within a block and ORs the blocks together. For example,
 * block 1 with groups {A,B} and {C} plus block 2 with {D} gives Or(And(Or(A,B),C),D).
 * HasFieldsNotInList reports conditions that refer to fields the list lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable, DataContract, KnownType(typeof(CamlCondition))]
    public class FilterDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "conditions")]
        public List<CamlCondition> Conditions { get; set; }

        [DataMember(Name = "isEnable")]
        public bool IsEnable { get; set; }

        [DataMember(Name = "isPrivate")]
        public bool isPrivate { get; set; }

        [DataMember(Name = "isSystem")]
        public bool isSystem { get; set; }

        [DataMember(Name = "isUnselected")]
        public bool isUnselected { get; set; }

        /// <summary>
        /// True if any ordinary condition names a field that the list does not have; conditions
        /// with the special field id are exempt.
        /// </summary>
        internal bool HasFieldsNotInList(SPList list)
        {
            return Conditions.Any(c => !c.HasSpecialFieldId() && !SharePointListExtensions.HasField(list, c.Field.InternalName));
        }

        internal string BuildFilterCaml(SPWeb web, TimeSpan timeshift, SPList list)
        {
            // Any special-id condition replaces the whole filter with ID = -1, a value no list
            // item has.
            if (Conditions.Where(c => c.HasSpecialFieldId()).Any())
                return CAML.Eq(CAML.FieldValue("ID", "Number", "-1", ""));
            string technicalCaml = string.Empty;
            // Conditions on fields missing from the list are dropped here instead of failing the
            // query.
            foreach (var blockConditions in Conditions.Where(c => !c.HasSpecialFieldId() && SharePointListExtensions.HasField(list, c.Field.InternalName)).GroupBy(c => c.Block).Select(c => new
            {
                key = c.Key,
                value = c.Select(v => v)
            }))
            {
                var groupConditions = blockConditions.value.ToList();
                var groupCaml = groupConditions.GroupBy(c => c.Group).Select(c => new
                {
                    key = c.Key,
                    value = c.Select(v => v)
                });
                string blockCaml = string.Empty;
                foreach (var condition in groupCaml)
                {
                    groupConditions = condition.value.ToList();
                    string groupCondition = string.Empty;
                    int i = 0;
                    // The do/while runs at least once, which holds because every GroupBy group has
                    // at least one element.
                    do
                    {
                        var c = groupConditions[i++];
                        // While the running clause is empty, the next clause replaces it instead
                        // of being ORed, so an empty first clause is skipped.
                        if (string.IsNullOrEmpty(groupCondition))
                            groupCondition = c.BuildCamlClause(web, timeshift);
                        else
                            groupCondition = CAML.Or(groupCondition, c.BuildCamlClause(web, timeshift));
                    }
                    while (i < groupConditions.Count());
                    if (string.IsNullOrEmpty(blockCaml))
                        blockCaml = groupCondition;
                    else
                        blockCaml = CAML.And(blockCaml, groupCondition);
                }
                if (string.IsNullOrEmpty(technicalCaml))
                    technicalCaml = blockCaml;
                else
                    technicalCaml = CAML.Or(technicalCaml, blockCaml);
            }
            // Empty when no usable conditions remain.
            return technicalCaml;
        }
    }
}
