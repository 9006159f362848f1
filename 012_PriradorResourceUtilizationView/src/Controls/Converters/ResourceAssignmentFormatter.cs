/*
 * Converts resource assignments to and from comma-separated text of names with optional bracketed
 * percents, such as Designer,Tester [50%]. UpdateAssignments parses that text against a resource
 * collection. It rewrites the given list only when the parsed result differs, and does so inside
 * an UpdateScope.
 */
using System.Collections.Generic;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    internal static class ResourceAssignmentFormatter
    {
        internal static string FormatAssignments(IList<ResourceAssignment> resourceAssignments)
        {
            string value = string.Empty;
            foreach (ResourceAssignment assignment in resourceAssignments)
            {
                // Each name is followed by its percent or by nothing. Trimming drops the trailing
                // space left by an empty percent, and the last comma is removed on return, so an
                // empty list gives an empty string.
                value += string.Format("{0} {1}", assignment.Resource.ResourceName, ConvertAssignmentPercent(assignment));
                value = value.TrimEnd();
                value += ",";
            }
            return value.TrimEnd(',');
        }

        private static string ConvertAssignmentPercent(ResourceAssignment assignment)
        {
            if (assignment.AllocationUnits == 100d)
                return string.Empty;
            // Units are whole percents, so 50 becomes 0.5, which P shows as a two-decimal percent
            // in the current culture; exactly 100 is left out.
            double percent = assignment.AllocationUnits / 100;
            return string.Format("[{0}]", percent.ToString("P"));
        }

        private static bool Compare(IList<ResourceAssignment> resourceAssignments1, IList<ResourceAssignment> resourceAssignments2)
        {
            if (resourceAssignments1.Count != resourceAssignments2.Count)
                return false;
            for (int i = 0; i < resourceAssignments1.Count; i++)
            {
                // Order matters: the same assignments in another order count as different.
                if (resourceAssignments1[i].Resource != resourceAssignments2[i].Resource ||
                    resourceAssignments1[i].AllocationUnits != resourceAssignments2[i].AllocationUnits)
                    return false;
            }
            return true;
        }

        internal static void UpdateAssignments(string resourceString,
            GanttResourcesCollection resources, IList<ResourceAssignment> assigments)
        {
            ResourceAssignmentCollection resourceAssignmentCollection = new ResourceAssignmentCollection();
            if (!string.IsNullOrEmpty(resourceString))
            {
                string[] resourceStrings = resourceString.Split(',');

                foreach (string str in resourceStrings)
                {
                    string name = str;
                    double units = 100d;

                    if (name.IndexOf('[') != -1)
                    {
                        // For Tester [50%] the bracket is at index 7, so the tail [50%] parses to
                        // 50 and the name trims to Tester. Entries without a bracket keep 100.
                        units = ParseAllocation(name.Substring(str.IndexOf('[')));
                        name = str.Substring(0, name.IndexOf('['));
                    }

                    Resource resource = resources[name.Trim()];

                    // Names for which the lookup yields null are dropped, and a repeated resource
                    // keeps only its first allocation.
                    if (resource != null && !resourceAssignmentCollection.ContainsResource(resource))
                        resourceAssignmentCollection.Add(new ResourceAssignment(resource, units));
                }
            }

            if (!Compare(resourceAssignmentCollection, assigments))
            {
                using (UpdateScope dnm = new UpdateScope())
                {
                    assigments.Clear();
                    foreach (ResourceAssignment item in resourceAssignmentCollection)
                        assigments.Add(item);
                }
            }
        }

        public static double ParseAllocation(string percentString)
        {
            percentString = percentString.Trim(' ', '[', ']', '%');
            double result = 100d;
            // TryParse writes 0 when parsing fails, so the default of 100 has to be set again.
            if (!double.TryParse(percentString, out result))
            {
                result = 100d;
            }
            return result;
        }
    }
}
