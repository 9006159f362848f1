namespace Prirador.SharePoint.GanttView
{
    using System;

    /// <summary>
    /// Provides known task fields.
    /// </summary>
    public static class PriradorTaskFields
    {
        /// <summary>
        /// ParentTask field name.
        /// </summary>
        public const string ParentTaskFieldName = "OwningTaskID";

        /// <summary>
        /// WBS field name.
        /// </summary>
        public const string WBSFieldName = "WBS";

        /// <summary>
        /// OutlineNumber field name.
        /// </summary>
        public const string OutlineNumberFieldName = "OutlineNumber";

        /// <summary>
        /// OutlineLevel field name.
        /// </summary>
        public const string OutlineLevelFieldName = "OutlineLevel";

        /// <summary>
        /// Index field name.
        /// </summary>
        public const string TaskIndexFieldName = "TaskIndex";

        /// <summary>
        /// ParentTask field ID.
        /// </summary>
        public static readonly Guid ParentTaskFieldId = new Guid("50A43AA4-FF54-4B97-8D4D-0AF47A709241");

        /// <summary>
        /// WBS field ID.
        /// </summary>
        public static readonly Guid WBSFieldId = new Guid("5C10E863-107A-4A7A-85C8-8FC75847E446");
        
        /// <summary>
        /// OutlineNumber field ID.
        /// </summary>
        public static readonly Guid OutlineNumberFieldId = new Guid("219A5BE2-15F0-44D1-B538-ED598C6AFE0D");

        /// <summary>
        /// OutlineLevel field ID.
        /// </summary>
        public static readonly Guid OutlineLevelFieldId = new Guid("EB9395C7-953E-490E-8DAF-81751D37AB6B");

        /// <summary>
        /// Index field ID.
        /// </summary>
        public static readonly Guid TaskIndexFieldId = new Guid("E162355F-39D0-4A16-BD9F-7A4CC419AA10");
    }
}
