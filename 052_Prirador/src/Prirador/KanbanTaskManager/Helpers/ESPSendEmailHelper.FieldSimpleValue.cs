using System;
using System.Linq;
using Microsoft.SharePoint;

namespace Prirador.KanbanTaskManager.Helpers
{
    internal abstract partial class ESPSendEmailHelper
    {
        /// <summary>A field's raw value as a reader sees it: the names of users and lookups ("id;#name"), the choices of a multi-choice.</summary>
        protected string GetFieldSimpleValue_v2(SPField field, string value)
        {
            if (field == null || string.IsNullOrEmpty(value)) return value;
            var parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            switch (field.Type)
            {
                case SPFieldType.User:
                case SPFieldType.Lookup:
                    return parts.Length > 1 ? string.Join(", ", parts.Where((p, i) => i % 2 == 1)) : value;
                case SPFieldType.MultiChoice:
                    return string.Join(", ", parts.Where(p => p.Length > 0));
                default:
                    return value;
            }
        }
    }
}
