/*
 * Pairs each task list field's fixed id with its internal name, so the same field can be found
 * either by Guid or by name. The ids are static readonly rather than const because a Guid cannot
 * be a compile-time constant.
 */
using System;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    public static class PriradorTaskFields
    {
        public static readonly Guid ParentTaskFieldId = new Guid("50A43AA4-FF54-4B97-8D4D-0AF47A709241");
        public const string ParentTaskFieldName = "OwningTaskID";

        public static readonly Guid WBSFieldId = new Guid("5C10E863-107A-4A7A-85C8-8FC75847E446");
        public const string WBSFieldName = "WBS";

        public static readonly Guid OutlineNumberFieldId = new Guid("219A5BE2-15F0-44D1-B538-ED598C6AFE0D");
        public const string OutlineNumberFieldName = "OutlineNumber";

        public static readonly Guid OutlineLevelFieldId = new Guid("EB9395C7-953E-490E-8DAF-81751D37AB6B");
        public const string OutlineLevelFieldName = "OutlineLevel";

        public static readonly Guid TaskIndexFieldId = new Guid("E162355F-39D0-4A16-BD9F-7A4CC419AA10");
        public const string TaskIndexFieldName = "TaskIndex";
    }
}
