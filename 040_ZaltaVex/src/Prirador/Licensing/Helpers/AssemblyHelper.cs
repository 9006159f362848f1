namespace Prirador.Licensing.Helpers
{
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;

    /// <summary>
    /// Static assembly helper
    /// </summary>
    public static class AssemblyHelper
    {
        #region Public Methods

        /// <summary>
        /// Gets the name of the assembly currently executing.
        /// </summary>
        /// <returns>The assembly name.</returns>
        public static string GetAssemblyName()
        {
            var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

            // Returns null unless exactly one title attribute is present.
            if (attributes.Length == 1)
            {
                return ((AssemblyTitleAttribute)attributes[0]).Title;
            }

            return null;
        }

        #endregion
    }
}
