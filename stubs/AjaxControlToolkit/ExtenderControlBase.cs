// Stand-in for the AjaxControlToolkit library (no package registry serves it): the extender base class the Tagging
// feature's extenders (044) derive from. Not the toolkit.
using System.Web.UI;

namespace AjaxControlToolkit
{
    /// <summary>An ASP.NET AJAX extender: the derived extender gives its script references and descriptors.</summary>
    public abstract class ExtenderControlBase : ExtenderControl
    {
    }
}
