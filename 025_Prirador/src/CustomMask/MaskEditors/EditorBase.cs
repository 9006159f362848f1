/*
 * Base web control for mask-segment editors. It holds the MaskDescriptor and defines the
 * SetValues, GetValue and Validate hooks that subclasses override. Validate results are stored in
 * IsValid and ErrorMessage.
 */
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask.MaskEditors
{
    public class EditorBase : WebControl
    {
        private MaskDescriptor _mask;
        public MaskDescriptor Mask { get { return _mask; } set { _mask = value; } }

        public virtual string GetValue() { return null; }
        public virtual void SetValues(string p, string fieldCase) {}

        /// <summary>
        /// ColorTranslator.FromHtml accepts color names and "#RRGGBB" values. A string it cannot
        /// parse throws, and the color then falls back to black.
        /// </summary>
        protected void SetForeColor(WebControl cntrl, string htmlColor)
        {
            try
            {
                cntrl.ForeColor = System.Drawing.ColorTranslator.FromHtml(htmlColor);
            }
            catch
            {
                cntrl.ForeColor = System.Drawing.Color.Black; //default color
            }
        }

        protected bool _isValid;
        protected string _errorMessage;
        public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
        public bool IsValid { get { return _isValid; } set { _isValid = value; } }
        public virtual void Validate(string value) {}
    }
}
