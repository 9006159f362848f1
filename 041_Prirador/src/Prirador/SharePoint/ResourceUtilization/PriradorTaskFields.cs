/*
 * Names and identifies the task-list columns that the outline sync logic reads and writes, and
 * tests whether a list has the outline columns.
 */
namespace Prirador.SharePoint.ResourceUtilization
{
    using System;
    using Microsoft.SharePoint;

    public static class PriradorTaskFields
    {
        /// <summary>
        /// Each column pairs a name, used in CAML queries and AfterProperties, with a Guid used for
        /// item indexers and Fields.Contains.
        /// </summary>
        public const string ParentTaskFieldName = "OwningTaskID";
        public static readonly Guid ParentTaskFieldId = new Guid("50A43AA4-FF54-4B97-8D4D-0AF47A709241");

        public const string WBSFieldName = "WBS";
        public static readonly Guid WBSFieldId = new Guid("5C10E863-107A-4A7A-85C8-8FC75847E446");

        public const string OutlineNumberFieldName = "OutlineNumber";
        public static readonly Guid OutlineNumberFieldId = new Guid("219A5BE2-15F0-44D1-B538-ED598C6AFE0D");

        public const string OutlineLevelFieldName = "OutlineLevel";
        public static readonly Guid OutlineLevelFieldId = new Guid("EB9395C7-953E-490E-8DAF-81751D37AB6B");

        public const string TaskIndexFieldName = "TaskIndex";
        public static readonly Guid TaskIndexFieldId = new Guid("E162355F-39D0-4A16-BD9F-7A4CC419AA10");

        public const string DurationFieldName = "Duration";
        public static readonly Guid DurationFieldId = new Guid("{1CD5F022-ED8A-4284-B5EC-61CCDF8ECDD3}");

        /// <summary>
        /// True only when all five outline columns exist; Duration is not checked. A null list
        /// throws on list.Fields.
        /// </summary>
        public static bool IsPriradorTaskList(SPList list)
        {
            return list.Fields.Contains(ParentTaskFieldId) && list.Fields.Contains(OutlineNumberFieldId) && list.Fields.Contains(OutlineLevelFieldId)
                && list.Fields.Contains(TaskIndexFieldId) && list.Fields.Contains(WBSFieldId);
        }

    }
}
