using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

/// <summary>
/// Contains extension methods for SPList class.
/// </summary>
internal static class SharePointListExtensions
{
    /// <summary>
    /// Determines whether the specified list has a visible choice column.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <returns>
    /// <c>true</c> if the specified list contains a visible choice column; otherwise, <c>false</c>.
    /// </returns>
    internal static bool HasChoiceFields(this SPList list)
    {
        return list.GetVisibleFieldsOfTypes(SPFieldType.Choice).Count > 0;
    }

    internal static List<SPField> GetFieldsByInternalName(this SPList list, params string[] names)
    {
        // Matches internal names exactly and case-sensitively; names not found are skipped, so the
        // result may be shorter than the input.
        return list.Fields.Cast<SPField>().Where(field => names.Contains(field.InternalName)).ToList();
    }

    /// <summary>
    /// Returns non-hidden fields whose type is any of the given types, each field at most once,
    /// sorted by title. An empty types array yields an empty list.
    /// </summary>
    internal static List<SPField> GetVisibleFieldsOfTypes(this SPList list, params SPFieldType[] types)
    {
        var fields = new List<SPField>();
        foreach (SPField field in list.Fields)
            foreach (SPFieldType type in types)
                if (!field.Hidden && field.Type == type)
                {
                    fields.Add(field);
                    // Stops checking further types once this field is added, so duplicate types
                    // cannot add it twice.
                    break;
                }
        // Orders by title with culture-sensitive comparison, so display order follows field
        // titles, not definition order.
        fields.Sort((f1, f2) => string.Compare(f1.Title, f2.Title));
        return fields;
    }

    internal static bool HasField(this SPList list, string fieldName)
    {
        return FieldHelper.GetFieldOrNull(list.Fields, fieldName) != null;
    }

    internal static SPEventReceiverDefinition GetEventReceiver(this SPList list, string name)
    {
        foreach (SPEventReceiverDefinition erd in list.EventReceivers)
        {
            if (erd.Name == name)
                return erd;
        }
        return null;
    }

    public static bool IsDocumentLibrary(this SPList list)
    {
        return list.BaseTemplate == SPListTemplateType.DocumentLibrary;
    }

    public static bool IsTaskList(this SPList list)
    {
        // Task lists match either the built-in Tasks template or the tasks-with-timeline template (171).
        return list.BaseTemplate == SPListTemplateType.Tasks || list.BaseTemplate == SPListTemplateType.TasksWithTimelineAndHierarchy;
    }
}
