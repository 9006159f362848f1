namespace Prirador.SharePoint.GanttView
{
    /// <summary>
    /// Represents view scope.
    /// </summary>
    public enum ViewScope
    {
        /// <summary>
        /// Scope is not speciffied.
        /// </summary>
        Default,

        /// <summary>
        /// Show recursive all.
        /// </summary>
        Recursive,

        /// <summary>
        /// Show all.
        /// </summary>
        RecursiveAll,

        /// <summary>
        /// Show files only.
        /// </summary>
        FilesOnly
    }
}
