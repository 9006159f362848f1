using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

/// <summary>Finds a list's fields by internal name or title, tells field kinds apart and reads user fields' e-mails.</summary>
internal static class FieldHelper
{
    /// <summary>The field with this internal name, or null.</summary>
    internal static SPField GetFieldOrNull(SPFieldCollection fields, string internalName)
    {
        return string.IsNullOrEmpty(internalName) ? null : fields.TryGetFieldByStaticName(internalName);
    }

    internal static SPField GetFieldSafe(SPFieldCollection fields, string internalName) { return GetFieldOrNull(fields, internalName); }

    /// <summary>The field with this internal name or, failing that, this title; null when there is none.</summary>
    internal static SPField FindField(SPFieldCollection fields, string name)
    {
        return GetFieldOrNull(fields, name) ?? fields.Cast<SPField>().FirstOrDefault(f => f.Title == name);
    }

    internal static SPField GetField(SPFieldCollection fields, string name) { return FindField(fields, name); }

    internal static SPField GetFieldByInternalNameOrTitle(SPFieldCollection fields, string name) { return FindField(fields, name); }

    /// <summary>The field with this internal name; throws when there is none.</summary>
    internal static SPField GetFieldByInternalName(SPFieldCollection fields, string internalName) { return fields.GetFieldByInternalName(internalName); }

    /// <summary>The internal name of the field named by internal name or title; the name itself when no field has it.</summary>
    internal static string GetInternalName(SPFieldCollection fields, string name)
    {
        var field = FindField(fields, name);
        return field == null ? name : field.InternalName;
    }

    internal static string ResolveInternalName(SPFieldCollection fields, string name) { return GetInternalName(fields, name); }

    internal static bool IsTaxonomyField(this SPField field)
    {
        return field is TaxonomyField || (field.TypeAsString ?? "").StartsWith("TaxonomyFieldType");
    }

    internal static bool IsUserField(this SPField field) { return field.Type == SPFieldType.User; }

    /// <summary>Custom lookup columns (such as Sparqube's), whose type SharePoint does not know.</summary>
    internal static bool IsLookupLikeField(SPField field) { return field.Type == SPFieldType.Invalid && (field.TypeAsString ?? "").Contains("Lookup"); }

    /// <summary>A field of a type SharePoint does not know that the board can show: taxonomy or a custom lookup.</summary>
    internal static bool IsValidSPItemField(this SPField field) { return field.IsTaxonomyField() || IsLookupLikeField(field); }

    internal static bool IsBusinessData(SPField field) { return field is SPBusinessDataField; }

    /// <summary>The external item a Business Data column's value names; the external system's columns are not known here, so it has none.</summary>
    internal static DataRow FindMappedItem(SPBusinessDataField field, string value) { return new DataTable().NewRow(); }

    /// <summary>A lookup to its own list (a parent task column).</summary>
    internal static bool IsDocSetField(SPFieldLookup field)
    {
        return field.ParentList != null && string.Equals((field.LookupList ?? "").Trim('{', '}'), field.ParentList.ID.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSingleValueLookup(SPFieldLookup field) { return !field.AllowMultipleValues; }

    /// <summary>The e-mail addresses of the users in a user field's value ("id;#name;#id;#name...").</summary>
    internal static IEnumerable<string> GetUsersEmailcollectionFromUserfield(SPFieldUser field, string value)
    {
        return new SPFieldUserValueCollection(field.ParentList.ParentWeb, value).Where(v => v.User != null && !string.IsNullOrEmpty(v.User.Email)).Select(v => v.User.Email).ToList();
    }

    internal static IEnumerable<string> GetUserFieldUserEmail(SPFieldUser field, string value) { return GetUsersEmailcollectionFromUserfield(field, value); }

    internal static IEnumerable<string> ToSPFieldUserValueCollection(SPFieldUser field, string value) { return GetUsersEmailcollectionFromUserfield(field, value); }
}
