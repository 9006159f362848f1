namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    using System;
    using System.Linq;

    /// <summary>
    /// Written from its callers (Task, TaskCollection, GanttModel): a task's resource string and its
    /// assignments, converted one way or the other by the model.
    /// </summary>
    public class ResourceListConversionArgs : EventArgs
    {
        public ResourceListConversionArgs(string resourceString, bool convertToString)
        {
            ResourceString = resourceString;
            ConvertToString = convertToString;
            ResourceAssignments = new ResourceAssignmentCollection();
        }

        public string ResourceString { get; set; }
        public bool ConvertToString { get; private set; }
        public ResourceAssignmentCollection ResourceAssignments { get; private set; }
    }

    public delegate void ResourceListConvertHandler(object sender, ResourceListConversionArgs args);

    /// <summary>Written from its caller (GanttModel): a comma-separated list of resource names to and from assignments.</summary>
    internal static class ResourceListConverter
    {
        public static void ProcessResources(string resourceString, GanttResourcesCollection resources, ResourceAssignmentCollection assignments)
        {
            foreach (string name in resourceString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Resource resource = resources[name.Trim()];
                if (resource != null && !assignments.ContainsResource(resource))
                    assignments.Add(new ResourceAssignment(resource));
            }
        }

        public static string CreateResourcesString(ResourceAssignmentCollection assignments)
        {
            return string.Join(", ", assignments.Select(a => a.Resource.ResourceName).ToArray());
        }
    }
}
