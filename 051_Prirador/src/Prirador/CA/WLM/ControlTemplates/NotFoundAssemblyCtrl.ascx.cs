/*
 * Exposes assembly, server and solution names to the control's markup; calling Page.DataBind
 * during init evaluates binding expressions across the whole page, this control's included.
 */
using System;
using System.Web.UI;

namespace Prirador.CA.WLM.ControlTemplates
{
    public class NotFoundAssemblyCtrl : UserControl
    {
        public string AssemblyName { get; set; }
        public string ServerName { get; set; }
        public string SolutionName { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.Page.DataBind();
        }
    }
}
