namespace Prirador.SharePoint.GanttView
{
    using System;

    /// <summary>
    /// Represents base view information.
    /// </summary>
    public class ViewInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewInfo"/> class.
        /// </summary>
        public ViewInfo()
        {
        }

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>The ID.</value>
        public Guid ID
        {
            // Auto-property with no setter check, so it defaults to Guid.Empty until assigned.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the query.
        /// </summary>
        /// <value>The query.</value>
        public string Query
        {
            // Held as a raw string; nothing here parses or checks it.
            get;
            set;
        }
    }
}
