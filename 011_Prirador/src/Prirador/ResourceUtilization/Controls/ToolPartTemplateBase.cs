using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.ResourceUtilization.Controls
{
    /// <summary>
    /// Base for the user controls that editor parts load. They take values through LoadProperties
    /// and return the edited values through Properties.
    /// </summary>
    public class ToolPartTemplateBase : System.Web.UI.UserControl
    {
        public void Page_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Частные или производные классы наследуют соответствующие 
        /// свойства ToolPartTemplateBase и заполняют класс значениями свойств,
        /// необходимых производному классу.
        /// </summary>
        public virtual System.Collections.Generic.IDictionary<string, object> Properties
        {
            // The default returns null, so a template that does not override this makes the
            // editors that read it throw.
            get { return null; }
        }

        /// <summary>
        /// Получаем значения свойств, передаваемых инструментальной панели, и
        /// затем задаем значения в соответствующих элементах управления, используемых шаблоном.
        /// </summary>
        public virtual void LoadProperties(System.Collections.Generic.IDictionary<string, object> props) {
        }

        /// <summary>
        /// Lets the owning editor force controls to be built before reading Properties.
        /// </summary>
        public void EnsureControls()
        {
            this.CreateChildControls();
        }

    }
}
