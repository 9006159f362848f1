using System;

namespace Prirador.BusinessFoundation
{
    /// <summary>How a table layout is drawn (written from its callers).</summary>
    public enum TableLayoutModeType { Designer, View, StandardView }

    /// <summary>Loads a type or an object by its assembly-qualified name; null when it is not found.</summary>
    public static class AssemblyUtil
    {
        public static Type LoadType(string typeName)
        {
            return Type.GetType(typeName, false);
        }

        public static T LoadObject<T>(string typeName)
        {
            var type = LoadType(typeName);
            return type == null ? default(T) : (T)Activator.CreateInstance(type);
        }
    }
}

namespace Prirador.BusinessFoundation.MetaForm
{
    /// <summary>The form's kind; the values are SPControlMode's, as the settings list stores them.</summary>
    public enum ListFormType { Display = 1, New = 3 }

    /// <summary>A section's border; FormRenderer styles type 1.</summary>
    public enum BorderType { None = 0, Border = 1 }

    /// <summary>A form handler named by a section or item: whether it is shown.</summary>
    public interface IFormHanlder
    {
        bool IsEnable(FormDocument document);
    }
}
