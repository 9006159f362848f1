namespace Prirador.SharePoint.GanttView
{
    /// <summary>
    /// Represents a base flag type.
    /// </summary>
    public enum FlagType
    {
        /// <summary>
        /// Flag Not Set.
        /// </summary>
        NotSet,

        /// <summary>
        /// Green flag.
        /// </summary>
        Green,

        /// <summary>
        /// Yellow flag.
        /// </summary>
        Yellow,

        /// <summary>
        /// Red flag.
        /// </summary>
        Red,

        /// <summary>
        /// Orange flag.
        /// </summary>
        Orange,

        /// <summary>
        /// Blue flag.
        /// </summary>
        Blue,

        /// <summary>
        /// Black flag.
        /// </summary>
        Black,

        /// <summary>
        /// Star flag.
        /// </summary>
        Star,

        /// <summary>
        /// Burst flag.
        /// </summary>
        Burst,

        /// <summary>
        /// Custom flag.
        /// </summary>
        Custom = 255
    }
}
