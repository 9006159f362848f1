namespace Prirador.SharePoint.GanttView.Controls
{
    /// <summary>
    /// Represents a SharePoint number currency format.
    /// </summary>
    public enum SPNumberFormatTypes
    {
        /// <summary>
        /// Automatic.
        /// </summary>
        Automatic = -1,

        /// <summary>
        /// 5 decimals.
        /// </summary>
        FiveDecimals = 5,

        /// <summary>
        /// 4 decimals.
        /// </summary>
        FourDecimals = 4,

        /// <summary>
        ///  No decimal.
        /// </summary>
        NoDecimal = 0,

        /// <summary>
        /// One decimal.
        /// </summary>
        OneDecimal = 1,

        /// <summary>
        /// Three decimals.
        /// </summary>
        ThreeDecimals = 3,

        /// <summary>
        /// Two decimals.
        /// </summary>
        TwoDecimals = 2
    }
}
