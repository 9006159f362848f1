using System;
using Microsoft.ManagementConsole;

namespace Prirador.LicenseManager
{
    /// <summary>The snap-in's view of one licence (its control is LicenseFormViewControl). Written from its caller.</summary>
    public class LicenseFormView : FormView
    {
    }

    /// <summary>The snap-in's node of one licence of a product: the product's licence class and the licence.</summary>
    public class LicenseScopeNode : ScopeNode
    {
        public Type ActivatorType { get; set; }
        public object License { get; set; }
    }

    /// <summary>The view's caption over its (missing, blank) logo image.</summary>
    public class LogoControl : System.Windows.Forms.Panel
    {
        public string Caption { get { return Text; } set { Text = value; } }
    }
}
