namespace Rhino.Licensing
{
    /// <summary>
    /// What type of license we have
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// No license
        /// </summary>
        None,
        /// <summary>
        /// Trial license
        /// </summary>
        Trial,
        /// <summary>
        /// Standard license
        /// </summary>
        Standard,
        /// <summary>
        /// Personal license
        /// </summary>
        Personal,
        /// <summary>
        /// Floating license
        /// </summary>
        Floating,
        /// <summary>
        /// Subscription license
        /// </summary>
        Subscription
    }
}
