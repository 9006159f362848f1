/*
 * Converts a task's resource assignments to and from one editable line of text. ToDisplayText
 * writes comma-separated resource names, each with a bracketed percentage only when the allocation
 * is not 100; ApplyFromText parses such a line against the resource collection and replaces the
 * list only when the result differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    static class ResourceAssignmentText
    {
        internal static string ToDisplayText(IList<ResourceAssignment> assignments) {
            var text = string.Empty;
            foreach (var assignment in assignments) {
                text += string.Format("{0} {1}", assignment.Resource.ResourceName, ResourceAssignmentText.GetAllocationText(assignment));
                // Trimming drops the space left when the allocation text is empty; the last comma
                // is removed after the loop, so an empty list gives an empty string.
                text = text.TrimEnd();
                text += ",";
            }
            return text.TrimEnd(',');
        }
        static string GetAllocationText(ResourceAssignment assignment) {
            if (assignment.AllocationUnits == 100.0) {
                return string.Empty;
            }
            // Units of 50 become 0.5, which the "P" format shows as a percentage in the current
            // culture's style.
            var fraction = assignment.AllocationUnits / 100.0;
            return string.Format("[{0}]", fraction.ToString("P"));
        }
        static bool AreEqual(IList<ResourceAssignment> first, IList<ResourceAssignment> second) {
            if (first.Count != second.Count)
                return false;
            for (int i = 0; i < first.Count; i++) {
                if (!object.ReferenceEquals(first[i].Resource, second[i].Resource) ||
                    first[i].AllocationUnits != second[i].AllocationUnits)
                    return false;
            }
            return true;
        }
        internal static void ApplyFromText(string text, GanttResourcesCollection resources, IList<ResourceAssignment> assignments) {
            var parsed = new ResourceAssignmentCollection();
            if (!string.IsNullOrEmpty(text)) {
                // For "Design [50%], Test", the first part gives units 50 and name Design, the
                // second units 100 and name Test; names that resolve to null or repeat an earlier
                // resource are skipped.
                foreach (var part in text.Split(',')) {
                    var name = part;
                    double units = 100.0;
                    if (name.IndexOf('[') != -1) {
                        units = ResourceAssignmentText.ParseAllocationUnits(name.Substring(part.IndexOf('[')));
                        name = part.Substring(0, name.IndexOf('['));
                    }
                    Resource resource = resources[name.Trim()];
                    if (resource != null && !parsed.ContainsResource(resource)) {
                        parsed.Add(new ResourceAssignment(resource, units));
                    }
                }
            }
            // The comparison is order-sensitive and by resource reference, so merely reordering
            // names counts as a change and rewrites the list.
            if (!AreEqual(parsed, assignments)) {
                using (UpdateScope scope = new UpdateScope()) {
                    assignments.Clear();
                    foreach (var assignment in parsed) {
                        assignments.Add(assignment);
                    }
                }
            }
        }

        public static double ParseAllocationUnits(string text) {
            text = text.Trim(' ', '[', ']', '%');
            double units = 100;
            double.TryParse(text, out units);
            return units;
        }
    }
}
