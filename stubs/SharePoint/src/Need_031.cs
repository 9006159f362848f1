// Stand-in for SharePoint's ScriptLink control (Microsoft.SharePoint.WebControls) and SPFormContext.FormMode, as 031 (HTML5 Gantt) calls them.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Registers SharePoint's own script file (/_layouts/15/Name) with the page when it renders.</summary>
    public partial class ScriptLink : Control
    {
        public string Name { get; set; }
        public bool LoadAfterUI { get; set; }
        public bool Localizable { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (!string.IsNullOrEmpty(Name)) Register(Page, Name, Localizable);
        }
    }

    /// <summary>SPContext.FormContext is kept as its mode here; FormMode reads it as SharePoint's SPFormContext.FormMode does.</summary>
    public static class SPFormContextExtensions
    {
        extension(SPControlMode mode)
        {
            public SPControlMode FormMode => mode;
        }
    }
}
