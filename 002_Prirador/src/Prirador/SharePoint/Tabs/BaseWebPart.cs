using System;

namespace Prirador.SharePoint.Tabs
{
    /// <summary>Web part base that holds the licence object set by the licence check (as 003's BaseWebPart).</summary>
    [CLSCompliant(false)]
    public class BaseWebPart : AjaxBasePart
    {
        /// <summary>Held as object; null means no licence was found.</summary>
        protected internal object License { get; set; }
    }
}
