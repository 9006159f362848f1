namespace Prirador.CA.WLM.Model
{
    /// <summary>
    /// Transient Status Bar Object
    /// </summary>
    public class StatusBarModel
    {
        /// <summary>
        /// Text that a status bar shows; this object is not persisted.
        /// </summary>
        internal string Value { get; set; }

        internal StatusBarColor Color { get; set; }
    }
}
