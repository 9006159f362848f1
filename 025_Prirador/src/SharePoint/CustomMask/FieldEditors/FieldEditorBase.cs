/*
 * Base user control for mask part editors. LoadProperties takes a MaskDescriptor in and
 * GetMaskValue builds one out; the base versions do nothing and return null.
 */
namespace Prirador.SharePoint.CustomMask.FieldEditors
{
    public class FieldEditorBase : System.Web.UI.UserControl
    {
        private bool _isNew;

        public virtual void LoadProperties(MaskDescriptor fieldMask) { }
        public virtual MaskDescriptor GetMaskValue() { return null; }

        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }
    }
}
