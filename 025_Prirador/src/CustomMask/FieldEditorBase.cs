/*
 * Base class for mask-part editors. Subclasses override LoadProperties to take values from a
 * MaskDescriptor and GetMaskValue to build one; the defaults do nothing and return null.
 */
namespace Prirador.CustomMask
{
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;


    public class FieldEditorBase : System.Web.UI.UserControl
    {
        private bool isNew;

        public virtual void LoadProperties(MaskDescriptor fieldMask)
        {
        }

        public virtual MaskDescriptor GetMaskValue()
        {
            return null;
        }
        public bool IsNew
        {
            set
            {
                this.isNew = value;
            }
            get
            {
                return this.isNew;
            }
        }
    }
}
