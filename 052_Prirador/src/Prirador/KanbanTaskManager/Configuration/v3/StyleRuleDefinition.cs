/*
 * Holds one style rule from configuration (name, colour, flags, style type and a list of CAML
 * conditions) and evaluates its conditions in two ways: GetConditionCaml turns them into a CAML
 * query fragment, and MatchesItem tests one SharePoint list item in memory. Both group the
 * conditions first by Block and then, within a block, by Group. They read the result as an OR of
 * blocks, where each block is an AND of its groups and each group is an OR of its conditions.
 * Conditions for which HasSpecialFieldId is true are compared with the item's parent list ID in
 * MatchesItem but are not built into the CAML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(CamlCondition))]
    [ServiceKnownType(typeof(CamlCondition))]
    public class StyleRuleDefinition
    {
        public StyleRuleDefinition()
        {
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "itemColor")]
        public ItemColor ItemColor { get; set; }

        [DataMember(Name = "isDisabled")]
        public bool IsDisabled { get; set; }

        [DataMember(Name = "isSystem")]
        public bool IsSystem { get; set; }

        [DataMember(Name = "hideConditions")]
        public bool HideConditions { get; set; }

        [DataMember(Name = "styleType")]
        public StyleRuleType StyleType { get; set; }

        [DataMember(Name = "conditions")]
        public List<CamlCondition> Conditions { get; set; }

        /// <summary>
        /// Returns an empty string when there are no conditions to combine. Worked example: A and B
        /// in block 1 group 1, C in block 1 group 2, and D in block 2 give Or(And(Or(A, B), C), D).
        /// The offset is passed unchanged to each BuildCamlClause call.
        /// </summary>
        internal string GetConditionCaml(SPWeb web, TimeSpan offset, string spObject = null)
        {
            if (!String.IsNullOrEmpty(spObject)) {
                // When spObject is given and any condition has a special field ID, the whole rule
                // becomes a single clause comparing ID with -1, and every other condition is
                // ignored.
                if (this.Conditions.Where(x => x.HasSpecialFieldId()).Any())
                    return Prirador.KanbanTaskManager.Helpers.CAML.Eq(Prirador.KanbanTaskManager.Helpers.CAML.FieldValue("ID", "Number", "-1"));
            }
            string result = string.Empty;
            // Special-field conditions are dropped here, so with an empty spObject they have no
            // effect on the query. GroupBy keeps the order in which each Block value first
            // appears, and that order fixes the nesting of the Or calls.
            var conditions = Conditions.Where(x=>!x.HasSpecialFieldId()).GroupBy(x=>x.Block).Select(x=>new { script = x.Key, value = x.Select(c=>c) });            
            foreach (var blocks in conditions) {
                List<CamlCondition> block = blocks.value.ToList();
                var conditions2 = block.GroupBy(x => x.Group).Select(x => new { script = x.Key, value = x.Select(c => c) });
                string blockCaml = string.Empty;
                foreach (var conditionGroup in conditions2) {
                    block = conditionGroup.value.ToList(); // condition set of one group
                    string subCondition = string.Empty;
                    int i = 0;
                    // Combine conditions of one group
                    do {
                        // A do-while is safe here because each GroupBy group holds at least one
                        // condition. The first clause seeds subCondition, and each later clause is
                        // wrapped together with the result so far.
                        CamlCondition condition = block[i++];
                        if (String.IsNullOrEmpty(subCondition))
                            subCondition = condition.BuildCamlClause(web, offset);
                        else
                            subCondition = CAML.Or(subCondition, condition.BuildCamlClause(web, offset)); // Condition from group with OR condition
                    } while (i < block.Count());
                    // Combine groups
                    if (String.IsNullOrEmpty(blockCaml))
                        blockCaml = subCondition;
                    else
                        blockCaml = CAML.And(blockCaml, subCondition);
                }
                // Blocks are joined left to right, so three blocks give Or(Or(b1, b2), b3).
                if (String.IsNullOrEmpty(result))
                    result = blockCaml;
                else
                    result = CAML.Or(result, blockCaml);
            }
            return result;
        }

        /// <summary>
        /// Returns true as soon as one block has every one of its groups satisfied, and false when
        /// no block does, including when Conditions is empty. Unlike GetConditionCaml,
        /// special-field conditions take part here.
        /// </summary>
        internal bool MatchesItem(SPWeb web, SPListItem item)
        {
            // A single offset, taken from the web's regional time zone ID at the current UTC time,
            // is reused for every condition in this call.
            TimeSpan offset = TimeZoneResolver.GetTimeZoneById((int)web.RegionalSettings.TimeZone.ID).GetUtcOffset(DateTime.UtcNow);
            var conditions = Conditions.GroupBy(x => x.Block).Select(x => new { script = x.Key, value = x.Select(c => c) });
            foreach (var blocks in conditions) {
                List<CamlCondition> block = blocks.value.ToList();
                var conditions2 = block.GroupBy(x => x.Group).Select(x => new { script = x.Key, value = x.Select(c => c) });
                bool blockCheck = true;
                bool subCheck = true;
                foreach (var conditionGroup in conditions2) {
                    block = conditionGroup.value.ToList(); // condition set of one group
                    int i = 0;
                    bool check = false;
                    // Conditions in a group are tried in order until one is true, so a group acts
                    // as an OR that stops at the first match.
                    do {
                        CamlCondition condition = block[i++];
                        object currentItemValue = null;
                        Console.Write(condition.Field.Type);
                        // A special-field condition matches when its Value equals the parent
                        // list's ID in its default Guid string form.
                        if (condition.HasSpecialFieldId()) {
                            check = item.ParentList.ID.ToString() == condition.Value;
                        } else if (item[condition.Field.InternalName] != null) {
                            // The raw value is converted by field kind before comparison. User
                            // values without a '|' go through ParseUsers, and numbers are parsed
                            // to double with a blank value read as 0 (for example " " becomes
                            // 0.0). Unclassified fields are replaced by the name of their taxonomy
                            // lookup.
                            currentItemValue = item[condition.Field.InternalName];
                            if (condition.Field.IsUserField && currentItemValue != null && !currentItemValue.ToString().Contains("|") && item != null)
                                currentItemValue = NotificationRule.ParseUsers(item.ParentList.ParentWeb, currentItemValue.ToString(), false);
                            else if (condition.Field.IsNumberField)
                                currentItemValue = double.Parse(string.IsNullOrWhiteSpace((currentItemValue ?? "").ToString()) ? "0" : currentItemValue.ToString());
                            else if (condition.Field.IsUnclassifiedField) {
                                var fld = FieldHelper.GetFieldByInternalName(item.Fields, condition.Field.InternalName);
                                currentItemValue = TaxonomyUtils.GetTaxonomyLookup(item, fld as Microsoft.SharePoint.Taxonomy.TaxonomyField).name;
                            }
                            check = condition.MatchesValues(currentItemValue, null, offset, web);
                        } else if (FieldHelper.GetFieldByInternalName(item.Fields, condition.Field.InternalName) is SPFieldMultiLineText) {
                            // When the item has no value for the field and the field is an
                            // append-only multi-line text field, the value is taken from the
                            // item's version history instead.
                            if ((FieldHelper.GetFieldByInternalName(item.Fields, condition.Field.InternalName) as SPFieldMultiLineText).AppendOnly) {
                                // Versions that contain the field are sorted newest first, and the
                                // newest one with a non-empty value is compared. When no such
                                // version exists, the condition is evaluated against null.
                                var cI = item.Versions.Cast<SPListItemVersion>()
                                   .Where(u => u.Fields.ContainsField(condition.Field.InternalName))
                                   .OrderByDescending(u => u.Created);
                                if (cI.Count() > 0) {
                                    var result = cI.ToList()
                                    .Where(x => !String.IsNullOrEmpty((x[condition.Field.InternalName] ?? "").ToString()));
                                    if (result.Count() > 0) {
                                        var r = result.FirstOrDefault();
                                        check = condition.MatchesValues(r[condition.Field.InternalName], null, offset, web);
                                    } else {
                                        check = condition.MatchesValues(null, null, offset, web);
                                    }
                                } else {
                                    check = condition.MatchesValues(null, null, offset, web);
                                }
                            } else {
                                check = condition.MatchesValues(null, null, offset, web);
                            }
                        } else {
                            // Any other missing value is passed to MatchesValues as null.
                            check = condition.MatchesValues(null, null, offset, web);
                        }
                    } while (!check && i < block.Count());
                    // subCheck stays true only while every group checked so far in this block has
                    // matched. The first failing group marks the block false and skips the block's
                    // remaining groups.
                    subCheck &= check; // All conditions must be true in one group
                    if (!subCheck) { // If any chailed conditions was false, this group is still false so skip it
                        blockCheck = false;
                        break;
                    }
                }
                // blockCheck is still true only if every group of the block matched, and then the
                // rule matches without looking at later blocks.
                if (blockCheck)
                    return blockCheck;

            }
            return false;
        }
    }
}
