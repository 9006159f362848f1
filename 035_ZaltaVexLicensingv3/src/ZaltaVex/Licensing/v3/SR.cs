using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The runtime's message strings, looked up by key through StaticResources. No copy holds the
    /// class; written from its callers. The string resources themselves are not in any copy, so a
    /// key that is not found comes back as the key, followed by its arguments.
    /// </summary>
    public static class SR
    {
        private static readonly StaticResources Resources = new StaticResources("ZaltaVex.Licensing.v3.Resources");

        public static string GetString(string name, params object[] args)
        {
            string text = Resources.GetString(name, false, args);
            if (text == name && args != null && args.Length > 0)
            {
                text = name + ": " + string.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a)));
            }
            return text;
        }
    
        /// <summary>A control whose text is "#key" shows that key's message (children too when asked).</summary>
        public static void LocalizeControl(System.Windows.Forms.Control control, bool children)
        {
            if (control.Text != null && control.Text.StartsWith("#"))
                control.Text = GetString(control.Text.Substring(1));
            if (children)
                foreach (System.Windows.Forms.Control child in control.Controls)
                    LocalizeControl(child, true);
        }
}
}
